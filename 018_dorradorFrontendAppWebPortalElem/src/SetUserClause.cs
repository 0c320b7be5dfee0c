/*
 * Renders a drop-down of filter clauses for a list and stores the user's choice. bDraw builds one
 * option per entry of the semicolon-separated Clauses property, labelling each with a translated
 * description looked up by clause name. bExecuteCmd reads the chosen value from the request and
 * saves it as the web portal parameter ListUserClause_<ListID>. bDraw reads that same parameter
 * back to preselect an option, and falls back to DefaultClause when none is saved.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Elements;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
/// <summary>
///Clause control.
///</summary>
public class SetUserClause : WPElement
{
	/// <summary>
	/// ShowType 0 reloads the page when the selection changes, and ShowType 1 wraps the select in a
	/// posted form with a submit button. Any other value gives a bare select with neither.
	/// </summary>
	public override bool bDraw(FastString osHTML)
	{
		string sWFClass;
		string sWFClassButton;
		ClientInfo oClientInfo = moPortalInfo.oClientInfo;
		int lOpt;
		int lListID;
		string sClauses;
		string sClause;
		string sClauseDesc;
		int lUBound;
		string[] asClauses;
		string sCurrentClause = "";
		string sClauseDefault;

		if(!bReadProps()){return false;}
		
		//read properties
		DynamicObject oProps = base.oProps;
		sWFClass = oProps.get_sProp("WPFormatExt", "");
		// The extended format property wins, and Class is only the fallback when it is empty.
		if(sWFClass.bIsNullOrEmpty()){sWFClass = oProps.get_sProp("Class", "");}
		sWFClassButton = oProps.get_sProp("WPFormatButtonExt", "");
		if(sWFClassButton.bIsNullOrEmpty()){sWFClassButton = oProps.get_sProp("ClassButton", "");}
		lOpt= oProps.get_lProp("ShowType", 0);
		lListID= oProps.get_lProp("ListID", 0);
		sClauses= oProps.get_sProp("Clauses", "");
		sClauseDefault= oProps.get_sProp("DefaultClause", "");

		string sAction;
		string sOnChange;
		//determine submit action and onchange command
		if(lOpt == 0)
		{
			sAction = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0,false,"", lElementID);
			// The selected value is appended to the page link as the SetUserClause query
			// parameter, the first place bExecuteCmd looks.
			sOnChange = " onchange=\"window.location='" + sAction + "&SetUserClause=' + document.getElementById('" + sElementName + "').value;\" ";
		}
		else
		{
			sAction = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
			sOnChange = "";
		}

		//write html
		if(lOpt == 1)
		{
			osHTML.bAppend("<form method=\"post\" action=\"" + sAction + "\" ");
			osHTML.bAppend(" id=\"" + sElementName + "_form\" ");
			osHTML.bAppend(" >");
		}

		osHTML.bAppend("<select");
		osHTML.bAppend(" id=\"" + sElementName + "\"");
		osHTML.bAppend(" name=\"" + "SetUserClause" + "\"");
		if(sWFClass.bIsNotNullOrEmpty()){osHTML.bAppend(" class=\"" + sWFClass + "\"");}
		osHTML.bAppend(sOnChange);
		osHTML.bAppend(">");

		// With ListID 0 nothing is read, so DefaultClause always decides the preselection.
		if(lListID != 0){sCurrentClause = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ListUserClause_" + lListID);}
		if(sCurrentClause.bIsNullOrEmpty()){sCurrentClause = sClauseDefault;}

		//write options to the select control
		asClauses = StringFunctions.Split(sClauses, ";");
		lUBound = BasicFunctions.UBound(asClauses);
		for(int i1 = 0; i1 <= lUBound; i1++)
		{
			sClause = asClauses[i1];
			// Descriptions come from the cached data source and are then translated into the
			// portal language.
			sClauseDesc = DataMethods.gsGetDBValue(oClientInfo,"ClauseDesc", "tdWPDataSourceClauses", "ClauseName="+DataTools.gsStr2Sql(sClause), "", PublicEnums.wfEnumDataSources.wfDataSourceCache);
			sClauseDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, sClauseDesc, moPortalInfo.sLanguage);
			
			
			osHTML.bAppend("   <option value=\""+sClause+"\"");
			// The comparison is exact and case-sensitive, so a saved value that matches no entry
			// leaves every option unselected.
			if(sCurrentClause == sClause){osHTML.bAppend(" selected ");}
			// Angle brackets in the description are escaped so the label cannot close the option
			// tag.
			sClauseDesc = StringFunctions.Replace(sClauseDesc, "<", "&lt;",true);
			sClauseDesc = StringFunctions.Replace(sClauseDesc, ">", "&gt;",true);
			osHTML.bAppend(" >"+sClauseDesc+"</option>" + StringFunctions.vbCrLf());
		}
		osHTML.bAppend("</select>");
		//if no onchange event for the control is specified, an additional submit button is required
		if(lOpt == 1)
		{
			string sButtonCaption = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextButton", false);
			osHTML.bAppend("<input type=\"submit\" value=\"" + sButtonCaption + "\"");
			osHTML.bAppend(" id=\"" + sElementName + "_button\"");
			if(sWFClassButton.bIsNotNullOrEmpty())
			{
				osHTML.bAppend(" class=\"" + sWFClassButton + "\"");
			}
			osHTML.bAppend(">");
			// The hidden field posts this element's ID as the portal command along with the form.
			osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
			osHTML.bAppend("</form>");
		}

		return true;
	}


	
	public override bool bExecuteCmd()
	{
		string sSetUserClause;
		int lListID;

		if(!bReadProps()){return false;}
		
		lListID= base.oProps.get_lProp("ListID", 0);
		
		// The query string (ShowType 0) is checked before the posted form (ShowType 1).
		sSetUserClause = moPortalInfo.oRequest.QueryString["SetUserClause"];
		if(sSetUserClause.bIsNullOrEmpty())
		{
			sSetUserClause = moPortalInfo.oRequest.Form["SetUserClause"];
		}
		
		// An empty value or a missing ListID leaves the previously saved clause untouched.
		if(sSetUserClause.bIsNotNullOrEmpty() && lListID != 0)
		{
			Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListUserClause_" + lListID.ToString(), sSetUserClause);
		}

		return true;
	}
	
	public override bool bOnInsertNewElement(ClientInfo oClientInfo)
	{
		//Set some default captions.
		EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextButton", "Auswählen", false);

		return true;
	}

}
}
