/*
 * After a portal page is drawn, checks whether the visitor may see the product the page shows and,
 * if not, replaces the output with another page. OnAfter takes the product from a direct-call
 * session value or, for pages tied to the Products log entity, from the ProductID portal
 * parameter. It then builds customer and representative approval conditions and tests the product
 * against product and catalog permissions in one existence query. On failure it draws a substitute
 * page into osHTML on the shared parameter object and points the current log position at that
 * page. Nothing happens when the portal doesn't use approvals.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using System.Web;
using dorrador.FrontendApp.WebPortal.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class DrawPageEvent : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // The caller must pass a DynamicObject carrying PortalInfo; both are used here before
            // any null check.
            DynamicObject poParams = (DynamicObject)oParam;
            PortalInfo oPortalInfo = (PortalInfo)poParams.get_oProp("PortalInfo", null);
            int lPageID = poParams.get_lProp("PageID", 0);
            // Set only when the product came from the page's ProductID parameter; a failed check
            // then goes to the start page instead of the not-found page.
            bool bDirectCallOnNoDatasource = false;

            if (!oPortalInfo.bUseApprovals)
                return;

            // A product requested by direct call comes from the session cache first; 0 means none
            // was stored.
            int lProductID = oPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortal", "PageFunctions", "DirectCallNameProductID", 0);
            if (lProductID == 0)
            {
                if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdWPPages P INNER JOIN tdWPLogValues LV ON P.LogValueID = LV.LogValueID",
                    "LV.EntityName='Products' AND P.PageID=" + lPageID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");

                    // Wenn keine ProduktID gefunden worden ist dann gibts kein Datasource für die Seite und auch kein Abbruch 
                    // und Weiterleiten auf die 404 Error Page wegen kein Recht... 
                    // sondern dann ist das eine normale seite welche kein Abfilter auf einen Dataseoruce Selection hat.
                    if (lProductID > 0)
                        bDirectCallOnNoDatasource = true;
                }
            }
            if (lProductID == 0)
                return;

            int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);

            string sCondSQLCustomers = string.Empty;
            if (lCustomerID > 0)
            {
                string sCustomerGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "CustomerGroup",
                    "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // An approval matches either the template customer or that customer's group name,
                // quoted by gs2Sql; customer 42 gives CA.CustomerID=42 OR
                // CA.CustomerGroupName=<quoted group>.
                sCondSQLCustomers = "CA.CustomerID=" + lCustomerID.ToString() + " OR CA.CustomerGroupName=" + sCustomerGroup.gs2Sql();
            }
            if (oPortalInfo.oLogInInfo.lRepresentativeID > 0)
            {
                string sRepresentativeGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "RepresentativeGroup",
                    "tdRepresentatives", "RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // A logged-in representative widens the condition with OR, so an approval on
                // either the customer side or the representative side is enough.
                sCondSQLCustomers = sCondSQLCustomers.gsClauseOr("CA.RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID.ToString() +
                    " OR CA.RepresentativeGroupName=" + sRepresentativeGroup.gs2Sql());
            }

            // With neither a customer nor a representative, 1=2 makes every approval subquery
            // match nothing, so only products and catalogs that don't require permission pass.
            if (sCondSQLCustomers.bIsNullOrEmpty())
                sCondSQLCustomers = "1=2";

            // Kundenspezifische Artikelberechtigung
            string sCondProduct = "((tdWebshopProducts.RequiresPermission = 0) OR (tdWebshopProducts.RequiresPermission = -1 AND ";
            // RequiresPermission 0 means the product is open to all; -1 means an approval row
            // matching the customer or representative condition must exist.
            sCondProduct += "((tdWebshopProducts.ProductID IN (SELECT CA.ProductID from tdWebShopProductApprovals CA WHERE CA.ProductID = tdWebshopProducts.ProductID AND (" + sCondSQLCustomers + ")))";
            sCondProduct += ")))";

            // Kundenspezifische Katalogberechtigung
            string sCatalog = "EXISTS(SELECT PC.CatalogID " +
                            " FROM tdProductCatalogProducts PCP " +
                            " INNER JOIN tdProductCatalogs PC ON PCP.CatalogID=PC.CatalogID " +
                            " WHERE PCP.ProductID=tdProducts.ProductID AND (PC.RequiresPermission=0 OR (PC.RequiresPermission=-1 AND " +
                            " ((PC.CatalogID IN " +
                            " (SELECT CA.CatalogID from tdWebShopCatalogApprovals CA WHERE CA.CatalogID = PC.CatalogID AND (" + sCondSQLCustomers + ") AND CA.ManualRemoved = 0)))" +
                            " ))) ";

            // All parts are ANDed: the requested product, its product permission, and at least one
            // catalog containing it that is open or has an approval not marked ManualRemoved.
            string sCondition = ("tdProducts.ProductID=" + lProductID.ToString()).gsClauseAnd(sCondProduct).gsClauseAnd(sCatalog);
            string sTables = "tdProducts " +
                    "inner join tdWebShopProducts on tdWebShopProducts .ProductID= tdproducts.ProductID"; 

            bool bExists = DataMethods.gbDBExists(oPortalInfo.oClientInfo, "tdProducts.ProductID",
                sTables, sCondition, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (!bExists)
            {
                // The portal's ErrorPageNotFound setting is read as a page ID; from here on
                // lHttpCode holds the page to draw, not an HTTP code.
                int lHttpCode = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ErrorPageNotFound",
                    "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Wenn Seite auf nicht gefunden ist andere Seite angezeigt werden soll
                if (lHttpCode != 0 && !bDirectCallOnNoDatasource)
                    oPortalInfo.oResponse.StatusCode = 404; // set HTTP-Code

                // Startpage
                else
                {
                    // Reached when no error page is set or the product came from the page
                    // parameter; the portal's StartPage is drawn instead, and without one the
                    // original output is kept.
                    lHttpCode = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartPage",
                        "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lHttpCode == 0)
                        return;
                }

                // Neue Seite laden
                FastString osHTML = new FastString();
                // Only a successfully drawn page replaces osHTML; if drawing fails the original
                // output stays.
                if (PageFunctions.bDrawPage(oPortalInfo, lHttpCode, osHTML))
                {
                    poParams.set_Prop("osHTML", osHTML);

                    // Logpos updaten
                    if (oPortalInfo.lLogPosID > 0)
                    {
                        // The log entry is moved to the substitute page and its LogValue cleared,
                        // so the log no longer records the refused product.
                        string sFields = "PageID=" + lHttpCode.ToString() + ", LogValue=NULL";
                        DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLogPos", sFields, "LogPosID=" + oPortalInfo.lLogPosID.ToString());
                    }
                }
            }
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
