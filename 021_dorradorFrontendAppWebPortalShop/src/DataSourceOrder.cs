/*
 * Runs before the web portal's DataSourceOrder event and turns a numeric OrderFieldID into SQL
 * sort text for product and document lists. OnBefore filters on publisher, event name and the
 * lower-cased data source name. It then reads PortalInfo and OrderFieldID from the DynamicObject
 * passed in oParam. It writes the resulting OrderField back into that same object, plus an
 * extended Tables join for some IDs, for the caller to build its query. IDs without a case leave
 * the object unchanged, and OnAfter and OnInfo do nothing.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class DataSourceOrder : ISysEvents2
    {
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (sPublisher != "WebPortal")
                return;
            if (sEventName != "DataSourceOrder")
                return;
            // Lower-casing makes the data source check case-insensitive, so both WebShopProducts
            // and webshopproducts pass; the lowered value is used only for this check.
            sParams = StringFunctions.LCase(sParams);
            if (sParams != "webshopproducts" && sParams != "documents")
                return;

            DynamicObject oParams = (DynamicObject)oParam;
            // A missing parameter object or PortalInfo ends the handler silently, leaving whatever
            // ordering the caller already had.
            if (oParams == null)
                return;
            PortalInfo oPortalInfo = (PortalInfo)oParams.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;
            // A missing OrderFieldID yields 0, which matches no case and so changes nothing.
            int lOrderFieldID = oParams.get_lProp("OrderFieldID", 0);

            switch (lOrderFieldID)
            {
                case 112:
                    // Sorts products by their most recent ClickDate in tdWPLogPos for the current
                    // log, counting only pages of this portal whose LogValueID is 3, newest first.
                    oParams.set_Prop("OrderField", "(SELECT top 1 LP.ClickDate FROM tdWPLogPos LP WHERE LP.LogValue = tdProducts.ProductID AND LP.LogID = " + oPortalInfo.lLogID.ToString() +
                        "AND LP.PageID IN " +
                        " (SELECT PageID FROM tdWPPages WHERE LogValueID=3 AND PortalID=" + oPortalInfo.lPortalID.ToString() + ") ORDER BY LP.ClickDate DESC) DESC ");
                    break;
                case 107: // Artikelreihenfolge des aktuellen Katalogs
                    int lCatalogID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");
                    // Without a current catalog the OrderField is set to empty text and no catalog
                    // join is added.
                    if (lCatalogID == 0)
                        oParams.set_Prop("OrderField", "");
                    else
                    {
                        oParams.set_Prop("OrderField", "tdProductCatalogProducts.ProductSortOrder, tdProducts.ProductNumber");
                        // The LEFT JOIN is appended to the existing Tables text and limited to the
                        // current catalog, so products outside that catalog stay in the list with
                        // a NULL ProductSortOrder; for CatalogID 5 the join ends with CatalogID=5.
                        oParams.set_Prop("Tables", oParams.get_sProp("Tables", "") + " LEFT JOIN tdProductCatalogProducts ON tdProducts.ProductID=tdProductCatalogProducts.ProductID AND tdProductCatalogProducts.CatalogID=" + lCatalogID.ToString());
                    }
                    break;
                case 109:
                case 110:
                    // Both IDs use the OrderPriceList of the current shop: 109 sorts by price
                    // ascending, 110 descending, and each breaks ties by PriceID and then
                    // ProductNumber.
                    int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
                    int lPriceListID = DataMethods.glGetDBValue(oClientInfo, "OrderPriceList", "tdWPShops", "ShopID=" + lShopID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lPriceListID == 0)
                        oParams.set_Prop("OrderField", "");
                    else
                    {
                        if (lOrderFieldID == 109) oParams.set_Prop("OrderField", "tdPriceListProducts.Price,tdPriceListProducts.PriceID,tdProducts.ProductNumber ");
                        else oParams.set_Prop("OrderField", "tdPriceListProducts.Price DESC,tdPriceListProducts.PriceID,tdProducts.ProductNumber");
                        // Only price rows of that list with Quantity 0 and VariantID 0 are joined,
                        // and products without such a row remain with a NULL price.
                        oParams.set_Prop("Tables", oParams.get_sProp("Tables", "") + " LEFT JOIN tdPriceListProducts ON tdProducts.ProductID=tdPriceListProducts.ProductID  AND tdPriceListProducts.Quantity=0  AND tdPriceListProducts.VariantID=0  AND tdPriceListProducts.PriceListID=" + lPriceListID.ToString());
                    }
                    break;

                // Letztes Upload Datum Dokumente und Texte
                case 305:
                // The subselect takes the PosID the document has under the ProductID portal
                // parameter, so the documents follow the product's own document positions.
                case 306:
                    // Subselect
                    string sDocumentSortField = "(SELECT TOP 1 PosID FROM tdWebShopProductDocuments WHERE tdWebShopProductDocuments.DocumentID = tdDocuments.DocumentID " +
                        "AND ProductID= " + Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID") + ")";
                    // 306 appends DESC to the same subselect; 305 keeps the ascending default.
                    if (lOrderFieldID == 306) sDocumentSortField += " DESC ";
                    oParams.set_Prop("OrderField", sDocumentSortField);
                    break;
                // Same pattern for text documents: the PosIndex from tdWPTextDocuments under the
                // TextID portal parameter, with 3003 sorting descending.
                case 3002:
                case 3003:
                    // Subselect
                    string sTextSortField = "(SELECT TOP 1 PosIndex FROM tdWPTextDocuments WHERE tdWPTextDocuments.DocumentID=tdDocuments.DocumentID " +
                        "AND TextID= " + Toolfunctions.glGetWebPortalParam(oPortalInfo, "TextID") + ")";
                    if (lOrderFieldID == 3003) sTextSortField += " DESC ";
                    oParams.set_Prop("OrderField", sTextSortField);
                    break;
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
