/*
 * Renders a bank-debit payment form element for the current sales order and hands its command
 * callbacks to IPaymentTools. bDraw reads the element's settings and fetches the order through
 * IPaymentTools. It checks that at least one of the order's payments uses a collection type
 * flagged HasBankAccountPayment, and that account ID, user ID, password and the required child
 * fields are present. It then writes the form header, a hidden payment-type field, the child
 * elements and the footer, followed by the success or failure text. Configuration problems appear
 * only in edit mode, as translated hints in braces.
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

	public class IPaymentBankDataForm : WPElement
	{
		/// <summary>
		/// Returns false only when bReadProps or one of the IPaymentTools generation calls fails. A
		/// missing order or an unsuitable payment type returns true, with at most an edit-mode
		/// hint, so the page around it still renders.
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
			string sButtonText;
			string sSuccessText;
			string sFailureText;
			string sWaitingText;
			SalesOrder oSalesOrder = new SalesOrder();
			bool bEmptyCart;
			string sDataSource;
			bool bUseSEPA;

			bool bInitialized = true;
			bool bIsEmptyShoppingCart = false;
			bool IPaymentPostDone = false;
			
			if(!bReadProps())
				return false;

			// Formate und Texte laden
			sButtonClasses = oProps.sProp("WPFormatButtonExt");
			// Each format uses the WPFormat…Ext property and falls back to the legacy Class… key
			// when that value is null or empty.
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

			// These compare against the exact string "true", which is ordinal and case-sensitive,
			// so "True" or "1" count as false. UseSEPA goes through bProp with a default of false.
			bEmptyCart = oProps.sProp("ParamType") == "true";
			bUseSEPA = oProps.bProp("UseSEPA", false);
			bIsEmptyShoppingCart = oProps.sProp("UseOrderCreation") == "true";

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

			// A null result means no order is available in the mode chosen by the two flags.
			// Nothing is drawn in that case.
			oSalesOrder = IPaymentTools.goGetSalesOrder(moPortalInfo, bEmptyCart, bIsEmptyShoppingCart);
			if(oSalesOrder == null)
			{
				// The hint depends on the mode: shopping-cart mode asks for a filled cart, and
				// otherwise it asks for an order to be selected or created.
				if(moPortalInfo.bInEditMode)
				{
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
			// One matching payment is enough, and the flag is never set back to false. The
			// collection type passes through gsStr2Sql before it is joined into the filter text.
			foreach(SalesOrderPayment oSalesOrderPayment in oSalesOrder.Payments)
			{
				if(DataMethods.gbDBExists(moPortalInfo.oClientInfo, "HasBankAccountPayment", "tdCollectionTypes", "HasBankAccountPayment<>0 AND CollectionTypeID=" + DataTools.gsStr2Sql(oSalesOrderPayment.oMember.sProp("CollectionType")), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault))
					bSelectedPaymentIsIPaymentEnabled = true;
			}	// foreach(SalesOrderPayment oSalesOrderPayment in oSalesOrder.Payments)

			if(!bSelectedPaymentIsIPaymentEnabled)
			{
				if(moPortalInfo.bInEditMode)
				{
					osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Die Zahlungskondition ist nicht IPayment-Bankeinzug-fähig") + "}");
					osHTML.bAppend("<br>");
				}	// if(moPortalInfo.bInEditMode)

				// In shopping-cart mode the cart is reset even though no form is shown.
				if(bIsEmptyShoppingCart)
					IPaymentTools.gbResetIPaymentShoppingCart(moPortalInfo, oSalesOrder);

				return true;
			}	// if(!bSelectedPaymentIsIPaymentEnabled)


			// A page ID of 0 means "not set" and falls back to the page being rendered. For
			// example, SuccessPageID 0 on page 42 becomes 42.
			if(lSuccessPageID == 0)
				lSuccessPageID = moPage.lCurrentPageID;

			if(lFailurePageID == 0)
				lFailurePageID = moPage.lCurrentPageID;

			// The checks are chained with else-if, so only the first missing item is reported. Any
			// failed check clears bInitialized.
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
			else if(!IPaymentTools.gbCheckAllRequieredBankDataField(moPortalInfo, mlElementID, bUseSEPA))
			{
				if(moPortalInfo.bInEditMode)
					osHTML.bAppend("{" + dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte alle Datenelemente einmal einbinden") + "}");

				bInitialized = false;
			}

			// Edit mode draws the form even when the setup is incomplete. Outside edit mode, an
			// incomplete setup produces no form.
			if((bInitialized || moPortalInfo.bInEditMode) && !IPaymentPostDone)
			{
				if(!IPaymentTools.gbGenerateIPaymentFormHeader(moPortalInfo, osHTML, mlElementID, sAccountID, sUserID, sPassword,
					moPage.lCurrentPageID, lSuccessPageID, lFailurePageID, sElementClasses,
					oSalesOrder, sInvoiceText))
					return false;

					// "elv" marks this form as bank debit; the credit-card form writes "cc" here
					// instead.
					osHTML.bAppend("<input type=\"hidden\" name=\"trx_paymenttyp\" value=\"elv\" />");
				
				// The data source record is loaded before the child elements are drawn. The
				// children are written between the header and footer, so they end up inside the
				// form markup.
				FormTools.gbGetDataSourceRecord(moPortalInfo, sDataSource, lElementID);

				bDrawChildElements(osHTML);

				if(!IPaymentTools.gbGenerateIPaymentFormFooter(moPortalInfo, osHTML, mlElementID,
					sButtonClasses, sButtonText, sWaitingText, sWaitingClasses))
					return false;
			}	// if((bInitialized || moPortalInfo.bInEditMode) && !IPaymentPostDone)

			// Runs whether or not the form was drawn. It can set IPaymentPostDone through the ref
			// parameter.
			if(!IPaymentTools.gbGenerateSuccessFailureTexts(moPortalInfo, osHTML, sSuccessClasses, sSuccessText,
					sFailureClasses, sFailureText, ref IPaymentPostDone))
			{
				return false;
			}	// if(!IPaymentTools.gbGenerateSuccessText)

			// The cart is reset only when the success/failure step left IPaymentPostDone false.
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
			// New elements start with ParamType "true", which bDraw reads as bEmptyCart.
			// DataSource starts as "IPaymentBankData".
			dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "ParamType", "true");
			
			dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "DataSource", "IPaymentBankData");

			return true;
		}	// bOnInsertNewElement()


		/// <summary>
		/// Behandelt Aufrufe von außen für die Übermittlung der IPayment-Anmeldedaten
		/// </summary>
		/// <returns></returns>
		public override bool bExecuteCmd()
		{
			// Command handling is delegated completely, with this element passed along as context.
			return IPaymentTools.gbExecuteCmd(moPortalInfo, this);

		}	// bExecuteCmd

	}	// class IPaymentBankDataForm

}	// namespace dorrador.FrontendApp.WebPortal.Elements.Shop
