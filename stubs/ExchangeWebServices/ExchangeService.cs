// Stand-in for EWS ExchangeService: no Exchange server can be had, so each mailbox (server URL + user) lives
// in a local in-memory store with its folders, items and a change log for SyncFolderItems.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion nVersion) { RequestedServerVersion = nVersion; }
        public ExchangeVersion RequestedServerVersion { get; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public Uri Url { get; set; }
        public ITraceListener TraceListener { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool TraceEnabled { get; set; }

        /// <summary>There is no autodiscover service here: the local server 127.0.0.1 is offered to the callback.</summary>
        public void AutodiscoverUrl(string sEmailAddress, AutodiscoverRedirectionUrlValidationCallback oValidate)
        {
            const string sURL = "https://127.0.0.1/EWS/Exchange.asmx";
            // Any address with an @ that the callback accepts succeeds; EWS would query the
            // domain's autodiscover endpoints instead.
            if (!sEmailAddress.Contains("@") || !oValidate(sURL)) throw new ServiceRequestException("Autodiscover failed for " + sEmailAddress);
            Url = new Uri(sURL);
        }

        private ExchangeStore.Mailbox moBox()
        {
            if (Url == null) throw new ServiceRequestException("The Url property on the ExchangeService object must be set.");
            mTrace("EwsRequest", Url.ToString());
            string sUser = ImpersonatedUserId?.Id ?? Credentials?.msUser ?? "";
            return ExchangeStore.goMailbox(Url.GetLeftPart(UriPartial.Path).ToLowerInvariant() + "|" + sUser.ToLowerInvariant());
        }

        private void mTrace(string sType, string sMsg)
        {
            if (TraceEnabled && TraceListener != null) TraceListener.Trace(sType, sMsg);
        }

        public FindFoldersResults FindFolders(FolderId oParent, FolderView oView)
        {
            ExchangeStore.Mailbox o = moBox();
            lock (o)
            {
                string sID = o.sFolderID(oParent);
                var oList = new List<Folder>();
                mAddFolders(o, sID, oView.Traversal == FolderTraversal.Deep, oList);
                return new FindFoldersResults(oList.Take(oView.PageSize).ToList());
            }
        }

        public FindFoldersResults FindFolders(WellKnownFolderName nParent, FolderView oView) => FindFolders(new FolderId(nParent), oView);

        private static void mAddFolders(ExchangeStore.Mailbox o, string sParentID, bool bDeep, List<Folder> oList)
        {
            foreach (Folder oF in o.oFolders.Values.Where(f => f.msParentID == sParentID).ToList())
            {
                oList.Add(oF);
                if (bDeep) mAddFolders(o, oF.Id.UniqueId, true, oList);
            }
        }

        public FindItemsResults<Item> FindItems(FolderId oFolder, SearchFilter oFilter, ItemView oView)
        {
            ExchangeStore.Mailbox o = moBox();
            lock (o)
            {
                string sID = o.sFolderID(oFolder);
                var oHits = o.oItems.Values.Where(i => i.sFolderID == sID && (oFilter == null || oFilter.mbMatches(i.oItem))).ToList();
                return new FindItemsResults<Item>(oHits.Take(oView.PageSize).Select(i => moHandOut(i.oItem)).ToList(), oHits.Count);
            }
        }

        /// <summary>Changes of the folder since sSyncState (the number of the last change seen), at most lMax per call.</summary>
        public ChangeCollection<ItemChange> SyncFolderItems(FolderId oFolder, PropertySet oSet, IEnumerable<ItemId> oIgnore, int lMax, SyncFolderItemsScope nScope, string sSyncState)
        {
            ExchangeStore.Mailbox o = moBox();
            lock (o)
            {
                string sID = o.sFolderID(oFolder);
                int lFrom = string.IsNullOrEmpty(sSyncState) ? 0 : int.Parse(sSyncState);
                var oIgnored = new HashSet<string>((oIgnore ?? Enumerable.Empty<ItemId>()).Select(i => i.UniqueId));
                // Example: a log of 1 Create A, 2 Create B, 3 Update A, 4 Delete B, read from
                // state "0", reports only A as Create, because B was made and removed within the
                // window, and gives state "4". With lMax 1, it gives state "3" and more available.
                var oLast = o.oLog.Where(c => c.sFolderID == sID && c.lSeq > lFrom).GroupBy(c => c.sItemID)
                    .Select(g => new { sItemID = g.Key, lSeq = g.Max(c => c.lSeq), bNew = g.Any(c => c.nType == ChangeType.Create) })
                    .OrderBy(c => c.lSeq).ToList();
                var oChanges = new List<ItemChange>();
                int lState = o.oLog.Count == 0 ? lFrom : Math.Max(lFrom, o.oLog.Max(c => c.lSeq));
                foreach (var c in oLast)
                {
                    if (oChanges.Count == lMax) { lState = oLast[oLast.IndexOf(c) - 1].lSeq; break; }
                    if (oIgnored.Contains(c.sItemID)) continue;
                    o.oItems.TryGetValue(c.sItemID, out ExchangeStore.StoredItem oStored);
                    if (oStored == null) { if (!c.bNew) oChanges.Add(new ItemChange(ChangeType.Delete, new ItemId(c.sItemID), null)); }
                    else oChanges.Add(new ItemChange(c.bNew ? ChangeType.Create : ChangeType.Update, new ItemId(c.sItemID), moHandOut(oStored.oItem)));
                }
                bool bMore = oLast.Count > 0 && lState < oLast[oLast.Count - 1].lSeq;
                return new ChangeCollection<ItemChange>(oChanges, lState.ToString(), bMore);
            }
        }

        public ChangeCollection<ItemChange> SyncFolderItems(WellKnownFolderName nFolder, PropertySet oSet, IEnumerable<ItemId> oIgnore, int lMax, SyncFolderItemsScope nScope, string sSyncState) =>
            SyncFolderItems(new FolderId(nFolder), oSet, oIgnore, lMax, nScope, sSyncState);

        /// <summary>Loads the items again from the store.</summary>
        public void LoadPropertiesForItems(IEnumerable<Item> oItems, PropertySet oSet)
        {
            foreach (Item oItem in oItems) mLoad(oItem);
        }

        private Item moHandOut(Item oStored)
        {
            Item o = oStored.oCopy();
            o.Service = this;
            return o;
        }

        internal void mLoad(Item oItem)
        {
            ExchangeStore.Mailbox o = moBox();
            lock (o)
            {
                if (oItem.Id == null || !o.oItems.TryGetValue(oItem.Id.UniqueId, out ExchangeStore.StoredItem oStored))
                    throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
                Item oCopy = oStored.oItem.oCopy();
                // Copies every field, including Id and Service, whatever set was asked for.
                foreach (var oField in mFields(oItem.GetType())) oField.SetValue(oItem, oField.GetValue(oCopy));
                oItem.Service = this;
            }
        }

        private static IEnumerable<System.Reflection.FieldInfo> mFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly)) yield return f;
        }

        internal void mSave(Item oItem, FolderId oFolder)
        {
            ExchangeStore.Mailbox o = moBox();
            lock (o)
            {
                string sFolderID = o.sFolderID(oFolder);
                oItem.Id = new ItemId(Guid.NewGuid().ToString("N"));
                oItem.DateTimeCreated = oItem.LastModifiedTime = DateTime.Now;
                // The store keeps its own copy, so later edits to the caller's item stay local
                // until Update.
                o.oItems[oItem.Id.UniqueId] = new ExchangeStore.StoredItem { sFolderID = sFolderID, oItem = oItem.oCopy() };
                o.mLog(sFolderID, oItem.Id.UniqueId, ChangeType.Create);
            }
        }

        internal void mUpdate(Item oItem)
        {
            ExchangeStore.Mailbox o = moBox();
            lock (o)
            {
                if (oItem.Id == null || !o.oItems.TryGetValue(oItem.Id.UniqueId, out ExchangeStore.StoredItem oStored))
                    throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
                oItem.LastModifiedTime = DateTime.Now;
                // The conflict mode is not checked; the whole stored item is replaced.
                oStored.oItem = oItem.oCopy();
                o.mLog(oStored.sFolderID, oItem.Id.UniqueId, ChangeType.Update);
            }
        }

        internal void mDelete(Item oItem)
        {
            ExchangeStore.Mailbox o = moBox();
            lock (o)
            {
                if (oItem.Id == null || !o.oItems.TryGetValue(oItem.Id.UniqueId, out ExchangeStore.StoredItem oStored))
                    throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
                o.oItems.Remove(oItem.Id.UniqueId);
                o.mLog(oStored.sFolderID, oItem.Id.UniqueId, ChangeType.Delete);
            }
        }
    }
}
