/*
 * Reacts to stock-session events by queuing stock transfer positions for shops that export product
 * stocks. Both handlers walk the positions of one stock session. For each position with a product,
 * they find the shops that list that product at VariantID 0 and have ExportProductStocks set to
 * -1. For each such shop they call ShopConnectorProduct.addStockTransferPos once per Variant node
 * in the position's ProductInfo XML, or once with VariantID 0 when ProductInfo is empty.
 * StockSessionClose acts only on inventory-type sessions and StockSessionSave only on the other
 * movement types, so each movement type is handled by just one of the two.
 */
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.ShopConnector
{
    #region StockSessionClose

    /// <summary>
    /// Handles the after-event raised when an inventory is closed; sParams carries the InventoryID,
    /// and the stock session is looked up from the inventory row.
    /// </summary>
    class StockSessionClose : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {

            int lInventoryID = DataTypeFunctions.glCInt(sParams);
            // The inventory row links to its stock session, and the session's MovementType decides
            // whether this handler acts at all.
            int lStockSessionID = DataMethods.glGetDBValue(oClientInfo, "StockSessionID", "tdInventory", "InventoryID=" + lInventoryID, 0);
            int lMovementType = DataMethods.glGetDBValue(oClientInfo, "MovementType", "tdStockSessions", "SessionID=" + lStockSessionID, 0);
            // Only inventory movements are handled here; every other movement type is picked up by
            // StockSessionSave instead.
            if (lMovementType == (int)wfEnumMovementTypes.wfMovementTypeInventory)
            {
                Recordset oRsPos = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID,ProductInfo", "tdStockSessionPos", "SessionID=" + lStockSessionID, "", "");
                while (!oRsPos.EOF)
                {
                    int lProductID = oRsPos["ProductID"].lValue;
                    string sProductInfo = oRsPos["ProductInfo"].sValue;
                    // Positions with ProductID 0 or below carry no product and are skipped.
                    if (lProductID > 0)
                    {
                        //Shops mit ProductID und VariantID=0
                        Recordset oRsShop = DataMethods.grsGetDBRecordset(oClientInfo, "s.ShopID", "tdSCProducts p inner join tdSCShops s on s.ShopID = p.ShopID", "VariantID = 0 and s.ExportProductStocks = -1 and p.productid=" + lProductID, "", "");
                        // Only shops that map the product at VariantID 0 and have stock export
                        // switched on (-1) are collected, so a product listed in three such shops
                        // queues its entries three times, once per shop.
                        while (!oRsShop.EOF)
                        {
                            int lShopID = oRsShop["ShopID"].lValue;
                            // ProductInfo is parsed again for each shop; when it is empty the
                            // product is queued once with VariantID 0.
                            if (sProductInfo.bIsNotNullOrEmpty())
                            {
                                XmlDocument oXml = new XmlDocument();
                                // A parse failure records the error in oClientInfo.oErrors and
                                // returns at once, so the remaining shops and positions of this
                                // session are not queued.
                                if (!oXml.loadXML(sProductInfo))
                                {
                                    oClientInfo.oErrors.bAdd((int)wfEnumErrorMsgCodes.wfErrorGeneralError, Dictionary.gsTranslate(oClientInfo, "Fehler beim Einlesen der Varianten-/Chargeninformation: ") + oXml.parseError.reason, Dictionary.gsTranslate(oClientInfo, "Lagerprüfung"), wfEnumErrorTypes.wfErrorTypeError);
                                    return;
                                }

                                // Every Variant element anywhere in the document is used, and each
                                // is expected to have a VariantID child. Example: two Variant
                                // nodes with IDs 5 and 7 queue two entries for this shop,
                                // (product, 5) and (product, 7).
                                XmlNodeList oVariants = oXml.selectNodes("//Variant");
                                foreach (XmlNode oVariant in oVariants)
                                {
                                    int lVariantID = DataTypeFunctions.glCInt(oVariant.selectSingleNode("VariantID").text);

                                    ShopConnectorProduct.addStockTransferPos(oClientInfo, lShopID, lProductID, lVariantID);
                                }
                            }
                            else
                            {
                                ShopConnectorProduct.addStockTransferPos(oClientInfo, lShopID, lProductID, 0);
                            }
                            oRsShop.MoveNext();
                        }
                    }
                    oRsPos.MoveNext();
                }
            }
        }

        /// <summary>
        /// No before-check is made, so closing an inventory is never cancelled here.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
    #endregion

    #region StockSessionSave

    /// <summary>
    /// Handles the after-event of saving a stock session; here sParams carries the SessionID itself
    /// rather than an InventoryID.
    /// </summary>
    class StockSessionSave : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {

            int lStockSessionID = DataTypeFunctions.glCInt(sParams);
            int lMovementType = DataMethods.glGetDBValue(oClientInfo, "MovementType", "tdStockSessions", "SessionID=" + lStockSessionID, 0);
            // Inventory sessions are skipped here because StockSessionClose handles them when the
            // inventory is closed.
            if (lMovementType != (int)wfEnumMovementTypes.wfMovementTypeInventory)
            {
                Recordset oRsPos = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID,ProductInfo", "tdStockSessionPos", "SessionID=" + lStockSessionID, "", "");
                while (!oRsPos.EOF)
                {
                    int lProductID = oRsPos["ProductID"].lValue;
                    string sProductInfo = oRsPos["ProductInfo"].sValue;
                    if (lProductID > 0)
                    {
                        //Shops mit ProductID und VariantID=0
                        Recordset oRsShop = DataMethods.grsGetDBRecordset(oClientInfo, "s.ShopID", "tdSCProducts p inner join tdSCShops s on s.ShopID = p.ShopID", "VariantID = 0 and s.ExportProductStocks = -1 and p.productid=" + lProductID, "", "");
                        // Same shop selection and per-variant queuing as in StockSessionClose.
                        while (!oRsShop.EOF)
                        {
                            int lShopID = oRsShop["ShopID"].lValue;

                            if (sProductInfo.bIsNotNullOrEmpty())
                            {
                                XmlDocument oXml = new XmlDocument();
                                // On invalid ProductInfo XML the error goes to oClientInfo.oErrors
                                // and the rest of the session is left unprocessed.
                                if (!oXml.loadXML(sProductInfo))
                                {
                                    oClientInfo.oErrors.bAdd((int)wfEnumErrorMsgCodes.wfErrorGeneralError, Dictionary.gsTranslate(oClientInfo, "Fehler beim Einlesen der Varianten-/Chargeninformation: ") + oXml.parseError.reason, Dictionary.gsTranslate(oClientInfo, "Lagerprüfung"), wfEnumErrorTypes.wfErrorTypeError);
                                    return;
                                }

                                XmlNodeList oVariants = oXml.selectNodes("//Variant");
                                foreach (XmlNode oVariant in oVariants)
                                {

                                    int lVariantID = DataTypeFunctions.glCInt(oVariant.selectSingleNode("VariantID").text);

                                    ShopConnectorProduct.addStockTransferPos(oClientInfo, lShopID, lProductID, lVariantID);
                                }
                            }
                            else
                            {
                                ShopConnectorProduct.addStockTransferPos(oClientInfo, lShopID, lProductID, 0);
                            }
                            oRsShop.MoveNext();
                        }
                        
                    }
                    
                    oRsPos.MoveNext();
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
    #endregion
}
