/*
 * Renders a multi-row order form in which each row holds a configured product-number element and,
 * optionally, a quantity element, and handles its post. bExecuteCmd copies the posted fields into
 * a DynamicObject and resolves each non-empty row through mlGetProductID. It adds products to the
 * cart only if every such row resolves. If any row fails, it stores that DynamicObject in the
 * session under WebPortal/Form/CurrentDynValues and sends the user back to this page. bDraw reads
 * the same session key to show each row's error or info text. The two methods share state only
 * through that session entry.
 */
namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	using System.Collections.Generic;
	using dorrador.FrontendApp.WebPortal.Base;
	using dorrador.FrontendApp.WebPortal.Shop;
	using dorrador.FrontendApp.WebPortal.BaseUpdates;
	using dorrador.Sys.Main;
	using dorrador.Sys.Tools;
	using dorrador.Sys.Data;
	using Extensions = dorrador.Sys.Data.Extensions;
	using PublicEnums = dorrador.Sys.Data.PublicEnums;

    public class AddProductFormMulti : WPElement
    {
		public override bool bDraw(FastString osHTML)
		{
			if (!bReadProps())
			{
				return false;
			}

			DynamicObject oProps = this.oProps;
			int lDefProdNoElemID = oProps.get_lProp("ProductNumberElement", 0);
			int lDefQuantityElemID = oProps.get_lProp("QuantityElement", 0);
			int lErrorElemID = oProps.get_lProp("ErrorElement", 0);
			int lInfoElemID = oProps.get_lProp("InfoElement", 0);
			int lSuccessPage = oProps.get_lProp("SuccessPage", 0);
			
			// A Rows value of 0 or less is drawn as one row.
			int lRows = oProps.get_lProp("Rows", 0);
			if (lRows <= 0) lRows = 1;

			string sClass = oProps.get_sProp("WPFormatButtonExt", "");
			if (string.IsNullOrEmpty(sClass)) sClass = oProps.get_sProp("ClassButton", "");
			string sClassCont = oProps.get_sProp("WPFormatContainerExt", "");
			if (string.IsNullOrEmpty(sClassCont)) sClassCont = oProps.get_sProp("ClassContainer", "");
			string sClassRow = oProps.get_sProp("WPFormatRowContainerExt", "");
			if (string.IsNullOrEmpty(sClassRow)) sClassRow = oProps.get_sProp("ClassRowContainer", "");


			// The form posts to the SuccessPage link. On a validation error bExecuteCmd sets
			// lTargetPage back to this page.
			string sUrl = Links.gsGetPageLink(moPortalInfo, lSuccessPage);

			// Holds the values stored by a failed bExecuteCmd. It is null on a first visit or
			// after a successful add.
			object oVal = moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues", null);
			DynamicObject oDyn = null;
			if (oVal != null)
				oDyn = (DynamicObject)oVal;

			osHTML.bAppend("<div id=\"" + this.sElementName + "\" "); if (!string.IsNullOrEmpty(sClassCont)) osHTML.bAppend(" class=\"" + sClassCont + "\" "); osHTML.bAppend(">");
			osHTML.bAppend("<form method=\"post\" action=\"" + sUrl + "\">");

			string sErrorText = "";
			string sInfoText = "";
			for (int i = 1; i <= lRows; i++)
			{
				osHTML.bAppend("<div id=\"" + this.sElementName + "_Row" + i.ToString() + "\" "); if (!string.IsNullOrEmpty(sClassRow)) osHTML.bAppend(" class=\"" + sClassRow + "\" "); osHTML.bAppend(">");

				// The field name is set on this element's properties just before the child is
				// drawn with this element passed to it. Row 2 thus gets ProductNumber2, and
				// Quantity2 below, which are the names mGetRowValues reads back.
				base.oProps.set_Prop("OverrideFormularFieldName", "ProductNumber" + i.ToString());

				bDrawElement(osHTML, lDefProdNoElemID, this);

				if (lDefQuantityElemID > 0)
				{
					base.oProps.set_Prop("OverrideFormularFieldName", "Quantity" + i.ToString());
					bDrawElement(osHTML, lDefQuantityElemID, this);
				}
				// Without a stored object both texts stay empty. With one, each row reads its own
				// ErrorText and InfoText keys.
				if (oDyn != null) sErrorText = oDyn.get_sProp("ErrorText" + i.ToString(), "");
				if (oDyn != null) sInfoText = oDyn.get_sProp("InfoText" + i.ToString(), "");

				if (!string.IsNullOrEmpty(sErrorText))
				{
					// The error list is cleared and then refilled with only this row's message, so
					// the error element drawn next shows row i's text alone.
					this.moPortalInfo.oClientInfo.oErrors.bClear();
					this.moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);
					if (lErrorElemID > 0) this.bDrawElement(osHTML, lErrorElemID);
				}
				// The info element is drawn for every row when it is configured, even when that
				// row's info text is empty.
				if (lInfoElemID > 0)
				{
					Toolfunctions.gbSetInfoText(this.moPortalInfo, sInfoText);
					this.bDrawElement(osHTML, lInfoElemID);
				}
				osHTML.bAppend("</div>");
			}

			osHTML.bAppend("<button type=\"submit\" id=\"" + this.sElementName + "_Button\" "); if (!string.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\" "); osHTML.bAppend(">");
			osHTML.bAppend(gsGetShortText("ButtonText"));
			osHTML.bAppend("</button>");
			osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >");
			osHTML.bAppend("</form>");
			osHTML.bAppend("</div>");

			return true;
		}

		public override bool bExecuteCmd()
		{
			if (!bReadProps())
			{
				return false;
			}

			DynamicObject oDyn = new DynamicObject();

			string sErrorText = gsGetShortText("ErrorText");
			string sInfoText = gsGetShortText("InfoText");
			
			// Rows is not clamped here. With 0 or less, both row loops below run zero times, so
			// nothing is checked or added.
			int lRows = base.oProps.get_lProp("Rows", 0);

			if (string.IsNullOrEmpty(sErrorText)) sErrorText = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Artikel unbekannt", this.moPortalInfo.sLanguage);

			string sVal = string.Empty;
			// The last two posted entries are skipped by position, whatever their names. Every
			// other value passes through gbRemoveXSS before it is stored under its form key.
			for (int i = 0; i <= this.moPortalInfo.oRequest.Form.Count - 2; i++) //-2, da txtWebPortalCmd und txtWebFormID enthalten sind
			{
				sVal = this.moPortalInfo.oRequest.Form[i];
				StringFunctions.gbRemoveXSS(ref sVal);
				oDyn.set_Prop(this.moPortalInfo.oRequest.Form.Keys[i], sVal);
			}

			//Erst testen, ob sich alle Artikelnummern finden lassen
			string sProductNumber = string.Empty;
			string sQuantity = string.Empty;
			bool bFoundError = false;
			// The first pass only checks rows and records results. Each row's ErrorText, InfoText,
			// ProductID and VariantID keys are reset first, so values with those names in the
			// posted form are overwritten.
			for (int i = 1; i <= lRows; i++)
			{
				oDyn.set_Prop("ErrorText" + i.ToString(), "");
				oDyn.set_Prop("InfoText" + i.ToString(), "");
				oDyn.set_Prop("ProductID" + i.ToString(), 0);
				oDyn.set_Prop("VariantID" + i.ToString(), 0);

				string sRowErrorText = "";
				mGetRowValues(oDyn, i, out sProductNumber, out sQuantity, out sRowErrorText);

				// A row with an empty product number is skipped. It causes no error and adds
				// nothing.
				if (!string.IsNullOrEmpty(sProductNumber))
				{
					int lProductID = 0, lVariantID = 0;
					lProductID = mlGetProductID(base.oProps, sProductNumber, out lVariantID);

					//Fehlermeldung bzw. Infomeldung anzeigen
					if (lProductID == 0)
					{
						oDyn.set_Prop("ErrorText" + i.ToString(), sErrorText);
						bFoundError = true;
					}
					else
					{
						oDyn.set_Prop("InfoText" + i.ToString(), sInfoText);
						oDyn.set_Prop("ProductID" + i.ToString(), lProductID);
						oDyn.set_Prop("VariantID" + i.ToString(), lVariantID);
					}
				}
			}

			// Adding is all-or-nothing. For example, with three rows where row 2 is unknown, rows
			// 1 and 3 are not added either, and all three rows keep their results for bDraw.
			if (!bFoundError)
			{
				int lCartType = base.oProps.get_lProp("CartType", 0);
				if (lCartType == 0) lCartType = 1;

				int lProductID, lVariantID;
				decimal cQuantity;
                
				for (int i = 1; i <= lRows; i++)
				{
					lProductID = oDyn.get_lProp("ProductID" + i.ToString(), 0);
					lVariantID = oDyn.get_lProp("VariantID" + i.ToString(), 0);
					if (lProductID > 0)
					{
						// A missing, zero or negative quantity becomes 1. The position id returned
						// by glAddProduct is not checked.
						cQuantity = oDyn.get_cProp("Quantity" + i.ToString(), 0m);
						if (cQuantity <= 0) cQuantity = 1;
						ShopFunctions.glAddProduct(this.moPortalInfo, lProductID, lVariantID, cQuantity, lCartType, false, string.Empty, this.moPage.lPageID);
					}
				}
				// On success the stored values are cleared, so the next bDraw shows empty rows
				// without messages.
				this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
				this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", null);
			}
			else
			{
				this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
				this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDyn);
				// The stored oDyn keeps the posted numbers and the per-row messages while the user
				// is sent back to this page.
				this.moPortalInfo.lTargetPage = base.lPageID;
			}
			return true;
		}

		//Ermittelt im 'sProductNumber'-Feld das sinnvollste enthaltene Feld
		//-> zuerst interne Nr., dann Hersteller-Nr., dann EAN-Nr.
		private int mlGetProductID(DynamicObject oProps, string sProductNumber, out int lVariantID)
		{
			int lProductID = 0;
			lVariantID = 0;
			
			if (oProps.get_bProp("UseProductNumber", false))
				lProductID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + Extensions.gs2Sql(sProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lProductID == 0 && oProps.get_bProp("UseManufacturerNumber", false))
				lProductID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "ProductID", "tdProducts", "ManufacturerNumber=" + Extensions.gs2Sql(sProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lProductID == 0 && oProps.get_bProp("UseEANNumber", false))
				lProductID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "ProductID", "tdProducts", "EANNumber=" + Extensions.gs2Sql(sProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lProductID == 0 && oProps.get_bProp("UseVariantEANNumber", false))
			{
				FastRecordset oFrs = DataMethods.gfrsGetFastRecordset(this.moPortalInfo.oClientInfo, "ProductID, VariantID", "tdProductVariants", "EANNumber=" + Extensions.gs2Sql(sProductNumber), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (!oFrs.EOF)
				{
					lProductID = oFrs[0].lValue;
					lVariantID = oFrs[1].lValue;
				}
			}

			if (lProductID != 0 && !DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "ProductID", "tdWebShopProducts", "ProductID=" + lProductID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
			{
				lProductID = 0;
				lVariantID = 0;
			}

			return lProductID;
		}

		/// <summary>
		/// A key that is missing from oDyn comes back as an empty string.
		/// </summary>
		private void mGetRowValues(DynamicObject oDyn, int lRow, out string sProductNumber, out string sQuantity, out string sErrorText)
		{
			sProductNumber = oDyn.get_sProp("ProductNumber" + lRow.ToString(), "");
			sQuantity = oDyn.get_sProp("Quantity" + lRow.ToString(), "");
			sErrorText = oDyn.get_sProp("ErrorText" + lRow.ToString(), "");
		}

		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "ButtonText", "Alles in den Warenkorb", false);
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "ErrorText", "Artikelnummer nicht gefunden", false);
			// "✓" is the default info text shown next to a row whose number was found.
			EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "InfoText", "✓", false);
			// "-1" turns UseProductNumber on for a newly inserted element.
			EditTools.gbSetElementPropertyValue(oClientInfo, this.mlElementID, "UseProductNumber", "-1");
			return true;
		}
	}
}
