/*
 * Builds the hidden HTML form that posts a shop order to the iPayment processor, and handles the
 * callback requests that come back for that form. The header method writes the opening FORM tag,
 * credentials, amount, currency, invoice text and three return links, each tagged with R=S, R=F or
 * R=N plus the cart ID. The footer method writes the submit button and closes the form, so the
 * header must be emitted first. gbExecuteCmd later reads those same ID, R and S parameters to load
 * the order, check the paid amount and record success or failure. It passes the outcome to
 * gbGenerateSuccessFailureTexts through session-cache flags, creates tasks, sets order states and
 * sends mails through the private helpers.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Static helper class with no state of its own; everything is passed in through PortalInfo,
    /// the element properties, the request or the session cache.
    /// </summary>
    public class IPaymentTools
    {
        /// <summary>
        /// Erzeugt html code für Weiterleitung zum Aspayment-Server
        /// 
        /// Portalsteuerung
        /// 
        /// WPShop.IPaymentForm Warenkorb übertragen / Bestellung anlegen, etc.
		/// WPShop.IPaymentSuccess Warenkorb löschen
		/// WPShop.IPaymentFailure Warenkorb löschen
		/// WPShop.IPaymentCancel Warenkorb Details anzeigen
        /// 
        /// 
        /// Properties:
        /// 
        ///   Description;;;IPayment-Formular beginnen;
        ///   Name;UseSEPA;;IPayment-Formular kann direkt SEPA-Transaktion aufsetzen;boolean;;
        ///   Name;UseOrderCreation;;IPayment-Formular erstellt Bestellung;boolean;;

        ///   Description;;WPShop.IPaymentForm;IPayment-Formular einbinden;
        ///   Name;SuccessPageID;;Erfolgsseite;int;;
        ///   Name;FailurePageID;;Fehlerseite;int;;
        ///   Name;ElementID;;IPayment-Formular einbinden (Element-Id);int;;

        ///   Description;;WPShop.IPaymentSuccess;IPayment-Success beginnen;
        ///   Name;TaskUserSuccess;;Name, an den die Aufgabe gesendet werden soll;text;;
        ///   Name;TaskTeamSuccess;;Id des Teams an das die Aufgabe gesendet werden soll;text;;
        ///   Name;ManualOrderStateSuccess;;Zu setzender Bearbeitungsstatus der Bestellung;text;;
        ///   Name;TaskDescSuccess;;Beschreibung der Aufgabe: '$1$' wird durch die Belegnummer ersetzt;text;;
        /// 
        ///   Description;;WPShop.IPaymentFailure;IPayment-Failure beginnen;
        ///   Name;TaskUserFailure;;Name, an den die Aufgabe gesendet werden soll;text;;
        ///   Name;TaskTeamFailure;;Id des Teams an das die Aufgabe gesendet werden soll;text;;
        ///   Name;ManualOrderStateFailure;;Zu setzender Bearbeitungsstatus der Bestellung;text;;
        /// 
        /// 
        /// </summary>
        public static bool gbGenerateIPaymentFormHeader(PortalInfo oPortalInfo, dorrador.Sys.Tools.FastString osHTML, int lElementID, string sAccountID, string sUserID, string sPWD, int lCurrentPageID, int lSuccessPageID, int lFailurePageID, string sElementCSSClass, SalesOrder oOrder)
        {
            // Shortest overload: no custom invoice text, so the header derives it from the order,
            // and no 3-D Secure browser fields.
            return IPaymentTools.gbGenerateIPaymentFormHeader(oPortalInfo, osHTML, lElementID, sAccountID, sUserID, sPWD, lCurrentPageID, lSuccessPageID, lFailurePageID, sElementCSSClass, oOrder, string.Empty, false);
        }


        /// <summary>
        /// Erzeugt html code für Weiterleitung zum Aspayment-Server
        /// 
        /// Portalsteuerung
        /// 
        /// WPShop.IPaymentForm Warenkorb übertragen / Bestellung anlegen, etc.
		/// WPShop.IPaymentSuccess Warenkorb löschen
		/// WPShop.IPaymentFailure Warenkorb löschen
		/// WPShop.IPaymentCancel Warenkorb Details anzeigen
        /// 
        /// 
        /// Properties:
        /// 
        ///   Description;;;IPayment-Formular beginnen;
        ///   Name;UseSEPA;;IPayment-Formular kann direkt SEPA-Transaktion aufsetzen;boolean;;
        ///   Name;UseOrderCreation;;IPayment-Formular erstellt Bestellung;boolean;;

        ///   Description;;WPShop.IPaymentForm;IPayment-Formular einbinden;
        ///   Name;SuccessPageID;;Erfolgsseite;int;;
        ///   Name;FailurePageID;;Fehlerseite;int;;
        ///   Name;ElementID;;IPayment-Formular einbinden (Element-Id);int;;

        ///   Description;;WPShop.IPaymentSuccess;IPayment-Success beginnen;
        ///   Name;TaskUserSuccess;;Name, an den die Aufgabe gesendet werden soll;text;;
        ///   Name;TaskTeamSuccess;;Id des Teams an das die Aufgabe gesendet werden soll;text;;
        ///   Name;ManualOrderStateSuccess;;Zu setzender Bearbeitungsstatus der Bestellung;text;;
        ///   Name;TaskDescSuccess;;Beschreibung der Aufgabe: '$1$' wird durch die Belegnummer ersetzt;text;;
        /// 
        ///   Description;;WPShop.IPaymentFailure;IPayment-Failure beginnen;
        ///   Name;TaskUserFailure;;Name, an den die Aufgabe gesendet werden soll;text;;
        ///   Name;TaskTeamFailure;;Id des Teams an das die Aufgabe gesendet werden soll;text;;
        ///   Name;ManualOrderStateFailure;;Zu setzender Bearbeitungsstatus der Bestellung;text;;
        /// 
        /// 
        /// </summary>
        public static bool gbGenerateIPaymentFormHeader(PortalInfo oPortalInfo, dorrador.Sys.Tools.FastString osHTML, int lElementID, string sAccountID, string sUserID, string sPWD, int lCurrentPageID, int lSuccessPageID, int lFailurePageID, string sElementCSSClass, SalesOrder oOrder, string sInvoiceText)
        {
            // Same as the overload above but with a caller-supplied invoice text template; the 3-D
            // Secure browser fields stay off.
            return IPaymentTools.gbGenerateIPaymentFormHeader(oPortalInfo, osHTML, lElementID, sAccountID, sUserID, sPWD, lCurrentPageID, lSuccessPageID, lFailurePageID, sElementCSSClass, oOrder, sInvoiceText, false);
        }

        /// <summary>
        /// Erzeugt html code für Weiterleitung zum Aspayment-Server
        /// 
        /// Portalsteuerung
        /// 
        /// WPShop.IPaymentForm Warenkorb übertragen / Bestellung anlegen, etc.
		/// WPShop.IPaymentSuccess Warenkorb löschen
		/// WPShop.IPaymentFailure Warenkorb löschen
		/// WPShop.IPaymentCancel Warenkorb Details anzeigen
        /// 
        /// 
        /// Properties:
        /// 
        ///   Description;;;IPayment-Formular beginnen;
        ///   Name;UseSEPA;;IPayment-Formular kann direkt SEPA-Transaktion aufsetzen;boolean;;
        ///   Name;UseOrderCreation;;IPayment-Formular erstellt Bestellung;boolean;;

        ///   Description;;WPShop.IPaymentForm;IPayment-Formular einbinden;
        ///   Name;SuccessPageID;;Erfolgsseite;int;;
        ///   Name;FailurePageID;;Fehlerseite;int;;
        ///   Name;ElementID;;IPayment-Formular einbinden (Element-Id);int;;

        ///   Description;;WPShop.IPaymentSuccess;IPayment-Success beginnen;
        ///   Name;TaskUserSuccess;;Name, an den die Aufgabe gesendet werden soll;text;;
        ///   Name;TaskTeamSuccess;;Id des Teams an das die Aufgabe gesendet werden soll;text;;
        ///   Name;ManualOrderStateSuccess;;Zu setzender Bearbeitungsstatus der Bestellung;text;;
        ///   Name;TaskDescSuccess;;Beschreibung der Aufgabe: '$1$' wird durch die Belegnummer ersetzt;text;;
        /// 
        ///   Description;;WPShop.IPaymentFailure;IPayment-Failure beginnen;
        ///   Name;TaskUserFailure;;Name, an den die Aufgabe gesendet werden soll;text;;
        ///   Name;TaskTeamFailure;;Id des Teams an das die Aufgabe gesendet werden soll;text;;
        ///   Name;ManualOrderStateFailure;;Zu setzender Bearbeitungsstatus der Bestellung;text;;
        /// 
        /// 
        /// </summary>
        public static bool gbGenerateIPaymentFormHeader(PortalInfo oPortalInfo, dorrador.Sys.Tools.FastString osHTML, int lElementID, string sAccountID, string sUserID, string sPWD, int lCurrentPageID, int lSuccessPageID, int lFailurePageID, string sElementCSSClass, SalesOrder oOrder, string sInvoiceText, bool bAppendThreeDSecParams)
        {

            // The $AccountID$ token is filled in only when an account ID is given; otherwise the
            // literal token stays in the URL.
            string sURL = "https://iPayment.de/merchant/$AccountID$/processor.php";
            // The replace call is given true as its last argument, the same as the other token
            // replacements in this class.
            if (!string.IsNullOrEmpty(sAccountID))
                sURL = StringFunctions.Replace(sURL, "$AccountID$", sAccountID, true);

            string sShopURL;

            // Currency code and gross sum come from the order's member object; both are reused
            // below to write trx_currency and to convert the amount into trx_amount.
            string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit");
            // Gross order total in major currency units, for example 12.34 for an order of twelve
            // euros thirty-four.
            decimal dSum = oOrder.oMember.get_cProp("OrderSumGross");

            // Warenkorb ermitteln (wird an Parameter ID zurückgeliefert)
            int lShopID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 4);

            // erzeuge <FORM>-Konstrukt zur Weiterleitung an Aspayment-Prozessor
            osHTML.bAppend("<FORM ID=\"IPAYMENTFORM_" + lElementID + "\" METHOD=\"POST\" ACTION=\"" + sURL + "/processor.php\"");
            // The CSS class attribute is written only when one is configured, so an empty class
            // never produces class="".
            if (!string.IsNullOrEmpty(sElementCSSClass))
                osHTML.bAppend(" class=\"" + sElementCSSClass + "\"");
            // Closes the opening FORM tag. The form ID IPAYMENTFORM_<elementID> is what the
            // footer's submit script looks up, so the two must stay in sync.
            osHTML.bAppend(">");

            // User ID and password travel as hidden inputs and are written as given, without HTML
            // encoding, unlike the return URLs further down.
            osHTML.bAppend("<input type=\"hidden\" name=\"trxuser_id\" value=\"" + sUserID + "\" />");
            osHTML.bAppend("<input type=\"hidden\" name=\"trxpassword\" value=\"" + sPWD + "\" />");
            // Fixed silent flag sent with every form, in the same block as the credentials.
            osHTML.bAppend("<input type=\"hidden\" name=\"silent\" value=\"1\" />");

            // Banner deaktivieren
            osHTML.bAppend("<input type=\"hidden\" name=\"client_name\" value=\"dorrador\" />");
            osHTML.bAppend("<input type=\"hidden\" name=\"ppccbce\" value=\"PPCCBCE_PLACEHOLDER\"/>");

            // When enabled, the 3-D Secure block adds the server-known browser data first, then
            // empty inputs that a script fills in on the client.
            if (bAppendThreeDSecParams) 
            {

                // The user agent comes from the portal info and the Accept header from the
                // HTTP_ACCEPT server variable; neither value is encoded before it is put into the
                // attribute.
                osHTML.bAppend("<input type=\"hidden\" name=\"browser_user_agent\" value=\"" + oPortalInfo.sUserAgent + "\" />");
                osHTML.bAppend("<input type=\"hidden\" name=\"browser_accept_headers\" value=\"" + oPortalInfo.oRequest.ServerVariables["HTTP_ACCEPT"] + "\" />");

                // Every client-side input gets an ID prefixed with iPF_<elementID>, so two payment
                // forms on one page do not overwrite each other's values.
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserAppName\" type=\"hidden\" name=\"threeDSec_browserAppName\" value=\"\" />");
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserAppCodeName\" type=\"hidden\" name=\"threeDSec_browserAppCodeName\" value=\"\" />");
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserAppVersion\" type=\"hidden\" name=\"threeDSec_browserAppVersion\" value=\"\" />");

                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserPlatform\" type=\"hidden\" name=\"threeDSec_browserPlatform\" value=\"\" />");
                // JavaScript-enabled is hard-coded to true. If script cannot run, the other inputs
                // stay empty, so true is the only value this input ever carries.
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserJavaScriptEnabled\" type=\"hidden\" name=\"threeDSec_browserJavaScriptEnabled\" value=\"true\" />");
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserJavaEnabled\" type=\"hidden\" name=\"threeDSec_browserJavaEnabled\" value=\"\" />");

                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserColorDepth\" type=\"hidden\" name=\"threeDSec_browserColorDepth\" value=\"\" />");
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserScreenHeight\" type=\"hidden\" name=\"threeDSec_browserScreenHeight\" value=\"\" />");
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserScreenWidth\" type=\"hidden\" name=\"threeDSec_browserScreenWidth\" value=\"\" />");

                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_screenAvailHeight\" type=\"hidden\" name=\"threeDSec_screenAvailHeight\" value=\"\" />");
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_screenAvailWidth\" type=\"hidden\" name=\"threeDSec_screenAvailWidth\" value=\"\" />");

                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserLanguage\" type=\"hidden\" name=\"threeDSec_browserLanguage\" value=\"\" />");
                osHTML.bAppend("<input id=\"iPF_" + lElementID + "_threeDSec_browserTZ\" type=\"hidden\" name=\"threeDSec_browserTZ\" value=\"\" />");

                // Immediately invoked script placed after the inputs, so getElementById finds them
                // while the page is still parsing. It copies navigator and screen properties plus
                // the timezone offset (minutes from UTC, e.g. -60 for UTC+1) into the hidden
                // inputs.
                osHTML.bAppend("<script>");
                osHTML.bAppend("(() => {");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserAppName\").value = navigator.appName; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserAppCodeName\").value = navigator.appCodeName; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserAppVersion\").value = navigator.appVersion; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserPlatform\").value = navigator.platform; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserJavaEnabled\").value = navigator.javaEnabled(); ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserColorDepth\").value = screen.colorDepth; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserScreenHeight\").value = screen.height; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserScreenWidth\").value = screen.width; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_screenAvailHeight\").value = screen.availHeight; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_screenAvailWidth\").value = screen.availWidth; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserLanguage\").value = window.navigator.language; ");
                osHTML.bAppend(" document.getElementById(\"iPF_" + lElementID + "_threeDSec_browserTZ\").value = (new Date()).getTimezoneOffset(); ");
                osHTML.bAppend("})();");
                osHTML.bAppend("</script>");
            }

            // The invoice text is either built from the order or taken from the caller's template;
            // in both cases it is cut to 25 characters at the end.
            var sInvText = "";
            if (string.IsNullOrEmpty(sInvoiceText))
            {
                // An OrderState above 0 means the order has a number, so the text becomes the
                // translated word for order plus that number; otherwise the customer number and
                // matchcode are used instead.
                if (oOrder.oMember.get_lProp("OrderState") > 0)
                    sInvText = Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Bestellung") + ": " + oOrder.oMember.get_sProp("OrderNumber");
                else
                    sInvText = oOrder.oMember.get_sProp("CustomerNumber") + " " + oOrder.oMember.get_sProp("Matchcode");
            }
            else
            {
                // Template placeholders: $1 is the order number (blank while OrderState is 0), $2
                // is the customer number and $3 is the matchcode.
                sInvText = sInvoiceText;
                // $1 is replaced before $2 and $3. Because string.Replace works on plain text, a
                // value inserted for $1 that itself contains "$2" would be replaced again by the
                // next step.
                if (oOrder.oMember.get_lProp("OrderState") > 0)
                    sInvText = sInvText.Replace("$1", oOrder.oMember.get_sProp("OrderNumber"));
                else
                    sInvText = sInvText.Replace("$1", "");

                // Unlike $1, the $2 and $3 values are inserted whatever the OrderState is.
                sInvText = sInvText.Replace("$2", oOrder.oMember.get_sProp("CustomerNumber"));
                sInvText = sInvText.Replace("$3", oOrder.oMember.get_sProp("Matchcode"));
            }
            // Hard cut at 25 characters. For example "Bestellung: 2024000123 extra" (28
            // characters) becomes its first 25 characters, so a long order number can be truncated
            // mid-value.
            if (sInvText.Length > 25)
                sInvText = sInvText.Substring(0, 25);    
            // The invoice text is written into the value attribute without HTML encoding.
            osHTML.bAppend("<input type=\"hidden\" name=\"invoice_text\" value=\"" + sInvText + "\" />");



            // Success return link: the success page with ID=<cart>&R=S. gbExecuteCmd reads R to
            // pick the success branch and ID as the cart ID.
            sShopURL = Links.gsGetPageLink(oPortalInfo, lSuccessPageID, 0, false, "ID=" + lShopID + "&R=S", lElementID, 0);
            // InStr with start -1 reporting a position below 1 means ClientID= is not yet in the
            // link, so it is appended; this keeps the client context when iPayment redirects the
            // browser back.
            if (StringFunctions.InStr(-1, sShopURL, "ClientID=") < 1)
                sShopURL = sShopURL + "&ClientID=" + oPortalInfo.oClientInfo.sClientID;
            // The URL is HTML-encoded because it sits inside an attribute and contains &
            // separators.
            osHTML.bAppend("<input type=\"hidden\" name=\"redirect_url\" value=\"" + StringFunctions.gsEncodeStringHTML(sShopURL) + "\" />");



            // Failure return link: the failure page with R=F. It goes out as silent_error_url.
            sShopURL = Links.gsGetPageLink(oPortalInfo, lFailurePageID, 0, false, "ID=" + lShopID + "&R=F", lElementID, 0);
            if (StringFunctions.InStr(-1, sShopURL, "ClientID=") < 1)
                sShopURL = sShopURL + "&ClientID=" + oPortalInfo.oClientInfo.sClientID;
            osHTML.bAppend("<input type=\"hidden\" name=\"silent_error_url\" value=\"" + StringFunctions.gsEncodeStringHTML(sShopURL) + "\" />");



            // Server notification link: the current page with R=N and S=<shop ID>. gbExecuteCmd
            // treats R=N as a notification and reads S to restore the shop when the session has
            // none.
            sShopURL = Links.gsGetPageLink(oPortalInfo, lCurrentPageID, 0, false, "ID=" + lShopID + "&R=N&S=" + ShopFunctions.glGetCurrentShopID(oPortalInfo), lElementID, 0);
            if (StringFunctions.InStr(-1, sShopURL, "ClientID=") < 1)
                sShopURL = sShopURL + "&ClientID=" + oPortalInfo.oClientInfo.sClientID;
            // Written in three appends but produces the same hidden-input shape as the other
            // return links.
            osHTML.bAppend("<input type=\"hidden\" name=\"hidden_trigger_url1\" value=\"");
            osHTML.bAppend(StringFunctions.gsEncodeStringHTML(sShopURL));
            osHTML.bAppend("\">");


            // Currency is sent exactly as stored on the order; the same code picks the amount
            // scale below.
            osHTML.bAppend("<input type=\"hidden\" name=\"trx_currency\" value=\"" + sCurrUnit + "\" />");


            // iPayment expects amounts in minor units. HUF, JPY, KRW and IDR are sent as whole
            // units and every other currency is multiplied by 100: 500 JPY gives 500, 12.34 EUR
            // gives 1234. gbExecuteCmd reverses this with the same currency list.
            switch (StringFunctions.LCase(sCurrUnit))
            {
                case "huf":
                case "jpy":
                case "krw":
                case "idr":
                    osHTML.bAppend("<input type=\"hidden\" name=\"trx_amount\" value=\"" + StringFunctions.Format(dSum, "#0") + "\" />");
                    break;
                default:
                    // The "#0" format drops decimals, so any fraction of a cent left after
                    // multiplying is rounded away.
                    osHTML.bAppend("<input type=\"hidden\" name=\"trx_amount\" value=\"" + StringFunctions.Format(dSum * 100, "#0") + "\" />");
                    break;
            }


            // Sets the WebPortal_DoNotCheckRemoteID client value to -1 once the form is complete.
            ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WebPortal_DoNotCheckRemoteID", -1);
            return true;
        }

        /// <summary>
        /// Undoes an order created for payment when it is still in OrderState 0: carts that point
        /// to it are detached and the order is deleted. Orders in any other state are left
        /// unchanged. The method returns true whatever happens; a failed delete is only logged.
        /// </summary>
        public static bool gbResetIPaymentShoppingCart(PortalInfo oPortalInfo, SalesOrder oOrder)
        {
            // The cart is detached before the order is deleted, so no cart row keeps pointing at
            // an OrderID that no longer exists.
            if (oOrder.oMember.get_lProp("OrderState") == 0)
            {
                // Clears OrderID and OrderDate and sets CartType=1 on every cart linked to this
                // order.
                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCarts", "OrderID=NULL,OrderDate=NULL,CartType=1", "OrderID=" + oOrder.lOrderID);

                // A failed delete does not stop the method; it is written to the system event log.
                if (!SalesOrderMethodsT.gbDeleteSalesOrder(oPortalInfo.oClientInfo, oOrder.lOrderID))
                    oPortalInfo.oClientInfo.LogSysEvent("Webshopbestellung konnte nicht gelöscht werden");
            }
            return true;
        }

        /// <summary>
        /// Erzeugt HTML Code für Formular-Schlußteil.
        /// 
        /// Portalsteuerung
        /// 
        /// WP.IPaymentForm Warenkorb übertragen / Bestellung anlegen in Datenbank, etc.
		/// WP.IPaymentSuccess Warenkorb löschen
		/// WP.IPaymentFailure Warenkorb löschen
		/// WP.IPaymentCancel Warenkorb Details anzeigen
        /// 
        /// 
        /// Properties:
        /// 
        ///   Description;;WPShop.IPaymentForm;IPayment-Formular abschliessen;
        /// 
        /// 
        /// </summary>
        public static bool gbGenerateIPaymentFormFooter(PortalInfo oPortalInfo, dorrador.Sys.Tools.FastString osHTML, int lElementID, string sSubmitButtonClass, string sSubmitButtonDesc)
        {
            // Footer without a waiting text, which yields a plain submit button.
            return IPaymentTools.gbGenerateIPaymentFormFooter(oPortalInfo, osHTML, lElementID, sSubmitButtonClass, sSubmitButtonDesc, string.Empty, string.Empty);
        }
        /// <summary>
        /// Writes the submit control and the closing FORM tag, so it must follow
        /// gbGenerateIPaymentFormHeader with the same element ID.
        /// </summary>
        public static bool gbGenerateIPaymentFormFooter(PortalInfo oPortalInfo, dorrador.Sys.Tools.FastString osHTML, int lElementID, string sSubmitButtonClass, string sSubmitButtonDesc, string sWaitingText, string sWaitingClass)
        {
            string sScript = string.Empty;
            // The button ID cmd_form_submit_<elementID> is shared by the generated script and the
            // button itself.
            string sButtonID = "cmd_form_submit_" + lElementID.ToString();

            // With a waiting text, a type="button" control is used and submission goes through
            // script, so the label can change and the button is disabled before the post. This
            // blocks double clicks from posting twice.
            if (!string.IsNullOrEmpty(sWaitingText))
            {
                sScript = " <script text=\"javascript\"> ";
                sScript += " function paymentFormSubmit() { ";
                sScript += " document.getElementById('" + sButtonID + "').value=\"" + sWaitingText + "\"; ";
                if (!string.IsNullOrEmpty(sWaitingClass))
                    sScript += " document.getElementById('" + sButtonID + "').className='" + sWaitingClass + "'; ";
                sScript += " document.getElementById('" + sButtonID + "').disabled='disabled'; ";
                // The script submits the header's form by its IPAYMENTFORM_<elementID> ID; a
                // mismatch in element IDs leaves the click doing nothing.
                sScript += " document.getElementById('IPAYMENTFORM_" + lElementID.ToString() + "').submit(); } ";
                sScript += " </script> ";
                osHTML.bAppend(sScript);
                // Only the opening of the input tag is written here; class, onclick, id and value
                // are appended below for both branches.
                osHTML.bAppend("<input type=\"button\"");
            }
            else
                osHTML.bAppend("<input type=\"submit\"");

            // The optional class is added for both the script button and the plain submit button.
            if (!string.IsNullOrEmpty(sSubmitButtonClass))
                osHTML.bAppend(" class=\"" + sSubmitButtonClass + "\"");

            if (!string.IsNullOrEmpty(sScript))
                osHTML.bAppend(" onclick=\"paymentFormSubmit();\" ");

            // The button label is written into the value attribute as given, without encoding.
            osHTML.bAppend(" id=\"" + sButtonID + "\" name=\"form_submit\" value=\"" + sSubmitButtonDesc + "\" >");

            // Closes the form opened by the header; emitting the footer without a header leaves an
            // unmatched closing tag.
            osHTML.bAppend("</FORM>");
            return true;

        }

        /// <summary>
        /// Checks that the container element's child elements (at any depth) have exactly one field
        /// bound to each required bank data field: IBAN and BIC for SEPA, otherwise bank name,
        /// code, account number and account holder.
        /// </summary>
        public static bool gbCheckAllRequieredBankDataField(PortalInfo oPortalInfo, int lElementID, bool bUseSEPA)
        {
            // The first list starts with every required name and shrinks as fields are found; the
            // second collects every match found, duplicates included.
            var singleFieldList = new List<string>();
            var singleFieldListExisting = new List<string>();

            var doubleFieldList = new List<string>();

            // The same names go into both lists: the first is reduced during the walk, and
            // doubleFieldList stays unchanged as the reference for the count check.
            if (bUseSEPA)
            {
                singleFieldList.Add("bank_iban");
                singleFieldList.Add("bank_bic");

                doubleFieldList.Add("bank_iban");
                doubleFieldList.Add("bank_bic");
            }
            else
            {
                singleFieldList.Add("bank_name");
                singleFieldList.Add("bank_code");
                singleFieldList.Add("bank_accountnumber");
                singleFieldList.Add("addr_name");

                doubleFieldList.Add("bank_name");
                doubleFieldList.Add("bank_code");
                doubleFieldList.Add("bank_accountnumber");
                doubleFieldList.Add("addr_name");

            }

            // The order of arguments matters: singleFieldList is the list that names are removed
            // from, singleFieldListExisting receives the matches, and doubleFieldList is the
            // lookup set.
            mCheckContainerList(oPortalInfo, lElementID, singleFieldList, singleFieldListExisting, doubleFieldList);

            // Any name left in the list means a required field has no element bound to it.
            if (singleFieldList.Count > 0)
                return false;
            // The match count must equal the required count, so a duplicate fails. For example
            // SEPA fields bank_iban, bank_bic, bank_iban give 3 matches against 2 required and
            // return false.
            if (singleFieldListExisting.Count != doubleFieldList.Count)
                return false;

            return true;
        }

        /// <summary>
        /// Same check as the bank variant for the credit card fields: type, number, check code,
        /// expiry month and year, and the holder name in addr_name.
        /// </summary>
        public static bool gbCheckAllRequieredCreditCardFields(PortalInfo oPortalInfo, int lElementID)
        {
            var singleFieldList = new List<string>();
            var singleFieldListExisting = new List<string>();

            var doubleFieldList = new List<string>();


            singleFieldList.Add("cc_typ");
            singleFieldList.Add("cc_number");
            singleFieldList.Add("cc_checkcode");
            singleFieldList.Add("cc_expdate_month");
            singleFieldList.Add("cc_expdate_year");
            singleFieldList.Add("addr_name");

            doubleFieldList.Add("cc_typ");
            doubleFieldList.Add("cc_number");
            doubleFieldList.Add("cc_checkcode");
            doubleFieldList.Add("cc_expdate_month");
            doubleFieldList.Add("cc_expdate_year");
            doubleFieldList.Add("addr_name");

            // Walks the whole child tree of the element; see the bank variant for how the two
            // result lists are judged.
            mCheckContainerList(oPortalInfo, lElementID, singleFieldList, singleFieldListExisting, doubleFieldList);

            // Missing field: at least one required card field has no element bound to it.
            if (singleFieldList.Count > 0)
                return false;
            if (singleFieldListExisting.Count != doubleFieldList.Count)
                return false;

            return true;
        }

        /// <summary>
        /// Depth-first walk over all descendants of an element. Every child whose DataField
        /// property is in oRequiredFieldList is removed from oFieldList and appended to
        /// oDoubleFieldList. Both lists are shared across all recursion levels, so results add up
        /// over the whole subtree.
        /// </summary>
        private static void mCheckContainerList(PortalInfo oPortalInfo, int lElementID, List<string> oFieldList, List<string> oDoubleFieldList, List<string> oRequiredFieldList)
        {
            // The element ID is put straight into the SQL text; only direct children are fetched
            // here, and the recursion below goes deeper.
            FastRecordset rs = DataMethods.gfrsGetFastRecordsetDirect(oPortalInfo.oClientInfo, "SELECT ElementID FROM tdWPElements WHERE ParentElement=" + lElementID);

            while (!rs.EOF)
            {
                // One extra lookup per child reads its DataField property; a child without one
                // yields a value that is not in the required list and is skipped.
                var sDataField = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "PropertyValue", "tdWPElementProperties", "PropertyName='DataField' AND ElementID=" + rs[0].lValue);
                // Remove deletes only the first occurrence, so a second child bound to the same
                // field changes nothing in oFieldList but is still counted in oDoubleFieldList.
                if (oRequiredFieldList.Contains(sDataField))
                {
                    oFieldList.Remove(sDataField);
                    oDoubleFieldList.Add(sDataField);
                }

                // Recurses before moving on, so grandchildren are visited right after their
                // parent; the recursion ends when an element has no children.
                mCheckContainerList(oPortalInfo, rs[0].lValue, oFieldList, oDoubleFieldList, oRequiredFieldList);

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Bestellung abholen.
        /// </summary>
        public static SalesOrder goGetSalesOrder(PortalInfo oPortalInfo, bool bInOrderProcess, bool bUseOrderCreation)
        {
            // The order object is created up front, but the method returns null unless both an ID
            // is found and the load succeeds.
            var oOrder = new SalesOrder();

            int lOrderID = 0;

            if (!bInOrderProcess)
                // Bestellung über Parameter übergeben
                lOrderID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "OrderID");
            else if (bUseOrderCreation)
                // Bestellung im Shop aus Shoppingcart erzeugen
                lOrderID = SalesOrders.glCreateSalesOrder(oPortalInfo);
            else
            {
                // Bestellung aus bestehendem Shoppingcart holen
                var lShoppingCart = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 4);
                // A cart ID of 0 means there is no current cart, so the order ID stays 0 and the
                // method returns null.
                if (lShoppingCart != 0)
                    lOrderID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCart);
            }

            // An ID of 0 from any of the three sources (missing OrderID parameter, failed
            // creation, cart without an order) is reported as null.
            if (lOrderID == 0)
                return null;

            // Load failures also give null, so callers handle both cases by checking for null
            // only.
            if (!oOrder.gbLoad(oPortalInfo.oClientInfo, lOrderID, false))
                return null;

            return oOrder;
        }

        /// <summary>
        /// Info- bzw Fehlermeldung ausgeben
        /// </summary>
        public static bool gbGenerateSuccessFailureTexts(PortalInfo oPortalInfo, dorrador.Sys.Tools.FastString osHTML, string sSuccessTextClass, string sSuccessText, string sFailureTextClass, string sFailureText, ref bool bSuccessFull)
        {
            // Set to false first, so a caller that passes in true gets true back only when the
            // success flag is present.
            bSuccessFull = false;

            // The Success flag is set by gbExecuteCmd on a verified payment; nonzero means the
            // success text is shown.
            if (oPortalInfo.oClientInfo.oSessionCache.glGetValue("IPaymentForm", "Success", "Success") != 0)
            {
                osHTML.bAppend("<div ");
                if (!string.IsNullOrEmpty(sSuccessTextClass))
                    osHTML.bAppend(" class=\"" + sSuccessTextClass + "\"");

                osHTML.bAppend(">");
                osHTML.bAppend(sSuccessText);
                osHTML.bAppend("</div>");
                bSuccessFull = true;
            }

            if (oPortalInfo.oClientInfo.oSessionCache.glGetValue("IPaymentForm", "Failure", "Failure") != 0)
            {
                osHTML.bAppend("<div ");
                if (!string.IsNullOrEmpty(sFailureTextClass))
                    osHTML.bAppend(" class=\"" + sFailureTextClass + "\"");

                osHTML.bAppend(">");

                // $ErrMsg$ in the configured failure text is replaced with the error text stored
                // by gbExecuteCmd, or with an empty string if none was stored.
                sFailureText = StringFunctions.Replace(sFailureText, "$ErrMsg$", oPortalInfo.oClientInfo.oSessionCache.gsGetValue("IPaymentForm", "Failure", "FailureText", ""), false);

                osHTML.bAppend(sFailureText);
                osHTML.bAppend("</div>");
            }


            // Both flags are cleared after rendering, so each message shows only once. The stored
            // FailureText is not cleared here and is overwritten only by the next failure.
            oPortalInfo.oClientInfo.oSessionCache.gbClearValue("IPaymentForm", "Failure", "Failure");
            oPortalInfo.oClientInfo.oSessionCache.gbClearValue("IPaymentForm", "Success", "Success");

            return true;
        }

        /// <summary>
        /// In Shopsteuerung Portal eingebunden.
        /// 
        /// WPShop.IPaymentForm wird steuert Übermittlung an Aspayment
        /// WPShop.IPaymentSuccess wird angesprungen, wenn Zahlung erfolgreich
        /// WPShop.IPaymentFailure wird angesprungen, wenn Zahlung nicht erfolgreich
        /// 
        /// </summary>
        public static bool gbExecuteCmd(PortalInfo oPortalInfo, WPElement oElement)
        {
            // lCartID and lShopID come from the return link parameters that
            // gbGenerateIPaymentFormHeader wrote (ID and S), sEvent from R.
            int lCartID;
            string sEvent;
            int lSuccessPageID, lFailurePageID, lShopID;
            string sTaskUser = "";
            int lTaskTeam = 0;
            int lStateSuccess = 0;
            int lStateFailure = 0;
            string sTaskDesc = "";
            string sErrMsg = "";

            bool bPreOrder = false;

            int lOrderNumber = 0;

            SalesOrder oOrder = null;

            // Element properties must be loaded before any property is read; if they cannot be
            // loaded the command stops with false.
            if (!oElement.bReadProps())
                return false;


            // A missing or non-numeric ID is converted to an integer by glCInt.
            lCartID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "ID"));
            sEvent = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "R");

            lShopID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "S"));

            // A value of 0 for either page means no redirect; the current target page is kept.
            lSuccessPageID = oElement.oProps.get_lProp("SuccessPageID", 0);
            lFailurePageID = oElement.oProps.get_lProp("FailurePageID", 0);

            // The general property Webportal_IPayment_ExtendedLogging turns on logging of every
            // incoming parameter.
            bool bDebug = dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "Webportal_IPayment_ExtendedLogging", false, 0);


            if (bDebug)
            {
                var sb = new FastString();
                sb.bAppend("iPayment callback request form full log: ");
                sb.bAppend(StringFunctions.vbCrLf());
                sb.bAppend(StringFunctions.vbCrLf());
                bool bOnlyParams = false;
                // Form posts are logged from Form; GET callbacks have no form keys, so the
                // combined Params collection is logged instead.
                if (oPortalInfo.oRequest.Form == null || oPortalInfo.oRequest.Form.Keys.Count == 0)
                    bOnlyParams = true;

                // Logs every key with its value, one per line, followed by a dashed separator. The
                // values include everything the request carries.
                string[] allKeys = bOnlyParams ? oPortalInfo.oRequest.Params.AllKeys : oPortalInfo.oRequest.Form.AllKeys;
                foreach (var key in allKeys)
                {
                    sb.bAppend(key);
                    sb.bAppend(": ");
                    if (bOnlyParams)
                        sb.bAppend(oPortalInfo.oRequest.Params[key]);
                    else
                        sb.bAppend(oPortalInfo.oRequest.Form[key]);

                    sb.bAppend(StringFunctions.vbCrLf());
                }
                sb.bAppend("------------------------------------------------------------");
                sb.bAppend(StringFunctions.vbCrLf());
                oPortalInfo.oClientInfo.LogSysEvent(sb.sString);
            }


            // A notification is handled only when payment_status is COMPLETED (case-insensitive);
            // it then continues as a success with bPreOrder set so the amount and transaction
            // number are read from Form. Any other status ends the call with true and changes
            // nothing.
            if (sEvent == "N")
            {
                // Notification von ipayment -> erst bei 'success' weiter machen, sonst ignorieren
                string sPaymentStatus = oPortalInfo.oRequest.Form["payment_status"];
                if (StringFunctions.UCase(sPaymentStatus) == "COMPLETED")
                {
                    bPreOrder = true;
                    sEvent = "S"; // wie Erfolg bearbeiten - wird später noch geprüft
                }
                else
                    return true;
            }

            // S is only present in the notification link; for other calls the shop comes from the
            // current session.
            if (lShopID == 0)
                lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);

            if (sEvent == "S")
            {
                // The ParamType property decides whether the order comes from the OrderID
                // parameter or from the order process. UseOrderCreation then picks creating a new
                // order versus reading the order linked to the cart.
                oOrder = goGetSalesOrder(oPortalInfo, oElement.oProps.get_sProp("ParamType") == "true", oElement.oProps.get_sProp("UseOrderCreation") == "true");

                // Without an order the success path cannot check amounts, so it becomes a failure
                // with a fixed message.
                if (oOrder == null)
                {
                    sEvent = "F";
                    sErrMsg = "Bestellung konnte nicht erzeugt werden";
                }
                else
                    lOrderNumber = oOrder.lOrderID;
            }


            // This block is reached only with a loaded order, since the branch above turns a
            // missing order into F.
            if (sEvent == "S")
            {
                decimal dTransAmount = 0;
                string sTransactionNumber = "";

                string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit");
                // Notifications send their values as form fields; browser redirects are read from
                // Params, which also covers query string values.
                if (bPreOrder)
                {
                    dTransAmount = DataTypeFunctions.gcCCur(oPortalInfo.oRequest.Form["trx_amount"]);
                    sTransactionNumber = oPortalInfo.oRequest.Form["ret_trx_number"];

                }
                else
                {
                    dTransAmount = DataTypeFunctions.gcCCur(oPortalInfo.oRequest.Params["trx_amount"]);
                    sTransactionNumber = oPortalInfo.oRequest.Params["ret_trx_number"];
                }



                // Reverses the header's scaling: apart from HUF, JPY, KRW and IDR the amount is
                // divided by 100. For example trx_amount 1234 for EUR becomes 12.34 and is then
                // compared with the order total.
                switch (StringFunctions.LCase(sCurrUnit))
                {
                    case "huf":
                    case "jpy":
                    case "krw":
                    case "idr":
                        break;
                    default:
                        dTransAmount = dTransAmount / 100;
                        break;
                }

                // The order's current gross sum is the reference; any difference, even one cent,
                // is treated as a failure.
                decimal dOrderSum = oOrder.oMember.get_cProp("OrderSumGross");

                // A mismatch is handled as a failure below with its own message, so the failure
                // branch does not overwrite it with iPayment's error text.
                if (dTransAmount != dOrderSum)
                {
                    sEvent = "F";
                    sErrMsg = "Summen stimmen nicht überein";
                }
                else
                {
                    // Only orders created by this element get the transaction number: it is
                    // appended to MemoText, stored in PaymentRefInfo, and the order is saved.
                    if (oElement.oProps.get_sProp("UseOrderCreation") == "true")
                    {
                        var sMemotext = oOrder.oMember.get_sProp("MemoText");
                        sMemotext = sMemotext + " IPayment-Transaktionsnummer: " + sTransactionNumber;
                        oOrder.oMember.set_Prop("MemoText", sMemotext);
                        oOrder.oMember.set_Prop("PaymentRefInfo", sTransactionNumber);

                        SalesOrderMethodsT.glSaveSalesOrder(oPortalInfo.oClientInfo, oOrder);
                    }

                    // Task and state settings for success; the TaskDescSuccess default holds $1$,
                    // which is later replaced by the order number.
                    sTaskUser = oElement.oProps.get_sProp("TaskUserSuccess");
                    lTaskTeam = oElement.oProps.get_lProp("TaskTeamSuccess", 0);
                    lStateSuccess = oElement.oProps.get_lProp("ManualOrderStateSuccess", 0);
                    sTaskDesc = oElement.oProps.get_sProp("TaskDescSuccess");
                    if (string.IsNullOrEmpty(sTaskDesc))
                        sTaskDesc = "Bestellung $1$ wurde erfolgreich bezahlt";

                    // Bei Erfolg andere Seite anspringen
                    if (lSuccessPageID > 0)
                        oPortalInfo.lTargetPage = lSuccessPageID;

                    // Flag read and cleared by gbGenerateSuccessFailureTexts on the page that is
                    // shown next.
                    oPortalInfo.oClientInfo.oSessionCache.gbSetValue("IPaymentForm", "Success", "Success", -1);
                }
            }

            // Reached by an explicit R=F, by a missing order or by an amount mismatch; in the last
            // case the success settings above were not loaded because the mismatch branch skips
            // them.
            if (sEvent == "F")
            {
                sTaskUser = oElement.oProps.get_sProp("TaskUserFailure");
                lTaskTeam = oElement.oProps.get_lProp("TaskTeamFailure", 0);
                lStateFailure = oElement.oProps.get_lProp("ManualOrderStateFailure", 0);
                sTaskDesc = oElement.oProps.get_sProp("TaskDescFailure");
                if (string.IsNullOrEmpty(sTaskDesc))
                    sTaskDesc = "Bezahlung von Bestellung $1$ wurde abgebrochen";
                oPortalInfo.oClientInfo.oSessionCache.gbSetValue("IPaymentForm", "Failure", "Failure", -1);


                // An empty message means the failure came from iPayment, so its ret_errormsg is
                // stored for display and ret_additionalmsg is appended. Errors raised here
                // (missing order, sum mismatch) are not stored in the session.
                if (string.IsNullOrEmpty(sErrMsg))
                {
                    sErrMsg = oPortalInfo.oRequest.Params["ret_errormsg"];
                    oPortalInfo.oClientInfo.oSessionCache.gbSetValue("IPaymentForm", "Failure", "FailureText", sErrMsg);
                    string sRetAdditionalError = string.Empty;
                    try
                    {
                        sRetAdditionalError = oPortalInfo.oRequest.Params["ret_additionalmsg"];
                    }
                    catch (Exception err)
                    {
                        // during redirect on Credit-Cards payment, Post-Data is tranferred as form data
                        // while IPayment Callbacks are using an async. GET query with 'params'
                        // so just write a statement like "cannot find more error message"
                        sRetAdditionalError = "cannot find more err text (ret_additionalmsg) [" + err.Message + "]";
                        
                    }
                    // Format is "<error> | <additional>", for example "Card declined | <additional
                    // text>". The combined text is kept only in sErrMsg and is not written back to
                    // the session.
                    sErrMsg += " | " + sRetAdditionalError;


                }

                // Bei Fehler andere Seite anspringen
                if (lFailurePageID > 0)
                    oPortalInfo.lTargetPage = lFailurePageID;

                // An order is present here only when the amount check failed; with
                // UseOrderCreation an order still in state 0 is deleted and its cart restored.
                if (oOrder != null)
                {
                    if (oElement.oProps.get_sProp("UseOrderCreation") == "true")
                        gbResetIPaymentShoppingCart(oPortalInfo, oOrder);

                }
            }


            // A task is created when either a user name or a team above 0 is configured for the
            // outcome.
            if (!string.IsNullOrEmpty(sTaskUser) || lTaskTeam > 0)
            {
                string sLanguage;
                // The user's language is looked up by initials, falling back to "D"; for team-only
                // tasks "D" is used.
                if (!string.IsNullOrEmpty(sTaskUser))
                    sLanguage = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "UserLanguage", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(sTaskUser), "D");
                else
                    sLanguage = "D";


                // The description is translated before $1$ is replaced, so the placeholder has to
                // survive translation.
                sTaskDesc = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, sTaskDesc, sLanguage);

                // $1$ becomes the order number read from tdSalesOrders; lOrderNumber holds the
                // order ID and stays 0 unless an order was loaded in the success branch.
                sTaskDesc = StringFunctions.Replace(sTaskDesc, "$1$", DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + lOrderNumber), true);

                // A result of 0 means no task was created; this is logged and the command
                // continues.
                if (Tasks.glCreateEntityTask(oPortalInfo.oClientInfo, sTaskDesc, sTaskUser, "SalesOrders", lOrderNumber, string.Empty, DateTime.Now, string.Empty, lTaskTeam) == 0)
                    oPortalInfo.oClientInfo.LogSysEvent("Fehler beim Erzeugen einer Aufgabe in wfAspWPElementsShop.PayPalForm");
            }

            // Both states are written with the OrderID taken from lOrderNumber; only the state set
            // for the branch that ran is above 0.
            if (lStateSuccess > 0)
                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdSalesOrders", "ManualOrderState=" + lStateSuccess, "OrderID=" + lOrderNumber);

            if (lStateFailure > 0)
                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdSalesOrders", "ManualOrderState=" + lStateFailure, "OrderID=" + lOrderNumber);



            // Follow-up work runs only for a loaded order on a verified success, with
            // UseOrderCreation read here as a boolean property.
            if (lOrderNumber != 0)
            {

                if (sEvent == "S" && oElement.oProps.get_bProp("UseOrderCreation"))
                {
                    int lResult;
                    string sDocumentID = "";
                    int lForm = oElement.oProps.get_lProp("PrintFormID", 0);
                    int lReport = oElement.oProps.get_lProp("SmartReportID", 0);

                    // With AttachPDF, a smart report takes priority over a print form; a nonzero
                    // result becomes the document ID attached to the mails below.
                    if (lOrderNumber != 0 && oElement.oProps.get_bProp("AttachPDF"))
                    {
                        // The report ID and form ID are also passed on unchanged to the archive
                        // creation further down.
                        if (lReport > 0)
                        {
                            lResult = dorrador.FrontendApp.Print.ToolFunctions.glCreateOrderDocument(oPortalInfo.oClientInfo, lOrderNumber, 0, dorrador.FrontendApp.Print.ToolFunctions.wfEnumOrderType.wfSalesOrder, true, string.Empty, string.Empty, string.Empty, true, string.Empty, lReport);
                        }
                        else
                        {
                            lResult = FrontendApp.Print.ToolFunctions.glCreateOrderDocument(oPortalInfo.oClientInfo, lOrderNumber, lForm, FrontendApp.Print.ToolFunctions.wfEnumOrderType.wfSalesOrder, true, "", "", "", true);

                        }
                        // A result of 0 leaves sDocumentID empty, so the mails go out without this
                        // attachment.
                        if (lResult != 0)
                            sDocumentID = lResult.ToString();
                    }

                    // Coupon documents from the cart are added to sDocumentID by reference, which
                    // is why the mail helpers receive it after this call.
                    ShopFunctions.gAddSaleCouponDocuments(oPortalInfo, lCartID, ref sDocumentID);

                    // CreateTaskUser gives a separate order task with its own description
                    // template, independent of the success task above.
                    if (lOrderNumber != 0 && !string.IsNullOrEmpty(oElement.oProps.get_sProp("CreateTaskUser")))
                        mbCreateTask(oPortalInfo, lOrderNumber, oElement.oProps.get_sProp("CreateTaskUser"), oElement.oProps);

                    if (lOrderNumber != 0 && oElement.oProps.get_lProp("MailTemplateInfo", 0) != 0)
                        mbSendInfoMail(oPortalInfo, lOrderNumber, sDocumentID, oElement.oProps, lCartID);

                    // The customer mail is sent when either a mail template or a mail page is
                    // configured; mbSendMail handles both.
                    if (lOrderNumber != 0 && (oElement.oProps.get_lProp("MailTemplate", 0) != 0 || oElement.oProps.get_lProp("MailPageID", 0) != 0))
                        mbSendMail(oPortalInfo, lOrderNumber, sDocumentID, oElement.oProps, lCartID);

                    // Sobald die Bestellung angelegt ist, soll der Schnappschuss davon als Archivbeleg
                    // im Hintergrund (PV) in die Datenbank geschrieben werden. Somit erhält der Kunde sofort
                    // eine Antwort und muss nicht 10 Sek darauf warten, dass das PDF gedruckt ist.
                    SalesOrders.gbCreateSalesOrderArchiveDocumentAsync(oPortalInfo.oClientInfo, lShopID, lOrderNumber, lForm, lReport);

                    // Logs the sent order with code 3000 and the order ID.
                    WebPortal.Base.Toolfunctions.gbSaveLogResult(oPortalInfo, Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Bestellung abgeschickt"), 3000, lOrderNumber);
                }
            }

            return true;
        }




        /// <summary>
        /// Creates and saves a task of type 2 for the user, dated today and due today, that points
        /// at the sales order.
        /// </summary>
        private static bool mbCreateTask(PortalInfo oPortalInfo, int lOrderID, string sTaskUser, DynamicObject oProps)
        {


            var oTask = new dorrador.TalsaLor.Base.General.Task();
            string sTaskDesc;

            var oClientInfo = oPortalInfo.oClientInfo;

            // gbNew has to run before the member properties are set.
            oTask.gbNew(oClientInfo);


            var oAttrib = oTask.oMember;
            oAttrib.set_Prop("UserName", sTaskUser);
            oAttrib.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oAttrib.set_Prop("TaskDate", DateTime.Today);
            oAttrib.set_Prop("TaskDueDate", DateTime.Today);

            // CreationDate is stored as an SQL date-time string, while TaskDate and TaskDueDate
            // get DateTime values.
            oAttrib.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oAttrib.set_Prop("TaskType", 2);

            // TaskCommand is "SalesOrders;<order ID>", for example "SalesOrders;4711".
            oAttrib.set_Prop("TaskCommand", "SalesOrders;" + lOrderID);


            // Entity description of the order, used for $1 in CreateTaskDesc.
            sTaskDesc = Entities.gsGetEntityDesc(oClientInfo, "SalesOrders", lOrderID, 3);

            // $1 is replaced and the result cut to 200 characters; without a CreateTaskDesc
            // property the description is empty.
            oAttrib.set_Prop("TaskDesc", StringFunctions.Left(StringFunctions.Replace(oProps.get_sProp("CreateTaskDesc"), "$1", sTaskDesc, true), 200));
            oTask.glSave(oClientInfo, false);


            return true;
        }

        /// <summary>
        /// Builds and stores an info mail from the MailTemplateInfo template: order values fill the
        /// placeholders, an optional item table and cart text are inserted, and a fixed summary of
        /// order number, customer and net and gross amounts is appended.
        /// </summary>
        private static bool mbSendInfoMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, DynamicObject oProps, int lCartID)
        {
            var oMessageBody = new dorrador.Sys.Tools.FastString();
            string sSubject = "";
            string sFrom = "";

            dorrador.Sys.Data.ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            string sOrderNumber = "";
            string sMatchCode = "";
            int lAddressID = 0;
            string sCurrency = "";
            decimal dSumGross = 0;
            decimal dSumNet = 0;


            // Frage Rechnungsdaten ab
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
            // With no matching order, the summary values stay empty or 0 but the mail is still
            // built.
            if (!oRecordset.EOF)
            {
                sOrderNumber = oRecordset["OrderNumber"].sValue;
                sMatchCode = oRecordset["Matchcode"].sValue;
                lAddressID = oRecordset["AddressID"].lValue;
                sCurrency = oRecordset["CurrUnit"].sValue;
                dSumGross = oRecordset["OrderSumGross"].cValue;
                dSumNet = dSumGross - oRecordset["TaxSum"].cValue;
            }

            // The template call can change the subject and the document list through its ref
            // parameters; no recipient object is given here.
            string sMessage = dorrador.TalsaLor.Base.MailTools.MailTools.gsGetTemplateText(oClientInfo, oProps.get_lProp("MailTemplateInfo"), null, ref sSubject, ref sDocumentID);


            // Frage Rechnungsdaten ab
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit,CustomerNumber", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
            // Replaced placeholders: $OrderNumber$, $Matchcode$, $CustomerNumber$, $CurrUnit$, and
            // $OrderSumGross$ and $OrderSumNet$ with 2 decimals. Net is gross minus TaxSum, for
            // example 119.00 - 19.00 = 100.00.
            if (!oRecordset.EOF)
            {
                sMessage = StringFunctions.Replace(sMessage, "$OrderNumber$", oRecordset["OrderNumber"].sValue, true);
                sMessage = StringFunctions.Replace(sMessage, "$Matchcode$", oRecordset["Matchcode"].sValue, true);
                sMessage = StringFunctions.Replace(sMessage, "$CustomerNumber$", oRecordset["CustomerNumber"].sValue, true);
                sMessage = StringFunctions.Replace(sMessage, "$CurrUnit$", oRecordset["CurrUnit"].sValue, true);
                sMessage = StringFunctions.Replace(sMessage, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue, 2), true);
                sMessage = StringFunctions.Replace(sMessage, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue - oRecordset["TaxSum"].cValue, 2), true);

                sSubject = StringFunctions.Replace(sSubject, "$OrderNumber$", oRecordset["OrderNumber"].sValue, true);
                sSubject = StringFunctions.Replace(sSubject, "$Matchcode$", oRecordset["Matchcode"].sValue, true);
                sSubject = StringFunctions.Replace(sSubject, "$CustomerNumber$", oRecordset["CustomerNumber"].sValue, true);
                sSubject = StringFunctions.Replace(sSubject, "$CurrUnit$", oRecordset["CurrUnit"].sValue, true);
                sSubject = StringFunctions.Replace(sSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue, 2), true);
                sSubject = StringFunctions.Replace(sSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue - oRecordset["TaxSum"].cValue, 2), true);
            }


            // position list
            if (StringFunctions.InStr(-1, sMessage, "$OrderPositions$", false) != 0)
            {
                // Item table with translated header cells; every cell is XML-encoded, so product
                // names cannot break the markup.
                var fsPosList = new dorrador.Sys.Tools.FastString();
                fsPosList.bAppend("<table>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<tr>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());
                fsPosList.bAppend("</tr>" + StringFunctions.vbCrLf());

                // Rows are sorted by PosIndex.
                oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos", "OrderID=" + lOrderID, "", "PosIndex");
                while (!oRecordset.EOF)
                {
                    fsPosList.bAppend("<tr>" + StringFunctions.vbCrLf());

                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(oRecordset["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                    // The row total is PriceS plus DiscountS, for example 90.00 + 10.00 shows
                    // 100.00.
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(oRecordset["PriceS"].cValue + oRecordset["DiscountS"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());

                    fsPosList.bAppend("</tr>" + StringFunctions.vbCrLf());

                    oRecordset.MoveNext();
                }

                fsPosList.bAppend("</table>");

                // Only the first table is built, but the replace covers every $OrderPositions$
                // occurrence.
                sMessage = StringFunctions.Replace(sMessage, "$OrderPositions$", fsPosList.sString, false);

            }
            // $AdditionalText$ is filled from the cart's DescText only when a cart ID above 0 is
            // known.
            if (lCartID > 0 && StringFunctions.InStr(-1, sMessage, "$AdditionalText$", false) != 0)
            {
                var sPosListForBuyProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID);
                sMessage = StringFunctions.Replace(sMessage, "$AdditionalText$", sPosListForBuyProduct, false);
            }


            // The template text comes first, followed by the fixed summary block.
            oMessageBody.bAppend(sMessage);
            oMessageBody.bAppend("<br><br>");
            // These summary values come from the first query, so they match the placeholders
            // filled in above.
            oMessageBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Belegnummer") + ": " + sOrderNumber + "<br>");
            oMessageBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Kunde") + ": " + sMatchCode + "<br>");
            oMessageBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (netto)") + ": " + DataTypeFunctions.gsFormatNumber(dSumNet, 2) + " " + sCurrency + "<br>");
            oMessageBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (brutto)") + ": " + DataTypeFunctions.gsFormatNumber(dSumGross, 2) + " " + sCurrency + "<br>");
            oMessageBody.bAppend("<br><br>");

            // Recipient collections filled from the template's stored addresses.
            var aTO = new Collection();
            var aCC = new Collection();
            var aBCC = new Collection();

            string sTO = "";
            string sCC = "";
            string sBCC = "";


            // CC,BCC,TO -> Kassenartikel sollen immer in den gleichen Infotext-Header, wenn gesetzt kann für die WEbshopartikel eigene einzelne Eintragung erfolgen
            sTO = oProps.get_sProp("MailTemplateInfoTo");
            // MailTemplateInfoTo from the properties is kept at the front and the template's TO
            // addresses follow, separated by semicolons.
            dorrador.TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo"), ref aTO, ref aCC, ref aBCC);
            foreach (dorrador.Sys.Email.EMailAddress oMailAddress in aTO)
            {
                if (sTO.bIsNotNullOrEmpty())
                    sTO += ";";
                sTO += oMailAddress.sAddress;
            }

            // The address lookup is run again before each list is read; CC and BCC start empty,
            // unlike TO.
            dorrador.TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo"), ref aTO, ref aCC, ref aBCC);
            foreach (dorrador.Sys.Email.EMailAddress oMailAddress in aCC)
            {
                if (sCC.bIsNotNullOrEmpty())
                    sCC += ";";
                sCC += oMailAddress.sAddress;
            }

            dorrador.TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo"), ref aTO, ref aCC, ref aBCC);
            foreach (dorrador.Sys.Email.EMailAddress oMailAddress in aBCC)
            {
                if (sBCC.bIsNotNullOrEmpty())
                    sBCC += ";";
                sBCC += oMailAddress.sAddress;
            }


            // Sender order: the template's From address, then the order address's e-mail, then the
            // client default.
            sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + oProps.get_lProp("MailTemplateInfo"));
            // bIsNullOrEmpty treats null and an empty string alike, so the fallback also covers a
            // template without a From value.
            if (sFrom.bIsNullOrEmpty())
                sFrom = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID);

            // Last fallback, so the sender is never left empty by this method.
            if (sFrom.bIsNullOrEmpty())
                sFrom = dorrador.Sys.Email.EMailAddress.GetDefaultFromEMail(oClientInfo);

            Int32 lOwnAddressID = 0;
            Int32 lOwnContactID = 0;

            // The mail is stored with no contact data, and the document IDs are passed on without
            // separator conversion, unlike in mbSendMail.
            return dorrador.TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo, ref lOwnAddressID, ref lOwnContactID, sFrom, sTO, sCC, sBCC, sSubject, oMessageBody.sString, 0, true, "", "", "", "", sDocumentID);
        }

        /// <summary>
        /// Builds the customer order mail from an optional rendered portal page followed by an
        /// optional template body, lets event handlers change it, adds the template's recipients
        /// and stores it with optional contact data.
        /// </summary>
        private static bool mbSendMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, DynamicObject oProps, int lCartID)
        {
            var oMessageBody = new dorrador.Sys.Tools.FastString();
            var oMailAddress = new dorrador.Sys.Email.EMailAddress();
            string sSubject = "";
            string sFrom = "";

            dorrador.Sys.Data.ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            Recordset oRecordset = null;

            // Address and contact come from the order; a missing contact falls back to the
            // logged-in user's contact.
            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", "OrderID=" + lOrderID);
            int lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSalesOrders", "OrderID=" + lOrderID);
            int lTemplateID;

            string str_TO = "";
            string str_CC = "";
            string str_BCC = "";

            if (lContactID == 0)
                lContactID = oPortalInfo.oLogInInfo.lContactID;

            oMailAddress.lAddressID = lAddressID;
            oMailAddress.lContactID = lContactID;

            // Fills the address and alias from the address or contact IDs; the address is passed
            // to the template and to the event as the default TO.
            oMailAddress.SetEMail(oClientInfo);
            oMailAddress.SetEMailAlias(oClientInfo);


            // Mailtemplate erzeugen
            lTemplateID = oProps.get_lProp("MailTemplate");

            // Seite mailen?
            if (oProps.get_lProp("MailPageID", 0) != 0)
            {
                // DocType setzen, damit eventuell Hyperlinks mit dieser Formatinformation erstellt werden
                //  Wichtig für ApplyWPStyles!
                string sDocTypeSave = oPortalInfo.sDocType;
                // The doc type is switched only while the page is drawn and restored right after,
                // so the rest of the request keeps its own doc type.
                oPortalInfo.sDocType = "4t";

                // Seite als HTML Code in Mailbody einfügen
                var oPage = new dorrador.FrontendApp.WebPortal.Base.WPPage();
                // The page is rendered in external mode straight into the message body, before any
                // template text.
                oPage.bInit(oPortalInfo, oProps.get_lProp("MailPageID"));
                oPage.bExternalMode = true;
                oPage.bDraw(oMessageBody);

                oPortalInfo.sDocType = sDocTypeSave;
            }


            // Nur wenn ein Mailtemplate hinterlegt ist
            if (lTemplateID != 0)
            {

                // Unlike the info mail, the recipient address object is passed, so the template
                // can personalise its text.
                string sMailBody = dorrador.TalsaLor.Base.MailTools.MailTools.gsGetTemplateText(oClientInfo, lTemplateID, oMailAddress, ref sSubject, ref sDocumentID);

                // Frage Rechnungsdaten ab
                oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit,CustomerNumber", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
                // The placeholder set and the net calculation are the same as in mbSendInfoMail.
                if (!oRecordset.EOF)
                {
                    sMailBody = StringFunctions.Replace(sMailBody, "$OrderNumber$", oRecordset["OrderNumber"].sValue, true);
                    sMailBody = StringFunctions.Replace(sMailBody, "$Matchcode$", oRecordset["Matchcode"].sValue, true);
                    sMailBody = StringFunctions.Replace(sMailBody, "$CustomerNumber$", oRecordset["CustomerNumber"].sValue, true);
                    sMailBody = StringFunctions.Replace(sMailBody, "$CurrUnit$", oRecordset["CurrUnit"].sValue, true);
                    sMailBody = StringFunctions.Replace(sMailBody, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue, 2), true);
                    sMailBody = StringFunctions.Replace(sMailBody, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue - oRecordset["TaxSum"].cValue, 2), true);

                    sSubject = StringFunctions.Replace(sSubject, "$OrderNumber$", oRecordset["OrderNumber"].sValue, true);
                    sSubject = StringFunctions.Replace(sSubject, "$Matchcode$", oRecordset["Matchcode"].sValue, true);
                    sSubject = StringFunctions.Replace(sSubject, "$CustomerNumber$", oRecordset["CustomerNumber"].sValue, true);
                    sSubject = StringFunctions.Replace(sSubject, "$CurrUnit$", oRecordset["CurrUnit"].sValue, true);
                    sSubject = StringFunctions.Replace(sSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue, 2), true);
                    sSubject = StringFunctions.Replace(sSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(oRecordset["OrderSumGross"].cValue - oRecordset["TaxSum"].cValue, 2), true);
                }

                // position list
                if (StringFunctions.InStr(-1, sMailBody, "$OrderPositions$", false) != 0)
                {
                    // Same item table as in the info mail, filled in only when the body contains
                    // $OrderPositions$.
                    var fsPosList = new dorrador.Sys.Tools.FastString();
                    fsPosList.bAppend("<table>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<tr>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());
                    fsPosList.bAppend("</tr>" + StringFunctions.vbCrLf());

                    oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos", "OrderID=" + lOrderID, "", "PosIndex");
                    while (!oRecordset.EOF)
                    {
                        fsPosList.bAppend("<tr>" + StringFunctions.vbCrLf());

                        fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRecordset["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(oRecordset["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                        // Row total again PriceS plus DiscountS.
                        fsPosList.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(oRecordset["PriceS"].cValue + oRecordset["DiscountS"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());

                        fsPosList.bAppend("</tr>" + StringFunctions.vbCrLf());

                        oRecordset.MoveNext();
                    }

                    fsPosList.bAppend("</table>");

                    sMailBody = StringFunctions.Replace(sMailBody, "$OrderPositions$", fsPosList.sString, false);

                }
                // Unlike the info mail there is no cart ID check; with cart 0 the lookup runs for
                // ShoppingCartID=0.
                if (StringFunctions.InStr(-1, sMailBody, "$AdditionalText$", false) != 0)
                {
                    var sPosListForBuyProduct = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID);
                    sMailBody = StringFunctions.Replace(sMailBody, "$AdditionalText$", sPosListForBuyProduct, false);
                }


                // Bundles body, subject, recipients and portal context so CreateOrderMail event
                // handlers can change them before sending.
                var oShoppingResult = new DynamicObject();

                oShoppingResult.set_Prop("AddressID", oMailAddress.lAddressID);
                oShoppingResult.set_Prop("ContactID", oMailAddress.lContactID);
                oShoppingResult.set_Prop("MailTemplateID", lTemplateID);
                oShoppingResult.set_Prop("MailBody", sMailBody);
                oShoppingResult.set_Prop("MailSubject", sSubject);
                oShoppingResult.set_Prop("PortalInfo", oPortalInfo);
                oShoppingResult.set_Prop("TO", oMailAddress.sAddress);
                oShoppingResult.set_Prop("CC", str_CC);
                oShoppingResult.set_Prop("BCC", str_BCC);

                // Raised before the mail is assembled; the values read back below replace the
                // local ones, so handlers can change the subject, TO, CC, BCC and body.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "CreateOrderMail", "", oShoppingResult);

                // Only the TO value from the event is used as the recipient; without a template,
                // str_TO stays empty.
                sSubject = oShoppingResult.get_sProp("MailSubject");
                str_TO = oShoppingResult.get_sProp("TO");
                str_CC = oShoppingResult.get_sProp("CC");
                str_BCC = oShoppingResult.get_sProp("BCC");
                // The event's body comes after any rendered page HTML already in the message.
                oMessageBody.bAppend(oShoppingResult.get_sProp("MailBody"));

            }

            var aTO = new Collection();
            var aCC = new Collection();
            var aBCC = new Collection();

            // Template recipients are appended after the event's TO, CC and BCC, separated by
            // semicolons.
            if (lTemplateID != 0)
            {
                // CC,BCC,TO -> Kassenartikel sollen immer in den gleichen Infotext-Header, wenn gesetzt kann für die WEbshopartikel eigene einzelne Eintragung erfolgen
                dorrador.TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, lTemplateID, ref aTO, ref aCC, ref aBCC);
                foreach (dorrador.Sys.Email.EMailAddress oMailAddressNew in aTO)
                {
                    if (str_TO.bIsNotNullOrEmpty())
                        str_TO += ";";
                    str_TO += oMailAddressNew.sAddress;
                }

                dorrador.TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, lTemplateID, ref aTO, ref aCC, ref aBCC);
                foreach (dorrador.Sys.Email.EMailAddress oMailAddressNew in aCC)
                {
                    if (str_CC.bIsNotNullOrEmpty())
                        str_CC += ";";
                    str_CC += oMailAddressNew.sAddress;
                }

                dorrador.TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, lTemplateID, ref aTO, ref aCC, ref aBCC);
                foreach (dorrador.Sys.Email.EMailAddress oMailAddressNew in aBCC)
                {
                    if (str_BCC.bIsNotNullOrEmpty())
                        str_BCC += ";";
                    str_BCC += oMailAddressNew.sAddress;
                }

                // Only the template's From is used here; there is no fallback to the order address
                // as in the info mail.
                sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lTemplateID);
            }
            // Client default sender when the template has none or no template is set.
            if (sFrom.bIsNullOrEmpty())
                sFrom = dorrador.Sys.Email.EMailAddress.GetDefaultFromEMail(oClientInfo);

            string sContactDesc = "";
            string sContactType = "";
            string sContactTopic = "";
            string sContactResult = "";
            // Contact fields are taken only when the template has CreateContact set; otherwise
            // they stay empty and no contact data goes to gbSaveMail.
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType", "tdMailTemplates", "MailTemplateID=" + lTemplateID, "", "");

            if (!oRecordset.EOF)
            {

                // CreateContact is read as a boolean column.
                if (oRecordset["CreateContact"].bValue)
                {
                    sContactDesc = oRecordset["ContactDesc"].sValue;
                    sContactType = oRecordset["ContactType"].sValue;
                    sContactResult = oRecordset["ContactResult"].sValue;
                    sContactTopic = oRecordset["ContactTopic"].sValue;
                }
            }
            Int32 lOwnAddressID = 0;
            Int32 lOwnContactID = 0;

            // Semicolons become commas, for example "12;34" becomes "12,34", before the document
            // list is handed to gbSaveMail.
            sDocumentID = sDocumentID.Replace(";", ",");

            // The method returns gbSaveMail's result, so a failed store gives false to the caller;
            // gbExecuteCmd ignores that result.
            return dorrador.TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo, ref lOwnAddressID, ref lOwnContactID, sFrom, str_TO, str_CC, str_BCC, sSubject, oMessageBody.sString, 0, true, sContactDesc, sContactType, sContactTopic, sContactResult, sDocumentID);
        }

    }
}
