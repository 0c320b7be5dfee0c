namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    using System;
    using System.Web;

    using dorrador.TalsaLor.Base.MailTools;
    using dorrador.TalsaLor.Sales.Orders;
    using dorrador.FrontendApp.Print;
    using dorrador.FrontendApp.WebPortal.Base;
    using dorrador.FrontendApp.WebPortal.BaseUpdates;
    using dorrador.FrontendApp.WebPortal.Shop;
    using dorrador.Sys.Data;
    using dorrador.Sys.Email;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Xml;
    using PublicEnums = dorrador.Sys.Data.PublicEnums;

    /// <summary>
    /// Portal element that overrides bDraw, bExecuteCmd and bOnInsertNewElement of WPElement; its
    /// settings come from the element properties loaded by bReadProps, and its texts come from
    /// gsGetElementText.
    /// </summary>
    public class PayPalForm : WPElement
	{
        /// <summary>
        /// Finds the order to pay and draws the form only when a tdSalesOrderPayments row links
        /// that order to the configured PayPal payment condition; otherwise, in CreateOrder mode
        /// only, it draws a form for the current cart instead. Returns false only when the
        /// properties cannot be read or mbCreatePayPalForm fails; every case that draws nothing
        /// returns true.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            var sFormat = string.Empty;          
            DynamicObject props = oProps;

            sFormat = props.get_sProp("WPFormatButtonExt", string.Empty);
            if (sFormat.bIsNullOrEmpty())
            {
                sFormat = props.get_sProp("ClassButton", string.Empty);   
            }

            int lTyp = 0;
            // Only the exact string "true" selects the cart-based lookup (lTyp -1); any other
            // value, including the "-1" written by bOnInsertNewElement, keeps lTyp at 0 and the
            // OrderID parameter path.
            if (props.get_sProp("ParamType", string.Empty) == "true")
            {
                lTyp = -1;
            }

            // Payment condition an order must carry in tdSalesOrderPayments before a form is drawn
            // for it; with the default 0 the check below looks for PaymentCondition=0.
            int lPCond = props.get_lProp("PayPalPaymentID", 0);
            bool bCartListing = props.get_bProp("CartListing", false);
            bool bCreateOrder = props.get_bProp("CreateOrder", false);

            // Logging of the PayPal steps follows the general property Shop_PayPal_LogActive; the
            // other methods read the same property again.
            bool gbLogActive = true;
            if (GeneralProperties.gbGetGeneralProperty(moPortalInfo.oClientInfo, "Shop_PayPal_LogActive", false))
            {
                gbLogActive = true;
            }
            else
            {
                gbLogActive = false;
            }

            // Shoppingkorb-Nummer holen
            int lShoppingCartID = 0;

            // Beleg-Nummer holen
            int lOrderID = 0;
            // Three ways to get the order: CreateOrder uses the current cart looked up with
            // argument 1 and its stored OrderID; lTyp 0 reads the OrderID portal parameter;
            // otherwise the current cart is looked up with argument 4. Only the cart paths set
            // lShoppingCartID, and when no cart is found lOrderID stays 0.
            if (bCreateOrder)
            {
                lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, 1);
                if (lShoppingCartID != 0)
                {
                    lOrderID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }
            else if (lTyp == 0)
            {
                lOrderID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "OrderID");
            }
            else
            {
                lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, 4);
                if (lShoppingCartID != 0)
                {
                    lOrderID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }

            // With lOrderID 0 (no cart, or a cart without an order) this looks for an OrderID=0
            // payment row. When a row matches, the form is drawn for the order itself and the cart
            // ID is passed as 0, so no temporary order is created.
            if (DataMethods.gbDBExists(moPortalInfo.oClientInfo, "OrderID", "tdSalesOrderPayments", "OrderID=" + lOrderID + " AND PaymentCondition=" + lPCond, PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                if (!mbCreatePayPalForm(lOrderID, osHTML, bCartListing, 0))
                {
                    return false;
                }
            }
            else
            {
                // Without a matching payment row only CreateOrder mode continues; the parameter
                // and argument-4 cart paths draw nothing and return true. The cart ID is logged
                // before the zero check, so a missing cart is logged as CartID:0.
                if (bCreateOrder)
                {
                    if (gbLogActive)
                    {
                        moPortalInfo.oClientInfo.LogSysEvent("PayPal mit Warenkorb ohne Beleg/ CartID:" + lShoppingCartID);
                    }
                    if (lShoppingCartID == 0)
                    {
                        return true;   // No shopping-cart no order 
                    }
                    else
                    {
                        // Show Payment-Form
                        if (!mbCreatePayPalForm(0, osHTML, bCartListing, lShoppingCartID))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the PayPal block for an existing order (lOrderID) or for a cart (lShoppingCartID
        /// &gt; 0). For a cart, a temporary order is created and loaded so totals and positions can
        /// be read, and the form is written with cart-based URLs; the order is deleted and the cart
        /// reset at the end. Example: bDraw passes order 0 and cart 42, so a new order is created,
        /// return and notify use ID=42 with R=SC and R=NC, and cart 42 ends with OrderID=0 and
        /// CartType=1 again.
        /// </summary>
        private bool mbCreatePayPalForm(int lOrderID, FastString osHTML, bool bCartListing, int lShoppingCartID)
        {
            var oOrder = new SalesOrder();

            bool gbLogActive = true;
            if (GeneralProperties.gbGetGeneralProperty(moPortalInfo.oClientInfo, "Shop_PayPal_LogActive", false))
            {
                gbLogActive = true;
            }
            else
            {
                gbLogActive = false;
            }

            // Both IDs zero is treated as a configuration error: an error entry is added and
            // nothing is written.
            if (lOrderID == 0 && lShoppingCartID == 0)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Beleg oder Warenkorb nicht konfiguriert"), string.Empty, dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                return false;
            }

            // The cart takes precedence: any lOrderID passed in is replaced by the newly created
            // order's ID, and that ID is the one deleted at the end.
            if (lShoppingCartID > 0)
            {
                lOrderID = SalesOrders.glCreateSalesOrder(moPortalInfo, false);            
                if (gbLogActive)
                {
                    moPortalInfo.oClientInfo.LogSysEvent("PayPal Beleg temporär erzeugt: " + lOrderID);
                }
            }
            // Loading happens before any HTML is appended, so on failure the output stays
            // untouched and false is returned with an error entry; the fourth argument is the
            // inverse of bCartListing.
            if (!oOrder.gbLoad(moPortalInfo.oClientInfo, lOrderID, false, !bCartListing))
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Beleg konnte nicht geladen werden"), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
                return false;
            }

            string sActionURL = string.Empty;
            string sReceiver = string.Empty;
            string sButtonDescription = string.Empty;
            string sButtonClass = string.Empty;
            string sBodyClass = string.Empty;
            string sSuccessText = string.Empty;
            string sFailureText = string.Empty;
            string sSuccessClass = string.Empty;
            string sFailureClass = string.Empty;
            int lSuccessID, lFailureID;
            string sURL;

            bool bBackToSuccess = false;

            // Liest die Attribute des Elements
            sActionURL = base.oProps.get_sProp("ActionURL", string.Empty);
            // An empty ActionURL falls back to PayPal's standard web-payment endpoint, the same
            // value bOnInsertNewElement stores for new elements.
            if (string.IsNullOrEmpty(sActionURL))
            {
                sActionURL = "https://www.paypal.com/cgi-bin/webscr";
            }

            // Liest die Attribute des Elements
            sReceiver = base.oProps.get_sProp("BusinessEMail", string.Empty);

            // Liest den Text des Buttons
            sButtonDescription = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonDescription", false);
            // The button text falls back to "PayPal" when the element text is empty.
            if (string.IsNullOrEmpty(sButtonDescription))
            {
                sButtonDescription = "PayPal";
            }

            // Liest die Attribute des Elements
            sButtonClass = base.oProps.get_sProp("WPFormatButtonExt", string.Empty);
            // Each CSS class here and below is read from the *Ext property first and falls back to
            // the plain Class* property; an empty result means no class attribute is written.
            if (sButtonClass.bIsNullOrEmpty()) sButtonClass = base.oProps.get_sProp("ClassButton", string.Empty);

            // Liest die Attribute des Elements
            sBodyClass = base.oProps.get_sProp("WPFormatExt", string.Empty);
            if (sBodyClass.bIsNullOrEmpty()) sBodyClass = base.oProps.get_sProp("ClassElement", string.Empty);

            // Liest die Attribute des Elements
            lSuccessID = base.oProps.get_lProp("SuccessPageID", 0);
            lFailureID = base.oProps.get_lProp("FailurePageID", 0);
            // Success and failure pages default to the page holding this element, so the return
            // and cancel_return fields are written unless the current page ID itself is not
            // positive.
            if (lSuccessID == 0) lSuccessID = moPage.lCurrentPageID;
            if (lFailureID == 0) lFailureID = moPage.lCurrentPageID;

            // Liest die Texte des Elements
            sSuccessText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "SuccessText", true);
            // Both status texts are read with the last argument true, unlike ButtonDescription;
            // FailureText may contain $ErrMsg$, which is replaced with the session error text
            // further down.
            sFailureText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "FailureText", true);

            // Liest die Attribute des Elements
            sSuccessClass = base.oProps.get_sProp("WPFormatSuccessTextExt", string.Empty);
            if (sSuccessClass.bIsNullOrEmpty()) sSuccessClass = base.oProps.get_sProp("ClassSuccessText", string.Empty);

            // Liest die Attribute des Elements
            sFailureClass = base.oProps.get_sProp("WPFormatFailureTextExt", string.Empty);
            if (sFailureClass.bIsNullOrEmpty()) sFailureClass = base.oProps.get_sProp("ClassFailureText", string.Empty);

            // Schreibe das DIV-Tag
            osHTML.bAppend("<div");
            // The outer div wraps the status messages and the form, and it is closed after the
            // form whether or not the form is drawn.
            if (!string.IsNullOrEmpty(sBodyClass))
                osHTML.bAppend(" class=\"" + sBodyClass + "\" ");
            osHTML.bAppend(">");

            // An empty BusinessEMail produces a visible hint only in edit mode; outside edit mode
            // the form is still written with an empty business field.
            if (string.IsNullOrEmpty(sReceiver) && moPortalInfo.bInEditMode)
            {
                osHTML.bAppend("{" + Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Business-E-Mail fuer PayPal-Element hinterlegen") + "}");
                osHTML.bAppend("<br>");
            }

            // There should be a Paypal-SuccessBack here previously executed and not yet thrown (Session-Variables....)
            if (moPortalInfo.oClientInfo.oSessionCache.glGetValue("PayPalForm", "Success", "Success") != 0)
            {
                // bExecuteCmd stores -1 under PayPalForm/Success after a confirmed payment; any
                // nonzero value shows the success text and sets bBackToSuccess, so the form is not
                // offered a second time.
                osHTML.bAppend("<div ");
                if (!sSuccessClass.bIsNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sSuccessClass + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sSuccessText);
                osHTML.bAppend("</div>");
                bBackToSuccess = true;
            }

            // The failure flag only adds a message: the form is still drawn, so the customer can
            // pay again. $ErrMsg$ receives the FailureText session value, which bExecuteCmd fills
            // from sInfo: empty for a plain cancel, and a mismatch text when an R=S amount check
            // failed.
            if (moPortalInfo.oClientInfo.oSessionCache.glGetValue("PayPalForm", "Failure", "Failure") != 0)
            {
                osHTML.bAppend("<div ");
                if (!sFailureClass.bIsNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sFailureClass + "\"");
                osHTML.bAppend(">");
                string sErrMsg = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("PayPalForm", "Failure", "FailureText", "");
                osHTML.bAppend(StringFunctions.Replace(sFailureText, "$ErrMsg$", sErrMsg, true));
                osHTML.bAppend("</div>");
            }
            // Both flags are cleared right after reading, so each message appears on one render
            // only; the FailureText value itself stays and is overwritten by the next failure.
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("PayPalForm", "Failure", "Failure");
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("PayPalForm", "Success", "Success");


            // The current shop ID is sent as S in every URL so bExecuteCmd can restore the shop
            // and look up its SalesOrderType.
            int lShopIDTemp = ShopFunctions.glGetCurrentShopID(moPortalInfo);

            // Übergibt Daten zu PayPal
            if (!bBackToSuccess)
            {

                // FORM
                osHTML.bAppend("<form action=\"" + sActionURL + "\" method=\"post\">");
                // The form posts to ActionURL; business names the receiving PayPal account taken
                // from BusinessEMail.
                osHTML.bAppend("<input type=\"hidden\" name=\"business\" value=\"" + sReceiver + "\" />");

                // Success-Returl-URL 
                if (lSuccessID > 0)
                {
                    // return points back to the success page with parameters that bExecuteCmd
                    // decodes: a cart uses ID=<cart>&NR=&R=SC, an order uses
                    // ID=<order>&NR=<number>&R=S. Example: order 1234 with number A-77 in shop 3
                    // gives ID=1234&NR=A-77&R=S&S=3.
                    osHTML.bAppend("<input type=\"hidden\" name=\"return\" value=\"");
                    if (lShoppingCartID > 0)
                    {
                        sURL = Links.gsGetPageLink(moPortalInfo,
                            lSuccessID, 0, base.oProps.get_bProp("UseSSL", false), "ID=" + lShoppingCartID + "&NR=&R=SC&S=" + lShopIDTemp,
                            base.lElementID, 0, 0, string.Empty, true, true);
                    }
                    else
                    {
                        sURL = Links.gsGetPageLink(moPortalInfo,
                            lSuccessID, 0, base.oProps.get_bProp("UseSSL", false), "ID=" + oOrder.lOrderID + "&NR=" + oOrder.oMember.get_sProp("OrderNumber") + "&R=S&S=" + lShopIDTemp,
                            base.lElementID, 0, 0, string.Empty, true, true);
                    }
                    osHTML.bAppend(sURL);
                    osHTML.bAppend("\">");
                    osHTML.bAppend("<input type=\"hidden\" name=\"rm\" value=\"2\">"); // 2 = GET Method  1 = Default=Post Only PayPal Data-Methods
                }
                
                // Eventuel Cancel-Returl-URL
                if (lFailureID > 0)
                {
                    // cancel_return uses R=FC for a cart and R=F for an order. In the cart case
                    // the ID is the temporary order's ID, not the cart ID, and bExecuteCmd only
                    // logs R=FC without setting a failure flag.
                    osHTML.bAppend("<input type=\"hidden\" name=\"cancel_return\" value=\"");
                    if (lShoppingCartID > 0)
                    {
                        sURL = Links.gsGetPageLink(moPortalInfo,
                            lFailureID, 0, base.oProps.get_bProp("UseSSL", false), "ID=" + oOrder.lOrderID + "&NR=&R=FC&S=" + lShopIDTemp,
                            base.lElementID, 0, 0, string.Empty, true, true);
                    }
                    else
                    {
                        sURL = Links.gsGetPageLink(moPortalInfo,
                            lFailureID, 0, base.oProps.get_bProp("UseSSL", false), "ID=" + oOrder.lOrderID + "&NR=" + oOrder.oMember.get_sProp("OrderNumber") + "&R=F&S=" + lShopIDTemp,
                            base.lElementID, 0, 0, string.Empty, true, true);
                    }
                    osHTML.bAppend(sURL);
                    osHTML.bAppend("\">");
                }

                // Notify-Back-URL
                osHTML.bAppend("<input type=\"hidden\" name=\"notify_url\" value=\"");
                {
                    // notify_url always targets the page holding this element rather than the
                    // success page, with R=NC plus the cart ID or R=N plus order ID and number;
                    // bExecuteCmd acts on these only when payment_status is COMPLETED.
                    if (lShoppingCartID > 0)
                    {
                        sURL = Links.gsGetPageLink(moPortalInfo,
                            moPage.lCurrentPageID, 0, base.oProps.get_bProp("UseSSL", false), "ID=" + lShoppingCartID + "&NR=&R=NC&S=" + lShopIDTemp,
                            base.lElementID, 0, 0, string.Empty, true, true);
                    }
                    else
                    {
                        sURL = Links.gsGetPageLink(moPortalInfo,
                            moPage.lCurrentPageID, 0, base.oProps.get_bProp("UseSSL", false), "ID=" + oOrder.lOrderID + "&NR=" + oOrder.oMember.get_sProp("OrderNumber") + "&R=N&S=" + lShopIDTemp,
                            base.lElementID, 0, 0, string.Empty, true, true);
                    }
                    
                    if (gbLogActive)
                    {
                        moPortalInfo.oClientInfo.LogSysEvent("PayPal (255) notify_url by CreatePayPalForm: " + sURL);
                    }

                    osHTML.bAppend(sURL);
                }
                osHTML.bAppend("\">");

                // bCartListing selects an itemised _cart upload; otherwise the whole order is sent
                // as one _xclick item carrying its gross sum.
                if (bCartListing)
                {
                    if (!mbCreateCartDetailInformations(oOrder, osHTML))
                        return false;
                }
                else
                {
                    if (!mbCreateCartSumInformations(oOrder, osHTML))
                        return false;
                }

                // BUTTON
                osHTML.bAppend("<input type=\"submit\"");
                if (!string.IsNullOrEmpty(sButtonClass))
                    osHTML.bAppend(" class=\"" + sButtonClass + "\"");
                osHTML.bAppend(" value=\"" + sButtonDescription + "\" />");
                osHTML.bAppend("</form>");
            }

            osHTML.bAppend("</div>");


            // Cart cleanup runs after the form is complete because the hidden fields were read
            // from the temporary order. The order is deleted, the cart row is unlinked (OrderID=0,
            // OrderDate NULL, CartType=1) and the cart becomes current cart of kind 1 again. The
            // lasting order is created later in bExecuteCmd on R=SC.
            if (lShoppingCartID > 0)
            {
                // Temporäre Bestellung löschen 
                if (gbLogActive)
                {
                    moPortalInfo.oClientInfo.LogSysEvent("PayPal temporären Beleg löschen");
                }
                SalesOrderMethodsT.gbDeleteSalesOrder(moPortalInfo.oClientInfo, lOrderID);

                string sDBVar = "OrderID=0,OrderDate=NULL,CartType=1";
                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", sDBVar, "ShoppingCartID=" + lShoppingCartID);

                ShoppingCartFunctions.gbSetCurrentShoppingCart(moPortalInfo, lShoppingCartID, 1);
            }

            return true;
        }

        /// <summary>
        /// Builds the _xclick fields for a single item. item_name comes from the OrderDescription
        /// property translated into the portal language, with $OrderNumber$ and $CustomerNumber$
        /// filled from the order, and amount is OrderSumGross formatted by msFormatPrice. Always
        /// returns true.
        /// </summary>
        private bool mbCreateCartSumInformations(SalesOrder oOrder, FastString osHTML)
        {

            string sOrdDesc = base.oProps.get_sProp("OrderDescription", string.Empty);

            sOrdDesc = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sOrdDesc, moPortalInfo.sLanguage);

            // A positive InStr result means the order number contains "neu"; in that case
            // $OrderNumber$ is removed instead of filled. $CustomerNumber$ is then replaced with
            // string.Replace, which matches case-sensitively.
            if (StringFunctions.InStr(-1, oOrder.oMember.get_sProp("OrderNumber", string.Empty), "neu", false) > 0)
                sOrdDesc = StringFunctions.Replace(sOrdDesc, "$OrderNumber$", string.Empty, true);
            else
                sOrdDesc = StringFunctions.Replace(sOrdDesc, "$OrderNumber$", oOrder.oMember.get_sProp("OrderNumber", string.Empty), true);
            // Add also Customer-no here
            sOrdDesc = sOrdDesc.Replace("$CustomerNumber$", oOrder.oMember.get_sProp("CustomerNumber", string.Empty));

            osHTML.bAppend("<input type=\"hidden\" name=\"cmd\" value=\"_xclick\" />");
            osHTML.bAppend("<input type=\"hidden\" name=\"item_name\" value=\"" + sOrdDesc + "\" />");
            osHTML.bAppend("<input type=\"hidden\" name=\"amount\" value=\"" + msFormatPrice(oOrder.oMember.get_cProp("OrderSumGross", 0M)) + "\" />");
            // currency_code is the order's CurrUnit as stored, with no mapping.
            osHTML.bAppend("<input type=\"hidden\" name=\"currency_code\" value=\"" + oOrder.oMember.get_sProp("CurrUnit", string.Empty) + "\">");

            return true;
        }

        /// <summary>
        /// Builds the _cart fields. Each position with ProductID &gt; 0 contributes PriceS +
        /// DiscountS; non-negative sums become numbered items with quantity 1, and negative sums
        /// are collected into one discount_amount_cart. The remaining gap between OrderSumGross and
        /// the position total becomes one extra item. Example: 50.00, 30.00 and -10.00 with gross
        /// 83.30 give items 50.00 and 30.00, a discount of 10.00, and item 3 of 13.30, so the cart
        /// again totals 83.30.
        /// </summary>
        private bool mbCreateCartDetailInformations(SalesOrder oOrder, FastString osHTML)
        {
            // Item numbers start at 1 and grow only when an item is written, so skipped or
            // negative positions leave no gaps, and the difference item takes the next free
            // number.
            int nPosCount = 1;
            decimal cPosSum;
            string sPosDesc;
            decimal cPosSumTotal = 0;

            osHTML.bAppend("<input type=\"hidden\" name=\"cmd\" value=\"_cart\" />");
            osHTML.bAppend("<input type=\"hidden\" name=\"upload\" value=\"1\" />");
            osHTML.bAppend("<input type=\"hidden\" name=\"currency_code\" value=\"" + oOrder.oMember.get_sProp("CurrUnit", string.Empty) + "\">");

            decimal cDiscountPos;
            cDiscountPos = 0;

            string sDiscountDesc = string.Empty;

            // Add all Positions first with Positive Prices, Discounts later
            foreach (SalesOrderPos oPos in oOrder.Positions)
            {
                // Positions without a positive ProductID are skipped here; their value, if any,
                // ends up in the difference item because it is missing from cPosSumTotal.
                if (oPos.oMember.get_lProp("ProductID", 0) > 0)
                {
                    // The line total includes the position discount, and it is added to
                    // cPosSumTotal whether it is positive or negative, which keeps the difference
                    // check consistent with the discount field.
                    cPosSum = oPos.oMember.get_cProp("PriceS", 0M) + oPos.oMember.get_cProp("DiscountS", 0M);
                    cPosSumTotal += cPosSum;

                    // The description is the quantity with at most two decimals (format #0.##),
                    // the unit, Name1 and Name2, separated by spaces.
                    sPosDesc = StringFunctions.Format(oPos.oMember.get_cProp("Quantity", 0M), "#0.##") + " " + oPos.oMember.get_sProp("Unit") + " " + oPos.oMember.get_sProp("Name1") + " " + oPos.oMember.get_sProp("Name2");

                    // Negative line totals are not sent as items; they are summed into
                    // cDiscountPos and sent once as discount_amount_cart after the loop.
                    if (cPosSum < 0)
                    {
                        cDiscountPos += cPosSum;
                        // additional discount Pos
                        if (string.IsNullOrEmpty(sDiscountDesc))
                            sDiscountDesc = sPosDesc;
                        else
                            sDiscountDesc = " / " + sPosDesc;
                    }
                    else
                    {
                        // Field names carry the running number (item_name_1, quantity_1, amount_1,
                        // and so on); only the description is HTML-encoded.
                        osHTML.bAppend("<input type=\"hidden\" name=\"item_name_" + nPosCount + "\" value=\"");
                        osHTML.bAppend(StringFunctions.gsEncodeStringHTML(sPosDesc, true));
                        osHTML.bAppend("\" />");

                        osHTML.bAppend("<input type=\"hidden\" name=\"quantity_" + nPosCount + "\" value=\"");
                        osHTML.bAppend(1);                        // 1 For complete sum instead of single pos price
                        osHTML.bAppend("\"/>");

                        osHTML.bAppend("<input type=\"hidden\" name=\"amount_" + nPosCount + "\" value=\"");
                        osHTML.bAppend(msFormatPrice(cPosSum));
                        osHTML.bAppend("\"/>");

                        nPosCount += 1;
                    }
                }

            }

            if (cDiscountPos < 0)
            {
                // Handling of complete order discount - Paypal does not like negative prices to aggregate is for all positions of receipt in one total discount amount
                osHTML.bAppend("<input type=\"hidden\" name=\"discount_amount_cart\" value=\"");
                osHTML.bAppend(msFormatPrice(cDiscountPos * -1));                // makes positive price                                
                osHTML.bAppend("\"/>");
            }

            // Add not already fractioned prices aka Taxes for complete Sum
            decimal cPosSumDiff = oOrder.oMember.get_cProp("OrderSumGross", 0M) - cPosSumTotal;
            // A zero difference writes no extra item.
            if (cPosSumDiff != 0)
            {
                osHTML.bAppend("<input type=\"hidden\" name=\"item_name_" + nPosCount + "\" value=\"");
                // PriceType -1 picks the translated "Steuerkorrektur" label; any other value picks
                // "Steuer".
                if (oOrder.oMember.get_lProp("PriceType", 0) == -1)
                    osHTML.bAppend(StringFunctions.gsEncodeStringHTML(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Steuerkorrektur")));
                else
                    osHTML.bAppend(StringFunctions.gsEncodeStringHTML(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Steuer")));

                osHTML.bAppend("\" />");

                osHTML.bAppend("<input type=\"hidden\" name=\"quantity_" + nPosCount + "\" value=\"");
                osHTML.bAppend(1);                        // 1 For complete sum instead of single pos price
                osHTML.bAppend("\"/>");

                osHTML.bAppend("<input type=\"hidden\" name=\"amount_" + nPosCount + "\" value=\"");
                osHTML.bAppend(msFormatPrice(cPosSumDiff));
                osHTML.bAppend("\"/>");
            }

            return true;

        }

        /// <summary>
        /// Handles the requests coming back through return, cancel_return and notify_url. It
        /// normalises R and skips work while a run for the same ID is marked busy. It then
        /// validates the order (S and F) or turns a cart into a saved order (SC) and compares
        /// mc_gross with the order sum. Finally it creates tasks, updates ManualOrderState and, on
        /// success, builds documents and sends mails. Returns false only when the properties cannot
        /// be read.
        /// </summary>
        public override bool bExecuteCmd()
        {
            int lSalesOrderTyp;

            // The request log is written before bReadProps and wrapped in try/catch, so a logging
            // error is itself logged instead of stopping the command.
            bool gbLogActive = GeneralProperties.gbGetGeneralProperty(moPortalInfo.oClientInfo, "Shop_PayPal_LogActive", false);
            if (gbLogActive)
            {
                try
                {
                    var sLogString = "PayPal (410) Execute Call for RawURL: " + moPortalInfo.oRequest.RawUrl + dorrador.Sys.Tools.StringFunctions.vbCrLf() + dorrador.Sys.Tools.StringFunctions.vbCrLf();
                    sLogString += "ID: " + dorrador.Sys.Tools.DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ID")) + dorrador.Sys.Tools.StringFunctions.vbCrLf();
                    sLogString += "NR: " + Toolfunctions.gsGetWebPortalParam(moPortalInfo, "NR");
                    sLogString += "R: " + Toolfunctions.gsGetWebPortalParam(moPortalInfo, "R");
                    sLogString += "S: " + dorrador.Sys.Tools.DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "S"));
                    moPortalInfo.oClientInfo.LogSysEvent(sLogString);
                }
                catch (Exception ex)
                {
                    moPortalInfo.oClientInfo.LogSysEvent("PayPal (421) Execute Call Logging Error: " + ex.Message);
                }

            }
            
            // Ermittelt die Properties des Elements
            if (!bReadProps())
                return false;

            // Vorbelegung Order-Success Mail
            var sMail = string.Empty;
            int lTeamID = 0, lOrderState = 0;
            var sComment = string.Empty;
            var sInfo = string.Empty;
            bool bResultIsValid = false;

            // Id aus dem Parameter-String
            int lOrderID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ID"));

            // Nummer aus dem Parameter-String
            var sOrderNr = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "NR");

            // Ergebnis aus dem Parameter-String
            var sOrderState = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "R");

            // Shop-ID aus dem Parameter-String
            int lShopID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "S"));

            // R=N comes from an order's notify_url. A payment_status of COMPLETED, compared in
            // upper case, is handled like a return with R=S; any other status, for example
            // Pending, ends the call with true before the busy flag is touched.
            if (sOrderState == "N")
            {
                var sPaymentStatus = moPortalInfo.oRequest.Form["payment_status"];
                if (dorrador.Sys.Tools.StringFunctions.UCase(sPaymentStatus) == "COMPLETED")
                {
                    sOrderState = "S";
                }
                else
                {
                    return true;
                }       
            }

            // R=NC is the cart counterpart: COMPLETED becomes SC, and any other status returns
            // true without further work.
            if (sOrderState == "NC")
            {
                // Sofortige Bezahlung ist erfolgt
                var sPaymentStatus = moPortalInfo.oRequest.Form["payment_status"];
                if (gbLogActive)
                {
                    moPortalInfo.oClientInfo.LogSysEvent("PayPal Notification Call - State: " + sPaymentStatus);
                }
                if (dorrador.Sys.Tools.StringFunctions.UCase(sPaymentStatus) == "COMPLETED")
                {
                    sOrderState = "SC";
                }
                else
                {
                    return true;
                }
            }

            // Busy flag per ID, stored as DateTime ticks in a portal parameter named
            // PayPalExecuteWorking_<ID>; a value newer than 30 seconds stops this call. Example:
            // flag set at 12:00:00 and a call at 12:00:10 give tOld 11:59:40, which is earlier, so
            // the call returns; a call at 12:00:45 gives tOld 12:00:15 and proceeds. A flag that
            // is never reset stops blocking after 30 seconds.
            string sExeWorking = "PayPalExecuteWorking_" + lOrderID;
            long sOldExeTimeTicks = dorrador.Sys.Tools.DataTypeFunctions.glCLong(Toolfunctions.gsGetWebPortalParam(moPortalInfo, sExeWorking));
            if (sOldExeTimeTicks > 0)
            {
                DateTime tOld = DateTime.Now;
                tOld = tOld.AddSeconds(-30);
                if (tOld.Ticks < sOldExeTimeTicks)
                {
                    if(gbLogActive)
                    {
                        moPortalInfo.oClientInfo.LogSysEvent("PayPal Execute cancled by Busy-Flag!");
                    }
                    return true;    // Running process Timestamp smaller than 30 Sec -> Could still be running or timeout
                }
            }
            // The flag is set before any database work, and every later return clears it to 0, so
            // only calls for the same ID that overlap within 30 seconds are turned away.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, sExeWorking, DateTime.Now.Ticks.ToString());

            // S=0 falls back to the current shop; a positive S also becomes the current shop; a
            // negative value is used unchanged for the SalesOrderType lookup.
            if (lShopID == 0)
        	{
	        	 lShopID = ShopFunctions.glGetCurrentShopID(moPortalInfo);
	        } 
	        else if (lShopID > 0)
	        {
	        	ShopFunctions.gbSetCurrentShopID(moPortalInfo, lShopID);
	        }
  		    // The shop's SalesOrderType is part of the order check for R=S and R=F.
  		    lSalesOrderTyp = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "SalesOrderType", "tdWPShops", "ShopID=" + lShopID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (gbLogActive)
            {
                moPortalInfo.oClientInfo.LogSysEvent("PayPal ShopID: " + lShopID);            
                moPortalInfo.oClientInfo.LogSysEvent("PayPal OrderType: " + lSalesOrderTyp);

                string sKeyValue = string.Empty;
                try
                {
                    // When logging is on, every posted form field is written to the log as name =
                    // value lines, followed by the key count.
                    for (int li = 0; li <= moPortalInfo.oRequest.Form.Keys.Count - 1; li++)
                    {
                        string sKeyName = moPortalInfo.oRequest.Form.Keys[li];
                        sKeyValue += " " + sKeyName + " = " + moPortalInfo.oRequest.Form[li] + dorrador.Sys.Tools.StringFunctions.vbCrLf();
                    }

                    moPortalInfo.oClientInfo.LogSysEvent("PayPal KeyValue-Pairs: " + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sKeyValue +
                                              dorrador.Sys.Tools.StringFunctions.vbCrLf() + "_ KeyCount: " + moPortalInfo.oRequest.Form.Keys.Count);
                }
                catch (Exception ex)
                {
                    moPortalInfo.oClientInfo.LogSysEvent(" ex from sKeyValueString: " + ex.Message + " __ " + sKeyValue);
                }
            }

            try
            {
                // bResultIsValid is true only when the request carries form fields. The amount
                // checks below apply only then; a request without form fields skips the comparison
                // and follows the success branch.
                if (moPortalInfo.oRequest.Form.Keys.Count > 0) bResultIsValid = true;
            }
            catch
            {
                bResultIsValid = false;
            }

            // R=S and R=F refer to an existing order: the ID, the order number from NR and the
            // shop's order type must all match one tdSalesOrders row; otherwise the busy flag is
            // cleared and nothing else happens.
            if (sOrderState == "S" || sOrderState == "F")
            {
                if (!DataMethods.gbDBExists(moPortalInfo.oClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lOrderID + " AND OrderNumber=" + DataTools.gsStr2Sql(sOrderNr) + " AND OrderType=" + lSalesOrderTyp, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, sExeWorking, 0);
                    return true;
                }

                if (sOrderState == "S")
                {
                    // Bezahl-Success
                    decimal cPayed = dorrador.Sys.Tools.DataTypeFunctions.gcCCur(dorrador.Sys.Tools.StringFunctions.Replace(dorrador.Sys.Tools.StringFunctions.Replace(moPortalInfo.oRequest.Form["mc_gross"], ",", "", true), ".", ",", true));
                    // cPayed comes from mc_gross with commas removed and the dot then turned into
                    // a comma, so "1,234.50" becomes "1234,50" before gcCCur converts it; the
                    // order sum is read straight from tdSalesOrders.
                    decimal cOrdSum = DataMethods.gcGetDBValue(moPortalInfo.oClientInfo, "OrderSumGross", "tdSalesOrders", "OrderID=" + lOrderID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // A mismatch turns the result into F. The F block below then sets the failure
                    // task values again and replaces sComment with TaskDescFailure or its default,
                    // so the mismatch text is kept only in sInfo, which reaches the session
                    // FailureText.
                    if (bResultIsValid && (cPayed != cOrdSum))
                    {
                        // Bezahlung stimmt nicht mit Belegsumme überein
                        sOrderState = "F";
                        sInfo = "Summen stimmen nicht überein";
                        sComment = "Paypal: Bezahlter Betrag stimmt nicht mit Belegsumme überein! (Bei Paypal bezahlter Betrag: " + cPayed + ") $1$";

                        // Per Aufgabe
                        sMail = moProps.get_sProp("TaskUserFailure");
                        lTeamID = moProps.get_lProp("TaskTeamFailure", 0);
                        lOrderState = moProps.get_lProp("ManualOrderStateFailure", 0);

                    }
                    else
                    {
                        // On a matching amount, or without form data, the success task user, team
                        // and manual order state come from the properties; the success text keeps
                        // $1$ for the order number, which is filled in before the task is created.
                        sMail = moProps.get_sProp("TaskUserSuccess");
                        lTeamID = moProps.get_lProp("TaskTeamSuccess", 0);
                        lOrderState = moProps.get_lProp("ManualOrderStateSuccess", 0);

                        sComment = moProps.get_sProp("TaskDescSuccess");
                        if (string.IsNullOrEmpty(sComment)) sComment = "Bestellung $1$ wurde erfolgreich bezahlt";

                        // This flag makes the next render of the form show the success text
                        // instead of the form.
                        moPortalInfo.oClientInfo.oSessionCache.gbSetValue("PayPalForm", "Success", "Success", -1);
                    }

                }
                // Runs for R=F from cancel_return and for an R=S call that the amount check turned
                // into F.
                if (sOrderState == "F")
                {
                    // Bezahlung abgebrochen

                    // Per Aufgabe
                    sMail =moProps.get_sProp("TaskUserFailure");
                    lTeamID = moProps.get_lProp("TaskTeamFailure", 0);
                    lOrderState = moProps.get_lProp("ManualOrderStateFailure", 0);

                    sComment = moProps.get_sProp("TaskDescFailure");
                    if (string.IsNullOrEmpty(sComment)) sComment = "Bezahlung von Bestellung $1$ wurde abgebrochen";

                    // FailureText is written before the Failure flag; the form replaces $ErrMsg$
                    // in its FailureText with this value, which is empty for a plain cancel.
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("PayPalForm", "Failure", "FailureText", sInfo);
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("PayPalForm", "Failure", "Failure", -1);

                }
            }

            // R=SC comes from the cart's return URL or from a completed NC notification; R=FC
            // reaches this block but has no branch of its own, so it only logs.
            if (sOrderState == "SC" || sOrderState == "FC")
            {
                // Bezahlung aus Shopping-Chart
                if (gbLogActive)
                {
                    moPortalInfo.oClientInfo.LogSysEvent("PayPal Result: " + sOrderState);
                }
                if (sOrderState == "SC")
                {
                    // Call with ID as Cart-ID instead of Beleg-ID                    
                    int lShoppingCartID = lOrderID;
                    // A cart ID of 0 cannot be turned into an order: a failure task is prepared
                    // with a fixed text and lOrderID stays 0.
                    if (lShoppingCartID == 0)
                	{
            			// Fehler - Warenkorb nicht vorhanden
            			// Per Aufgabe
            			sMail = moProps.get_sProp("TaskUserFailure");
            			lTeamID = moProps.get_lProp("TaskTeamFailure", 0);
            			sComment = "Warenkorb zu erhaltener PayPal-Zahlung nicht mehr vorhanden";
            			if (gbLogActive)
            			{
            			    moPortalInfo.oClientInfo.LogSysEvent("PayPal unbekannter Warenkorb");
            			}
            		}
            		else
            		{

                        if (gbLogActive)
                        {
                            moPortalInfo.oClientInfo.LogSysEvent("PayPal Result SC CartID:" + lShoppingCartID);
                        }
                        
                        // Without a logged-in customer, the buyer is logged in directly from the
                        // cart's AddressID and ContactID and the active customer for that address,
                        // before an order is looked up or created.
                        if (!moPortalInfo.oLogInInfo.bLoggedIn || moPortalInfo.oLogInInfo.lCustomerID == 0)
                        {
        	                // Kunde loggen, falls für portal erfordrlich
                            int lAddressID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "AddressID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            int lContactID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ContactID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        					int lCustomerID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "CustomerID", "tdCustomers", "InActive=0 AND AddressID=" + lAddressID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        					LogInFunctions.gbDirectLogin(moPortalInfo, lAddressID, lContactID, lCustomerID);
        	            }
        					
        				// Check whether the SalesOrder is already saved - If so - We dont need to save this one again. We need ot skip this part since the SalesOrder would be overwritten by the shoppingcrad again
                        lOrderID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // An order already linked to the cart is reused instead of creating a new
                        // one from the cart.
                        if (lOrderID != 0)
                        {
                            // Check whether the SalesOrder is already saved with Approval-State >0  - If so - Quit, to avoid double bookings!
                            int lApprovalState = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderState", "tdSalesOrders", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // A positive OrderState means this order was already processed, so a
                            // second SC call for the same cart ends here after clearing the busy
                            // flag.
                            if (lApprovalState > 0)
                            {
                                Toolfunctions.gbSetWebPortalParam(moPortalInfo, sExeWorking, 0);
                                return true;
                            }
                        }
                        else
                        {
                            // Erzeuge eine Auftragsbestätigung mit dem aktiven Warenkorb
                            ShoppingCartFunctions.gbSetCurrentShoppingCart(moPortalInfo, lShoppingCartID);
                            // The cart is made current with the overload that takes no kind
                            // argument, and a new order is created from it; the stored client
                            // value that still names this cart as the current cart is then
                            // deleted.
                            lOrderID = SalesOrders.glCreateSalesOrder(moPortalInfo, false);

                            // dont forget to delete ID from shoppingcart when creation of order was successfull and will stay!
                            DataMethods2.glDBDelete(moPortalInfo.oClientInfo, "tsClientValues", "ValueName='WebPortalParams_Shop_CurrentShoppingCart_1' AND ClientValue like '" + lShoppingCartID + "'", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        }

                        if (gbLogActive)
                        {
                            moPortalInfo.oClientInfo.LogSysEvent("PayPal (537): (sResult = SC || CartID = " + lShoppingCartID + ") lOrderID = " + lOrderID);
                        }

            			// If no order could be created, only the comment is set. sMail and lTeamID
            			// keep their defaults, so no task is created, and the success steps below
            			// are skipped because lOrderID is 0.
            			if (lOrderID == 0) 
                		{
        			        if (gbLogActive)
                            {
                                moPortalInfo.oClientInfo.LogSysEvent(moPortalInfo.oClientInfo.oErrors.sErrText());
                            }
							sComment = "Bestellung konnte nicht erzeugt werden";
						}
						else
						{
					        var oOrder = new SalesOrder();
							// A failed load is only logged; processing continues with this
							// SalesOrder object.
							if (!oOrder.gbLoad(moPortalInfo.oClientInfo, lOrderID, false)) {
						        if (gbLogActive)
                                {
                                    moPortalInfo.oClientInfo.LogSysEvent("Paypal: oOrder.gbLoad failed for lOrderID: " + lOrderID + ". oClientInfo-Errors: " + moPortalInfo.oClientInfo.oErrors.sErrText());
                                }
							}
						
							// Prüfe die Bezahlsumme durch PayPal
							decimal cPayed = dorrador.Sys.Tools.DataTypeFunctions.gcCCur(dorrador.Sys.Tools.StringFunctions.Replace(dorrador.Sys.Tools.StringFunctions.Replace(moPortalInfo.oRequest.Form["mc_gross"], ",", "", true), ".", ",", true));
							// cPayed uses the same mc_gross normalisation as the S branch; txn_id
							// is kept so it can be stored as PaymentRefInfo once the order is
							// saved.
							string sPayPalUID = moPortalInfo.oRequest.Form["txn_id"];						
        					decimal cOrderSum = oOrder.oMember.get_cProp("OrderSumGross", 0M);
					    
                            if (gbLogActive)
                            {
                                moPortalInfo.oClientInfo.LogSysEvent("Paypal cPayed: " + cPayed + " compare to cOrderSum: " + cOrderSum);
                            }
					    
							// On a mismatch the state becomes F and a failure task is prepared
							// with the paid amount in its comment. Unlike the S branch, no later
							// block replaces that comment, and no session failure flag is set. The
							// order is not saved, and the success steps below are skipped because
							// the state is no longer SC.
							if (bResultIsValid && (cPayed != cOrderSum))
							{
								// Bezahlung stimmt nicht mit Belegsumme überein
                                if (gbLogActive)
                                {
                                    moPortalInfo.oClientInfo.LogSysEvent("Paypal: Bezahlung stimmt nicht mit Belegsumme überein! sResult = F ");
                                }
								sOrderState = "F";
								sInfo = "Bezahlung stimmt nicht mit Belegsumme überein";
								
								// Per Aufgabe
								sMail = moProps.get_sProp("TaskUserFailure");
            					lTeamID = moProps.get_lProp("TaskTeamFailure", 0);

            					sComment = "Paypal: Bezahlter Betrag stimmt nicht mit Belegsumme überein! (Bei Paypal bezahlter Betrag: " + cPayed+ ") $1$";
            					lOrderState = moProps.get_lProp("ManualOrderStateFailure", 0);
							}
							else
							{
								sMail = moProps.get_sProp("TaskUserSuccess");
            					lTeamID = moProps.get_lProp("TaskTeamSuccess", 0);
            					lOrderState = moProps.get_lProp("ManualOrderStateSuccess", 0);

                                sComment = moProps.get_sProp("TaskDescSuccess");
                                if (string.IsNullOrEmpty(sComment)) sComment = "Bestellung $1$ wurde erfolgreich bezahlt";

                                // The success flag is set before saving, so it stays set even when
                                // the save below returns 0.
                                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("PayPalForm", "Success", "Success", -1);

                                // Save new Order to SalesOrders
								int lTempID = SalesOrderMethodsT.glSaveSalesOrder(moPortalInfo.oClientInfo, oOrder, true);
                                if (gbLogActive)
                                {
                                    moPortalInfo.oClientInfo.LogSysEvent("Paypal: oOrder (OrderID: " + lOrderID + ") final saved and returned with lTempID: " + lTempID + " and OrderNumber: " + oOrder.oMember.get_sProp("OrderNumber", string.Empty)
                                                               + " and Transaction_ID: " + sPayPalUID);
                                }
								// A save result of 0 switches the task to the failure user, team
								// and state with a fixed comment.
								if (lTempID == 0)
					    		{
									sMail = moProps.get_sProp("TaskUserFailure");
            						lTeamID = moProps.get_lProp("TaskTeamFailure", 0);
            						lOrderState = moProps.get_lProp("ManualOrderStateFailure", 0);

            						sComment = "Bestellung konnte nicht verarbeitet werden";
								}
								else
								{
									// The PayPal transaction ID is stored only when present and
									// only after a successful save.
									if (!string.IsNullOrEmpty(sPayPalUID)) DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSalesOrders", "PaymentRefInfo=" + sPayPalUID.gs2Sql(), "OrderID=" + lOrderID);
								}
							}

					        if (gbLogActive)
					        {
						        moPortalInfo.oClientInfo.LogSysEvent("PayPal Bestellung erzeugt: " + lOrderID + " - Nummer: " + oOrder.oMember.get_sProp("OrderNumber", string.Empty));
						    }
						}
	    			}
		        }
            	
            }
            // A task is created when a user or a team is set; sMail holds user initials, matched
            // against tsUsers.UserInitials. The comment is translated into that user's language,
            // or "D" when no user is given or found, and only then is $1$ replaced by the order
            // number from tdSalesOrders. Example: "Bestellung $1$ wurde erfolgreich bezahlt" with
            // number 10045 gets 10045 in place of $1$. With lOrderID 0, $1$ becomes empty. A
            // failed task creation is only logged.
            if (!string.IsNullOrEmpty(sMail) || lTeamID > 0)
            {    
	            var sLang = string.Empty;
    	        if (!string.IsNullOrEmpty(sMail))
    	        {
        		    sLang = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "UserLanguage", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(sMail), "D", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
	            }
	            else
	            {
	        	    sLang = "D";
		        }
		        
				sComment = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sComment, sLang);

            	sComment = StringFunctions.Replace(sComment, "$1$", DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + lOrderID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient), true);
                if (gbLogActive)
                {
                    moPortalInfo.oClientInfo.LogSysEvent("Paypal: create task for user: " + sMail + " or teamid: " + lTeamID + " with desc: " + sComment);
                }
                if (Tasks.glCreateEntityTask(moPortalInfo.oClientInfo, sComment, sMail, "SalesOrders", lOrderID, string.Empty, System.DateTime.Now, string.Empty, lTeamID) == 0) moPortalInfo.oClientInfo.LogSysEvent("Fehler beim Erzeugen einer Aufgabe in wfAspWPElementsShop.PayPalForm");
			}

			// A positive ManualOrderState from the chosen property set is written to the order; 0
			// leaves the order unchanged.
			if (lOrderState > 0)
			{
                if (gbLogActive)
                {
                    moPortalInfo.oClientInfo.LogSysEvent("Paypal: Update ManualOrderState to: " + lOrderState + " for OrderID: " + lOrderID);
                }
				DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSalesOrders", "ManualOrderState=" + lOrderState, "OrderID=" + lOrderID);
			}
			
            if (gbLogActive)
            {
                moPortalInfo.oClientInfo.LogSysEvent("Paypal: Infors before Document and Email-Sending: sResult= " + sOrderState + " UseOrderCreation-Property = " + base.oProps.get_bProp("UseOrderCreation") + " lOrderID = " + lOrderID);
            }
            // Follow-up steps run only for an order whose state is still S or SC; an amount
            // mismatch has already changed the state to F and skips them.
            if ((lOrderID != 0) && ((sOrderState == "S") || (sOrderState == "SC")))
            {
                

                int lDocumentID;
                string sDocumentID = "";

                // PrintFormID aus den Eigenschaften holen
                int lPrintFormID = base.oProps.get_lProp("PrintFormID", 0);
                int lSmartReportID = base.oProps.get_lProp("SmartReportID", 0);

                // PDF anhängen
                if ((lOrderID != 0) && base.oProps.get_bProp("AttachPDF", false))
                {
                    // With AttachPDF, an order document is created; SmartReportID takes precedence
                    // over PrintFormID. A resulting ID of 0 leaves sDocumentID empty.
                    if (lSmartReportID > 0)
                    {
                        lDocumentID = ToolFunctions.glCreateOrderDocument(moPortalInfo.oClientInfo, lOrderID, 0, ToolFunctions.wfEnumOrderType.wfSalesOrder, true, string.Empty, string.Empty, string.Empty, true, string.Empty, lSmartReportID);

                    }
                    else
                    {
                        lDocumentID = ToolFunctions.glCreateOrderDocument(moPortalInfo.oClientInfo, lOrderID, lPrintFormID, ToolFunctions.wfEnumOrderType.wfSalesOrder, true, "", "", "", true);
                    }

                    if (lDocumentID != 0) sDocumentID = lDocumentID.ToString();
                }

                // The cart is found again by OrderID so coupon documents for the sale can be added
                // to sDocumentID, which is passed by reference.
                int lShoppingCartID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCarts", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lShoppingCartID > 0) ShopFunctions.gAddSaleCouponDocuments(moPortalInfo, lShoppingCartID, ref sDocumentID);

                //Informationsmail versenden
                if ((lOrderID != 0) && base.oProps.get_lProp("MailTemplateInfo", 0) != 0)
                {                   
                    // The internal info mail is sent when MailTemplateInfo is set; a failure is
                    // only logged and does not stop the customer mail.
                    if (!mbSendInfoMail(moPortalInfo, lOrderID, sDocumentID, base.oProps))
                    {
                        if (gbLogActive)
                        {
                            moPortalInfo.oClientInfo.LogSysEvent("Paypal: Error in mbSendInfoMail: " + moPortalInfo.oClientInfo.oErrors.sErrText());
                        }
                    }
                }
                //Info-Bestätigung versenden
                if ((lOrderID != 0) && (base.oProps.get_lProp("MailTemplate", 0) != 0 || base.oProps.get_lProp("MailPageID", 0) != 0))
                {
                    // The customer mail is sent when a template or a mail page is configured; a
                    // failure is only logged.
                    if (!mbSendMail(moPortalInfo, lOrderID, sDocumentID, base.oProps))
                    {
                        if (gbLogActive)
                        {
                            moPortalInfo.oClientInfo.LogSysEvent("Paypal: Error in mbSendMail: " + moPortalInfo.oClientInfo.oErrors.sErrText());
                        }
                    }
                
                }
                // An archive document is requested for the order with the same print form and
                // smart report, and the submission is then recorded in the result log.
                SalesOrders.gbCreateSalesOrderArchiveDocumentAsync(moPortalInfo.oClientInfo, lShopID, lOrderID, lPrintFormID,lSmartReportID);

                // Log das Ergebnis
                Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bestellung abgeschickt"), 3000, lOrderID, "");
            }

            // The normal exit clears the busy flag so a later call for the same ID is not blocked.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, sExeWorking, 0);

            return true;
        }

        /// <summary>
        /// Defaults for a newly placed element: the PayPal endpoint as ActionURL, ParamType "-1"
        /// and the button text "PayPal".
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "ActionURL", "https://www.paypal.com/cgi-bin/webscr");
            EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "ParamType", "-1");
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonDescription", "PayPal");
            return true;
        }     

        /// <summary>
        /// Turns a price into dot-separated text: the string from Str is cut after two fraction
        /// digits without rounding, and a string without a dot gets ".00" appended. Examples:
        /// "12.345" becomes "12.34", "12" becomes "12.00", and "12.5" stays "12.5".
        /// </summary>
        private string msFormatPrice(decimal cPrice)
        {
            string sPrice;

            sPrice = DataTypeFunctions.Str(cPrice);
            if (StringFunctions.InStr(-1, sPrice, ".", true) > 0)
            {
                string[] sPrices;

                sPrices = StringFunctions.Split(sPrice, ".");
                sPrice = sPrices[0] + "." + StringFunctions.Left(sPrices[1], 2);
            }
            else
                sPrice += ".00";
            return sPrice;
        }

        /// <summary>
        /// Sends the internal order notice from template MailTemplateInfo: the template text with
        /// placeholders filled, followed by order number, customer matchcode, and net and gross
        /// sums. Recipients are MailTemplateInfoTo plus the template's To, CC and BCC addresses,
        /// joined with ";". Returns the result of gbSaveMail.
        /// </summary>
        private static bool mbSendInfoMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, DynamicObject oProps)
        {
            var osHTML = new FastString();
            string sMailSubject = string.Empty;
            string sMailFrom = string.Empty;
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            string sOrderNumber = string.Empty;
            string sOrderMatchCode = string.Empty;
            string sCurrUnit = string.Empty;
            decimal cOrderSumNet = 0;
            decimal cOrderSumGross = 0;
            int lCustomerID;
            int lAddressID = 0;
            Recordset rsOrder;

            // EMails zusammenstellen und versenden
            rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit", "tdSalesOrders", "OrderID=" + lOrderID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // If the order row is missing, the summary shows empty texts and zero sums; net is
            // gross minus TaxSum, for example 119.00 - 19.00 = 100.00.
            if (!rsOrder.EOF)
            {
                sOrderNumber = rsOrder["OrderNumber"].sValue;
                sOrderMatchCode = rsOrder["Matchcode"].sValue;
                lCustomerID = rsOrder["CustomerID"].lValue;
                lAddressID = rsOrder["AddressID"].lValue;
                sCurrUnit = rsOrder["CurrUnit"].sValue;
                cOrderSumGross = rsOrder["OrderSumGross"].cValue;
                cOrderSumNet = cOrderSumGross - rsOrder["TaxSum"].cValue;
            }

            // Belegbestätigungsmail versenden
            string sMailText = MailTools.gsGetTemplateText(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), null, ref sMailSubject, ref sDocumentID);
            // The template text is read without a recipient address (null), and placeholders are
            // filled in both body and subject before the summary lines are appended.
            mReplaceMailPlaceholder(oClientInfo, ref sMailText, ref sMailSubject, lOrderID);
            osHTML.bAppend(sMailText);
            osHTML.bAppend("<br><br>");
            osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Belegnummer") + ": " + sOrderNumber + "<br>");
            osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Kunde") + ": " + sOrderMatchCode + "<br>");
            osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (netto)") + ": " + DataTypeFunctions.gsFormatNumber(cOrderSumNet, 2) + " " + sCurrUnit + "<br>");
            osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (brutto)") + ": " + DataTypeFunctions.gsFormatNumber(cOrderSumGross, 2) + " " + sCurrUnit + "<br>");
            osHTML.bAppend("<br><br>");

            // Methodenübergreifende Variablen 
            var pcMailToAddresses = new Collection();
            var pcMailCCAddresses = new Collection();
            var pcMailBCCAddresses = new Collection();

            var sMailTo = string.Empty;
            var sMailCc = string.Empty;
            var sMailBcc = string.Empty;

            sMailTo = oProps.get_sProp("MailTemplateInfoTo", string.Empty);

            // Each address list is appended with ";" separators, so the MailTemplateInfoTo value
            // stays at the front of To.
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref pcMailToAddresses, ref pcMailCCAddresses, ref pcMailBCCAddresses);
            foreach (EMailAddress emailTo in pcMailToAddresses)
            {
                if (sMailTo.bIsNotNullOrEmpty())
                    sMailTo += ";";
                sMailTo += emailTo.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref pcMailToAddresses, ref pcMailCCAddresses, ref pcMailBCCAddresses);
            foreach (EMailAddress emailCc in pcMailCCAddresses)
            {
                if (sMailCc.bIsNotNullOrEmpty())
                    sMailCc += ";";
                sMailCc += emailCc.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref pcMailToAddresses, ref pcMailCCAddresses, ref pcMailBCCAddresses);
            foreach (EMailAddress emailBc in pcMailBCCAddresses)
            {
                if (sMailBcc.bIsNotNullOrEmpty())
                    sMailBcc += ";";
                sMailBcc += emailBc.sAddress;
            }


            // MailFrom finden
            sMailFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + oProps.get_lProp("MailTemplateInfo", 0), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Sender fallback order: the template's sender, then the order address's e-mail, then
            // the client's default sender.
            if (sMailFrom.bIsNullOrEmpty())
                sMailFrom = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (sMailFrom.bIsNullOrEmpty())
                sMailFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);

            int tlMailID = 0;
            int tlMailArchiveID = 0;
            // The mail is stored through gbSaveMail with sDocumentID passed unchanged and empty
            // activity fields, unlike mbSendMail.
            bool bOK = MailTools.gbSaveMail(oClientInfo, ref tlMailID, ref tlMailArchiveID, sMailFrom, sMailTo, sMailCc, sMailBcc, sMailSubject, osHTML.sString, 0, true, "", "", "", "", sDocumentID);

            return bOK;
        }

        /// <summary>
        /// Fills placeholders for an order. Order number, matchcode, currency and gross and net
        /// sums are filled in both body and subject. Address, contact, customer number, shipment
        /// and payment descriptions and a positions table are filled only in the body. Missing
        /// address or contact rows replace their placeholders with empty text.
        /// </summary>
        private static void mReplaceMailPlaceholder(ClientInfo oClientInfo, ref string sText, ref string sSubject, int lOrderID)
        {
            Recordset rsDBRecordset2;
            FastRecordset frsDBRecordset;
            // Address, contact and customer IDs are read from the order with one query each; 0 is
            // used when the order is missing.
            int lAddressId = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lContactId = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSalesOrders", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lCustomerId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSalesOrders", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // General Order Values
            rsDBRecordset2 = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit", "tdSalesOrders", "OrderID=" + lOrderID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rsDBRecordset2.EOF)
            {
                sText = StringFunctions.Replace(sText, "$OrderNumber$", rsDBRecordset2["OrderNumber"].sValue, true);
                sText = StringFunctions.Replace(sText, "$Matchcode$", rsDBRecordset2["Matchcode"].sValue, true);
                sText = StringFunctions.Replace(sText, "$CurrUnit$", rsDBRecordset2["CurrUnit"].sValue, true);
                sText = StringFunctions.Replace(sText, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(rsDBRecordset2["OrderSumGross"].cValue, 2), true);
                // Net is gross minus TaxSum, formatted with two decimals; gross 119 and TaxSum 19
                // give 100 with two decimals.
                sText = StringFunctions.Replace(sText, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(rsDBRecordset2["OrderSumGross"].cValue - rsDBRecordset2["TaxSum"].cValue, 2), true);

                sSubject = StringFunctions.Replace(sSubject, "$OrderNumber$", rsDBRecordset2["OrderNumber"].sValue, true);
                sSubject = StringFunctions.Replace(sSubject, "$Matchcode$", rsDBRecordset2["Matchcode"].sValue, true);
                sSubject = StringFunctions.Replace(sSubject, "$CurrUnit$", rsDBRecordset2["CurrUnit"].sValue, true);
                sSubject = StringFunctions.Replace(sSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(rsDBRecordset2["OrderSumGross"].cValue, 2), true);
                sSubject = StringFunctions.Replace(sSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(rsDBRecordset2["OrderSumGross"].cValue - rsDBRecordset2["TaxSum"].cValue, 2), true);
            }

            // Address Data
            frsDBRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "Matchcode, Name1, Name2, PhoneNr, MobilePhone, EMail", "tdAddresses", "AddressID=" + lAddressId, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // No address row blanks all address placeholders; otherwise the FastRecordset is read
            // by column index in select-list order: Matchcode, Name1, Name2, PhoneNr, MobilePhone,
            // EMail.
            if (frsDBRecordset.EOF)
            {
                sText = sText.Replace("$AddressMatchcode$", string.Empty);
                sText = sText.Replace("$AddressName1$", string.Empty);
                sText = sText.Replace("$AddressName2$", string.Empty);
                sText = sText.Replace("$AddressMobilePhone$", string.Empty);
                sText = sText.Replace("$AddressPhoneNr$", string.Empty);
                sText = sText.Replace("$AddressEMail$", string.Empty);
            }
            else
            {
                sText = sText.Replace("$AddressMatchcode$", frsDBRecordset[0].sValue);
                sText = sText.Replace("$AddressName1$", frsDBRecordset[1].sValue);
                sText = sText.Replace("$AddressName2$", frsDBRecordset[2].sValue);
                sText = sText.Replace("$AddressPhoneNr$", frsDBRecordset[3].sValue);
                sText = sText.Replace("$AddressMobilePhone$", frsDBRecordset[4].sValue);
                sText = sText.Replace("$AddressEMail$", frsDBRecordset[5].sValue);
            }

            // Contact Data
            frsDBRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "matchcode, firstname, lastname, phonenr, mobilephone, email", "tdcontacts", "contactID=" + lContactId, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (frsDBRecordset.EOF)
            {
                sText = sText.Replace("$ContactMatchcode$", string.Empty);
                sText = sText.Replace("$ContactFirstName$", string.Empty);
                sText = sText.Replace("$ContactLastName$", string.Empty);
                sText = sText.Replace("$ContactPhoneNr$", string.Empty);
                sText = sText.Replace("$ContactEMail$", string.Empty);
            }
            else
            {
                sText = sText.Replace("$ContactMatchcode$", frsDBRecordset[0].sValue);
                sText = sText.Replace("$ContactFirstName$", frsDBRecordset[1].sValue);
                sText = sText.Replace("$ContactLastName$", frsDBRecordset[2].sValue);
                sText = sText.Replace("$ContactPhoneNr$", frsDBRecordset[3].sValue);
                sText = sText.Replace("$ContactMobilePhoner$", frsDBRecordset[4].sValue);
                sText = sText.Replace("$ContactEMail$", frsDBRecordset[5].sValue);
            }

            // Customer Data
            sText = sText.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerId, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));

            // Payment and Shipment Techniques
            if (sText.Contains("$ShipmentConditionDesc$") || sText.Contains("$PaymentConditionDesc$"))
            {
                // Descriptions are looked up only when one of the two placeholders occurs. They
                // come from the cart linked to the order, joining shipment conditions by name and
                // payment conditions by ID, and become empty when no such cart exists.
                frsDBRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "S.ShipmentCondDesc,P.ConditionDesc", "tdWPShoppingCarts SC LEFT JOIN tdShipmentConditions S ON S.ShipmentCondName = SC.ShipmentCondition LEFT JOIN tdPaymentConditions P ON P.ConditionID = SC.PaymentCondition", "SC.OrderID=" + lOrderID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!frsDBRecordset.EOF)
                {
                    sText = sText.Replace("$ShipmentConditionDesc$", frsDBRecordset[0].sValue);
                    sText = sText.Replace("$PaymentConditionDesc$", frsDBRecordset[1].sValue);
                }
                else
                {
                    sText = sText.Replace("$ShipmentConditionDesc$", string.Empty);
                    sText = sText.Replace("$PaymentConditionDesc$", string.Empty);
                }
            }

            // Positionen
            if (StringFunctions.InStr(-1, sText, "$OrderPositions$", false) != 0)
            {
                // $OrderPositions$ becomes an HTML table with a translated header row and one row
                // per position, sorted by PosIndex; every cell is XML-encoded.
                var pPositions = new FastString();
                pPositions.bAppend("<table>" + StringFunctions.vbCrLf());

                pPositions.bAppend("<tr>" + StringFunctions.vbCrLf());
                pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
                pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
                pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
                pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());
                pPositions.bAppend("</tr>" + StringFunctions.vbCrLf());

                rsDBRecordset2 = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos", "OrderID=" + lOrderID, "", "PosIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!rsDBRecordset2.EOF)
                {
                    pPositions.bAppend("<tr>" + StringFunctions.vbCrLf());
                    pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsDBRecordset2["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsDBRecordset2["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsDBRecordset2["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsDBRecordset2["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsDBRecordset2["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rsDBRecordset2["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                    // The total column is PriceS + DiscountS, the same per-position amount used
                    // for the itemised PayPal cart.
                    pPositions.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rsDBRecordset2["PriceS"].cValue + rsDBRecordset2["DiscountS"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                    pPositions.bAppend("</tr>" + StringFunctions.vbCrLf());

                    rsDBRecordset2.MoveNext();
                }

                pPositions.bAppend("</table>");
                // The table replaces the placeholder through StringFunctions.Replace with the last
                // argument false, unlike the order-level replacements.
                sText = StringFunctions.Replace(sText, "$OrderPositions$", pPositions.sString, false);
            }

        }

    /// <summary>
    /// Sends the customer mail for an order. The recipient comes from the order's address and
    /// contact, with the logged-in contact as fallback. The body is a rendered portal page
    /// (MailPageID) followed by the template text (MailTemplate) after placeholder filling and a
    /// CreateOrderMailPayPal event; the template's own To, CC and BCC are added afterwards. Returns
    /// the result of gbSaveMail.
    /// </summary>
    private static bool mbSendMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, DynamicObject oProps)
        {
            var osHTML = new FastString();
            string sMailSubject = string.Empty;
            string sMailFrom = string.Empty;
            var pToAddress = new EMailAddress();
            int lTemplateID;
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            Recordset rsBLO;
            int lAddressId = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lContactId = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSalesOrders", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lCustomerId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSalesOrders", "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            string sTo = string.Empty;
            string sCC = string.Empty;
            string sBCC = string.Empty;

            // MailText an Empfänger zusammenstellen

            if (lContactId == 0) lContactId = oPortalInfo.oLogInInfo.lContactID;
            // pToAddress is filled from these IDs through SetEMail and SetEMailAlias; its sAddress
            // is used as To only on the template path.
            pToAddress.lAddressID = lAddressId;
            pToAddress.lContactID = lContactId;
            pToAddress.SetEMail(oClientInfo);
            pToAddress.SetEMailAlias(oClientInfo);

            //User-Mailtemplate
            lTemplateID = oProps.get_lProp("MailTemplate");


            // The mail page is drawn into osHTML before the template text, so when both are
            // configured the page comes first in the body.
            if (oProps.get_lProp("MailPageID") != 0)
            {
                // sDocType is switched to "4t" only while the page is drawn and restored
                // afterwards, so later output of this request keeps the previous value.
                var dummy = oPortalInfo.sDocType;
                oPortalInfo.sDocType = "4t";

                var sigPage = new WPPage();
                sigPage.bInit(oPortalInfo, oProps.get_lProp("MailPageID"));
                sigPage.bExternalMode = true;
                sigPage.bDraw(osHTML);

                oPortalInfo.sDocType = dummy;
            }


            // Without a template, sTo, sCC and sBCC stay empty, and the sender falls back to the
            // default.
            if (lTemplateID != 0)
            {
                string sMailText = MailTools.gsGetTemplateText(oClientInfo, lTemplateID, pToAddress, ref sMailSubject, ref sDocumentID);

                mReplaceMailPlaceholder(oClientInfo, ref sMailText, ref sMailSubject, lOrderID);

                var oDobMail = new DynamicObject();
                oDobMail.set_Prop("AddressID", pToAddress.lAddressID);
                oDobMail.set_Prop("ContactID", pToAddress.lContactID);
                oDobMail.set_Prop("MailTemplateID", lTemplateID);
                oDobMail.set_Prop("MailBody", sMailText);//MailTemplateText
                oDobMail.set_Prop("MailSubject", sMailSubject); //Replaced MailSubject
                oDobMail.set_Prop("PortalInfo", oPortalInfo);
                oDobMail.set_Prop("TO", pToAddress.sAddress);
                oDobMail.set_Prop("CC", sCC);
                oDobMail.set_Prop("BCC", sBCC);
                // The values are put into oDobMail, the event is raised, and then subject, To, CC,
                // BCC and body are read back, so any change made to the object during the event is
                // what gets sent.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "CreateOrderMailPayPal", string.Empty, oDobMail);

                sMailSubject = oDobMail.get_sProp("MailSubject");
                sTo = oDobMail.get_sProp("TO");
                sCC = oDobMail.get_sProp("CC");
                sBCC = oDobMail.get_sProp("BCC");

                osHTML.bAppend(oDobMail.get_sProp("MailBody"));
            }


            var pcMailToAddresses = new Collection();
            var pcMailCCAddresses = new Collection();
            var pcMailBCCAddresses = new Collection();

            // The template's addresses are appended to the To, CC and BCC values returned by the
            // event, using ";" separators.
            if (lTemplateID != 0)
            {
                MailTools.gbGetTemplateAdresses(oClientInfo, lTemplateID, ref pcMailToAddresses, ref pcMailCCAddresses, ref pcMailBCCAddresses);
                foreach (EMailAddress emailTo in pcMailToAddresses)
                {
                    if (sTo.bIsNotNullOrEmpty())
                        sTo += ";";
                    sTo += emailTo.sAddress;
                }
                MailTools.gbGetTemplateAdresses(oClientInfo, lTemplateID, ref pcMailToAddresses, ref pcMailCCAddresses, ref pcMailBCCAddresses);
                foreach (EMailAddress emailCc in pcMailCCAddresses)
                {
                    if (sCC.bIsNotNullOrEmpty())
                        sCC += ";";
                    sCC += emailCc.sAddress;
                }
                MailTools.gbGetTemplateAdresses(oClientInfo, lTemplateID, ref pcMailToAddresses, ref pcMailCCAddresses, ref pcMailBCCAddresses);
                foreach (EMailAddress emailBc in pcMailBCCAddresses)
                {
                    if (sBCC.bIsNotNullOrEmpty())
                        sBCC += ";";
                    sBCC += emailBc.sAddress;
                }


                // MailFrom finden
                sMailFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lTemplateID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            if (sMailFrom.bIsNullOrEmpty())
                sMailFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);

            // Process ToDo-var (Entering Activity for receiver)
            string sToDoSubject = string.Empty;
            string sToDoType = string.Empty;
            string sToDoMatchcode = string.Empty;
            string sToDoSource = string.Empty;
            int lMailID = 0;

            // Activity fields come from the template only when CreateContact is set; otherwise
            // they stay empty. Without a template the query uses MailTemplateID=0.
            rsBLO = DataMethods.grsGetDBRecordset(oClientInfo, "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType", "tdMailTemplates", "MailTemplateID=" + lTemplateID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rsBLO.EOF)
            {
                if (rsBLO["CreateContact"].bValue)
                {
                    sToDoSubject = rsBLO["ContactDesc"].sValue;
                    sToDoType = rsBLO["ContactType"].sValue;
                    sToDoMatchcode = rsBLO["ContactResult"].sValue;
                    sToDoSource = rsBLO["ContactTopic"].sValue;
                }
            }

            int lMailArchiveID = 0;
            // Document IDs are passed to gbSaveMail with commas instead of semicolons.
            sDocumentID = sDocumentID.Replace(";", ",");

            bool bOK = MailTools.gbSaveMail(oClientInfo, ref lMailID, ref lMailArchiveID, sMailFrom, sTo, sCC, sBCC, sMailSubject, osHTML.sString, 0, true, sToDoSubject, sToDoType, sToDoSource, sToDoMatchcode, sDocumentID);

            return bOK;
        }
        
    }
}
