/*
 * Renders a country drop-down that posts itself back, and stores the posted choice in the portal
 * parameter UserCountry. bDraw reads the Descs and Values properties as parallel
 * semicolon-separated lists. It pre-selects the option whose value equals the current UserCountry.
 * It also adds a hidden txtWebPortalCmd field carrying the element ID next to the select.
 * bExecuteCmd clears UserCountry, then copies the posted form field whose key equals the element
 * name.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SetCountryCombo
	//------------------------------------------------------
	public class SetCountryCombo : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sDescs = "";
			string sValues = "";
			string sClass = "";

			
			if (! bReadProps()) return false;
			//General
			sDescs = this.oProps.get_sProp("Descs", "");
			sValues = this.oProps.get_sProp("Values", "");
			//Format
			sClass = this.oProps.get_sProp("WPFormatExt", "");
			// Class is only consulted when WPFormatExt is empty, so WPFormatExt wins when both are
			// set.
			if (string.IsNullOrEmpty(sClass)) sClass = this.oProps.get_sProp("Class", "");

			// Missing lists produce no markup but still report success.
			if (string.IsNullOrEmpty(sDescs) || string.IsNullOrEmpty(sValues)) return true;

			string[] aDescs = sDescs.Split(';');
			string[] aValues = sValues.Split(';');
			// Lists of different lengths also draw nothing. For example, Descs 'A;B' with Values
			// 'a' split into 2 and 1 entries, so nothing is drawn and true is returned.
			if (aDescs.Length != aValues.Length) return true;

			string sT = "";
			string sV = "";
			int lI = 0;

			string sCountry = Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, "UserCountry");

			//Div NOT with onChange, cause onChange also rases with Focus-Changes
			osHTML.bAppend("<form method='POST' id='frm_" + this.lElementID.ToString() + "' action='' >");
			// The select's onchange submits the surrounding form, which is addressed by its 'frm_'
			// plus element ID name.
			osHTML.bAppend("<select id=\"" + this.sElementName + "\"  name=\"" + this.sElementName + "\" onchange=\"document.all.frm_" + this.lElementID.ToString() + ".submit();\" ");
			if (! string.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\" ");
			osHTML.bAppend("" );
			if (! string.IsNullOrEmpty(sCountry)) osHTML.bAppend(" value=\"" + System.Web.HttpUtility.HtmlAttributeEncode(sCountry) + "\" ");
			osHTML.bAppend(">");

			for (lI = 0; lI <= aDescs.Length-1; lI++)
			{
				sT = aDescs[lI];
				sV = aValues[lI];

				osHTML.bAppend("<option value=\"" + sV + "\" ");
				// An option is marked selected only on an exact, case-sensitive match with
				// UserCountry.
				if(sCountry == sV) osHTML.bAppend(" selected " );
				osHTML.bAppend(">");
				// Only angle brackets in the display text are replaced before output.
				sT = sT.Replace("<", "&lt").Replace(">", "&gt");
				osHTML.bAppend(sT);
				osHTML.bAppend("</option>" );
			}
		
			osHTML.bAppend("</select>");
			osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\""+ this.mlElementID+ "\" >");

			osHTML.bAppend("</form>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			return true;		
		}

		public override bool bExecuteCmd()
		{
			// UserCountry is reset before the scan, so a post without this element's field leaves
			// it empty.
			Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "UserCountry", "");
			
			string sName = "";
			int lI = 0;
			for(lI = 0; lI <= this.moPortalInfo.oRequest.Form.AllKeys.Length -1; lI++)
			{
				// Key and value are read by the same index lI, which pairs each key with its own
				// value. The first match ends the loop.
				sName = this.moPortalInfo.oRequest.Form.Keys[lI];
				if(sName == this.sElementName)
				{
					Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "UserCountry", this.moPortalInfo.oRequest.Form[lI]);
					break;
				}
			}
			return true;
		}
	}
}
