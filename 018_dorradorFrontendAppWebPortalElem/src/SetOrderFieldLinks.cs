/*
 * Writes a list of links that each reload the current page with a chosen sort field for a list.
 * The semicolon-separated FieldIDs property names entries of tdWPDataSourceOrderFields. For each
 * entry, the description is read from the database, translated to the portal language and wrapped
 * in an anchor whose URL sets ListOrderField_<ListID> to that ID.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    public class SetOrderFieldLinks : WPElement
  {

    public override bool bDraw(FastString osHTML)
    {
      string sFormatClass;
      string sLIClass;
      string sAClass;
      ClientInfo oClientInfo;

      oClientInfo = moPortalInfo.oClientInfo;

      if (!bReadProps())
        return false;
         
      sFormatClass = base.oProps.get_sProp("WPFormatExt", "");
      if (sFormatClass.bIsNullOrEmpty()) sFormatClass = base.oProps.get_sProp("Class", "");

      sAClass = base.oProps.get_sProp("WPFormatAExt", "");
      if (sAClass.bIsNullOrEmpty()) sAClass =  base.oProps.get_sProp("ClassA", "");

      sLIClass = base.oProps.get_sProp("WPFormatLIExt", "");
      if (sLIClass.bIsNullOrEmpty()) sLIClass =  base.oProps.get_sProp("ClassLI", "");

      int lListID = base.oProps.get_lProp("ListID", 0);
      int lLinkPageID;
      // Each entry is passed through glCInt wherever it is used: for the lookup, the URL parameter
      // and the anchor id.
      string[] sFieldIDs2 = StringFunctions.Split(base.oProps.get_sProp("FieldIDs", ""), ";");




      if (lListID != 0) lLinkPageID = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListOrderField_"+lListID);

      osHTML.bAppend("<ul");
      osHTML.bAppend(" id=\"" + base.sElementName + "\"");
      if (sFormatClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatClass + "\"");
      osHTML.bAppend(">");

      string sFieldPK;
      string sOrderField;
      string sLink;
        for(int i = 0; i<= BasicFunctions.UBound(sFieldIDs2); i++)
        {
          sFieldPK = sFieldIDs2[i];

          // Each entry costs one database query, and its description is translated before it is
          // written as link text.
          sOrderField = DataMethods.gsGetDBValue(oClientInfo, "OrderFieldDesc", "tdWPDataSourceOrderFields", "OrderFieldID=" + DataTypeFunctions.glCInt(sFieldPK), "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
          sOrderField = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, sOrderField, moPortalInfo.sLanguage);;

          // The link points at moPage.lCurrentPageID, so the chosen order field is sent back to
          // the same page as a parameter.
          sLink = dorrador.FrontendApp.WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, "ListOrderField_" + lListID + "=" + DataTypeFunctions.glCInt(sFieldPK));

          osHTML.bAppend("<li");
          if (sLIClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sLIClass + "\"");
          osHTML.bAppend(">");

          osHTML.bAppend("<a");
          // The anchor id combines the element name and the field ID, so each link in the list
          // gets its own id.
          osHTML.bAppend(" id=\"" + base.sElementName +  "_" + DataTypeFunctions.glCInt(sFieldPK)+ "\" ");
          osHTML.bAppend(" href=\"" + sLink + "\" ");

          if (sAClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sAClass + "\"");
          osHTML.bAppend(">");

          osHTML.bAppend(sOrderField);

          osHTML.bAppend("</a></li>");

      }
      

      osHTML.bAppend("</ul>");
      return true;
    }
  }
}
