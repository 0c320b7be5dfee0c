using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Permissions
{
    /// <summary>
    /// Add-in modules of partners (tsAddInModules: PartnerID, ModuleID, InActive). Rows without a
    /// module belong to the base product and are always available.
    /// </summary>
    public class AddInModules
    {
        public static bool gbModuleAvailable(ClientInfo oClientInfo, string sPartnerID, string sModuleID)
        {
            if (sModuleID.bIsNullOrEmpty() || sModuleID == "0") return true;
            QueryParams oParams = new QueryParams("PartnerID", sPartnerID ?? "");
            oParams.AddParamString("ModuleID", sModuleID);
            return DataMethods.gbDBExistsPQ(oClientInfo, "ModuleID", "tsAddInModules", "PartnerID=@PartnerID AND ModuleID=@ModuleID AND InActive=0", oParams);
        }

        /// <summary>Available and allowed to the user (task permission "Module_partner_module").</summary>
        public static bool gbModulePermission(ClientInfo oClientInfo, string sPartnerID, string sModuleID, string sUser = "")
            => gbModuleAvailable(oClientInfo, sPartnerID, sModuleID)
               && (sModuleID.bIsNullOrEmpty() || Permissions.gbCheckTaskPermission(oClientInfo, "Module_" + sPartnerID + "_" + sModuleID, sUser));
    }
}
