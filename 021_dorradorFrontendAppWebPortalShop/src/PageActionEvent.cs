/*
 * Handles a portal action before it runs, but only for four action names passed in sParams; it
 * takes the portal state from the event's parameter object and updates stored portal parameters.
 * Setting or clearing the catalog also clears the saved product search when its reset flag is set.
 * Logoff ends the login and overwrites the login cookie. OnAfter and OnInfo do nothing.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class PageActionEvent : ISysEvents2
    {
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // Any other action returns here, so the casts below run only for these four names.
            if (sParams != "SetMainCatalog" && sParams != "ClearCatalog" && sParams != "LogoffUser" && sParams != "ClearText") return;

            DynamicObject oData = (DynamicObject)oParam;
            // A missing data object or PortalInfo ends handling quietly; bCancel and sMsg are
            // never set, so this handler never cancels the action.
            if (oData == null) return;
            PortalInfo oPortalInfo = (PortalInfo)oData.get_oProp("PortalInfo", null);
            if (oPortalInfo == null) return;

            switch (sParams)
            {
                case "SetMainCatalog":
                    {
                        var iShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
                        // Looks up the current shop's StartCatalog in tdWPShops by ShopID.
                        var iCatalogID = DataMethods.glGetDBValue(oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + iShopID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentCatalogID", iCatalogID);
                        mResetSearch(oPortalInfo);
                    }
                    break;
                case "ClearCatalog":
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentCatalogID", 0);
                    mResetSearch(oPortalInfo);
                    break;
                case "LogoffUser":                                        
                    LogInFunctions.gbLogout(oPortalInfo);
                    // Overwrites the saved login cookie with empty values after logout.
                    Toolfunctions.gbSaveLoginParamsCookie(oPortalInfo, "", "", 0, -1);
                    break;
                case "ClearText":
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "TextID", 0);
                    break;
            }
        }

        /// <summary>
        /// Clears both search strings only when CurrentProductSearchCatalogReset is nonzero, then
        /// sets that flag to 0. A later catalog change keeps the search until the flag is set
        /// again.
        /// </summary>
        private void mResetSearch(PortalInfo oPortalInfo)
        {
            int iReset = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset");
            if (iReset != 0)
            {
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchString", "");
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchStringSQL", "");
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset", 0);
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
