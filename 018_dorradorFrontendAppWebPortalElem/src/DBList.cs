/*
 * Renders a paged HTML table described by the tdWPDBLists row named by the DBListName property.
 * bDraw reads that row's clause, field list, table names, ordering, column widths, headers and
 * column formats, then counts the matching records. The current page, page size, record count and
 * page count are kept in web portal parameters keyed by the element ID. It then writes an optional
 * colgroup and header row and one row per record of the current page, alternating two row classes.
 * An optional detail field appended to the field list supplies a link to LinkPageID, either from a
 * chosen column or from an extra trailing column.
 */
using System.Net;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
  public class DBList : dorrador.FrontendApp.WebPortal.Base.WPElement
  {
    public override bool bDraw(FastString osHTML)
    {
      string sFormatClass;
      string sTRClass;
      string sTRAClass;
      string sHeadClass;
      string sAClass;
      string sDBListName;
      bool bTranslateHeader;
      int lLinkPageID;
      Recordset rsDef;
      int lRecordsPerPage;
      int lLinkCol;
      bool bWithDetails = false;

      if (bReadProps() == false) return false;

      sFormatClass = base.oProps.get_sProp("WPFormatExt", "");
      if (sFormatClass.bIsNullOrEmpty()) sFormatClass = base.oProps.get_sProp("Class", "");

      sTRClass = base.oProps.get_sProp("WPFormatTRExt", "");
      if (sTRClass.bIsNullOrEmpty()) sTRClass = base.oProps.get_sProp("ClassTR", "");

      sTRAClass = base.oProps.get_sProp("WPFormatTRAExt", "");
      if (sTRAClass.bIsNullOrEmpty()) sTRAClass = base.oProps.get_sProp("ClassTRA", "");

      sAClass = base.oProps.get_sProp("WPFormatAExt", "");
      if (sAClass.bIsNullOrEmpty()) sAClass = base.oProps.get_sProp("ClassA", "");

      sHeadClass = base.oProps.get_sProp("WPFormatHeadExt", "");
      if (sHeadClass.bIsNullOrEmpty()) sHeadClass = base.oProps.get_sProp("ClassHead", "");

      sDBListName = base.oProps.get_sProp("DBListName", "");
      bTranslateHeader = base.oProps.get_bProp("TranslateHeader", false);
      lLinkPageID = base.oProps.get_lProp("LinkPageID", 0);
      lRecordsPerPage = base.oProps.get_lProp("RecordsPerPage", 0);
      // LinkCol is 1-based in the properties; subtracting one turns it into a cell index, and the
      // default 0 becomes -1 for "no link column chosen".
      lLinkCol = base.oProps.get_lProp("LinkCol", 0) - 1;

      // With no list name nothing is drawn and the call still succeeds, while a name with no
      // definition row returns false.
      if (sDBListName.bIsNullOrEmpty())
        return true;

      rsDef = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdWPDBLists", "DBListName=" + DataTools.gsStr2Sql(sDBListName), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);

      if (rsDef.EOF)
        return false;

      string sLinkText = string.Empty;

      // Detail links are considered only with a LinkPageID, and then only if a DetailDesc text or
      // a link column is present.
      if (lLinkPageID != 0)
      {
        sLinkText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DetailDesc", false);

        if (sLinkText.bIsNotNullOrEmpty() || lLinkCol > -1)
          bWithDetails = true;

      }

      bool bEven = false; ;
      string sClause;
      string sSettingClause;
      string sFieldList;
      string sDetailField = string.Empty;

      sClause = rsDef.get_Item("DefaultClause").sValue;
      sSettingClause = rsDef.get_Item("SettingClause").sValue;
      sSettingClause = ListFunctions.gsReplaceSettingClause(moPortalInfo, sSettingClause);
      // The stored default clause and the setting clause (after gsReplaceSettingClause) are ANDed,
      // then portal parameter placeholders are replaced; the result filters both the count and the
      // page query.
      sClause = DataTools.gsClauseAnd(sClause, sSettingClause);
      sClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, sClause);


      sFieldList = rsDef.get_Item("FieldList").sValue;

      if (bWithDetails)
      {
        // The detail field is appended as the last selected column, and the row loop depends on
        // this to find the link value at index Fields.Count()-1. With no DetailField, details are
        // switched off.
        sDetailField = rsDef.get_Item("DetailField").sValue;

        if (sDetailField.bIsNotNullOrEmpty())
          sFieldList += "," + sDetailField;
        else
          bWithDetails = false;      
      }
      

      // Seitenzahlen behandeln

       int lPageCount; 
       int lPage;

      // A stored page of 0 means no page has been chosen yet, so page 1 is stored and used.
      lPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + lElementID);
      if (lPage == 0)
      {
        Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + lElementID, 1);
        lPage = 1;
      }

      // Page size precedence: a positive ListRecordsPerPage_ parameter first, then the
      // RecordsPerPage property, then 200.
      int lRecordsPerPageCurr = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordsPerPage_" + lElementID);
      if (lRecordsPerPageCurr > 0)
        lRecordsPerPage = lRecordsPerPageCurr;

      if (lRecordsPerPage == 0)
        lRecordsPerPage = 200;

      Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordsPerPageCurr_" + lElementID, lRecordsPerPage);

      int lRecordCount = DataMethods.glGetDBCount(moPortalInfo.oClientInfo, rsDef.get_Item("TableNames").sValue, sClause, "*", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
      Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordCount_" + lElementID, lRecordCount);

      // This is ceiling division: 450 records at 200 per page gives 1 + 449/200 = 3 pages. 0
      // records gives 1 + (-1/200) = 1, because integer division truncates toward zero, so the
      // page count is never below 1.
      lPageCount = 1 + ((lRecordCount - 1) / lRecordsPerPage);
      Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPageCount_" + lElementID, lPageCount);
      // A stored page past the last page, e.g. after the filter shrank the result, is clamped and
      // written back.
      if (lPage > lPageCount)
      {
        lPage = lPageCount;
        Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + lElementID, lPage);
      }
      if (lRecordCount == 0)
      {
        // With no records and an EmptyElementID set, that element is drawn in place of the table;
        // without it the table is still written, just with no data rows.
        int lEmptyElementID = base.oProps.get_lProp("EmptyElementID", 0);
        if (lEmptyElementID != 0)
        {
          bDrawElement(osHTML, lEmptyElementID);
          return true;
        }
      }

      osHTML.bAppend("<table");
      osHTML.bAppend(" id=\"" + base.sElementName + "\"");
      if (sFormatClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatClass + "\"");

      osHTML.bAppend(">" + StringFunctions.vbCrLf());
      string sColWidths = rsDef.get_Item("ColWidths").sValue;

      string[] sWidths = new string[100];
      int lCols;
      int i;
      string[] sCols;
      string[] sDefArr;

      lCols = 0;
      if (sColWidths.bIsNotNullOrEmpty())
      {
        // A negative width marks a right-aligned column: the col gets the absolute value, and the
        // alignment attribute is kept in sWidths for the header and data cells at that index.
        // sWidths has 100 slots, hence the i < 100 guards wherever it is indexed.
        sCols = StringFunctions.Split(sColWidths, ",");
        lCols = sCols.Length;
        osHTML.bAppend("<colgroup>" + StringFunctions.vbCrLf());
        int UpperBound = lCols - 1;
        for (i = 0; i <= UpperBound; i++)
        {
          if (DataTypeFunctions.glCInt(sCols[i]) < 0)
          {
            osHTML.bAppend("<col width=\"" + -DataTypeFunctions.glCInt(sCols[i]) + "\" />" + StringFunctions.vbCrLf());
            if (i < 100)
              sWidths[i] = " align=\"right\" ";
          }
          else
            osHTML.bAppend("<col width=\"" + sCols[i] + "\" />" + StringFunctions.vbCrLf());
        }

        // The extra 30-wide col for details is added whenever details are on, even when a LinkCol
        // is chosen.
        if (bWithDetails)
          osHTML.bAppend("<col width=\"30\" />" + StringFunctions.vbCrLf());

        osHTML.bAppend("</colgroup>" + StringFunctions.vbCrLf());
      }

      // Without an alternate row class, both alternating row types use the plain row class.
      if (sTRAClass.bIsNullOrEmpty())
        sTRAClass = sTRClass;


      if (base.oProps.get_bProp("ShowHead", false))
      {
        string sCol;
        string sHeader;

        sHeader = rsDef.get_Item("Headers").sValue;
        if (sHeader.bIsNotNullOrEmpty())
        {
          // lCols is reset here to the header count, which later decides where a trailing detail
          // column goes.
          sCols = StringFunctions.Split(sHeader, ",");
          lCols = sCols.Length;

          osHTML.bAppend("<tr");
          if (sHeadClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sHeadClass + "\"");
          osHTML.bAppend(">");

          int UpperBound = lCols - 1;
          for (i = 0; i <= UpperBound; i++)
          {
            osHTML.bAppend("<td");
            if (i < 100)
              osHTML.bAppend(sWidths[i]);
            osHTML.bAppend(">");
            sCol = sCols[i];
            if (bTranslateHeader)
              sCol = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sCol, moPortalInfo.sLanguage);
            osHTML.bAppend(sCol);
            osHTML.bAppend("</td>");
          }

          // An empty header cell is added only when the details use their own trailing column,
          // that is, when no LinkCol was chosen.
          if (bWithDetails && lLinkCol == -1)
            osHTML.bAppend("<td>&nbsp;</td>");

          osHTML.bAppend("</tr>" + StringFunctions.vbCrLf());
        }
      }

      // Appending 99 commas makes sure there are at least 100 format entries, so sDefArr[i] is in
      // range for every i < 100. A format of "2" prints the cell as a number with two decimals;
      // anything else HTML-encodes the text.
      sDefArr =StringFunctions.Split(rsDef.get_Item("ColFormats").sValue + new string(',', 99), ",");

      Recordset rsData = DataMethods.grsGetDBRecordsetPage(moPortalInfo.oClientInfo, lPage, lRecordsPerPage, sFieldList, rsDef.get_Item("TableNames").sValue, sClause, "", rsDef.get_Item("OrderField").sValue, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
      if ((object)rsData == null) return false;

      // With details but no chosen column, the link goes into the cell just after the configured
      // columns: two headers give lLinkCol 2, the index of the appended detail field.
      if (bWithDetails && lLinkCol == -1)
        lLinkCol = lCols;

      while ((!((rsData.EOF))))
      {
        if (bEven == true)
        {
          sFormatClass = sTRAClass;
          bEven = false;
        }
        else
        {
          sFormatClass = sTRClass;
          bEven = true;
        }

        osHTML.bAppend("<tr");
        if (sFormatClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatClass + "\"");
        osHTML.bAppend(">");

        lCols = rsData.Fields.Count();

        // When the link sits in an earlier column, the detail field itself is not shown as a cell.
        // For example, fields Name, City, ID with LinkCol 1 draw two cells and link Name with
        // ID=<value>.
        if (bWithDetails && lLinkCol < lCols - 1) lCols--;
        Field oField;
        string sCellContent;

        int UpperBound = lCols - 1;
        for (i = 0; i <= UpperBound; i++)
        {
          oField = rsData.get_Fields(i);

          osHTML.bAppend("<td");
          if (i < 100)
          {
            osHTML.bAppend(sWidths[i]);
            osHTML.bAppend(">");
            sCellContent = sDefArr[i] == "2" ? (DataTypeFunctions.gsFormatNumber(oField.cValue, 2)) : (WebUtility.HtmlEncode(oField.sValue));
          }
          else
          {
            osHTML.bAppend(">");
            sCellContent = WebUtility.HtmlEncode(oField.sValue);
          }

          if (i == lLinkCol)
          {
            string sLink;
            // The link target always uses the last field, the appended detail field. A field named
            // ProductID is passed as a separate numeric argument of gsGetPageLink; any other name
            // becomes a "Name=value" parameter.
            oField = rsData.get_Fields(rsData.Fields.Count() - 1);
            if (oField.Name == "ProductID")
              sLink = Links.gsGetPageLink(moPortalInfo, lLinkPageID, 0, false, "", 0, oField.lValue);
            else
            {
              string sParams;
              sParams = oField.Name + "=" + oField.sValue;
              sLink = Links.gsGetPageLink(moPortalInfo, lLinkPageID, 0, false, sParams);
            }



            osHTML.bAppend("<a ");
            if (sAClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sAClass + "\"");
            osHTML.bAppend(" href=\"" + sLink + "\"");
            osHTML.bAppend(">");

            // When the link cell is the detail field's own column, the DetailDesc text replaces
            // the raw value as the link caption.
            if (i == rsData.Fields.Count() - 1)
              sCellContent = sLinkText;

            osHTML.bAppend(sCellContent);
            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
          }
          else
            osHTML.bAppend(sCellContent);

          osHTML.bAppend("</td>");
        }
        osHTML.bAppend("</tr>" + StringFunctions.vbCrLf());

        rsData.MoveNext();
      }

      osHTML.bAppend("</table>" + StringFunctions.vbCrLf());

      return true;
    }
  }
}
