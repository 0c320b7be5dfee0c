// Stand-in for EWS Folder/CalendarFolder and the folder search results.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Folder
    {
        public FolderId Id { get; internal set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }
        internal string msParentID;
        internal WellKnownFolderName? mnWellKnown;
    }

    public class CalendarFolder : Folder { }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults(List<Folder> oFolders) { Folders = oFolders; }
        public List<Folder> Folders { get; }
        /// <summary>
        /// Counts only the folders in this page, whereas EWS reports every match.
        /// </summary>
        public int TotalCount => Folders.Count;
        public IEnumerator<Folder> GetEnumerator() => Folders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(List<TItem> oItems, int lTotal) { Items = oItems; TotalCount = lTotal; }
        public List<TItem> Items { get; }
        public int TotalCount { get; }
        public bool MoreAvailable => TotalCount > Items.Count;
        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ItemChange
    {
        internal ItemChange(ChangeType nType, ItemId oId, Item oItem) { ChangeType = nType; ItemId = oId; Item = oItem; }
        public ChangeType ChangeType { get; }
        public ItemId ItemId { get; }
        public Item Item { get; }
    }

    public class ChangeCollection<TChange> : IEnumerable<TChange>
    {
        internal ChangeCollection(List<TChange> oChanges, string sSyncState, bool bMore) { moChanges = oChanges; SyncState = sSyncState; MoreChangesAvailable = bMore; }
        private readonly List<TChange> moChanges;
        public int Count => moChanges.Count;
        public TChange this[int l] => moChanges[l];
        public string SyncState { get; }
        public bool MoreChangesAvailable { get; }
        public IEnumerator<TChange> GetEnumerator() => moChanges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
