/*
 * Produces an account-statement report for one impersonal, customer or supplier account, chosen by
 * the REPORT parameter, through the IRptInterface members the reporting host calls. Every data
 * query uses the WHERE clause that msGetClause builds from the XML parameters, and mbOneYear
 * checks the booking-date range. The instance keeps state between calls. The header fills the
 * attribute SQL fragments and counts the attribute columns, the caption may change the drilldown
 * row limit, and the page count sets the page size. Body paging and footer padding therefore rely
 * on those calls having run earlier on the same object. The body computes running balances row by
 * row, and the footer alternates between a totals row and a difference row.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    using dorrador.Sys.Data;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Xml;
    using System;
    using dorrador.TalsaLor.Accounting.Main;
    using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
    using BasicFunctions = dorrador.TalsaLor.Accounting.Main.BasicFunctions;

    public class AccountSheet : IRptInterface
    {
        /// <summary>
        /// Rows per body page. It is assigned only in glGetRptPageCount, so mrsGetRecordsetPage
        /// slices with whatever value that call left on this instance.
        /// </summary>
        private int mlPageSize;
        /// <summary>
        /// Above this row count the body drops its drilldown columns. It starts at 250, and
        /// gsGetRptCaption replaces it when the general property holds a non-zero value.
        /// </summary>
        private int mlMaxRecords = 250;
        /// <summary>
        /// SQL select fragment for attribute columns. goGetRptHeader fills it by ref, and
        /// mrsCreateBodyRecordset appends it to the field list, so the header must be built before
        /// the body for attributes to appear.
        /// </summary>
        private string sAttrFields = String.Empty;
        /// <summary>
        /// Join fragment that goes with sAttrFields. It is filled by the same header call and
        /// appended to the body's FROM text.
        /// </summary>
        private string sAttrTable = String.Empty;
        /// <summary>
        /// Number of columns that gAddAttributeColumns added to the header, taken as the item count
        /// after the call minus the count before it. goGetRptFooter pads this many blank cells so
        /// its row lines up with the header.
        /// </summary>
        private int mlAttributeColumns = 0;

        /// <summary>
        /// Builds the caption from the translated title, the account description, the optional
        /// from/to dates and a division line, separated by HTML line breaks. It also reads the
        /// general property that sets the drilldown row limit used by the body.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRptCaption;
            int lID;
            string sDateFrom, sDateTo;

            string sRpt = XmlFunctions.gsGetXMLText(sParams, "REPORT");
            lID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAccountID"));
            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
            // Maps the report name to the entity kind that gsGetEntityDesc looks up: the customer
            // and supplier variants map to their own entity, and any other report name falls back
            // to impersonal accounts.
            string Enity = (sRpt == "AccountSheetCust" ? "Customers" : sRpt == "AccountSheetSupp" ? "Suppliers" : "ImpersonalAccounts");

            sRptCaption = Dictionary.gsTranslate(oClientInfo, "Kontenblatt") + " "
                + Entities.gsGetEntityDesc(oClientInfo, Enity, lID);

            sRptCaption += "<BR>";
            // Each date is added only when it parses, so a sheet with just an end date shows only
            // the "bis" part.
            if (DataTypeFunctions.gbDate(sDateFrom))
                sRptCaption = sRptCaption + Dictionary.gsTranslate(oClientInfo, "von") + " " + sDateFrom;
            if (DataTypeFunctions.gbDate(sDateTo))
                sRptCaption = sRptCaption + " " + Dictionary.gsTranslate(oClientInfo, "bis") + " " + sDateTo;
            // An empty all-divisions checkbox means the report is limited to the client's current
            // division, so that division is named. Otherwise a generic all-divisions label is
            // shown.
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
                sRptCaption = sRptCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " "
                    + Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, wfEnumEntityDescType.wfEntityDescTypeRecordIndex);
            else
                sRptCaption = sRptCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");

            // A zero property value keeps the current limit, which is 250 unless a previous
            // caption call on this instance changed it.
            int lMaxRecords = GeneralProperties.glGetGeneralProperty(oClientInfo, "AccountSheetMaxRecordsMenu");
            if (lMaxRecords != 0)
                mlMaxRecords = lMaxRecords;
            return sRptCaption;
        }

        /// <summary>
        /// Validates the parameters before the report runs. It returns a translated error text, or
        /// an empty string when the account is set and the date range passes mbOneYear. nInfoString
        /// is not consulted, so every info-string request gets this same check.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // A missing or non-numeric account ID converts to 0, and the message then names the
            // expected account kind based on the report variant.
            if (DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAccountID")) == 0)
            {
                string sRpt = XmlFunctions.gsGetXMLText(sParams, "REPORT");
                switch (sRpt)
                {
                    case "AccountSheetCust":
                        return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Debitorenkonto an.");
                    case "AccountSheetSupp":
                        return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Kreditorenkonto an.");
                    default:
                        return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Sachkonto an.");
                }
            }

            string sMsg = "";
            // Reuses the same date check as glGetRptPageCount, so a range the page count would
            // reject is reported here with its reason.
            if (!mbOneYear(oClientInfo, sParams, ref sMsg))
                return sMsg;
            return "";
        }

        /// <summary>
        /// Defines the report columns in the order the body's fields and the footer cells must
        /// follow. The base columns come first, then the optional currency block, tax block,
        /// division, cost center, cost object and document flag, and then attribute columns. It
        /// also stores a settings key that describes the chosen variant.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            string sKey = "";

            string sRpt = XmlFunctions.gsGetXMLText(sParams, "REPORT");
            // The key grows with each option, for example "AccountSheetCust" with both boxes
            // checked becomes "AccountSheetCustWithCurrWithTax", so each combination has its own
            // saved screen settings.
            sKey += sRpt;

            bool bWithCurrency = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkCurr"));
            bool bWithTax = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkTax"));

            clsRptHeader rtValue = new clsRptHeader();
            rtValue.gAddItem("70", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            rtValue.gAddItem("50", "Bu.Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            rtValue.gAddItem("100", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            rtValue.gAddItem("100", "Belegnr.2", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            rtValue.gAddItem("70", "Belegdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            rtValue.gAddItem("70", "Verarbeitet", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            // The "*" width lets the booking text column take the space the fixed-width columns
            // leave.
            rtValue.gAddItem("*", "Buchungstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            rtValue.gAddItem("80", "Gegenkonto", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            rtValue.gAddItem("150", "Bezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            rtValue.gAddItem("60", "Vortrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            rtValue.gAddItem("60", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            rtValue.gAddItem("60", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            rtValue.gAddItem("60", "Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 196);
            if (bWithCurrency)
            {
                // This narrow spacer column matches the unnamed empty string field the body
                // selects before the currency amounts.
                rtValue.gAddItem("5", ".", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("60", "Vortrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                rtValue.gAddItem("60", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                rtValue.gAddItem("60", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                rtValue.gAddItem("60", "Saldo", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                rtValue.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                sKey += "WithCurr";
            }
            if (bWithTax)
            {
                rtValue.gAddItem("45", "St.Schl.", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("60", "St.Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
                sKey += "WithTax";
            }
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
            {
                // DiviNr immer notwendig für Gruppieren; um Spalten bei Kolumnensettings ausblenden zu können wird der Option-Wert getauscht
                rtValue.gAddItem("110", "Betriebsstätte", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "DivisionNr", 8);
            }
            else
            {
                // DiviNr immer notwendig für Gruppieren; um Spalten bei Kolumnensettings ausblenden zu können wird der Option-Wert getauscht
                rtValue.gAddItem("110", "Betriebsstätte", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "DivisionNr", 512);
            }
            rtValue.gAddItem("100", "KSt.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            rtValue.gAddItem("100", "KTr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            rtValue.gAddItem("30", "Dok.", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "DocFlag", 512);

            // Counts the items before attribute columns are added, so the difference two
            // statements later is exactly the number of attribute columns.
            mlAttributeColumns = rtValue.gcolGetItems().Count();

            // Appends attribute columns keyed on the journal's session position and returns, by
            // ref, the SQL fragments the body later needs to fill them.
            ReportingTools.gAddAttributeColumns(oClientInfo, 8500, rtValue, true, "j.SessionPosID", ref sAttrFields, ref sAttrTable);
            mlAttributeColumns = rtValue.gcolGetItems().Count() - mlAttributeColumns;
            // Translation runs after all columns exist, so attribute descriptions are passed
            // through the same call.
            rtValue.gbTranslateDescriptions(oClientInfo, "", "*");

            // store settings to start with correct settings when screen is opened the next time
            oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", sKey);
            return rtValue;
        }

        /// <summary>
        /// Returns one page as a copy starting at (lPage - 1) * mlPageSize. For example, page 3
        /// with a page size of 50 starts at row offset 100 and takes up to 50 rows.
        /// </summary>
        private Recordset mrsGetRecordsetPage(Recordset rsSource, int lPage)
        {
            return DataTools.grsCopyRecordset(rsSource, (lPage - 1) * mlPageSize, mlPageSize);
        }

        /// <summary>
        /// Returns the body rows for a page. Each call rebuilds the complete recordset, including
        /// the running balances, and only then slices it, so the balances on later pages include
        /// every earlier row.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rsTmp, rsData;
            rsTmp = mrsCreateBodyRecordset(oClientInfo, sParams);
            // A page of -1 or a checked one-page box returns the whole set unsliced, which matches
            // glGetRptPageCount returning 1 for the one-page option.
            if (lPage == -1
                || Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkOnePage")))
                rsData = rsTmp;
            else
                rsData = mrsGetRecordsetPage(rsTmp, lPage);
            return rsData;
        }

        /// <summary>
        /// Builds the full body. It selects journal rows for the clause with contra-account data,
        /// optional currency and tax columns, cost center and cost object lists, a document flag
        /// and attribute fields. It then seeds the opening balance from the from-date and walks
        /// every row to fill the running balance, the split labels and the tax key. Recordsets that
        /// exceed mlMaxRecords lose their drilldown columns.
        /// </summary>
        private Recordset mrsCreateBodyRecordset(ClientInfo oClientInfo, string sParams)
        {
            Recordset rsBase;
            string sFromDB, sClause, sSQLFields;
            bool bWithCurr;
            decimal cMonthBalance = 0.0m;
            decimal cMonthBalanceInternal = 0.0m;
            string sCurrUnit = "";
            bool bOneCurr;

            string sRpt = XmlFunctions.gsGetXMLText(sParams, "REPORT");
            // Only the customer sheet sets a report footer text, taken from the division's
            // cession-text setting.
            if (sRpt == "AccountSheetCust")
            {
                string sCes = msCessionText(oClientInfo);
                ReportingTools.gbSetReportFooterText(oClientInfo, sCes);
            }

            bWithCurr = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkCurr"));
            bool bWithTax = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkTax"));

            int lAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAccountID"));
            // The three CASE expressions select the contra account's number, its description and
            // its entity name according to ContraAccountType 1, 2 or 3. Each branch reads from its
            // own left-joined table. BalanceInternal is selected as a constant and is overwritten
            // per row in the loop below.
            sSQLFields = "j.BookingDate, j.SessionPosID, j.DocumentNumber, j.DocumentNumber2, j.DocumentDate,bp2.ProcessTimestamp,j.SessionPosID AS EntityBookingSessionPos,j.BookingText," +
                        "j.ContraAccountID AS Entity_HiddenContraEntity," +
                        "CASE j.ContraAccountType " +
                        " WHEN 1 THEN i.AccountNumber " +
                        " WHEN 2 THEN c.CustomerNumber " +
                        " WHEN 3 THEN s.SupplierNumber " +
                        "END AS ContraNumber , " +
                        "CASE j.ContraAccountType " +
                        " WHEN 1 THEN i.AccountDesc " +
                        " WHEN 2 THEN a1.Matchcode " +
                        " WHEN 3 THEN a2.Matchcode " +
                        "END AS ContraDesc , " +
                        "CASE j.ContraAccountType " +
                        " WHEN 1 THEN 'ImpersonalAccounts' " +
                        " WHEN 2 THEN 'Customers' " +
                        " WHEN 3 THEN 'Suppliers' " +
                        "END AS HiddenContraEntity , " +
                        "j.BalanceCarryInternal, j.DebitAmountInternal, j.CreditAmountInternal, 0.0 as BalanceInternal";
            // The unnamed empty string column feeds the spacer column of the header, and Balance
            // is filled in the loop only while a single currency holds.
            if (bWithCurr)
                sSQLFields += ",'',j.BalanceCarry, j.DebitAmount, j.CreditAmount, '' as Balance,j.CurrUnit";

            // ContraAccountType is part of each join condition, so at most one of the impersonal,
            // customer or supplier joins matches a row, and the address joins follow only the
            // customer or supplier that matched.
            sFromDB = "tdBookingJournalPos j" +
                " LEFT JOIN tdImpersonalAccounts i on j.ContraAccountType=1 AND j.ContraAccountID=i.AccountID" +
                " LEFT JOIN tdCustomers c on j.ContraAccountType=2 AND j.ContraAccountID=c.CustomerID" +
                " LEFT JOIN tdSuppliers s on j.ContraAccountType=3 AND j.ContraAccountID=s.SupplierID" +
                " LEFT JOIN tdAddresses a1 ON c.AddressID=a1.AddressID " +
                " LEFT JOIN tdAddresses a2 ON s.AddressID=a2.AddressID" +
                " LEFT JOIN tdBookingSessionPos bp2 ON j.SessionPosID=bp2.PosID";

            // Tax columns need a second join to the session position as bp. HiddenTaxKey keeps the
            // raw key for the loop, and TaxKey is selected empty so the loop can write the display
            // text.
            if (bWithTax)
            {
                // TaxKey preferably from current AccountID
                if (sRpt == "AccountSheet")
                {
                    // For the impersonal sheet, the join matches only positions whose tax key is
                    // not -1, so positions with key -1 bring in no bp values.
                    sFromDB = sFromDB + " LEFT JOIN tdBookingSessionPos bp ON j.SessionPosID=bp.PosID AND bp.TaxKey<>-1"; // JIRA 3126: show Tax only if exists + perf.

                    // Looks for split rows of this account whose net amount, BookingAmountInternal
                    // minus TaxAmountInternal times (BookingSplitNet + 1), equals the journal
                    // amount, where the debit is used unless it is NULL. For example, with amount
                    // 119, tax 19 and BookingSplitNet 0, the net amount is 100. The smallest
                    // matching key wins, and when no split matches the key falls back to
                    // bp.TaxKey.
                    sSQLFields = sSQLFields +
                        " ,ISNULL((SELECT MIN(TaxKey) FROM tdBookingSessionPosSplit bps " +
                        " WHERE j.SessionPosID=bps.SessionPosID" +
                        " AND bps.AccountID=" + lAccountID.ToString() +
                        " AND (bps.BookingAmountInternal-(bps.TaxAmountInternal*(bp2.BookingSplitNet+1)))=ISNULL(j.DebitAmountInternal,j.CreditAmountInternal)) ,bp.TaxKey)" +
                        " AS HiddenTaxKey," +
                        "'' AS TaxKey";
                    // Uses the same matching rule as the key above, so the tax amount and the key
                    // come from the same split when one matches, and from bp otherwise.
                    sSQLFields = sSQLFields +
                        ",ISNULL((SELECT MIN(TaxAmountInternal) FROM tdBookingSessionPosSplit bps" +
                        " WHERE j.SessionPosID=bps.SessionPosID" +
                        " AND bps.AccountID=" + lAccountID.ToString() +
                        " AND (bps.BookingAmountInternal-(bps.TaxAmountInternal*(bp2.BookingSplitNet+1)))=ISNULL(j.DebitAmountInternal,j.CreditAmountInternal)) ,bp.TaxAmountInternal)" +
                        " AS TaxAmountInternal";
                }
                else // JIRA 3126: use TaxKey from SessionPos instead of from ...SessionPosSplit
                {
                    // The customer and supplier sheets take the key and the tax amount straight
                    // from the session position, with no split matching.
                    sFromDB = sFromDB + " LEFT JOIN tdBookingSessionPos bp ON j.SessionPosID=bp.PosID";

                    sSQLFields = sSQLFields +
                        ",bp.TaxKey AS HiddenTaxKey,'' AS TaxKey," +
                        "bp.TaxAmountInternal";
                }
            }

            // DivisionNr is always selected because the header always has a division column.
            sSQLFields += ",j.DivisionNr";

            // JIRA 6444
            if (ReportingTools.gbSettingShowCol(oClientInfo, sRpt, "KSt.", true))
            {
                // Collects the position's distinct cost center numbers, each prefixed with ", ",
                // into one string through FOR XML PATH. STUFF then removes the first two
                // characters, so the numbers A1 and B2 become "A1, B2". When the column setting
                // hides this column, a NULL is selected instead so the field positions stay the
                // same.
                sSQLFields += @",(select STUFF((select  ', '+ cc.CostCenterNumber " +
                                "from tdBookingJournalCostAcc jc " +
                                "INNER JOIN tdCostCenter cc ON jc.CostCenter = cc.CostCenterID " +
                                "WHERE jc.SessionPosID=j.SessionPosID";
                if (sRpt == "AccountSheet")
                {
                    // On the impersonal sheet, only cost rows booked to this account or to an
                    // impersonal contra account count, plus every row when there is no contra
                    // account.
                    sSQLFields += " AND ((jc.ImpersonalAccountID=j.AccountID AND j.AccountType=1)" +
                                  " OR (jc.ImpersonalAccountID=j.ContraAccountID AND j.ContraAccountType=1)" +
                                  " OR j.ContraAccountID=0)";
                }

                sSQLFields += " GROUP BY CostCenterNumber " +
                                "ORDER BY CostCenterNumber " +
                                "FOR XML PATH('')), 1,2,''))" +
                              " AS CostCenterNumber";
            }
            else sSQLFields += ",NULL AS CostCenterNumber";

            // JIRA 6444
            if (ReportingTools.gbSettingShowCol(oClientInfo, sRpt, "KTr.", true))
            {
                // Builds the cost object list the same way as the cost center list, including the
                // same impersonal-sheet filter.
                sSQLFields += @",(select STUFF((select  ', '+ cc.CostObjectiveNumber " +
                                "from tdBookingJournalCostAcc jc " +
                                "INNER JOIN tdCostObjectives cc ON jc.CostObjective = cc.CostObjectiveID " +
                                "WHERE jc.SessionPosID=j.SessionPosID";
                if (sRpt == "AccountSheet")
                {
                    sSQLFields += " AND ((jc.ImpersonalAccountID=j.AccountID AND j.AccountType=1)" +
                                  " OR (jc.ImpersonalAccountID=j.ContraAccountID AND j.ContraAccountType=1)" +
                                  " OR j.ContraAccountID=0)";
                }

                sSQLFields += " GROUP BY CostObjectiveNumber " +
                              "ORDER BY CostObjectiveNumber " +
                              "FOR XML PATH('')), 1,2,''))" +
                              " AS CostObjectiveNumber";
            }
            else sSQLFields += ",NULL AS CostObjectiveNumber";
            // JIRA 6444
            if (ReportingTools.gbSettingShowCol(oClientInfo, sRpt, "Dok.", true))
            {
                // Yields "x" when at least one document reference of the given type points at the
                // position, and NULL otherwise.
                sSQLFields += ",(SELECT TOP 1 'x'" +
                               " FROM tdDocumentReferences dr" +
                               " WHERE dr.ReferenceID=j.SessionPosID AND dr.TypeID=45) AS DocFlag";
            }
            else {
                sSQLFields += ",NULL AS DocFlag";
            }

            sSQLFields += sAttrFields;
            string sAttributeTable = sFromDB + sAttrTable;

            // A user sort order gets a trailing comma so the session and position tie-breakers can
            // follow it.
            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            if (!string.IsNullOrEmpty(sOrder))
                sOrder = sOrder + ",";

            // Any "DESC" in the user order makes the tie-breakers descending too. For example,
            // "j.BookingDate DESC" becomes "j.BookingDate DESC,j.SessionPosID DESC, j.PosID DESC",
            // and an empty order gives "j.SessionPosID, j.PosID".
            if( sOrder.Contains("DESC"))
            {
                sOrder += "j.SessionPosID DESC, j.PosID DESC";
            }
            else
            {
                sOrder += "j.SessionPosID, j.PosID";
            }

            sClause = msGetClause(oClientInfo, sParams);

            rsBase = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sSQLFields, sAttributeTable, sClause, "", sOrder);

            //----------------------------
            // Saldo-Längsrechnung
            //----------------------------
            DateTime dtDateFrom = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom"));
            // A valid from-date sets the starting balances. Without one, both running balances
            // start at zero and sCurrUnit keeps its initial value.
            if (DataTypeFunctions.gbDate(dtDateFrom))
            {
                // Saldovortrag für den ersten Buchungssatz berechnen
                int lPeriod = Period.glDate2Period(oClientInfo, dtDateFrom);
                // Takes the period of the from-date, keeps its value divided by 1000 and appends
                // "001", then gets that period's date. For example, period 7005 becomes 7001.
                DateTime dtFirstDayOfPeriod = Period.gdtPeriod2Date(oClientInfo, DataTypeFunctions.glCInt(((int)(lPeriod / 1000)).ToString() + "001"), true);
                wfEnumAccountTypes nAccountType;
                switch (sRpt)
                {
                    case "AccountSheetCust":
                        nAccountType = wfEnumAccountTypes.wfEnumAccountTypeDebitor;
                        break;
                    case "AccountSheetSupp":
                        nAccountType = wfEnumAccountTypes.wfEnumAccountTypeCreditor;
                        break;
                    default:
                        nAccountType = wfEnumAccountTypes.wfEnumAccountTypeImpersonal;
                        break;
                }
                // JIRA 3518 bei Datumssprung inner Periode stimmen die Salden nicht
                // Unterscheidung Una/A(1272223638), Gruppierung/Summen(1272223250)
                if (dtFirstDayOfPeriod != dtDateFrom)
                {
                    int lDivisionNr = 0;
                    if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
                        lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
                    //SOLL - HABEN + VORTRAG
                    dtDateFrom = dtDateFrom.AddDays(-1); // all before DateFrom
                    // The balance from gcGetAccountBalanceInternal seeds cMonthBalance, which
                    // drives BalanceInternal. The balance from gcGetAccountBalance, with its
                    // currency unit, seeds cMonthBalanceInternal, which drives the currency
                    // Balance column.
                    cMonthBalance = Balance.gcGetAccountBalanceInternal(oClientInfo, lAccountID, nAccountType, lDivisionNr, dtDateFrom);
                    if (bWithCurr)
                        cMonthBalanceInternal = Balance.gcGetAccountBalance(oClientInfo, lAccountID, nAccountType, lDivisionNr, dtDateFrom, ref sCurrUnit);
                }
                else
                    sCurrUnit = BasicFunctions.gsGetUniqueBookingCurrUnit(oClientInfo, lAccountID, nAccountType, dtDateFrom, DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo")));
            }
            // The single-currency flag starts true, turns false the first time a row's CurrUnit
            // differs from sCurrUnit, and never turns true again. From that row on, the currency
            // balance stays blank for all later rows.
            bOneCurr = true;
            string sSplitText = Dictionary.gsTranslate(oClientInfo, "Split");
            while (!rsBase.EOF)
            {
                // An impersonal contra entry without an account number is labelled with the
                // translated split text.
                if (rsBase["ContraNumber"].sValue == "" && rsBase["HiddenContraEntity"].sValue == "ImpersonalAccounts")
                {
                    rsBase["ContraNumber"].Value = sSplitText;
                }
                // The balance is the carry plus debit minus credit, accumulated. For example, a
                // start of 100 followed by a row with carry 0, debit 50 and credit 20 gives 130,
                // which is written as text with two decimals.
                cMonthBalance = cMonthBalance + rsBase["BalanceCarryInternal"].cValue
                    + rsBase["DebitAmountInternal"].cValue - rsBase["CreditAmountInternal"].cValue;
                rsBase["BalanceInternal"].Value = StringFunctions.Format(cMonthBalance, "#,##0.00");
                if (bWithCurr)
                {
                    if (sCurrUnit != rsBase["CurrUnit"].sValue)
                        bOneCurr = false;
                    if (bOneCurr)
                    {
                        cMonthBalanceInternal = cMonthBalanceInternal + rsBase["BalanceCarry"].cValue
                            + rsBase["DebitAmount"].cValue - rsBase["CreditAmount"].cValue;
                        rsBase["Balance"].Value = StringFunctions.Format(cMonthBalanceInternal, "#,##0.00");
                    }
                    else
                        rsBase["Balance"].Value = "";
                }
                if (bWithTax)
                {
                    // A tax key of -1 is shown as the split text, and any other key is copied
                    // unchanged into the display column.
                    if (rsBase["HiddenTaxKey"].lValue == -1)
                    {
                        rsBase["TaxKey"].Value = sSplitText;
                    }
                    else {
                        rsBase["TaxKey"].Value = rsBase["HiddenTaxKey"].Value;
                    }
                }
                rsBase.MoveNext();
            }
            // Drilldown ausblenden, wenn Recordset zu groß ist.
            if (rsBase.RecordCount > mlMaxRecords)
            {
                rsBase.Fields.Remove("EntityBookingSessionPos");
                rsBase.Fields.Remove("Entity_HiddenContraEntity");
            }
            return rsBase;
        }

        /// <summary>
        /// Returns one footer row per call and toggles sRepeatParam. An empty value produces the
        /// totals row and sets it to "1", and a non-empty value produces the difference row and
        /// clears it. The cells are padded with blanks so they line up with the header columns,
        /// including the optional currency, tax, division and attribute blocks.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter rtValue = new clsRptFooter();

            bool bWithCurr;
            bool bUniqueCurrency = false;
            string sCurrUnit = "";
            decimal cSumDebit = 0.0m;
            decimal cSumCredit = 0.0m;
            decimal cSumDebitInternal = 0.0m;
            decimal cSumCreditInternal = 0.0m;
            decimal cSumBalanceCarry = 0.0m;
            decimal cSumBalanceCarryInternal = 0.0m;

            bWithCurr = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkCurr"));
            bool bWithTax = Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkTax"));

            // Sums over the same clause as the body, so the totals cover every row of the report,
            // not only the current page.
            string sSQLFields = "SUM(j.DebitAmountInternal) AS SumDebitInternal, SUM(j.CreditAmountInternal) AS SumCreditInternal,SUM(j.BalanceCarryInternal) AS SumBalanceCarryInternal";
            if (bWithCurr)
                sSQLFields += ",SUM(j.DebitAmount) AS SumDebit, SUM(j.CreditAmount) AS SumCredit, SUM(j.BalanceCarry) AS SumBalanceCarry";
            // für Ausgangsrechnungen, usw ist keine Doppelzeile verhanden.

            // Verbesserung der Laufzeit - Cross-Joins ersetzt durch Outer-Joins.
            string sFromDB = "tdBookingJournalPos j" +
                " LEFT JOIN tdImpersonalAccounts i on j.ContraAccountType=1 AND j.ContraAccountID=i.AccountID" +
                " LEFT JOIN tdCustomers c on j.ContraAccountType=2 AND j.ContraAccountID=c.CustomerID" +
                " LEFT JOIN tdSuppliers s on j.ContraAccountType=3 AND j.ContraAccountID=s.SupplierID";

            string sClause = msGetClause(oClientInfo, sParams);
            Recordset rsData;
            rsData = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sSQLFields, sFromDB, sClause, "", "");
            if (!rsData.EOF)
            {
                cSumDebitInternal = rsData["SumDebitInternal"].cValue;
                cSumCreditInternal = rsData["SumCreditInternal"].cValue;
                cSumBalanceCarryInternal = rsData["SumBalanceCarryInternal"].cValue;
                if (bWithCurr)
                {
                    cSumDebit = rsData["SumDebit"].cValue;
                    cSumCredit = rsData["SumCredit"].cValue;
                    cSumBalanceCarry = rsData["SumBalanceCarry"].cValue;
                    //check for one currency
                    rsData = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "j.CurrUnit", sFromDB, sClause, "j.CurrUnit", "");
                    if (rsData.RecordCount == 1)
                    {
                        sCurrUnit = rsData[0].sValue;
                        bUniqueCurrency = true;
                    }
                }
            }

            //Internal
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
            if (Extensions.bIsNullOrEmpty(sRepeatParam))
            {
                // The eight blank cells cover the columns up to the booking text and the contra
                // account, so the label falls under the description column and the sums fall under
                // carry, debit and credit.
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight); // Primanota
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight); // Primanota
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summen"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumBalanceCarryInternal, sCurrUnitInternal, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumDebitInternal, sCurrUnitInternal, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumCreditInternal, sCurrUnitInternal, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                if (bWithCurr)
                {
                    rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    if (bUniqueCurrency)
                    {
                        rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumBalanceCarry, sCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumDebit, sCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumCredit, sCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem(sCurrUnit, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    }
                    else
                    {
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    }
                }
                // Setting the flag makes the next call produce the difference row.
                sRepeatParam = "1";
            }
            else
            {
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight); // Primanota
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight); // Primanota
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem(Dictionary.gsTranslate(oClientInfo, "Differenz"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                // The difference is debit minus credit plus carry, placed under the debit column.
                // For example, debit 500, credit 300 and carry 100 give 300.
                rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumDebitInternal - cSumCreditInternal + cSumBalanceCarryInternal, sCurrUnitInternal, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                if (bWithCurr)
                {
                    rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    if (bUniqueCurrency)
                    {
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem(Currencies.gsCurrFormat(oClientInfo, cSumDebit - cSumCredit + cSumBalanceCarry, sCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem(sCurrUnit, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    }
                    else
                    {
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                        rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    }
                }
                sRepeatParam = "";
            }
            if (bWithTax)
            {
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            // A division cell is added here only when all divisions are shown.
            if (Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
                rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // These three blanks line up with the cost center, cost object and document flag
            // columns.
            rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rtValue.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Pads one blank per attribute column counted when the header was built. Without a
            // prior header call on this instance, the count stays 0.
            for (int i = 1; i <= mlAttributeColumns; i++)
                rtValue.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            return rtValue;
        }

        /// <summary>
        /// Returns 0 when the date range fails mbOneYear or when no rows match. Otherwise it sets
        /// the page size and returns the page count, or 1 for the one-page option.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            string sMsg = "";
            if (!mbOneYear(oClientInfo, sParams, ref sMsg))
                return 0;

            // select count(*) using bookingjournalpos and complete clause
            string sFromDB = "tdBookingJournalPos j" +
                " LEFT JOIN tdImpersonalAccounts i on j.ContraAccountType=1 AND j.ContraAccountID=i.AccountID" +
                " LEFT JOIN tdCustomers c on j.ContraAccountType=2 AND j.ContraAccountID=c.CustomerID" +
                " LEFT JOIN tdSuppliers s on j.ContraAccountType=3 AND j.ContraAccountID=s.SupplierID";
            string sClause = msGetClause(oClientInfo, sParams);
            // Counts rows with the same clause and contra joins as the footer, so the page count
            // agrees with the body's row set.
            int lRows = Sys.Data.DataMethods.glGetDBCount(oClientInfo, sFromDB, sClause, "*");

            if (lRows > 0)
            {
                // The page size is read only here, which is why body paging depends on this call
                // coming first.
                mlPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting) ;

                if (Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkOnePage")))
                {
                    return 1;
                }
                else
                    return (lRows - 1) / mlPageSize + 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Returns null, so this report supplies no group footers.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        //-------------------------------------------------
        // Bau einer SQL-Bedingung für die Abfrage
        //-------------------------------------------------
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sFrom, sTo, sClause;
            int lAccountID;
            string sRpt = XmlFunctions.gsGetXMLText(sParams, "REPORT");
            switch (sRpt)
            {
                case "AccountSheetCust":
                    sClause = "j.AccountType=2 ";
                    break;
                case "AccountSheetSupp":
                    sClause = "j.AccountType=3 ";
                    break;
                default:
                    sClause = "j.AccountType=1 ";
                    break;
            }

            lAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAccountID"));
            // A missing account returns a condition that matches no row, so every query using the
            // clause comes back empty.
            if (lAccountID == 0)
                return "1=2";
            else
                sClause = DataTools.gsClauseAnd(sClause, "j.AccountID=" + lAccountID.ToString());


            sFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
            sTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
            if (DataTypeFunctions.IsDate(sFrom))
                sClause = DataTools.gsClauseAnd(sClause, "j.BookingDate>=" + DataTools.gsDate2Sql(sFrom));
            if (DataTypeFunctions.IsDate(sTo))
                sClause = DataTools.gsClauseAnd(sClause, "j.BookingDate<=" + DataTools.gsDate2Sql(sTo));
            sFrom = XmlFunctions.gsGetXMLText(sParams, "txtDocumentDateFrom");
            sTo = XmlFunctions.gsGetXMLText(sParams, "txtDocumentDateTo");
            if (DataTypeFunctions.IsDate(sFrom))
                sClause = DataTools.gsClauseAnd(sClause, "j.DocumentDate>=" + DataTools.gsDate2Sql(sFrom));
            if (DataTypeFunctions.IsDate(sTo))
                sClause = DataTools.gsClauseAnd(sClause, "j.DocumentDate<=" + DataTools.gsDate2Sql(sTo));

            // An empty all-divisions checkbox limits the rows to the client's current division.
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
                sClause = DataTools.gsClauseAnd(sClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            string sAccount = XmlFunctions.gsGetXMLText(sParams, "txtContraNumber");
            if (!string.IsNullOrEmpty(sAccount))
            {
                // Filters act as prefix matches. For example, "84" becomes LIKE '84%', while a
                // value that already ends in "%" is left unchanged.
                if (!sAccount.EndsWith("%"))
                    sAccount += "%";
                sClause = DataTools.gsClauseAnd(sClause, "(CASE j.ContraAccountType" +
                    " WHEN 1 THEN i.AccountNumber" +
                    " WHEN 2 THEN c.CustomerNumber" +
                    " WHEN 3 THEN s.SupplierNumber " +
                    "END) LIKE " + Extensions.gs2Sql(sAccount));
            }
            sAccount = XmlFunctions.gsGetXMLText(sParams, "txtDocumentNumber");
            if (!string.IsNullOrEmpty(sAccount))
            {
                if (!sAccount.EndsWith("%"))
                    sAccount += "%";
                sClause = DataTools.gsClauseAnd(sClause, "j.DocumentNumber LIKE " + Extensions.gs2Sql(sAccount));
            }
            // Filter currency
            string sCurrency = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyFilter");
            // Unlike the other filters, the currency condition is appended as text, after the
            // optional contra and document filters.
            if (sCurrency.Length > 0)
                sClause = sClause + " AND j.CurrUnit=" + Extensions.gs2Sql(sCurrency);

            // Attribute-Clause
            // Abfrage über Attributtabellen: in der Attributquery SQL-(Kunstwort) verwenden, weil die tdBookingSessionPois-Tabelle (in Dialog)
            // und j-Tabelle (in Rpt) anders heißen.
            string sftdBookingSessionPosSQL = XmlFunctions.gsGetXMLText(sParams, "AttributeClause");
            if (!string.IsNullOrEmpty(sftdBookingSessionPosSQL))
            {
                // The attribute clause refers to the session position table by its dialog name,
                // and this replacement points it at the journal's SessionPosID column.
                sftdBookingSessionPosSQL = sftdBookingSessionPosSQL.Replace("tdBookingSessionPos.PosID", "j.SessionPosID");
                sClause = DataTools.gsClauseAnd(sClause, sftdBookingSessionPosSQL);
            }

            return sClause;
        }

        /// <summary>
        /// Fails, with a translated message in sMsg, when neither booking date parses or when the
        /// two dates fall in different years. Two dates count as the same year when their periods
        /// divided by 1000 are equal: periods 7003 and 7011 pass, while 7011 and 8001 fail.
        /// </summary>
        private bool mbOneYear(ClientInfo oClientInfo, string sParams, ref string sMsg)
        {
            string sFrom, sTo;
            sFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
            sTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");

            if (!DataTypeFunctions.gbDate(sFrom) && !DataTypeFunctions.gbDate(sTo))
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie Werte in die Felder für das Buchungsdatum ein.");
                return false;
            }

            int lDateFrom;
            int lDateTo;
            lDateFrom = Period.glDate2Period(oClientInfo, DataTypeFunctions.gdtCDate(sFrom));
            lDateTo = Period.glDate2Period(oClientInfo, DataTypeFunctions.gdtCDate(sTo));
            if (DataTypeFunctions.glCInt(lDateFrom / 1000) != DataTypeFunctions.glCInt(lDateTo / 1000))
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie beim Buchungsdatum Daten an, die sich innerhalb eines Geschäftsjahres befinden.");
                return false;
            }
            return true;
        }

        private string msCessionText(ClientInfo oClientInfo)
        {
            // Reads the cession text setting for the client's current division from the client
            // data source, and the result is used as the customer sheet's footer text.
            return Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='OpenItemsGeneralCessionText' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }
    }
}
