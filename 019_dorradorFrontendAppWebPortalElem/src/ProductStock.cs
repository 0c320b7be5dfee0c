/*
 * Renders a stock-availability label for one product as a single HTML tag. The product comes from
 * the request (Type 0) or from a shopping cart position (Type 1), and a variant is used only if it
 * is enabled and belongs to that product. ProductFunctions.gbGetStockInfo fills the quantities and
 * delivery days, and from them one of four levels is chosen: NotAvail, Unknown, Avail or Low. The
 * level selects both the element text and the CSS class, and the text's $1 and $2 placeholders are
 * then filled in. bOnInsertNewElement stores the default texts for the four keys that bDraw reads.
 */
using System;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	public class ProductStock : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sText;
			string sClass = "";
			int lProductID = 0;
			int lVariantID = 0;
			int lCalcType;
			int lType;
			string sTag;
			decimal cQuantityReal;
			decimal cQuantityMin;
			int lBaseDecimals;
			string sLevel;
			bool bStockKnown;
			int lDeliveryDays;
			int lShoppingCartPosID = 0;

			if (!bReadProps())
				return false;

			lCalcType = oProps.get_lProp("CalcType");
			lType = oProps.get_lProp("Type");
			sTag = oProps.get_sProp("HTMLTag", "");
			bool bNoID = oProps.get_bProp("NoID", false);

			// An empty HTMLTag falls back to the portal's label tag, while the value "-" clears
			// the tag name.
			if (string.IsNullOrEmpty(sTag))
				sTag = moPortalInfo.sLabelTag;
			else if (sTag == "-")
				sTag = "";


			// Type 0 reads the product from the portal parameter, and Type 1 reads it from the
			// cart position row. Any other Type leaves the product at 0, so nothing is drawn.
			if (lType == 0)
				lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
			else if (lType == 1)
			{
				lShoppingCartPosID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID");
				if (lShoppingCartPosID > 0)
					lProductID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ProductID", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, 0);
			}

			// With no product, the method returns true with no output, so the element renders
			// empty instead of failing the page.
			if (lProductID == 0)
				return true;

			if (oProps.get_bProp("WithVariants"))
			{
				if (lType == 0)
					lVariantID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID");
				else if (lType == 1)
					lVariantID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "VariantID", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, 0);

				// A variant is kept only if it is positive and exists for this product in
				// tdProductVariants; otherwise stock is read at product level (0).
				if (lVariantID <= 0)
					lVariantID = 0;
				else if (!DataMethods.gbDBExists(moPortalInfo.oClientInfo, "ProductID", "tdProductVariants",
												 "ProductID=" + lProductID + " AND VariantID=" + lVariantID))
					lVariantID = 0;
			}

			// These values are passed by ref, so they must be assigned before the call; they also
			// serve as defaults if the call sets nothing.
			cQuantityReal = 0;
			cQuantityMin = 0;
			lDeliveryDays = 0;
			bStockKnown = false;

			ProductFunctions.gbGetStockInfo(moPortalInfo, lProductID, lVariantID, lCalcType,
				ref cQuantityReal, ref cQuantityMin, ref lDeliveryDays, ref bStockKnown);


			// For example, unknown stock with quantity 0 and 5 delivery days gives NotAvail, and
			// the same case with 0 days gives Unknown. Stock of 3 against a minimum of 5 gives
			// Low, and 5 against 5 gives Avail. Unknown stock with a positive quantity falls
			// through to the min comparison.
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

			// BaseDecimals is queried only when $2 appears, so the quantity is formatted with the
			// product's own decimal places. Texts without $2 need no extra lookup.
			if (sText.Contains("$2"))
			{
				lBaseDecimals = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "BaseDecimals", "tdProducts", "ProductID=" + lProductID);
				sText = sText.Replace("$2", DataTypeFunctions.gsFormatNumber(cQuantityReal, lBaseDecimals));
			}


			// Style

			sClass = oProps.get_sProp("WPFormat" + sLevel + "Ext", "");
			if (sClass.bIsNullOrEmpty())
				sClass = oProps.get_sProp("Class" + sLevel, "");

			osHTML.bAppend("<", sTag, " ");
			if (!bNoID)
				osHTML.bAppend(" id=\"" + sElementName + "\"");
			if (sClass.bIsNotNullOrEmpty())
				osHTML.bAppend(" class=\"" + sClass + "\"");
			osHTML.bAppend(">");

			osHTML.bAppend(sText);

			osHTML.bAppend("</", sTag, ">", StringFunctions.vbCrLf());

			return true;
		}

		/// <summary>
		/// Stores translatable defaults for the four text keys bDraw selects by level; TextNotAvail
		/// carries the $1 placeholder for delivery days.
		/// </summary>
		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextAvail", "verfügbar");
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextLow", "nur noch wenige Artikel verfügbar");
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextNotAvail", "nicht auf Lager, Lieferzeit ca. $1 Tage");
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextUnknown", "Lieferzeit auf Anfrage");
			return true;
		}
	}
}
