using dorrador.Sys.Data;
using wfSysData = dorrador.Sys.Data;
using wfToolkit = dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	/// <summary>
	/// Formelement zum löschen des Warenkorbs
	/// </summary>
	public class ClearShoppingCart : WebPortal.Base.WPElement
	{
		// zeichnet das Element
		public override bool bDraw(wfToolkit.FastString osHTML)
		{
			string sText;
			string sLink;
			string sClass;

			if (!bReadProps()) return false;

			wfToolkit.DynamicObject oProps = base.oProps;
			sClass = oProps.get_sProp("WPFormatExt", "");
			if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");
			sText = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text", false);

			// Link zur aktuellen Seite
			string sParams = "ShoppingCartID=" + WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartID").ToString();
			sLink = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, sParams, lElementID);

			// Ausgabe
			osHTML.bAppend("<a href=\"" + sLink + "\" " );
			osHTML.bAppend(" id=\"" + sElementName + "\"");
			if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
			osHTML.bAppend(">");
			osHTML.bAppend(sText);
			osHTML.bAppend("</a>");
			return true;
		}

		// führt das Commando aus (z.b. Weiterleitung auf eine Seite)
		public override bool bExecuteCmd()
		{
			if (!bReadProps()) return false;

			// Warenkorb löschen (der WPParam der CurrentShoppingCart muss schon gefüllt sein)
			bool bRetVal = WebPortal.Shop.ShoppingCartFunctions.gbClearShoppingCart(moPortalInfo, WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartID"));
			if (bRetVal)
			{
				int lPageID = oProps.get_lProp("TargetPage", 0);
				if (lPageID != 0) moPortalInfo.lTargetPage = lPageID;
			}
			return bRetVal;
		}

		// Funktion wird aufgerufen, nachdem ein neues Element erzeugt wurde
		// Voreinstellungen von Parametern beim Erzeugen eines leeren Elements können hier eingestellt werden
		public override bool bOnInsertNewElement(wfSysData.ClientInfo oClientInfo)
		{
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Warenkorb Leeren", false);
			return true;
		}
	}
}
