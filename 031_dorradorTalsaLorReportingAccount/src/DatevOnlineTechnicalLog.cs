/*
 * Builds a paged report of the DATEV technical log for the caller's division, filtered by an
 * optional date range and user read from the XML parameter string. The page-count method first
 * deletes log rows older than thirty days and then counts the remaining matches. The body method
 * fetches one page, newest first, and rewrites each row's message, code and description for
 * display. Both methods use the same table join and WHERE clause, so a change to the clause
 * builder changes both the page count and the page content.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Text;
using static dorrador.Sys.Data.Extensions;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
  public class DatevOnlineTechnicalLog : IRptInterface
  {
    public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
    {
      string sRtn = Dictionary.gsTranslate(oClientInfo, "DATEV Technischer Log");
      return sRtn;
    }

    public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams,
                                     PublicEnums.wfEnumRptInfoStrings nInfoString)
    {
      return string.Empty;
    }

    public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
    {
      clsRptHeader oHeader = new clsRptHeader();
      oHeader.gAddItem("120", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 32);
      oHeader.gAddItem("120", "Bearbeiter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
      oHeader.gAddItem("90", "Typ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeader.gAddItem("90", "Code", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeader.gAddItem("*", "Meldung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
      return oHeader;
    }

    public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
    {
      StringBuilder sbSelect = new StringBuilder("t.Date,u.UserName,Description,StatusCode,Message,Type");
      int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
      // lPage picks which slice of lPageSize rows is returned, and the rows are sorted by date
      // with the newest first.
      Recordset oRs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sbSelect.ToString(), msGetTables(), msGetClause(oClientInfo, sParams), null, "t.Date DESC");
      if (!oRs.EOF)
      {
        while (!oRs.EOF)
        {
          // A 600-character message without the token marker is cut to 450 characters plus " ...",
          // and one that contains the marker is cut to 250. Messages of 450 characters or fewer
          // are left whole.
          string cleanedMessage = oRs["Message"].sValue;
          // Check for refresh_token to avoid token abuse in pdf report
          if (cleanedMessage.Length > 450)
          {
            if (cleanedMessage.Contains("\"refresh_token\":")) // found refresh_token
            {
              cleanedMessage = StringFunctions.Left(cleanedMessage, 250) + " ...";
            }
            else
            {
              cleanedMessage = StringFunctions.Left(cleanedMessage, 450) + " ...";
            }
          }
          // Description is read here, before the switch below overwrites it, so the message column
          // keeps the original description as its prefix.
          oRs["Message"].Value = oRs["Description"].sValue + "=" + cleanedMessage;
          // Type 1 rows show as REQUEST with no status code, type 2 rows show as RESPONSE and keep
          // their code, and any other type loses both code and description.
          switch (oRs["Type"].lValue)
          { 
            case 1:
              oRs["StatusCode"].Value = null;
              oRs["Description"].Value = "REQUEST";
              break;
            case 2:
              oRs["Description"].Value = "RESPONSE";
              break;
            default:
              oRs["StatusCode"].Value = null;
              oRs["Description"].Value = null;
              break;
          }
          oRs.MoveNext();
        }
      }
      return oRs;
    }

    public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    {
      return null;
    }

    /// <summary>
    /// Every call deletes rows dated more than thirty days before today, and it does so before
    /// counting, so the count matches the pruned table. grsGetRptBody does no pruning itself.
    /// </summary>
    public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
    {
      // Remove old entries
      DataMethods2.glDBDelete(oClientInfo, "tdDATEVTechnicalLog", "Date<" + gs2Sql(DateTime.Today.AddDays(-30)));
      // Count current entries
      int lCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(), msGetClause(oClientInfo, sParams));
      if (lCount > 0)
      {
        int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
        // This is ceiling division: 101 matches at a page size of 50 give (100 / 50) + 1 = 3
        // pages. With zero matches this step is skipped and the result is 0 pages.
        return ((lCount - 1) / lPageSize) + 1;
      }
      return 0;
    }

    public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
    {
      return null;
    }

    private string msGetTables()
    {
      return "tdDATEVTechnicalLog t LEFT JOIN tsDatabaseUsers u ON t.UserName=u.UserInitials";
    }

    private string msGetClause(ClientInfo oClientInfo, string sParams)
    {
      // Every query is limited to the caller's division, and the other filters are ANDed on only
      // when they are present.
      string sClause = "t.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();

      string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
      // A From value that is not a valid date is ignored, so the range stays open at the start.
      if (DataTypeFunctions.gbDate(sDateFrom))
        sClause = gsClauseAnd(sClause, "t.Date>=" + DataTools.gsDate2Sql(sDateFrom));

      string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
      if (sDateTo.bIsNotNullOrEmpty())
      {
        DateTime dtDateTo = DataTypeFunctions.gdtCDate(sDateTo);
        if (DataTypeFunctions.gbDate(dtDateTo))
        {
          // The bound is exclusive and set one day after the chosen date, so rows from any time on
          // the end day are still included.
          sClause = gsClauseAnd(sClause, "t.Date<" + dtDateTo.AddDays(1).gs2Sql());
        }
      }

      // sDateFrom now holds the cboUserID value, which is compared with the log's UserName column.
      // The join matches that column against user initials, and the filter is added only when the
      // value is non-empty.
      sDateFrom = XmlFunctions.gsGetXMLText(sParams, "cboUserID", "");
      sClause = gsClauseAnd(sClause, "t.UserName=" + gs2Sql(sDateFrom), sDateFrom.bIsNotNullOrEmpty());

      return sClause;
    }
  }
}
