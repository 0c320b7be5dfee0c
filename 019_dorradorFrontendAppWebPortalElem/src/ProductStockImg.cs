/*
 * Shows a product's stock level as an image instead of a text tag. The product, variant and level
 * are resolved the same way as in ProductStock: from the request or a cart position, with the
 * variant checked against tdProductVariants, and with gbGetStockInfo deciding between NotAvail,
 * Unknown, Avail and Low. The level picks both an element text and an Image<Level> property. The
 * image is placed under the portal image path, and the text becomes the alt and title attributes.
 * Width, height and one class that does not depend on the level come from the element properties.
 * bOnInsertNewElement stores the default texts for the four keys that bDraw reads.
 */
using System;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	public class ProductStockImg : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sText;
			string sClass = "";
			int lProductID = 0;
			int lVariantID = 0;
			int lCalcType;
			string sImage;
			DynamicObject oProps;
			string sWidth;
			string sHeight;
			int lType;
			bool bNoID;
			decimal cQuantityReal;
			decimal cQuantityMin;
			int lDeliveryDays;
			bool bStockKnown;
			int lBaseDecimals;
			string sLevel;
			int lShoppingCartPosID = 0;

			if (!bReadProps())
				return false;

			oProps = this.oProps;
			// Unlike the text variant, the class here is the same for every level: WPFormatExt,
			// falling back to Class.
			sClass = oProps.get_sProp("WPFormatExt");
			if (sClass.bIsNullOrEmpty())
				sClass = oProps.get_sProp("Class");

			lType = oProps.get_lProp("Type");
			sWidth = oProps.get_sProp("Width");
			sHeight = oProps.get_sProp("Height");
			lCalcType = oProps.get_lProp("CalcType");
			bNoID = oProps.get_bProp("NoID", false);

			// Type 0 takes the product from the portal parameter, and Type 1 takes it from the
			// shopping cart position. Any other Type leaves it at 0.
			if (lType == 0)
				lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
			else if (lType == 1)
			{
				lShoppingCartPosID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID");
				if (lShoppingCartPosID > 0)
					lProductID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ProductID", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, 0);
			}

			// Without a product, the method returns true and writes no img tag at all.
			if (lProductID == 0)
				return true;

			if (oProps.get_bProp("WithVariants"))
			{
				if (lType == 0)
					lVariantID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID");
				else if (lType == 1)
					lVariantID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "VariantID", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, 0);


				// Non-positive variants, and variants not registered for this product, fall back
				// to 0, which means product-level stock.
				if (lVariantID <= 0)
					lVariantID = 0;
				else if (!DataMethods.gbDBExists(moPortalInfo.oClientInfo, "ProductID", "tdProductVariants",
												 "ProductID=" + lProductID + " AND VariantID=" + lVariantID))
					lVariantID = 0;
			}


			// These are initialized because they are passed by ref to gbGetStockInfo and keep
			// these values if it sets nothing.
			cQuantityReal = 0;
			cQuantityMin = 0;
			lDeliveryDays = 0;
			bStockKnown = false;

			ProductFunctions.gbGetStockInfo(moPortalInfo, lProductID, lVariantID, lCalcType,
				ref cQuantityReal, ref cQuantityMin, ref lDeliveryDays, ref bStockKnown);


			// For example, unknown stock with 0 quantity and 3 delivery days selects NotAvail
			// (TextNotAvail and ImageNotAvail), and with 0 days it selects Unknown. A quantity
			// below the minimum gives Low, and otherwise the result is Avail.
			if (!bStockKnown && cQuantityReal <= 0)
			{
				if (lDeliveryDays > 0)
				{
					sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextNotAvail", false);
					sLevel = "NotAvail";
				}
				else
				{
					sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextUnknown", false);
					sLevel = "Unknown";
				}
			}
			else if (cQuantityReal >= cQuantityMin)
			{
				sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextAvail", false);
				sLevel = "Avail";
			}
			else
			{
				sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextLow", false);
				sLevel = "Low";
			}

			// Textzeilen

			sText = StringFunctions.Replace(sText, "$1", lDeliveryDays, true);

			// The product's BaseDecimals is fetched only when $2 is present, so the quantity shows
			// with the product's decimal places.
			if (sText.Contains("$2"))
			{
				lBaseDecimals = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "BaseDecimals", "tdProducts", "ProductID=" + lProductID);
				sText = sText.Replace("$2", DataTypeFunctions.gsFormatNumber(cQuantityReal, lBaseDecimals));
			}


			// Bild			

			sImage = oProps.get_sProp("Image" + sLevel);
			// The level-specific file name is appended to the portal image path, e.g. ImageLow
			// "low.png" becomes "<image path>/low.png".
			sImage = Toolfunctions.gsGetImagePath(moPortalInfo, true) + "/" + sImage;

			osHTML.bAppend("<img ");
			if (!bNoID)
				osHTML.bAppend(" id=\"" + sElementName + "\"");
			if (sClass.bIsNotNullOrEmpty())
				osHTML.bAppend(" class=\"" + sClass + "\"");
			if (sImage.bIsNotNullOrEmpty())
				osHTML.bAppend(" src=\"" + sImage + "\"");
			if (sWidth.bIsNotNullOrEmpty())
				osHTML.bAppend(" width=\"" + sWidth + "\"");
			if (sHeight.bIsNotNullOrEmpty())
				osHTML.bAppend(" height=\"" + sHeight + "\"");
			if (sText.bIsNotNullOrEmpty())
			{
				// Double quotes become &quot; so that the text cannot end the alt and title
				// attributes, which both get the same text.
				sText = sText.Replace("\"", "&quot;");
				osHTML.bAppend(" alt=\"" + sText + "\"");
				osHTML.bAppend(" title=\"" + sText + "\"");
			}
			// In XHTML mode the img tag is written self-closing.
			if (moPortalInfo.bXHTML)
				osHTML.bAppend(" /");
			osHTML.bAppend(">", StringFunctions.vbCrLf());

			return true;
		}

		/// <summary>
		/// Stores the four default texts bDraw chooses by level; they end up as alt and title text
		/// here.
		/// </summary>
		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextAvail", "verfügbar");
			EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextLow", "nur noch wenige Artikel verfügbar");
			EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextNotAvail", "nicht auf Lager, Lieferzeit ca. $1 Tage");
			EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextUnknown", "Lieferzeit auf Anfrage");
			return true;
		}
	}
}
