using dorrador.Sys.Data;
using dorrador.Sys.Permissions;

namespace dorrador.Sys.Document
{
    /// <summary>Rights on documents (entity 6000) and personal document folders (entity 6050) kept as item approvals.</summary>
    public class DocPermissions
    {
        private const int mlDocEntity = 6000, mlFolderEntity = 6050;

        /// <summary>Permission bits (as in Permissions.wfEnumPermissions) of a right.</summary>
        public enum AccessRightsEnum
        {
            Read = 1,
            Write = 6,
            Replace = 12
        }

        /// <summary>True when sUser (default: current user) holds the right on the document; documents without approvals are open.</summary>
        public static bool gbCheckDocPermission(ClientInfo oClientInfo, int lDocumentID, AccessRightsEnum nRight, string sUser = "") =>
            ItemApprovals.gbCheckItemPermission(oClientInfo, mlDocEntity, lDocumentID, (Permissions.Permissions.wfEnumPermissions)nRight, sUser);

        /// <summary>True when the current user holds the right on another user's personal folder (tdDocumentGroupsPersonal.GroupID); only approved folders are shared.</summary>
        public static bool gbCheckFolderPermission(ClientInfo oClientInfo, int lGroupID, AccessRightsEnum nRight = AccessRightsEnum.Read) =>
            ItemApprovals.gbCheckItemPermission(oClientInfo, mlFolderEntity, lGroupID, (Permissions.Permissions.wfEnumPermissions)nRight, "", 0, false);
    }
}
