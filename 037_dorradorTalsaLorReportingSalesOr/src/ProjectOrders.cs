/*
 * Produces a paged report of project-bound sales orders, grouped by project, through the
 * IRptInterface members. Every query method builds on msGetTables and msGetClause, and the body
 * and page count also share msGetGroup, so page count, body rows and footer sums cover the same
 * filtered order set. The body returns one row per order with aggregated position turnover,
 * revenue and two percentages. The group header describes the project behind each group value, and
 * the group and grand footers re-sum turnover and revenue and recompute both percentages in code.
 * Footers are omitted when none of the four computed columns is shown, and their fifteen cells
 * line up with the header's fifteen columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
  /// <summary>
  /// Holds no fields, so each call rebuilds its SQL from oClientInfo and sParams alone.
  /// </summary>
  public class ProjectOrders : IRptInterface
  {


    /// <summary>
    /// The caption is a fixed text passed through the client's dictionary translation; sParams is
    /// not read.
    /// </summary>
    public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
    {
      return (Dictionary.gsTranslate(oClientInfo, "Projekt-/Verkaufsbelege"));      

    }

    /// <summary>
    /// Only the group-header request produces text; any other nInfoString returns an empty string.
    /// </summary>
    public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
    {
      string retval = string.Empty;

      if ((int)nInfoString == (int)wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
      {
        // The group value arrives in sParams as RptGroupValue and is the ProjectID that the body
        // emits as rptGroupValue; it passes through glCInt before being concatenated into the
        // clause.
        int lProjectID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));
        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProjectNumber,ProjectManager,IsCompleted,CustomerID", "tdProjects", "ProjectID=" + lProjectID, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
        
        // If no project row is found, the header stays empty, but the recordset is still closed
        // below.
        if (!rs.EOF)
        {
          // The text starts with the $EntityProjects$ marker and the project's record-index
          // description. Manager and customer parts are appended only when their columns are not
          // null, and a status part is always added. For example, a completed project with a
          // manager but no customer yields description, manager, then the completed status, each
          // separated by " / ".
          retval = "$EntityProjects$ " + Dictionary.gsTranslate(oClientInfo, "Projekt:") + " " + Entities.gsGetEntityDesc(oClientInfo, "Projects", lProjectID, wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);
          if (!DataTypeFunctions.IsDBNull(rs.get_Fields("ProjectManager").Value)) retval = retval + " / " + Dictionary.gsTranslate(oClientInfo, "Verantwortlich:") + " " + User.gsGetUserDesc(oClientInfo, rs.get_Fields("ProjectManager").sValue);
          if (!DataTypeFunctions.IsDBNull(rs.get_Fields("CustomerID").Value)) retval = retval + " / " + Dictionary.gsTranslate(oClientInfo, "Auftraggeber:") + " " + Entities.gsGetEntityDesc(oClientInfo, "Customers", rs.get_Fields("CustomerID").lValue, wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);
          if (rs.get_Fields("IsCompleted").bValue) retval = retval + " / " + Dictionary.gsTranslate(oClientInfo, "Status: Abgeschlossen");
          else retval = retval + " / " + Dictionary.gsTranslate(oClientInfo, "Status: Offen");

        }

        rs.Close();
      }

      return retval;
       
    }

    public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
    {
      // Fifteen columns follow the order of the body's visible fields. Widths are strings, with
      // "*" for the short-name column, and the numeric last arguments are passed through
      // unchanged.
      clsRptHeader oRptHeader = new clsRptHeader();
      
      oRptHeader.gAddItem("60", "Belegdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oRptHeader.gAddItem("90", "Belegnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oRptHeader.gAddItem("75", "Kundennummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
      oRptHeader.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oRptHeader.gAddItem("120", "Belegart", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oRptHeader.gAddItem("60", "Status", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 2);
      oRptHeader.gAddItem("60", "Bearbeiter", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oRptHeader.gAddItem("60", "Nettobetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptHeader.gAddItem("60", "Steuerbetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
      oRptHeader.gAddItem("60", "Bruttobetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
      oRptHeader.gAddItem("60", "Wkz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      // The turnover and gross-profit captions embed the internal currency unit of the current
      // period. mbShowFooter rebuilds these exact strings to look up column visibility, so both
      // places must change together.
      oRptHeader.gAddItem("85", "Umsatz(" + Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod) + ")", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
      oRptHeader.gAddItem("85", "Roherlös(" + Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod) + ")", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
      oRptHeader.gAddItem("75", "Abschlag %", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
      oRptHeader.gAddItem("75", "Aufschlag %", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
      // Captions are added untranslated and translated here in one pass.
      oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");

      return (oRptHeader);

    }

    public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
    {
      // This reporting page size must equal the one glGetRptPageCount divides by, otherwise the
      // page count and the pages disagree.
      int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

      // ProjectID is aliased rptGroupValue, the value later handed back as the group value for the
      // header and group footer.
      StringBuilder sSelect = new StringBuilder("po.ProjectID AS rptGroupValue, po.BookingDate,");
      sSelect.Append("po.OrderID AS EntitySalesOrders, po.OrderNumber, po.CustomerID AS EntityCustomers,po.CustomerNumber,");
      sSelect.Append("po.Matchcode,po.OrderTypeDesc, pos.StateDesc,");
      // UserName is converted to NVARCHAR(50); msGetGroup groups by the identical expression,
      // which SQL requires for a non-aggregated select column.
      sSelect.Append("CONVERT(NVARCHAR(50),po.UserName) AS UserName,"); 
      // The net amount is derived as gross minus tax, e.g. gross 119 and tax 19 give 100; the same
      // expression appears in the group list.
      sSelect.Append("(po.OrderSumGross - po.TaxSum) AS OrderSumNet, po.TaxSum, po.OrderSumGross,");
      sSelect.Append("po.CurrUnit,");      
      sSelect.Append("SUM(InternalTurnover) as SumInternalTurnover,");
      sSelect.Append("SUM(InternalRevenue) as SumInternalRevenue,");
      // Margin is revenue as a percentage of turnover, e.g. turnover 200 and revenue 50 give
      // 100.0/200*50 = 25. Zero turnover yields 0 instead of a division error.
      sSelect.Append("CASE WHEN SUM(InternalTurnover)<>0 THEN 100.0/ SUM(InternalTurnover) * SUM(InternalRevenue) ELSE 0 END  as Margin,");
      // Margin2 relates turnover to turnover minus revenue: with 200 and 50, 100*200/150-100 =
      // 33.33. Equal sums yield 0 to avoid dividing by zero.
      sSelect.Append("CASE WHEN SUM(InternalTurnover)<>SUM(InternalRevenue) THEN (100*SUM(InternalTurnover)/(SUM(InternalTurnover)-SUM(InternalRevenue)))-100 ELSE 0 END as Margin2,");
      // hiddenSign carries the sign of the smallest Fincancials value among the order's joined
      // rows; the loop below uses it to flip the sums.
      sSelect.Append("SIGN(MIN(Fincancials)) AS hiddenSign");



      string sTables = msGetTables(oClientInfo, sParams);
      string sSortExpr = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
      // The user-chosen sort expression is kept only if it consists of word characters, dots,
      // whitespace, commas and square brackets; anything else is replaced by an empty string
      // before it reaches ORDER BY.
      if (!Regex.IsMatch(sSortExpr ?? "", @"^[\w\.\s,\[\]]*$")) sSortExpr = "";
      // ProjectID always sorts first, so the rows of one project stay together for grouping, and
      // the user's sort only orders rows within a project.
      string sOrder = "po.ProjectID," + sSortExpr;
      string sGroup = msGetGroup(oClientInfo, sParams);
      // Tables, clause and grouping come from the same helpers as the page count and footers; the
      // recordset holds only page lPage.
      Recordset rsBody = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelect.ToString(), sTables, msGetClause(oClientInfo, sParams), sGroup, sOrder, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);

      // Each row is rewritten in place before returning: user names become user descriptions, and
      // order type and state texts are translated into the user's language.
      while (!rsBody.EOF)
      {
        rsBody.get_Fields("UserName").Value = User.gsGetUserDesc(oClientInfo, rsBody.get_Fields("UserName").sValue);
        rsBody.get_Item("OrderTypeDesc").Value = Dictionary.gsTranslateUserLanguage(oClientInfo, rsBody.get_Item("OrderTypeDesc").sValue);
        rsBody.get_Item("StateDesc").Value = Dictionary.gsTranslateUserLanguage(oClientInfo, rsBody.get_Item("StateDesc").sValue);

        // When the smallest Fincancials is positive, turnover and revenue are negated, e.g. 150
        // becomes -150. Rows with a zero or negative minimum keep their sign. The SQL percentages
        // are left as computed.
        if (rsBody.get_Item("hiddenSign").lValue > 0)
        {
          rsBody.get_Item("SumInternalTurnover").Value = -rsBody.get_Item("SumInternalTurnover").cValue;
          rsBody.get_Item("SumInternalRevenue").Value = -rsBody.get_Item("SumInternalRevenue").cValue;
        }
        rsBody.MoveNext();
      }
      // Rewinds the cursor so the caller reads the page from its first row.
      rsBody.MoveFirst();

      return (rsBody);
    }

    public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    {
      //keine Summe , wenn leere Spalten im Report ueber den Designer eingestellt wurden
      if (!mbShowFooter(oClientInfo)) return (null);

      // Each row's turnover and revenue are multiplied by minus the sign of its Fincancials, so
      // values with positive Fincancials are negated, those with negative ones are kept and those
      // with zero drop out; null amounts count as zero. No grouping is passed, so one total row
      // results.
      string sSelect = " SUM(SIGN(Fincancials) * -1 * ISNULL(InternalTurnover,0)) AS SumInternalTurnover,  SUM(SIGN(Fincancials) * -1 * ISNULL(InternalRevenue,0)) as SumInternalRevenue ";
      // Uses the body's tables and clause, so the total covers every filtered project on all
      // pages, not just the current one.
      Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
      
      clsRptFooter oRptFooter = new clsRptFooter();

      //Die ersten Zellen sind alles leere Strings
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

      //Bezeichnung
      oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtrechnungswerte"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

      //7 leere Strings
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      

      //die Summenwerte
      if (!rs.EOF)
      {
        // The footer percentages are recomputed from these totals, because percentages of separate
        // orders cannot simply be added.
        decimal dSumInternalTurnover = rs.get_Item("SumInternalTurnover").cValue;
        decimal dSumInternalRevenue = rs.get_Item("SumInternalRevenue").cValue;

        // Sums are formatted in the internal currency unit of the current period, matching the
        // header captions; the -1 argument is passed through unchanged.
        oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, dSumInternalTurnover, Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod), -1), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, dSumInternalRevenue, Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod), -1), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

        decimal dMargin;
        // This is the same formula as the SQL Margin: turnover 200 and revenue 50 give 25.00. Zero
        // turnover leaves an empty cell, so the footer keeps fifteen cells.
        if (dSumInternalTurnover != 0)
        {
          dMargin = 100 * (dSumInternalRevenue / dSumInternalTurnover);
          oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dMargin, 2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

        }
        else
          oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);


        // This is the same formula as Margin2: 100*200/(200-50)-100 = 33.33. Equal turnover and
        // revenue would divide by zero, so an empty cell is written instead.
        if (dSumInternalTurnover != dSumInternalRevenue)
        {
          dMargin = 100 * dSumInternalTurnover / (dSumInternalTurnover - dSumInternalRevenue) - 100;
          oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dMargin, 2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

        }
        else
          oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
          
      }
      else
      {
        // With no sum row, four empty cells keep the footer at fifteen cells.
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      }

      return (oRptFooter);
    }


    public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
    {
      // Queries with the body's tables, clause and grouping, so RecordCount counts one row per
      // order, the same rows the body pages through.
      Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "po.OrderID", msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams),
                                           msGetGroup(oClientInfo, sParams), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
      int lRecCount = rs.RecordCount;

      if (lRecCount > 0)
      {
        int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
        // This is ceiling division: 25 rows with page size 10 give 24/10+1 = 3 pages, and exactly
        // 20 rows give 19/10+1 = 2.
        return ((lRecCount - 1) / lPageSize + 1);
      }
      else
        return (0);

    }

    public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
    {
      //keine Summe , wenn leere Spalten im Report ueber den Designer eingestellt wurden
      if (!mbShowFooter(oClientInfo)) return (null);

      // Uses the same sign rule as the grand footer, but ISNULL wraps the whole product, so a null
      // Fincancials counts as zero as well as a null amount.
      string sSelect = "SUM(ISNULL(SIGN(Fincancials) * -1 * InternalTurnover,0)) AS SumInternalTurnover,SUM(ISNULL(SIGN(Fincancials) * -1 * InternalRevenue,0)) as SumInternalRevenue";
      // The group value is the project ID from the body's rptGroupValue column. It is ANDed onto
      // the shared clause, so the sums cover only that project's filtered orders.
      int lProjectID = DataTypeFunctions.glCInt(vntGroupValue);

      string sClause = msGetClause(oClientInfo, sParams);
      sClause = DataTools.gsClauseAnd(sClause, "po.ProjectID=" + lProjectID);

      Recordset rs= DataMethods.grsGetDBRecordset(oClientInfo, sSelect, msGetTables(oClientInfo, sParams), sClause, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);



      // Laid out exactly like the grand footer: three empty cells, the label, seven empty cells,
      // then four value cells, fifteen in all.
      clsRptFooter oRptFooter = new clsRptFooter();

      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

      oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtrechnungswert"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      

      if (!rs.EOF)
      {
        decimal dSumInternalTurnover = rs.get_Item("SumInternalTurnover").cValue;
        decimal dSumInternalRevenue = rs.get_Item("SumInternalRevenue").cValue;

        oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, dSumInternalTurnover, Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod), -1), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, dSumInternalRevenue, Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod), -1), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

        decimal dMargin;
        // Zero turnover gives an empty cell instead of a division by zero; otherwise turnover 80
        // and revenue 20 give 25.00.
        if (dSumInternalTurnover != 0)
        {
          dMargin = 100 * (dSumInternalRevenue / dSumInternalTurnover);
          oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dMargin, 2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

        }
        else
          oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);


        // Turnover 80 and revenue 20 give 100*80/60-100 = 33.33; equal sums leave the cell empty.
        if (dSumInternalTurnover != dSumInternalRevenue)
        {
          dMargin = 100 * dSumInternalTurnover / (dSumInternalTurnover - dSumInternalRevenue) - 100;
          oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dMargin, 2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

        }
        else
          oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
          
      }
      else
      {
        // Keeps the footer at fifteen cells when the query yields no row.
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      }


      return (oRptFooter);
    }

    /// <summary>
    /// Inner joins drop orders without a position of PosType 1 or 2 and orders whose type has no
    /// match; state, project and customer are outer joins. The customer is reached through the
    /// project, not the order. The aliases are referenced by the select, group and clause strings
    /// and by the prefix rewrites in msGetClause.
    /// </summary>
    private string msGetTables(ClientInfo oClientInfo, string sParams)
    {
      StringBuilder sTables = new StringBuilder();
      sTables.Append("tdSalesOrders po ");
      sTables.Append("INNER JOIN tdSalesOrderPos sop ON po.Orderid=sop.OrderID and sop.PosType in (1,2) ");
      sTables.Append("INNER JOIN tdSalesOrderTypes pot ON po.OrderType=pot.OrderType ");
      sTables.Append("LEFT JOIN tdSalesOrderStates pos ON po.ManualOrderState=pos.StateID ");
      sTables.Append("LEFT JOIN tdProjects p ON po.ProjectID=p.ProjectID ");
      sTables.Append("LEFT JOIN tdCustomers c ON p.CustomerID=c.CustomerID");       
      
      return (sTables.ToString());
    }

    /// <summary>
    /// Lists every non-aggregated expression of the body's select, so each order collapses to one
    /// row over its positions. A plain column added to the select must be added here too. The page
    /// count also uses this list, so both see the same row count.
    /// </summary>
    private string msGetGroup(ClientInfo oClientInfo, string sParams)
    {
      StringBuilder sGroup = new StringBuilder("po.ProjectID,po.BookingDate,");
			  sGroup.Append("po.OrderID, po.OrderNumber,");
			  sGroup.Append("po.Matchcode,po.OrderTypeDesc, pos.StateDesc,"); 
      sGroup.Append("CONVERT(NVARCHAR(50),po.UserName),"); 
			  sGroup.Append("(po.OrderSumGross - po.TaxSum), po.TaxSum, po.OrderSumGross, po.CurrUnit, po.CustomerID, po.CustomerNumber");

      return (sGroup.ToString());
    }


    /// <summary>
    /// Builds the WHERE clause shared by the body, the page count and both footers by ANDing
    /// conditions, most of them only when their parameter holds a value.
    /// </summary>
    private string msGetClause(ClientInfo oClientInfo, string sParams)
    {
      #region create querry

      //Parameter aus dem XMLTStr in eine "SELECT/WHERE-Klausel" umsetzen
      //Angabe von Parameter und Clause, mit "anhängendem" Hochkomma $1 bedeutet das gesetzte Feld
      string sParameterClauses = "txtProjectNumberFromExt:p.ProjectNumber>='$1';" +
                                        "txtProjectNumberToExt:p.ProjectNumber<='$1';" +
                                        "txtCustomerNumberFromExt:c.CustomerNumber>='$1';" +
                                        "txtCustomerNumberToExt:c.CustomerNumber<='$1';" +
                                        "txtOrderNumberFromExt:po.OrderNumber>='$1';" +
                                        "txtOrderNumberToExt:po.OrderNumber<='$1';" +
                                        "txtCustomerFromExt:po.CustomerNumber>='$1';" +
                                        "txtCustomerToExt:po.CustomerNumber<='$1';";


      // Only orders assigned to a project are reported.
      string sClause = "po.ProjectID<>0 AND po.ProjectID IS NOT NULL";
      // The txtCustomerNumber pair filters the project's customer through alias c, while the
      // txtCustomer pair filters the order's own customer number.
      sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sParameterClauses, sParams));

      //Besonderheiten:
      #region Datumsauswertung



      string sDate1 = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
      string sDate2 = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");

 

      // A date is applied only if gbDate accepts it, so an unparsable date is ignored rather than
      // failing; both bounds are inclusive.
      if (DataTypeFunctions.gbDate(sDate1)) sClause = DataTools.gsClauseAnd(sClause, "po.BookingDate>=" + DataTools.gsDate2Sql(sDate1));
      if (DataTypeFunctions.gbDate(sDate2)) sClause = DataTools.gsClauseAnd(sClause, "po.BookingDate<=" + DataTools.gsDate2Sql(sDate2));
      #endregion

      string sParamApp;
      sParamApp = XmlFunctions.gsGetXMLText(sParams, "cboProjectManager", "");
      // Text values go through gsStr2Sql and numeric ones through glCInt before being appended.
      if (sParamApp.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "p.ProjectManager=" + DataTools.gsStr2Sql(sParamApp));

      sParamApp = XmlFunctions.gsGetXMLText(sParams, "cboUserName", "");
      if (sParamApp.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "po.UserName=" + DataTools.gsStr2Sql(sParamApp));

      sParamApp = XmlFunctions.gsGetXMLText(sParams, "cboProjectState", "");
      if (sParamApp.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "p.IsCompleted=" + DataTypeFunctions.glCInt(sParamApp));

      sParamApp = XmlFunctions.gsGetXMLText(sParams, "cboManualOrderState", "");
      if (sParamApp.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "po.ManualOrderState=" + DataTypeFunctions.glCInt(sParamApp));

      // Unless chkAllDivisions carries a value, only orders of the client's current division are
      // included.
      if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
        sClause = DataTools.gsClauseAnd(sClause, "po.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);


      //Belegtyp
      sParamApp = XmlFunctions.gsGetXMLText(sParams, "cboOrderType", "0");

      // The default "0", or any unlisted value, adds no type filter. Case 1 selects offer types
      // with StateOutput 0. Cases 2 and 3 test bits of StateOutput: with integer values, 2 passes
      // for 1 or 3, and 3 passes for 2 or 3, since 3/2 = 1. Case 4 keeps types with nonzero
      // Fincancials.
      switch (sParamApp)
      {
        case "1":
          sClause = DataTools.gsClauseAnd(sClause, "pot.IsOffer = -1 AND pot.StateOutput = 0");
          break;

        case "2":
          sClause = DataTools.gsClauseAnd(sClause, "ABS(pot.StateOutput/1) % 2 = 1");
          break;

        case "3":
          sClause = DataTools.gsClauseAnd(sClause, "ABS(pot.StateOutput/2) % 2 = 1");
          break;

        case "4":
          sClause = DataTools.gsClauseAnd(sClause, "pot.Fincancials<>0");
          break;
     }
      #endregion

      //Projektattribute
      string sAttCLause = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
      if (sAttCLause.bIsNotNullOrEmpty())
      {
        // Attribute and permission clauses name tables, while the FROM uses aliases, so their
        // prefixes are rewritten to p. or po. before being ANDed.
        sAttCLause = StringFunctions.Replace(sAttCLause, "tdProjects.", "p.",false);
        sClause = DataTools.gsClauseAnd(sClause, sAttCLause);
      }

      //für den Aufrufenden Benutzer gültige Rechteklausel hinzufügen
      string sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", "");
      if (sPermissionClause.bIsNotNullOrEmpty())
      {
        sPermissionClause = StringFunctions.Replace(sPermissionClause, "tdSalesOrders.","po.",false);
        sClause = DataTools.gsClauseAnd(sClause, sPermissionClause);
      }

      //Projektrechte
      sPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Projects", "");
      if (sPermissionClause.bIsNotNullOrEmpty())
      {
        sPermissionClause = StringFunctions.Replace(sPermissionClause, "tdProjects.", "p.", false);
        sClause = DataTools.gsClauseAnd(sClause, sPermissionClause);
      }

                      


      return (sClause);
    }

    /// <summary>
    /// Returns true as soon as any of the four computed columns is shown under the
    /// "ProjectSalesOrders" settings; both footers return null when none is.
    /// </summary>
    private bool mbShowFooter(ClientInfo oClientInfo)
    {
      // The currency-dependent names must match the header captions built in goGetRptHeader.
      string strColName = "Umsatz(" + Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod) + ")";

      if (ReportingTools.gbSettingShowCol(oClientInfo, "ProjectSalesOrders", strColName))
        return true;


      strColName = "Roherlös(" + Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod) + ")";
      if (ReportingTools.gbSettingShowCol(oClientInfo, "ProjectSalesOrders", strColName))
        return true;

      strColName = "Abschlag %";
      if (ReportingTools.gbSettingShowCol(oClientInfo, "ProjectSalesOrders", "Abschlag %"))
        return true;

      strColName = "Aufschlag %";
      if (ReportingTools.gbSettingShowCol(oClientInfo, "ProjectSalesOrders", "Aufschlag %"))
        return true;

      return false;

    }

 }
}
