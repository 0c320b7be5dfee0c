/*
 * Produces a paged report of the sales orders in one central-transactor batch, chosen by the
 * txtBatchID parameter and grouped by the sign of the order type's Fincancials value. The caption,
 * header, body and footers each read their own options from the XML sParams string. The
 * chkOrderCurrUnit flag must give the header, the body and both footers the same three extra
 * columns. Body rows are fetched one page at a time and converted to the internal currency row by
 * row. Both footers query the whole batch again through mbGetSumValues, so their totals cover
 * every page, and msGetClause supplies the batch filter shared by body, sums and page count.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
  public class CentralTransactorsBatch : wfIRptInterface.IRptInterface
  {

    public string gsGetRptCaption(Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      string sRet;
      // glCInt turns the batch parameter into an integer before it goes into the filter text, so
      // only a number reaches the query.
      int lID = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBatchID"));
      Sys.Data.Recordset rs = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCentralTransactorBatches tb INNER JOIN tdCentralTransactors t ON tb.TransactorID = t.TransactorID", "BatchID=" + lID, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
      sRet = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Zentralregulierer-Abrechnung");
      // With no matching batch row the caption is only the translated title; otherwise the batch
      // description, transactor description and date range follow on separate lines joined with
      // <BR> tags.
      if (rs.EOF) { return sRet; }
      sRet = sRet + "<BR><BR>" + rs["BatchDesc"].sValue + "<BR>" + rs["TransactorDesc"].sValue + "<BR>" + rs["DateFrom"].dtValue.ToShortDateString() + "-" + rs["DateTo"].dtValue.ToShortDateString();
      return sRet;
    }

    public string gsGetRptInfoString(Sys.Data.ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
    {
      if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
        {
        // RptGroupValue holds SIGN(sot.Fincancials) from the body query: -1 gets the invoice
        // label, while 0, 1 or any other value gets the credit note label.
        if (Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue")) == -1)
        { return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Rechnungen"); }
        else { return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Gutschriften/Stornorechnungen"); }
      }
      // Only group headers have text; every other info string is empty.
      return ("");
    }

    public wfIRptInterface.clsRptHeader goGetRptHeader(Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      wfIRptInterface.clsRptHeader oReturn = new wfIRptInterface.clsRptHeader();
      // These ten columns line up with CustomerNumber through CurrInternal in the body query;
      // RptGroupValue and the Hidden fields have no header entry.
      oReturn.gAddItem("60", "Kundennr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("70", "Referenz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("80", "Belegdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("80", "Belegnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("80", "Belegart", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      oReturn.gAddItem("80", "Nettobetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("80", "Steuerbetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("80", "Bruttobetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", wfIRptInterface.PublicEnums.wfEnumRptCellAttributes.wfBold);
      oReturn.gAddItem("40", "Wkz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      // The same chkOrderCurrUnit test appears in grsGetRptBody and in both footers, and the three
      // extra columns must be added or left out in all four places together to keep the column
      // counts equal.
      if ((Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkOrderCurrUnit").bIsNotNullOrEmpty()))
      {
        oReturn.gAddItem("80", "Beleg-Netto", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oReturn.gAddItem("80", "Beleg-Steuer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oReturn.gAddItem("40", "Wkz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
      }
      oReturn.gbTranslateDescriptions(oClientInfo, "", "*");
      return oReturn;
    }

    public Sys.Data.Recordset grsGetRptBody(Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
    {
      Sys.Data.Recordset rs;
      int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
      string sSQL;
      string sClause;
      string sOrder;

      // GrossSum starts as a 0.00 placeholder, and CurrInternal is a quoted literal of the
      // internal currency for the client's current period; HiddenCurr and HiddenRate feed the
      // conversion loop below.
      sSQL = "SELECT SIGN(sot.Fincancials) AS RptGroupValue,  c.CustomerNumber, c.CentralTransactorReference, so.Matchcode,  so.Bookingdate, so.OrderNumber, sot.TypeDesc, so.OrderSumGross-so.TaxSum AS NetSum,"
        + "  so.TaxSum, 0.00 as GrossSum,  " + Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod).gs2Sql()
        + " AS CurrInternal, so.CurrUnit AS HiddenCurr, so.BookingPeriod AS HiddenPeriod, so.CurrRate AS HiddenRate ";
      if ((Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkOrderCurrUnit").bIsNotNullOrEmpty()))
      {
        // Net2 and Tax2 repeat the amounts in the order's own currency next to that currency,
        // because the loop below rewrites only NetSum, TaxSum and GrossSum.
        sSQL = sSQL + ", so.OrderSumGross-so.TaxSum AS Net2, so.TaxSum AS Tax2, so.CurrUnit AS Curr2";
      }
      sSQL = sSQL
        + " FROM tdCentralTransactorBatchItems t "
        + " INNER JOIN tdSalesOrders so ON t.OrderID = so.OrderID INNER JOIN tdCustomers c ON so.CustomerID = c.CustomerID INNER JOIN tdSalesOrderTypes sot ON so.OrderType = sot.OrderType";
      sClause = msGetClause(oClientInfo, sParams);
      if ((sClause.bIsNotNullOrEmpty())) { sSQL = sSQL + " WHERE " + sClause; }
      sOrder = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder");
      // Sorting by the sign first keeps each group's rows together across pages; the cboOrder
      // value is appended unchanged as the secondary sort.
      sSQL = sSQL + " ORDER BY SIGN(sot.Fincancials)," + sOrder;
      // Only the requested page is fetched, using the reporting page size that glGetRptPageCount
      // also uses.
      rs = Sys.Data.DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSQL);

      //Konvertieren Netto,Steuer + Brutto
      while ((rs.EOF == false))
      {
        // Each amount is converted with the order's own booking date, currency and stored rate,
        // and the result overwrites the row value in place.
        rs["NetSum"].Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs["NetSum"].cValue, rs["BookingDate"].dtValue, rs["HiddenCurr"].sValue, rs["HiddenRate"].dValue, "", 0, true);
        rs["TaxSum"].Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs["TaxSum"].cValue, rs["BookingDate"].dtValue, rs["HiddenCurr"].sValue, rs["HiddenRate"].dValue, "", 0, true);
        // GrossSum is built from the NetSum and TaxSum values already written into this row by the
        // two lines above.
        rs["GrossSum"].Value = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs["NetSum"].cValue + rs["TaxSum"].cValue, rs["BookingDate"].dtValue, rs["HiddenCurr"].sValue, rs["HiddenRate"].dValue, "", 0, true);
        rs.MoveNext();
      }
      return rs;
    }


    public wfIRptInterface.clsRptFooter goGetRptFooter(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    {
      wfIRptInterface.clsRptFooter oReturn = new wfIRptInterface.clsRptFooter();
      decimal cSum = 0;
      decimal cTax = 0;
      // lType 0 makes mbGetSumValues add up the whole batch across all pages, with each amount
      // weighted by minus its sign, so the grand total is not limited to the page shown.
      mbGetSumValues(oClientInfo, sParams, 0, ref cSum, ref cTax);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      // Five blank cells put the label under Belegart and the three amounts under Nettobetrag,
      // Steuerbetrag and Bruttobetrag; the gross total is net plus tax.
      oReturn.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Gesamt"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem(cSum.gsFormatNumber(2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem(cTax.gsFormatNumber(2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem((cSum + cTax).gsFormatNumber(2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      if ((Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkOrderCurrUnit").bIsNotNullOrEmpty()))
      {
        oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      }
      return oReturn;
    }


    public wfIRptInterface.clsRptFooter goGetRptGroupFooter(Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
    {
      wfIRptInterface.clsRptFooter oReturn = new wfIRptInterface.clsRptFooter();
      decimal cSum = 0;
      decimal cTax = 0;
      // The group value is the sign the rows were grouped by; a group value of 0 becomes lType 0
      // and so gets the sign-weighted total of the whole batch instead of a group sum.
      int lType = Sys.Tools.DataTypeFunctions.glCInt(vntGroupValue);
      mbGetSumValues(oClientInfo, sParams, lType, ref cSum, ref cTax);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem(cSum.gsFormatNumber(2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem(cTax.gsFormatNumber(2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem((cSum + cTax).gsFormatNumber(2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

      if ((Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkOrderCurrUnit").bIsNotNullOrEmpty()))
      {
        oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
        oReturn.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
      }
      return oReturn;
    }



    public int glGetRptPageCount(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
    {
      //# Ermitteln Datensätze
      int lEntries;
      int lPageSize;
      // Counts batch items joined only to sales orders, using the same batch filter as the body.
      lEntries = Sys.Data.DataMethods.glGetDBCount(oClientInfo, " tdCentralTransactorBatchItems t  INNER JOIN tdSalesOrders so ON t.OrderID = so.OrderID", msGetClause(oClientInfo, sParams), "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (lEntries > 0)
      {
        //# Ermitteln Datensätze pro Seite und Seitenanzahl
        lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
        // Rounds up: 45 entries with a page size of 20 give (44 / 20) + 1 = 3 pages; no entries
        // give 0 pages.
        return (lEntries - 1) / lPageSize + 1;

      }
      else
      {
        return 0;
      }
    }

    private string msGetClause(Sys.Data.ClientInfo oClientInfo, string sParams)
    {
      string sClause;
      int lID = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBatchID"));
      // The alias t must name tdCentralTransactorBatchItems in every query that uses this clause,
      // as it does in the body, page count and sum queries.
      sClause = "t.BatchID=" + lID;
      return sClause;
    }

    private bool mbGetSumValues(Sys.Data.ClientInfo oClientInfo, string sParams, int lType, ref decimal cSum, ref decimal cTax)
    {
      string sSql;
      string sClause;
      decimal cDummy;

      sSql = "SELECT so.OrderSumGross-so.TaxSum AS NetSum, so.TaxSum, so.CurrUnit, so.BookingDate, so.CurrRate, SIGN(sot.Fincancials) AS CurrSign";
      sSql = sSql + " FROM tdCentralTransactorBatchItems t "
        + " INNER JOIN tdSalesOrders so ON t.OrderID = so.OrderID INNER JOIN tdSalesOrderTypes sot ON so.OrderType = sot.OrderType";
      sClause = msGetClause(oClientInfo, sParams);
      // A nonzero lType restricts the sums to one sign group; lType 0 keeps the whole batch.
      if ((lType != 0)) { sClause = sClause.gsClauseAnd("SIGN(sot.Fincancials)=" + lType); }
      if ((sClause.bIsNotNullOrEmpty())) { sSql = sSql + " WHERE " + sClause; }
      // This query is not paged, so the sums cover every item of the batch whatever page is shown.
      var rs = Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
      // Both totals are reset here, so any values passed in by the caller are discarded.
      cSum = 0;
      cTax = 0;
      while ((rs.EOF == false))
      {
        cDummy = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs["NetSum"].cValue, rs["BookingDate"].dtValue, rs["CurrUnit"].sValue, rs["CurrRate"].dValue, "", 0, true);
        // Only for the grand total is each amount multiplied by minus its sign: an invoice of 100
        // with sign -1 adds 100 and a credit note of 30 with sign 1 subtracts 30, giving 70, while
        // rows with sign 0 add nothing.
        if ((lType == 0)) { cDummy = cDummy * (decimal)(-rs["CurrSign"].lValue); }
        cSum = cSum + cDummy;
        cDummy = Sys.Main.Currencies.gcCurrConvert(oClientInfo, rs["TaxSum"].cValue, rs["BookingDate"].dtValue, rs["CurrUnit"].sValue, rs["CurrRate"].dValue, "", 0, true);
        if ((lType == 0)) { cDummy = cDummy * (decimal)(-rs["CurrSign"].lValue); }
        cTax = cTax + cDummy;
        rs.MoveNext();
      }
      // The result is always true; callers use only the ref totals.
      return true;
    }
  }
}
