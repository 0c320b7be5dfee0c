/*
 * Renders a list of CRM events from tdCRMEvents as a run of label and anchor tags appended to the
 * supplied FastString. bDraw loads the element's properties and resolves CSS classes and display
 * switches. It then builds a WHERE clause from the group and date range and reads one recordset
 * ordered by start date. Each record writes, in order, an optional date or time label, an optional
 * city label, the event name as an anchor, an optional short description and an optional detail
 * link, then a line break. When no record matches, only the configured empty text is written.
 */
using System;
using System.Net;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;


namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
  public class CRMEventList : dorrador.FrontendApp.WebPortal.Base.WPElement
  {

    /// <summary>
    /// Returns false only when the element properties cannot be read; every other path, including
    /// an empty result, returns true.
    /// </summary>
    public override bool bDraw(FastString osHTML)
    {
      string sFormatDateClass;
      string sFormatTimeClass;
      string sFormatHeadClass;
      string sFormatLinkClass;
      string sFormatTextClass;
      string sFormatEmptyTextClass;
      string sFormatCityClass;

      ClientInfo oClientInfo;

      oClientInfo = moPortalInfo.oClientInfo;

      if (!bReadProps())
        return false;

      // Each class lookup prefers the WPFormat...Ext property and falls back to the matching
      // Class... property only when the first is null or empty, so an extension class replaces the
      // basic one rather than adding to it.
      sFormatDateClass = base.oProps.get_sProp("WPFormatDateExt", "");
      if (sFormatDateClass.bIsNullOrEmpty()) sFormatDateClass = base.oProps.get_sProp("ClassDate", "");

      sFormatTimeClass = base.oProps.get_sProp("WPFormatTimeExt", "");
      if (sFormatTimeClass.bIsNullOrEmpty()) sFormatTimeClass = base.oProps.get_sProp("ClassTime", "");

      sFormatHeadClass = base.oProps.get_sProp("WPFormatHeadExt", "");
      if (sFormatHeadClass.bIsNullOrEmpty()) sFormatHeadClass = base.oProps.get_sProp("ClassHead", "");

      sFormatTextClass = base.oProps.get_sProp("WPFormatTextExt", "");
      if (sFormatTextClass.bIsNullOrEmpty()) sFormatTextClass = base.oProps.get_sProp("ClassText", "");

      sFormatLinkClass = base.oProps.get_sProp("WPFormatLinkExt", "");
      if (sFormatLinkClass.bIsNullOrEmpty()) sFormatLinkClass = base.oProps.get_sProp("ClassLink", "");

      sFormatEmptyTextClass = base.oProps.get_sProp("WPFormatEmptyTextExt", "");
      if (sFormatEmptyTextClass.bIsNullOrEmpty()) sFormatEmptyTextClass = base.oProps.get_sProp("ClassEmptyText", "");

      sFormatCityClass = base.oProps.get_sProp("WPFormatCityExt", "");
      if (sFormatCityClass.bIsNullOrEmpty()) sFormatCityClass = base.oProps.get_sProp("ClassCity", "");

      string sCRMEventGroup;
      int lLinkPageID;
      DateTime dtShowFromDate;
      DateTime dtShowToDate;

      bool bHideDate;
      bool bHideCity;
      bool bSplitDateTime;
      bool bHeaderAsLink;
      bool bShowShortDesc;
      bool bNoBRs;

      sCRMEventGroup = base.oProps.get_sProp("CRMEventGroup", ""); ;
      // A LinkPageID of 0 disables both the header link and the separate detail link further down.
      lLinkPageID = base.oProps.get_lProp("LinkPageID", 0);
      dtShowFromDate = base.oProps.get_dtProp("ShowFromDate", DateTime.MinValue);
      // Both dates default to DateTime.MinValue; they only constrain the query when
      // DataTypeFunctions.gbDate accepts them.
      dtShowToDate = base.oProps.get_dtProp("ShowToDate", DateTime.MinValue);
      bHideDate = base.oProps.get_bProp("HideDate", false);
      bHideCity = base.oProps.get_bProp("HideCity", false);
      bSplitDateTime = base.oProps.get_bProp("SplitDateTime", false);
      bHeaderAsLink = base.oProps.get_bProp("HeaderAsLink", false);
      bShowShortDesc = base.oProps.get_bProp("ShowShortDesc", false);
      bNoBRs = base.oProps.get_bProp("NoBRs", false);

      string sLinkText;
      string sEmptyText;

      // These texts come from the element's text entries, not from oProps; an empty LinkText (with
      // HeaderAsLink off) means no detail URL is built.
      sLinkText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LinkText", false);
      sEmptyText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "EmptyText", false);

      // When no usable start date is configured, the start defaults to today, so by default the
      // query leaves out events that started before today.
      if (!DataTypeFunctions.gbDate(dtShowFromDate)) dtShowFromDate = DateTime.Today;

      FastRecordset rsEvents;
      string tdEvents;
      string sClause;

      tdEvents = "tdCRMEvents";
      // The base filter admits only records with CMSEnabled=-1 and InActive=0; the group, start
      // and end conditions are ANDed on only when set.
      sClause = "CMSEnabled=-1 AND InActive=0";
      if (sCRMEventGroup.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "CRMEventGroup=" + DataTools.gsStr2Sql(sCRMEventGroup));
      if (DataTypeFunctions.gbDate(dtShowFromDate)) sClause = DataTools.gsClauseAnd(sClause, "CRMEventDate>=" + DataTools.gsDate2Sql(dtShowFromDate));
      // The end filter compares the event's end date with the day after ShowToDate, so an event
      // ending on the ShowToDate day itself still matches: a ShowToDate of day D gives
      // CRMEventDateTo < D+1.
      if (DataTypeFunctions.gbDate(dtShowToDate)) sClause = DataTools.gsClauseAnd(sClause, "CRMEventDateTo<" + DataTools.gsDate2Sql(dtShowToDate.AddDays(1)));

      // The loop reads fields by index, so this column order matters: 0 start, 1 end, 2 name, 3
      // short description, 4 city, 5 ID.
      rsEvents = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "CRMEventDate, CRMEventDateTo, CRMEventName, CRMEventDescShort,CRMEventCity,CRMEventID", tdEvents, sClause, "", "CRMEventDate", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
      // With no rows the loop below does not run, so the empty text, if any, is the only output.
      if (rsEvents.EOF)
      {
        if (!string.IsNullOrEmpty(sEmptyText))
        {
          osHTML.bAppend("<" + moPortalInfo.sLabelTag);
          if (!string.IsNullOrEmpty(sFormatEmptyTextClass)) osHTML.bAppend(" class=\"" + sFormatEmptyTextClass + "\"");
          osHTML.bAppend(">");
          osHTML.bAppend(sEmptyText);
          osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
        }
      }

      while ((!(rsEvents.EOF)))
      {
        if (!bHideDate)
        {
          // Split mode writes the start date and the time range in two separate labels, with an
          // optional line break between them.
          if (bSplitDateTime)
          {
            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            if (sFormatDateClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatDateClass + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(rsEvents[0].dtValue.ToShortDateString());
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            if (!bNoBRs) osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

            osHTML.bAppend("<" + moPortalInfo.sLabelTag + " ");
            if (sFormatTimeClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatTimeClass + "\"");
            osHTML.bAppend(">");
            // A dtTimeValue equal to DataTypeFunctions.dtNull means the field has no time, so
            // nothing is written for it; the end time is added after " - " on its own test, so a
            // label can hold only "- end time".
            if (rsEvents[0].dtTimeValue != dorrador.Sys.Tools.DataTypeFunctions.dtNull)
              osHTML.bAppend(rsEvents[0].dtTimeValue.ToShortTimeString());
            if (rsEvents[1].dtTimeValue != dorrador.Sys.Tools.DataTypeFunctions.dtNull)
            {
              osHTML.bAppend(" - ");
              osHTML.bAppend(rsEvents[1].dtTimeValue.ToShortTimeString());
            }
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
          }
          else
          {
            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            if (sFormatDateClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatDateClass + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(rsEvents[0].dtValue.ToShortDateString());
            if (rsEvents[0].dtTimeValue != dorrador.Sys.Tools.DataTypeFunctions.dtNull)
            {
              osHTML.bAppend("&nbsp;");
              osHTML.bAppend((rsEvents[0].dtTimeValue.ToShortTimeString()));
            }

            // Combined mode writes "start date [time]" and adds the end date only when start and
            // end differ in day of year; otherwise only the end time, if any, follows after " - ".
            if (rsEvents[0].dtValue.DayOfYear != rsEvents[1].dtValue.DayOfYear)
            {
              osHTML.bAppend(" - ");
              osHTML.bAppend(rsEvents[1].dtValue.ToShortDateString());
              if (rsEvents[1].dtTimeValue != dorrador.Sys.Tools.DataTypeFunctions.dtNull)
              {
                osHTML.bAppend("&nbsp;");
                osHTML.bAppend(rsEvents[1].dtTimeValue.ToShortTimeString());
              }
            }
            else
            {
              if (rsEvents[1].dtTimeValue != dorrador.Sys.Tools.DataTypeFunctions.dtNull)
              {
                osHTML.bAppend(" - ");
                osHTML.bAppend(rsEvents[1].dtTimeValue.ToShortTimeString());
              }
            }

            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());

          }
          // This break follows the date block in both modes and is left out with NoBRs.
          if (!bNoBRs) osHTML.bAppend("<br />" + StringFunctions.vbCrLf());
        }

        if (!bHideCity)
        {
          // An empty city writes no label and no break even when the city is not hidden.
          if (rsEvents[4].sValue.bIsNotNullOrEmpty())
          {
            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            if (sFormatCityClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatCityClass + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(WebUtility.HtmlEncode(rsEvents[4].sValue));
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            if (!bNoBRs) osHTML.bAppend("<br />" + StringFunctions.vbCrLf());
          }
        }

        string sLink;

        sLink = "";
        // The detail URL is built once per row and carries the event's ID as CRMEventID; it stays
        // empty when neither HeaderAsLink nor LinkText is set or LinkPageID is 0.
        if ((bHeaderAsLink || (!string.IsNullOrEmpty(sLinkText))) && (lLinkPageID != 0)) sLink = Links.gsGetPageLink(moPortalInfo, lLinkPageID, 0, false, "CRMEventID=" + rsEvents[5].lValue);

        // The event name is always wrapped in an anchor, but it gets an href only when
        // HeaderAsLink is set and a URL was built.
        osHTML.bAppend("<a");
        if (sFormatHeadClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatHeadClass + "\"");
        if (bHeaderAsLink & sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");
        osHTML.bAppend(">");
        osHTML.bAppend(WebUtility.HtmlEncode(rsEvents[2].sValue));
        osHTML.bAppend("</a>");
        if (!bNoBRs) osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

        if (bShowShortDesc)
        {
          osHTML.bAppend("<" + moPortalInfo.sLabelTag);
          if (sFormatTextClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatTextClass + "\"");
          osHTML.bAppend(">");
          osHTML.bAppend(WebUtility.HtmlEncode(rsEvents[3].sValue));
          osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
        }

        // The separate detail link needs both a non-empty LinkText and a LinkPageID, which are
        // also conditions under which sLink was built above for this row.
        if ((sLinkText.bIsNotNullOrEmpty()) && lLinkPageID != 0)
        {
          osHTML.bAppend("<a ");
          osHTML.bAppend(" id=\"" + base.sElementName + "_Link\"");
          if (sFormatLinkClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkClass + "\"");

          if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");
          osHTML.bAppend(">");
          osHTML.bAppend(sLinkText);

          osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
         
      }

        // This trailing break separates events and is written regardless of NoBRs.
        osHTML.bAppend("<br />");
        rsEvents.MoveNext();
      }

      return true;
    }
  }
}
