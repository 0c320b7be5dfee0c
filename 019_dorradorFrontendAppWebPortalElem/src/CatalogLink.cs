using dorrador.Sys.Data;
using wfSysData = dorrador.Sys.Data;
using wfToolkit = dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	/// <summary>
	/// Formelement für Link auf die Warengruppe
	/// </summary>
	public class CatalogLink : WebPortal.Base.WPElement
	{
		// zeichnet das Element
		public override bool bDraw(wfToolkit.FastString osHTML)
		{
			string sClass;
			int lTargetPageID;  // Zielseite als Link
			string sLink;
			bool bNewWindow;    // in neuem Fenster öffnen
			int lCatalogType;
			int lCatalogID;     // CatalogID aus Dropdown
			int lImageType;     // Artikelbild aus Feld eines Artikels
			string sImagePath;  // imagepath
			string sText;
			string sImageWidth, sImageHeight;
			

			// Eigenschaften lesen
			if (!bReadProps()) return false;

			wfToolkit.DynamicObject oProps = base.oProps;
			sClass = oProps.get_sProp("WPFormatExt", "");
			if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");
			lTargetPageID = oProps.get_lProp("PageID", 0);
			sLink = oProps.get_sProp("Link", "");
			string sAnchor = oProps.get_sProp("Anchor", "");
			bNewWindow = oProps.get_bProp("NewWindow", false);
			lCatalogType = oProps.get_lProp("CatalogType", 0);
			lCatalogID = oProps.get_lProp("CatalogID", 0);
			lImageType = oProps.get_lProp("ImageFromCatalog", 0);
			sImageWidth = oProps.get_sProp("ImageWidth", "");
			sImageHeight = oProps.get_sProp("ImageHeight", "");
			sImagePath = oProps.get_sProp("ImagePath", "");

			// kein Warengruppen-Typ? Start-Warengruppe des Shops
			int lWebshopID;
			if (lCatalogType == 0)
			{
				// Shop-StartCatalog holen
				lWebshopID = WebPortal.Shop.ShopFunctions.glGetCurrentShopID(moPortalInfo);
				lCatalogID = wfSysData.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + lWebshopID, 0, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			}
			else if (lCatalogType == 1)
			{
				// nichts muss hier nochmal ermittelt werden
			}
			else if (lCatalogType == 2)
			{
				// übergeordnete Warengruppe
				lCatalogID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
				string sTree = wfSysData.DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID, "", wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (sTree.Length < 6)
				{
					lCatalogID = 0;
				}
				else
				{
					string sCatalogTree = "LEN(CatalogTree)=" + (sTree.Length - 5);
					sCatalogTree = wfSysData.DataTools.gsClauseAnd(sCatalogTree, "LEFT(CatalogTree," + (sTree.Length - 5) + ")=" + wfSysData.DataTools.gsStr2Sql(wfToolkit.StringFunctions.Left(sTree, sTree.Length - 5)));
					lCatalogID = wfSysData.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogs", sCatalogTree, 0, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				}
			}
			else if (lCatalogType == 3)
			{
				// immer zur Startseite
				lCatalogID = 0;
			}
			else if (lCatalogType == 4)
			{
				// Link auf aktuelle Warengruppe
				lCatalogID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
			}

			// Warengruppenbild betimmen
			// if not set, take live image from catalog
			int lDocumentID = 0;
			switch (lImageType)
			{
				case 0:
					if (!string.IsNullOrEmpty(sImagePath)) sImagePath = WebPortal.Base.Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImagePath;
					break;

				case 1:
					// Bild aus Verzeichnis (klein)
					lDocumentID = 0;
					if (lCatalogID > 0) lDocumentID = wfSysData.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "DocumentIDSmall", "tdProductCatalogs", "CatalogID=" + lCatalogID, 0, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					break;

				case 2:
					// Bild aus Verzeichnis (groß)
					lDocumentID = 0;
					if (lCatalogID > 0) lDocumentID = wfSysData.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "DocumentIDLarge", "tdProductCatalogs", "CatalogID=" + lCatalogID, 0, wfSysData.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					break;
			}

			if (lDocumentID > 0)
			{
				// Document (Bild) aus Warengruppen-Verzeichnis gefunden
				bool bSSL = false;
				bool bRelative = true;
				if (moPortalInfo.bUseAbsoluteLinks)
				{
					bSSL = moPortalInfo.bSSL;
					bRelative = false;
				}

				string sNewWinDimAndScaling = "";
				sImagePath = WebPortal.Base.Toolfunctions.gsGetDocumentPortalPath(moPortalInfo, bSSL, lDocumentID, false, "", ref sNewWinDimAndScaling, "", bRelative);
			}
			else if (lImageType > 0)
			{
				// find for all cases (by type or dropdown: don't fall back to file-path here, but set empty)
				sImagePath = string.Empty;
			}

			// Link erstellen
			sText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text", false);

			// Webseiten-Link
			if (lTargetPageID != 0)
			{
				string sParams = string.Empty;
				if(lCatalogID == 0) sParams = "CurrentCatalogID=0";
				sLink = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, lTargetPageID, 0, false, sParams, 0, 0, lCatalogID);
			}

			// ergänzen: Wenn ein # am Anfang im Link steht, wird es als Anker angezeigt
			if (wfToolkit.StringFunctions.Left(sAnchor, 1) == "#") sLink = sLink + sAnchor;

			// Link ausgeben
			string sElem = "a";
			osHTML.bAppend("<" + sElem + " ");
			osHTML.bAppend(" id=\"" + sElementName + "\"");
			if (string.IsNullOrEmpty(sImagePath))
			{
				if (!string.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\"");
			}

			if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");
			if (bNewWindow) osHTML.bAppend(" target=\"_blank\" ");
			osHTML.bAppend(">");

			if (string.IsNullOrEmpty(sImagePath))
			{
				osHTML.bAppend(sText);
			}
			else
			{
				osHTML.bAppend("<img id=\"" + sElementName + "_img\" ");
				osHTML.bAppend(" src=\"" + sImagePath + "\" ");
				if (!string.IsNullOrEmpty(sImageWidth)) osHTML.bAppend(" width=\"" + sImageWidth + "\" ");
				if (!string.IsNullOrEmpty(sImageHeight)) osHTML.bAppend(" height=\"" + sImageHeight + "\" ");
				if (!string.IsNullOrEmpty(sText)) osHTML.bAppend(" alt=\"" + sText + "\" ");
				if (!string.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\"");
				osHTML.bAppend("></img>");
			}

			osHTML.bAppend("</" + sElem + ">" + wfToolkit.StringFunctions.vbCrLf());
			return true;
		}

		// Funktion wird aufgerufen, nachdem ein neues Element erzeugt wurde
		// Voreinstellungen von Parametern beim Erzeugen eines leeren Elements können hier eingestellt werden
		public override bool bOnInsertNewElement(wfSysData.ClientInfo oClientInfo)
		{
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Link", false);
			return true;
		}
	}
}
