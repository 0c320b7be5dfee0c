/*
 * Renders a shop-page button for SOFORT bank-transfer payment and runs the payment round trip
 * behind it. bDraw emits a clickable block whose link returns to the same page with
 * SOFORTStatus=Redirect. bExecuteCmd switches on that parameter. In the Redirect step it builds a
 * throwaway sales order to price the cart, posts a multipay XML request to the SOFORT API and
 * sends the browser to the returned payment URL. On Success it creates and loads the final order,
 * checks the paid amount against the SOFORT transaction, saves it, then sends mails and creates
 * tasks. Any failure after payment is reported through mbCreateFailTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.Print;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Base.MailTools;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Shop element that is configured by element properties: the SOFORT credentials, target pages,
    /// reason templates, mail templates, print and report IDs, and task recipients. It both draws
    /// the payment button (bDraw) and processes the command round trips (bExecuteCmd). Both methods
    /// read the same property set through bReadProps and base.oProps.
    /// </summary>
    public class SOFORTTransaction : WPElement
    {

        /// <summary>
        /// Writes the button markup into osHTML and returns false only when bReadProps fails. The
        /// markup is a div with an inline onclick that sets window.location to the action link.
        /// Inside it go an optional label element holding the translated element text and an
        /// optional image. CSS classes come from the WPFormat*Ext properties, falling back to the
        /// Class* properties when those are empty.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            string sMainClass = null;
            string sImageClass = null;
            string sTextClass = null;
            string sText = null;
            string sAPIKey = null;
            string sPictureURL;
            string sActionLink;
            int lCustomerNumber;
            int lProjectID;

            // The properties must be loaded before base.oProps is read below. Returning false here
            // leaves osHTML untouched.
            if (!bReadProps()) return false;

            dorrador.Sys.Tools.DynamicObject oProps = base.oProps;

            //Daten aus definierenden Element lesen
            lCustomerNumber = oProps.get_lProp("CustomerNumber", 0);
            // A CustomerNumber or ProjectID of 0 and an empty APIKey are treated as "not
            // configured". This matters only for the edit-mode hint below; in live mode the button
            // is drawn regardless.
            lProjectID = oProps.get_lProp("ProjectID", 0);
            sAPIKey = oProps.get_sProp("APIKey", "");
            sPictureURL = oProps.get_sProp("ImagePath", "");
            // Each class lookup prefers the extended format property. For example, if
            // WPFormatMainExt is empty and ClassMain is "shopBtn", the div gets class="shopBtn".
            // If both are empty, no class attribute is written at all.
            sMainClass = oProps.get_sProp("WPFormatMainExt", "");
            if (string.IsNullOrEmpty(sMainClass)) sMainClass = oProps.get_sProp("ClassMain", "");
            sImageClass = oProps.get_sProp("WPFormatImageExt", "");
            if (string.IsNullOrEmpty(sImageClass)) sImageClass = oProps.get_sProp("ClassImage", "");
            sTextClass = oProps.get_sProp("WPFormatTextExt", "");
            if (string.IsNullOrEmpty(sTextClass)) sTextClass = oProps.get_sProp("ClassText", "");


            
            // In the page editor, a missing credential replaces the whole button with a list of
            // hints, one per missing value, separated by <BR>. If all three values are set, the
            // message stays empty and the normal button is drawn, even in edit mode.
            if (moPortalInfo.bInEditMode) { 
                string edMode_Msg = string.Empty;

                // The first hint assigns and the later ones append with +=. A missing customer
                // number therefore always appears first, and any combination of the three hints
                // can appear.
                if (lCustomerNumber == 0) edMode_Msg = "Bitte geben Sie ihre SOFORT-Kundennummer in den Einstellungen des Elements an <BR>";
                if (string.IsNullOrEmpty(sAPIKey)) edMode_Msg += "Bitte geben Sie einen SOFORT-API-Key in den Einstellungen des Elements an <BR>";
                if (lProjectID == 0) edMode_Msg += "Bitte geben Sie eine SOFORT-Project-ID in den Einstellungen des Elements an";

                // Returning true here counts as a successful draw. The page keeps rendering, but
                // this element shows only the configuration hints.
                if (!string.IsNullOrEmpty(edMode_Msg))
                {
                    osHTML.bAppend(edMode_Msg);
                    return true;
                }

            }
            
            // The link leads back to the current page, tied to this element, with the query
            // SOFORTStatus=Redirect. That value is what bExecuteCmd switches on to start the
            // payment request.
            sActionLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, "SOFORTStatus=Redirect", lElementID);

            //ElementText
            sText = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "Text", false);


            // ImagePath is taken as relative to the portal image folder. For example,
            // "pay/sofort.png" becomes the image root returned by gsGetImagePath, plus
            // "/pay/sofort.png". An empty property suppresses the img tag further down.
            if (!string.IsNullOrEmpty(sPictureURL)) sPictureURL = Toolfunctions.gsGetImagePath(moPortalInfo, false, false) + "/" + sPictureURL;

            // The whole block is clickable through an inline onclick rather than an anchor.
            // sActionLink is placed inside single quotes in the JavaScript, so the link text must
            // not contain a single quote.
            osHTML.bAppend("<div style='cursor: pointer;' onclick=\"window.location='" + sActionLink + "'\" ");

            osHTML.bAppend(" id =\"" + sElementName + "\" ");

            if (!string.IsNullOrEmpty(sMainClass)) osHTML.bAppend(" class=\"" + sMainClass + "\" ");

            osHTML.bAppend(">");

            // The label tag name comes from moPortalInfo.sLabelTag, so the same tag is used to
            // open and close it. The text is inserted unencoded, as returned by gsGetElementText.
            if (!string.IsNullOrEmpty(sText))
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);

                osHTML.bAppend(" id=\"" + sElementName + "_Text\" ");

                if (!string.IsNullOrEmpty(sTextClass)) osHTML.bAppend(" class=\"" + sTextClass + "\" ");

                osHTML.bAppend(">");

                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // The image gets the id <element name>_img, parallel to the _Text id of the label.
            // This lets styles address either child.
            if (!string.IsNullOrEmpty(sPictureURL))
            {
                osHTML.bAppend("<img id=\"" + sElementName + "_img\" ");

                if (!string.IsNullOrEmpty(sImageClass)) osHTML.bAppend(" class=\"" + sImageClass + "\" ");

                osHTML.bAppend(" src=\"" + sPictureURL + "\" /> ");
            }

          
            // Always closes the div, even when neither text nor image was written. In that case
            // the clickable block is empty.
            osHTML.bAppend("</div>");

            return true;
        }

        /// <summary>
        /// Turns the error section of a SOFORT XML response into an HTML message. An empty string
        /// means no //errors node was found, which callers read as success. Otherwise it appends
        /// one numbered block per matched node, holding the Code, Message and Field texts. Each
        /// text stays empty when its selectSingleNode lookup returns null.
        /// </summary>
        private string msHandleErrors(ref dorrador.Sys.Xml.XmlDocument oXMLResponse)
        {
            dorrador.Sys.Xml.XmlNodeList ErrorsNode;
            ErrorsNode = oXMLResponse.selectNodes("//errors");
            // A null node list and an empty one are treated alike, so a response without any
            // errors element passes as error-free.
            if (ErrorsNode == null || ErrorsNode.length == 0) { return string.Empty; }

            FastString sError = new FastString();
            sError.bAppend("Es sind folgende Fehler aufgetreten:<br><br>");
            string sCode;
            string sMessage;
            string sField;
            dorrador.Sys.Xml.XmlNode oChildNode;
            int iFehler = 1;

            // iFehler numbers the blocks starting at 1. For example, two matched nodes give
            // "1.<br>…" followed by "2.<br>…", and each block ends with a double <br>.
            foreach (dorrador.Sys.Xml.XmlNode error in ErrorsNode)
            {
                sCode = "";
                sMessage = "";
                sField = "";

                // The lookups use the '//' axis, which XPath evaluates from the document root
                // rather than from the current error node.
                oChildNode = error.selectSingleNode("//code");
                if (oChildNode != null) sCode = oChildNode.text;
                oChildNode = error.selectSingleNode("//message");
                if (oChildNode != null) sMessage = oChildNode.text;
                oChildNode = error.selectSingleNode("//field");
                if (oChildNode != null) sField = oChildNode.text;

                // Concatenating the int with a string calls ToString on it, so the number appears
                // as a plain integer before the dot.
                sError.bAppend(iFehler + ".<br>");
                sError.bAppend("Code: " + sCode + "<br>");
                sError.bAppend("Message: " + sMessage + "<br>");
                sError.bAppend("Field: " + sField + "<br><br>");
                iFehler = iFehler + 1;
            }

            return sError.sString;
        }

        /// <summary>
        /// Builds an HTTP Basic Authorization value from the SOFORT customer number and API key,
        /// joined by a colon. For example, customer 12345 with key "abc" gives "Basic " followed by
        /// the Base64 form of "12345:abc".
        /// </summary>
        private string msGetHTTPHeader(int lSOFORTCustomerNumber, string sSOFORTAPIKey)
        {
            // Encoding.Default is the platform's default text encoding. Only ASCII characters in
            // the key are encoded the same way on every platform.
            Byte[] lAuthKey = System.Text.Encoding.Default.GetBytes(lSOFORTCustomerNumber + ":" + sSOFORTAPIKey);
            return "Basic " + Convert.ToBase64String(lAuthKey);
        }

        /// <summary>
        /// Formats an amount as text with a dot as the decimal mark, as used in the multipay
        /// request. Extra decimals are cut off, not rounded. For example, "19.999" becomes "19.99",
        /// "20" becomes "20.00", and "19.5" stays "19.5", because Left takes at most two
        /// characters.
        /// </summary>
        private string msFormatPrice(Decimal cPrice)
        {
            string sResult;
            sResult = DataTypeFunctions.Str(cPrice);

            // The branch depends on the text form produced by DataTypeFunctions.Str. A dot found
            // by InStr means a fractional part is present. Without a dot the value is treated as
            // whole and ".00" is appended.
            if (StringFunctions.InStr(-1, sResult, ".", true) > 0)
            {
                string[] parts = StringFunctions.Split(sResult, ".");
                // Split yields the integer and fractional parts around the dot. Only parts[0] and
                // parts[1] are used.
                sResult = parts[0] + "." + StringFunctions.Left(parts[1], 2);
            }
            else sResult = sResult + ".00";

            return sResult;
        }

        /// <summary>
        /// Builds the version-2 transaction_request document that asks SOFORT for the details of
        /// one transaction. The Success branch sends it to read back the paid amount.
        /// </summary>
        private dorrador.Sys.Xml.XmlDocument msGetTransactionRequestXML(string sTransactionNumber)
        {
            dorrador.Sys.Xml.XmlDocument oXMLTransactionNumber = new dorrador.Sys.Xml.XmlDocument();
            // The transaction number is concatenated straight into the markup, and loadXML parses
            // the resulting string.
            oXMLTransactionNumber.loadXML("<transaction_request version=\"2\"><transaction>" + sTransactionNumber + "</transaction></transaction_request>");
            return oXMLTransactionNumber;
        }

        /// <summary>
        /// Builds the multipay request XML for the Redirect step from the loaded order. The amount
        /// is OrderSumGross formatted by msFormatPrice, and the currency is CurrUnit. The two
        /// reasons, the success and abort URLs and the interface version are passed in by the
        /// caller. The order is passed by ref, but only its oMember properties are read.
        /// </summary>
        private System.Xml.XmlDocument msGetDataXML(int lProjectID, string sTargetLinkSuccess, string sTargetLinkAbort, ref SalesOrder oSalesOrder, string sReason1, string sReason2, string sInterfaceVersion)
        {
            // An order without OrderSumGross yields 0m, which msFormatPrice turns into "0.00" if
            // Str gives "0". A missing CurrUnit produces an empty currency_code element.
            decimal cOrderSum = oSalesOrder.oMember.get_cProp("OrderSumGross", 0m);
            string sCurrencyUnit = oSalesOrder.oMember.get_sProp("CurrUnit", "");
            System.Xml.XmlDocument oXMLRequest = new System.Xml.XmlDocument();
            System.Xml.XmlElement oXmlRootElem = oXMLRequest.CreateElement("multipay");
            oXMLRequest.AppendChild(oXmlRootElem);

            System.Xml.XmlElement oXmlAnyElem = oXMLRequest.CreateElement("project_id");
            oXmlAnyElem.InnerText = lProjectID.ToString();
            oXmlRootElem.AppendChild(oXmlAnyElem);

            oXmlAnyElem = oXMLRequest.CreateElement("interface_version");
            oXmlAnyElem.InnerText = sInterfaceVersion;
            oXmlRootElem.AppendChild(oXmlAnyElem);

            // The amount is the only derived value in the request. For example, an order sum of
            // 49.9 gives "49.9" and 120 gives "120.00", following the truncating rules of
            // msFormatPrice.
            oXmlAnyElem = oXMLRequest.CreateElement("amount");
            oXmlAnyElem.InnerText = msFormatPrice(cOrderSum);
            oXmlRootElem.AppendChild(oXmlAnyElem);

            oXmlAnyElem = oXMLRequest.CreateElement("currency_code");
            oXmlAnyElem.InnerText = sCurrencyUnit;
            oXmlRootElem.AppendChild(oXmlAnyElem);

            // The reasons container always gets exactly two reason children, even when a reason is
            // empty. Callers pass texts already prepared by mModifyReason.
            System.Xml.XmlElement oXmlArrayElem = oXMLRequest.CreateElement("reasons");
            oXmlRootElem.AppendChild(oXmlArrayElem);

            oXmlAnyElem = oXMLRequest.CreateElement("reason");
            oXmlAnyElem.InnerText = sReason1;
            oXmlArrayElem.AppendChild(oXmlAnyElem);

            oXmlAnyElem = oXMLRequest.CreateElement("reason");
            oXmlAnyElem.InnerText = sReason2;
            oXmlArrayElem.AppendChild(oXmlAnyElem);

            oXmlAnyElem = oXMLRequest.CreateElement("success_url");
            oXmlAnyElem.InnerText = sTargetLinkSuccess;
            oXmlRootElem.AppendChild(oXmlAnyElem);


            // success_link_redirect is fixed at "1" for every request, next to success_url.
            oXmlAnyElem = oXMLRequest.CreateElement("success_link_redirect");
            oXmlAnyElem.InnerText = "1";
            oXmlRootElem.AppendChild(oXmlAnyElem);


            oXmlAnyElem = oXMLRequest.CreateElement("abort_url");
            oXmlAnyElem.InnerText = sTargetLinkAbort;
            oXmlRootElem.AppendChild(oXmlAnyElem);

            // The su element is appended with no content, at the end of the multipay root.
            oXmlAnyElem = oXMLRequest.CreateElement("su");
            oXmlRootElem.AppendChild(oXmlAnyElem);

            return oXMLRequest;
        }

        /// <summary>
        /// Expands the placeholders in a transfer reason text, in place. $1 becomes the order's
        /// CustomerNumber, $2 becomes the short date form of OrderDate, and $3 becomes the literal
        /// "-TRANSACTION-". Colons become spaces, and the result is cut to 27 characters. Null or
        /// empty text is left unchanged.
        /// </summary>
        private void mModifyReason(ref string sReason, ref SalesOrder oOrder)
        {
            if (string.IsNullOrEmpty(sReason)) { return; }

            // Replacement order matters only if a value itself contains a placeholder. For
            // example, "KundenNr: $1" with customer number 10042 becomes "KundenNr: 10042", then
            // "KundenNr  10042" after the colon step, which is 15 characters and is kept whole.
            sReason = sReason.Replace("$1", oOrder.oMember.get_sProp("CustomerNumber", ""));
            sReason = sReason.Replace("$2", oOrder.oMember.get_dtProp("OrderDate", new DateTime(0)).ToShortDateString());
            // $3 is replaced by fixed text, not by an order value. The default Reason2 of a new
            // element, "$3", therefore always yields "-TRANSACTION-".
            sReason = sReason.Replace("$3", "-TRANSACTION-");

            //Sonderzeichen killen
            sReason = sReason.Replace(":", " ");

            //maximal 27 Zeichen
            if (sReason.Length > 27) sReason = sReason.Substring(0, 27);

        }

        /// <summary>
        /// Called when the element is first placed on a page. It stores default property values and
        /// the default button text, so that a new element already has an interface version, a
        /// Reason1 of "KundenNr: $1" and a Reason2 of "$3". Those reason defaults are later
        /// expanded by mModifyReason. It always returns true.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, this.mlElementID, "InterfaceVersion", "dorrador 5.1");
            EditTools.gbSetElementPropertyValue(oClientInfo, this.mlElementID, "Reason1", "KundenNr: $1");
            EditTools.gbSetElementPropertyValue(oClientInfo, this.mlElementID, "Reason2", "$3");
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "Text", "Jetzt mit SOFORT-Überweisung sicher bezahlen!", false);
            return true;
        }

        /// <summary>
        /// Writes one system log entry built from a header, the current time of day and the
        /// logged-in customer ID, followed by one "key :value" line per dictionary entry. A null
        /// dictionary writes only the header part. The callers reach it only when the
        /// ExtendedLogging property is set.
        /// </summary>
        private void mWriteSysLog(PortalInfo oPortalInfo, Dictionary<string, string> oInfos)
        {
            dorrador.Sys.Tools.FastString sMsg = new dorrador.Sys.Tools.FastString();

            sMsg.bAppend("SOFORT Ueberweisung Logging");
            sMsg.bAppend(dorrador.Sys.Tools.StringFunctions.vbCrLf());
            sMsg.bAppend(dorrador.Sys.Tools.StringFunctions.vbCrLf());

            // ToLongTimeString gives only the time of day, so the entry carries no date from this
            // text.
            sMsg.bAppend("Timestamp: " + System.DateTime.Now.ToLongTimeString() );
            sMsg.bAppend(dorrador.Sys.Tools.StringFunctions.vbCrLf());

            sMsg.bAppend("KundenID: " + oPortalInfo.oLogInInfo.lCustomerID);
            sMsg.bAppend(dorrador.Sys.Tools.StringFunctions.vbCrLf());

            sMsg.bAppend(dorrador.Sys.Tools.StringFunctions.vbCrLf());

            // Dictionary enumeration order is not a documented guarantee, so callers should not
            // rely on the key order in the log.
            if (oInfos != null)
            {
                foreach (var kvp in oInfos)
                {
                    sMsg.bAppend(kvp.Key + " :" + kvp.Value);
                    sMsg.bAppend(dorrador.Sys.Tools.StringFunctions.vbCrLf());
                }
            }

            // LogSysEvent receives the whole message as one string, so every call produces a
            // single log entry.
            oPortalInfo.oClientInfo.LogSysEvent(sMsg.sString);

        }

        /// <summary>
        /// Handles the command step of the element, chosen by the SOFORTStatus request parameter.
        /// "Redirect" starts a payment and "Success" books a completed one. "Abort" and any other
        /// value do nothing. It returns false only when bReadProps fails. Every other failure is
        /// reported through oErrors and/or mbCreateFailTask, and the method still returns true.
        /// </summary>
        public override bool bExecuteCmd()
        {

            if (!bReadProps()) return false;

            bool bExtendedLogging;
            int lCustomerNumber;
            int lProjectID;
            int lTimeOut;
            int lTargetPageSuccess;
            int lTargetPageAbort;
            string sAPIKey;
            string sInterfaceVersion;
            string sReason2;
            string sReason1;
            string sExecuteState;
            // The SOFORT API endpoint comes from the SOFORTApiURL setting, with the public XML API
            // URL as the default. The same URL serves both the payment request and the later
            // transaction query.
            string sTargetURL = dorrador.Sys.Main.Settings.gsGetSetting(moPortalInfo.oClientInfo, "SOFORTApiURL", "https://api.sofort.com/api/xml");
            string sTransactionNumber;
            string sTargetLinkSuccess;
            string sTargetLinkAbort;
            string sAbort = string.Empty;
            Dictionary<string, string> oInfos = null;


            // The state is read before anything else so that the extended log below can record
            // which branch is about to run.
            sExecuteState = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "SOFORTStatus");

            // Clearing oErrors first means that only messages added during this command are
            // present when the page shows them afterwards.
            moPortalInfo.oClientInfo.oErrors.bClear();

            //eigenes Element laden
            dorrador.Sys.Tools.DynamicObject oProps = base.oProps;

            //Read Props
            sAPIKey = oProps.get_sProp("APIKey", "");
            lCustomerNumber = oProps.get_lProp("CustomerNumber", 0);
            lProjectID = oProps.get_lProp("ProjectID", 0);
            // TimeOut is read here, but the shown code does not use it further.
            lTimeOut = oProps.get_lProp("TimeOut", 0);
            lTargetPageSuccess = oProps.get_lProp("TargetPageSuccess", 0);
            lTargetPageAbort = oProps.get_lProp("TargetPageAbort", 0);
            
            //Logging Berechtigung prüfen
            bExtendedLogging = oProps.get_bProp("ExtendedLogging", false);
            // With ExtendedLogging on, each major step writes its own log entry, tagged by its
            // Scope key. A single run can therefore leave several entries.
            if (bExtendedLogging)
            {
                oInfos = new Dictionary<string, string>();
                oInfos.Add("Scope", "ExecuteCmd");
                oInfos.Add("ExecuteState", sExecuteState);
                oInfos.Add("Request Raw URL", moPortalInfo.oRequest.RawUrl);
                mWriteSysLog(moPortalInfo, oInfos);
            }

            int lSalesOrderID, lCartID;
            SalesOrder oSalesOrder;
            System.Xml.XmlDocument oXMLDoc;
            WebClient oHTTPRequest;
            byte[] oByteXMLRequest;
            byte[] oByteXMLReturn;
            string sReturnXML;
            dorrador.Sys.Xml.XmlDocument oXMLResponse;
            string sHandleErrors;
            string sPaymentURL;

            //Bezahlung von außerhalb
            switch (sExecuteState)
            {

                // Starts a payment. It finds or creates a temporary order for the current cart,
                // uses it only to compute the amount and the reason texts, deletes it, then posts
                // the multipay request. Finally it redirects the browser to the payment_url that
                // SOFORT returns.
                case "Redirect":

                        // Target page 0 means "not configured". Success and abort then both return
                        // to the page containing this element.
                        if (lTargetPageSuccess == 0) lTargetPageSuccess = lPageID;
                        if (lTargetPageAbort == 0) lTargetPageAbort = lPageID;

                        //hole den aktuellen Warenkorb
                        lSalesOrderID = 0;
                        // Cart type 1 is tried first. If it yields 0, the code falls back to type
                        // 4 below, and if that is also 0 the payment stops with "no cart found".
                        lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, 1);
                        if( bExtendedLogging ) {
                            oInfos = new Dictionary<string, string>();
                            oInfos.Add("Scope", "ExecuteCmd -> Redirect");
                            oInfos.Add("ShoppingCartID", lCartID.ToString());
                            mWriteSysLog(moPortalInfo, oInfos);
                        }
                        

                        // With no type-1 cart, a type-4 cart's OrderID is used as it is. Unlike
                        // the type-1 branch, this branch neither checks that the order exists nor
                        // deletes an order in state 0, so such an order is reused.
                        if (lCartID == 0)
                        {
                            // derzeit kein aktiver Warenkorb vorhanden. Vielleicht liegt noch ein unverarbeiteter Warenkorb vor?
                            lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, 4);
                            // glGetDBValue returns the default 0 when the cart row or its OrderID
                            // is missing. In that case a new temporary order is created below.
                            if (lCartID > 0)
                                lSalesOrderID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID, 0);
                            else
                            {
                                //dieser Status ist nicht gut. Wir haben keinen Warenkorb. Es sollten bis hierher immer Warenkörbe vorhanden sein.
                                sAbort = "Es wurde kein Warenkorb gefunden";
                                moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                                return true;
                            }
                        }
                        else
                        {
                            // For a type-1 cart, a linked order is checked first. If the order row
                            // no longer exists, the cart's OrderID is reset to 0. If it exists
                            // with OrderState 0, it is deleted, so that a fresh temporary order is
                            // built from the current cart contents.
                            lSalesOrderID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID, 0);
                            // Only a positive OrderID triggers the existence and state checks. A
                            // cart with OrderID 0 goes straight to order creation.
                            if (lSalesOrderID > 0)
                            {
                                //Prüfen ob Datensatz noch existiert
                                if (!DataMethods.gbDBExists(moPortalInfo.oClientInfo, "*", "tdSalesOrders", "OrderID=" + lSalesOrderID))
                                {
                                    // in diesem Fall soll er ja noch existieren.
                                        DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "OrderID=0", "ShoppingCartID=" + lCartID);
                                        // Resetting both the cart row and the local ID keeps the
                                        // database and this method in agreement. The next step
                                        // then creates a new order instead of loading a missing
                                        // one.
                                        lSalesOrderID = 0;
                                }
                                else
                                {
                                    //Status PRÜFEN
                                    if (DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderState", "tdSalesOrders", "OrderID=" + lSalesOrderID, 0) == 0)
                                    {
                                        //temporären Beleg löschen
                                        if (!SalesOrderMethodsT.gbDeleteSalesOrder(moPortalInfo.oClientInfo, lSalesOrderID))
                                        {
                                            sAbort = "Temporärer Beleg konnte nicht gelöscht werden";
                                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                                            return true;
                                        }
                                        else lSalesOrderID = 0;
                                    }
                                }
                            }
                        }

                        //erzeugung Temp-Beleg
                        if (lSalesOrderID > 0)
                        {
                            // A linked order with OrderState above 0 means the cart was already
                            // booked. The command stops with "already paid" and sends no request
                            // to SOFORT.
                            if (DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderState", "tdSalesOrders", "OrderID=" + lSalesOrderID, 0) > 0)
                            {
                                //wenn er bereits verbucht ist, können wir hier aussteigen
                                sAbort = "Dieser Warenkorb wurde bereits bezahlt";
                                moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                                return true; 
                            }
                        } else lSalesOrderID = SalesOrders.glCreateSalesOrder(moPortalInfo, false, 1, true);

						//Prüfung ob ein gültiger Beleg vorhanden ist
						if (lSalesOrderID == 0)
						{
							// Reached when neither an existing order nor glCreateSalesOrder
							// produced an ID. The error is shown to the user, and a failed delete
							// is escalated to a fail task with the cart ID.
							sAbort = "Fehler beim Ermitteln/ Erzeugen des temporären Belegs zur Summenermittlung";
							moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);

							//Löschung der Order: Die zuvor gefundene oder wahlweise frisch erstellte temporäre OrderID im Fehlerfall löschen
							if (!SalesOrderMethodsT.gbDeleteSalesOrder(moPortalInfo.oClientInfo, lSalesOrderID))
								mbCreateFailTask(oProps, "Fehler beim Löschen eines temporären Verkaufsbelegs. Ein unverarbeiteter Beleg wurde erzeugt.", 0, lCartID, string.Empty);

							return true;
						}



						// The order is loaded only to read its gross sum, currency, customer
						// number and order date for the request. Loading failure ends the step
						// after the order is deleted, with a fail task if the delete also fails.
						oSalesOrder = new SalesOrder();
                        if (!oSalesOrder.gbLoad(moPortalInfo.oClientInfo, lSalesOrderID, false))
                        {

                            sAbort = "Fehler beim Laden des temporären Belegs";
                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                            //alle anderen Aufgaben werden erzeugt. Hier wurde der temporäre Verkaufsbeleg soiso gelöscht
                            if (!SalesOrderMethodsT.gbDeleteSalesOrder(moPortalInfo.oClientInfo, lSalesOrderID))
                                mbCreateFailTask(oProps, "Fehler beim Löschen eines temporären Verkaufsbelegs. Ein unverarbeiteter Beleg wurde erzeugt.", lSalesOrderID, lCartID, string.Empty);
                            return true;
                        }

                        // Both return links carry the cart ID in SOFORTCartID along with the
                        // state. The Success branch uses that ID to find the cart and the
                        // transaction number stored for it in the session.
                        sTargetLinkSuccess = Links.gsGetPageLink(moPortalInfo, lTargetPageSuccess, 0, false, "SOFORTStatus=Success&SOFORTCartID=" + lCartID, lElementID, 0, 0, string.Empty, true, true);

                        sTargetLinkAbort = Links.gsGetPageLink(moPortalInfo, lTargetPageAbort, 0, false, "SOFORTStatus=Abort&SOFORTCartID=" + lCartID, lElementID, 0, 0, string.Empty, true, true);



                        // The reason templates are element properties, and placeholders such as $1
                        // are expanded from the temporary order. For example, Reason1 "KundenNr:
                        // $1" becomes "KundenNr  10042".
                        sReason1 = oProps.get_sProp("Reason1", "");
                        //verweise auf die Belegdaten modifizieren
                        mModifyReason(ref sReason1, ref oSalesOrder);

                        sReason2 = oProps.get_sProp("Reason2", "");
                        //verweise auf die Belegdaten modifizieren
                        mModifyReason(ref sReason2, ref oSalesOrder);

                        sInterfaceVersion = oProps.get_sProp("InterfaceVersion", "");

                        // The request must be built before the temporary order is deleted just
                        // below, because msGetDataXML reads the order's properties.
                        oXMLDoc = msGetDataXML(lProjectID, sTargetLinkSuccess, sTargetLinkAbort, ref oSalesOrder, sReason1, sReason2, sInterfaceVersion);

                        //lösche den nur zum Anzeigen des Feedbacks erzeugten Verkaufsbeleg
                        if (!SalesOrderMethodsT.gbDeleteSalesOrder(moPortalInfo.oClientInfo, lSalesOrderID)) {
                            mbCreateFailTask(oProps, "Fehler beim Löschen eines temporären Verkaufsbelegs. Ein unverarbeiteter Beleg wurde erzeugt.", lSalesOrderID, lCartID, string.Empty);
                        }

                        // A new WebClient is created per request and carries Basic authentication
                        // built from the element's customer number and API key.
                        oHTTPRequest = new WebClient();
                        // Credentials are sent on every call. A wrong key or customer number shows
                        // up as a 401 in the exception message, which the catch below explains to
                        // the user.
                        oHTTPRequest.Headers.Add("Authorization", msGetHTTPHeader(lCustomerNumber, sAPIKey));

                        // The logged request replaces the credentials with "Basic ***" but
                        // includes the full request XML, with the amount and both return URLs.
                        if (bExtendedLogging)
                        {
                            oInfos = new Dictionary<string, string>();
                            oInfos.Add("Scope", "ExecuteCmd -> Redirect -> post WebRequest");
                            oInfos.Add("Authorization", "Basic ***");
                            oInfos.Add("Request Xml", oXMLDoc.OuterXml.ToString());
                            mWriteSysLog(moPortalInfo, oInfos);
                        }

                        // Both headers declare XML, which matches the body built by msGetDataXML.
                        oHTTPRequest.Headers.Add("Content-Type", "application/xml");
                        oHTTPRequest.Headers.Add("Accept", "application/xml");
                        // The body is encoded as ASCII, so any non-ASCII characters in the reasons
                        // or URLs become '?' in the bytes sent.
                        oByteXMLRequest = System.Text.Encoding.ASCII.GetBytes(oXMLDoc.OuterXml);
                        oByteXMLReturn = null;
                        try
                        {
                            // UploadData posts the bytes and returns the raw response body. A
                            // non-success HTTP status raises a WebException, whose message usually
                            // includes the status code that the catch inspects.
                            oByteXMLReturn = oHTTPRequest.UploadData(sTargetURL, "POST", oByteXMLRequest);
                        }
                        catch (Exception ex)
                        {
                            // The message text is checked for "401" and "404" and gets a matching
                            // hint appended. Any other failure is shown with the exception message
                            // alone, and the command still returns true.
                            string sErrMsg = ex.Message;
                            if (sErrMsg.Contains("401")) sErrMsg = sErrMsg + "<BR>Mögliche Fehlerquelle: falscher SOFORT-API-Key oder falsche SOFORT-Kunden-Nummer";
                            else if (sErrMsg.Contains("404")) sErrMsg = sErrMsg + "<BR>Fehlerquelle: Die URL der Schnittstelle ist falsch. Bitte dorrador kontaktieren";
                            sAbort = sErrMsg;
                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);

                            return true;
                        }

                        // The response is decoded as ASCII and the client is disposed. Dispose is
                        // not reached when UploadData throws.
                        sReturnXML = System.Text.Encoding.ASCII.GetString(oByteXMLReturn);
                        oHTTPRequest.Dispose();

                        oXMLResponse = new dorrador.Sys.Xml.XmlDocument();
                        // A body that does not parse as XML ends the step with a generic read
                        // error. The user sees no SOFORT details in that case.
                        if( oXMLResponse.loadXML(sReturnXML) == false) {
                            moPortalInfo.oClientInfo.oErrors.bAdd("Fehler beim Lesen des Response-XML");
                            return true; 
                        }

                        // SOFORT errors are shown as the numbered list built by msHandleErrors,
                        // and no redirect happens.
                        sHandleErrors = msHandleErrors(ref oXMLResponse);
                        if (!string.IsNullOrEmpty(sHandleErrors))
                        {
                            moPortalInfo.oClientInfo.oErrors.bAdd(sHandleErrors);

                            return true;
                        }

                        // The transaction number and payment URL are read without null checks on
                        // the nodes. The number is then stored as a portal parameter named
                        // SOFORT_TRANSACTION_NUMBER_ plus the cart ID. For example, cart 815 uses
                        // SOFORT_TRANSACTION_NUMBER_815, which the Success branch reads back.
                        sTransactionNumber = oXMLResponse.selectSingleNode("//transaction").text;
                        sPaymentURL = oXMLResponse.selectSingleNode("//payment_url").text;

                        // Logs the full response XML together with the extracted number and URL,
                        // so the logged values can be compared with the raw response.
                        if (bExtendedLogging)
                        {
                            oInfos = new Dictionary<string, string>();
                            oInfos.Add("Scope", "ExecuteCmd -> Redirect -> get WebResponse");
                            oInfos.Add("Response XML", oXMLResponse.xml);
                            oInfos.Add("TransactionNumber", sTransactionNumber);
                            oInfos.Add("TransactionURL", sPaymentURL);
                            mWriteSysLog(moPortalInfo, oInfos);
                        }

                        //gewonnenen TrasactionNumber im Session speichern - sSession + WarenkorbID + INT
                        Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SOFORT_TRANSACTION_NUMBER_" + lCartID, sTransactionNumber);

                        //An die Webadresse von SOFORT weiterleiten:
                        moPortalInfo.sRedirectLink = sPaymentURL;
                        // Setting sRedirectLink hands the browser over to SOFORT. Success and
                        // Abort then come back through the links built above.
                        break;

                // Books a completed payment. It reads the cart from SOFORTCartID, takes the stored
                // transaction number, creates and loads the final order, and records the
                // transaction on it. It asks SOFORT for the paid amount, compares it with the
                // order sum, saves the order, and then sends documents, mails and tasks.
                case "Success":


                        //Ruecksprung nach erfoglreicher Zahlungsabwicklung


                        int lResultShoppingCart = Toolfunctions.glGetWebPortalParam(moPortalInfo, "SOFORTCartID");

                        //Prüfen, ob es sich um eine Testzahlung handelte und danach KEINE Aktionen tätigen
                        if (DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "CartType", "tdWPShoppingCarts", "ShoppingCartID=" + lResultShoppingCart, 0) == 4)
                        {
                            //u.A. verhindert dies, das unnötige LogSysEinträge erzeugt werden. Eine harte Rücksprung-Prüfung existiert nicht.
                            return true;
                        }


                        //Kriegt er er nicht, wenn Warenkorb == 0
                        if ( lResultShoppingCart == 0)
                        {
                            // A missing cart ID creates a fail task, but execution continues. The
                            // transaction-number lookup below then uses the key ..._0.
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, aber der betroffene Warenkorb konnte nicht mehr ermittelt werden! Folglich wurde kein VK-Beleg erzeugt und verarbeitet! ", 0, 0, string.Empty);
						}
                        else
                        {
                            // The SOFORTCartID parameter is reset to 0 before the order is
                            // processed.
                            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SOFORTCartID", 0);
                        }


                        // The number was stored by the Redirect step under the same cart ID. A
                        // different session or an earlier Success call leaves it empty.
                        string sResultTransactionNumber = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "SOFORT_TRANSACTION_NUMBER_" + lResultShoppingCart);

                        // Without a transaction number, the payment cannot be checked. A fail task
                        // naming the cart is created and nothing is booked.
                        if (string.IsNullOrEmpty( sResultTransactionNumber ) )
                        {
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, aber die Transactions-Nummer konnte nicht mehr ermittelt werden! Folglich wurde kein VK-Beleg erzeugt und verarbeitet! ", 0, lResultShoppingCart, string.Empty);
                            return true;
						}
                        else
                        {
                            // The stored number is cleared before booking starts. A second Success
                            // call for the same cart therefore finds it empty and stops in the
                            // branch above, instead of creating a second order.
                            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SOFORT_TRANSACTION_NUMBER_" + lResultShoppingCart, string.Empty);
                        }

                        // Logs which cart and transaction are about to be booked, before the order
                        // is created.
                        if (bExtendedLogging)
                        {
                            oInfos = new Dictionary<string, string>();
                            oInfos.Add("Scope", "ExecuteCmd -> Success");
                            oInfos.Add("ShoppingCartID by WPParam (SOFORTCartID)", lResultShoppingCart.ToString());
                            oInfos.Add("TransactionNumber", sResultTransactionNumber);
                            mWriteSysLog(moPortalInfo, oInfos);
                        }

                        //Verkaufsbeleg erzeugen und verarbeiten
                        int lFinalSalesOrderID = SalesOrders.glCreateSalesOrder(moPortalInfo, false, lResultShoppingCart, true);
                        
                        // From here on, every failure both shows a user error and creates a fail
                        // task that carries the cart and transaction IDs. The payment has already
                        // been made, so staff must be able to match it by hand.
                        if (lFinalSalesOrderID == 0) {
                            sAbort = "Beleg konnte nicht erzeugt werden";
                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, aber es konnte kein VK-Beleg erzeugt werden.", 0, lResultShoppingCart, sResultTransactionNumber);
                            return true;
                        }

                        // The final order is loaded to read OrderSumGross for the amount check and
                        // OrderNumber for the success task. It is also the object that
                        // glSaveSalesOrder processes later.
                        SalesOrder oFinalSalesOrder = new SalesOrder();
                        // A load failure reports the order ID in the fail task, because the order
                        // row already exists at this point.
                        if (!oFinalSalesOrder.gbLoad(moPortalInfo.oClientInfo, lFinalSalesOrderID, false))
                        {
                            sAbort = "Beleg konnte nicht geladen werden";
                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, aber der erzeugte VK-Beleg konnte nicht mehr geladen werden.", lFinalSalesOrderID, lResultShoppingCart, sResultTransactionNumber);
                            return true;
                        }

                        //speichere die ZahlungsReferenzInfo im Beleg
                        DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSalesOrders", "PaymentRefInfo=" + sResultTransactionNumber.gs2Sql(), "OrderID=" + lFinalSalesOrderID);

                        //werden dde Beträge auch stimmen?
                        decimal cRealSume = oFinalSalesOrder.oMember.get_cProp("OrderSumGross", 0);

                        //Prüfen der Zahlung bei SOFORST -device
                        dorrador.Sys.Xml.XmlDocument oXMLTransactionRequest = msGetTransactionRequestXML(sResultTransactionNumber);

                        // A second authenticated request asks SOFORT for the transaction's
                        // details, using the same endpoint and headers as the Redirect step.
                        oHTTPRequest = new WebClient();
                        oHTTPRequest.Headers.Add("Authorization", msGetHTTPHeader(lCustomerNumber, sAPIKey));

                        oHTTPRequest.Headers.Add("Content-Type", "application/xml");
                        oHTTPRequest.Headers.Add("Accept", "application/xml");
                        // This body is taken from the .xml property of the library document, while
                        // the Redirect step used OuterXml of a System.Xml document.
                        oByteXMLRequest = System.Text.Encoding.ASCII.GetBytes(oXMLTransactionRequest.xml);
                        oByteXMLReturn = null; 

                        try
                        {
                            oByteXMLReturn = oHTTPRequest.UploadData(sTargetURL, "POST", oByteXMLRequest);
                        }
                        catch (Exception ex)
                        {
                            string sErrMsg = ex.Message;
                            if (sErrMsg.Contains("401")) sErrMsg = sErrMsg + "<BR>Mögliche Fehlerquelle: falscher SOFORT-API-Key oder falsche SOFORT-Kunden-Nummer";
                            else if (sErrMsg.Contains("404")) sErrMsg = sErrMsg + "<BR>Fehlerquelle: Die URL der Schnittstelle ist falsch. Bitte dorrador kontaktieren";
                            sAbort = sErrMsg;
                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);

                            //Die Buchung ist fehlgeschlagen
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, " +
                            " aber die spätere Kommunikation mit der SOFORT-Schnittstelle schlug fehl. Transaktions-Daten konnte nicht mehr abgefragt werden. (1) ", lFinalSalesOrderID, lResultShoppingCart, sResultTransactionNumber);

                            return true;
                        }
                        // The same decoding and disposal as in the Redirect step. The three
                        // numbered fail texts (1), (2) and (3) tell apart a transport failure,
                        // unreadable XML and SOFORT-reported errors.
                        sReturnXML = System.Text.Encoding.ASCII.GetString(oByteXMLReturn);
                        oHTTPRequest.Dispose();

                        oXMLResponse = new dorrador.Sys.Xml.XmlDocument();
                        // Unreadable XML ends booking with the order created but not saved. The
                        // fail task carries the order, cart and transaction IDs.
                        if (oXMLResponse.loadXML(sReturnXML) == false)
                        {
                            moPortalInfo.oClientInfo.oErrors.bAdd("Fehler beim Lesen des Response-XML");
                            //Die Buchung ist fehlgeschlagen
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, " +
                               " aber die spätere Kommunikation mit der SOFORT-Schnittstelle schlug fehl. Transaktions-Daten konnte nicht mehr abgefragt werden. (2) ", lFinalSalesOrderID, lResultShoppingCart, sResultTransactionNumber);
                            return true;
                        }


                        //Auswertung der Antwort und Rückschreiben in die Tabelle etc.
                        sHandleErrors = msHandleErrors(ref oXMLResponse);
                        // Errors in the details response stop booking the same way, before any
                        // amount comparison.
                        if (!string.IsNullOrEmpty(sHandleErrors))
                        {
                            moPortalInfo.oClientInfo.oErrors.bAdd(sHandleErrors);
                            //Die Buchung ist fehlgeschlagen
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, " +
                               " aber die spätere Kommunikation mit der SOFORT-Schnittstelle schlug fehl. Transaktions-Daten konnte nicht mehr abgefragt werden. (3) ", lFinalSalesOrderID, lResultShoppingCart, sResultTransactionNumber);
                            return true;
                        }


                        string sRemoteAmmount;
                        decimal cRemoteSum;

                        // The first amount element in the response is read. A response without one
                        // leaves the node null.
                        sRemoteAmmount = oXMLResponse.selectSingleNode("//amount").text;
                        // Converts the dot-decimal amount into the comma-decimal form that gcCCur
                        // is given here. Commas are removed first, then dots become commas. For
                        // example, "1,234.50" becomes "1234.50" and then "1234,50".
                        cRemoteSum = DataTypeFunctions.gcCCur(StringFunctions.Replace(StringFunctions.Replace(sRemoteAmmount, ",", "", true), ".", ",", true));

                        // The sums must match exactly as decimals. For example, an order sum of
                        // 49.90 against a paid 49.9 compares equal, while 49.90 against 49.00
                        // creates a fail task, leaves the order unsaved and shows a mismatch
                        // error.
                        if (cRealSume != cRemoteSum)
                        {
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, aber die Summen stimmen nicht überein! Bezahlt wurden: " +
                                cRemoteSum + " aber die Belegsumme ist: " + cRealSume + ". Der Beleg wurde unverarbeitet gespeichert! ", lFinalSalesOrderID, lResultShoppingCart, sResultTransactionNumber);
                            sAbort = "Die bezahlte Summe stimmt nicht mit der Warenkorbsumme überein";
                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                            return true;
                        }

                        // glSaveSalesOrder returning 0 means the order could not be processed. The
                        // fail task keeps the order ID so that it can be processed by hand.
                        if (SalesOrderMethodsT.glSaveSalesOrder(moPortalInfo.oClientInfo, oFinalSalesOrder, true) == 0)
                        {
                            sAbort = "Beleg konnte nicht verarbeitet werden";
                            moPortalInfo.oClientInfo.oErrors.bAdd(sAbort);
                            mbCreateFailTask(oProps, "Ein Warenkorb wurde via SOFORT-Überweiung bezahlt. Die Transaktion war erfolgreich, aber der erzeuge VK-Beleg konnte nicht verarbeitet werden.", lFinalSalesOrderID, lResultShoppingCart, sResultTransactionNumber);
                            return true;
                        }

                        //dieser Funktion kann nicht in gAfterOrderSave aufgerufen werden 
                        //Rules und Articles sollen nach Verarbeitung der Order angestoßen werden. Nicht nach
                        //Zwischenspeicherungen im Positionsdialog etc.
                        SalesOrders.gAfterOrderFinalSave(moPortalInfo, oFinalSalesOrder, lFinalSalesOrderID, lResultShoppingCart, 4);

                        // Earlier returns have already ended the method when lFinalSalesOrderID is
                        // 0, so the document and mail block runs for every order that was saved.
                        if (lFinalSalesOrderID != 0)
                        {

                            int lPrintFormID;
                            int lReportID;
                            string sAttachment = "";
                            int lDocumentID;

                            // The print form and smart report IDs are read once. They are used
                            // both for the optional PDF attachment and for the archive document
                            // below.
                            lPrintFormID = oProps.get_lProp("PrintFormID", 0);
                            lReportID = oProps.get_lProp("SmartReportID", 0);

                            // With AttachPDF set, a positive SmartReportID takes precedence over
                            // PrintFormID. For example, report 7 with print form 3 uses the
                            // report, while report 0 uses print form 3.
                            if (lFinalSalesOrderID != 0 && oProps.get_bProp("AttachPDF", false)) //Feld in diesem Element für Bestelldokument gewählt
                            {
                                if (lReportID > 0)
                                {
                                    lDocumentID = ToolFunctions.glCreateOrderDocument(moPortalInfo.oClientInfo, lFinalSalesOrderID, 0, ToolFunctions.wfEnumOrderType.wfSalesOrder, true, string.Empty, string.Empty, string.Empty, true, string.Empty, lReportID);
                                }
                                else
                                {
                                    lDocumentID = ToolFunctions.glCreateOrderDocument(moPortalInfo.oClientInfo, lFinalSalesOrderID, lPrintFormID, ToolFunctions.wfEnumOrderType.wfSalesOrder, true, "", "", "", true);
                                }
                                // sAttachment holds the new document ID as text. It stays empty
                                // when no document was created or AttachPDF is off.
                                if (lDocumentID != 0) sAttachment = lDocumentID.ToString();
                            }

                            // Coupon documents for the cart are added to the same attachment
                            // string through the ref parameter, so both mails below receive them.
                            ShopFunctions.gAddSaleCouponDocuments(moPortalInfo, lResultShoppingCart, ref sAttachment);

                            // The info mail is sent only when a MailTemplateInfo template is set.
                            // Its success value is not checked.
                            if (lFinalSalesOrderID != 0 && oProps.get_lProp("MailTemplateInfo", 0) != 0) mbSendInfoMail(moPortalInfo, lFinalSalesOrderID, sAttachment, oProps, lResultShoppingCart);

                            // The customer mail needs either a template or a mail page. Either one
                            // alone is enough, and mbSendMail handles both cases.
                            if (lFinalSalesOrderID != 0 && (oProps.get_lProp("MailTemplate", 0) != 0 || oProps.get_lProp("MailPageID", 0) != 0)) mbSendMail(moPortalInfo, lFinalSalesOrderID, sAttachment, oProps, lResultShoppingCart);

                            //create archive document
                            int lShopID = ShopFunctions.glGetCurrentShopID(moPortalInfo);
                            // The archive document is created for the current shop with the same
                            // print form and report IDs. The call's result is not checked.
                            SalesOrders.gbCreateSalesOrderArchiveDocumentAsync(moPortalInfo.oClientInfo, lShopID, lFinalSalesOrderID, lPrintFormID, lReportID);


                        }

                        //Cart I s ready: create successs tasks:
                        string sTaskUser;
                        int lTaskTeamID;
                        string sTaskDesc;


                        // Success tasks are configured separately from fail tasks, through the
                        // TaskUserSuccess, TaskTeamSuccess and TaskDescSuccess properties.
                        sTaskUser = oProps.get_sProp("TaskUserSuccess", "");
                        lTaskTeamID = oProps.get_lProp("TaskTeamSuccess", 0);
                        sTaskDesc = oProps.get_sProp("TaskDescSuccess", "");

                        // A task is created only when a user or a positive team is set. An empty
                        // description falls back to a translated default.
                        if( !string.IsNullOrEmpty(sTaskUser) || lTaskTeamID > 0 ) {
                            if( string.IsNullOrEmpty( sTaskDesc ) ) sTaskDesc = Dictionary.gsTranslate( moPortalInfo.oClientInfo, "Webshop: Erfolgreiche Zahlung per SOFORT-Überweisung");

                            // The order number is appended in parentheses. For example, "Webshop:
                            // …" becomes "Webshop: … (A-1001)".
                            sTaskDesc = sTaskDesc + " (" + oFinalSalesOrder.oMember.get_sProp("OrderNumber", "") + ")";

                            // The task is linked to the final order through the "SalesOrders"
                            // entity and is dated now.
                            Tasks.glCreateEntityTask(moPortalInfo.oClientInfo,
                                sTaskDesc, sTaskUser,
                                "SalesOrders",lFinalSalesOrderID,string.Empty, DateTime.Now, string.Empty, lTaskTeamID);
                        }
                        break;
                // Abort needs no handling here. The temporary order was already deleted in the
                // Redirect step.
                case "Abort":
                        break;

                // Any other or missing SOFORTStatus, such as a normal page view, falls through
                // without action.
                default:
                        break;

            }

            // The closing log entry is written only on paths that reach the end. Early returns
            // skip it.
            if (bExtendedLogging)
            {
                oInfos = new Dictionary<string, string>();
                oInfos.Add("Scope", "ExecuteCmd -> Logging End. All true.");
                mWriteSysLog(moPortalInfo, oInfos);
            }


            // Reaching this point means the command was handled. Problems are reported only
            // through oErrors and tasks.
            return true;
        }


        /// <summary>
        /// Reports a payment problem that needs manual follow-up. It translates the text and
        /// appends any non-zero order ID, non-zero cart ID and non-empty transaction ID. If a fail
        /// user or team is configured it creates a task, otherwise it writes a system log entry. It
        /// returns true in every case.
        /// </summary>
        private bool mbCreateFailTask(dorrador.Sys.Tools.DynamicObject oProps, string sText, int lOrderID, int lCartID, string sTransactionNumber)
        {
            string sTaskUser;
            int lTaskTeamID;
            string sTaskDesc;

            sTaskUser = oProps.get_sProp("TaskUserFail", "");
            lTaskTeamID = oProps.get_lProp("TaskTeamFail", 0);
            sTaskDesc = oProps.get_sProp("TaskDescFail", "");

            // The text is translated before the IDs are appended, so the dictionary lookup sees
            // only the fixed message.
            sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, sText);

            // Each ID is appended only when present. For example, order 0, cart 815 and
            // transaction "T1" give "… Warenkorb-ID: 815 SOFORT-Transaction-ID: T1".
            if (lOrderID != 0) sText = sText + " VK-Beleg-ID: " + lOrderID;
            if (lCartID != 0) sText = sText + " Warenkorb-ID: " + lCartID;
            if (!string.IsNullOrEmpty(sTransactionNumber)) sText = sText + " SOFORT-Transaction-ID: " + sTransactionNumber;

            // TaskDescFail becomes the task title, and an empty one falls back to a translated
            // default title.
            if (string.IsNullOrEmpty(sTaskDesc)) sTaskDesc = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Webshop: Fehler bei Zahlung per SOFORT-Überweisung");

            // The task is linked to "SalesOrders" only for a positive order ID. Otherwise it is
            // created with an empty entity name and ID 0.
            if (!string.IsNullOrEmpty(sTaskUser) || lTaskTeamID > 0) { 
                Tasks.glCreateEntityTask(moPortalInfo.oClientInfo,
                    sTaskDesc, sTaskUser,
                    lOrderID > 0 ? "SalesOrders" : string.Empty,lOrderID, sText, DateTime.Now, string.Empty, lTaskTeamID);
            }
            else { 
                // Without task recipients, the same description and text go into one system log
                // entry, prefixed with the eCommerce note.
                moPortalInfo.oClientInfo.LogSysEvent(     
                    "eCommerce: Fehler im Bezahlvorgang mit SOFORT-Überweisung. " + 
                    "(Dieser SysLog-Eintrag wurde erzeugt, weil im SOFORT-Überweisungs-Element kein " + 
                    "'Fehler-Aufgaben-Benutzer' eingetragen ist. Fehlermeldung(en): " + 
                    sTaskDesc + " - " + sText);
            }
            // Callers ignore the result, and it is always true.
            return true;

        }

        /// <summary>
        /// Builds and stores the customer order mail. Recipients come from the order's address and
        /// contact. The body comes from a rendered portal page and/or a mail template with order,
        /// address, contact and position placeholders. A CreateOrderMail event may change the
        /// subject, recipients and body. Template recipients are then appended, and gbSaveMail
        /// stores the mail with attachments. It returns gbSaveMail's result.
        /// </summary>
        private bool mbSendMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, dorrador.Sys.Tools.DynamicObject oProps, int lCartID)
        {
            // wenu gü.ltig wird Mailtext versendet
            FastString sMailBody = new FastString();
            string sSubject = "";
            string sMailFrom = "";
            dorrador.Sys.Email.EMailAddress oAddress = new dorrador.Sys.Email.EMailAddress();

            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            // The address, contact and customer IDs are read from the order row. Each lookup falls
            // back to 0 when the value is missing.
            int lDBAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", "OrderID=" + lOrderID, 0);
            int lDBContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSalesOrders", "OrderID=" + lOrderID, 0);
            int lDBCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSalesOrders", "OrderID=" + lOrderID, 0);

            string sTo = "";
            string sCC = "";
            string sBCC = "";

            // An order without a contact uses the logged-in user's contact, so that an e-mail
            // address can still be found.
            if (lDBContactID == 0) lDBContactID = oPortalInfo.oLogInInfo.lContactID;

            // SetEMail and SetEMailAlias fill oAddress from the address and contact IDs. Its
            // sAddress becomes the base To list.
            oAddress.lAddressID = lDBAddressID;
            oAddress.lContactID = lDBContactID;
            oAddress.SetEMail(oClientInfo);
            oAddress.SetEMailAlias(oClientInfo);

            // MailTemplate and MailPageID are independent. When both are set, the rendered page
            // comes first in the body and the processed template text is appended after it.
            int lMailTemplateID = oProps.get_lProp("MailTemplate", 0);

            // The mail page is drawn into sMailBody in external mode.
            if (oProps.get_lProp("MailPageID", 0) != 0)
            {
                // Seite in Mailbody eintragen:
                string sOldDocType = oPortalInfo.sDocType;

                // The portal's document type is set to "4t" only while the mail page is drawn and
                // is restored right after, so the rest of the request keeps its own type.
                oPortalInfo.sDocType = "4t";
                WPPage oPage = new WPPage();

                oPage.bInit(oPortalInfo, oProps.get_lProp("MailPageID", 0));
                oPage.bExternalMode = true;
                oPage.bDraw(sMailBody);

                // Restoring is needed because sDocType lives on the shared PortalInfo used by the
                // rest of the page.
                oPortalInfo.sDocType = sOldDocType;
            }

            // Semicolons in the address list are turned into commas before the template step.
            sTo = StringFunctions.Replace(oAddress.sAddress, ";", ",", true);

            // Everything up to the event call runs only with a template. With only a mail page,
            // the subject stays empty and the body is just the page.
            if (lMailTemplateID != 0)
            {
                // gsGetTemplateText fills sSubject and can change sDocumentID through ref. Both
                // are used later when the mail is saved.
                string sText = MailTools.gsGetTemplateText(oClientInfo, lMailTemplateID, oAddress, ref sSubject, ref sDocumentID);

                //Belegdaten in Vorlage ersetzen
                Recordset dtbOrders = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit,PaymentRefInfo", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
                // Order placeholders are replaced only when the order row is found. Otherwise they
                // stay in the text as they are.
                if (!dtbOrders.EOF)
                {
                    sText = StringFunctions.Replace(sText, "$OrderNumber$", dtbOrders["OrderNumber"].sValue, true);
                    sText = StringFunctions.Replace(sText, "$Matchcode$", dtbOrders["Matchcode"].sValue, true);
                    sText = StringFunctions.Replace(sText, "$SOFORTTransaction$", dtbOrders["PaymentRefInfo"].sValue, true);
                    sText = StringFunctions.Replace(sText, "$CurrUnit$", dtbOrders["CurrUnit"].sValue, true);
                    // Sums are formatted with two decimals, and the net sum is gross minus TaxSum.
                    // For example, 119.00 gross with 19.00 tax gives $OrderSumNet$ = 100.00.
                    sText = StringFunctions.Replace(sText, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(dtbOrders["OrderSumGross"].cValue, 2), true);
                    sText = StringFunctions.Replace(sText, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(dtbOrders["OrderSumGross"].cValue - dtbOrders["TaxSum"].cValue, 2), true);

                    sSubject = StringFunctions.Replace(sSubject, "$OrderNumber$", dtbOrders["OrderNumber"].sValue, true);
                    sSubject = StringFunctions.Replace(sSubject, "$Matchcode$", dtbOrders["Matchcode"].sValue, true);
                    sSubject = StringFunctions.Replace(sSubject, "$CurrUnit$", dtbOrders["CurrUnit"].sValue, true);
                    sSubject = StringFunctions.Replace(sSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(dtbOrders["OrderSumGross"].cValue, 2), true);
                    sSubject = StringFunctions.Replace(sSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(dtbOrders["OrderSumGross"].cValue - dtbOrders["TaxSum"].cValue, 2), true);

                }

                // The address fields are read by position, in the order listed in the column
                // string. Changing that list shifts which value fills which placeholder.
                FastRecordset dtbAdress = DataMethods.gfrsGetFastRecordset(oClientInfo, "Matchcode, Name1, Name2, PhoneNr, MobilePhone, EMail", "tdAddresses", "AddressID=" + lDBAddressID, "", "");
                // A missing address row blanks every address placeholder instead of leaving them
                // in the text.
                if (dtbAdress.EOF)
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
                    sText = sText.Replace("$AddressMatchcode$", dtbAdress[0].sValue);
                    sText = sText.Replace("$AddressName1$", dtbAdress[1].sValue);
                    sText = sText.Replace("$AddressName2$", dtbAdress[2].sValue);
                    sText = sText.Replace("$AddressPhoneNr$", dtbAdress[3].sValue);
                    sText = sText.Replace("$AddressMobilePhone$", dtbAdress[4].sValue);
                    sText = sText.Replace("$AddressEMail$", dtbAdress[5].sValue);
                }

                // The contact fields are also indexed by position, and a missing contact blanks
                // its placeholders.
                FastRecordset dtbContacts = DataMethods.gfrsGetFastRecordset(oClientInfo, "matchcode, firstname, lastname, phonenr, mobilephone, email", "tdcontacts", "contactID=" + lDBContactID, "", "");
                if (dtbContacts.EOF)
                {
                    sText = sText.Replace("$ContactMatchcode$", string.Empty);
                    sText = sText.Replace("$ContactFirstName$", string.Empty);
                    sText = sText.Replace("$ContactLastName$", string.Empty);
                    sText = sText.Replace("$ContactPhoneNr$", string.Empty);
                    sText = sText.Replace("$ContactEMail$", string.Empty);
                }
                else
                {
                    sText = sText.Replace("$ContactMatchcode$", dtbContacts[0].sValue);
                    sText = sText.Replace("$ContactFirstName$", dtbContacts[1].sValue);
                    sText = sText.Replace("$ContactLastName$", dtbContacts[2].sValue);
                    sText = sText.Replace("$ContactPhoneNr$", dtbContacts[3].sValue);
                    sText = sText.Replace("$ContactMobilePhoner$", dtbContacts[4].sValue);
                    sText = sText.Replace("$ContactEMail$", dtbContacts[5].sValue);
                }

                // The customer number is looked up from the order's CustomerID, or is empty if
                // none is found.
                sText = sText.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lDBCustomerID, ""));


                // $NoOrderValues$ is simply removed here. Unlike the info mail, this method has no
                // summary block for it to suppress.
                if (StringFunctions.InStr(-1, sText, "$NoOrderValues$", false) != 0)
                {
                    //Belegwerte entfernen
                    sText = StringFunctions.Replace(sText, "$NoOrderValues$", "", false);
                }

                //Positionen aufbereiten
                if (StringFunctions.InStr(-1, sText, "$OrderPositions$", false) != 0)
                {
                    // The positions table is built only when the template asks for
                    // $OrderPositions$. It has translated headers and one row per order position,
                    // sorted by PosIndex.
                    FastString sTableHTML = new FastString();

                    //Tabellenkopf
                    sTableHTML.bAppend("<table>" + StringFunctions.vbCrLf());
                    //Kopfzeile
                    sTableHTML.bAppend("<tr>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("</tr>" + StringFunctions.vbCrLf());

                    //Positionen auslesen
                    dtbOrders = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos", "OrderID=" + lOrderID, "", "PosIndex");
                    // Each cell value is passed through gsXMLEncode before insertion into the
                    // HTML.
                    while (!dtbOrders.EOF)
                    {
                        sTableHTML.bAppend("<tr>" + StringFunctions.vbCrLf());
                        sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(dtbOrders["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(dtbOrders["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(dtbOrders["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(dtbOrders["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(dtbOrders["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(dtbOrders["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                        // The last column is PriceS plus DiscountS. For example, 90.00 and 10.00
                        // show as 100.00.
                        sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(dtbOrders["PriceS"].cValue + dtbOrders["DiscountS"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                        sTableHTML.bAppend("</tr>" + StringFunctions.vbCrLf());

                        dtbOrders.MoveNext();
                    }

                    //Tabellenabschluss
                    sTableHTML.bAppend("</table>");
                    // The finished table replaces the placeholder, with case-insensitive matching
                    // as the false flag suggests.
                    sText = StringFunctions.Replace(sText, "$OrderPositions$", sTableHTML.sString, false);
                }

                //Warenkorbtext
                if (StringFunctions.InStr(-1, sText, "$AdditionalText$", false) != 0)
                {
                    // The cart's DescText fills $AdditionalText$, looked up by the cart ID passed
                    // in from bExecuteCmd.
                    string sAdditionalText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID, "");
                    sText = StringFunctions.Replace(sText, "$AdditionalText$", sAdditionalText, false);
                }



                // The DynamicObject carries the mail data to event handlers, including PortalInfo
                // and OrderID, so that handlers can change it.
                dorrador.Sys.Tools.DynamicObject oAddressArgs = new dorrador.Sys.Tools.DynamicObject();
                oAddressArgs.set_Prop("AddressID", oAddress.lAddressID);
                oAddressArgs.set_Prop("ContactID", oAddress.lContactID);
                oAddressArgs.set_Prop("MailTemplateID", lMailTemplateID);
                oAddressArgs.set_Prop("MailBody", sText);
                oAddressArgs.set_Prop("MailSubject", sSubject);
                oAddressArgs.set_Prop("PortalInfo", moPortalInfo);

                oAddressArgs.set_Prop("TO", sTo);
                oAddressArgs.set_Prop("CC", sCC);
                oAddressArgs.set_Prop("BCC", sBCC);
                oAddressArgs.set_Prop("OrderID", lOrderID);

                // Handlers of the WebPortal/CreateOrderMail before-event may change the subject,
                // recipients and body. The values are read back right after.
                dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(
                     oClientInfo, "WebPortal", "CreateOrderMail", "", oAddressArgs);

                //es wurden Werte geändert
                sSubject = oAddressArgs.get_sProp("MailSubject", "");
                // The recipient lists now come from the event object, so a handler can override
                // the address found above.
                sTo = oAddressArgs.get_sProp("TO", "");
                sCC = oAddressArgs.get_sProp("CC", "");
                sBCC = oAddressArgs.get_sProp("BCC", "");

                // The body text from the event is appended, after any page HTML already in
                // sMailBody.
                sMailBody.bAppend(oAddressArgs.get_sProp("MailBody", ""));
            }

            // Template recipients are added for every template mail, after the event, so handlers
            // cannot remove them.
            Collection oTo = new Collection();
            Collection oCC = new Collection();
            Collection oBCC = new Collection();
            //add To-, Cc and Bcc-Adresses to the mail template

            if (lMailTemplateID != 0)
            {
                // Each collection's addresses are appended with ";" between entries. For example,
                // To "a@x" plus template address "b@x" gives "a@x;b@x".
                MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oTo, ref oCC, ref oBCC);
                foreach (dorrador.Sys.Email.EMailAddress oEMailAddressInfo in oTo)
                {
                    // A separator is added only when the list already has content, so an empty
                    // list never starts with ";".
                    if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sTo)) sTo += ";";
                    sTo += oEMailAddressInfo.sAddress;
                }
                MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oTo, ref oCC, ref oBCC);
                foreach (dorrador.Sys.Email.EMailAddress oEMailAddressInfo in oCC)
                {
                    if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sCC)) sCC += ";";
                    sCC += oEMailAddressInfo.sAddress;
                }
                MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oTo, ref oCC, ref oBCC);
                foreach (dorrador.Sys.Email.EMailAddress oEMailAddressInfo in oBCC)
                {
                    if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sBCC)) sBCC += ";";
                    sBCC += oEMailAddressInfo.sAddress;
                }
                // The template's sender is used when set. Otherwise the system default sender
                // applies.
                sMailFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lMailTemplateID, "");
            }

            // Mails without a template always use the default sender.
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sMailFrom)) sMailFrom = dorrador.Sys.Email.EMailAddress.GetDefaultFromEMail(oClientInfo);

            string sContactDesc = ""; string sContactType = ""; string sContactResult = ""; string sContactTopic = "";
            Recordset dtbRecordset;
            // The template's contact logging fields are used only when CreateContact is true. With
            // template ID 0 or no matching row, they stay empty.
            dtbRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType",
                "tdMailTemplates", "MailTemplateID=" + lMailTemplateID, string.Empty, string.Empty);
            if (!dtbRecordset.EOF)
            {
                // The flag controls whether the description, type, result and topic are passed to
                // gbSaveMail. They stay empty strings when it is false.
                if (dtbRecordset["CreateContact"].bValue == true)
                {
                    sContactDesc = dtbRecordset["ContactDesc"].sValue;
                    sContactType = dtbRecordset["ContactType"].sValue;
                    sContactResult = dtbRecordset["ContactResult"].sValue;
                    sContactTopic = dtbRecordset["ContactTopic"].sValue;
                }
            }

            int lMailID = 0; int lSendMailID = 0;

            // Document IDs collected as "12;13" become "12,13" for gbSaveMail.
            sDocumentID = sDocumentID.Replace(";", ",");

            // The mail is stored through MailTools with the body, recipients, contact logging
            // fields and attachments.
            bool bReturn = MailTools.gbSaveMail(oClientInfo, ref lMailID, ref lSendMailID, sMailFrom, sTo, sCC, sBCC, sSubject,
                sMailBody.sString, 0, true, sContactDesc, sContactType, sContactTopic, sContactResult, sDocumentID);

            return bReturn;
        }

        /// <summary>
        /// Builds and stores the internal info mail for a new order from the MailTemplateInfo
        /// template. It reads the order data once and fills the same placeholders as the customer
        /// mail, plus $MemoText$ and the shipping address fields. Unless the template contains
        /// $NoOrderValues$, it appends a summary with the order number, customer and sums. It
        /// returns gbSaveMail's result.
        /// </summary>
        private bool mbSendInfoMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, dorrador.Sys.Tools.DynamicObject oProps, int lCartID)
        {
            // wenu gü.ltig wird Mailtext versendet
            FastString sMailBody = new FastString();

            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            string sMailText = string.Empty;

            string sTo = "";
            string sCC = "";
            string sBCC = "";
            string sMailFrom;
            string sSubject = "";
            string sOrderNumber = "";
            string sMatchcode = "";
            string sMemoText = "";
            string sCurrUnit = "";
            string sSOFORTReference = string.Empty;
            int lCustomerID = 0;
            int lDBAddressID = 0;
            int lDBContactID = 0;
            decimal cOrderSumGross = 0;
            decimal cOrderSumNet = 0;

            dorrador.Sys.Data.Recordset dtbOrders;
            // All order values are read once into locals. A missing order leaves them empty or 0,
            // and the placeholders are still replaced with those values.
            dtbOrders = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,ContactID,OrderSumGross,TaxSum,CurrUnit,MemoText,PaymentRefInfo", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
            if (!dtbOrders.EOF)
            {
                sOrderNumber = dtbOrders["OrderNumber"].sValue;
                sMatchcode = dtbOrders["Matchcode"].sValue;

                lCustomerID = dtbOrders["CustomerID"].lValue;
                lDBAddressID = dtbOrders["AddressID"].lValue;
                lDBContactID = dtbOrders["ContactID"].lValue;
                sMemoText = dtbOrders["MemoText"].sValue;
                sSOFORTReference = dtbOrders["PaymentRefInfo"].sValue;
                sCurrUnit = dtbOrders["CurrUnit"].sValue;
                cOrderSumGross = dtbOrders["OrderSumGross"].cValue;
                // The net sum is derived as gross minus TaxSum. For example, 238.00 and 38.00 give
                // 200.00.
                cOrderSumNet = cOrderSumGross - dtbOrders["TaxSum"].cValue;
            }


            // The template text is fetched without a recipient address, so address-based template
            // parts are not resolved here.
            sMailText = MailTools.gsGetTemplateText(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), (dorrador.Sys.Email.EMailAddress)null, ref sSubject, ref sDocumentID);


            // The positions table uses the same columns and order as in mbSendMail, but the values
            // are read into locals first.
            if (StringFunctions.InStr(-1, sMailText, "$OrderPositions$", false) != 0)
            {
                FastString sTableHTML = new FastString();

                //Tabellenkopf
                sTableHTML.bAppend("<table>" + StringFunctions.vbCrLf());
                //Kopfzeile
                sTableHTML.bAppend("<tr>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());
                sTableHTML.bAppend("</tr>" + StringFunctions.vbCrLf());


                //Positionen auslesen

                string sQuantity;
                string sPosNumber;
                string sPosProduct;
                string sPosProductDesc;
                string sPosUnit;
                string sPosRetailPrice;
                decimal cPosPrice;
                string sPosSumPrice;

                // The positions are read in PosIndex order, and the order recordset variable is
                // reused, since the order values are already in locals.
                dtbOrders = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos", "OrderID=" + lOrderID, "", "PosIndex");
                while (!dtbOrders.EOF)
                {
                    sPosNumber = dtbOrders["PosNumber"].sValue;
                    sPosProduct = dtbOrders["ProductNumber"].sValue;
                    sPosProductDesc = dtbOrders["Name1"].sValue;
                    sQuantity = dtbOrders["Quantity"].sValue;
                    sPosUnit = dtbOrders["Unit"].sValue;
                    sPosRetailPrice = DataTypeFunctions.gsFormatNumber(dtbOrders["Price"].cValue, 2);
                    // The total column adds the discount back onto PriceS, as in the customer
                    // mail.
                    cPosPrice = dtbOrders["PriceS"].cValue + dtbOrders["DiscountS"].cValue;
                    sPosSumPrice = DataTypeFunctions.gsFormatNumber(cPosPrice, 2);

                    sTableHTML.bAppend("<tr>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(sPosNumber) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(sPosProduct) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(sPosProductDesc) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(sQuantity) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(sPosUnit) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(sPosRetailPrice) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("<td>" + XmlFunctions.gsXMLEncode(sPosSumPrice) + "</td>" + StringFunctions.vbCrLf());
                    sTableHTML.bAppend("</tr>" + StringFunctions.vbCrLf());

                    dtbOrders.MoveNext();
                }

                //Tabellenabschluss
                sTableHTML.bAppend("</table>");
                sMailText = StringFunctions.Replace(sMailText, "$OrderPositions$", sTableHTML.sString, false);
            }

            // Daten hinter dem Variablen gegen reale Belegdaten ersetzen
            sMailText = StringFunctions.Replace(sMailText, "$OrderNumber$", sOrderNumber, true);
            // Case-insensitive replacement of the order placeholders, including $MemoText$, which
            // the customer mail does not fill.
            sMailText = StringFunctions.Replace(sMailText, "$Matchcode$", sMatchcode, true);
            sMailText = StringFunctions.Replace(sMailText, "$MemoText$", sMemoText, true);
            sMailText = StringFunctions.Replace(sMailText, "$SOFORTTransaction$", sSOFORTReference, true);
            sMailText = StringFunctions.Replace(sMailText, "$CurrUnit$", sCurrUnit, true);
            sMailText = StringFunctions.Replace(sMailText, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(cOrderSumGross, 2), true);
            sMailText = StringFunctions.Replace(sMailText, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(cOrderSumNet, 2), true);


            // The address and contact lookups use the IDs from the order row. An ID of 0 finds no
            // row and blanks those placeholders.
            dorrador.Sys.Data.FastRecordset dtbAdress = DataMethods.gfrsGetFastRecordset(oClientInfo, "Matchcode, Name1, Name2, PhoneNr, MobilePhone, EMail", "tdAddresses", "AddressID=" + lDBAddressID, "", "");
            if (dtbAdress.EOF)
            {
                sMailText = sMailText.Replace("$AddressMatchcode$", string.Empty);
                sMailText = sMailText.Replace("$AddressName1$", string.Empty);
                sMailText = sMailText.Replace("$AddressName2$", string.Empty);
                sMailText = sMailText.Replace("$AddressMobilePhone$", string.Empty);
                sMailText = sMailText.Replace("$AddressPhoneNr$", string.Empty);
                sMailText = sMailText.Replace("$AddressEMail$", string.Empty);
            }
            else
            {
                sMailText = sMailText.Replace("$AddressMatchcode$", dtbAdress[0].sValue);
                sMailText = sMailText.Replace("$AddressName1$", dtbAdress[1].sValue);
                sMailText = sMailText.Replace("$AddressName2$", dtbAdress[2].sValue);
                sMailText = sMailText.Replace("$AddressPhoneNr$", dtbAdress[3].sValue);
                sMailText = sMailText.Replace("$AddressMobilePhone$", dtbAdress[4].sValue);
                sMailText = sMailText.Replace("$AddressEMail$", dtbAdress[5].sValue);
            }

            FastRecordset dtbContacts = DataMethods.gfrsGetFastRecordset(oClientInfo, "matchcode, firstname, lastname, phonenr, mobilephone, email", "tdcontacts", "contactid=" + lDBContactID, "", "");
            if (dtbContacts.EOF)
            {
                sMailText = sMailText.Replace("$ContactMatchcode$", string.Empty);
                sMailText = sMailText.Replace("$ContactFirstName$", string.Empty);
                sMailText = sMailText.Replace("$ContactLastName$", string.Empty);
                sMailText = sMailText.Replace("$ContactPhoneNr$", string.Empty);
                sMailText = sMailText.Replace("$ContactEMail$", string.Empty);
            }
            else
            {
                sMailText = sMailText.Replace("$ContactMatchcode$", dtbContacts[0].sValue);
                sMailText = sMailText.Replace("$ContactFirstName$", dtbContacts[1].sValue);
                sMailText = sMailText.Replace("$ContactLastName$", dtbContacts[2].sValue);
                sMailText = sMailText.Replace("$ContactPhoneNr$", dtbContacts[3].sValue);
                sMailText = sMailText.Replace("$ContactMobilePhoner$", dtbContacts[4].sValue);
                sMailText = sMailText.Replace("$ContactEMail$", dtbContacts[5].sValue);
            }

            // The customer number comes from the order's CustomerID. Without a match it becomes
            // empty text.
            sMailText = sMailText.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerID, ""));

            // The subject accepts only the order and sum placeholders here, plus the shipping
            // address fields in the loop below.
            sSubject = StringFunctions.Replace(sSubject, "$OrderNumber$", sOrderNumber, true);
            sSubject = StringFunctions.Replace(sSubject, "$Matchcode$", sMatchcode, true);
            sSubject = StringFunctions.Replace(sSubject, "$CurrUnit$", sCurrUnit, true);
            sSubject = StringFunctions.Replace(sSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(cOrderSumGross, 2), true);
            sSubject = StringFunctions.Replace(sSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(cOrderSumNet, 2), true);

            //Warenkorbtext
            if (StringFunctions.InStr(-1, sMailText, "$AdditionalText$", false) != 0)
            {
                // The cart text is read from the cart ID passed in from bExecuteCmd.
                string sAdditionalText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID, "");
                sMailText = StringFunctions.Replace(sMailText, "$AdditionalText$", sAdditionalText, false);
            }

            //Lieferadresse des Belegs einsetzen
            string[] sAdressNames = new string[] {"SAName1", "SAName2", "SAStreet", "SAStreet2",
                    "SACity", "SACountry", "SAPostalCode"};

            // The order's shipping address row, if any, is loaded into a DynamicObject. Without a
            // row, each get_sProp returns "", which blanks the placeholders.
            dorrador.Sys.Tools.DynamicObject oDynSAAdressOrder = new dorrador.Sys.Tools.DynamicObject();
            dtbOrders = DataMethods.grsGetDBRecordset(oClientInfo,
                "*",
                "tdSalesOrderAddresses",
                "OrderID=" + lOrderID,
                string.Empty,
                string.Empty);
            // gbInit copies the recordset's fields into the object, so the names in sAdressNames
            // must match the column names.
            if (!dtbOrders.EOF)
                dorrador.Sys.Data.DynamicObjectTools.gbInit(oDynSAAdressOrder, dtbOrders);

            // UBound returns the last index, so the loop covers all seven names, from SAName1 to
            // SAPostalCode. Each $Name$ placeholder is replaced in both body and subject.
            for (int i = 0; i <= dorrador.Sys.Tools.BasicFunctions.UBound((System.Array)sAdressNames); i++)
            {
                sMailText = StringFunctions.Replace(sMailText, "$" + sAdressNames[i] + "$", oDynSAAdressOrder.get_sProp(sAdressNames[i], ""), true);
                sSubject = StringFunctions.Replace(sSubject, "$" + sAdressNames[i] + "$", oDynSAAdressOrder.get_sProp(sAdressNames[i], ""), true);
            }

            // $NoOrderValues$ in the template suppresses the appended summary block. Without it,
            // the summary follows the template text.
            if (StringFunctions.InStr(-1, sMailText, "$NoOrderValues$", false) != 0)
            {
                //Belegwerte entfernen
                sMailText = StringFunctions.Replace(sMailText, "$NoOrderValues$", "", false);
                sMailBody.bAppend(sMailText);
            }
            else
            {
                // The summary lines use translated labels, two-decimal sums and the currency unit.
                // For example: "Betrag (brutto): 238.00 EUR".
                sMailBody.bAppend(sMailText);
                sMailBody.bAppend("<br><br>");

                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Belegnummer") + ": " + sOrderNumber + "<br>");
                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Kunde") + ": " + sMatchcode + "<br>");
                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (netto)") + ": " + DataTypeFunctions.gsFormatNumber(cOrderSumNet, 2) + " " + sCurrUnit + "<br>");
                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (brutto)") + ": " + DataTypeFunctions.gsFormatNumber(cOrderSumGross, 2) + " " + sCurrUnit + "<br>");
                sMailBody.bAppend("<br><br>");
            }

            //add To-, Cc and Bcc-Adresses to the mail template
            Collection oTo = new Collection();
            Collection oCC = new Collection();
            Collection oBCC = new Collection();

            // The To list starts with the MailTemplateInfoTo property, and the template's own
            // recipients are appended with ";".
            sTo = oProps.get_sProp("MailTemplateInfoTo", "");
            
            // The template recipients are fetched by the MailTemplateInfo template ID, read from
            // the element properties.
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo",0), ref oTo, ref oCC, ref oBCC);
            foreach (dorrador.Sys.Email.EMailAddress oEMailAddressInfo in oTo)
            {
                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sTo)) sTo += ";";
                sTo += oEMailAddressInfo.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref oTo, ref oCC, ref oBCC);
            foreach (dorrador.Sys.Email.EMailAddress oEMailAddressInfo in oCC)
            {
                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sCC)) sCC += ";";
                sCC += oEMailAddressInfo.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref oTo, ref oCC, ref oBCC);
            foreach (dorrador.Sys.Email.EMailAddress oEMailAddressInfo in oBCC)
            {
                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sBCC)) sBCC += ";";
                sBCC += oEMailAddressInfo.sAddress;
            }

            // The sender falls back in order: template sender, then the order address's e-mail,
            // then the system default.
            sMailFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + oProps.get_lProp("MailTemplateInfo", 0), "");
            // When the template has no sender, the order address's e-mail is used as the sender.
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sMailFrom)) sMailFrom = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lDBAddressID, "");
            // The default sender is the last step, so sMailFrom is not left empty by a missing
            // template or address value.
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sMailFrom)) sMailFrom = dorrador.Sys.Email.EMailAddress.GetDefaultFromEMail(oClientInfo);

            int lMailID = 0;
            int lSendMailID = 0;

            // The info mail is saved without contact logging fields and with the same attachments
            // as the customer mail.
            bool bReturn = MailTools.gbSaveMail(oClientInfo, ref lMailID, ref lSendMailID, sMailFrom, sTo, sCC, sBCC, sSubject,
                    sMailBody.sString, 0, true, "", "", "", "", sDocumentID);

            return bReturn;
        }
    }
}
