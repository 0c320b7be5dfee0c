/*
 * Produces a daily invoice list report with one row per sales order tax line: column headers,
 * paged body rows, footer totals per tax key and a page count. The body, footer and page count
 * share the join from msGetTables and the filter from msGetClause, which reads its options from
 * the XML parameter string, so all three cover the same rows. Body rows are fetched one page at a
 * time. Amounts in a foreign currency are converted to the internal currency, repeated order
 * details are cleared, and the customer columns are filled from hidden fields. The footer is
 * called repeatedly through sRepeatParam: the first call gives the grand total, then each later
 * call gives one tax key until none remain. Before and after events let other code change the
 * query parts, header, footer or finished recordset.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


using dorrador;
using dorrador.Sys;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;

using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

using dorrador.TalsaLor.Stock;



namespace dorrador.TalsaLor.Reporting.SalesOrders
{
  /// <summary>
  /// Report provider for the daily invoice list, called through the IRptInterface methods below.
  /// </summary>
  public class SalesDailyInvoices : IRptInterface
  {
    // ######################################################################################
    // GetRptCaption; Liefert die Überschrift
    public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
    {
      string sRetVal = Dictionary.gsTranslate(oClientInfo, "Tagesrechnungsliste");

      return sRetVal;
    }
    // ######################################################################################

    // ######################################################################################
    // GetRptInfoString;
    public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
    {
      string sRetVal;

      // Every info string kind gets an empty string, so no extra info text is supplied.
      sRetVal = "";
      return sRetVal;
    }
    // ######################################################################################

    // ######################################################################################
    // GetRptHeader; Liefert Überschriften und Kolonn_Breiten
    public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
    {
      clsRptHeader oRetVal;

      oRetVal = new clsRptHeader();
      // Widths are passed as strings, and "*" gives the Kurzbezeichnung column the remaining
      // width. The 18 columns line up position by position with the 18 items built in
      // goGetRptFooter.
      oRetVal.gAddItem("50", "Datum", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("50", "Belegnr.", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("20", "Art", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("50", "Kundennr.", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("*", "Kurzbezeichnung", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("100", "Vertreter", wfEnumAligns.wfEnumAlignsLeft, "", 512);
      oRetVal.gAddItem("30", "Land", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("50", "EU USt-ID", wfEnumAligns.wfEnumAlignsLeft, "EUVATNumber", 512);
      oRetVal.gAddItem("30", "Umsatzsteuer", wfEnumAligns.wfEnumAlignsLeft, "", 2);
      oRetVal.gAddItem("30", "WKZ", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("50", "Netto", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("50", "Steuer", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("50", "Brutto", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("30", "Wkz. Beleg", wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem("50", "Netto Beleg", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("50", "Steuer Beleg", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("50", "Brutto Beleg", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("50", "Belegherkunft", wfEnumAligns.wfEnumAlignsLeft, "", 512);

      DynamicObject oBinding =  new DynamicObject();
      oBinding.set_Prop("Params", sParams);
      oBinding.set_Prop("Header", oRetVal);
      // Handlers get the header before its descriptions are translated, so columns they add or
      // rename are translated too.
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "RptSalesOrdersDailyInvoices", "GetRptHeader", "", oBinding);

      oRetVal.gbTranslateDescriptions(oClientInfo, "", "*"); 
      return oRetVal;
    }
    // ######################################################################################

    // ######################################################################################
    // GetRptBody; Liefert Daten (ein Recordset!) je Seite
    public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
    {
      Recordset oRetVal;
      string sFields, sTables, sClause, sOrder;

      string sBuffer = "";                
      // Rows whose CurrUnit differs from this unit are converted in the loop below.
      string sInternCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo);
      // Uses the same page size as glGetRptPageCount, so page numbers agree between the two
      // methods.
      int lPageSize = Settings.glGetPageSize(oClientInfo);

      sFields = "so.BookingDate, so.OrderID AS EntitySalesOrders, so.OrderNumber, so.OrderTypeInitials, ";
      // These four columns are empty placeholders that the loop fills from the hidden c1/c2
      // fields. The VAT number on the order wins over the customer's EUVATNumber.
      sFields += " '' AS CustomerNumber, '' AS Matchcode, '' AS RepMatchcode, '' AS Country, COALESCE (so.VATNumber, c1.EUVATNumber) AS EUVATNumber,";
      // Builds a label from the tax key followed by the rate in parentheses with a percent sign.
      sFields += "CONVERT(VARCHAR,sotx.TaxKey) + ' (' +  CONVERT(VARCHAR,sotx.TaxRate) + '%)',";
      sFields += " so.CurrUnit,";
      // With PriceType -1, TaxBase holds the gross amount, so net is TaxBase minus TaxValue.
      // Otherwise TaxBase is already net. Multiplying by -1*Sign(sot.Fincancials) gives positive
      // amounts for order types with negative Fincancials. Example: PriceType -1, TaxBase 119,
      // TaxValue 19, Fincancials -1 gives net 100, tax 19, gross 119.
      sFields += " CASE so.PriceType WHEN -1 THEN (sotx.TaxBase-sotx.TaxValue)*-1*Sign(sot.Fincancials) ELSE sotx.TaxBase*-1*Sign(sot.Fincancials) END AS TaxBase,";
      sFields += "   sotx.TaxValue*-1*Sign(sot.Fincancials) AS TaxValue, ";
      sFields += " CASE so.PriceType WHEN -1 THEN sotx.TaxBase*-1*Sign(sot.Fincancials) ELSE (sotx.TaxBase+sotx.TaxValue)*-1*Sign(sot.Fincancials) END AS SumGross";

      // The same expressions are repeated under the ...Order names. The loop never converts these,
      // so they keep the amounts in the order's own currency, while TaxBase, TaxValue and SumGross
      // are converted.
      sFields += ", so.CurrUnit AS CurrUnitOrder, ";
      sFields += " CASE so.PriceType WHEN -1 THEN (sotx.TaxBase-sotx.TaxValue)*-1*Sign(sot.Fincancials) ELSE sotx.TaxBase*-1*Sign(sot.Fincancials) END AS TaxBaseOrder,";
      sFields += " sotx.TaxValue*-1*Sign(sot.Fincancials) AS TaxValueOrder, ";
      sFields += " CASE so.PriceType WHEN -1 THEN sotx.TaxBase*-1*Sign(sot.Fincancials) ELSE (sotx.TaxBase+sotx.TaxValue)*-1*Sign(sot.Fincancials) END AS SumGrossOrder";

      sFields += ",so.OrderSource";

      // hidden fields
      sFields += ", so.BookingPeriod AS hiddenBookingPeriod, so.CurrRate AS hiddenCurrRate";
      // c1 is the ordering customer (so.CustomerID) and c2 is the invoice recipient
      // (so.InvoiceTo). Both are LEFT joins, so either set can be NULL.
      sFields += ", c1.CustomerNumber AS hiddenC1Number, a1.Matchcode AS hiddenC1Matchcode, ar1.Matchcode AS hiddenC1RepMatchcode, a1.Country AS hiddenC1Country";
      sFields += ", c2.CustomerNumber AS hiddenC2Number, a2.Matchcode AS hiddenC2Matchcode, ar2.Matchcode AS hiddenC2RepMatchcode, a2.Country AS hiddenC2Country";

      sTables = msGetTables(oClientInfo, sParams);
      sClause = msGetClause(oClientInfo, sParams);
      // Sorting by date and then order number keeps all tax lines of one order together, which the
      // duplicate check in the loop relies on.
      sOrder = "so.BookingDate, so.OrderNumber";
      
      DynamicObject oBinding =  new DynamicObject();
      oBinding.set_Prop("Params", sParams);
      oBinding.set_Prop("Fields", sFields);
      oBinding.set_Prop("Tables", sTables);
      oBinding.set_Prop("Clause", sClause);
      oBinding.set_Prop("Order", sOrder);
      // Handlers may rewrite any query part through the binding. The values are read back
      // afterwards, and a property a handler removes comes back as an empty string.
      SysEvents.gbRaiseBeforeEventObject(oClientInfo, "RptSalesOrdersDailyInvoices", "GetRptBody", "", oBinding);

      sFields = oBinding.get_sProp("Fields", "");
      sTables = oBinding.get_sProp("Tables", "");
      sClause = oBinding.get_sProp("Clause", "");
      sOrder = oBinding.get_sProp("Order", "");

      // Only the requested page is fetched, using the page size read above.
      oRetVal = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, "", sOrder, wfEnumDataSources.wfDataSourceClient);

      // Umrechnen
      while (!oRetVal.EOF)
      {
        if (oRetVal.get_Fields("CurrUnit").sValue != sInternCurrUnit)
        {
          double dCurrRate;

          // A NULL stored rate is passed to the converter as 0, together with the booking date.
          if (DataTypeFunctions.IsDBNull(oRetVal.get_Fields("hiddenCurrRate").Value))
            dCurrRate = 0;
          else
            dCurrRate = oRetVal.get_Fields("hiddenCurrRate").dValue;

          // BookingDate is read here, before the duplicate check may clear it, so conversion must
          // stay ahead of that step.
          oRetVal.get_Fields("TaxValue").Value = Currencies.gcCurrConvert(oClientInfo, oRetVal.get_Fields("TaxValue").cValue, oRetVal.get_Fields("BookingDate").dtValue,
                                                 oRetVal.get_Fields("CurrUnit").sValue, dCurrRate, sInternCurrUnit, 0, true);
          oRetVal.get_Fields("TaxBase").Value = Currencies.gcCurrConvert(oClientInfo, oRetVal.get_Fields("TaxBase").cValue, oRetVal.get_Fields("BookingDate").dtValue,
                                                oRetVal.get_Fields("CurrUnit").sValue, dCurrRate, sInternCurrUnit, 0, true);
          // Gross is rebuilt from the two converted amounts instead of being converted on its own.
          oRetVal.get_Fields("SumGross").Value = oRetVal.get_Fields("TaxValue").cValue + oRetVal.get_Fields("TaxBase").cValue;
          
          // The row is marked with the internal unit so the WKZ column matches the converted
          // amounts.
          oRetVal.get_Fields("CurrUnit").Value = sInternCurrUnit;
        }
        // sBuffer starts empty on every call. The first row of each page therefore always shows
        // its order details, even when the order continues from the previous page.
        if (oRetVal.get_Fields("OrderNumber").sValue == sBuffer)
        {
          // Later tax lines of the same order show only their tax and amount columns. Date,
          // number, entity id and type are cleared.
          oRetVal.get_Fields("BookingDate").Value = "";
          oRetVal.get_Fields("OrderNumber").Value = "";
          oRetVal.get_Fields("EntitySalesOrders").Value = 0;
          oRetVal.get_Fields("OrderTypeInitials").Value = "";
          oRetVal.get_Fields("CustomerNumber").Value = "";
          oRetVal.get_Fields("Matchcode").Value = "";
        }
        else
          sBuffer = oRetVal.get_Fields("OrderNumber").sValue;

        // The invoice recipient is preferred when one is present. Otherwise the ordering
        // customer's number, matchcode, representative matchcode and country are shown.
        if (oRetVal.get_Item("hiddenC2Number").sValue.bIsNullOrEmpty())
        {
          oRetVal.get_Item("CustomerNumber").Value  = oRetVal.get_Item("hiddenC1Number").sValue;
          oRetVal.get_Item("Matchcode").Value       = oRetVal.get_Item("hiddenC1Matchcode").sValue;      
          oRetVal.get_Item("RepMatchcode").Value    = oRetVal.get_Item("hiddenC1RepMatchcode").sValue;
          oRetVal.get_Item("Country").Value         = oRetVal.get_Item("hiddenC1Country").sValue;
        }
        else
        {
          oRetVal.get_Item("CustomerNumber").Value  = oRetVal.get_Item("hiddenC2Number").sValue;
          oRetVal.get_Item("Matchcode").Value       = oRetVal.get_Item("hiddenC2Matchcode").sValue;      
          oRetVal.get_Item("RepMatchcode").Value    = oRetVal.get_Item("hiddenC2RepMatchcode").sValue;
          oRetVal.get_Item("Country").Value         = oRetVal.get_Item("hiddenC2Country").sValue;
        }

        oRetVal.MoveNext();
      }

      oBinding =  new DynamicObject();
      oBinding.set_Prop("Params", sParams);
      oBinding.set_Prop("rs", oRetVal);
      // Handlers receive the finished recordset after conversion and blanking.
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "RptSalesOrdersDailyInvoices", "GetRptBody", "", oBinding);

      return oRetVal;
    }
    // ######################################################################################

    // ######################################################################################
    // GetRptFooter; Liefert Schlußsummen
    public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
    {
      clsRptFooter oRetVal;
      Recordset      oRs;
      string         sSql;
      string         sTaxKey, sTaxRate;
      string         sInternCurrUnit;
      string         sClause;
      double         dCurrRate;
      decimal        dTotalBase, dTotalValue;

      sInternCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo);

      // Gibt's weitere SteuerSchlüssel?
      sClause = msGetClause(oClientInfo, sParams);
      sTaxKey = "";
      sTaxRate = "";
      // Empty sRepeatParam marks the first call. It is set to "-1" and sTaxKey stays empty, so
      // this call totals all tax keys. Each later call looks up the smallest TaxKey above the
      // previous one. For keys 1 and 3, the calls produce the total, then key 1, then key 3, and
      // the fourth call clears sRepeatParam and returns null.
      if (sRepeatParam.bIsNullOrEmpty())
        sRepeatParam = "-1";
      else
      {
        // DISTINCT with ORDER BY puts the smallest remaining key first, and only that first row is
        // used.
        sSql = "SELECT DISTINCT sotx.TaxKey, sotx.TaxRate FROM " + msGetTables(oClientInfo, sParams);
        sSql = sSql + " WHERE sotx.TaxKey>" + DataTypeFunctions.glCInt(sRepeatParam).ToString();
        sSql = sSql + " AND " + sClause;
        sSql = sSql + " ORDER BY sotx.TaxKey";
        oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
        if (oRs.EOF)
        {
          sRepeatParam = "";
          return null;
        }

        sTaxKey = oRs.get_Fields("TaxKey").sValue;
        sTaxRate = oRs.get_Fields("TaxRate").sValue;
        sRepeatParam = sTaxKey;
      }

      sSql = "SELECT so.CurrUnit,";
      sSql = sSql + "   CASE so.PriceType WHEN -1 THEN (sotx.TaxBase - sotx.TaxValue)*-1*Sign(sot.Fincancials) ELSE sotx.TaxBase*-1*Sign(sot.Fincancials) END AS TaxBase, ";
      sSql = sSql + " sotx.TaxValue*-1*Sign(sot.Fincancials) AS TaxValue, so.BookingDate, so.CurrRate FROM ";
      sSql = sSql + msGetTables(oClientInfo, sParams);
      sSql = sSql + " WHERE " + sClause;
      // The TaxKey filter is appended only when a key was chosen, so the first call stays
      // unfiltered.
      sSql = DataTools.gsClauseAnd(sSql, "sotx.TaxKey=" + DataTypeFunctions.glCInt(sTaxKey).ToString(), sTaxKey.bIsNotNullOrEmpty());
      dTotalBase = 0;
      dTotalValue = 0;
      // This query is not paged, so the totals cover all rows that match the clause across every
      // page.
      oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);

      while (!oRs.EOF)
      {
        // Applies the same currency rule as the body: rows already in the internal currency are
        // summed directly, and others are converted with their booking date and stored rate (0 if
        // NULL).
        if (oRs.get_Fields("CurrUnit").sValue == sInternCurrUnit)
        {
          dTotalValue = dTotalValue + oRs.get_Fields("TaxValue").cValue;
          dTotalBase = dTotalBase + oRs.get_Fields("TaxBase").cValue;
        }
        else
        {
          if (DataTypeFunctions.IsDBNull(oRs.get_Fields("CurrRate").Value))
            dCurrRate = 0;
          else
            dCurrRate = oRs.get_Fields("CurrRate").dValue;

          dTotalValue = dTotalValue + Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("TaxValue").cValue, oRs.get_Fields("BookingDate").dtValue,
                                                               oRs.get_Fields("CurrUnit").sValue, dCurrRate, sInternCurrUnit, 0, true);
          dTotalBase = dTotalBase + Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("TaxBase").cValue, oRs.get_Fields("BookingDate").dtValue,
                                                 oRs.get_Fields("CurrUnit").sValue, dCurrRate, sInternCurrUnit, 0, true);
        }

        oRs.MoveNext();
      }
      oRetVal = new clsRptFooter();
      // Four blank cells place the label under the fifth header column, Kurzbezeichnung.
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      
      // An empty sTaxKey means the grand total row, and otherwise the label names the tax key and
      // its rate.
      if (sTaxKey.bIsNullOrEmpty())
        oRetVal.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamt"), wfEnumAligns.wfEnumAlignsRight, "");
      else
        oRetVal.gAddItem("(" + Dictionary.gsTranslate(oClientInfo, "davon mit Steuerschlüssel") + " " + sTaxKey + "/" + sTaxRate + "%)", wfEnumAligns.wfEnumAlignsRight, "");

      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");

      // The currency and the three sums fall under the WKZ, Netto, Steuer and Brutto columns.
      // Gross is base plus tax, formatted with thousands separators and two decimals.
      oRetVal.gAddItem(sInternCurrUnit, wfEnumAligns.wfEnumAlignsLeft, "");
      oRetVal.gAddItem(StringFunctions.Format(dTotalBase, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem(StringFunctions.Format(dTotalValue, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem(StringFunctions.Format(dTotalBase + dTotalValue, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight, "");
      

      // Five trailing blanks fill the order currency columns and Belegherkunft, bringing the
      // footer to 18 items.
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");
      oRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight, "");

      DynamicObject oBinding =  new DynamicObject();
      oBinding.set_Prop("Params", sParams);
      oBinding.set_Prop("Footer", oRetVal);
      oBinding.set_Prop("TaxKey", sTaxKey);
      // The tax key is passed along so handlers can tell the total row (empty key) from the
      // per-key rows.
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "RptSalesOrdersDailyInvoices", "GetRptFooter", "", oBinding);
      return oRetVal;
    }
    // ######################################################################################

    // ######################################################################################
    // GetRptGroupFooter; Liefert Gruppensummen
    public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
    {
      // Returns null, so this report has no group totals.
      return null;
    }
    // ######################################################################################

    // ######################################################################################
    // GetRptPageCount; 
    public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
    {
      // Counts joined rows (one per tax line, not per order) with the same tables and clause as
      // the body.
      int lRetVal = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), "*", wfEnumDataSources.wfDataSourceClient);
      if (lRetVal > 0)
      {
        int lPageSize = Settings.glGetPageSize(oClientInfo);
        // Rounds up to whole pages. For example, 101 rows with page size 50 gives (100)/50+1 = 3,
        // and 100 rows gives 99/50+1 = 2.
        return (lRetVal - 1) / lPageSize + 1;
      }    
      else
        return 0;
    }
    // ######################################################################################

    // ######################################################################################
    // msGetTables; liefert die Tabellen
    private static string msGetTables(ClientInfo oClientInfo, string sParams)
    {
      string sRetVal;

      // The inner join on tdSalesOrderTaxes yields one row per tax line and drops orders with
      // none. The LEFT joins keep orders that lack a customer, address or representative.
      sRetVal = "tdSalesOrders so ";
      sRetVal = sRetVal + " INNER JOIN tdSalesOrderTypes sot ON so.OrderType=sot.OrderType";
      sRetVal = sRetVal + " INNER JOIN tdSalesOrderTaxes sotx ON so.OrderID=sotx.OrderID";
      sRetVal = sRetVal + " LEFT JOIN tdCustomers c1 ON so.CustomerID=c1.CustomerID";
      sRetVal = sRetVal + " LEFT JOIN tdAddresses a1 ON c1.AddressID=a1.AddressID";
      sRetVal = sRetVal + " LEFT JOIN tdRepresentatives r1 ON so.RepresentativeID=r1.RepresentativeID";
      sRetVal = sRetVal + " LEFT JOIN tdAddresses ar1 ON r1.AddressID = ar1.AddressID";
      sRetVal = sRetVal + " LEFT JOIN tdCustomers c2 ON so.InvoiceTo=c2.CustomerID";
      sRetVal = sRetVal + " LEFT JOIN tdAddresses a2 ON c2.AddressID=a2.AddressID";
      sRetVal = sRetVal + " LEFT JOIN tdRepresentatives r2 ON so.RepresentativeID=r2.RepresentativeID";
      sRetVal = sRetVal + " LEFT JOIN tdAddresses ar2 ON r2.AddressID = ar2.AddressID";

      return sRetVal;
    }
    // ######################################################################################

    // ######################################################################################
    // msGetClause; liefert die Bedingungen
    private string msGetClause(ClientInfo oClientInfo, string sParams)
    {
      string sRetVal;

      // Order types with Fincancials 0 are always excluded. For these, Sign() would reduce every
      // amount to zero.
      sRetVal = " sot.Fincancials <> 0 ";
      // Limits the report to the user's division unless chkAllDivisions holds a non-empty value.
      if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
        sRetVal = DataTools.gsClauseAnd(sRetVal, "so.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

      string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
      string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");

      // Each date bound is inclusive and is added only when the text parses as a date, so a blank
      // or invalid field leaves that side open.
      sRetVal = DataTools.gsClauseAnd(sRetVal, "so.BookingDate>=" + DataTools.gsDate2Sql(sDateFrom), DataTypeFunctions.IsDate(sDateFrom));
      sRetVal = DataTools.gsClauseAnd(sRetVal, "so.BookingDate<=" + DataTools.gsDate2Sql(sDateTo), DataTypeFunctions.IsDate(sDateTo));

      // A missing or non-numeric order type converts to 0, which means no filter. The
      // representative filter below follows the same rule.
      int lValue = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtOrderType", ""));
      if(lValue != 0)
        sRetVal = DataTools.gsClauseAnd(sRetVal, "so.OrderType=" + lValue.ToString());

      lValue = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtRepresentativeID", ""));
      if(lValue != 0)
        sRetVal = DataTools.gsClauseAnd(sRetVal, "so.RepresentativeID=" + lValue.ToString());
      
      // Belegherkunft - ggf. einschränken
      string sParamOrderSource = XmlFunctions.gsGetXMLText(sParams, "txtOrderSource", "");
      // Passes the order source through gs2Sql and adds it only when the parameter is non-empty.
      sRetVal = sRetVal.gsClauseAnd("so.OrderSource=" + sParamOrderSource.gs2Sql(), sParamOrderSource.bIsNotNullOrEmpty());

      DynamicObject oBinding =  new DynamicObject();
      oBinding.set_Prop("Params", sParams);
      oBinding.set_Prop("Clause", sRetVal);
      string rptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
      // The event is keyed by the report name taken from the parameters. Whatever clause a handler
      // leaves in the binding is used by the body, footer and page count alike.
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", rptName, "", oBinding); // ggf.  Tabelle (Index, Spalte) bzw. Clause erweitert
      sRetVal = oBinding.get_sProp("Clause", "");

      return sRetVal;
    }
    // ######################################################################################
  }
}
