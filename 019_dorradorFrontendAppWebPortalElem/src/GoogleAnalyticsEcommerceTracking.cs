/*
 * Emits the legacy ga.js ecommerce script for the order of the current shopping cart. Positions
 * for shipping, payment and perquisite products are left out of the item list, and their prices
 * are summed into the transaction's shipping value. Those products come from up to two element
 * properties, or, when neither is set, from the condition and perquisite tables plus two general
 * properties. Nothing is emitted without a profile. An HTML comment is emitted instead when no
 * order loads. Any exception is logged and the element still returns true.
 */
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Web;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    ///  Trackt Verkauf mit eCommerce Daten im Google Analytics-Account.
    /// </summary>
    public class GoogleAnalyticsEcommerceTracking : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            try
            {
                bool bLog;

                // Regelsatz lesen.
                if (!bReadProps())
                    return false;

                // Fragt Filterparameter ab.
                int lShippingProductID = this.oProps.get_lProp("ShippingProductID", 0);
                // Only positive IDs are used, and the second is skipped if it equals the first.
                int lShippingProductID2 = this.oProps.get_lProp("ShippingProductID2", 0);

                List<int> oVersandartArtikel = new List<int>();
                if (lShippingProductID > 0)
                    oVersandartArtikel.Add(lShippingProductID);
                if (lShippingProductID2 > 0 && !oVersandartArtikel.Contains(lShippingProductID2))
                    oVersandartArtikel.Add(lShippingProductID2);

                // Fragt ggf. alle Versandartartikel ab.
                if (oVersandartArtikel.Count == 0)
                {
                    // Versandkosten abziehen.
                    FastRecordset rsArticels = DataMethods.gfrsGetFastRecordset(oClientInfo, "ShipmentCondProductID", "tdShipmentConditions");
                    // Each table column is read through to EOF. An ID already in the list is not
                    // added again.
                    while (!rsArticels.EOF)
                    {
                        if (!oVersandartArtikel.Contains(rsArticels[0].lValue))
                            oVersandartArtikel.Add(rsArticels[0].lValue);
                        rsArticels.MoveNext();
                    }

                    // Verpackungskosten abziehen.
                    rsArticels = DataMethods.gfrsGetFastRecordset(oClientInfo, "PaymentCondProductID", "tdPaymentConditions");
                    while (!rsArticels.EOF)
                    {
                        if (!oVersandartArtikel.Contains(rsArticels[0].lValue))
                            oVersandartArtikel.Add(rsArticels[0].lValue);
                        rsArticels.MoveNext();
                    }

                    // Vergütungen mit Rechnungswirkung abziehen.
                    rsArticels = DataMethods.gfrsGetFastRecordset(oClientInfo, "TargetProductID", "tdWPPerquisiteProducts");
                    while (!rsArticels.EOF)
                    {
                        if (!oVersandartArtikel.Contains(rsArticels[0].lValue))
                            oVersandartArtikel.Add(rsArticels[0].lValue);
                        rsArticels.MoveNext();
                    }

                    // Vergütung per Zahlungsart
                    int lProductID = GeneralProperties.glGetGeneralProperty(oClientInfo, "WebportalShop_PaymentCondProductID", null, 0);
                    // The general properties are added only when positive. A missing property
                    // gives 0 and is ignored.
                    if (lProductID > 0 && !oVersandartArtikel.Contains(lProductID))
                        oVersandartArtikel.Add(lProductID);

                    // Vergütung per Versandart
                    lProductID = GeneralProperties.glGetGeneralProperty(oClientInfo, "WebportalShop_ShipmentCondProductID", null, 0);
                    if (lProductID > 0 && !oVersandartArtikel.Contains(lProductID))
                        oVersandartArtikel.Add(lProductID);
                }

                // Fragt andere Konfigurationsparameter ab.
                string sProfil = this.oProps.get_sProp("Profile", "");
                bLog = this.oProps.get_bProp("Logging", false);


                if (bLog)
                    this.moPortalInfo.oClientInfo.LogSysEvent("GoogleAnalytics eCommerce - ProfileID:" + sProfil);

                // An empty profile or "0" writes no output at all, not even the
                // incomplete-configuration comment.
                if (sProfil.Length > 0 && sProfil != "0")
                {
                    // Fragt Webshop-Bestellungsnummer ab.
                    int lShoppingCartID = WebPortal.Shop.ShoppingCartFunctions.glGetCurrentShoppingCart(this.moPortalInfo, 4);
                    // If the cart has no order yet, lOrderID is 0.
                    int lOrderID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, 0);

                    if (bLog)
                        this.moPortalInfo.oClientInfo.LogSysEvent("GoogleAnalytics eCommerce - CartID:" + lShoppingCartID.ToString());
                    if (bLog)
                        this.moPortalInfo.oClientInfo.LogSysEvent("GoogleAnalytics eCommerce - OrderID:" + lOrderID.ToString());

                    // Lädt zu trackende Bestellung.
                    SalesOrder oOrder = new SalesOrder();
                    oOrder.gbLoad(this.moPortalInfo.oClientInfo, lOrderID);
                    // The load counts as successful only if it leaves a positive order ID. A cart
                    // with no order falls to the else branch.
                    if (oOrder.lOrderID > 0)
                    {
                        if (bLog)
                            this.moPortalInfo.oClientInfo.LogSysEvent("GoogleAnalytics eCommerce - Order loaded.");

                        // Trackt die Positionen.
                        decimal cTotalQuantity;
                        // Despite its name, cTotalQuantity sums the Price property of the excluded
                        // positions. For example, excluded positions priced 4.90 and 1.50 give
                        // 6.40, which is sent as shipping.
                        cTotalQuantity = 0;
                        FastString oCommandos = new FastString();
                        foreach (SalesOrderPos oPos in oOrder.Positions)
                        {
                            if (bLog)
                                this.moPortalInfo.oClientInfo.LogSysEvent("GoogleAnalytics eCommerce - Running throught order pos.");

                            // A position is tracked as an item unless its ProductID is in the
                            // excluded list.
                            if (!oVersandartArtikel.Contains(oPos.oMember.get_lProp("ProductID", 0)))
                            {
                                // Trackt die Postion, wenn es sich nicht um eine Fracht-/Verpackungskostenposition handelt.
                                oCommandos.bAppend("_gaq.push(['_addItem',");
                                oCommandos.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("OrderNumber", "")) + "',");
                                oCommandos.bAppend("'" + HttpUtility.JavaScriptStringEncode(oPos.oMember.get_sProp("ProductNumber", "")) + "',");
                                oCommandos.bAppend("'" + HttpUtility.JavaScriptStringEncode(oPos.oMember.get_sProp("Name1", "")) + "',");
                                // ProductNumber fills both the sku and the category argument of
                                // _addItem.
                                oCommandos.bAppend("'" + HttpUtility.JavaScriptStringEncode(oPos.oMember.get_sProp("ProductNumber", "")) + "',");
                                oCommandos.bAppend("'" + HttpUtility.JavaScriptStringEncode(oPos.oMember.get_sProp("Price", "")) + "',");
                                oCommandos.bAppend("'" + HttpUtility.JavaScriptStringEncode(oPos.oMember.get_sProp("Quantity", "")) + "']);");
                            }
                            else
                                cTotalQuantity = cTotalQuantity + oPos.oMember.get_cProp("Price", 0);
                        }
                        #region GA-Code

                        // ga.js requires this order: account, page view, _addTrans, then every
                        // _addItem, then _trackTrans. The items are collected first so they can be
                        // inserted after _addTrans.
                        osHTML.bAppend("<script type=\"text/javascript\">");
                        osHTML.bAppend("var _gaq = _gaq || [];");
                        osHTML.bAppend("_gaq.push(['_setAccount', '" + HttpUtility.JavaScriptStringEncode(sProfil) + "']);");
                        osHTML.bAppend("_gaq.push(['_trackPageview']);");
                        osHTML.bAppend("_gaq.push(['_addTrans', ");
                        osHTML.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("OrderNumber", "")) + "',");//Transaktions-ID
                        osHTML.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("Name1", "")) + "',");//Angebotsadresse Name 1
                        osHTML.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("OrderSum", "")) + "',");//Auftragssumme
                        osHTML.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("TaxSum", "")) + "',");//Auftragssteuer
                        // The shipping sum is a decimal converted with ToString, so it is not
                        // passed through JavaScriptStringEncode like the other values.
                        osHTML.bAppend("'" + cTotalQuantity.ToString() + "',");//Versandkosten
                        osHTML.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("City", "")) + "',"); // Stadt
                        osHTML.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("State", "")) + "',"); // Bundesland 
                        osHTML.bAppend("'" + HttpUtility.JavaScriptStringEncode(oOrder.oMember.get_sProp("Country", "")) + "'"); // Land
                        osHTML.bAppend("]);");
                        osHTML.bAppend(oCommandos.sString);
                        osHTML.bAppend("_gaq.push(['_trackTrans']);");
                        osHTML.bAppend("(function() {");
                        osHTML.bAppend("var ga = document.createElement('script'); ga.type = 'text/javascript'; ga.async = true;");
                        // The script loads from the ssl or www host depending on the page's
                        // protocol.
                        osHTML.bAppend("ga.src = ('https:' == document.location.protocol ? 'https://ssl' : 'http://www') + '.google-analytics.com/ga.js';");
                        osHTML.bAppend("var s = document.getElementsByTagName('script')[0]; s.parentNode.insertBefore(ga, s); })();");
                        osHTML.bAppend("</script>");
                        #endregion
                    }
                    else
                    {
                        // This branch is reached when the order did not load.
                        if (bLog)
                            this.moPortalInfo.oClientInfo.LogSysEvent("GoogleAnalytics eCommerce- ProfilID fehlt.");
                        osHTML.bAppend("<!-- Google Analytics Konfiguration unvollständig. -->");
                    }
                }

            }
            catch (Exception oEx)
            {
                // Errors are logged regardless of the Logging property, and the method still
                // returns true.
                moPortalInfo.oClientInfo.LogSysEvent("GoogleAnalyticsEcommerceTracking: " + oEx.Message);
            }

            return true;
        }
    }
}
