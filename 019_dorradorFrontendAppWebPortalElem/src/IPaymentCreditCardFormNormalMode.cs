/*
 * Renders a checkout form that sends a credit-card payment to the iPayment service, and then
 * handles the service's return and notify calls for the same shopping cart. bDraw builds a
 * temporary sales order only to read its payment type, gross sum and currency, deletes it again,
 * and writes hidden fields including the cart ID and login IDs. bExecuteCmd reads the posted
 * payment result and uses cart type 4 and a per-cart timestamp parameter to decide whether to act.
 * It then creates the real order, checks the sum and currency, saves the order as final and sends
 * mails and tasks. mCreateTask, mbSendInfoMail, mbSendMail and msGetMailDocs do the task, mail and
 * attachment work for bExecuteCmd, and mWriteLogEntry writes the optional extended log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	/// <summary>
	/// A web portal element whose settings (credentials, success and failure pages, task owners,
	/// mail templates, logging flag) come from oProps, which bReadProps must fill before either
	/// entry point reads them.
	/// </summary>
	public class IPaymentCreditCardFormNormalMode : WPElement
	{
		/// <summary>
		/// Returns false only when the props cannot be read; every other exit returns true, so the
		/// page still renders even when no form is written.
		/// </summary>
		public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
		{
			if (!this.bReadProps())
			{
				return false;
			}
			// All three credentials come from element props and default to empty; an empty one
			// stops rendering further down.
			string sAccountID = base.oProps.get_sProp("AccountID", "");
			string sUserID = base.oProps.get_sProp("UserID", "");
			string sPassword = base.oProps.get_sProp("Password", "");

			string sClassNameForm = null;
			string sClassNameButton = null;
			SalesOrder oSalesOrder = null;
			
			// When set, each step calls mWriteLogEntry, which writes a system event.
			bool bExExtendedLogging = base.oProps.get_bProp("ExtendedLogging", false);
			
			string sButtonText = base.gsGetShortText("Button");
			
			// Klassennamen laden
			sClassNameForm = Toolfunctions.gsGetClassName(base.oProps, "Form");
			sClassNameButton = Toolfunctions.gsGetClassName(base.oProps, "Button");

			// create sales order 
			bool paymentCollectionIsCreditCardPayment = false;      
			// A sales order is created from the current cart only to inspect its payments and
			// totals; it is deleted again once its gross sum and currency have been read, and the
			// order that is kept is created later in bExecuteCmd.
			int orderID = dorrador.FrontendApp.WebPortal.Shop.SalesOrders.glCreateSalesOrder(this.moPortalInfo, false, 1, true);
			oSalesOrder = new SalesOrder();
			// If the order cannot be loaded, a translated message is added to the client's error
			// list and true is returned, so no form is shown.
			if (!oSalesOrder.gbLoad(this.moPortalInfo.oClientInfo, orderID, false))
			{
				this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Die ausgewählte Zahlungsmethode, Kreditkarte via iPayment, steht aus technischen Gründen leider nicht zur Verfügung.", this.moPortalInfo.sLanguage));
				return true;
			}

			// One payment whose collection type is flagged as credit card in tdCollectionTypes is
			// enough; a later payment never resets the flag.
			foreach (SalesOrderPayment salesOrderPayment in oSalesOrder.Payments)
			{
				if (DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "IsCreditCardPayment", "tdCollectionTypes", "IsCreditCardPayment<>0 AND CollectionTypeID=" + DataTools.gsStr2Sql(salesOrderPayment.oMember.get_sProp("CollectionType", "")), PublicEnums.wfEnumDataSources.wfDataSourceClient))
				{
					paymentCollectionIsCreditCardPayment = true;
				}
			}
			// only when credit card pay is selected
			if (!paymentCollectionIsCreditCardPayment)
		    {			    
                // For any other payment method the element writes nothing and the page renders
                // without it.
                return true;
		    }
            
		    // The settings are checked in the order account, user, password, and only the first
		    // missing one is reported; the hint in braces appears only in edit mode, and visitors
		    // see nothing.
		    if (string.IsNullOrEmpty(sAccountID))
                {
                    if (this.moPortalInfo.bInEditMode)
                    {
                        osHTML.bAppend("{" + Dictionary.gsTranslate(this.moPortalInfo.oClientInfo, "Bitte geben Sie Ihre Account-Kennung an") + "}");
                    }
                    return true;
                }
                else if (string.IsNullOrEmpty(sUserID))
                {
                    if (this.moPortalInfo.bInEditMode)
                    {
                        osHTML.bAppend("{" + Dictionary.gsTranslate(this.moPortalInfo.oClientInfo, "Bitte geben Sie Ihre Benutzerkennung an") + "}");
                    }
                    return true;
                }
                else if (string.IsNullOrEmpty(sPassword))
                {
                    if (this.moPortalInfo.bInEditMode)
                    {
                        osHTML.bAppend("{" + Dictionary.gsTranslate(this.moPortalInfo.oClientInfo, "Bitte geben Sie Ihr Passwort an") + "}");
                    }
                    return true;
                }
            
				// ---------------------------------------------
			    
				// Formulartag
				osHTML.bAppend("<FORM ID=\"IPAYMENTFORM_" + this.lElementID.ToString() + "\" METHOD=\"POST\" ACTION=\"https://iPayment.de/merchant/"+sAccountID+"/processor.php\" ");
				// The class attribute is written only when a form class name is configured.
				if (!string.IsNullOrEmpty(sClassNameForm))
				{
					osHTML.bAppend( " class=\"" + sClassNameForm + "\"");
				}
				osHTML.bAppend(">");

			    // The credentials and fixed client and payment-type values are written as hidden
			    // fields that are posted with the form.
			    osHTML.bAppend("<input type=\"hidden\" name=\"trxuser_id\" value=\"" + sUserID + "\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"trxpassword\" value=\"" + sPassword + "\" />");
                osHTML.bAppend("<input type=\"hidden\" name=\"client_name\" value=\"dorrador\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"trx_paymenttyp\" value=\"cc\" />");
                // The InvoiceText prop is a template in which $1 becomes the order's customer
                // number and $2 its matchcode, then it goes through gsLeft with 25. Example:
                // "Order $1" with customer number 10023 gives "Order 10023".
                string sInvoiceText = dorrador.Sys.Data.Extensions.gsLeft(base.oProps.get_sProp("InvoiceText", "").Replace("$1", oSalesOrder.oMember.get_sProp("CustomerNumber", "")).Replace("$2", oSalesOrder.oMember.get_sProp("Matchcode", "")), 25);
                osHTML.bAppend("<input type=\"hidden\" name=\"invoice_text\" value=\"" + sInvoiceText + "\" />");

                
                // currency and amount
			    var sCurrUnit = oSalesOrder.oMember.get_sProp("CurrUnit", "");
			    // The gross sum is read before the temporary order is deleted on the next line;
			    // the sum and currency are the only values still needed from it.
			    var orderSumGross = oSalesOrder.oMember.get_cProp("OrderSumGross", 0);
			    SalesOrderMethodsT.gbDeleteSalesOrder(moPortalInfo.oClientInfo, orderID);
                // huge number payments or values with potential floating point error value needs full number
                // https://www.ipayment.de/media/formularfelder/
			    if ((new List<string>() { "huf", "jpy", "krw", "idr" }).Contains(sCurrUnit.ToLower()))
                {
                    // For the four listed currencies the amount is sent as a whole number; for
                    // every other currency it is multiplied by 100 and formatted with "#0".
                    // Example: 12.34 EUR is sent as 1234, 1500 JPY as 1500. bExecuteCmd reverses
                    // this with the same list.
                    osHTML.bAppend("<input type=\"hidden\" name=\"trx_amount\" value=\"" + StringFunctions.Format(orderSumGross, "#0") + "\" />");
                }
                else
                {
                    // "#0" leaves no decimals, so an amount with more than two decimals is rounded
                    // to whole minor units here.
                    osHTML.bAppend("<input type=\"hidden\" name=\"trx_amount\" value=\"" + StringFunctions.Format((orderSumGross * 100), "#0") + "\" />");
                }
                // The currency is sent as stored on the order; bExecuteCmd upper-cases the posted
                // value and compares it with the order's CurrUnit, so the two match only when
                // CurrUnit is stored in upper case.
                osHTML.bAppend("<input type=\"hidden\" name=\"trx_currency\" value=\"" + sCurrUnit + "\" />");
                
                // Calculate cart
                int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(this.moPortalInfo);
                
                // The return link points to the current page and carries CartID and URLType=Return
                // together with the element ID; bExecuteCmd reads CartID and URLType and stops
                // with false when either is missing.
                string sNotificationPageLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false 
                        , "CartID=" + lCartID + "&URLType=Return", this.lElementID, 0, 0, string.Empty, true, true);
                // redirect_action asks for the return to come as a POST, and bExecuteCmd reads the
                // result values from the posted form.
                osHTML.bAppend("<input type=\"hidden\" name=\"redirect_url\" value=\"" + sNotificationPageLink + "\" />");
                osHTML.bAppend("<input type=\"hidden\" name=\"redirect_action\" value=\"POST\" />");

                // cart params
			    osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.lElementID + "\" />");
			    // The element ID is sent in txtWebPortalCmd and the cart ID as a separate field
			    // next to the one in the return link.
			    osHTML.bAppend("<input type=\"hidden\" name=\"CartID\" value=\"" + lCartID + "\" />");
                // session data
                osHTML.bAppend("<input type=\"hidden\" name=\"KeepClientID\" value=\"" + this.moPortalInfo.oClientInfo.sClientID + "\" />");
			    // The login IDs of the current visitor are written as plain hidden values;
			    // bLoggedIn is written as -1 when logged in and 0 otherwise.
			    osHTML.bAppend("<input type=\"hidden\" name=\"lAddressID\" value=\"" + this.moPortalInfo.oLogInInfo.lAddressID + "\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"lCustomerID\" value=\"" + this.moPortalInfo.oLogInInfo.lCustomerID + "\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"lContactID\" value=\"" + this.moPortalInfo.oLogInInfo.lContactID + "\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"bLoggedIn\" value=\"" + (this.moPortalInfo.oLogInInfo.bLoggedIn ? "-1" : "0") + "\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"lRepresentativeID\" value=\"" + this.moPortalInfo.oLogInInfo.lRepresentativeID + "\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"lEmployeeID\" value=\"" + this.moPortalInfo.oLogInInfo.lEmployeeID + "\" />");
			    osHTML.bAppend("<input type=\"hidden\" name=\"lSupplierID\" value=\"" + this.moPortalInfo.oLogInInfo.lSupplierID + "\" />");
			    // add hidden URL for trigger page
                osHTML.bAppend("<input type=\"hidden\" name=\"hidden_trigger_url\" value=\"" + msGetHiddenTriggerURL(lCartID) + "\" />");
		
				// submitbutton
				osHTML.bAppend("<input type=\"submit\"");
				// The button class is written only when configured, as for the form.
				if (!string.IsNullOrEmpty(sClassNameButton))
				{
					osHTML.bAppend(" class=\"" + sClassNameButton + "\"");
				}
				// The button ID is the element name plus "Submit", and its label is the "Button"
				// short text, which bOnInsertNewElement fills with a default when the element is
				// created.
				osHTML.bAppend(" id=\"" + this.sElementName + "Submit\" name=\"form_submit\" value=\"" + sButtonText + "\" >");

				// Form Ende
				osHTML.bAppend("</FORM>");

                // extensive logging
			    if (bExExtendedLogging)
			    {
			        // Only the start marker is logged here; the cart and the deleted temporary
			        // order ID are included for matching with the later execute entries.
			        this.mWriteLogEntry(lCartID, orderID, "draw form", " --logging start--");
                }

                // webportal bug: dozuocheckremote correction - top prevent session lose
                ClientValues.gbSetClientValue(this.moPortalInfo.oClientInfo, "WebPortal_DoNotCheckRemoteID", -1);
                // True is returned whether or not a form was written, so callers cannot tell from
                // the result.
                return true;
		}

        /// <summary>
        /// Builds the URL of the trigger page. A relative root gets "/web/&lt;portal name&gt;/"
        /// appended; an absolute root only gets a trailing slash when it lacks one. Example:
        /// relative root "x" in portal "p" gives
        /// "x/web/p/wfIPaymentNormalModeExecuteTriggerPage.aspx".
        /// </summary>
        private string msGetHiddenTriggerURL(int lShoppingCartID)
        {
            bool bAlwaysAsPOST = false;
            bool bIsAbsoluteURL;
            string sURL;
            // gsGetWebPageRoot reports through bIsAbsoluteURL which of the two forms it returned,
            // and the branch below depends on it.
            sURL = Links.gsGetWebPageRoot(this.moPortalInfo, bAlwaysAsPOST, true, out bIsAbsoluteURL);
            if (!bIsAbsoluteURL)
            {
                sURL = sURL + "/web/";
                sURL = sURL + this.moPortalInfo.sPortalName + "/";
            }
            else if (StringFunctions.Right(sURL, 1) != "/")
            {
                sURL = sURL + "/";
            }
            // The page name is appended in every case, after the root and any slash.
            sURL = sURL + "wfIPaymentNormalModeExecuteTriggerPage.aspx";
            return sURL;
        }

        /// <summary>
        /// Builds a multi-line text with the client ID, source, cart, order and message separated
        /// by CRLF and writes it only as a system event; nothing is mailed here despite the
        /// variable name. Order ID 0 means that no order is known at that step.
        /// </summary>
        private void mWriteLogEntry(int lCartID, int lOrderID, string sSource, string sMessage)
        {
            string sMail = "E-Commerce: iPayment Credit-Card-Form-NormalMode Extended Logging Entry: "
                    + StringFunctions.vbCrLf() + StringFunctions.vbCrLf();
            sMail = sMail + "ClientID:" + this.moPortalInfo.oClientInfo.sClientID + StringFunctions.vbCrLf();
            sMail = sMail + "Source: " + sSource + StringFunctions.vbCrLf();
            sMail = sMail + "shoppingCartID: " + lCartID.ToString() + StringFunctions.vbCrLf();
            sMail = sMail + "orderID: " + lOrderID.ToString() + StringFunctions.vbCrLf();
            sMail = sMail + "Message: " + sMessage + StringFunctions.vbCrLf();
            moPortalInfo.oClientInfo.LogSysEvent(sMail);
        }

        /// <summary>
        /// Handles the posted payment result for a cart, for either the browser return or the
        /// service's notify call. It returns false only when the props, CartID or URLType are
        /// missing, and true on every other path.
        /// </summary>
        public override bool bExecuteCmd()
		{
			if (!this.bReadProps())
			{
				return false;
			}

			// logging
		    bool bExpExtendedLogging = base.oProps.get_bProp("ExtendedLogging", false);
            
            // in success and failure confirmations - what page should be done after payment in webportal?
		    int PageID_Success = base.oProps.get_lProp("SuccessPageID", 0);

            // return type must be always defined in ipayment system
            // catch manually cart id - should be in layout
		    string sReturnType = Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, "URLType");
            // A CartID that converts to 0 is rejected together with an empty URLType just below.
            int lCartID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, "CartID"));

		    if (lCartID == 0 || string.IsNullOrEmpty(sReturnType))
		    {
		        return false;
		    }

            // check if we have notify call (from the ipayment system)
            bool biPaymentNotify = sReturnType == "Notify";
            // bProccessOrder gates only the work on the order: creating tasks for a mismatch or
            // load error, updating the cart and the final save with mails. The failure branch for
            // a non-success status runs regardless.
            bool bProccessOrder = true;

            // check if order is already payed!
            //    there can be situations where the notify hit occures and the client hits the url in the same time and vice versa!
            //    we want to wait that other proccess has send all sales confirmations and is ending!
            int iCurrentCartType = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "CartType", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // statue type 4 means payed and order is ready for sale confirmation mail
		    if (iCurrentCartType == 4)
		    {
		        // Only the browser return is sent to the success page; a notify call just ends
		        // with true.
		        if(!biPaymentNotify)// if this is not notify call - redirect to success page!
                    moPortalInfo.sRedirectLink = Links.gsGetPageLink(this.moPortalInfo, PageID_Success);
                // log that general execute command was hit
                if (bExpExtendedLogging)
                {
                    mWriteLogEntry(lCartID, 0, "execute - cmd hit but already payed", "URLType:"  
                        + sReturnType
                        + " Cart (ID: "
                        + lCartID.ToString()
                        + ") already status 4 (payed/ completed). end of ExecuteCmd by return true");
                }

                return true;
            }

            // set late exec_timeout
		    const string Exec_Timeout_ParameterString = "Webportal_iPayNormal_OrderProccess_";
            string sTimeOut = Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, Exec_Timeout_ParameterString
                + lCartID);
            // A value that converts to 0 or less counts as no stamp, and bProccessOrder stays
            // true.
            long iTimeoutTicks = DataTypeFunctions.glCLong(sTimeOut);
            if (iTimeoutTicks > 0)
            {
                var oTimeoutTime = new DateTime(iTimeoutTicks);
                if (oTimeoutTime.AddMinutes(10) > DateTime.Now)
                {
                    bProccessOrder = true;
                }
                else
                {
                    // webportal is too late
                    bProccessOrder = false;
                }
            }

            // log that general execute command was hit
            if (bExpExtendedLogging)
            {
                mWriteLogEntry(lCartID, 0, "execute - cmd hit", "URLType:" 
                    + sReturnType
                    + ", OrderInProccessTick:" 
                    + iTimeoutTicks 
                    + ", ProccessOrder: " 
                    + (bProccessOrder ? "yes" : "no") 
                    + ", now tick: " + DateTime.Now.Ticks);
            }

            // The stamp is rewritten with the current time before any result is handled and set
            // back to 0 at the end. The early returns at the two Cancel checks skip that reset and
            // leave this stamp in place.
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, Exec_Timeout_ParameterString + lCartID, 
                DateTime.Now.Ticks.ToString());

            // ipayment request params
		    string sIPayment_ret_status = moPortalInfo.oRequest.Form["ret_status"].ToUpper();               // success, error
		    string sIPayment_ret_errorcode = moPortalInfo.oRequest.Form["ret_errorcode"];
		    string sIPayment_ret_fatalerror = moPortalInfo.oRequest.Form["ret_fatalerror"];
			string sIPayment_ret_errormsg = moPortalInfo.oRequest.Form["ret_errormsg"];                     // textmessage
			string sIPayment_ret_trx_number = moPortalInfo.oRequest.Form["ret_trx_number"];                 // ipayment payment id (PaymentRefInfo)
			string sIPayment_trx_amount = moPortalInfo.oRequest.Form["trx_amount"];                         // amount
			string sIPayment_trx_currency = moPortalInfo.oRequest.Form["trx_currency"].ToUpper();          // currency
		    // The posted amount is turned back from minor units by dividing by 100, except for the
		    // four whole-number currencies. Example: "1234" with EUR gives 12.34; "1500" with JPY
		    // stays 1500.
		    decimal ipaymentsum = DataTypeFunctions.gcCCur(sIPayment_trx_amount);
            if (!(new List<string>() { "huf", "jpy", "krw", "idr" }).Contains(sIPayment_trx_currency.ToLower()))
		    {
                ipaymentsum = ipaymentsum / 100;
            }

            // log all the iPayment Transaction posted values
		    if (bExpExtendedLogging)
		    {
                mWriteLogEntry(lCartID, 0, "execute - ipay data ", "sIPayment_ret_status: "
                    + sIPayment_ret_status + StringFunctions.vbCrLf()
                    + "sIPayment_ret_errorcode: " + sIPayment_ret_errorcode + StringFunctions.vbCrLf()
                    + "sIPayment_ret_fatalerror: " + sIPayment_ret_fatalerror + StringFunctions.vbCrLf()
                    + "sIPayment_ret_errormsg: " + sIPayment_ret_errormsg + StringFunctions.vbCrLf()
                    + "sIPayment_ret_trx_number: " + sIPayment_ret_trx_number + StringFunctions.vbCrLf()
                    + "sIPayment_trx_amount: " + sIPayment_trx_amount + StringFunctions.vbCrLf()
                    + "sIPayment_trx_currency: " + sIPayment_trx_currency + StringFunctions.vbCrLf());
            }

            // proccess the status of iPayment credit card payment
            if (sIPayment_ret_status == "SUCCESS")
		    {
                // The before-event gets the portal info and can set Cancel to stop all handling of
                // a successful payment.
                var dynamicobj = new DynamicObject();
                dynamicobj.set_Prop("PortalInfo", moPortalInfo);
                SysEvents.gbRaiseBeforeEventObject(this.moPortalInfo.oClientInfo, "WebPortalElement", "IPaymentCCNormalExecute", "", dynamicobj);


                if (dynamicobj.get_bProp("Cancel", false))
                {
                    // A cancel returns at once, with no order, redirect or reset of the timestamp.
                    return true;
                }

                

                bool bSuccess = false;

                

		        //create sales order with current shopping cart
		        int lOrderID = dorrador.FrontendApp.WebPortal.Shop.SalesOrders.glCreateSalesOrder(this.moPortalInfo, false);
                if (bExpExtendedLogging)
                    mWriteLogEntry(lCartID, lOrderID, "execute - new order created", string.Empty);

		        var oOrder = new SalesOrder();
		        // An order ID of 0 or less is never loaded, so bSuccess stays false and the
		        // load-error branch runs.
		        if (lOrderID > 0)
                    bSuccess = oOrder.gbLoad(this.moPortalInfo.oClientInfo, lOrderID, false);

		        if (bSuccess)
		        {
                    // Sum and currency must both match exactly; the decimal comparison leaves no
                    // tolerance. Example: order 12.34 EUR against a posted 1234 EUR matches after
                    // the division above.
                    if (oOrder.oMember.get_cProp("OrderSumGross", 0) != ipaymentsum
                        || sIPayment_trx_currency != oOrder.oMember.get_sProp("CurrUnit", ""))
                    {
                        if (bExpExtendedLogging)
                            mWriteLogEntry(lCartID, lOrderID, "execute - check order sum", "check faild for order-sum:" + oOrder.oMember.get_cProp("OrderSumGross", 0).ToString());

                        // On a mismatch the order is not saved as final. A failure task and a
                        // system event record both sums and the transaction number, and the cart
                        // gets the order ID and type 4 so that later calls take the early exit.
                        if (bProccessOrder)
                        {
                            string sRetvalMessage = "Die bei iPayment bezahlte Summe oder Währung stimmt nicht mit dem Rechnungsbetrag überein.";
                            mCreateTask(this.moPortalInfo, false, base.oProps, lOrderID,
                                "Bezahlte Summe (oder Währung) stimmt nicht mit der geforderten Belegsumme überein. Manuelle Prüfung nötig!",
                                "Der Beleg (BelegID: " + lOrderID.ToString() + ") wurde unverarbeitet abgespeichert! Kunde: "
                                + oOrder.oMember.get_sProp("CustomerNumber", "") +
                                " Bezahlte Summe: " + ipaymentsum + " Geforderte Summe: " + oOrder.oMember.get_cProp("OrderSumGross", 0).ToString() + ". IPayment Transaktions Nummer (Vorgangsnummer): " + sIPayment_ret_trx_number);

                            moPortalInfo.oClientInfo.LogSysEvent("eCommerce: iPayment (normal mode): OrderID="
                                + lOrderID.ToString() + " CartID=" + lCartID.ToString() + " ret_trx_number=" + sIPayment_ret_trx_number 
                                + " trx_amount=" + ipaymentsum
                                + " OrderSumGross="
                                + oOrder.oMember.get_cProp("OrderSumGross", 0)
                                + "  Message: " + sRetvalMessage);

                            // set cart to error result - order info should be collected from order
                            // this cart should not be payed once against! it would result in a corrupt order!
                            // manual state
                            DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts",
                                "OrderID=" + lOrderID + ", CartType=4", "ShoppingCartID=" + lCartID);
                        }
                    }
                    else
                    {
                        if (bExpExtendedLogging)
                            mWriteLogEntry(lCartID, lOrderID, "execute - check order sum",
                                "check successfull. proccess order final: " + (bProccessOrder ? "yes" : "no"));
                        // The final-save sequence is: save the order, run the after-save hook with
                        // cart type 4, set the manual state, store the payment reference, raise
                        // the after-event, then send mails and create the success task.
                        if (bProccessOrder)
                        {
                            // The save result is only logged; the steps below run whatever it
                            // returns.
                            int lSuccess = SalesOrderMethodsT.glSaveSalesOrder(this.moPortalInfo.oClientInfo, oOrder, true);
                            if (bExpExtendedLogging)
                                mWriteLogEntry(lCartID, lOrderID, "execute - sales order final save value: " + lSuccess, string.Empty);

                            dorrador.FrontendApp.WebPortal.Shop.SalesOrders.gAfterOrderFinalSave(this.moPortalInfo, oOrder, lOrderID,
                                lCartID, 4); // 4 is Carttype for completed cart and ready order

                            if (bExpExtendedLogging)
                                mWriteLogEntry(lCartID, lOrderID,
                                    "execute - after order final save completed - sending mails", string.Empty);
                            
                            // ManualOrderStateSuccess is written only when it is configured above
                            // 0; otherwise the order keeps the state given by the save.
                            int lSuccessState = base.oProps.get_lProp("ManualOrderStateSuccess", 0);
                            if (lSuccessState > 0)
                            {
                                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSalesOrders",
                                    "ManualOrderState=" + lSuccessState, "OrderID=" + lOrderID);
                            }
                            // The transaction number from the service is stored as PaymentRefInfo,
                            // quoted through gs2Sql for the update statement.
                            DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSalesOrders",
                                "PaymentRefInfo=" + sIPayment_ret_trx_number.gs2Sql(), "OrderID=" + lOrderID);


                            // A fresh object for the after-event carries the new order ID so that
                            // handlers can find the order.
                            dynamicobj = new DynamicObject();
                            dynamicobj.set_Prop("PortalInfo", moPortalInfo);
                            dynamicobj.set_Prop("OrderID", lOrderID);

                            SysEvents.gbRaiseAfterEventObject(this.moPortalInfo.oClientInfo, "WebPortalElement", "IPaymentCCNormalExecute", "", dynamicobj);

                            
                            // A cancel here skips the mails and the success task, but the order is
                            // already saved and the cart already finished, and the timestamp is
                            // not reset.
                            if (dynamicobj.get_bProp("Cancel", false))
                            {
                                return true;
                            }
                            
                            // The internal info mail goes first, then the customer mail and the
                            // success task; the boolean results of the two mail methods are not
                            // checked.
                            mbSendInfoMail(this.moPortalInfo, lOrderID, lCartID);
                            mbSendMail(this.moPortalInfo, lOrderID, base.oProps, lCartID);
                            mCreateTask(this.moPortalInfo, true, base.oProps, lOrderID,
                                "Zahlungseingang erfolgreich! Beleg erstellt und verarbeitet.", string.Empty);
                            if (bExpExtendedLogging)
                                mWriteLogEntry(lCartID, lOrderID, "execute - mails completed", string.Empty);
                        }
                    }
                }
		        else
		        {
                    // This branch runs when no order ID came back or the order could not be
                    // loaded; the client's error text is added to the log and to the task.
                    if (bExpExtendedLogging)
                        mWriteLogEntry(lCartID, lOrderID, "execute - load order",
                            "cannot load salesorder-object! possible client error: " + this.moPortalInfo.oClientInfo.oErrors.sErrText());
                    // The customer number for the task is looked up from the logged-in customer,
                    // since no order row is available here.
                    if (bProccessOrder)
                    {
                        string sRetvalMessage = "Bei iPayment wurde ein Warenkorb bezahlt, aber bei der Belegerstellung bzw. Belegverarbeitung kam es zu einem Fehler.";
                        moPortalInfo.oClientInfo.LogSysEvent("eCommerce: iPayment (normal mode): OrderID=" 
                            + lOrderID.ToString() + " CartID=" + lCartID.ToString() + " ret_trx_number=" 
                            + sIPayment_ret_trx_number + " Message: " + sRetvalMessage);

                        mCreateTask(this.moPortalInfo, false, base.oProps, lOrderID,
                            "Es wurde ein Warenkorb via iPayment erfolgreich bezahlt, aber es konnte kein Verkaufsbeleg angelegt werden! Manuelle Prüfung nötig!",
                            "Kundennummer: " + DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "CustomerNumber", "tdCustomers",
                                "CustomerID=" + this.moPortalInfo.oLogInInfo.lCustomerID.ToString(), "",
                                PublicEnums.wfEnumDataSources.wfDataSourceClient) + " iPayment Transaktion (Vorgangsnummer): " + sIPayment_ret_trx_number + " Warenkorb-ID:" + lCartID.ToString() + " " +
                            this.moPortalInfo.oClientInfo.oErrors.sErrText());
                    }
                    PageID_Success = base.oProps.get_lProp("SuccessPageID", 0);
		        }
		    }
		    else
		    {// iPayment ret_status not SUCCESS
                // log that
                if (bExpExtendedLogging)
                    mWriteLogEntry(lCartID, 0, "execute - ipay status is not 'SUCCESS'. check ipay data values for more informations", "");

                // Failure branch: the service's error text, when present, is appended in
                // parentheses. The translated message goes to the client's error list and a
                // failure task is created with order ID 0.
                var sRetvalMessage = "Die Zahlung bei iPayment war nicht erfolgreich. Es wurde kein Geld abgebucht.";
                if (!string.IsNullOrEmpty(sIPayment_ret_errormsg))
					sRetvalMessage = sRetvalMessage + " (" + sIPayment_ret_errormsg + ")";
                this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, sRetvalMessage, moPortalInfo.sLanguage));
                mCreateTask(this.moPortalInfo, false, base.oProps, 0,
                    "Zahlung fehlgeschlagen", "Kundennummer: " + DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "CustomerNumber", "tdCustomers",
                        "CustomerID=" + this.moPortalInfo.oLogInInfo.lCustomerID.ToString(), "",
                        PublicEnums.wfEnumDataSources.wfDataSourceClient) + " iPayment Transaktion (Vorgangsnummer): " + sIPayment_ret_trx_number +" Warenkorb-ID:"+lCartID + " " + sRetvalMessage + " - code:" + sIPayment_ret_errorcode
					+ " - " + sIPayment_ret_fatalerror);
                // A system event is written only when the service sent an error code; the task
                // above is created either way.
                if (sIPayment_ret_errorcode.bIsNotNullOrEmpty())
                {
                    moPortalInfo.oClientInfo.LogSysEvent("eCommerce: iPayment (normal mode): CartID=" + lCartID.ToString() +
                        " ret_errorcode=" + sIPayment_ret_errorcode + " ret_fatalerror=" + sIPayment_ret_fatalerror 
                        + " ret_trx_number =" + sIPayment_ret_trx_number + " Message: " + sRetvalMessage);
                }
                // A failed payment sends the visitor to FailurePageID instead of the success page.
                PageID_Success = base.oProps.get_lProp("FailurePageID", 0);
		    }
            // allow to proccess orders if order was not get finally! so on next execute or notify call it will be proccessed!
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, Exec_Timeout_ParameterString + lCartID, 0);
            // From here on the stamp parameter is 0, so the next call for this cart will run with
            // processing allowed.
            if (bExpExtendedLogging)
                mWriteLogEntry(lCartID, 0, "execute - remove proccess tick for: '" + Exec_Timeout_ParameterString + lCartID + "'", string.Empty);

            // if we have a Page ID from the form child elements, then redirect to this!
		    if (PageID_Success > 0)
            {
                // A redirect is set only for a configured page ID above 0; with 0 the redirect
                // link keeps whatever value it already had.
                moPortalInfo.sRedirectLink = Links.gsGetPageLink(this.moPortalInfo, PageID_Success);
            }
            if (bExpExtendedLogging)
                mWriteLogEntry(lCartID, 0, "execute - RedirectPageID=" + PageID_Success + ", as link: " + moPortalInfo.sRedirectLink, string.Empty);

            // do the redirect or return true anyway. it's only the return link by the success page. if the notify call returns, than it won't hurt   
            if (bExpExtendedLogging)
                mWriteLogEntry(lCartID, 0, "execute - end of logging", string.Empty);

		    // Every path that gets past the cart check ends with true, including failed payments.
		    return true;
		}

		/// <summary>
		/// Sets the default "Button" text of a newly inserted element, which bDraw later reads as
		/// the submit label.
		/// </summary>
		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			EditTools.gbSetElementTextTrans(oClientInfo,
				this.mlElementID, "Button", "Zahlungspflichtig bestellen (via iPayment)",
				false);
			return true;
		}

		/// <summary>
		/// Creates a follow-up task on the SalesOrders entity with the given order ID, or 0 on the
		/// payment-failure path. The success flag chooses which team and user props are used.
		/// </summary>
		public void mCreateTask(PortalInfo oPortalInfo, bool bSuccess, DynamicObject oProps, int lOrderID, string sDesc, string sText){
			string sTaskUser = string.Empty;
			int iTaskTeam = 0;
			// "D" is the language used when no task user is set or the user has no UserLanguage
			// row.
			string sLang = "D";
			if(bSuccess){
				iTaskTeam = oProps.get_lProp("TaskTeamSuccess", 0);
				sTaskUser = oProps.get_sProp("TaskUserSuccess", "");
			}else{
				iTaskTeam = oProps.get_lProp("TaskTeamFailure", 0);
				sTaskUser = oProps.get_sProp("TaskUserFailure", "");
			}
			// The task user's language is read from tsUsers by initials, so the description is
			// translated for the person receiving it.
			if (!string.IsNullOrEmpty(sTaskUser))
                sLang = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "UserLanguage", "tsUsers",
                    "UserInitials=" + DataTools.gsStr2Sql(sTaskUser), "D", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
			
			// With neither a user nor a team above 0 configured, no task is created and nothing is
			// logged.
			if (!string.IsNullOrEmpty(sTaskUser)
				|| iTaskTeam > 0){
				
				// The fixed prefix is added before translation, so the whole description is
				// translated as one text.
				sDesc = "eCommerce - iPayment (Kreditkartenzahlung): " + sDesc;
				sDesc = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, sDesc, sLang); 
				// A result of 0 from glCreateEntityTask is written as a system event; callers get
				// no return value.
				if (Tasks.glCreateEntityTask(oPortalInfo.oClientInfo, sDesc, sTaskUser
					, "SalesOrders", lOrderID, sText, DateTime.Now
					, string.Empty, iTaskTeam) == 0)
				{
					oPortalInfo.oClientInfo.LogSysEvent(
						"Fehler beim Erzeugen einer Aufgabe in wfAspWPElementsShop.IPaymentCreditCardFormNormalMode [mCreateTask]");
				}
			}
		}

		/// <summary>
		/// Builds and stores the internal info mail from the MailTemplateInfo template by filling
		/// placeholders with order, address, contact, cart and customer data. Recipients are the
		/// MailTemplateInfoTo prop plus the template's addresses. Returns the result of gbSaveMail.
		/// </summary>
		private bool mbSendInfoMail(PortalInfo oPortalInfo, int lOrderID, int lCartID)
		{	
			// Attachments are created first and passed by ref into gsGetTemplateText, which can
			// change them before they are handed to gbSaveMail.
			var sAttachments = msGetMailDocs(oPortalInfo, lOrderID, base.oProps);
    		
			var sMailBody                   = new FastString();
			var sMailSubject                = string.Empty;
			var oClientInfo                 = oPortalInfo.oClientInfo;
            var sOrderNr                    = string.Empty;
			var sOrderMatchcode             = string.Empty;
            var sMemoText                   = string.Empty;
			var sCurrUnit                   = string.Empty;
			var lCustomerID                 = 0;
			var lAddressID                  = 0;
			var lContactID                  = 0;
			var dOrderSumGross              = decimal.Zero;
			var dOrderSumNet                = decimal.Zero;
            // When the order row is missing, every header value keeps its default of empty text or
            // 0, and the placeholders are filled with those.
            var rs                          = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,ContactID,OrderSumGross,TaxSum,CurrUnit,MemoText"
            , "tdSalesOrders", "OrderID=" + lOrderID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);        
            if (!rs.EOF)
			{
				sOrderNr        = rs["OrderNumber"].sValue;
				sOrderMatchcode = rs["Matchcode"].sValue;
				lCustomerID     = rs["CustomerID"].lValue;
				lAddressID      = rs["AddressID"].lValue;
				lContactID      = rs["ContactID"].lValue;
				sMemoText       = rs["MemoText"].sValue;
				sCurrUnit       = rs["CurrUnit"].sValue;
				dOrderSumGross  = rs["OrderSumGross"].cValue;
				// Net is gross minus tax. Example: gross 119.00 and tax 19.00 give a net of
				// 100.00.
				dOrderSumNet    = dOrderSumGross - rs["TaxSum"].cValue;
			}

            FastRecordset rsGetValue;
			// The template body and subject are loaded here; every replacement below works on
			// these two strings.
			string mRetVal = TalsaLor.Base.MailTools.MailTools.gsGetTemplateText(oClientInfo, base.oProps.get_lProp("MailTemplateInfo", 0), null,
			    ref sMailSubject, ref sAttachments);

			//	replace tags of positions
			if (StringFunctions.InStr(-1, mRetVal, "$OrderPositions$", false) != 0)
			{
				// The position table is built only when the template contains $OrderPositions$.
				// Header labels are translated and every cell is XML-encoded.
				var oPositionMailbody = new FastString();
				oPositionMailbody.bAppend("<table>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<tr>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos"))
					+ "</td>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr."))
					+ "</td>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung"))
					+ "</td>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge"))
					+ "</td>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME"))
					+ "</td>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis"))
					+ "</td>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis"))
					+ "</td>" + StringFunctions.vbCrLf());
				oPositionMailbody.bAppend("</tr>" + StringFunctions.vbCrLf());
				// Rows come from tdSalesOrderPos for this order, sorted by PosIndex.
				rs = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos",
                    "OrderID=" + lOrderID, "", "PosIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				while (!rs.EOF)
				{
					oPositionMailbody.bAppend("<tr>" + StringFunctions.vbCrLf());
					oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["PosNumber"].sValue) + "</td>" +
					                          StringFunctions.vbCrLf());
					oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["ProductNumber"].sValue) + "</td>" +
					                          StringFunctions.vbCrLf());
					oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Name1"].sValue) + "</td>" +
					                          StringFunctions.vbCrLf());
					oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Quantity"].sValue) + "</td>" +
					                          StringFunctions.vbCrLf());
					oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Unit"].sValue) + "</td>" +
					                          StringFunctions.vbCrLf());
					oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["Price"].cValue, 2)) + "</td>" +
					                          StringFunctions.vbCrLf());
					// The last column shows PriceS plus DiscountS. Example: 90.00 and 10.00 show
					// as 100.00.
					oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["PriceS"].cValue + rs["DiscountS"].cValue, 2)) +
					                          "</td>" + StringFunctions.vbCrLf());
					oPositionMailbody.bAppend("</tr>" + StringFunctions.vbCrLf());
					rs.MoveNext();
				}
				oPositionMailbody.bAppend("</table>");
				mRetVal = StringFunctions.Replace(mRetVal, "$OrderPositions$", oPositionMailbody.sString, false);
			}
			// The order header values are filled into the body after the position table, so these
			// placeholders are not replaced inside position text.
			mRetVal = StringFunctions.Replace(mRetVal, "$OrderNumber$", sOrderNr, true);
			mRetVal = StringFunctions.Replace(mRetVal, "$Matchcode$", sOrderMatchcode, true);
			mRetVal = StringFunctions.Replace(mRetVal, "$MemoText$", sMemoText, true);
			mRetVal = StringFunctions.Replace(mRetVal, "$CurrUnit$", sCurrUnit, true);
			mRetVal = StringFunctions.Replace(mRetVal, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(dOrderSumGross, 2), true);
			mRetVal = StringFunctions.Replace(mRetVal, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(dOrderSumNet, 2), true);

			//replace address tags
			rsGetValue = DataMethods.gfrsGetFastRecordset(oClientInfo, "Matchcode, Name1, Name2, PhoneNr, MobilePhone, EMail"
            , "tdAddresses", "AddressID=" + lAddressID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Address values are taken by column position 0 to 5, so the select list order must
			// match the placeholders. When no address row exists, every address placeholder is
			// cleared.
			if (rsGetValue.EOF)
			{
				mRetVal = mRetVal.Replace("$AddressMatchcode$", string.Empty);
				mRetVal = mRetVal.Replace("$AddressName1$", string.Empty);
				mRetVal = mRetVal.Replace("$AddressName2$", string.Empty);
				mRetVal = mRetVal.Replace("$AddressMobilePhone$", string.Empty);
				mRetVal = mRetVal.Replace("$AddressPhoneNr$", string.Empty);
				mRetVal = mRetVal.Replace("$AddressEMail$", string.Empty);
			}
			else
			{
				mRetVal = mRetVal.Replace("$AddressMatchcode$", rsGetValue[0].sValue);
				mRetVal = mRetVal.Replace("$AddressName1$", rsGetValue[1].sValue);
				mRetVal = mRetVal.Replace("$AddressName2$", rsGetValue[2].sValue);
				mRetVal = mRetVal.Replace("$AddressPhoneNr$", rsGetValue[3].sValue);
				mRetVal = mRetVal.Replace("$AddressMobilePhone$", rsGetValue[4].sValue);
				mRetVal = mRetVal.Replace("$AddressEMail$", rsGetValue[5].sValue);
			}
			//replace contact tags
			rsGetValue = DataMethods.gfrsGetFastRecordset(oClientInfo,
				 "matchcode, firstname, lastname, phonenr, mobilephone, email",
				 "tdcontacts",
				 "contactid=" + lContactID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Contact values are also taken by position from the select list above; a missing
			// contact clears the placeholders in the branch below.
			if (rsGetValue.EOF)
			{
				mRetVal = mRetVal.Replace("$ContactMatchcode$", string.Empty);
				mRetVal = mRetVal.Replace("$ContactFirstName$", string.Empty);
				mRetVal = mRetVal.Replace("$ContactLastName$", string.Empty);
				mRetVal = mRetVal.Replace("$ContactPhoneNr$", string.Empty);
				mRetVal = mRetVal.Replace("$ContactEMail$", string.Empty);
			}
			else
			{
				mRetVal = mRetVal.Replace("$ContactMatchcode$", rsGetValue[0].sValue);
				mRetVal = mRetVal.Replace("$ContactFirstName$", rsGetValue[1].sValue);
				mRetVal = mRetVal.Replace("$ContactLastName$", rsGetValue[2].sValue);
				mRetVal = mRetVal.Replace("$ContactPhoneNr$", rsGetValue[3].sValue);
				mRetVal = mRetVal.Replace("$ContactMobilePhoner$", rsGetValue[4].sValue);
				mRetVal = mRetVal.Replace("$ContactEMail$", rsGetValue[5].sValue);
			}


			// Shipment and payment condition texts are reached from the cart through left joins,
			// so a cart without conditions still returns a row with empty values.
			rsGetValue = DataMethods.gfrsGetFastRecordset(oClientInfo,
				"S.ShipmentCondDesc,P.ConditionDesc", 
				"tdWPShoppingCarts SC LEFT JOIN tdShipmentConditions S ON S.ShipmentCondName = SC.ShipmentCondition LEFT JOIN tdPaymentConditions P ON P.ConditionID = SC.PaymentCondition",
				 "SC.ShoppingCartID=" + lCartID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (!rsGetValue.EOF)
			{
				mRetVal = mRetVal.Replace("$ShipmentConditionDesc$", rsGetValue[0].sValue);
				mRetVal = mRetVal.Replace("$PaymentConditionDesc$", rsGetValue[1].sValue);
			}
			else
			{
				mRetVal = mRetVal.Replace("$ShipmentConditionDesc$", string.Empty);
				mRetVal = mRetVal.Replace("$PaymentConditionDesc$", string.Empty);
			}
			// The customer number is looked up from tdCustomers by the order's customer ID, once
			// for the body and once for the subject.
			mRetVal = mRetVal.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(
				oClientInfo, "CustomerNumber", "tdCustomers",
				"CustomerID=" + lCustomerID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));

			sMailSubject = sMailSubject.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(
				oClientInfo, "CustomerNumber", "tdCustomers",
				"CustomerID=" + lCustomerID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
			sMailSubject = StringFunctions.Replace(sMailSubject, "$OrderNumber$", sOrderNr, true);
			sMailSubject = StringFunctions.Replace(sMailSubject, "$Matchcode$", sOrderMatchcode, true);
			sMailSubject = StringFunctions.Replace(sMailSubject, "$CurrUnit$", sCurrUnit, true);
			sMailSubject = StringFunctions.Replace(sMailSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(dOrderSumGross, 2), true);
			sMailSubject = StringFunctions.Replace(sMailSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(dOrderSumNet, 2), true);

			//replace desctext
			if (StringFunctions.InStr(-1, mRetVal, "$AdditionalText$", false) != 0)
			{
					// The cart's DescText is read only when the template asks for
					// $AdditionalText$.
					string sDescText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts",
                        "ShoppingCartID=" + lCartID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
					mRetVal = StringFunctions.Replace(mRetVal, "$AdditionalText$", sDescText, false);
			}

			//replace order address
			var oSalesOrderAddress = new DynamicObject();
			// These seven tdSalesOrderAddresses columns fill "$<name>$" placeholders in both body
			// and subject.
			var asFieldArr = new[]{"SAName1", "SAName2", "SAStreet", "SAStreet2", "SACity", "SACountry", "SAPostalCode"};
			rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderAddresses", "OrderID=" + lOrderID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Without an address row the object stays empty, so get_sProp returns the "" default
			// and every address placeholder is cleared.
			if(!rs.EOF)
                DynamicObjectTools.gbInit(oSalesOrderAddress, rs);

			// UBound gives the last index, which is 6 for these seven names, so the loop runs
			// inclusively up to it.
			var iLastIndex = BasicFunctions.UBound(asFieldArr);
			for( var i = 0;i<=iLastIndex;i++){
				mRetVal = StringFunctions.Replace(mRetVal, "$"+ asFieldArr[i] +"$", oSalesOrderAddress.get_sProp(asFieldArr[i], ""), true);
				sMailSubject = StringFunctions.Replace(sMailSubject, "$"+ asFieldArr[i] +"$", oSalesOrderAddress.get_sProp(asFieldArr[i], ""), true);
			}

			// The $NoOrderValues$ marker is removed and keeps the summary block off; without it,
			// order number, customer, net and gross amounts are appended after the template text.
			if (StringFunctions.InStr(-1, mRetVal, "$NoOrderValues$", false) != 0){
				mRetVal = StringFunctions.Replace(mRetVal, "$NoOrderValues$", "", false);
				sMailBody.bAppend(mRetVal);
			}else{
				sMailBody.bAppend(mRetVal);
                sMailBody.bAppend("<br><br>");
                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo,"Belegnummer")+": " + sOrderNr + "<br>");
                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo,"Kunde")+": " + sOrderMatchcode + "<br>");
                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo,"Betrag (netto)")+": " + DataTypeFunctions.gsFormatNumber(dOrderSumNet, 2) + " "
                    + sCurrUnit + "<br>");
                sMailBody.bAppend(Dictionary.gsTranslate(oClientInfo,"Betrag (brutto)")+": " + DataTypeFunctions.gsFormatNumber(dOrderSumGross, 2) + " "
                    + sCurrUnit + "<br>");
                sMailBody.bAppend("<br><br>");
			}
            
            var oCollectionTo = new Collection();
			var oCollectionCc = new Collection();
			var oCollectionBcc = new Collection();
			var sTo = string.Empty;
			var sCC = string.Empty;
			var sBCC = string.Empty;
			var sFrom = string.Empty;

			// The To line starts with the MailTemplateInfoTo prop, and the template's To addresses
			// are appended below.
			sTo = base.oProps.get_sProp("MailTemplateInfoTo", "");

			var lMailTemplateNr = base.oProps.get_lProp("MailTemplateInfo", 0);
			TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateNr, ref oCollectionTo,
				ref oCollectionCc, ref oCollectionBcc);

			// A ";" is added only when the string is not empty. Example: prop "a" with template
			// addresses b and c gives "a;b;c".
			foreach (EMailAddress oAddr in oCollectionTo)
			{
				if (sTo.bIsNotNullOrEmpty())
					sTo += ";";
				sTo += oAddr.sAddress;
			}
			foreach (EMailAddress oAddr in oCollectionCc)
			{
				if (sCC.bIsNotNullOrEmpty())
					sCC += ";";
				sCC += oAddr.sAddress;
			}
			foreach (EMailAddress oAddr in oCollectionBcc)
			{
				if (sBCC.bIsNotNullOrEmpty())
					sBCC += ";";
				sBCC += oAddr.sAddress;
			}
			// sending mail
			sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates",
                "MailTemplateID=" + base.oProps.get_lProp("MailTemplateInfo", 0), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// The sender is chosen in order: the template sender, then the order address's e-mail,
			// then the client default.
			if (sFrom.bIsNullOrEmpty())
				sFrom = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses",
                    "AddressID=" + lAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (sFrom.bIsNullOrEmpty())
				sFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);

			// The SendInfoMail before-event may change subject, recipients and body; sender and
			// attachments are not read back from it.
			var oSpecs = new DynamicObject();
			oSpecs.set_Prop("AddressID", lAddressID);
			oSpecs.set_Prop("ContactID", lContactID);
			oSpecs.set_Prop("MailTemplateID", base.oProps.get_lProp("MailTemplateInfo", 0));
			oSpecs.set_Prop("MailBody", sMailBody.sString);
			oSpecs.set_Prop("MailSubject", sMailSubject);
			oSpecs.set_Prop("PortalInfo", moPortalInfo);
			oSpecs.set_Prop("TO", sTo);
			oSpecs.set_Prop("CC", sCC);
			oSpecs.set_Prop("BCC", sBCC);
			oSpecs.set_Prop("OrderID", lOrderID);
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "SendInfoMail", "", oSpecs);
			sMailSubject = oSpecs.get_sProp("MailSubject", "");
			sTo = oSpecs.get_sProp("TO", "");
			sCC = oSpecs.get_sProp("CC", "");
			sBCC = oSpecs.get_sProp("BCC", "");

			// The body built above is replaced with whatever the event left in MailBody.
			sMailBody.bClear();
			sMailBody.bAppend(oSpecs.get_sProp("MailBody", ""));
			
			var lMailID = 0;
			var lProc = 0;
			// The mail is stored through gbSaveMail with empty task fields; its result is the
			// method's return value.
			var bSuccess = TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo,
				ref lMailID, ref lProc, sFrom, sTo, sCC, sBCC, sMailSubject, sMailBody.sString, 0, true,
				"", "", "", "", sAttachments);
			return bSuccess;
		}

        /// <summary>
        /// Creates an order document only when the order ID is not 0 and AttachPDF is set.
        /// SmartReportID above 0 takes precedence over PrintFormID. A non-zero result of
        /// glCreateOrderDocument is returned as text; otherwise the result is empty.
        /// </summary>
        private static string msGetMailDocs(PortalInfo oPortalInfo, int lOrderID, DynamicObject oProps)
        {
            int iDocRetValMsg;
            var retval = string.Empty;
			var lPrintFormID = oProps.get_lProp("PrintFormID", 0);
            var lSmartReportID = oProps.get_lProp("SmartReportID", 0);
			if (lOrderID != 0 && oProps.get_bProp("AttachPDF", false))
			{
				if (lSmartReportID > 0)
                {
                    iDocRetValMsg = Print.ToolFunctions.glCreateOrderDocument(
                        oPortalInfo.oClientInfo, lOrderID, 0,
                        Print.ToolFunctions.wfEnumOrderType.wfSalesOrder, true,
                        string.Empty, string.Empty, string.Empty, true, string.Empty,
                        lSmartReportID);
                }else{
                    iDocRetValMsg = Print.ToolFunctions.glCreateOrderDocument(
						    oPortalInfo.oClientInfo, lOrderID, lPrintFormID,
						    Print.ToolFunctions.wfEnumOrderType.wfSalesOrder, true,
						    "", "", "", true);
                }
				if(iDocRetValMsg != 0)
					retval = iDocRetValMsg.ToString();
			}
			return retval;
        }

		/// <summary>
		/// Builds and stores the customer's order mail from a rendered portal page, a mail
		/// template, or both. Returns true without sending when neither MailPageID nor MailTemplate
		/// is configured.
		/// </summary>
		private static bool mbSendMail(PortalInfo oPortalInfo, int lOrderID, DynamicObject oProps, int lCartID)
		{

		    int oMailTemplateID = oProps.get_lProp("MailTemplate", 0);
            int lPageID = oProps.get_lProp("MailPageID", 0);
		    if (lPageID == 0 && oMailTemplateID == 0) // If new configuration..
		        return true;

            // get document info if neccessary
            var sAttachments = msGetMailDocs(oPortalInfo, lOrderID, oProps);
            // Coupon documents for the cart are added to the attachment list by ref after the
            // order document.
            dorrador.FrontendApp.WebPortal.Shop.ShopFunctions.gAddSaleCouponDocuments(oPortalInfo, lCartID, ref sAttachments);

            var sMail = new FastString();
			var sMailSubject = "";
			var sFrom = "";
			var oExt = new EMailAddress();
			var oClientInfo = oPortalInfo.oClientInfo;
            Recordset rs;

            // Address and contact come from the saved order; when the order has no contact, the
            // logged-in contact is used before the e-mail address is resolved.
            oExt.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", 
                "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            oExt.lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSalesOrders", 
                "OrderID=" + lOrderID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var sTo = "";
            var sCC = "";
            var sBCC = "";
            if (oExt.lContactID == 0)
                oExt.lContactID = oPortalInfo.oLogInInfo.lContactID;
            oExt.SetEMail(oClientInfo);
            oExt.SetEMailAlias(oClientInfo);

            // send sales order page export if needed
            if (lPageID != 0)
            {
                // The page is drawn in external mode with sDocType set to "4t", and its output
                // becomes the start of the mail body; the previous sDocType is restored
                // afterwards.
                WPPage oPage;
                string osDocType = oPortalInfo.sDocType;
                oPortalInfo.sDocType = "4t";
                oPage = new WPPage();
                oPage.bInit(oPortalInfo, lPageID);
                oPage.bExternalMode = true;
                oPage.bDraw(sMail);
                // set correct previously document type for webportal
                oPortalInfo.sDocType = osDocType;
            }
            // send sales order e-mail template if needed
		    if (oMailTemplateID != 0)
		    {// do the merging via template
                // When both are configured, the template body from the event is appended after the
                // page output, so the mail contains both.
                var mRetVal = TalsaLor.Base.MailTools.MailTools.gsGetTemplateText(oClientInfo, oMailTemplateID, oExt, ref sMailSubject, ref sAttachments);
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit,CustomerNumber", "tdSalesOrders",
                    "OrderID=" + lOrderID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // The values here come from tdSalesOrders, including its CustomerNumber column;
                // when the row is missing, these placeholders stay unreplaced.
                if (!rs.EOF)
                {
                    mRetVal = StringFunctions.Replace(mRetVal, "$OrderNumber$", rs["OrderNumber"].sValue, true);
                    mRetVal = StringFunctions.Replace(mRetVal, "$Matchcode$", rs["Matchcode"].sValue, true);
                    mRetVal = StringFunctions.Replace(mRetVal, "$CustomerNumber$", rs["CustomerNumber"].sValue, true);
                    mRetVal = StringFunctions.Replace(mRetVal, "$CurrUnit$", rs["CurrUnit"].sValue, true);
                    mRetVal = StringFunctions.Replace(mRetVal, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue, 2), true);
                    mRetVal = StringFunctions.Replace(mRetVal, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue - rs["TaxSum"].cValue, 2), true);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$OrderNumber$", rs["OrderNumber"].sValue, true);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$Matchcode$", rs["Matchcode"].sValue, true);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$CustomerNumber$", rs["CustomerNumber"].sValue, true);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$CurrUnit$", rs["CurrUnit"].sValue, true);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue, 2), true);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue - rs["TaxSum"].cValue, 2), true);
				}

                // Same position table as in the info mail, built only when the placeholder is
                // present.
                if (StringFunctions.InStr(-1, mRetVal, "$OrderPositions$", false) != 0)
                {
                    var oPositionMailbody = new FastString();
                    oPositionMailbody.bAppend("<table>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<tr>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos"))
                        + "</td>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr."))
                        + "</td>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung"))
                        + "</td>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge"))
                        + "</td>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME"))
                        + "</td>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis"))
                        + "</td>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis"))
                        + "</td>" + StringFunctions.vbCrLf());
                    oPositionMailbody.bAppend("</tr>" + StringFunctions.vbCrLf());
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos",
                        "OrderID=" + lOrderID, "", "PosIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!rs.EOF)
                    {
                        oPositionMailbody.bAppend("<tr>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["PriceS"].cValue + rs["DiscountS"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                        oPositionMailbody.bAppend("</tr>" + StringFunctions.vbCrLf());
                        rs.MoveNext();
                    }
                    oPositionMailbody.bAppend("</table>");
                    mRetVal = StringFunctions.Replace(mRetVal, "$OrderPositions$", oPositionMailbody.sString, false);
                }


                //replace desctext
                if (StringFunctions.InStr(-1, mRetVal, "$AdditionalText$", false) != 0)
                {
                    string sDescText = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts",
                        "ShoppingCartID=" + lCartID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    mRetVal = StringFunctions.Replace(mRetVal, "$AdditionalText$", sDescText, false);
                }

                // TO starts as the customer's resolved address; the CreateOrderMail before-event
                // may change subject, recipients and body, which are read back below.
                var oSpecs = new DynamicObject();
                oSpecs.set_Prop("AddressID", oExt.lAddressID);
                oSpecs.set_Prop("ContactID", oExt.lContactID);
                oSpecs.set_Prop("MailTemplateID", oMailTemplateID);
                oSpecs.set_Prop("MailBody", mRetVal);
                oSpecs.set_Prop("MailSubject", sMailSubject);
                oSpecs.set_Prop("PortalInfo", oPortalInfo);
                oSpecs.set_Prop("TO", oExt.sAddress);
                oSpecs.set_Prop("CC", sCC);
                oSpecs.set_Prop("BCC", sBCC);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "CreateOrderMail", "", oSpecs);
                sMailSubject = oSpecs.get_sProp("MailSubject", "");
                sTo = oSpecs.get_sProp("TO", "");
                sCC = oSpecs.get_sProp("CC", "");
                sBCC = oSpecs.get_sProp("BCC", "");

                sMail.bAppend(oSpecs.get_sProp("MailBody", ""));
            }

            // get receivers and send mail
            var oCollectionTo = new Collection();
            var oCollectionCc = new Collection();
            var oCollectionBcc = new Collection();

		    // Template recipients are added only when a template is configured; they are appended
		    // to whatever the event left in TO, CC and BCC.
		    if (oMailTemplateID != 0)
		    {
                TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oMailTemplateID, ref oCollectionTo,
                    ref oCollectionCc, ref oCollectionBcc);
                foreach (EMailAddress oAddr in oCollectionTo)
                {
                    if (sTo.bIsNotNullOrEmpty())
                        sTo += ";";
                    sTo += oAddr.sAddress;
                }
                TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oMailTemplateID, ref oCollectionTo,
                    ref oCollectionCc, ref oCollectionBcc);
                foreach (EMailAddress oAddr in oCollectionCc)
                {
                    if (sCC.bIsNotNullOrEmpty())
                        sCC += ";";
                    sCC += oAddr.sAddress;
                }
                TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oMailTemplateID, ref oCollectionTo,
                    ref oCollectionCc, ref oCollectionBcc);
                foreach (EMailAddress oAddr in oCollectionBcc)
                {
                    if (sBCC.bIsNotNullOrEmpty())
                        sBCC += ";";
                    sBCC += oAddr.sAddress;
                }

                // The template sender is used when present; otherwise the default sender is used
                // below.
                sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates",
                    "MailTemplateID=" + oMailTemplateID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            // fall back for sender
            if (sFrom.bIsNullOrEmpty())
                sFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);

            var sTaskDescription = "";
            var sTaskUser = "";
            var sTaskLetter = "";
            var sTaskType = "";
            // When the template has CreateContact set, four of its values are passed into
            // gbSaveMail; otherwise those arguments stay empty. With template ID 0 the query
            // simply finds no row.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType",
                "tdMailTemplates", "MailTemplateID=" + oMailTemplateID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rs.EOF)
            {
                if (rs["CreateContact"].bValue)
                {
                    sTaskDescription = rs["ContactDesc"].sValue;
                    sTaskUser = rs["ContactType"].sValue;
                    sTaskType = rs["ContactResult"].sValue;
                    sTaskLetter = rs["ContactTopic"].sValue;
                }
            }
            var lMailID = 0;
            var lProc = 0;
            // Attachment separators are turned from ";" into "," before saving; the info mail
            // passes its list unchanged.
            sAttachments = sAttachments.Replace(";", ",");
            var bSuccess = TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo, ref lMailID, ref lProc, sFrom, sTo, sCC, sBCC,
                sMailSubject, sMail.sString, 0, true, sTaskDescription, sTaskUser, sTaskLetter, sTaskType, sAttachments);
            // Returns the result of gbSaveMail; bExecuteCmd does not check it.
            return bSuccess;
		}
	}
}
