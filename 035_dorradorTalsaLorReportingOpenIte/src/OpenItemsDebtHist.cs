/*
 * Produces a historical open-items list of customer debt as it stood on a cut-off date. The
 * cut-off date comes from txtCalcDate or, when that is not a valid date, from the client's booking
 * date. The header, body, page count and footers all query over the same joins from msGetTables
 * and the same filter from msGetClause, and apply the same cboCompleted HAVING test, so they cover
 * the same open items. The body sums sub-postings per open item, converts the amounts into the
 * chosen view currency row by row, and fills in overdue days and balance. The header and footer
 * add their items in the order of the body's columns, which shift with chkGroup, chkShowOICurr,
 * chkShowMemo and whether a cession text exists.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.Extensions;
using dorrador.Sys.Xml;
using static dorrador.Sys.Xml.XmlFunctions;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.ReportingTools;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
    /// <summary>
    /// Each public method reads its options from the same sParams XML string and keeps no state
    /// between calls, so helpers such as msCessionText and mdtCalcDate are evaluated again in each
    /// method that needs them.
    /// </summary>
    public class OpenItemsDebtHist : IRptInterface
    {
        #region Public methods

        /// <summary>
        /// The caption gets the cut-off date appended as a translated label plus the short date,
        /// using the same fallback to the booking date as the body query.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            var StichtagDate = mdtCalcDate(oClientInfo, sParams);
            string fsCaption = OpenItemsHelper.fsCaption(oClientInfo, sParams, "Offene Posten-Liste Kunden Historisch", StichtagDate);
            return fsCaption + "<br>" + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Stichtag") + ": " + StichtagDate.ToShortDateString();
        }

        /// <summary>
        /// Only the group header request is answered; every other info string request returns an
        /// empty string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sText = "";

            if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // RptGroupValue carries the group's customer ID, which the body emits as
                // rptGroupCustomerID when grouping. glCInt turns it into an integer before it
                // enters the WHERE text.
                var sbSQL = new StringBuilder(@"SELECT tdCustomers.CustomerNumber, tdAddresses.Matchcode, tdCustomers.MatchcodeAdd");
                sbSQL.Append(",tdAddresses.Name1, tdAddresses.Street, tdAddresses.Country, tdAddresses.PostalCode, tdAddresses.City");
                sbSQL.Append(@" FROM tdCustomers INNER JOIN tdAddresses ON (tdCustomers.AddressID=tdAddresses.AddressID)");
                sbSQL.Append(@" WHERE CustomerID=" + glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString());
                var rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sbSQL.ToString());
                // The text starts with the $EntityCustomers$ marker and the customer number,
                // followed by name, street, country, postal code and city; the matchcode addition
                // is appended only when it is filled.
                sText = "$EntityCustomers$" + rs.get_Fields("CustomerNumber").sValue;
                sText = sText + " - " + rs.get_Item("Name1").sValue + ", " + rs.get_Item("Street").sValue + ", " + rs.get_Item("Country").sValue + " " + rs.get_Item("PostalCode").sValue + " " + rs.get_Item("City").sValue;
                if (rs.get_Fields("MatchcodeAdd").sValue.bIsNotNullOrEmpty())
                    sText = sText + " - " + rs.get_Fields("MatchcodeAdd").sValue;
            }

            return sText;
        }

        /// <summary>
        /// Header items must match the body's visible columns in count and order. As the item
        /// counts show, body columns named with the Entity, hidden or rptGroup prefixes get no
        /// header item.
        /// </summary>
        public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            var sReport = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");
            // The grouping flag counts as set whenever chkGroup has any non-empty value;
            // grsGetRptBody tests it the same way.
            var bGroup = XmlFunctions.gsGetXMLText(sParams, "chkGroup", "").bIsNotNullOrEmpty();
            var sCessionText = msCessionText(oClientInfo, sParams);
            wfIRptInterface.clsRptHeader oHeader;
            oHeader = new wfIRptInterface.clsRptHeader();

            // The cession column comes first because the body selects 'Z' AS CessionText before
            // every other column whenever the cession text is not empty.
            if (sCessionText.bIsNotNullOrEmpty())
                oHeader.gAddItem("15", "Z", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter);

            // Without grouping, the customer columns appear on each row; with grouping, the
            // customer data moves into the group header text built by gsGetRptInfoString.
            if (!bGroup)
            {
                oHeader.gAddItem("50", "Kundennr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("100", "Zusatz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("100", "Name", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oHeader.gAddItem("120", "Name (Zusatz)", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oHeader.gAddItem("100", "Sperrkennzeichen", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                // Each optional column set appends a suffix to the report name, for example REPORT
                // followed by NoGroup and ShowMemo. The combined name is stored in the session
                // cache below, so layouts with different columns get different setting names.
                sReport = sReport + "NoGroup";
            }

            oHeader.gAddItem("50", "OP-Nr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Belegdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("50", "Belegnr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("50", "OP-Datum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Fälligkeit", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("30", "MS", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Inkassoart", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Vertreter", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("30", "Wkz.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("50", "Rechnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("50", "Zahlung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("50", "Rest", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // These four items sit right after Rest because the body selects the open item's
            // currency and its three own-currency sums right after BalanceInternal.
            if (XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr", "").bIsNotNullOrEmpty())
            {
                oHeader.gAddItem("30", "Wkz. OP", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("50", "Rechnung OP", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oHeader.gAddItem("50", "Zahlung OP", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oHeader.gAddItem("50", "Rest OP", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                sReport = sReport + "ShowIOCurr";
            };

            if (XmlFunctions.gsGetXMLText(sParams, "chkShowMemo", "").bIsNotNullOrEmpty())
            {
                oHeader.gAddItem("120", "Memo", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                sReport = sReport + "ShowMemo";
            };

            // The trailing items follow the body's column order, from the WaitState marker through
            // the discount dates, percentages and discounted amounts to OverdueDays.
            oHeader.gAddItem("10", "!", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("50", "Liefersperre", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("150", "Letzte Mahnung Kunde", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("150", "Letzte Mahnung OP", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("150", "Keine Mahnung bis", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("50", "BS", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oHeader.gAddItem("120", "Termin Skonto1", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oHeader.gAddItem("120", "Termin Skonto2", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oHeader.gAddItem("80", "Skonto1,%", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oHeader.gAddItem("80", "Skonto2,%", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oHeader.gAddItem("120", "Rechnung (Skonto1)", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oHeader.gAddItem("120", "Rechnung (Skonto2)", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oHeader.gAddItem("100", "Überfällige Tage", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);

            // Column captions are written in German and translated here for the client.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            // The name is stored under Reporting, Settings, Name in the session cache on every
            // header request, so the latest header call decides the stored name.
            oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "OpenItemsDebtHist" + sReport);

            return oHeader;
        }

        /// <summary>
        /// Builds one page of rows. The SQL groups sub-postings per open item up to the cut-off
        /// date. After the page is fetched, each row's amounts are converted into the view
        /// currency, and OverdueDays and BalanceInternal are written into the recordset itself.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {

            bool bGroup = XmlFunctions.gsGetXMLText(sParams, "chkGroup", "").bIsNotNullOrEmpty();
            // The reporting page size is used both for this page and for the page count, so both
            // agree on how rows split into pages.
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            bool bShowICurr = XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr", "").bIsNotNullOrEmpty();
            bool bShowMemo = XmlFunctions.gsGetXMLText(sParams, "chkShowMemo", "").bIsNotNullOrEmpty();
            var sCurrView = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView", "");
            var sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // The sort text is reduced to word characters, dots, commas and whitespace, so
            // "tdAddresses.Matchcode DESC" passes unchanged while "OpenItemNr;" becomes
            // "OpenItemNr".
            sOrder = Regex.Replace(sOrder, @"[^\w\.,\s]", "");

            // bSumUnit decides below whether foreign-currency rows are converted from the
            // internal-currency sums or from the open item's own-currency sums.
            var bSumUnit = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurrView);
            var sCessionText = msCessionText(oClientInfo, sParams);
            // The report footer text explains the Z marker shown in the cession column.
            if (sCessionText.bIsNotNullOrEmpty())
                gbSetReportFooterText(oClientInfo, "Z = " + sCessionText);

            StringBuilder sbSQL = new StringBuilder();

            sbSQL.Append("SELECT ");
            if (sCessionText.bIsNotNullOrEmpty()) sbSQL.Append(" 'Z' AS CessionText,");
            if (bGroup) sbSQL.Append("tdCustomers.CustomerID AS rptGroupCustomerID,"); else sbSQL.Append(@"tdCustomers.CustomerID AS EntityCustomers, tdCustomers.CustomerNumber, tdAddresses.Matchcode, tdCustomers.MatchcodeAdd, tdAddresses.Name1,tdAddresses.Name2,ft.FreezeTypeDesc,");

            // The open item ID is selected first as an Entity column and gets no header item;
            // OpenItemNr is the first shown open-item column.
            sbSQL.Append("oi.OpenItemID AS EntityOpenItemsDebt, oi.OpenItemNr, ");

            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // The earliest document date of invoiced sub-postings is computed only when the
            // Belegdatum column is shown. Otherwise a NULL keeps the column position without
            // running the subquery for each row.
            if (ReportingTools.gbSettingShowCol(oClientInfo, sReport, "Belegdatum", true))
            {
                sbSQL.Append("(SELECT MIN(DocumentDate) FROM tdOpenItemsDebtSub WHERE tdOpenItemsDebtSub.OpenItemID=oi.OpenItemID AND Invoiced<>0) AS DocDate, ");
            }
            else
            {
                sbSQL.Append("NULL AS DocDate,");
            }

            sbSQL.Append("oi.DocumentNr,");
            sbSQL.Append("oi.InitialDate, oi.DueDate, oi.ReminderLevel,");
            sbSQL.Append("tdCollectionTypes.CollectionTypeDesc,");
            sbSQL.Append("tdRepresentatives.RepresentativeNumber,");
            // The view currency is emitted as a literal string column, so every row shows the same
            // currency code under Wkz.
            sbSQL.Append(sCurrView.gs2Sql() + ",");
            // Despite the names, InvoicedInternal and PayedInternal start as sums in the open
            // item's own currency, and cash discount counts as payment. The loop below overwrites
            // them with converted values whenever the row's currency differs from the view
            // currency.
            sbSQL.Append("SUM(tdOpenItemsDebtSub.Invoiced) AS InvoicedInternal,");
            sbSQL.Append("SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount) AS PayedInternal,");
            sbSQL.Append("SUM(tdOpenItemsDebtSub.InvoicedInternal) AS hiddenInvoicedInternal,");
            sbSQL.Append("SUM(tdOpenItemsDebtSub.PayedInternal) AS hiddenPayedInternal,");
            // BalanceInternal is selected as a NULL character column so the loop can store the
            // formatted balance text in it.
            sbSQL.Append("CONVERT(CHAR, NULL) AS BalanceInternal,");
            // With chkShowOICurr, the open item's currency and its invoiced, paid and remaining
            // sums in that currency are shown without conversion.
            if (bShowICurr) { sbSQL.Append("oi.CurrUnit, SUM(tdOpenItemsDebtSub.Invoiced) AS SumInvoiced,"); sbSQL.Append("SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount),"); sbSQL.Append("SUM(tdOpenItemsDebtSub.Invoiced-tdOpenItemsDebtSub.Payed-tdOpenItemsDebtSub.CashDiscount),"); }
            // The memo is cast to nvarchar(4000) inside MIN so the text column can appear in a
            // grouped query without being listed in GROUP BY.
            if (bShowMemo) sbSQL.Append("MIN( CAST(oi.MemoText AS nvarchar(4000))),");
            // The wait marker shows "!" for any non-zero WaitState and stays empty for zero; the
            // freeze column shows the translated "Ja" in the same way for a non-zero isFreezed.
            sbSQL.Append("CASE oi.WaitState WHEN 0 THEN '' ELSE '!' END");
            sbSQL.Append(",CASE tdCustomers.isFreezed WHEN 0 THEN '' ELSE '" + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ja") + "' END");
            sbSQL.Append(",tdCustomers.LastReminderDate,oi.LastReminderDate, oi.NoReminderUntil");
            sbSQL.Append(",oi.CurrUnit as hiddenCurr");
            sbSQL.Append(",oi.DivisionNr");
            sbSQL.Append(",oi.DueDateCashDiscount1");
            sbSQL.Append(",oi.DueDateCashDiscount2");
            sbSQL.Append(",oi.CashDiscountPercentage1");
            sbSQL.Append(",oi.CashDiscountPercentage2");
            // The discount base is SumInvoicedCashDiscountable when HasSumCashDiscountable is -1,
            // and SumInvoiced otherwise. Example: SumInvoiced 1000, discountable 800, flag -1 and
            // 2 percent give 1000 - 800*2/100 = 984; without the flag the same values give 1000 -
            // 1000*2/100 = 980.
            sbSQL.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage1/100) AS SumToPay1");
            sbSQL.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage2/100) AS SumToPay2");
            // OverdueDays starts at 0 and is filled per row in the loop, so items that are not yet
            // due keep 0.
            sbSQL.Append(",0 AS OverdueDays");
            // The FROM text and the WHERE text come from the same helpers as the page count and
            // footers, so all three see the same set of open items.
            sbSQL.Append(" FROM " + msGetTables(oClientInfo, sParams));
            var sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
            {
                sbSQL.Append(" WHERE ");
                sbSQL.Append(sClause);
            }

            // The GROUP BY lists every non-aggregated selected column, including the customer
            // columns that are selected only without grouping.
            string sGroupBy = "oi.OpenItemID, tdCustomers.CustomerID, tdCustomers.CustomerNumber,tdAddresses.Matchcode, tdCustomers.MatchcodeAdd, tdAddresses.Name1,tdAddresses.Name2,ft.FreezeTypeDesc,oi.OpenItemNr, oi.DocumentNr, oi.DueDate, oi.ReminderLevel,tdCollectionTypes.CollectionTypeDesc, tdRepresentatives.RepresentativeNumber,oi.InitialDate, oi.CurrUnit,oi.WaitState,tdCustomers.isFreezed,tdCustomers.LastReminderDate,oi.LastReminderDate, oi.NoReminderUntil,oi.DivisionNr,oi.DueDateCashDiscount1,oi.DueDateCashDiscount2,oi.CashDiscountPercentage1,oi.CashDiscountPercentage2,oi.SumInvoiced,oi.HasSumCashDiscountable,oi.SumInvoicedCashDiscountable";

            sbSQL.Append(" GROUP BY ");
            sbSQL.Append(sGroupBy);

            // cboCompleted 1 keeps items whose remaining amount is below 0.01 in absolute value,
            // and 2 keeps those with at least 0.01; any other value keeps all items. Example:
            // invoiced 100.00 and paid 99.995 differ by 0.005, so that item counts as completed.
            switch (XmlFunctions.gsGetXMLText(sParams, "cboCompleted", ""))
            {
                case "1":
                    sbSQL.Append(@" HAVING ABS(SUM(tdOpenItemsDebtSub.Invoiced) - SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount))<0.01 "); break;
                case "2":
                    sbSQL.Append(@" HAVING ABS(SUM(tdOpenItemsDebtSub.Invoiced) - SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount))>=0.01 "); break;
                default:
                    break;
            }

            sbSQL.Append(" ORDER BY ");
            // Grouped output sorts by customer first so the rows of one customer stay together
            // under their group header. CustomerID after Matchcode separates customers that share
            // a matchcode.
            if (bGroup)
            {
                switch (sOrder)
                {
                    case "CustomerNumber":
                        sbSQL.Append("tdCustomers.CustomerNumber,tdCustomers.CustomerID,OpenItemNr");
                        break;
                    case "Matchcode":
                        sbSQL.Append("tdAddresses.Matchcode,tdCustomers.CustomerID,OpenItemNr");
                        break;
                    default:
                        // Any other sort value is appended after the customer keys, so "DueDate"
                        // gives "tdAddresses.Matchcode,tdCustomers.CustomerID,DueDate".
                        sbSQL.Append("tdAddresses.Matchcode,tdCustomers.CustomerID");
                        sbSQL.Append("," + sOrder);
                        break;
                }
            }
            else
            {
                // Customer number and open item number are added as tie breakers unless already
                // chosen, so "DueDate" gives "DueDate,CustomerNumber,OpenItemNr".
                sbSQL.Append(sOrder);
                if (sOrder != "CustomerNumber") sbSQL.Append(",CustomerNumber");
                if (sOrder != "OpenItemNr") sbSQL.Append(",OpenItemNr");
            }

            // The cut-off date drives both the overdue-day count and the exchange-rate date for
            // every conversion below.
            var dtCalc = mdtCalcDate(oClientInfo, sParams);
            string sCurrUnitInternal = null;
            if (bSumUnit)
            {
                // The internal currency is looked up for the period that contains the cut-off
                // date.
                var lPeriodNr = Period.glDate2Period(oClientInfo, dtCalc);
                sCurrUnitInternal = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, lPeriodNr);
            }

            // Paging happens in the database, so the conversion loop below touches only the rows
            // of the requested page.
            Recordset objRs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sbSQL.ToString());

            while (!objRs.EOF)
            {

                // Rows already in the view currency keep their summed amounts; the comparison
                // ignores case.
                if (!string.Equals(objRs.get_Item("hiddenCurr").sValue, sCurrView, StringComparison.CurrentCultureIgnoreCase))
                {

                    if (bSumUnit)
                    {
                        // With bSumUnit, the hidden internal-currency sums are converted from the
                        // internal currency into the view currency, replacing the own-currency
                        // sums in the shown columns.
                        objRs.get_Item("PayedInternal").Value = dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo,
                          objRs.get_Item("hiddenPayedInternal").cValue, dtCalc,
                          sCurrUnitInternal, 0, sCurrView, 0, true);

                        objRs.get_Item("InvoicedInternal").Value = dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo,
                          objRs.get_Item("hiddenInvoicedInternal").cValue, dtCalc,
                          sCurrUnitInternal, 0, sCurrView, 0, true);
                    }
                    else
                    {
                        // Without bSumUnit, the open item's own-currency sums are converted from
                        // hiddenCurr into the view currency at the cut-off date.
                        objRs.get_Item("InvoicedInternal").Value = dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo,
                          objRs.get_Item("InvoicedInternal").cValue, dtCalc,
                          objRs.get_Item("hiddenCurr").sValue, 0, sCurrView, 0, true);

                        objRs.get_Item("PayedInternal").Value = dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo,
                          objRs.get_Item("PayedInternal").cValue, dtCalc,
                          objRs.get_Item("hiddenCurr").sValue, 0, sCurrView, 0, true);
                    }

                }

                var dtDueDate = objRs.get_Item("DueDate").dtValue;
                // A DueDate of DateTime.MinValue is treated as no date and skipped. Example: a due
                // date ten days before the cut-off date gives 10 overdue days, while a due date on
                // or after the cut-off keeps 0.
                if ((dtDueDate > DateTime.MinValue) && (dtDueDate < dtCalc))
                {
                    objRs.get_Item("OverdueDays").Value = (dtCalc - dtDueDate).Days;
                }

                // The balance is computed after conversion, so invoiced minus paid is in the view
                // currency. It is stored as text with two decimals and thousands separators.
                objRs.get_Fields("BalanceInternal").Value = (objRs.get_Item("InvoicedInternal").cValue - objRs.get_Item("PayedInternal").cValue).Format("#,##0.00");

                objRs.MoveNext();
            }

            return objRs;

        }

        /// <summary>
        /// The grand-total footer passes an empty group value, so no customer filter is added;
        /// sRepeatParam is not used.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return moGetRptFooters(oClientInfo, sParams, "");
        }

        /// <summary>
        /// The group value is the group's customer ID and limits the footer totals to that
        /// customer.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return moGetRptFooters(oClientInfo, sParams, vntGroupValue.gsCStr());
        }

        /// <summary>
        /// Counts the open items the body would list, using the same tables, filter and HAVING
        /// test, and turns the count into pages by rounding up. Example: 101 items with page size
        /// 50 give (101 - 1) / 50 + 1 = 3 pages, and 100 items give 2.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            var lRecordCount = 0;

            StringBuilder sbSQL = new StringBuilder(@"SELECT oi.OpenItemID FROM ");
            sbSQL.Append(msGetTables(oClientInfo, sParams));

            string sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
            {
                sbSQL.Append(" WHERE ");
                sbSQL.Append(sClause);
            }

            string sGroupBy = "oi.OpenItemID";

            sbSQL.Append(" GROUP BY ");
            sbSQL.Append(sGroupBy);

            switch (XmlFunctions.gsGetXMLText(sParams, "cboCompleted", ""))
            {
                case "1":
                    sbSQL.Append(@" HAVING ABS(SUM(tdOpenItemsDebtSub.Invoiced) - SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount))<0.01 "); break;
                case "2":
                    sbSQL.Append(@" HAVING ABS(SUM(tdOpenItemsDebtSub.Invoiced) - SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount))>=0.01 "); break;
                default:
                    break; // Nothing
            }

            var objRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sbSQL.ToString());
            // An empty result leaves the count at 0, so the method returns 0 pages.
            if (!objRs.EOF)
                lRecordCount = objRs.RecordCount;

            if (lRecordCount > 0)
            {
                var lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                return (lRecordCount - 1) / lPageSize + 1;
            }
            else
            {
                return 0;
            }
        }

        #endregion
        #region Private methods

        /// <summary>
        /// Sums are read per open item and currency rather than as one total, because each currency
        /// has to be converted separately before the amounts are added.
        /// </summary>
        private wfIRptInterface.clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, string sGroupValue)
        {
            var bGroup = gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkGroup", ""));

            var sCessionText = msCessionText(oClientInfo, sParams);

            StringBuilder sbSQL = new StringBuilder("SELECT");
            sbSQL.Append(" SUM(tdOpenItemsDebtSub.Invoiced) AS SumInvoiced,");
            sbSQL.Append("SUM(tdOpenItemsDebtSub.Payed + tdOpenItemsDebtSub.CashDiscount) AS SumPayed,");
            sbSQL.Append("SUM(tdOpenItemsDebtSub.InvoicedInternal) AS SumInvoicedInternal,");
            sbSQL.Append("SUM(tdOpenItemsDebtSub.PayedInternal) AS SumPayedInternal,");
            sbSQL.Append(" oi.CurrUnit");
            sbSQL.Append(" FROM ");
            sbSQL.Append(msGetTables(oClientInfo, sParams));

            string sClause = msGetClause(oClientInfo, sParams);

            // A group footer adds the customer ID to the shared clause, so its totals cover only
            // that customer's open items.
            if (sGroupValue.bIsNotNullOrEmpty())
                sClause = sClause.gsClauseAnd($"oi.CustomerID={glCInt(sGroupValue)}");

            if (sClause.bIsNotNullOrEmpty())
            {
                sbSQL.Append(" WHERE ");
                sbSQL.Append(sClause);
            }

            // Grouping by open item and currency gives each result row exactly one currency, which
            // the conversion below needs.
            string sGroupBy = "oi.OpenItemID, oi.CurrUnit";

            sbSQL.Append(" GROUP BY ");
            sbSQL.Append(sGroupBy);

            switch (XmlFunctions.gsGetXMLText(sParams, "cboCompleted", ""))
            {
                case "1":
                    sbSQL.Append(@" HAVING ABS(SUM(tdOpenItemsDebtSub.Invoiced) - SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount))<0.01 "); break;
                case "2":
                    sbSQL.Append(@" HAVING ABS(SUM(tdOpenItemsDebtSub.Invoiced) - SUM(tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount))>=0.01 "); break;
                default:
                    break; // Nothing
            }

            var dtCalc = mdtCalcDate(oClientInfo, sParams);

            var sCurr = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView", "");

            // The totals are accumulated in the view currency across all rows of the query, not
            // per page.
            decimal cTotalInv = 0;
            decimal cTotalPay = 0;

            // The choice between internal-currency and own-currency sums is made the same way as
            // in grsGetRptBody, so footer totals follow the same rule as the rows.
            var bSumUnit = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurr);

            string sCurrUnitInternal = null;
            if (bSumUnit)
            {
                var lPeriodNr = Period.glDate2Period(oClientInfo, dtCalc);
                sCurrUnitInternal = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, lPeriodNr);
            }

            Recordset objRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sbSQL.ToString());
            while (!objRs.EOF)
            {

                // Rows in the view currency add their own-currency sums directly. Other rows are
                // converted: from the internal sums when bSumUnit is set, from the row's own
                // currency otherwise.
                if (string.Equals(objRs.get_Item("CurrUnit").sValue, sCurr, StringComparison.CurrentCultureIgnoreCase))
                {
                    cTotalInv = cTotalInv + objRs.get_Item("SumInvoiced").cValue;
                    cTotalPay = cTotalPay + objRs.get_Item("SumPayed").cValue;
                }
                else
                {
                    if (bSumUnit) {
                        cTotalInv = cTotalInv + dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo, objRs.get_Item("SumInvoicedInternal").cValue, dtCalc, sCurrUnitInternal, 0, sCurr, 0, true);
                        cTotalPay = cTotalPay + dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo, objRs.get_Item("SumPayedInternal").cValue, dtCalc, sCurrUnitInternal, 0, sCurr, 0, true);
                    }
                    else
                    {
                        cTotalInv = cTotalInv + dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo, objRs.get_Item("SumInvoiced").cValue, dtCalc, objRs.get_Item("CurrUnit").sValue, 0, sCurr, 0, true);
                        cTotalPay = cTotalPay + dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo, objRs.get_Item("SumPayed").cValue, dtCalc, objRs.get_Item("CurrUnit").sValue, 0, sCurr, 0, true);
                    }
                }
                objRs.MoveNext();
            }

            wfIRptInterface.clsRptFooter oFooter = new wfIRptInterface.clsRptFooter();
            // The empty items keep the footer aligned with the header: one for the cession column,
            // six for the customer columns when not grouped, then seven for OP-Nr. through
            // Inkassoart, so the label lands under Vertreter.
            if (sCessionText.bIsNotNullOrEmpty())
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            if (!bGroup)
            {
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            string sSum;
            // A group footer is labelled with the translated "Summe", the grand total with
            // "Gesamtsumme".
            if (sGroupValue.bIsNotNullOrEmpty()) sSum = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"); else sSum = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Gesamtsumme");
            oFooter.gAddItem(sSum, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // The currency code and the three totals fall under Wkz., Rechnung, Zahlung and Rest;
            // the remaining amount is invoiced minus paid in the view currency.
            oFooter.gAddItem(XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView", ""), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oFooter.gAddItem(cTotalInv.Format("#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem(cTotalPay.Format("#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem((cTotalInv - cTotalPay).Format("#,##0.00"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            if (XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr", "").bIsNotNullOrEmpty())
            {
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            return oFooter;
        }

        /// <summary>
        /// Sub-postings are inner-joined, so an open item without any sub-posting is not listed.
        /// Representatives, collection types and freeze types are left-joined and may be missing.
        /// The aliases oi and ft defined here are used by the queries and clauses built elsewhere
        /// in the class.
        /// </summary>
        private string msGetTables(ClientInfo oclientinfo, string sParams)
        {

            StringBuilder sbTables = new StringBuilder("tdOpenItemsDebtMain oi");

            sbTables.Append(" INNER JOIN tdOpenItemsDebtSub ON oi.OpenItemID=tdOpenItemsDebtSub.OpenItemID ");
            sbTables.Append(" INNER JOIN tdCustomers ON oi.CustomerID = tdCustomers.CustomerID ");
            sbTables.Append(" LEFT JOIN tdRepresentatives ON oi.RepresentativeID = tdRepresentatives.RepresentativeID ");
            sbTables.Append(" INNER JOIN tdAddresses ON tdCustomers.AddressID = tdAddresses.AddressID ");
            sbTables.Append(" LEFT JOIN tdCollectionTypes ON oi.CollectionType = tdCollectionTypes.CollectionTypeID");
            sbTables.Append(" LEFT JOIN tdFreezeTypes ft ON ft.FreezeTypeID=tdCustomers.FreezeType");

            return sbTables.ToString();
        }

        /// <summary>
        /// Builds the WHERE text shared by the body, the page count and the footers; an empty
        /// result means no WHERE is added.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {

            // First: restrict records to those of the current division (as global settings)
            string sClause = "";
            // The division filter is left out only when chkAllDivisions has a value.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
                sClause = "oi.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();

            // Now add all relevant data from the form
            string sClauseDefinition;
            string sTemp;

            // The definition pairs each form field with a condition template that uses $1 for the
            // field's value, here giving a from/to range on customer number.
            sClauseDefinition = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sClauseDefinition, sParams));

            var sCustomerGroup = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
            if (sCustomerGroup.bIsNotNullOrEmpty())
            {
                // Without chkCustomerSubGroups, only the exact group matches. With it, every group
                // whose CustomerGroupTree starts with the chosen group's tree value matches; if no
                // tree value is found, it falls back to the exact group.
                if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups", "").bIsNullOrEmpty())
                    sClause = sClause.gsClauseAnd("tdCustomers.CustomerGroup=" + sCustomerGroup.gs2Sql());
                else
                {
                    var sLike = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCustomerGroup.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sLike.bIsNotNullOrEmpty())
                        sClause = sClause.gsClauseAnd("tdCustomers.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sLike + "%").gs2Sql() + ")");
                    else
                        sClause = sClause.gsClauseAnd("tdCustomers.CustomerGroup=" + sCustomerGroup.gs2Sql());
                }
            }

            // Representative and open item number ranges use the same field-to-template form as
            // the customer range.
            sClauseDefinition = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sClauseDefinition, sParams));

            sClauseDefinition = "txtOpenItemFrom:oi.OpenItemNr>='$1';txtOpenItemTo:oi.OpenItemNr<='$1'";
            sClause = sClause.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sClauseDefinition, sParams));

            DateTime dtCalcDate;
            string sCalcDateType = "tdOpenItemsDebtSub.DocumentDate";
            // cboCalcDateType 1 filters sub-postings by booking date; any other value filters by
            // document date.
            if (1 == glCInt(XmlFunctions.gsGetXMLText(sParams, "cboCalcDateType", ""))) sCalcDateType = "tdOpenItemsDebtSub.BookingDate";

            sTemp = XmlFunctions.gsGetXMLText(sParams, "txtCalcDate", "");
            dtCalcDate = gdtCDate(sTemp);
            if (!gbDate(dtCalcDate)) dtCalcDate = oClientInfo.oClientProperties.dtBookingDate;

            // Only sub-postings dated on or before the cut-off date are joined and summed, which
            // gives the historical state of each open item.
            sClause = sClause.gsClauseAnd(sCalcDateType + " <= " + DataTools.gsDate2Sql(dtCalcDate));

            sTemp = XmlFunctions.gsGetXMLText(sParams, "cboCollectionType", "");
            // The boolean argument adds the collection type condition only when a value was
            // chosen; the currency filter below works the same way.
            sClause = sClause.gsClauseAnd("CollectionType=" + sTemp.gs2Sql(), sTemp.bIsNotNullOrEmpty());

            sTemp = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
            sClause = sClause.gsClauseAnd("oi.CurrUnit=" + sTemp.gs2Sql(), sTemp.bIsNotNullOrEmpty());

            // Attribute and filter clauses from the parameters are added as passed in.
            sClause = sClause.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));

            sClause = sClause.gsClauseAnd(XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));

            // When a customer permission clause exists, it limits the rows to the customers it
            // allows.
            var sEntityPermissionClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");
            if (sEntityPermissionClause.bIsNotNullOrEmpty())
                sClause = sClause.gsClauseAnd(sEntityPermissionClause);

            // Handlers of the ReportClause event receive the parameters and the clause in a
            // DynamicObject and may replace the Clause property. Whatever that property holds
            // afterwards is used, and an empty string if it is missing.
            var oEntity = new DynamicObject();
            oEntity.set_Prop("Params", sParams);
            oEntity.set_Prop("Clause", sClause);
            var sRptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sRptName, "", oEntity);
            sClause = oEntity.get_sProp("Clause", "");

            return sClause;
        }

        /// <summary>
        /// Returns the txtCalcDate value when it converts to a valid date, and the client's booking
        /// date otherwise. msGetClause repeats this logic inline, so both must change together.
        /// </summary>
        private DateTime mdtCalcDate(ClientInfo oClientInfo, string sParams)
        {
            var dtCalcDate = gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtCalcDate", ""));
            if (!gbDate(dtCalcDate)) dtCalcDate = oClientInfo.oClientProperties.dtBookingDate;
            return dtCalcDate;
        }

        /// <summary>
        /// Reads the cession text for the client's current division, then lets
        /// GetOpenItemCessionText event handlers replace it through the Text property. A non-empty
        /// result adds the Z column to the header, body and footer, which each call this method
        /// separately.
        /// </summary>
        private string msCessionText(ClientInfo oClientInfo, string sParams)
        {
            var sTemp = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='OpenItemsGeneralCessionText' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            DynamicObject oDyn = new DynamicObject();
            oDyn.set_Prop("Params", sParams);
            oDyn.set_Prop("Text", sTemp);
            string rptName = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetOpenItemCessionText", rptName, "", oDyn);
            sTemp = oDyn.get_sProp("Text", "");

            return sTemp;
        }


        #endregion
    }
}
