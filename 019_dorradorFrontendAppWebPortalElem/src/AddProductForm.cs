/*
 * Renders a one-row order form that posts back to the current page, and handles that post by
 * turning the typed number into a product id and adding that product to the cart. bDraw saves the
 * session's current form record and dynamic values, clears them while child elements are drawn
 * inside the form, and then puts them back. bExecuteCmd tries the product number, the manufacturer
 * number and then the EAN number, each only if its property allows it. It rejects a product that
 * has no tdWebShopProducts row, and on failure it shows a configured error text.
 * bOnInsertNewElement seeds default texts and turns on the product-number lookup.
 */
namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	using dorrador.FrontendApp.WebPortal.Base;
	using dorrador.FrontendApp.WebPortal.Shop;
	using dorrador.FrontendApp.WebPortal.BaseUpdates;
	using dorrador.Sys.Main;
	using dorrador.Sys.Tools;
	using dorrador.Sys.Data;
	using Extensions = dorrador.Sys.Data.Extensions;
	using PublicEnums = dorrador.Sys.Data.PublicEnums;
	
	public class AddProductForm : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sUrl, sLinkText, sClass, sImagePath, sImageURL, sFormClass;
			string sImgTag = "";

			if (!bReadProps())
			{
				return false;
			}

			DynamicObject oProps = this.oProps;
			sClass = oProps.get_sProp("WPFormatButtonExt", "");
			if (Extensions.bIsNullOrEmpty(sClass)) sClass = oProps.get_sProp("ClassButton","");
			sFormClass = oProps.get_sProp("WPFormatFormExt", "");
			if (string.IsNullOrEmpty(sFormClass)) sFormClass = oProps.get_sProp("ClassForm", "");

			sImagePath = oProps.get_sProp("ImagePath", "");
			if (Extensions.bIsNotNullOrEmpty(sImagePath)) sImgTag = Toolfunctions.gsGetImagePath(this.moPortalInfo, true, false) + "/" + sImagePath;

			Recordset oRecord;
			DynamicObject oDyn;
			// The values are read before they are cleared so that the restore at the end of bDraw
			// can put back exactly what was there.
			oRecord = (Recordset)this.moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentRecord", null);
			oDyn = (DynamicObject)this.moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues", null);

			// Clearing both keys means the child elements drawn at bDrawChildElements read null
			// for them, not values left by an enclosing form.
			this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
			this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", null);


			// The form posts to the page that is showing it, so the command is handled on that
			// same page. The SSL property decides the link passed in.
			sUrl = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, base.oProps.get_bProp("SSL", false));
			osHTML.bAppend("<form ");
			if (!string.IsNullOrWhiteSpace(sFormClass)) osHTML.bAppend(" class=\"" + sFormClass + "\" ");
			osHTML.bAppend(" method =\"post\" action=\"" + sUrl + "\">");

			bDrawChildElements(osHTML);

			sLinkText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "AddText", false);
			// When ImagePath is set, an image button replaces the text button and the AddText is
			// not used.
			if (Extensions.bIsNotNullOrEmpty(sImgTag))
			{
				osHTML.bAppend("<input type=\"image\" src=\"" + sImgTag + "\"");
			}
			else
			{
				osHTML.bAppend("<input type=\"submit\" value=\"" + sLinkText + "\"");
			}
			osHTML.bAppend(" id=\"" + this.sElementName + "\"");
			if (Extensions.bIsNotNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\"");
			osHTML.bAppend(">");
			// The posted value is this element's id, sent under the field name txtWebPortalCmd.
			osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >");

			osHTML.bAppend("</form>");

			// Restores the values saved above, so elements drawn after this form see the same
			// session state as before.
			this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", oRecord);
			this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDyn);

			return true;
		}

		public override bool bExecuteCmd()
		{
			int lProductID = 0;
			string sProductNumber;
			int lCartType;
			decimal cQuantity;
			cQuantity = 0m;
			int lNewPosID = 0;

			if (!bReadProps())
			{
				return false;
			}

			// A CartType of 0, or one that is not set, becomes cart type 1.
			lCartType = base.oProps.get_lProp("CartType", 0); 
			if (lCartType == 0) lCartType = 1;
			
			// A Quantity that converts to 0 becomes 1. A negative value passes through unchanged.
			cQuantity = DataTypeFunctions.gcCCur(this.moPortalInfo.oRequest.Form["Quantity"]);
			if (cQuantity == 0) cQuantity = 1;

			sProductNumber = this.moPortalInfo.oRequest.Form["ProductNumber"];

            // The later lookups run only while lProductID is still 0. For example, if the product
            // number finds nothing and UseManufacturerNumber is on, the same input is matched
            // against ManufacturerNumber.
            if (base.oProps.get_bProp("UseProductNumber", false))
                lProductID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + Extensions.gs2Sql(sProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lProductID == 0 && base.oProps.get_bProp("UseManufacturerNumber", false))
                lProductID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "ProductID", "tdProducts", "ManufacturerNumber=" + Extensions.gs2Sql(sProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lProductID == 0 && base.oProps.get_bProp("UseEANNumber", false))
                lProductID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "ProductID", "tdProducts", "EANNumber=" + Extensions.gs2Sql(sProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // A product found in tdProducts still counts as not found unless it also has a row in
            // tdWebShopProducts.
            if (lProductID != 0 && !DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "ProductID", "tdWebShopProducts", "ProductID=" + lProductID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                lProductID = 0;
            }

            // An unknown number returns true, not false. An error is added only if an ErrorText is
            // configured, so with an empty text the failure shows nothing.
            if (lProductID == 0)
            {
                string sErrorText;
                sErrorText = Toolfunctions.gsGetElementText(this.moPortalInfo, base.lElementID, "ErrorText", false);
                if (Extensions.bIsNotNullOrEmpty(sErrorText))
                {
                    this.moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);
                }
                return true;
            }

            // Adds the product with variant 0. A position id of 0 means the add failed, and the
            // method then returns false.
            lNewPosID = ShopFunctions.glAddProduct(this.moPortalInfo, lProductID, 0, cQuantity, lCartType, false, string.Empty, this.moPage.lPageID);
            if (lNewPosID == 0)
            {
                return false;
            }

            string sInfoText;
            sInfoText = Toolfunctions.gsGetElementText(this.moPortalInfo, base.lElementID, "InfoText", false);
            
            if (Extensions.bIsNotNullOrEmpty(sInfoText)) Toolfunctions.gbSetInfoText(this.moPortalInfo, sInfoText);

            // The target page changes only when the TargetPage property is not zero.
            int lTargetPage = base.oProps.get_lProp("TargetPage", 0);
			if (lTargetPage != 0)
			{
				this.moPortalInfo.lTargetPage = lTargetPage;
			}

            return true;
		}

		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			// Default texts are stored as element texts, so they can be edited per element
			// afterwards.
			EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "AddText", "In den Warenkorb", false);
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "ErrorText", "Die angegebene Artikelnummer wurde leider nicht gefunden.", false);
			EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "InfoText", "Der Artikel wurde in den Warenkorb eingefügt.", false);
            EditTools.gbSetElementPropertyValue(oClientInfo, this.mlElementID, "DataSource", "WebShopProducts");
            // The value "-1" is what turns UseProductNumber on, so new elements look up by product
            // number by default.
            EditTools.gbSetElementPropertyValue(oClientInfo, this.mlElementID, "UseProductNumber", "-1");
            return true;
		}
	}
}
