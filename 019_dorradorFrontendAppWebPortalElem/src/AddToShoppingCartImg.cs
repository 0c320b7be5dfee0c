using System;
using dorrador.Sys.Data;
using wfSysMain = dorrador.Sys.Main;
using wfSysData = dorrador.Sys.Data;
using wfToolkit = dorrador.Sys.Tools;
using wfToolkitStrings = dorrador.Sys.Tools.StringFunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	/// <summary>
	/// Formelement zum Einfügen eines Artikels in den Warenkorb (als Bild)
	/// </summary>
	public class AddToShoppingCartImg : WebPortal.Base.WPElement
	{
		// zeichnet das Element
		public override bool bDraw(wfToolkit.FastString osHTML)
		{
			string sLink;
			string sClass;
			string sClassImg;
			string sImagePath = "";
			string sWidth;
			string sHeight;
			string sAltText;
			string sTitleText;
			string sAfterText;
			int lProductID = 0;
			int lVariantID = 0;
			bool bNoID;

			// Eigenschaften lesen
			if (!bReadProps()) return false;

			wfToolkit.DynamicObject oProps = base.oProps;
			sClass = oProps.get_sProp("WPFormatExt", "");
			if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");
			sClassImg = oProps.get_sProp("WPFormatImgExt", "");
			if (sClassImg.bIsNullOrEmpty()) sClassImg = oProps.get_sProp("ClassImg", "");
			string sImageToAddToCartPath;
			sImageToAddToCartPath = oProps.get_sProp("ImagePath", "");
			sWidth = oProps.get_sProp("Width", "");
			sHeight = oProps.get_sProp("Height", "");
			bNoID = oProps.get_bProp("NoID", false);

			if (sImageToAddToCartPath.bIsNotNullOrEmpty()) sImagePath = WebPortal.Base.Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImageToAddToCartPath;
			string sReturnUrlParam;   // Parameter für URL mit auf der seite zurückzukehren

			// Wird gerade ein Artikel im Warenkorb geändert? falls ja, wird der Artikel überschrieben, falls nicht wird ein neuer hinzugefügt
			if (moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "Name", "") == "ShoppingCartPosID")
			{
				// PosID prüfen -> auf dieser seite zurückkehren unter berücksichtigung der PosID
				int lShoppingCartPosID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID");

				if (lShoppingCartPosID != 0)
				{
					// ShoppingCartItem aus Datenbank holen, um auf Ursprüngliche Position im Warenkorb
					lProductID = wfSysData.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ProductID", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, 0, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					lVariantID = wfSysData.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "VariantID", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, 0, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				}

				sReturnUrlParam = "ShoppingCartPosID=" + lShoppingCartPosID + "&ProductID=" + lProductID + "&VariantID=" + lVariantID;
			}
			else
			{
				// ShoppingCart PosID nicht prüfen
				lProductID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
				sReturnUrlParam = "ShoppingCartPosID=0&ProductID=" + lProductID;
			}

			sLink = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL", false), sReturnUrlParam, lElementID);

			// Zusatztexte aus den String-Eigenschaften des Elements holen
			sAltText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltText", false);
			sTitleText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TitleText", false);
			sAfterText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AfterText", false);

			// Ausgabe
			osHTML.bAppend("<a " );
			if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "\"");
			if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
			if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");
			osHTML.bAppend(">");
			osHTML.bAppend("<img ");
			if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "Img\"");
			if (sClassImg.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassImg + "\"");
			if (sImagePath.bIsNotNullOrEmpty()) osHTML.bAppend( " src=\"" + sImagePath + "\"");
			if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend( " width=\"" + sWidth + "\"");
			if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");
			if (sAltText.bIsNotNullOrEmpty())
			{
				// Anführungszeichen ersetzen, sonst wird das ALT-Attribut unvollständig ausgegeben
				sAltText = wfToolkitStrings.Replace(sAltText, "\"", "&quot;", true);
				osHTML.bAppend(" alt=\"" + sAltText + "\"");
			}
			if (sTitleText.bIsNotNullOrEmpty())
			{
				// Anführungszeichen ersetzen, sonst wird das TITLE-Attribut unvollständig ausgegeben
				sTitleText = wfToolkitStrings.Replace(sTitleText, "\"", "&quot;", true);
				osHTML.bAppend(" title=\"" + sTitleText + "\"");
			}
			if (moPortalInfo.bXHTML) osHTML.bAppend(" /");
			osHTML.bAppend(">");
			if (!string.IsNullOrEmpty(sAfterText)) osHTML.bAppend(sAfterText);
			bDrawChildElements(osHTML);
			osHTML.bAppend("</a>" + wfToolkitStrings.vbCrLf());
			return true;
		}

		// führt das Commando aus (z.b. Weiterleitung auf eine Seite)
		public override bool bExecuteCmd()
		{
			int lProductID;
			int lVariantID;
			int lCartType;
			int lPosID;
			decimal cQuantity;
			bool bIsUpdate = false;

			if (!bReadProps()) return false;

			// Standardmenge lesen
			bool bForceSalesMinQuantity = oProps.get_bProp("ForceSalesMinQuantity", false);

			// Standardvariante wählen?
			bool bSetDefaultVariante = oProps.get_bProp("DefaultVariante", false);

			// Test, ob man eingeloggt sein muß
			if (moProps.get_bProp("LoginRequired", false))
			{
				// nicht eingeloggt?
				if (!moPortalInfo.oLogInInfo.bLoggedIn)
				{
					string sErrText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "TextLoginRequired", false);
					if (sErrText.bIsNullOrEmpty()) sErrText = wfSysMain.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte melden Sie sich an, um einen Artikel in den Warenkorb zu legen.", moPortalInfo.sLanguage);
					moPortalInfo.oClientInfo.oErrors.bAdd(sErrText);
					return false;
				}
			}

			// Relevanten Warenkorb-Typ prüfen
			lCartType = oProps.get_lProp("CartType", 0);
			if (lCartType == 0) lCartType = 1;

			// WebShopID merken im WebPortalParam
			int lWebshopID = oProps.get_lProp("WebshopID", 0);
			if (lWebshopID > 0) WebPortal.Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "Shop_CurrentShopID", lWebshopID);

			// PosID aus URL holen, bei Positionsbearbeitung
			lPosID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID");
			if (lPosID != 0)
			{
				// Update Position when existing
				bIsUpdate = true;
				cQuantity = wfSysData.DataMethods.gcGetDBValue(moPortalInfo.oClientInfo, "Quantity", "tdWPShoppingCartPos", "PosID=" + lPosID, 0M, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);

				// if this is not set (or not existing, set quantity to 1
				if (cQuantity == 0M) cQuantity = 1M;
			}
			else
			{
				// if this not set, set quantity to 1
				cQuantity = 1M;
			}

			// ProduktID aus URL holen
			lProductID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");

			// Variante aus URL holen
			lVariantID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID");

			// prüfen, ob die Variante tatsächlich zum Produkt gehört
			if (lVariantID > 0)
			{
				if (!wfSysData.DataMethods.gbDBExists(moPortalInfo.oClientInfo, "VariantID", "tdProductVariants", "VariantID=" + lVariantID + " AND ProductID=" + lProductID, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient))
					lVariantID = 0;
			}

			// keine Variante? Standardvariante wählen?
			if (lVariantID <= 0)
			{
				if (bSetDefaultVariante) lVariantID = WebPortal.Shop.ProductFunctions.glGetDefaultVariantID(moPortalInfo, lProductID);
				if (lVariantID == -1) lVariantID = 0;
			}

			// Menge nach Artikelmindestmenge ermitteln
			if (bForceSalesMinQuantity)
			{
				int lTemplateCustomerID = WebPortal.Shop.ProductFunctions.glGetTemplateCustomer(moPortalInfo);
				decimal cMinQuantity = WebPortal.Shop.ShopFunctions.gcGetProductMinQuantity(moPortalInfo, lTemplateCustomerID, lProductID);
				if (cMinQuantity > 0 && cQuantity < cMinQuantity)
				{
					decimal cBundleQty = WebPortal.Shop.ShopFunctions.gcGetProductBundleQuantity(moPortalInfo, lProductID);
					if (cBundleQty > 0)
					{
						// überschreiben mit der Staffelmenge aus der DB!
						cQuantity = cBundleQty;
						while (cQuantity < cMinQuantity)
						{
							cQuantity = cQuantity + cBundleQty;
						}
					}
					else
					{
						cQuantity = cMinQuantity;
					}
				}
			}

			// produkt in den warenkorb legen
			int lNewPosID = 0;
			if (lProductID != 0) lNewPosID = WebPortal.Shop.ShopFunctions.glAddProduct(moPortalInfo, lProductID, lVariantID, cQuantity, lCartType, false, string.Empty, moPage.lPageID);

			// ist ein Warenkorb-Typ zum Entfernen eingestellt, wird die Artikel Position aus dem anderen Warenkorb gelöscht.
			int lCartTypeRemove = oProps.get_lProp("CartTypeRemove", 0);
			if (lCartTypeRemove != 0 && lProductID != 0)
			{
				int lCartID = WebPortal.Shop.ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, lCartTypeRemove);
				if (lCartID != 0 && lPosID == 0) lPosID = wfSysData.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "PosID", "tdWPShoppingCartPos", "ShoppingCartID=" + lCartID + " AND ProductID=" + lProductID + " AND VariantID=" + lVariantID, 0, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lPosID != 0)
				{
					if (bIsUpdate)
					{
						wfToolkit.DynamicObject oEvArgs;
						oEvArgs = new wfToolkit.DynamicObject();
						oEvArgs.set_Prop("PortalInfo", moPortalInfo);
						oEvArgs.set_Prop("SourcePosID", lPosID);
						oEvArgs.set_Prop("TargetPosID", lNewPosID);
						wfSysMain.SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "MoveCartPos", "", oEvArgs);
					}

					WebPortal.Shop.ShopFunctions.gbRemovePos(moPortalInfo, lPosID);
				}
			}

			// Zielseite
			int lPageID = oProps.get_lProp("TargetPage", 0);
			if (lPageID != 0) moPortalInfo.lTargetPage = lPageID;
			return true;
		}
	}
}
