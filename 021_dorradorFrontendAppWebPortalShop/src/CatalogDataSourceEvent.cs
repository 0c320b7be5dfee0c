/*
 * Supplies an extra filter for the product catalog data source. On the WebPortal
 * "DataSourceGeneralClause" before-event with parameter "ProductCatalogs", it reads the PortalInfo
 * from the DynamicObject argument. When the portal uses approvals, it stores the catalog approval
 * clause in the argument's "Clause" property. The after and info handlers do nothing.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class CatalogDataSourceEvent : ISysEvents2
    {
        public void OnBefore(ClientInfo oClientInfo, 
            string sPublisher, string sEventName, 
            string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause")
                return;

            if (sParams != "ProductCatalogs")
                return;

            DynamicObject oArgs = (DynamicObject)oParam;
            if (oArgs == null)
                return;

            PortalInfo oPortalInfo = (PortalInfo)oArgs.oProp("PortalInfo");
            if (oPortalInfo == null)
                return;

            // UseApprovals is read per portal from tdWPPortals; when it is off, "Clause" is left
            // as the caller set it.
            if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "UseApprovals", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString()))
            {
                oArgs.set_Prop("Clause", ShopFunctions.gsGetCatalogApprovalClause(oPortalInfo));
            }
        }

        public void OnAfter(ClientInfo oClientInfo, 
            string sPublisher, string sEventName, 
            string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }
        public void OnInfo(ClientInfo oClientInfo,
            string sPublisher, string sEventName,
            string sParams, object oParam, ref string sMsg)
        {
        }

    }
}
