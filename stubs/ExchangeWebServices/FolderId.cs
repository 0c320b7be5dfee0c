// Stand-in for EWS FolderId/ItemId: ids of the local store; a well-known folder is resolved by its mailbox.
namespace Microsoft.Exchange.WebServices.Data
{
    public class FolderId
    {
        public FolderId(string sUniqueId) { UniqueId = sUniqueId; }
        public FolderId(WellKnownFolderName nFolderName) { FolderName = nFolderName; }
        public string UniqueId { get; }
        public WellKnownFolderName? FolderName { get; }
        public override string ToString() => UniqueId ?? FolderName.ToString();
        public static implicit operator FolderId(WellKnownFolderName n) => new FolderId(n);
    }

    public class ItemId
    {
        public ItemId(string sUniqueId) { UniqueId = sUniqueId; }
        public string UniqueId { get; }
        public override string ToString() => UniqueId;
    }
}
