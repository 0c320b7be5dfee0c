/*
 * Builds a paged report of customer payments booked against open items. It produces the header
 * columns, one page of rows, a grand-total footer and a page count. All four use the same table
 * join (msGetTables) and the same filter (msGetClause), so rows, totals and page count cover the
 * same set of payment lines. Options are read from the XML in sParams, and chkShowCurr switches
 * between internal-amount columns only and internal plus external currency columns, so header,
 * body fields and footer cells must follow the same layout. Each stage raises an after-event with
 * its values, and the body and clause stages read the possibly changed query parts back from the
 * event object.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
    public class OpenItemsPayments : IRptInterface
    {
        public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            string sRetVal;

            // The German caption is the dictionary key, so the user sees the translation for the
            // client's language.
            sRetVal = Dictionary.gsTranslate(oClientInfo, "Offene Posten Zahlungen Kunden");
            return sRetVal;
        }

        public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Returns an empty string for every requested info string.
            string sRetVal = "";

            return sRetVal;
        }

        public wfIRptInterface.clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            wfIRptInterface.clsRptHeader sRetVal;

            // Decides the column layout, and must be read the same way here, in the body and in
            // the footer so the columns line up.
            bool bShowCurr = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowCurr", ""));

            sRetVal = new wfIRptInterface.clsRptHeader();
            sRetVal.gAddItem("50", "Datum", wfEnumAligns.wfEnumAlignsLeft);
            sRetVal.gAddItem("50", "Kundennr.", wfEnumAligns.wfEnumAlignsLeft);
            sRetVal.gAddItem("*", "Kurzbezeichnung", wfEnumAligns.wfEnumAlignsLeft);
            sRetVal.gAddItem("50", "OP-Nr.", wfEnumAligns.wfEnumAlignsLeft);
            sRetVal.gAddItem("90", "Fällig-Datum", wfEnumAligns.wfEnumAlignsLeft);
            sRetVal.gAddItem("70", "Fällig-Tage", wfEnumAligns.wfEnumAlignsRight);
            // With currency shown, the amount block has ten columns: open item amount and unit,
            // internal and in the item's own currency, then payment, discount and unit, internal
            // and external. Without it, only three internal columns remain.
            if (bShowCurr)
            {
                sRetVal.gAddItem("80", "OP-Betrag (EW)", wfEnumAligns.wfEnumAlignsRight, "", 512);
                sRetVal.gAddItem("50", "Wkz (EW)", wfEnumAligns.wfEnumAlignsRight, "", 512);
                sRetVal.gAddItem("80", "OP-Betrag", wfEnumAligns.wfEnumAlignsRight, "", 512);
                sRetVal.gAddItem("50", "Wkz", wfEnumAligns.wfEnumAlignsRight, "", 512);
                sRetVal.gAddItem("80", "Zahlung (EW)", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("80", "Skonto (EW)", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("50", "Wkz(EW)", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("50", "Zahlung", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("50", "Skonto", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("50", "Wkz.", wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                sRetVal.gAddItem("50", "OP-Betrag", wfEnumAligns.wfEnumAlignsRight, "", 512);
                sRetVal.gAddItem("50", "Zahlung", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("50", "Skonto", wfEnumAligns.wfEnumAlignsRight);
            }
            // Any non-empty value of chkShowMemo turns the memo column on, and the body uses the
            // same test to add the MemoText field.
            if (XmlFunctions.gsGetXMLText(sParams, "chkShowMemo", "").bIsNotNullOrEmpty())
                sRetVal.gAddItem("120", "Memo", wfEnumAligns.wfEnumAlignsLeft);

            // These six trailing columns match, in order, the last six body fields from sales
            // district through payment document number.
            sRetVal.gAddItem("45", "Gebiet", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            sRetVal.gAddItem("145", "Zahlungskonditionen OP", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            sRetVal.gAddItem("165", "Zahlungskonditionen Kunde", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            sRetVal.gAddItem("110", "Bank OP", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            sRetVal.gAddItem("110", "Zahlungskonto", wfEnumAligns.wfEnumAlignsLeft, "", 512);
            sRetVal.gAddItem("130", "Belegnr. Zahlung", wfEnumAligns.wfEnumAlignsLeft, "", 512);

            DynamicObject oObj = new DynamicObject();
            oObj.set_Prop("Params", sParams);
            oObj.set_Prop("Header", sRetVal);
            string report = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // The event receives the header object and the parameters, and translation runs after
            // it.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", report, "", oObj);
            sRetVal.gbTranslateDescriptions(oClientInfo, "", "*");
            return sRetVal;
        }

        public Sys.Data.Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
        {
            Sys.Data.Recordset sRetVal;
            string sFields;
            string sTables;
            string sClause;
            string sOrder;
            bool bShowCurr = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowCurr", ""));
            // The internal currency unit is put into the SQL as a quoted literal, so every row
            // shows the same unit text in the internal unit columns.
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);

            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            bool bMemo = XmlFunctions.gsGetXMLText(sParams, "chkShowMemo", "").bIsNotNullOrEmpty();

            // The datediff field gives days from due date to payment date, e.g. due 1 March and
            // paid 11 March gives 10, and a payment before the due date gives a negative number.
            sFields = "tdOpenItemsDebtSub.DocumentDate," +
                      "  tdCustomers.CustomerID AS EntityCustomers, tdCustomers.CustomerNumber, tdAddresses.Matchcode," +
                      "  tdOpenItemsDebtMain.OpenItemID AS EntityOpenItemsDebt, tdOpenItemsDebtMain.OpenItemNr," +
                      "  tdOpenItemsDebtMain.DueDate, datediff(day,tdOpenItemsDebtMain.DueDate,tdOpenItemsDebtSub.DocumentDate)";

            // Field order here must match the header columns. The payment columns subtract the
            // cash discount, so "Zahlung" is the amount paid net of discount, e.g. payed 100 with
            // discount 2 shows 98 and 2.
            if (bShowCurr)
            {
                sFields += ", tdOpenItemsDebtMain.SumInvoicedInternal," + DataTools.gsStr2Sql(sCurrUnitInternal) + " AS CurrUnitInternalOP," +
                                   " tdOpenItemsDebtMain.SumInvoiced, tdOpenItemsDebtMain.CurrUnit ";
                sFields += ", tdOpenItemsDebtSub.PayedInternal-tdOpenItemsDebtSub.CashDiscountInternal, tdOpenItemsDebtSub.CashDiscountInternal," +
                                   DataTools.gsStr2Sql(sCurrUnitInternal) + " AS CurrUnitInternal ";
                sFields += ", tdOpenItemsDebtSub.PayedExternal-tdOpenItemsDebtSub.CashDiscountExternal, tdOpenItemsDebtSub.CashDiscountExternal" +
                                   ", tdOpenItemsDebtSub.CurrUnitExternal ";
            }
            else
            {
                sFields += ", tdOpenItemsDebtMain.SumInvoicedInternal, tdOpenItemsDebtSub.PayedInternal-tdOpenItemsDebtSub.CashDiscountInternal," +
                                   " tdOpenItemsDebtSub.CashDiscountInternal  ";
            }
            if (bMemo)
                sFields += ",tdOpenItemsDebtMain.MemoText ";
            // pcoi and pccu are the two aliases of the payment conditions table from msGetTables:
            // the open item's condition and the customer's condition.
            sFields += ",tdSalesDistricts.SalesDistrictDesc, pcoi.ConditionDesc, pccu.ConditionDesc, tdBankData.Bank" +
                       ", tdImpersonalAccounts.AccountNumber + ' ' +  tdImpersonalAccounts.AccountDesc, tdOpenItemsDebtSub.DocumentNr";

            sTables = msGetTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);
            // Rows are ordered by payment document date only, so rows with the same date have no
            // fixed order between pages.
            sOrder = "tdOpenItemsDebtSub.DocumentDate";

            DynamicObject oObj = new DynamicObject();
            string report = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            oObj.set_Prop("Params", sParams);
            oObj.set_Prop("Fields", sFields);
            oObj.set_Prop("Tables", sTables);
            oObj.set_Prop("Clause", sClause);
            oObj.set_Prop("Order", sOrder);
            // Handlers may rewrite fields, tables, clause or order, and the values read back below
            // are the ones actually queried.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBody", report, "", oObj);
            sFields = oObj.get_sProp("Fields");
            sTables = oObj.get_sProp("Tables");
            sClause = oObj.get_sProp("Clause");
            sOrder = oObj.get_sProp("Order");

            // Fetches only page lPage using the reporting page size, the same size
            // glGetRptPageCount divides by.
            sRetVal = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, "", sOrder);
            while (!sRetVal.EOF)
                sRetVal.MoveNext();

            return sRetVal;
        }

        public wfIRptInterface.clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            string sFields;
            string sTables;
            string sClause;
            wfIRptInterface.clsRptFooter sRetVal = new wfIRptInterface.clsRptFooter();
            bool bShowCurr = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowCurr", ""));

            // Sums run over every matching payment line with no paging, so the footer shows the
            // total of the whole report, not of the current page.
            sFields = "SUM( tdOpenItemsDebtSub.PayedInternal), SUM( tdOpenItemsDebtSub.CashDiscountInternal)";

            sTables = msGetTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);

            var tmpRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "");
            // The first six cells line up with the date, customer, name, item number, due date and
            // days columns, and the label sits under the name column.
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);

            // Blank cells for the open item amount columns, four with currency shown, one without.
            if (bShowCurr)
            {
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            }
            else
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight); //OP-Betrag

            // The payment total is the sum of payments minus the sum of discounts, matching the
            // net value of each row, e.g. payments 100 and 50 with discounts 2 and 1 give 147.00
            // and 3.00.
            if (!tmpRecordset.EOF)
            {
                sRetVal.gAddItem(StringFunctions.Format(tmpRecordset[0].cValue-tmpRecordset[1].cValue, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight); //Zahlung
                sRetVal.gAddItem(StringFunctions.Format(tmpRecordset[1].cValue, "#,##0.00"), wfEnumAligns.wfEnumAlignsRight);  //Skonto
            }
            // With currency shown, the internal unit goes under the internal unit column, and the
            // external payment, discount and unit columns stay blank because external amounts in
            // different currencies are not summed.
            if (bShowCurr)
            {
                sRetVal.gAddItem(Currencies.gsCurrUnitInternal(oClientInfo), wfEnumAligns.wfEnumAlignsRight); //Wkz
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);                                        //Zahlung
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);                                        //Skonto
                sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);                                        //Wkz.
            }

            // Blank cells for the six trailing text columns.
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight); //Gebiet
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            sRetVal.gAddItem("", wfEnumAligns.wfEnumAlignsRight);

            DynamicObject oObj = new DynamicObject();
            string report = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            oObj.set_Prop("Params", sParams);
            oObj.set_Prop("Footer", sRetVal);
            // Unlike the body, nothing is read back from the event object, and the footer built
            // above is returned.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportFooter", report, "", oObj);

            return sRetVal;
        }

        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // The report has no group footers.
            return null;
        }

        public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lRetVal = 0;
            Sys.Data.Recordset rst;
            string sSQL;
            string sClause = "";

            // Selects one row per payment line through the same join and filter as the body, so
            // the count matches the rows the body pages through.
            sSQL = "SELECT tdOpenItemsDebtMain.OpenItemID FROM " + msGetTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
                sSQL = sSQL + " WHERE " + sClause;

            rst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
            // RecordCount is read only when at least one row exists, otherwise the count stays 0
            // and no pages are reported.
            if (!rst.EOF)
                lRetVal = rst.RecordCount;

            if (lRetVal > 0)
            {
                int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Integer ceiling division, e.g. 45 rows with page size 20 gives 44/20+1 = 3
                // pages, and 40 rows gives 39/20+1 = 2.
                return (lRetVal - 1) / lPageSize + 1;
            }
            else
                return 0;
        }

        private string msGetTables(ClientInfo oclientinfo, string sParams)
        {
            string sRetVal = "";

            // Inner joins keep only payment lines that have a customer with an address. Left joins
            // keep a row when the representative, district, payment conditions, bank or account is
            // missing, leaving those columns empty.
            sRetVal = "tdOpenItemsDebtMain " +
                      " INNER JOIN tdOpenItemsDebtSub ON tdOpenItemsDebtMain.OpenItemID=tdOpenItemsDebtSub.OpenItemID " +
                      " INNER JOIN tdCustomers ON tdOpenItemsDebtMain.CustomerID = tdCustomers.CustomerID " +
                      " INNER JOIN tdAddresses ON tdCustomers.AddressID = tdAddresses.AddressID " +
                      " LEFT JOIN tdRepresentatives ON tdOpenItemsDebtMain.RepresentativeID = tdRepresentatives.RepresentativeID " +
                      " LEFT JOIN tdSalesDistricts ON tdCustomers.SalesDistrictID = tdSalesDistricts.SalesDistrictID " +
                      " LEFT JOIN tdPaymentConditions pcoi ON tdOpenItemsDebtMain.PaymentCondition = pcoi.ConditionID" +
                      " LEFT JOIN tdPaymentConditions pccu ON tdCustomers.PaymentConditions = pccu.ConditionID " +
                      " LEFT JOIN tdBankData ON tdOpenItemsDebtMain.OPBankDataID = tdBankData.BankDataID " +
                      " LEFT JOIN tdImpersonalAccounts ON tdOpenItemsDebtSub.AccountID = tdImpersonalAccounts.AccountID ";
            return sRetVal;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sRetVal = "";

            // The base filter keeps only lines with a non-zero internal or plain payment and drops
            // booking sources 3 and 4. Every other condition is ANDed onto it.
            sRetVal = "(tdOpenItemsDebtSub.PayedInternal<>0 OR tdOpenItemsDebtSub.Payed<>0) AND tdOpenItemsDebtSub.BookingSource<>3 AND tdOpenItemsDebtSub.BookingSource<>4";

            // Unless chkAllDivisions is set, only open items of the client's current division are
            // listed.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
                sRetVal = DataTools.gsClauseAnd(sRetVal, "tdOpenItemsDebtMain.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            string sClause;
            string sTemp;

            // Each entry maps a parameter name to a condition with $1 as the value placeholder,
            // and gsBuildClauseFromXML builds the range from the parameters given.
            sClause = "txtCustomerFromExt:tdCustomers.CustomerNumber>='$1';txtCustomerToExt:tdCustomers.CustomerNumber<='$1'";
            sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsBuildClauseFromXML(sClause, sParams));

            string sCustomerGroup = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
            if (sCustomerGroup.bIsNotNullOrEmpty())
            {
                // Without subgroups the customer group must match exactly. With subgroups, every
                // group whose tree path starts with the chosen group's path is included, e.g. path
                // "01" also matches "0103". An empty path falls back to the exact match.
                if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups", "").bIsNullOrEmpty())
                    sRetVal = DataTools.gsClauseAnd(sRetVal, "tdCustomers.CustomerGroup="+sCustomerGroup.gs2Sql());
                else
                {
                    sTemp = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCustomerGroup.gs2Sql());

                    if (sTemp.bIsNotNullOrEmpty())
                        sRetVal = DataTools.gsClauseAnd(sRetVal, "tdCustomers.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sTemp + "%").gs2Sql() + ")");
                    else
                        sRetVal = DataTools.gsClauseAnd(sRetVal, "tdCustomers.CustomerGroup=" + sCustomerGroup.gs2Sql());
                }
            }

            // The representative comes from a left join, so when a representative range is set,
            // lines without a representative drop out because comparisons with NULL fail.
            sClause = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
            sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsBuildClauseFromXML(sClause, sParams));

            sClause = "txtOpenItemFrom:tdOpenItemsDebtMain.OpenItemNr>='$1';txtOpenItemTo:tdOpenItemsDebtMain.OpenItemNr<='$1'";
            sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsBuildClauseFromXML(sClause, sParams));

            int lTemp = XmlFunctions.glGetXMLTextValue(sParams, "txtPaymentConditionOP", 0);
            // Only positive condition IDs filter, so 0 or a missing value leaves the open item
            // payment condition unrestricted.
            if (lTemp > 0)
                sRetVal = DataTools.gsClauseAnd(sRetVal, "pcoi.ConditionID= " + lTemp);
            // Belegdatum von
            sTemp = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            System.DateTime dtDate = DataTypeFunctions.gdtCDate(sTemp);
            // The date condition is added only when the text converts to a valid date.
            if (DataTypeFunctions.gbDate(dtDate))
                sRetVal = DataTools.gsClauseAnd(sRetVal, "tdOpenItemsDebtSub.DocumentDate>=" + DataTools.gsDate2Sql(dtDate));
            // Belegdatum bis
            sTemp = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            dtDate = DataTypeFunctions.gdtCDate(sTemp);
            if (DataTypeFunctions.gbDate(dtDate))
                sRetVal = DataTools.gsClauseAnd(sRetVal, "tdOpenItemsDebtSub.DocumentDate<" + DataTools.gsDate2Sql(dtDate.AddDays(1)));
            // Gebiet
            int lSalesDistrictID = XmlFunctions.glGetXMLTextValue(sParams, "cboSalesDistrictDesc", 0);
            // 0 or a missing district value means all districts.
            if (lSalesDistrictID != 0)
                sRetVal = DataTools.gsClauseAnd(sRetVal, "tdCustomers.SalesDistrictID = " + lSalesDistrictID);

            // Attribute and filter clauses are ANDed in as given in the parameters.
            sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));
            sRetVal = DataTools.gsClauseAnd(sRetVal, XmlFunctions.gsGetXMLText(sParams, "FilterClause", ""));

            DynamicObject oObj = new DynamicObject();
            oObj.set_Prop("Params", sParams);
            oObj.set_Prop("Clause", sRetVal);
            // Raised last so handlers see the complete clause. Body, footer and page count all
            // call this method, so a change made here applies to all three.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", XmlFunctions.gsGetXMLText(sParams, "Report", ""), "", oObj);
            sRetVal = oObj.get_sProp("Clause");
            return sRetVal;
        }
    }
}
