// Stand-in for the Exchange server's mailboxes: kept in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    internal static class ExchangeStore
    {
        private static readonly Dictionary<string, Mailbox> moBoxes = new Dictionary<string, Mailbox>();

        internal static Mailbox goMailbox(string sKey)
        {
            lock (moBoxes)
            {
                // A mailbox is made on first use of its key, so any user or URL path gets a fresh
                // mailbox and never a failed sign-in.
                if (!moBoxes.TryGetValue(sKey, out Mailbox o)) moBoxes[sKey] = o = new Mailbox();
                return o;
            }
        }

        internal class StoredItem { internal string sFolderID; internal Item oItem; }
        internal class Change { internal int lSeq; internal string sFolderID; internal string sItemID; internal ChangeType nType; }

        internal class Mailbox
        {
            internal readonly Dictionary<string, Folder> oFolders = new Dictionary<string, Folder>();
            internal readonly Dictionary<string, StoredItem> oItems = new Dictionary<string, StoredItem>();
            internal readonly List<Change> oLog = new List<Change>();

            internal Mailbox()
            {
                string sRoot = mAdd(new Folder { DisplayName = "Top of Information Store", FolderClass = "IPF.Note" }, null, WellKnownFolderName.MsgFolderRoot);
                mAdd(new CalendarFolder { DisplayName = "Calendar", FolderClass = "IPF.Appointment" }, sRoot, WellKnownFolderName.Calendar);
                mAdd(new Folder { DisplayName = "Contacts", FolderClass = "IPF.Contact" }, sRoot, WellKnownFolderName.Contacts);
                mAdd(new Folder { DisplayName = "Tasks", FolderClass = "IPF.Task" }, sRoot, WellKnownFolderName.Tasks);
                mAdd(new Folder { DisplayName = "Public Folders", FolderClass = "IPF.Note" }, null, WellKnownFolderName.PublicFoldersRoot);
            }

            private string mAdd(Folder oFolder, string sParentID, WellKnownFolderName nName)
            {
                oFolder.Id = new FolderId(Guid.NewGuid().ToString("N"));
                oFolder.msParentID = sParentID;
                oFolder.mnWellKnown = nName;
                oFolders[oFolder.Id.UniqueId] = oFolder;
                return oFolder.Id.UniqueId;
            }

            /// <summary>The folder's id in this mailbox; an unknown id is an error as on the server.</summary>
            internal string sFolderID(FolderId oID)
            {
                Folder o = oID.FolderName.HasValue ? oFolders.Values.FirstOrDefault(f => f.mnWellKnown == oID.FolderName)
                    : oFolders.TryGetValue(oID.UniqueId ?? "", out Folder f2) ? f2 : null;
                if (o == null) throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
                return o.Id.UniqueId;
            }

            internal void mLog(string sFolderID, string sItemID, ChangeType nType) =>
                oLog.Add(new Change { lSeq = oLog.Count + 1, sFolderID = sFolderID, sItemID = sItemID, nType = nType });
        }
    }
}
