/*
 * Renders a link, as text or an image, that switches the portal to one language, and applies the
 * switch when its command runs. bDraw sets the portal language to the target for a moment so the
 * page link is built in that language. It keeps the product, catalog or text context chosen by the
 * page's LogValueID, and lets WPElement_SetLanguage GetPageLink handlers rewrite the link. It then
 * restores the previous language before writing the anchor. bExecuteCmd passes the SetLanguage
 * parameter to the portal's SetLanguage.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SetLanguage
	//------------------------------------------------------
	public class SetLanguage : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sClass = "";
			string sClassActive = "";
			bool bIsActive = false;

			string sLink = "";
			int lPageID = 0;
			string sLanguage = "";
			string sLangCurr = "";
			//SetLanguage=04
			string sLanguageLink = "";
			
			string sT = "";
			string sI = "";
			string sX = "";
			string sImageWidth ="";
			string sImageHeight ="";
			string sImageClass = "";

			if (! bReadProps()) return false;
			//General
			lPageID = this.oProps.get_lProp("PageID", (int)0);
			sLanguage = this.oProps.get_sProp("Language", "");
			sI = this.oProps.get_sProp("ImagePath", "");
			sImageWidth = this.oProps.get_sProp("Width", "");
			sImageHeight = this.oProps.get_sProp("Height", "");
			//Format
			sClass = this.oProps.get_sProp("WPFormatExt", "");
			if (Extensions.bIsNullOrEmpty(sClass)) sClass = this.oProps.get_sProp("Class", "");
			sClassActive = this.oProps.get_sProp("WPFormatActiveExt", "");
			if (Extensions.bIsNullOrEmpty(sClassActive)) sClassActive = this.oProps.get_sProp("ClassActive", "");
			sX = this.oProps.get_sProp("ImagePathActive", "");
			sImageClass = this.oProps.get_sProp("WPFormatImgExt", "");
			if (Extensions.bIsNullOrEmpty(sImageClass)) sImageClass = this.oProps.get_sProp("ClassImg", "");

			//-------------
			sLanguageLink =  "SetLanguage=" + sLanguage;

			// PageID 0 makes the link point back to the current page.
			if (lPageID == 0) lPageID = moPage.lCurrentPageID;
			//the Language set by the current element, not the first element before has to be used for the link-build
			if (Extensions.bIsNullOrEmpty(sLanguage)) sLanguage = this.moPortalInfo.sLanguage;

			//If no ActiveImagePath set, use InactiveImagePath as well
			if (Extensions.bIsNullOrEmpty(sX)) sX = sI;

			//Change current, cause the link has to be generated with definite language
			if (this.moPortalInfo.sLanguage == sLanguage) bIsActive = true;
			// The active image replaces the normal one only when this element's language is
			// already the portal language. ImagePathActive falls back to ImagePath, so without it
			// both states show the same image.
			if (bIsActive) sI = sX;

			// The current language is saved and the target set before building the link, because
			// link generation reads the portal language. It is put back after the event handlers
			// have run.
			sLangCurr = this.moPortalInfo.sLanguage;
			this.moPortalInfo.sLanguage = sLanguage;

			int lProdID = 0;
			int lCatalogID = 0;
			int lTextID = 0;
			int PageLogValueID = Toolfunctions.glGetPageSetting(this.moPortalInfo, lPageID, "LogValueID");
			// LogValueID 3, 4 and 5 choose which context ID the link keeps: ProductID,
			// CurrentCatalogID or TextID. Any other value keeps none.
			switch (PageLogValueID)
			{
				case 3:
					lProdID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "ProductID");
					break;
				case 4:
					lCatalogID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CurrentCatalogID");
					break;
				case 5:
					lTextID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "TextID");
					break;
			}
			// If one of those IDs is set, the extended overload keeps it in the link. For example,
			// LogValueID 4 with catalog 12 gives a sum of 12 and a catalog link.
			if (lProdID + lCatalogID + lTextID > 0) sLink = Links.gsGetPageLink(this.moPortalInfo, lPageID, lTextID, false, "", 0, lProdID, lCatalogID);
			else sLink = Links.gsGetPageLink(this.moPortalInfo, lPageID);
			//Language Replace in Link
			string srchWebPagePageID = @"web.aspx?PageID=";
			// The per-portal general property WebportalLinksWithoutASPX_ plus PortalID switches
			// the search pattern to the form without '.aspx'.
			if (GeneralProperties.gbGetGeneralPropertyCache(this.moPortalInfo.oClientInfo, "WebportalLinksWithoutASPX_" + moPortalInfo.lPortalID.ToString())) srchWebPagePageID = @"web?PageID=";
			// Only a link containing that pattern is rebuilt with the SetLanguage query fragment
			// and this element's ID; other links stay as built.
			if (StringFunctions.InStr(-1, sLink, srchWebPagePageID, false) > 0) sLink = Links.gsGetPageLink(this.moPortalInfo, lPageID, lTextID, false, sLanguageLink, this.lElementID, lProdID, lCatalogID);
			DynamicObject oParams = new DynamicObject();
			oParams.set_Prop("PortalInfo", this.moPortalInfo);
			oParams.set_Prop("Link", sLink);
			oParams.set_Prop("LangCurr", sLangCurr);
			// Handlers may replace Link in oParams, so the result is read back from there.
			// LangCurr gives them the language that was active before the switch.
			SysEvents.gbRaiseAfterEventObject(this.moPortalInfo.oClientInfo, "WPElement_SetLanguage", "GetPageLink", "", oParams);
			sLink = oParams.get_sProp("Link");


			this.moPortalInfo.sLanguage = sLangCurr;
			
			osHTML.bAppend("<a ");
			osHTML.bAppend(" id=\"" + this.sElementName + "\" ");
			// ClassActive applies only when the element is active and the class is configured;
			// otherwise Class is used.
			if (bIsActive && Extensions.bIsNotNullOrEmpty(sClassActive)) osHTML.bAppend(" class=\"" + sClassActive + "\" ");
			else if (Extensions.bIsNotNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\" ");
			if (Extensions.bIsNotNullOrEmpty(sLink)) osHTML.bAppend(" href=\"" + sLink + "\" ");
			osHTML.bAppend(">");

			
			sT = this.gsGetShortText("Text");
			// Without an image path, the short text is the link content. With one, the text
			// becomes the image's alt attribute with double quotes encoded.
			if (Extensions.bIsNullOrEmpty(sI))
			{
				osHTML.bAppend(sT);
			}
			else
			{
				string sTitle = this.gsGetShortText("TitleText");
				string sPath = Toolfunctions.gsGetImagePath(this.moPortalInfo, true) + "/" + sI;
				osHTML.bAppend("<img ");
				osHTML.bAppend(" id=\"" + this.sElementName + "\"");
				if (Extensions.bIsNotNullOrEmpty(sImageClass)) osHTML.bAppend(" class=\"" + sImageClass + "\"");
				if (Extensions.bIsNotNullOrEmpty(sPath)) osHTML.bAppend(" src=\"" + sPath + "\"");
				if (Extensions.bIsNotNullOrEmpty(sImageWidth)) osHTML.bAppend(" width=\"" + sImageWidth + "\"");
				if (Extensions.bIsNotNullOrEmpty(sImageHeight)) osHTML.bAppend(" height=\"" + sImageHeight + "\"");
				if (Extensions.bIsNotNullOrEmpty(sT))
				{
					sT = dorrador.Sys.Tools.StringFunctions.Replace(sT, "\"", "&quot;", true);
					osHTML.bAppend(" alt=\"" + sT + "\"");
				}
				if (Extensions.bIsNotNullOrEmpty(sTitle))
				{
					sTitle = dorrador.Sys.Tools.StringFunctions.Replace(sTitle, "\"", "&quot;", true);
					osHTML.bAppend(" title=\"" + sTitle + "\"");
				}
				// XHTML output needs the self-closing slash on img.
				if (this.moPortalInfo.bXHTML) osHTML.bAppend(" /");
				osHTML.bAppend(">");
			}
			osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			return true;		
		}

		public override bool bExecuteCmd()
		{
			if (! this.bReadProps()) return false;
			
			// Reads the SetLanguage portal parameter, the same name the drawn link's query
			// fragment uses.
			string sLang =  Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, "SetLanguage");
			this.moPortalInfo.SetLanguage(sLang);

			return true;
		}
	}
}
