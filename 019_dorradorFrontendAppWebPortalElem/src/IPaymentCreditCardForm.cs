/*
 * Renders a credit-card payment form element for the current sales order and delegates its command
 * handling to IPaymentTools. bDraw loads the CSS classes, texts and account settings, then obtains
 * the order from IPaymentTools. It requires at least one payment whose collection type is marked
 * IsCreditCardPayment, plus account ID, user ID, password and all required credit-card child
 * fields. When these are complete, or in edit mode, it emits the form header (optionally with 3-D
 * Secure parameters), a hidden payment-type field, the child elements and the footer, then the
 * success or failure text. Setup problems appear only in edit mode as bracketed translated hints.
 */
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Elements.Forms;


namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	//**********************************************************************************

	public class IPaymentCreditCardForm : WPElement
	{
		/// <summary>
		/// Returns false only when reading properties fails or when the header, footer or
		/// result-text generation fails. The early exits for a missing order or an unsuitable
		/// payment type return true.
		/// </summary>
		public override bool bDraw(FastString osHTML)
		{
			string sButtonClasses;
			string sElementClasses;
			string sSuccessClasses;
			string sFailureClasses;
			string sWaitingClasses;
			string sAccountID;
			string sInvoiceText;
			string sUserID;
			string sPassword;
			int lSuccessPageID;
			int lFailurePageID;
			// This default is replaced by the AppendThreeDSecParams property, itself read with a
			// default of false.
			bool bAppendThreeDSecParams = false;
			string sButtonText;
			string sSuccessText;
			string sFailureText;
			string sWaitingText;
			SalesOrder oSalesOrder = new SalesOrder();
			bool bEmptyCart;
			string sDataSource;

			bool bInitialized = true;
			bool bIsEmptyShoppingCart = false;
			bool IPaymentPostDone = false;

			if(!bReadProps())
				return false;

			// Formate und Texte laden
			sButtonClasses = oProps.sProp("WPFormatButtonExt");
			// When the newer WPFormat…Ext property is null or empty, the legacy Class… property is
			// used instead.
			if(string.IsNullOrEmpty(sButtonClasses))
				sButtonClasses = oProps.sProp("ClassButton");	// Altbestand
			sElementClasses = oProps.sProp("WPFormatElementExt");
			if(string.IsNullOrEmpty(sElementClasses))
				sElementClasses = oProps.sProp("ClassElement");	// Altbestand
			sSuccessClasses = oProps.sProp("WPFormatSuccessExt");
			if(string.IsNullOrEmpty(sSuccessClasses))
				sSuccessClasses = oProps.sProp("ClassSuccess");	// Altbestand
			sFailureClasses = oProps.sProp("WPFormatFailureExt");
			if(string.IsNullOrEmpty(sFailureClasses))
				sFailureClasses = oProps.sProp("ClassFailure");	// Altbestand
			sWaitingClasses = oProps.sProp("WPFormatWaitingButtonExt");
			if(string.IsNullOrEmpty(sWaitingClasses))
				sWaitingClasses = oProps.sProp("ClassWaitingButton");	// Altbestand

			// These are exact, case-sensitive comparisons with "true"; any other stored value
			// yields false.
			bEmptyCart = oProps.sProp("ParamType") == "true";
			bIsEmptyShoppingCart = oProps.sProp("UseOrderCreation") == "true";
			
//Sicherheitsabfrage 3-D Secure
			bAppendThreeDSecParams = oProps.bProp("AppendThreeDSecParams", false);

			// Parameter bestimmen
			sAccountID = oProps.sProp("AccountID");
			sUserID = oProps.sProp("UserID");
			sPassword = oProps.sProp("Password");
			
			sInvoiceText = oProps.sProp("InvoiceText");
			
			lSuccessPageID = oProps.lProp("SuccessPageID");
			lFailurePageID = oProps.lProp("FailurePageID");

			sDataSource = oProps.sProp("DataSource");
			sButtonText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonDescription");
			sSuccessText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "SuccessText");
			sFailureText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "FailureText");
			sWaitingText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "WaitingText");

			// Null means no order exists for the selected mode, and bDraw stops after an optional
			// edit-mode hint.
			oSalesOrder = IPaymentTools.goGetSalesOrder(moPortalInfo, bEmptyCart, bIsEmptyShoppingCart);
			if(oSalesOrder == null)
			{
				if(moPortalInfo.bInEditMode)
				{
					// Shopping-cart mode asks the editor to fill the cart; order mode asks for an
					// order to be chosen or created.
					if(bIsEmptyShoppingCart)
					{
						osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte den Warenkorb füllen.") + "}");
						osHTML.bAppend("<br>");
					}
					else
					{
						osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte eine Bestellung auswählen oder anlegen.") + "}");
						osHTML.bAppend("<br>");
					}
				}
				return true;
			}	// if(oSalesOrder == null)

			bool bSelectedPaymentIsIPaymentEnabled = false;
			// Any single payment with a matching collection type enables the form. The collection
			// type is escaped through gsStr2Sql before it becomes part of the filter.
			foreach(SalesOrderPayment oSalesOrderPayment in oSalesOrder.Payments)
			{
				if(DataMethods.gbDBExists(moPortalInfo.oClientInfo, "IsCreditCardPayment", "tdCollectionTypes", "IsCreditCardPayment<>0 AND CollectionTypeID=" + DataTools.gsStr2Sql(oSalesOrderPayment.oMember.sProp("CollectionType")), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault))
					bSelectedPaymentIsIPaymentEnabled = true;
			}	// foreach(SalesOrderPayment oSalesOrderPayment in oSalesOrder.Payments)

			if(!bSelectedPaymentIsIPaymentEnabled)
			{
				if(moPortalInfo.bInEditMode)
				{
					osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Die Zahlungskondition ist nicht IPayment-Kreditkarten-fähig") + "}");
					osHTML.bAppend("<br>");
				}	// if(moPortalInfo.bInEditMode)

				// In shopping-cart mode the cart is reset here as well, before returning without a
				// form.
				if(bIsEmptyShoppingCart)
					IPaymentTools.gbResetIPaymentShoppingCart(moPortalInfo, oSalesOrder);

				return true;
			}	// if(!bSelectedPaymentIsIPaymentEnabled)


			// 0 means unset, so the current page serves as the return target. For example,
			// FailurePageID 0 rendered on page 7 becomes 7.
			if(lSuccessPageID == 0)
				lSuccessPageID = moPage.lCurrentPageID;

			if(lFailurePageID == 0)
				lFailurePageID = moPage.lCurrentPageID;

			// Only the first missing setting is reported because the checks form an else-if chain.
			// Each failing branch clears bInitialized.
			if(string.IsNullOrEmpty(sAccountID))
			{
				if(moPortalInfo.bInEditMode)
					osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte geben Sie Ihre Account-Kennung an") + "}");

				bInitialized = false;
			}
			else if(string.IsNullOrEmpty(sUserID))
			{
				if(moPortalInfo.bInEditMode)
					osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte geben Sie Ihre Benutzerkennung an") + "}");

				bInitialized = false;
			}
			else if(string.IsNullOrEmpty(sPassword))
			{
				if(moPortalInfo.bInEditMode)
					osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte geben Sie Ihr Passwort an") + "}");

				bInitialized = false;
			}
			else if(!IPaymentTools.gbCheckAllRequieredCreditCardFields(moPortalInfo, mlElementID))
			{
				if(moPortalInfo.bInEditMode)
					osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte alle Datenelemente einmal einbinden") + "}");

				bInitialized = false;
			}

			// In edit mode the form is drawn even when the setup is incomplete. Outside edit mode,
			// an incomplete setup suppresses the form entirely.
			if((bInitialized || moPortalInfo.bInEditMode) && !IPaymentPostDone)
			{
				// Passes the 3-D Secure flag to the header generator; the rest of the argument
				// list matches the bank-data form.
				if(!IPaymentTools.gbGenerateIPaymentFormHeader(moPortalInfo, osHTML, mlElementID, sAccountID, sUserID, sPassword,
					moPage.lCurrentPageID, lSuccessPageID, lFailurePageID, sElementClasses,
					oSalesOrder, sInvoiceText, bAppendThreeDSecParams))	// WFXP-4009
					return false;

					// "cc" identifies a credit-card transaction; the bank-data form writes "elv".
					osHTML.bAppend("<input type=\"hidden\" name=\"trx_paymenttyp\" value=\"cc\" />");

				// The record is fetched before the children are drawn. The child elements are
				// written between the header and footer output.
				FormTools.gbGetDataSourceRecord(moPortalInfo, sDataSource, lElementID);
				
				bDrawChildElements(osHTML);

				if(!IPaymentTools.gbGenerateIPaymentFormFooter(moPortalInfo, osHTML, mlElementID,
					sButtonClasses, sButtonText, sWaitingText, sWaitingClasses))
					return false;
			}	// if((bInitialized || moPortalInfo.bInEditMode) && !IPaymentPostDone)

			// Always runs after the form block and may set IPaymentPostDone through the ref
			// argument.
			if(!IPaymentTools.gbGenerateSuccessFailureTexts(moPortalInfo, osHTML, sSuccessClasses, sSuccessText,
					sFailureClasses, sFailureText, ref IPaymentPostDone))
			{
				return false;
			}	// if(!IPaymentTools.gbGenerateSuccessText)

			// The shopping cart is reset only when the preceding step did not report
			// IPaymentPostDone.
			if(bIsEmptyShoppingCart && !IPaymentPostDone)
				IPaymentTools.gbResetIPaymentShoppingCart(moPortalInfo, oSalesOrder);

			return true;

		}	// bDraw


		/// <summary>
		/// Setzt die Initialwerte beim Einfügen eines Elements im Backend
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <returns></returns>
		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			// A newly inserted element gets ParamType "true", which bDraw treats as bEmptyCart,
			// and DataSource "IPaymentCreditCard".
			dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "ParamType", "true");
			
			dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "DataSource", "IPaymentCreditCard");

			return true;
		}	// bOnInsertNewElement()


		/// <summary>
		/// Behandelt Aufrufe von außen für die Übermittlung der IPayment-Anmeldedaten
		/// </summary>
		/// <returns></returns>
		public override bool bExecuteCmd()
		{
			// Hands the whole command to IPaymentTools, passing this element as context.
			return IPaymentTools.gbExecuteCmd(moPortalInfo, this);

		}	// bExecuteCmd

	}	// class IPaymentCreditCardForm

}	// namespace dorrador.FrontendApp.WebPortal.Elements.Shop
