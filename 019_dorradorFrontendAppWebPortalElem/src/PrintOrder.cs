/*
 * Renders a portal element that draws one link, opening a print download for a sales order in a
 * new window. bDraw reads the element properties and works out which order to print. It then
 * builds the download URL from the web root, the order data and the form options, and writes the
 * anchor. If no order can be found, it returns true and writes nothing. bOnInsertNewElement sets
 * the default button text when an editor first creates the element.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using SYSM = dorrador.Sys.Main;
using DAT = dorrador.Sys.Data.DataMethods;
using UT = dorrador.FrontendApp.WebPortal.Base.Toolfunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop;
    public class PrintOrder : WebPortal.Base.WPElement {
        public override bool bDraw(FastString osHTML) {
            // bReadProps fills oProps, and every later step reads from it, so a failed read stops
            // drawing and returns false.
            var bln = bReadProps();
            if (!bln) {
                return false;
            }

            string sUrl, sClass;
            int lParamType, lOutputFormat, lFormID, lSmartReportID, lOrderID=0;
            string sWebPageRoot;
            // The extended format class wins; the plain ClassButton property is used only when it
            // is empty.
            sClass = oProps.get_sProp("WPFormatButtonExt");
            if (sClass.bIsNullOrEmpty()) {
                sClass = oProps.get_sProp("ClassButton");
            }
            lParamType = oProps.get_lProp("ParamType");
            lOutputFormat = oProps.get_lProp("OutputFormat");
            lFormID = oProps.get_lProp("PrintFormID");
            lSmartReportID = oProps.get_lProp("SmartReportID");
            // ParamType 0 takes the order from the visitor's stored shopping cart; any other value
            // reads OrderID straight from the page parameters.
            switch (lParamType) {
                case 0: {
                        int lReferencedShoppingCartID = WebPortal.Shop.ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, (int)dorrador.Sys.wfEnumCartTypes.WPSHOPPINGCART_STORED);
                        // A cart ID of 0 means there is no stored cart, so lOrderID stays 0 and
                        // the link is not drawn later.
                        if (lReferencedShoppingCartID != 0) {
                            lOrderID = DAT.glGetDBValue(moPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lReferencedShoppingCartID.ToString(),
                                0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        }

                        break;
                    }

                default: {
                        lOrderID = UT.glGetWebPortalParam(moPortalInfo, "OrderID");
                        break;
                    }
            }
            sWebPageRoot = moPortalInfo.oClientInfo.sWebPageRoot;
            // Absolute links put the configured host URL for the current scheme in front of the
            // web root. When no link URL is configured, the system web-root name is used instead,
            // and its first argument selects SSL.
            if (moPortalInfo.bUseAbsoluteLinks) {
                if (moPortalInfo.bSSL) {
                    if (moPortalInfo.sLinkURLSSL.bIsNotNullOrEmpty()) {
                        sWebPageRoot = moPortalInfo.sLinkURLSSL + moPortalInfo.oClientInfo.sWebPageRoot;
                    } else {
                        sWebPageRoot = SysOptions.get_sWebRootName(true, moPortalInfo.oClientInfo.sAppName);
                    }
                } else {
                    if (moPortalInfo.sLinkURL.bIsNotNullOrEmpty()) {
                        sWebPageRoot = moPortalInfo.sLinkURL + moPortalInfo.oClientInfo.sWebPageRoot;
                    } else {
                        sWebPageRoot = SysOptions.get_sWebRootName(false, moPortalInfo.oClientInfo.sAppName);
                    }
                }
            }
            // The order number is looked up in the sales orders by OrderID and sent in the query
            // string together with the ID.
            sUrl = sWebPageRoot + "/ie50/system/batchprint/order_download_direct.aspx?ClientID=" + moPortalInfo.oClientInfo.sClientID + "&OrderID=" + lOrderID.ToString() 
                + "&OrderNumber=" + DAT.gsGetDBValue(moPortalInfo.oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + lOrderID.ToString(), "",
                                                     dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + "&OrderType=Sales";
            // A smart report ID wins over a print form ID and gets the SR prefix, e.g.
            // SmartReportID 12 gives FormID=SR12. When both are 0, no FormID is sent.
            if (lSmartReportID > 0) {
                sUrl += "&FormID=SR" + lSmartReportID.ToString();
            } else if (lFormID != 0) {
                sUrl += "&FormID=" + lFormID.ToString();
            }

            // OutputFormat 0 asks for a PDF; every other value asks for the file to open directly.
            if (lOutputFormat == 0) {
                sUrl += "&PDFFormat=-1";
            } else {
                sUrl += "&DirectOpen=-1";
            }

            if (oProps.get_bProp("CombineAllForms")) {
                sUrl += "&CombineAllForms=-1";
            }

            var sServiceText = UT.gsGetElementText(moPortalInfo, mlElementID, "ButtonText", false);
            // This check comes after the URL and the text are built, so those lookups still run.
            // An order that can't be found returns true with no HTML.
            if (lOrderID == 0) {
                return true;
            }

            osHTML.bAppend("<a href=\"" + sUrl + "\" target=\"_blank\" ");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            
            if (sClass.bIsNotNullOrEmpty()) {
                osHTML.bAppend(" class=\"" + sClass + "\"");
            }

            osHTML.bAppend(">");
            osHTML.bAppend(sServiceText);
            osHTML.bAppend("</a>");

            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo) {
            // Stores the default translatable button text when an editor inserts the element.
            WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonText", "Druckansicht", false);
            return true;
        }
    }
