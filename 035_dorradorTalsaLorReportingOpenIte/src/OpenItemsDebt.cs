/*
 * Builds a customer open-items report for the host reporting interface, with a caption, group
 * header text, column header, paged body rows, group and grand-total footers, and a page count.
 * The filters come from msGetClause, which the body, footers and page count all call, so rows,
 * totals and page numbers are built from the same WHERE clause. Header, body query and footers
 * each read the same option flags from the sParams XML and add their columns or cells in the same
 * order, so an option adds a header column, a query field and a footer cell together. The body is
 * fetched by page and then changed in memory, with currency conversion, balance and due-amount
 * text, and, in details mode, blanking of repeated item fields. Every public step raises an
 * after-event with a DynamicObject, and the info string, query and clause are read back from it,
 * so event handlers can change them.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using Main = dorrador.Sys.Main;
using Permissions = dorrador.Sys.Permissions;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
    /// <summary>
    /// Holds no fields: every method derives its flags from sParams again, and the only state
    /// shared between calls is the settings name stored in the session cache and the footer text
    /// set by the body.
    /// </summary>
    public class OpenItemsDebt : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // Hands the fixed report title to the shared helper, with DateTime.MinValue as the
            // date argument.
            return OpenItemsHelper.fsCaption(oClientInfo, sParams, "Offene Posten-Liste Kunden", DateTime.MinValue);
        }

        /// <summary>
        /// Only the group-header kind fills text here; every other kind starts empty but still goes
        /// through the GetInfoString event, so handlers can supply text for any kind.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sInfoString = string.Empty;

            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // When grouping is on, the body emits the customer ID as rptGroupCustomerID, and
                // this method reads RptGroupValue back as that customer ID.
                int lCustomerID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue"));
                StringBuilder oSQL = new StringBuilder("SELECT c.CustomerNumber, a.Matchcode, c.MatchcodeAdd, c.CreditLimit, c.DatevAccount");
                oSQL.Append(" FROM tdCustomers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID");
                // The ID is an int after glCInt, so only a number is concatenated into the
                // statement.
                oSQL.Append(" WHERE c.CustomerID=" + lCustomerID);
                Recordset oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, oSQL.ToString());
                // If no customer row matches, the info string stays empty and only event handlers
                // can fill it.
                if (!oRs.EOF)
                {
                    // Example: customer number 10001 with matchcode SAMPLE gives
                    // "$EntityCustomers$10001 - SAMPLE".
                    sInfoString = "$EntityCustomers$" + oRs.get_Fields("CustomerNumber").sValue + " - " + oRs.get_Fields("Matchcode").sValue;
                    // The addition is appended only when it is non-empty, e.g. "…10001 - SAMPLE,
                    // Branch".
                    if (oRs.get_Fields("MatchcodeAdd").sValue.bIsNotNullOrEmpty()) sInfoString += ", " + oRs.get_Fields("MatchcodeAdd").sValue;

                    decimal cCreditLimit = oRs.get_Fields("CreditLimit").cValue;
                    // A credit limit of zero is left out. Any other value is shown with 2 decimals
                    // and the internal currency unit of the client's current period.
                    if (cCreditLimit != 0)
                    {
                        string sCurrUnit = Main.Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
                        sInfoString += ", " + Main.Dictionary.gsTranslate(oClientInfo, "Kreditlimit") + ": " + DataTypeFunctions.gsFormatNumber(cCreditLimit, 2) + " " + sCurrUnit;
                    }

                    string sAccountNr = oRs.get_Item("DatevAccount").sValue;
                    // The account number is shown only when it is set and differs from the
                    // customer number, so the same number is not printed twice.
                    if (sAccountNr.bIsNotNullOrEmpty() && sAccountNr != oRs.get_Item("CustomerNumber").sValue)
                    {
                        sInfoString += ", " + Main.Dictionary.gsTranslate(oClientInfo, "DATEV Kontonummer") + ": " + sAccountNr;
                    }
                }
            }

            // create generic object for passing to events
            DynamicObject oObject = new DynamicObject();
            // The event receives the parameters, the text built so far and the requested
            // info-string kind.
            oObject.set_Prop("Params", sParams);
            oObject.set_Prop("InfoString", sInfoString);
            oObject.set_Prop("Type", nInfoString);

            // raise scripting and .NET event
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetInfoString", sReport, "", oObject);
            
            // The result is read back from the object, so any InfoString a handler sets replaces
            // the text built above.
            return oObject.get_sProp("InfoString");
        }

        /// <summary>
        /// Builds the column list for the chosen options and keeps a settings name whose suffixes
        /// record which optional columns are present.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // A non-empty cession text puts a leading "Z" column in front; the body selects the
            // literal 'Z' for it and the footer adds an empty cell for it.
            String sCession = msCessionText(oClientInfo);

            clsRptHeader oRptHeader = new clsRptHeader();

            // The REPORT value gets one suffix per option. Example: REPORT "X", not grouped, WWS
            // without representative grouping, details on gives
            // "XNoAddColumnsRepresentativeShowDetails", stored as
            // "OpenItemsDebtXNoAddColumnsRepresentativeShowDetails".
            string sSettingName = XmlFunctions.gsGetXMLText(sParams, "REPORT");
            // A checkbox counts as checked when its XML value is non-empty, whatever that value
            // is.
            bool bShowOICurr = (bool) XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr").bIsNotNullOrEmpty();
            bool bShowDetails = (bool)XmlFunctions.gsGetXMLText(sParams, "chkShowDetails").bIsNotNullOrEmpty();
            bool bGroup = (bool) XmlFunctions.gsGetXMLText(sParams, "chkGroup").bIsNotNullOrEmpty();

            if (sCession.bIsNotNullOrEmpty()) oRptHeader.gAddItem("15", "Z", PublicEnums.wfEnumAligns.wfEnumAlignsCenter);

            // Without grouping, the customer identity columns appear on each row; with grouping,
            // the body selects only the customer ID and the identity is shown by
            // gsGetRptInfoString in the group header.
            if (!bGroup)
            {
                oRptHeader.gAddItem("50", "Kundennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem("100", "DATEV Kontonr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oRptHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
                oRptHeader.gAddItem("100", "Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem("100", "Name", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
                oRptHeader.gAddItem("120", "Name (Zusatz)", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

                sSettingName += "NoAddColumns";
            }

            oRptHeader.gAddItem("150", "Sammelkonto", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("50", "OP-Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("50", "OP-Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("50", "Fälligkeit", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("30", "MS", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("50", "Inkassoart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            // The representative column depends on the WWS user edition and on representative
            // grouping being off; the body query and footer make the same test, so the column
            // counts stay the same.
            if (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS"))
            {
                if (XmlFunctions.gsGetXMLText(sParams, "chkGroupRepresentatives").bIsNullOrEmpty())
                {
                    oRptHeader.gAddItem("50", "Vertreter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                    sSettingName += "Representative";
                }
            }

            if (bShowDetails)
            {
                oRptHeader.gAddItem("50", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                oRptHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                // The booking-text column uses a database edition check for FMS, unlike the user
                // edition check used for WWS, and the body and footer test the same way.
                if (Permissions.Editions.gbCheckDBEditions(oClientInfo, "FMS"))
                    oRptHeader.gAddItem("200", "Buchungstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

                sSettingName += "ShowDetails";
            }
            
            // These four columns take the body's currency view literal and the InvoicedInternal,
            // PayedInternal and BalanceInternal fields; the hidden-prefixed fields selected before
            // them have no header column.
            oRptHeader.gAddItem("30", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("50", "Rechnung", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptHeader.gAddItem("50", "Zahlung", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptHeader.gAddItem("50", "Rest", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            // Item-currency columns match the four extra fields the body selects when
            // chkShowOICurr is set.
            if (bShowOICurr)
            {
                oRptHeader.gAddItem("30", "Wkz. OP", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
                oRptHeader.gAddItem("50", "Rechnung OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptHeader.gAddItem("50", "Zahlung OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptHeader.gAddItem("50", "Rest OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                sSettingName += "ShowIOCurr";
            }

            if (XmlFunctions.gsGetXMLText(sParams, "chkShowMemo").bIsNotNullOrEmpty())
            {
                oRptHeader.gAddItem("120", "Memo", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
                sSettingName += "ShowMemo";
            }

            // The "!" column shows the body's wait-state marker, which is '!' whenever WaitState
            // is non-zero.
            oRptHeader.gAddItem("10", "!", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptHeader.gAddItem("50", "Liefersperre", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("100", "Mahnkondition", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("150", "Letzte Mahnung Kunde", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("150", "Letzte Mahnung OP", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("150", "Keine Mahnung bis", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("150", "Belegbetreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft,"ReferenceText", 512);
            oRptHeader.gAddItem("150", "Ihr Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "ReferenceText", 512);
            oRptHeader.gAddItem("50", "BS", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("120", "Betriebsstätte", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            
            // "Letzte Bewegung" exists only in summary mode, matching the LastSub field the body
            // selects only when details are off.
            if (!bShowDetails)
                oRptHeader.gAddItem("150", "Letzte Bewegung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            oRptHeader.gAddItem("120", "Termin Skonto1", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oRptHeader.gAddItem("120", "Termin Skonto2", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oRptHeader.gAddItem("80",  "Skonto1,%", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oRptHeader.gAddItem("80",  "Skonto2,%", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oRptHeader.gAddItem("120", "Rechnung (Skonto1)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oRptHeader.gAddItem("120", "Rechnung (Skonto2)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            // "Fällige Summe" is filled from DueSum, which the body computes in memory after the
            // query.
            oRptHeader.gAddItem("120", "Fällige Summe", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            oRptHeader.gAddItem("120", "VK-Belegart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("80",  "Belegdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("100", "Zahlungskondition", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oRptHeader.gAddItem("100", "Sperrkennzeichen", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            // create generic object for passing to events
            DynamicObject oObject = new DynamicObject();
            // Handlers get the header object itself, so they can add or change columns before
            // descriptions are translated.
            oObject.set_Prop("Params", sParams);
            oObject.set_Prop("Header", oRptHeader);

            // raise scripting and .NET event
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReport, "", oObject);
            
            // Translation runs after the event, so descriptions added by handlers are translated
            // as well.
            oRptHeader.gbTranslateDescriptions(oClientInfo);
            // The settings name is stored in the session cache under Reporting/Settings/Name.
            oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "OpenItemsDebt" + sSettingName);
            return oRptHeader;
        }

        /// <summary>
        /// Returns one page of rows, lPage, and then changes the fetched recordset in memory:
        /// currency conversion, balances, due amounts and, in details mode, item-level blanking.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            String sCession = msCessionText(oClientInfo);

            // Sets the footer text that explains the Z marker, e.g. "Z = " followed by the cession
            // text.
            if (sCession.bIsNotNullOrEmpty())
                Reporting.wfIRptInterface.ReportingTools.gbSetReportFooterText(oClientInfo, "Z = " + sCession);

            // This is the same page-size setting glGetRptPageCount divides by, so page numbers
            // agree between the two methods.
            int lPageSize = Main.Settings.glGetPageSize(oClientInfo, Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // In the details pass, s holds the OpenItemNr of the previous item; it starts empty,
            // which means no item has been seen yet.
            string s = "";
            bool bShowDetails, bGroup, bShowMemo, bWWS, bFMS, bShowOICurr;

            bWWS = Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS");
            bFMS = Permissions.Editions.gbCheckDBEditions(oClientInfo, "FMS");
            bShowOICurr = (bool)XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr").bIsNotNullOrEmpty();
            bShowDetails = (bool)XmlFunctions.gsGetXMLText(sParams, "chkShowDetails").bIsNotNullOrEmpty();
            bGroup = (bool)XmlFunctions.gsGetXMLText(sParams, "chkGroup").bIsNotNullOrEmpty();
            bShowMemo = (bool)XmlFunctions.gsGetXMLText(sParams, "chkShowMemo").bIsNotNullOrEmpty();
            string sCurrencyView = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView");
            // This flag picks the conversion source used below: internal amounts dated by booking
            // date, or the item's own-currency amounts.
            bool bIOCurrInternal = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurrencyView);
            string sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange");
            
            // Sales orders are joined when a number range is filtered or any of the four
            // sales-order columns is shown by the settings. Because a number range alone makes
            // this true, the so alias always exists when the number-range join is added later.
            bool bIsSalesOrderUsed = sNumberRange.bIsNotNullOrEmpty() ||
                Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsDebt", "Belegbetreff", true) ||
                Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsDebt", "Ihr Beleg", true) ||
                Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsDebt", "VK-Belegart", true) ||
                Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsDebt", "Belegdatum", true);

            StringBuilder oSQL = new StringBuilder("SELECT ");
            // Every row gets the literal 'Z' whenever cession text exists.
            if (sCession.bIsNotNullOrEmpty()) oSQL.Append(" 'Z' AS CessionText,");
            // Grouped mode selects only the customer ID, which the group header and group footer
            // methods read back as their customer.
            if (bGroup)
                oSQL.Append("tdCustomers.CustomerID AS rptGroupCustomerID,");
            else
                oSQL.Append("tdCustomers.CustomerID AS EntityCustomers, tdCustomers.CustomerNumber, tdCustomers.DatevAccount, tdAddresses.Matchcode, tdCustomers.MatchcodeAdd,tdAddresses.Name1,tdAddresses.Name2,");

            // Correlated scalar subquery: the customer's group account name is looked up for its
            // description.
            oSQL.Append(" (SELECT tdgroup.GroupAccountDesc FROM tdGroupAccounts tdgroup WHERE tdgroup.GroupAccountName = tdCustomers.GroupAccount),");
            // OpenItemID is aliased EntityOpenItemsDebt; the summary conversion reads it to load
            // sub rows, and the details pass resets it to 0 on repeated rows.
            oSQL.Append("oi.OpenItemID AS EntityOpenItemsDebt, oi.OpenItemNr, ");
            oSQL.Append("oi.InitialDate, oi.DueDate, oi.ReminderLevel,");
            oSQL.Append("tdCollectionTypes.CollectionTypeDesc,");

            if (bWWS)
                if (XmlFunctions.gsGetXMLText(sParams, "chkGroupRepresentatives").bIsNullOrEmpty())
                    oSQL.Append("tdRepresentatives.RepresentativeNumber,");

            if (bShowDetails)
            {
                oSQL.Append("tdOpenItemsDebtSub.DocumentDate, tdOpenItemsDebtSub.DocumentNr,");
                if (bFMS)
                    oSQL.Append("tdBookingSessionPos.BookingText,");
                // Details mode selects one row per sub entry. The hidden fields keep the sub row's
                // internal amounts for conversion, and the visible InvoicedInternal and
                // PayedInternal start as the sub row's own-currency amounts, with payments
                // including cash discount.
                oSQL.Append("tdOpenItemsDebtSub.InvoicedInternal AS hiddenInvoicedInternal,");
                oSQL.Append("(tdOpenItemsDebtSub.PayedInternal) AS hiddenPayedInternal,");
                // hiddenBalanceInternal and hiddenBalance are totals of the whole open item, not
                // of the sub row; the code writes them only on an item's last row.
                oSQL.Append("(oi.SumInvoicedInternal-oi.SumPayedInternal) AS hiddenBalanceInternal,");
                oSQL.Append("tdOpenItemsDebtSub.BookingDate AS hiddenBookingDate,");
                // The chosen currency view is selected as a quoted literal, so every row shows
                // that unit in the Wkz. column.
                oSQL.Append(sCurrencyView.gs2Sql());
                oSQL.Append(",tdOpenItemsDebtSub.Invoiced AS InvoicedInternal,");
                oSQL.Append("tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount AS PayedInternal,");
                // The null CHAR column is a placeholder that the code fills with the formatted
                // balance text.
                oSQL.Append("CONVERT(CHAR, NULL) AS BalanceInternal,");
                oSQL.Append("oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount AS hiddenBalance,");

                if (bShowOICurr)
                {
                    oSQL.Append("oi.CurrUnit, tdOpenItemsDebtSub.Invoiced,");
                    oSQL.Append("tdOpenItemsDebtSub.Payed+tdOpenItemsDebtSub.CashDiscount,");
                    // Balance is another placeholder, filled from hiddenBalance on each item's
                    // last row.
                    oSQL.Append("CONVERT(VARCHAR, NULL) AS Balance,");
                }
            }
            else
            {
                // Summary mode uses the item totals; PayedInternal again includes cash discount,
                // and BalanceInternal is filled in the loop.
                oSQL.Append("oi.SumInvoicedInternal AS hiddenInvoicedInternal,");
                oSQL.Append("(oi.SumPayedInternal) AS hiddenPayedInternal,");
                oSQL.Append(sCurrencyView.gs2Sql());
                oSQL.Append(",oi.SumInvoiced AS InvoicedInternal,");
                oSQL.Append("oi.SumPayed+oi.SumCashDiscount AS PayedInternal,");
                oSQL.Append("CONVERT(CHAR, NULL) AS BalanceInternal,");

                if (bShowOICurr)
                {
                    // Item-currency columns in summary mode; here the balance is computed in SQL
                    // as invoiced minus paid minus cash discount.
                    oSQL.Append("oi.CurrUnit, oi.SumInvoiced,");
                    oSQL.Append("oi.SumPayed+oi.SumCashDiscount,");
                    oSQL.Append("oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount,");
                }
            }
            
            if (bShowMemo)
                oSQL.Append("oi.MemoText,");

            // Wait state becomes a "!" marker; zero gives an empty string.
            oSQL.Append("CASE oi.WaitState WHEN 0 THEN '' ELSE '!' END");
            string sYes = Main.Dictionary.gsTranslate(oClientInfo, "Ja");
            // Frozen customers show the translated "Ja", quoted through gs2Sql because it is
            // placed in the SQL as a literal.
            oSQL.Append(",CASE tdCustomers.isFreezed WHEN 0 THEN '' ELSE " + sYes.gs2Sql() + " END");

            oSQL.Append(",tdReminderConditions.ConditionDesc,tdCustomers.LastReminderDate,oi.LastReminderDate, oi.NoReminderUntil");
            // hiddenCurr is the item's currency, compared with the currency view in both passes to
            // decide whether to convert.
            oSQL.Append(",oi.CurrUnit as hiddenCurr");

            // When no sales order is joined, empty placeholders keep the same columns so the field
            // layout does not change.
            if (bIsSalesOrderUsed)
                oSQL.Append(",so.ReferenceText,so.ReferenceOrderNumber");
            else
                oSQL.Append(",'' AS ReferenceText, '' AS ReferenceOrderNumber");

            oSQL.Append(",oi.DivisionNr, d.DivisionDesc");

            if (!bShowDetails)
            {
                // The costly MAX subquery runs only when the column is shown by the settings;
                // otherwise an empty value keeps the column position.
                if (Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsDebt", "Letzte Bewegung", true))
                    oSQL.Append(",(SELECT MAX(DocumentDate) FROM tdOpenItemsDebtSub s WHERE s.OpenItemID=oi.OpenItemID) AS LastSub");
                else
                    oSQL.Append(",'' AS LastSub");
            }

            // cash discount;
            oSQL.Append(",oi.DueDateCashDiscount1");
            oSQL.Append(",oi.DueDateCashDiscount2");
            oSQL.Append(",oi.CashDiscountPercentage1");
            oSQL.Append(",oi.CashDiscountPercentage2");
            // Amount payable after discount. Example: SumInvoiced 1000, HasSumCashDiscountable -1,
            // discountable sum 800, 2 percent gives 1000 - 800*2/100 = 984; with any other flag
            // value the base is 1000, giving 980.
            oSQL.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage1/100) AS SumToPay1");
            oSQL.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage2/100) AS SumToPay2");
            // DueSum is a placeholder filled in memory by comparing the due date with the client's
            // booking date.
            oSQL.Append(",'' AS DueSum");

            if (bIsSalesOrderUsed)
            {
                if (bShowDetails)
                {
                    // In details mode the order date falls back to the sub row's document date; in
                    // summary mode it falls back to the latest sub document date of the item.
                    oSQL.Append(",so.OrderTypeDesc, ISNULL(so.OrderDate,tdOpenItemsDebtSub.DocumentDate) AS OrderDate");
                }
                else
                {
                    oSQL.Append(",so.OrderTypeDesc, ISNULL(so.OrderDate,(SELECT MAX(DocumentDate) FROM tdOpenItemsDebtSub s WHERE s.OpenItemID=oi.OpenItemID)) AS OrderDate");
                }
            }
            else
            {
                oSQL.Append(",'' AS OrderTypeDesc, NULL AS OrderDate");
            }

            // payment conditions desc
            oSQL.Append(",pc.ConditionDesc");

            // freeze type desc
            oSQL.Append(",ft.FreezeTypeDesc");

            oSQL.Append(" FROM tdOpenItemsDebtMain AS oi ");
            oSQL.Append(" INNER JOIN tdCustomers ON tdCustomers.CustomerID=oi.CustomerID");
            oSQL.Append(" INNER JOIN tdAddresses ON tdAddresses.AddressID=tdCustomers.AddressID");
            oSQL.Append(" LEFT JOIN tdCollectionTypes ON tdCollectionTypes.CollectionTypeID=oi.CollectionType");
            oSQL.Append(" LEFT JOIN tdPaymentConditions AS pc ON oi.PaymentCondition=pc.ConditionID");
            oSQL.Append(" LEFT JOIN tdReminderConditions ON tdCustomers.ReminderCondition=tdReminderConditions.ConditionID");
            if (bWWS) oSQL.Append(" LEFT JOIN tdRepresentatives ON tdRepresentatives.RepresentativeID=oi.RepresentativeID");

            if (bShowDetails)
            {
                // Inner join: one row per sub entry, and items without sub rows are left out in
                // details mode.
                oSQL.Append(" INNER JOIN tdOpenItemsDebtSub ON tdOpenItemsDebtSub.OpenItemID=oi.OpenItemID");

                // In details mode each sub row is matched to an order of the same customer whose
                // number equals its document number.
                if (bIsSalesOrderUsed)
                    oSQL.Append(" LEFT JOIN tdSalesOrders so ON oi.CustomerID=so.CustomerID AND tdOpenItemsDebtSub.DocumentNr=so.OrderNumber");

                if (bFMS)
                    oSQL.Append(" LEFT JOIN tdBookingSessionPos ON tdOpenItemsDebtSub.BookingSource=1 AND tdOpenItemsDebtSub.BookingID=tdBookingSessionPos.PosID");
            }
            else
            {
                if (bIsSalesOrderUsed)
                    oSQL.Append(" LEFT JOIN tdSalesOrders so ON oi.InitialSalesOrderID=so.OrderID OR (ISNULL(oi.InitialSalesOrderID,0)=0 AND oi.CustomerID=so.CustomerID AND oi.OpenItemNr=so.OrderNumber)");
            }

            oSQL.Append(" LEFT JOIN tdDivisions d ON oi.DivisionNr=d.DivisionID");
            oSQL.Append(" LEFT JOIN tdFreezeTypes ft ON ft.FreezeTypeID=tdCustomers.FreezeType");

            if (sNumberRange.bIsNotNullOrEmpty())
            {
                // Inner join on order types: with a number range, rows without a matching order
                // type are dropped, and the alias t is needed by the t.NumberRange condition from
                // msGetClause.
                oSQL.Append(" INNER JOIN tdSalesOrderTypes t ON so.OrderType=t.OrderType");
            }

            // The shared clause keeps body, footers and page count on the same filters; an empty
            // clause adds no WHERE.
            string sSql = this.msGetClause(oClientInfo, sParams);
            if (sSql.bIsNotNullOrEmpty())
            {
                oSQL.Append(" WHERE ");
                oSQL.Append(sSql);
            }

            oSQL.Append(" ORDER BY ");

            // "CustomerNumber" and "Matchcode" map to qualified columns, an empty value means
            // customer number, and any other value is appended unchanged.
            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            if (sOrder.bIsNullOrEmpty()) sOrder = "tdCustomers.CustomerNumber";
            switch (sOrder) {
                case "CustomerNumber" :
                    sOrder = "tdCustomers.CustomerNumber";
                    break;
                case "Matchcode":
                    sOrder = "tdAddresses.Matchcode";
                    break;
            }
            oSQL.Append(sOrder);
            // Tie-breakers follow, e.g. "Matchcode" gives
            // "tdAddresses.Matchcode,tdCustomers.CustomerNumber,OpenItemNr", plus OpenItemSubID in
            // details mode. The details pass needs the sub rows of one item to be adjacent.
            if (sOrder != "tdCustomers.CustomerNumber") oSQL.Append(",tdCustomers.CustomerNumber");
            if (sOrder != "OpenItemNr") oSQL.Append(",OpenItemNr");
            if (bShowDetails) oSQL.Append(",OpenItemSubID");

            // The client's booking date is the reference day for every due-amount check.
            DateTime dCurDate = oClientInfo.oClientProperties.dtBookingDate;
            String sSQL = oSQL.ToString();
            
            // create generic object for passing to events
            DynamicObject oObject = new DynamicObject();
            // Handlers of GetReportBody can rewrite the query text, and the rewritten text is the
            // one executed.
            oObject.set_Prop("Params", sParams);
            oObject.set_Prop("Qry", sSQL);

            // raise scripting and .NET event
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBody", sReport, "", oObject);
            sSQL = oObject.get_sProp("Qry");

            // get report body from database
            Recordset oRs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSQL);

            // GetReportBodyRs sees the fetched page before any in-memory changes below.
            oObject.set_Prop("rs", oRs);

            // raise scripting and .NET event
            Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBodyRs", sReport, "", oObject);

            // An empty page is returned without post-processing.
            if (oRs.EOF) return oRs;
            
            // The open item ID is appended to this prefix for each summary row that needs
            // internal-currency sums.
            String sqlLoad = "SELECT BookingDate,InvoicedInternal,(PayedInternal) as PayedInternal FROM tdOpenItemsDebtSub WHERE OpenItemID=";
            while (!oRs.EOF)
            {
                // Conversion happens only when the item's currency differs from the view, compared
                // case-insensitively; matching rows keep their selected amounts.
                if (!string.Equals(oRs.get_Item("hiddenCurr").sValue, sCurrencyView, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (bIOCurrInternal)
                    {
                        // A details row is converted from the internal unit of its booking date's
                        // period into the view currency on that booking date.
                        if (bShowDetails)
                        {
                            // make sure: invoiced/payed must be converted via booking date
                            DateTime dt = oRs.get_Item("hiddenBookingDate").dtValue;
                            int lPeriod = Main.Period.glDate2Period(oClientInfo, dt);
                            string sUnit = Main.Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                            oRs.get_Item("InvoicedInternal").Value = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("hiddenInvoicedInternal").cValue, dt, sUnit, 0, sCurrencyView, 0);
                            oRs.get_Item("PayedInternal").Value = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("hiddenPayedInternal").cValue, dt, sUnit, 0, sCurrencyView, 0);
                        }
                        else
                        {
                            // sum up from sub table
                            int lOpenItemID = oRs.get_Item("EntityOpenItemsDebt").lValue;
                            Decimal cInvoiced = 0, cPayed = 0;
                            Recordset rsSub = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sqlLoad + lOpenItemID);
                            while (!rsSub.EOF)
                            {
                                DateTime dt = rsSub.get_Item("BookingDate").dtValue;
                                int lPeriod = Main.Period.glDate2Period(oClientInfo, dt);
                                string sUnit = Main.Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                                cInvoiced += Main.Currencies.gcCurrConvert(oClientInfo, rsSub.get_Item("InvoicedInternal").cValue, dt, sUnit, 0, sCurrencyView, 0);
                                cPayed += Main.Currencies.gcCurrConvert(oClientInfo, rsSub.get_Item("PayedInternal").cValue, dt, sUnit, 0, sCurrencyView, 0);
                                rsSub.MoveNext();
                            }
                            oRs.get_Item("InvoicedInternal").Value = cInvoiced;
                            oRs.get_Item("PayedInternal").Value = cPayed;
                        }
                    }
                    else
                    {
                        // invoice matching currency unit from open item
                        string sCurrUnit = oRs.get_Item("hiddenCurr").sValue;
                        oRs.get_Item("InvoicedInternal").Value = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("InvoicedInternal").cValue, -1, sCurrUnit, 0, sCurrencyView, 0);
                        oRs.get_Item("PayedInternal").Value = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("PayedInternal").cValue, -1, sCurrUnit, 0, sCurrencyView, 0);
                    }
                }

                if (!bShowDetails)
                {
                    // Summary balance is invoiced minus paid, formatted "#,##0.00". DueSum is "0"
                    // when the due date is after the booking date; otherwise it equals that
                    // balance text.
                    oRs.get_Fields("BalanceInternal").Value = (oRs.get_Item("InvoicedInternal").cValue - oRs.get_Item("PayedInternal").cValue).Format("#,##0.00");
                    if (dCurDate < oRs.get_Item("DueDate").dtValue)
                        oRs.get_Fields("DueSum").Value = "0";
                    else
                        oRs.get_Fields("DueSum").Value = oRs.get_Fields("BalanceInternal").sValue;
                }

                oRs.MoveNext();
            }

            // Second pass in details mode: the first row of each item keeps the item fields, later
            // rows of the same item are blanked, and balances go on each item's last row.
            if (bShowDetails)
            {
                oRs.MoveFirst();

                while (!oRs.EOF)
                {
                    // A row whose number equals the previous item number is a repeat; its item
                    // fields are cleared so the item is shown only once. s is not updated here, so
                    // every further row of that item also matches.
                    if(oRs.get_Fields("OpenItemNr").sValue==s) {
      					oRs.get_Fields("EntityOpenItemsDebt").Value = 0;
      					oRs.get_Fields("OpenItemNr").Value = "";
      					oRs.get_Fields("InitialDate").Value = 0;
      					oRs.get_Fields("DueDate").Value = 0;
                        oRs.get_Fields("ReminderLevel").Value = System.DBNull.Value;
                        oRs.get_Fields("CollectionTypeDesc").Value = "";

                        if (bWWS)
                            oRs.get_Fields("RepresentativeNumber").Value = "";

                        if(bShowMemo)
							oRs.get_Fields("MemoText").Value = "";
					}
					else {
						// A new item with s non-empty means the previous row is the last row of
						// the previous item; the code steps back to fill it and then steps forward
						// again.
						if(s.bIsNotNullOrEmpty()) {
							oRs.MovePrevious();

							// convert back last row to currency view
							if(bShowOICurr)
								oRs.get_Fields("Balance").Value = oRs.get_Fields("hiddenBalance").cValue.Format("#,##0.00");

                            // create decimal to receive result from recordset
                            decimal cBalance;

							// The item-level balance comes from hiddenBalance when the currencies
							// match. Otherwise it is converted like the amounts in the first pass,
							// either from the internal balance at the booking date or from the
							// item currency.
							if(string.Equals(oRs.get_Item("hiddenCurr").sValue, sCurrencyView, StringComparison.CurrentCultureIgnoreCase))
								cBalance = oRs.get_Fields("hiddenBalance").cValue;
							else if(bIOCurrInternal) {
                                // make sure: invoiced/payed must be converted via booking date
                                DateTime dt = oRs.get_Item("hiddenBookingDate").dtValue;
                                int lPeriod = Main.Period.glDate2Period(oClientInfo, dt);
                                string sUnit = Main.Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                                cBalance = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("hiddenBalanceInternal").cValue, dt, sUnit, 0, sCurrencyView, 0);
							}
							else
								cBalance = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("hiddenBalance").cValue, -1, oRs.get_Item("hiddenCurr").sValue, 0, sCurrencyView, 0);

							oRs.get_Fields("BalanceInternal").Value = cBalance.Format("#,##0.00");

							// A DueDate of 0, as written on repeated rows above, or a due date
							// after the booking date gives a DueSum of "0"; otherwise DueSum is
							// the balance text.
							if(oRs.get_Item("DueDate").sValue =="0" || dCurDate < oRs.get_Item("DueDate").dtValue) 
								oRs.get_Fields("DueSum").Value = "0";
							else
								oRs.get_Fields("DueSum").Value = oRs.get_Fields("BalanceInternal").sValue; 

							oRs.MoveNext();
						}
						// Remember this item's number so the following rows of it are recognised
						// as repeats.
						s = oRs.get_Fields("OpenItemNr").sValue;
					}
					oRs.MoveNext();
				}

				// convert last row to currency view
				oRs.MovePrevious();

				if (bShowOICurr)
					oRs.get_Fields("Balance").Value = oRs.get_Fields("hiddenBalance").cValue.Format("#,##0.00");

                // create decimal to receive result from recordset
                decimal cBalance2;

				if(string.Equals(oRs.get_Item("hiddenCurr").sValue, sCurrencyView, StringComparison.CurrentCultureIgnoreCase))
					cBalance2 = oRs.get_Fields("hiddenBalance").cValue;
				else if(bIOCurrInternal) {
                    // make sure: invoiced/payed must be converted via booking date
                    DateTime dt = oRs.get_Item("hiddenBookingDate").dtValue;
                    int lPeriod = Main.Period.glDate2Period(oClientInfo, dt);
                    string sUnit = Main.Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                    cBalance2 = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("hiddenBalanceInternal").cValue, dt, sUnit, 0, sCurrencyView, 0);
				}
				else
					cBalance2 = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Fields("hiddenBalance").cValue, -1, oRs.get_Item("hiddenCurr").sValue, 0, sCurrencyView, 0);

				oRs.get_Fields("BalanceInternal").Value = cBalance2.Format("#,##0.00");

				if(oRs.get_Item("DueDate").sValue =="0" || dCurDate < oRs.get_Item("DueDate").dtValue) 
					oRs.get_Fields("DueSum").Value = "0";
				else
					oRs.get_Fields("DueSum").Value = oRs.get_Fields("BalanceInternal").sValue;

				// The cursor again ends past the last row.
				oRs.MoveNext();
			}
			return oRs;
		}

		/// <summary>
		/// The grand total passes an empty group value, so moGetRptFooters does not add the
		/// customer filter.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return moGetRptFooters(oClientInfo, sParams, "");
		}

		/// <summary>
		/// A group footer passes the customer ID that the grouped body emitted as
		/// rptGroupCustomerID.
		/// </summary>
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
        {
            return moGetRptFooters(oClientInfo, sParams, vntGroupValue);
		}

		/// <summary>
		/// Totals are computed over all matching items, not just the current page, with each item
		/// converted to the view currency. A cell is then added for each header column so the sums
		/// and labels sit under the right columns.
		/// </summary>
		private clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
		{
			StringBuilder oSQL = new StringBuilder();
			string s;
            bool bIOCurrInternal;

            string sCurrencyView = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView");
			decimal dSumInvoiced = 0m, dSumPayed = 0m;
			string sCustomerNumber = "";
		    string sCession = msCessionText(oClientInfo);
		    decimal dSumToday = 0.0m;
            DateTime dCurDate = oClientInfo.oClientProperties.dtBookingDate;

            bool bShowDetails = XmlFunctions.gsGetXMLText(sParams, "chkShowDetails").bIsNotNullOrEmpty();
			bool bGroup = XmlFunctions.gsGetXMLText(sParams, "chkGroup").bIsNotNullOrEmpty();
            bool bWWS = Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS");

            // A positive customer ID restricts the totals to that customer and selects its number
            // for the label; any other value totals the whole report.
            int lCustomerID = DataTypeFunctions.glCInt(vntGroupValue);
            if (lCustomerID > 0)
                oSQL.Append("SELECT tdCustomers.CustomerNumber,");
            else
                oSQL.Append("SELECT ");

            bIOCurrInternal = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurrencyView);

            // The totals always come from item-level sums, whether details are shown or not.
            oSQL.Append("oi.SumInvoiced,");
            oSQL.Append("(oi.SumPayed+oi.SumCashDiscount) AS SumPayed,");
            oSQL.Append("oi.SumInvoicedInternal,");
            oSQL.Append("(oi.SumPayedInternal) AS SumPayedInternal,");
            oSQL.Append("oi.CurrUnit,oi.InitialDate");
            oSQL.Append(",oi.Period, oi.DueDate");

            oSQL.Append(" FROM tdOpenItemsDebtMain oi INNER JOIN tdCustomers ON tdCustomers.CustomerID=oi.CustomerID");
            oSQL.Append(" INNER JOIN tdAddresses ON tdAddresses.AddressID=tdCustomers.AddressID");
            oSQL.Append(" LEFT JOIN tdCollectionTypes ON tdCollectionTypes.CollectionTypeID=oi.CollectionType");
            oSQL.Append(" LEFT JOIN tdReminderConditions ON tdCustomers.ReminderCondition=tdReminderConditions.ConditionID");
            if (bWWS) oSQL.Append(" LEFT JOIN tdRepresentatives ON tdRepresentatives.RepresentativeID=oi.RepresentativeID");

            String sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange");
            // The sales-order and order-type joins are added only with a number range, because
            // msGetClause then refers to t.NumberRange; they use the item-level match whatever the
            // details setting.
            if (sNumberRange.bIsNotNullOrEmpty())
            {
                oSQL.Append(" INNER JOIN tdSalesOrders so ON oi.InitialSalesOrderID=so.OrderID OR (ISNULL(oi.InitialSalesOrderID,0)=0 AND oi.CustomerID=so.CustomerID AND oi.OpenItemNr=so.OrderNumber)");
                oSQL.Append(" INNER JOIN tdSalesOrderTypes t ON so.OrderType=t.OrderType");
            }
            string sTmp = this.msGetClause(oClientInfo, sParams);

            // The customer condition is added only when lCustomerID is greater than 0.
            sTmp = DataTools.gsClauseAnd(sTmp, "tdCustomers.CustomerID=" + lCustomerID, lCustomerID > 0);
            if (sTmp.bIsNotNullOrEmpty()) {
				oSQL.Append(" WHERE ");
				oSQL.Append(sTmp);
			}

            // create datatable and get footer
            Recordset oRs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, oSQL.ToString());

			while(!oRs.EOF) {
                string sCurrUnit = oRs.get_Item("CurrUnit").sValue;
                decimal cInvoiced, cPayed;

                // Same currency uses the item sums directly. Internal mode converts the internal
                // sums through the item's Period, not through booking dates. Otherwise the
                // own-currency sums are converted with -1.
                if (string.Equals(sCurrUnit, sCurrencyView, StringComparison.CurrentCultureIgnoreCase))
                {
                    cInvoiced = oRs.get_Item("SumInvoiced").cValue;
                    cPayed = oRs.get_Item("SumPayed").cValue;
                }
                else if (bIOCurrInternal)
                {
                    int lPeriod = oRs.get_Item("Period").lValue;
                    string sUnit = Main.Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                    cInvoiced = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("SumInvoicedInternal").cValue, lPeriod, sUnit, 0, sCurrencyView, 0);
                    cPayed = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("SumPayedInternal").cValue, lPeriod, sUnit, 0, sCurrencyView, 0);
                }
                else
                {
                    cInvoiced = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("SumInvoiced").cValue, -1, sCurrUnit, 0, sCurrencyView, 0);
                    cPayed = Main.Currencies.gcCurrConvert(oClientInfo, oRs.get_Item("SumPayed").cValue, -1, sCurrUnit, 0, sCurrencyView, 0);
                }

				dSumInvoiced += cInvoiced;
				dSumPayed += cPayed;

                // Items with a set due date that is on or before the booking date add their open
                // amount. Example: invoiced 500, paid 200 gives 300 toward the due total.
                if (oRs.get_Item("DueDate").sValue != "0" && dCurDate >= oRs.get_Item("DueDate").dtValue) dSumToday += cInvoiced - cPayed;

                // The customer number comes from the last row read; with no rows it stays empty.
                if (lCustomerID > 0)
                    sCustomerNumber = oRs.get_Item("CustomerNumber").sValue;

				oRs.MoveNext();
			}
			clsRptFooter oRptFooter = new clsRptFooter();

            // Empty cells line up with the header: one for Z, six for the customer columns when
            // not grouped, then Sammelkonto through MS.
            if (sCession.bIsNotNullOrEmpty()) oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            if (!bGroup)
            {
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            // In summary mode the total label takes the Inkassoart cell; in details mode that cell
            // is empty and the label moves to the Belegnr. cell further on.
            if (bShowDetails)
            {
			    oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
              
            }else
            {
                if (lCustomerID > 0)
                    s = Main.Dictionary.gsTranslate(oClientInfo, "Summe") + " " + sCustomerNumber;
                else
                    s = Main.Dictionary.gsTranslate(oClientInfo, "Gesamtsumme");

			    oRptFooter.gAddItem(s, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }

			// The representative cell uses the same test as the header and body.
			if ((bool) Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS"))
				if (XmlFunctions.gsGetXMLText(sParams, "chkGroupRepresentatives").bIsNullOrEmpty())
					oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

			if (bShowDetails)
            {
				// Details mode: an empty Datum cell, then the label under Belegnr., then an empty
				// Buchungstext cell when FMS applies.
				oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                if (lCustomerID > 0)
                    s = Main.Dictionary.gsTranslate(oClientInfo, "Summe") + " " + sCustomerNumber;
                else
                    s = Main.Dictionary.gsTranslate(oClientInfo, "Gesamtsumme");

                oRptFooter.gAddItem(s, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                if(Permissions.Editions.gbCheckDBEditions(oClientInfo, "FMS")) 
					oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
		    }

			// Currency Unit Filter
			oRptFooter.gAddItem(XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView"), PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");

			// Invoiced, paid and open totals go under Rechnung, Zahlung and Rest; open is invoiced
			// minus paid.
			oRptFooter.gAddItem(dSumInvoiced.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem(dSumPayed.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem((dSumInvoiced - dSumPayed).Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            // The four item-currency columns get empty cells.
            if ((bool)XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr").bIsNotNullOrEmpty())
            {
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }

			if (XmlFunctions.gsGetXMLText(sParams, "chkShowMemo").bIsNotNullOrEmpty())
				oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

			// Empty cells cover "!" through Betriebsstätte, with Letzte Bewegung added only in
			// summary mode as in the header, then the cash-discount columns up to Fällige Summe.
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            if (!bShowDetails) oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

			// The due total goes under Fällige Summe; the four remaining cells cover the last four
			// header columns.
			oRptFooter.gAddItem(dSumToday.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            // create generic object for passing to events
            DynamicObject oObject = new DynamicObject();
            // Handlers get the footer object and the group value; the same footer object is
            // returned after the event.
            oObject.set_Prop("Params", sParams);
            oObject.set_Prop("Footer", oRptFooter);
            oObject.set_Prop("GroupValue", vntGroupValue);

            // raise scripting and .NET event
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportFooter", sReport, "", oObject);

            return oRptFooter;
		}

		/// <summary>
		/// Counts the rows the body query would return and divides by the page size. Example: 250
		/// rows with page size 100 gives (249/100)+1 = 3 pages, 200 rows gives 2, and 0 rows gives
		/// 0.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange");
            // Only the table expression is built here; glGetDBCount takes it together with the
            // clause, so the joins must cover every alias the clause uses.
            StringBuilder oSQL = new StringBuilder("tdOpenItemsDebtMain oi INNER JOIN tdCustomers ON tdCustomers.CustomerID=oi.CustomerID");
            oSQL.Append(" INNER JOIN tdAddresses ON tdAddresses.AddressID=tdCustomers.AddressID");
            oSQL.Append(" LEFT JOIN tdCollectionTypes ON tdCollectionTypes.CollectionTypeID=oi.CollectionType");
            oSQL.Append(" LEFT JOIN tdReminderConditions ON tdCustomers.ReminderCondition = tdReminderConditions.ConditionID");
            if (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS"))
                oSQL.Append(" LEFT JOIN tdRepresentatives ON tdRepresentatives.RepresentativeID=oi.RepresentativeID");

            bool bShowDetails = XmlFunctions.gsGetXMLText(sParams, "chkShowDetails").bIsNotNullOrEmpty();
            // In details mode the count includes the sub-row join so that it counts one row per
            // sub entry, as the body returns.
            if (bShowDetails)
            {
                oSQL.Append(" INNER JOIN tdOpenItemsDebtSub ON tdOpenItemsDebtSub.OpenItemID=oi.OpenItemID");
                // With a number range in details mode, orders are matched by document number, as
                // in the body's details join, and order types are joined for t.NumberRange.
                if (sNumberRange.bIsNotNullOrEmpty())
                {
                    oSQL.Append(" INNER JOIN tdSalesOrders so ON oi.CustomerID=so.CustomerID AND tdOpenItemsDebtSub.DocumentNr=so.OrderNumber");
                    oSQL.Append(" INNER JOIN tdSalesOrderTypes t ON so.OrderType=t.OrderType");
                }
            }
            else
            {
                // With a number range in summary mode, the item-level order match is used, as in
                // the body's summary join.
                if (sNumberRange.bIsNotNullOrEmpty())
                {
                    oSQL.Append(" INNER JOIN tdSalesOrders so ON oi.InitialSalesOrderID=so.OrderID OR (ISNULL(oi.InitialSalesOrderID,0)=0 AND oi.CustomerID=so.CustomerID AND oi.OpenItemNr=so.OrderNumber)");
                    oSQL.Append(" INNER JOIN tdSalesOrderTypes t ON so.OrderType=t.OrderType");
                }
            }
			
			int lCnt1 = DataMethods.glGetDBCount(oClientInfo, oSQL.ToString(), this.msGetClause(oClientInfo, sParams),"1", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Datensätze gefunden?
			if (lCnt1 > 0) {
				// Anzahl der Datensätze hängt von der Anzahl der im
				// Dialog + angezeigte eingestellten Seiten pro Bericht ab:
				int lPageSize = Main.Settings.glGetPageSize(oClientInfo, Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				return ((lCnt1 - 1) / lPageSize) + 1;
			}
			else 
				return 0;
		}

		/// <summary>
		/// Joins every active filter from sParams with AND through gsClauseAnd and returns an empty
		/// string when none is active. The ReportClause event may then rewrite the result.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string s = string.Empty;
			string sFromTo;
			string sTmp;

			// Limits rows to the client's current division unless "all divisions" is checked.
			if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
				s = "oi.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;

            // Each entry pairs a parameter name with a condition containing $1, for the customer
            // number range.
            sFromTo = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
			s = DataTools.gsClauseAnd(s, XmlFunctions.gsBuildClauseFromXML(sFromTo, sParams));

			// Customer Group
            sTmp = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup");
            if (sTmp.bIsNotNullOrEmpty())
            {
                // With sub groups, the group's tree value is used as a LIKE prefix so that the
                // group and every group whose tree starts with it match. Example: tree "T" gives
                // LIKE 'T%'. Without a tree value it falls back to an exact group match.
                if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups").bIsNullOrEmpty())
                    s = DataTools.gsClauseAnd(s, "tdCustomers.CustomerGroup=" + sTmp.gs2Sql());
                else
                {
                    string sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sTmp.gs2Sql());
                    if (sGroupTree.bIsNotNullOrEmpty())
                        s = DataTools.gsClauseAnd(s, "tdCustomers.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sGroupTree + "%").gs2Sql() + ")");
                    else
                        s = DataTools.gsClauseAnd(s, "tdCustomers.CustomerGroup=" + sTmp.gs2Sql());
                }
            }

            if (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS"))
            {
                // The representative range is added only with WWS, the same condition under which
                // tdRepresentatives is joined.
                sFromTo = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
                s = DataTools.gsClauseAnd(s, XmlFunctions.gsBuildClauseFromXML(sFromTo, sParams));
            }

			// Offener Posten
            sFromTo = "txtOpenItemFrom:oi.OpenItemNr>='$1';txtOpenItemTo:oi.OpenItemNr<='$1'";
            s = DataTools.gsClauseAnd(s, XmlFunctions.gsBuildClauseFromXML(sFromTo, sParams));

			// Initial Date From
            sTmp = XmlFunctions.gsGetXMLText(sParams, "txtInitialDateFrom");
            // Each date bound is added only when its text parses as a date, so an empty or invalid
            // field adds no filter.
            s = DataTools.gsClauseAnd(s, "InitialDate>=" + DataTools.gsDate2Sql(sTmp), DataTypeFunctions.IsDate(sTmp));

			// Initial Date To
            sTmp = XmlFunctions.gsGetXMLText(sParams, "txtInitialDateTo");
            s = DataTools.gsClauseAnd(s, "InitialDate<=" + DataTools.gsDate2Sql(sTmp), DataTypeFunctions.IsDate(sTmp));

			// Due Date From
            sTmp = XmlFunctions.gsGetXMLText(sParams, "txtDueDateFrom");
            s = DataTools.gsClauseAnd(s, "DueDate>=" + DataTools.gsDate2Sql(sTmp), DataTypeFunctions.IsDate(sTmp));

			// Due Date To
            sTmp = XmlFunctions.gsGetXMLText(sParams, "txtDueDateTo");
            s = DataTools.gsClauseAnd(s, "DueDate<=" + DataTools.gsDate2Sql(sTmp), DataTypeFunctions.IsDate(sTmp));

			// Reminder Level
            sTmp = XmlFunctions.gsGetXMLText(sParams, "cboReminderLevel");
            // The combo box gives a level ID, which is looked up to get the level number that open
            // items store; if the lookup is empty, no filter is added.
            if (sTmp.bIsNotNullOrEmpty()) sTmp = DataMethods.gsGetDBValue(oClientInfo, "LevelNumber", "tdReminderLevels", "LevelID=" + DataTypeFunctions.glCInt(sTmp));
            s = DataTools.gsClauseAnd(s, "ReminderLevel=" + DataTypeFunctions.glCInt(sTmp), sTmp.bIsNotNullOrEmpty());

			// Reminder Condition
			sTmp = XmlFunctions.gsGetXMLText(sParams, "cboReminderCondition");
            if (sTmp.bIsNotNullOrEmpty())
            {
                // The reminder-condition filter applies only with the WWS user edition.
                if (Permissions.Editions.gbCheckUserEditions(oClientInfo, "WWS"))
                {
                    s = DataTools.gsClauseAnd(s, "tdCustomers.ReminderCondition=" + DataTypeFunctions.glCInt(sTmp));
                }
            }

			// Collection Type
            sTmp = XmlFunctions.gsGetXMLText(sParams, "cboCollectionType");
            s = DataTools.gsClauseAnd(s, "oi.CollectionType=" + sTmp.gs2Sql(), sTmp.bIsNotNullOrEmpty());

			// Currency
            sTmp = XmlFunctions.gsGetXMLText(sParams, "cboCurrency");
            s = DataTools.gsClauseAnd(s, "oi.CurrUnit=" + sTmp.gs2Sql(), sTmp.bIsNotNullOrEmpty());

			// Closed OPs
			switch(XmlFunctions.gsGetXMLText(sParams, "cboCompleted")) {
				case "1":
                    s = DataTools.gsClauseAnd(s, "(oi.Completed<>0 OR (oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount)=0)");
					break;
				case "2":
                    s = DataTools.gsClauseAnd(s, "oi.Completed=0");
                    s = DataTools.gsClauseAnd(s, "(oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount)<>0");
					break;
			}

			// Wait State
			switch(XmlFunctions.gsGetXMLText(sParams, "cboWaitState")) {
				case "1":
                    s = DataTools.gsClauseAnd(s, "WaitState<>0");
					break;
				case "2":
                    s = DataTools.gsClauseAnd(s, "WaitState=0");
					break;
			}

			// OpenItems. Open Item Attribute Filter
            s = DataTools.gsClauseAnd(s, XmlFunctions.gsGetXMLText(sParams, "AttributeClause"));
            s = DataTools.gsClauseAnd(s, XmlFunctions.gsGetXMLText(sParams, "FilterClause"));

			// filter customers with no permission
			string sWhereClauseHelper = Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");
			if (sWhereClauseHelper.bIsNotNullOrEmpty())
			    s = DataTools.gsClauseAnd(s, sWhereClauseHelper);

            // Keeps customers whose open internal amount across all their items exceeds their
            // credit limit; the subquery ignores the other filters. Example: a limit of 1000 with
            // items open for 700 and 400 gives 1100, so the customer is included.
            bool bCreditLimitExceeded = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkCreditLimitExceeded"));
            if (bCreditLimitExceeded)
            {
                s = s.gsClauseAnd("oi.CustomerID IN (select oi.CustomerID from tdOpenItemsDebtMain oi " +
                    "INNER JOIN tdCustomers c ON c.CustomerID=oi.CustomerID group by oi.CustomerID,c.CreditLimit HAVING SUM(oi.SumInvoicedInternal-oi.SumPayedInternal)>c.CreditLimit)");
            }
            
			// Range
			string sNumberRange = XmlFunctions.gsGetXMLText(sParams, "cboNumberRange");
			// t.NumberRange needs the order-type join, which every caller adds when a number range
			// is set.
			s = s.gsClauseAnd("t.NumberRange=" + sNumberRange.gs2Sql(), sNumberRange.bIsNotNullOrEmpty());

            // create generic object for passing to events
            DynamicObject oObject = new DynamicObject();
            oObject.set_Prop("Params", sParams);
            oObject.set_Prop("Clause", s);

            // raise scripting and .NET event
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // The rewritten clause returned here is what the body, footers and page count all use.
            Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oObject);
            s = oObject.get_sProp("Clause");

			return s;
		}

        /// <summary>
        /// Reads the division's cession text from the accounting settings; an empty result leaves
        /// out the Z column, the footer text and the extra footer cell.
        /// </summary>
        private string msCessionText(ClientInfo oClientInfo)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='OpenItemsGeneralCessionText' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
        }
    }
}
