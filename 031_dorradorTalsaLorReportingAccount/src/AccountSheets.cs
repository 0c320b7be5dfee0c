/*
 * Produces the account-sheet reports (general-ledger, customer and supplier sheets, selected by
 * the REPORT parameter) for the reporting framework through IRptInterface. Each method reads its
 * filter options from the XML parameter string. msGetTables and msGetClause build the shared FROM
 * and WHERE parts, so the page count, the body and the group footer all work on the same journal
 * rows. The body lists booking lines per account with a running balance that starts from the
 * account's opening balance. The header must run before the body and the group footer, because it
 * fills the attribute fields, table joins and attribute column count they use. The caption call
 * can replace the row limit that the body checks.
 */
using System;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using wfFunctions = dorrador.Sys.Tools.DataTypeFunctions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using ts = dorrador.Sys.Tools;
using dcm = dorrador.TalsaLor.Accounting.Main;
using Main = dorrador.Sys.Main;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using DataEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    public class AccountSheets : IRptInterface
    {
        /// <summary>
        /// Row limit for the body recordset; above it the entity link columns are dropped. Starts
        /// at 250 and is replaced only by a nonzero general property read in gsGetRptCaption.
        /// </summary>
        int mlMaxRecords = 250;
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string functionReturnValue;
            string dtDateFrom;
            string dtDateTo;

            // Both dates are kept as raw strings and are only appended to the caption if they
            // parse as dates, so an empty or invalid field is left out.
            dtDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            dtDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");

            functionReturnValue = Dictionary.gsTranslate(oClientInfo, "Kontenblätter");
            functionReturnValue += "<BR>";
            if (ts.DataTypeFunctions.gbDate(dtDateFrom))
                functionReturnValue = functionReturnValue + Dictionary.gsTranslate(oClientInfo, "von") + " " + dtDateFrom;
            if (ts.DataTypeFunctions.gbDate(dtDateTo))
                functionReturnValue = functionReturnValue + " " + Dictionary.gsTranslate(oClientInfo, "bis") + " " + dtDateTo;

            // An empty chkAllDivisions means the report is limited to the client's current
            // division, matching the division filter in msGetClause, so the caption names that
            // division.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
                functionReturnValue = functionReturnValue + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " +
                    Main.Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
            else
                functionReturnValue = functionReturnValue + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");

            // Read here because the caption is requested before the body. A stored value of 0
            // means no setting, and the previous limit stays.
            var lMaxRecords = Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "AccountSheetMaxRecordsMenu", null, 0);
            if (lMaxRecords != 0)
                mlMaxRecords = lMaxRecords;

            return functionReturnValue;
        }

        /// <summary>
        /// Extra attribute SELECT fields and joins filled by goGetRptHeader through ReportingTools
        /// and appended to the query in grsGetRptBody; they stay empty if the header was not built
        /// first.
        /// </summary>
        string sAttrFields = string.Empty;
        string sAttrTable = string.Empty;
        /// <summary>
        /// Number of attribute columns the header added, so the group footer can add the same
        /// number of blank cells and stay aligned.
        /// </summary>
        int mlAttributeColumns = 0;

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            int lAccountID;
            string sGroupEntity;

            string sReport = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");

            // The date check runs before the info string is looked at, so for a period spanning
            // two fiscal years every info string becomes this message.
            if (!mbOneYear(oClientInfo, sParams))
                return Main.Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie Daten an, die sich innerhalb eines Geschäftsjahres befinden.");

            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // The group value is the account ID, since the body selects j.AccountID as
                // rptGroupValue.
                lAccountID = wfFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));

                //Name des Kontos holen:
                switch(sReport){
                    case "AccountSheetsCust":
                        sGroupEntity = "Customers";
                        break;
                    case "AccountSheetsSupp":
                        sGroupEntity = "Suppliers";
                        break;
                    default:
                        sGroupEntity = "ImpersonalAccounts";
                        break;
                }

                string sReturn;

                // Builds the group heading from an entity marker, the account's index description
                // and a page-break marker, so each account starts on its own page.
                sReturn = "$Entity" + sGroupEntity + "$ " + Main.Entities.gsGetEntityDesc(oClientInfo, sGroupEntity, lAccountID, wfEnumEntityDescType.wfEntityDescTypeRecordIndex) + "$pagebreak$";
                return sReturn;
            }
            else
                return "";
        }

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            string sCaption = "";
            string sReport = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");
            // The caption grows with the chosen options, e.g. "AccountSheetsCust" plus "WithCurr"
            // plus "WithTax", and is stored in the session cache below as the settings name.
            sCaption += sReport;


            bool bShowCurrency = XmlFunctions.gsGetXMLText(sParams, "chkCurr", "").bIsNotNullOrEmpty();
            bool bShowInternal = XmlFunctions.gsGetXMLText(sParams, "chkTax", "").bIsNotNullOrEmpty();

            clsRptHeader goHeader = new clsRptHeader();
            // Column order here must match the field order in grsGetRptBody and the cell order in
            // goGetRptGroupFooter. The first seven columns are blank in the footer, and the
            // footer's label sits under "Bezeichnung".
            goHeader.gAddItem("70"   , "Datum"      , PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            goHeader.gAddItem("50"   , "Bu.Nr."     , PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "",    512); //B32
            goHeader.gAddItem("100"  , "Belegnr."   , PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            goHeader.gAddItem("100"  , "Belegnr.2"  , PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            goHeader.gAddItem("70"   , "Belegdatum" , PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            goHeader.gAddItem("*"    , "Buchungstext"    , PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            goHeader.gAddItem("80"   , "Gegenkonto"     , PublicEnums.wfEnumAligns.wfEnumAlignsLeft,    "");

            goHeader.gAddItem("150"   , "Bezeichnung"   , PublicEnums.wfEnumAligns.wfEnumAlignsLeft,   ""); //B32

            goHeader.gAddItem("60"   , "Vortrag"     , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   "", 4); //B32
            goHeader.gAddItem("60"   , "Soll"       , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   "", 4); //B32
            goHeader.gAddItem("60"   , "Haben"     , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   "", 4); //B32
            goHeader.gAddItem("60"   , "Saldo"     , PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 196 ); //B32

            // The currency block adds six columns: a narrow separator, the four foreign-currency
            // amounts and the currency code. They match the '' placeholder, four amount fields and
            // CurrUnit added to the body's SELECT list.
            if (bShowCurrency)
            {
                goHeader.gAddItem("5"   , "."     , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   ""); //B32
                goHeader.gAddItem("60"   , "Vortrag"     , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   "", 4); //B32
                goHeader.gAddItem("60"   , "Soll"       , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   "", 4); //B32
                goHeader.gAddItem("60"   , "Haben"     , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   "", 4); //B32
                goHeader.gAddItem("60"   , "Saldo"     , PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4); //B32
                goHeader.gAddItem("30"   , "Wkz"     , PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //B32
                sCaption += "WithCurr";
            }

            // Two tax columns, matching HiddenTaxKey/TaxKey and the tax amount field that the body
            // adds when chkTax is set.
            if (bShowInternal)
            {
                goHeader.gAddItem("45", "St.Schl."   , PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //B7
                goHeader.gAddItem("60", "St.Betrag"   , PublicEnums.wfEnumAligns.wfEnumAlignsRight,   "", 4); //B7
                sCaption += "WithTax";
            }

            goHeader.gAddItem("110", "Betriebsstätte", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "DivisionNr", 512);
            goHeader.gAddItem("100", "KSt.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);     // Kostenstellen
            goHeader.gAddItem("100", "KTr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);     // Kostenträger
            goHeader.gAddItem("30", "Dok.", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "DocFlag", 512);     // Dokumentenflag

            // Counts columns before and after the attribute call; the difference is the number of
            // attribute columns added (e.g. 20 before and 23 after gives 3).
            mlAttributeColumns = goHeader.gcolGetItems().Count();
            // Adds the attribute columns to the header and fills sAttrFields and sAttrTable
            // through ref, linked on j.SessionPosID.
            ReportingTools.gAddAttributeColumns(oClientInfo, 8500, goHeader, true, "j.SessionPosID", ref sAttrFields, ref sAttrTable);
            mlAttributeColumns = goHeader.gcolGetItems().Count() - mlAttributeColumns;

            foreach (clsRptHeaderItem Header in goHeader.gcolGetItems())
            {
                // Descriptions are translated only after all columns, attribute columns included,
                // have been added.
                Header.sDesc = Main.Dictionary.gsTranslate(oClientInfo, Header.sDesc, "", "*");
            }

            oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings" ,"Name", sCaption);  //B32

            return goHeader;
        }

        /// <summary>
        /// With lPage -1 every account is loaded in one recordset, ordered by account number first.
        /// Any other page number selects a single account: the first row of that page supplies the
        /// account ID, and only that account's lines are loaded. After loading, rows are
        /// post-processed to fill the running balances, the split markers and the tax key display.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset grsGetRptBody;
            string sTables;
            string sClause;
            string sFields;
            string sOrder;

            bool bShowCurrency;
            bool bShowInternal;

            string sReport;

            decimal cSum = 0;
            decimal cSumCurr = 0;
            string sDescriptionField;

            string sCurrUnit = "";

            int lAccountID = 0;
            int lGrp = -1;

            dcm.wfEnumAccountTypes nBookingAccountType;
            System.DateTime dtDate;
            System.DateTime dtPerDate;
            int lDivisionNr;
            int lPeriod;
            string sSplitText;
            bool bRecordedAllCurrUnit;

            sReport = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");

            switch (sReport)
            {
                case "AccountSheetsCust":
                    sDescriptionField = "accDesc.CustomerNumber";
                    // Only the customer sheet sets a report footer text, read from the cession
                    // text setting of the current division.
                    var sCessionText = msCessionText(oClientInfo);
                    ReportingTools.gbSetReportFooterText(oClientInfo, sCessionText);
                    break;
                case "AccountSheetsSupp":
                    sDescriptionField = "accDesc.SupplierNumber";
                    break;
                default:
                    sDescriptionField = "accDesc.AccountNumber";
                    break;
            }

            sTables = msGetTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);

            //Erst geht es nur um die AccountID. Dann holen wir uns die anderen Records:
            if (!(lPage == -1))
            {
                // Only the account ID and account number are fetched here, with a page size of 1,
                // to find which account this page shows.
                sFields = "j.AccountID," + sDescriptionField;
                Recordset grsTemp = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, 1, sFields, sTables, sClause, sFields, sDescriptionField, DataEnums.wfEnumDataSources.wfDataSourceClient);
                // If the page is past the last account, lAccountID stays 0 and the clause below
                // filters on account 0.
                if (!grsTemp.EOF)
                    lAccountID = grsTemp["AccountID"].lValue;
            }

            bShowCurrency = XmlFunctions.gsGetXMLText(sParams, "chkCurr", "").bIsNotNullOrEmpty();
            bShowInternal = XmlFunctions.gsGetXMLText(sParams, "chkTax", "").bIsNotNullOrEmpty();

            // BalanceInternal is a 0.0 placeholder that the loop below overwrites with the
            // formatted running balance. The CASE expressions choose the contra account's number,
            // description and entity name by ContraAccountType (1 impersonal, 2 customer, 3
            // supplier), using the joins from msGetTables.
            sFields = "j.AccountID as rptGroupValue, j.BookingDate, j.SessionPosID, j.DocumentNumber, j.DocumentNumber2, j.DocumentDate, j.SessionPosID AS EntityBookingSessionPos,j.BookingText, j.ContraAccountID AS Entity_HiddenContraEntity,CASE j.ContraAccountType  WHEN 1 THEN i.AccountNumber  WHEN 2 THEN c.CustomerNumber  WHEN 3 THEN s.SupplierNumber END AS ContraNumber , CASE j.ContraAccountType  WHEN 1 THEN i.AccountDesc  WHEN 2 THEN a1.Matchcode  WHEN 3 THEN a2.Matchcode END AS ContraDesc , CASE j.ContraAccountType  WHEN 1 THEN 'ImpersonalAccounts'  WHEN 2 THEN 'Customers'  WHEN 3 THEN 'Suppliers' END AS HiddenContraEntity , j.BalanceCarryInternal, j.DebitAmountInternal, j.CreditAmountInternal, 0.0 as BalanceInternal";

            if (bShowCurrency)
                sFields += ",'',j.BalanceCarry, j.DebitAmount, j.CreditAmount, '' as Balance,j.CurrUnit";

            if (bShowInternal)
            {
                //wenn vorhanden, den Steuerschlüssel der Split-Position holen:
                //bei den Kontenblättern aber nur, wenn der Eintrag mit der Position korrespondiert:
                if (sReport == "AccountSheets")
                {
                    // bp joins only when the position has a real tax key (not -1), so the fallback
                    // below is NULL for positions without one. bp2 always joins and provides
                    // BookingSplitNet for the split amount comparison.
                    sTables += " LEFT JOIN tdBookingSessionPos bp ON j.SessionPosID=bp.PosID AND bp.TaxKey<>-1 ";
                    sTables += " LEFT JOIN tdBookingSessionPos bp2 ON j.SessionPosID=bp2.PosID ";
                    // Chooses the lowest tax key among the split rows of the same position and
                    // account whose amount, minus tax times (BookingSplitNet + 1), equals the
                    // journal line's debit or else its credit amount. With no matching split row
                    // it falls back to the position's own key.
                    sFields += " ,ISNULL((SELECT MIN(TaxKey) FROM tdBookingSessionPosSplit bps " +
                               " WHERE j.SessionPosID=bps.SessionPosID " +
                               "   AND bps.AccountID=j.AccountID  " +
                               "   AND (bps.BookingAmountInternal-(bps.TaxAmountInternal*(bp2.BookingSplitNet+1)))=ISNULL(j.DebitAmountInternal,j.CreditAmountInternal) ) ,bp.TaxKey) AS HiddenTaxKey, '' AS TaxKey";
                    // Same matching as the tax key subquery, returning the split row's tax amount
                    // or else the position's tax amount.
                    sFields += " ,ISNULL((SELECT MIN(TaxAmountInternal) FROM tdBookingSessionPosSplit bps " +
                               " WHERE j.SessionPosID=bps.SessionPosID " +
                               "   AND bps.AccountID=j.AccountID  " +
                               "   AND (bps.BookingAmountInternal-(bps.TaxAmountInternal*(bp2.BookingSplitNet+1)))=ISNULL(j.DebitAmountInternal,j.CreditAmountInternal) ) , bp.TaxAmountInternal) ";
                }
                else
                {
                    sTables += " LEFT JOIN tdBookingSessionPos bp ON j.SessionPosID=bp.PosID";
                    // Outside the general-ledger sheet the position's tax key and amount are used
                    // directly, without matching split rows.
                    sFields += ",bp.TaxKey AS HiddenTaxKey,'' AS TaxKey,bp.TaxAmountInternal";
                }
            }

            sFields += ",j.DivisionNr";

            if (ReportingTools.gbSettingShowCol(oClientInfo, sReport, "KSt.", true))
            {
                //  Kostenstellen
                sFields += ",(select STUFF((select  ', '+ cc.CostCenterNumber from tdBookingJournalCostAcc jc INNER JOIN tdCostCenter cc ON jc.CostCenter = cc.CostCenterID WHERE jc.SessionPosID=j.SessionPosID";
                if( sReport ==  "AccountSheets" )
                { 
                    // On the general-ledger sheet a cost assignment is shown only if it belongs to
                    // this line's impersonal account, to its impersonal contra account, or if the
                    // line has no contra account (ContraAccountID 0).
                    sFields += " AND ((jc.ImpersonalAccountID=j.AccountID AND j.AccountType=1) OR (jc.ImpersonalAccountID=j.ContraAccountID AND j.ContraAccountType=1) OR j.ContraAccountID=0)";
                }
                sFields += " GROUP BY CostCenterNumber ORDER BY CostCenterNumber FOR XML PATH('')), 1,2,'')) AS CostCenterNumber";
            }
            else
                sFields += ",NULL AS CostCenterNumber";

            if (ReportingTools.gbSettingShowCol(oClientInfo, sReport, "KTr.", true))
            {
                // Kostenträger
                sFields += ",(select STUFF((select  ', '+ cc.CostObjectiveNumber from tdBookingJournalCostAcc jc INNER JOIN tdCostObjectives cc ON jc.CostObjective = cc.CostObjectiveID WHERE jc.SessionPosID=j.SessionPosID";
                if (sReport == "AccountSheets")
                {
                    sFields += " AND ((jc.ImpersonalAccountID=j.AccountID AND j.AccountType=1) OR (jc.ImpersonalAccountID=j.ContraAccountID AND j.ContraAccountType=1) OR j.ContraAccountID=0)";
                }
                sFields += " GROUP BY CostObjectiveNumber ORDER BY CostObjectiveNumber FOR XML PATH('')), 1,2,'')) AS CostObjectiveNumber";
            }
            else
                sFields += ",NULL AS CostObjectiveNumber";

            if (ReportingTools.gbSettingShowCol(oClientInfo, sReport, "Dok.", true))
            {
                // Dokumentenflag
                sFields += ",(SELECT TOP 1 'x' FROM tdDocumentReferences dr WHERE dr.ReferenceID=j.SessionPosID AND dr.TypeID=45) AS DocFlag";
            }
            else {
                sFields += ",NULL AS DocFlag";
            }


            sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // A user-chosen sort gets a trailing comma so the fixed session and position keys can
            // follow as tie-breakers.
            if (!string.IsNullOrEmpty(sOrder)) sOrder += ",";

            // The fixed keys follow the user's direction; any DESC in the chosen order makes them
            // descending too.
            if (sOrder.Contains("DESC"))
            {
                sOrder += "j.SessionPosID DESC, j.PosID DESC"; //implizit wird AccountID DESC aber auch absteigend sortiert
            }
            else
            {
                sOrder += "j.SessionPosID, j.PosID";
            }

            if (lPage == -1)
                sOrder = sDescriptionField + "," + sOrder;
            else
            {
                // The paged case restricts the query to the single account found above.
                sClause = DataTools.gsClauseAnd(sClause, "j.AccountID=" + lAccountID);
                sDescriptionField = sOrder;
            }


            sFields += sAttrFields;
            sTables += sAttrTable;


            grsGetRptBody = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, string.Empty, sOrder, DataEnums.wfEnumDataSources.wfDataSourceClient);

            
            nBookingAccountType = dcm.wfEnumAccountTypes.wfEnumAccountTypeNone ;
            // An empty or invalid from-date is passed to the period lookup as the converted value,
            // and gbDate below decides whether an opening balance is computed.
            dtDate = wfFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", ""));
            lDivisionNr = 0;
            lPeriod = Main.Period.glDate2Period(oClientInfo, dtDate);
            // Derives the first period of the from-date's fiscal year by integer division by 1000
            // and appending "001"; e.g. period 25007 becomes 25 and then 25001. dtPerDate is the
            // date returned for that period.
            dtPerDate = Main.Period.gdtPeriod2Date(oClientInfo, wfFunctions.glCInt(((lPeriod / 1000).ToString() + "001")), true);

            if (wfFunctions.gbDate(dtDate))
            {
                switch (sReport)
                {
                    case "AccountSheetsCust":
                        nBookingAccountType = dcm.wfEnumAccountTypes.wfEnumAccountTypeDebitor;
                        break;
                    case "AccountSheetsSupp":
                        nBookingAccountType = dcm.wfEnumAccountTypes.wfEnumAccountTypeCreditor;
                        break;
                    default:
                        nBookingAccountType = dcm.wfEnumAccountTypes.wfEnumAccountTypeImpersonal;
                        break;
                }

                // If the from-date is not the start of the fiscal year, the opening balance is
                // taken as of the day before, so lines from the from-date onward are not counted
                // twice. Only then is the division filter applied to the balance; otherwise
                // lDivisionNr stays 0.
                if (dtPerDate != dtDate)
                {
                    dtDate = dtDate.AddDays(-1);

                    if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty()) lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
                }
            }

            sSplitText = Dictionary.gsTranslate(oClientInfo, "Split");
            bRecordedAllCurrUnit = true;

            while (!grsGetRptBody.EOF)
            {
                // A contra account of type 1 with no matching impersonal account number is shown
                // with the translated "Split" text instead of an empty number.
                if (grsGetRptBody["ContraNumber"].sValue == "" && grsGetRptBody["HiddenContraEntity"].sValue == "ImpersonalAccounts")
                {
                    grsGetRptBody["ContraNumber"].Value = sSplitText;
                }

                lAccountID = grsGetRptBody["rptGroupValue"].lValue;
                // lGrp starts at -1, so the first row with any other account ID starts a new
                // group. On each account change, the running balances and the currency check are
                // reset.
                if (lAccountID != lGrp)
                {
                    bRecordedAllCurrUnit = true;
                    if (dtPerDate != dtDate)
                    {
                        // The internal opening balance comes from the balance helper. With
                        // currencies shown, the foreign-currency balance is read too, and
                        // sCurrUnit is set through ref to that balance's currency.
                        cSum    = dcm.Balance.gcGetAccountBalanceInternal(oClientInfo, lAccountID, nBookingAccountType, lDivisionNr, dtDate);
                        if(bShowCurrency)
                            cSumCurr = dcm.Balance.gcGetAccountBalance(oClientInfo, lAccountID, nBookingAccountType, lDivisionNr, dtDate, ref sCurrUnit);
                    }
                    else
                    {
                        // From the start of the fiscal year the running balance starts at zero.
                        // The currency is the one the helper reports as the account's unique
                        // booking currency in the date range.
                        cSumCurr = 0;
                        cSum = 0;
                        sCurrUnit = dcm.BasicFunctions.gsGetUniqueBookingCurrUnit(oClientInfo, lAccountID, nBookingAccountType, dtDate, wfFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "")));
                    }

                    lGrp = lAccountID;
                }
                // Running balance: the previous sum plus carry plus debit minus credit. E.g.
                // opening 100.00, a line with debit 50.00 gives 150.00, and a next line with
                // credit 30.00 gives 120.00.
                cSum += grsGetRptBody["BalanceCarryInternal"].cValue + grsGetRptBody["DebitAmountInternal"].cValue - grsGetRptBody["CreditAmountInternal"].cValue;
                grsGetRptBody["BalanceInternal"].Value = StringFunctions.Format(cSum, "#,##0.00");

                if (bShowCurrency)
                {
                    // Once one line's currency differs from the account's currency, all later
                    // lines of that account show an empty foreign balance, because the flag is
                    // reset only on the next account change.
                    if (sCurrUnit != grsGetRptBody["CurrUnit"].sValue)
                        bRecordedAllCurrUnit = false;

                    if (bRecordedAllCurrUnit)
                    {
                        cSumCurr += grsGetRptBody["BalanceCarry"].cValue + grsGetRptBody["DebitAmount"].cValue - grsGetRptBody["CreditAmount"].cValue;
                        grsGetRptBody["Balance"].Value = StringFunctions.Format(cSumCurr, "#,##0.00");
                    }
                    else
                        grsGetRptBody["Balance"].Value = "";
                }

                if (bShowInternal)
                {
                    // A tax key of -1 (possible when the position's key is used unfiltered) is
                    // shown as "Split"; other keys are copied as they are.
                    if (grsGetRptBody["HiddenTaxKey"].lValue == -1)
                    {
                        grsGetRptBody["TaxKey"].Value = sSplitText;
                    }
                    else
                    {
                        grsGetRptBody["TaxKey"].Value = grsGetRptBody["HiddenTaxKey"].Value;
                    }
                }
                grsGetRptBody.MoveNext();
            }

            // Only the two entity link fields are removed; the rows and all other columns remain.
            if (grsGetRptBody.RecordCount > mlMaxRecords)
            {
                // Entität und Dokumentenauswahl entfernen
                // In FKTTD-8901322 war das große Kontenblatt z.B. nicht aufrufbar
                grsGetRptBody.Fields.Remove("EntityBookingSessionPos"); 
                grsGetRptBody.Fields.Remove("Entity_HiddenContraEntity");
            }

            return grsGetRptBody;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // No report footer is built here; for the customer sheet the footer text is set
            // through ReportingTools in grsGetRptBody.
            return null;
        }

        /// <summary>
        /// Returns the number of accounts with matching lines, which is the number of body pages,
        /// since each page shows one account. The estimated printed page count is stored separately
        /// as a client value.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lCount = 0;
            int lPageCount;
            int lPageLines;
            int lItemCount;

            if (!mbOneYear(oClientInfo, sParams))
                return 0;

            lPageCount = 0;

            string sTables = msGetTables(oClientInfo, sParams);
            string sClause = msGetClause(oClientInfo, sParams);

            // Groups by j.AccountID, so each row holds the line count of one account and
            // RecordCount is the number of accounts.
            var grsTemp = DataMethods.gfrsGetFastRecordset(oClientInfo, "count(j.PosID)", sTables, sClause, "j.AccountID", "", DataEnums.wfEnumDataSources.wfDataSourceClient);

            if (!grsTemp.EOF)
            {
                lPageLines = Settings.glGetPageSize(oClientInfo, Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

                lCount = grsTemp.RecordCount; //die AccountID
                while (!grsTemp.EOF)
                {
                    lItemCount = grsTemp[0].lValue;
                    // An account needing more than one print page adds the rounded-up quotient.
                    // With a page size of 50, 120 lines add Ceiling(2.4) = 3 and 30 lines add 1,
                    // so two such accounts give 4 printed pages and a return value of 2.
                    if (lItemCount > lPageLines)
                        lPageCount += wfFunctions.glCInt(Math.Ceiling(((double)lItemCount / lPageLines)));
                    else
                        lPageCount += 1;

                    grsTemp.MoveNext();
                }
            }

            ClientValues.gbSetClientValue(oClientInfo, "ReportPrintPageCount", lPageCount);
            return lCount;
        }

        /// <summary>
        /// Builds the per-account totals row from SUM queries over the same tables and filter as
        /// the body, limited to the group's account ID. It adds one cell per header column so the
        /// totals line up.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter goFooter = new clsRptFooter();

            bool bShowCurrency;
            bool bShowInternal;

            bool bGroupInCurName = false;
            string sGroupInCurName = "";
            decimal cSumDebit = 0;
            decimal cSumCredit = 0;
            decimal cSumBalanceCarry = 0;
            decimal cSumDebitINTERNAL = 0;
            decimal cSumCreditINTERNAL = 0;
            decimal cSumBalanceCarryINTERNAL = 0;

            bShowCurrency = XmlFunctions.gsGetXMLText(sParams, "chkCurr", "").bIsNotNullOrEmpty();
            bShowInternal = XmlFunctions.gsGetXMLText(sParams, "chkTax", "").bIsNotNullOrEmpty();

            string sFields = "SUM(j.DebitAmountInternal) AS SumDebitInternal, SUM(j.CreditAmountInternal) AS SumCreditInternal,SUM(j.BalanceCarryInternal) AS SumBalanceCarryInternal";

            if( bShowCurrency )
                sFields += ",SUM(j.DebitAmount) AS SumDebit, SUM(j.CreditAmount) AS SumCredit, SUM(j.BalanceCarry) AS SumBalanceCarry";

            string sTables = msGetTables(oClientInfo, sParams);
            string sClause = msGetClause(oClientInfo, sParams);
            // Adds the group's account to the shared filter, so the sums cover exactly the lines
            // shown for that account.
            sClause = DataTools.gsClauseAnd(sClause, "j.AccountID=" + wfFunctions.glCInt(vntGroupValue));

            
            Recordset grsTemp = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "", DataEnums.wfEnumDataSources.wfDataSourceClient);

            if( !grsTemp.EOF )
            {
                cSumDebitINTERNAL = grsTemp["SumDebitInternal"].cValue;
                cSumCreditINTERNAL = grsTemp["SumCreditInternal"].cValue;
                cSumBalanceCarryINTERNAL = grsTemp["SumBalanceCarryInternal"].cValue;

                if (bShowCurrency)
                { 
                    cSumDebit = grsTemp["SumDebit"].cValue;
                    cSumCredit = grsTemp["SumCredit"].cValue;
                    cSumBalanceCarry = grsTemp["SumBalanceCarry"].cValue;
                    // Groups the account's lines by currency; only when exactly one currency
                    // occurs are the foreign totals shown in that currency, otherwise those cells
                    // stay blank.
                    grsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "j.CurrUnit", sTables, sClause, "j.CurrUnit", "", DataEnums.wfEnumDataSources.wfDataSourceClient);
                    if (grsTemp.RecordCount == 1)
                    {
                        sGroupInCurName = grsTemp[0].sValue;
                        bGroupInCurName = true;
                    }
                }
            }

            string sCurrInternalName;
            // The internal currency is taken for the client's current period, not for the report's
            // dates.
            sCurrInternalName = Main.Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);

            // Seven blank cells cover the header columns from "Datum" to "Gegenkonto".
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //1
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //2
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //3
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //4
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //5
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //6
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //7

            // The label goes under "Bezeichnung", with a second line for the difference shown in
            // the debit column.
            goFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summen") + "<br>" + Dictionary.gsTranslate(oClientInfo, "Differenz"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //9
            goFooter.gAddItem(Main.Currencies.gsCurrFormat(oClientInfo, cSumBalanceCarryINTERNAL, sCurrInternalName) + "<br>&nbsp;", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //14 Vortrag
            // The second line is debit minus credit plus carry; e.g. carry 100.00, debit 50.00 and
            // credit 30.00 give 120.00. The balance cell stays empty.
            goFooter.gAddItem(Main.Currencies.gsCurrFormat(oClientInfo, cSumDebitINTERNAL, sCurrInternalName) + "<br>" + Main.Currencies.gsCurrFormat(oClientInfo, cSumDebitINTERNAL - cSumCreditINTERNAL + cSumBalanceCarryINTERNAL, sCurrInternalName), PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //15 //B237
            goFooter.gAddItem(Main.Currencies.gsCurrFormat(oClientInfo, cSumCreditINTERNAL, sCurrInternalName) + "<br>&nbsp;", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //16
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //44 Saldo


            if (bShowCurrency)
            {
                // This blank cell matches the narrow separator column of the currency block.
                goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                if (bGroupInCurName)
                {
                    goFooter.gAddItem(Main.Currencies.gsCurrFormat(oClientInfo, cSumBalanceCarry, sGroupInCurName) + "<br>&nbsp;", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //19 Vortrag
                    goFooter.gAddItem(Main.Currencies.gsCurrFormat(oClientInfo, cSumDebit, sGroupInCurName) + "<br>" + Main.Currencies.gsCurrFormat(oClientInfo, cSumDebit - cSumCredit + cSumBalanceCarry, sGroupInCurName), PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //20 //B237
                    goFooter.gAddItem(Main.Currencies.gsCurrFormat(oClientInfo, cSumCredit, sGroupInCurName) + "<br>&nbsp;", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //21
                    goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //45 Saldo
                    goFooter.gAddItem(sGroupInCurName, PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //Währung
                }
                else
                {
                    goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //19 Vortrag
                    goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //20
                    goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //21
                    goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //45 Saldo
                    goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //Währung
                }
            }

            if (bShowInternal)
            {
                goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //St.Schl.
                goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //St.Betrag
            }

            //Kostenstelle+Kostenträger+Betriebsstätte 
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //Betriebsstätte
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //Kostenstelle
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //Kostenträger
            goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, ""); //Dokument-Flag
            // Adds one blank cell per attribute column, using the count stored by goGetRptHeader;
            // if the header has not run in this instance, the count is 0.
            for (int i = 1; i <= mlAttributeColumns ; i++)
            {
                goFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }

            return goFooter;
        }

        string msGetTables(ClientInfo oClienInfo, string sParams)
        {
            string sTables;
            string sReport;

            sReport = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");

            // Contra accounts are joined once per type, each join guarded by ContraAccountType,
            // and customer and supplier contras are joined to their addresses for the Matchcode.
            // The accdesc alias is the booked account's own master record, used for the
            // account-number sorting and range filter.
            sTables = "tdBookingJournalPos j LEFT JOIN tdImpersonalAccounts i on j.ContraAccountType=1 AND j.ContraAccountID=i.AccountID LEFT JOIN tdCustomers c on j.ContraAccountType=2 AND j.ContraAccountID=c.CustomerID LEFT JOIN tdSuppliers s on j.ContraAccountType=3 AND j.ContraAccountID=s.SupplierID LEFT JOIN tdAddresses a1 ON c.AddressID=a1.AddressID LEFT JOIN tdAddresses a2 ON s.AddressID=a2.AddressID";
            switch (sReport)
            {
                case "AccountSheetsCust":
                    sTables += " LEFT JOIN tdCustomers accdesc ON j.AccountID=accdesc.CustomerID";
                    break;
                case "AccountSheetsSupp":
                    sTables += " LEFT JOIN tdSuppliers accdesc ON j.AccountID=accdesc.SupplierID";
                    break;
                default:
                    sTables += " LEFT JOIN tdImpersonalAccounts accdesc ON j.AccountID=accdesc.AccountID";
                    break;
            }

            return sTables;
        }

        string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause;
            string sAccount;
            string sDate;
            string sEndDate;
            string sReport;
            string sValue;
            string sDescriptionField;

            sReport = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");
            switch (sReport)
            {
                case "AccountSheetsCust":
                    // Limits journal lines to the account type of the chosen report: 2 customers,
                    // 3 suppliers, 1 impersonal accounts.
                    sClause = "j.AccountType=2 ";
                    sDescriptionField = "accDesc.CustomerNumber";
                    break;
                case "AccountSheetsSupp":
                    sClause = "j.AccountType=3 ";
                    sDescriptionField = "accDesc.SupplierNumber";
                    break;
                default:
                    // On the general-ledger sheet a line is kept if at least one of AccountID and
                    // ContraAccountID is not -1.
                    sClause = "j.AccountType=1 AND (j.AccountID<>-1 OR j.ContraAccountID<>-1)";
                    sDescriptionField = "accDesc.AccountNumber";
                    break;
            }

            sValue = XmlFunctions.gsGetXMLText(sParams, "txtAccountIDFromExt", "");
            if( sValue.bIsNotNullOrEmpty() )
                sClause = DataTools.gsClauseAnd(sClause , sDescriptionField + ">=" + DataTools.gsStr2Sql(sValue));
            sValue = XmlFunctions.gsGetXMLText(sParams,"txtAccountIDToExt", "" );
            if( sValue.bIsNotNullOrEmpty() )
                sClause = DataTools.gsClauseAnd(sClause , sDescriptionField + "<=" + DataTools.gsStr2Sql(sValue));

            sAccount = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            sEndDate = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");

            // Each date limit is added only if it parses, so either end of the booking or document
            // date range can be left open.
            if( wfFunctions.IsDate(sAccount))
                sClause = DataTools.gsClauseAnd( sClause , "j.BookingDate>=" + DataTools.gsDate2Sql(sAccount) );
            if( wfFunctions.IsDate(sEndDate))
                sClause = DataTools.gsClauseAnd( sClause , "j.BookingDate<=" + DataTools.gsDate2Sql(sEndDate) );

            sAccount = XmlFunctions.gsGetXMLText(sParams, "txtDocumentDateFrom", "");
            sDate = XmlFunctions.gsGetXMLText(sParams, "txtDocumentDateTo", "");

            if (wfFunctions.IsDate(sAccount))
                sClause = DataTools.gsClauseAnd(sClause, "j.DocumentDate>=" + DataTools.gsDate2Sql(sAccount));
            if (wfFunctions.IsDate(sDate))
                sClause = DataTools.gsClauseAnd(sClause, "j.DocumentDate<=" + DataTools.gsDate2Sql(sDate));

            //Betriebsstätte
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            //Buchungsattribute
            string sBookingAccountClause = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
            if (!string.IsNullOrEmpty(sBookingAccountClause))
            {
                // The attribute clause refers to the booking position table; it is rewritten to
                // the journal's SessionPosID because that table is not in the FROM list.
                sBookingAccountClause = sBookingAccountClause.Replace("tdBookingSessionPos.PosID", "j.SessionPosID");
                sClause = DataTools.gsClauseAnd(sClause, sBookingAccountClause);
            }
            return sClause;
        }

        bool mbOneYear(ClientInfo oClientInfo, string sParams)
        {
            string sDateFrom;
            string sDateTo;

            int lPeriodFrom;
            int lPeriodTo;

            sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");

            // Fails only when neither date parses. If just one is valid, the other converts to
            // whatever gdtCDate returns for its text, and the year comparison below decides.
            if (!(wfFunctions.gbDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", ""))) && !(wfFunctions.gbDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "")))) //B83: && ... 
                return false;

            lPeriodFrom = Main.Period.glDate2Period(oClientInfo, wfFunctions.gdtCDate(sDateFrom));
            lPeriodTo = Main.Period.glDate2Period(oClientInfo, wfFunctions.gdtCDate(sDateTo));

            // Fiscal years are compared as period divided by 1000; e.g. 25003 and 25011 both give
            // 25 and pass, while 25011 and 26001 fail.
            if (!(wfFunctions.glCInt((lPeriodFrom / 1000)) == wfFunctions.glCInt((lPeriodTo / 1000))))
                return false;

            return true;
        }


        string msCessionText(ClientInfo oClientInfo)
        {
            string sTables;
            string sFields;
            string sClause;

            sTables = "tdTransferAccountingSettings";
            sFields = "SettingValue";
            // The setting is read for the client's current division, regardless of the report's
            // division option.
            sClause = "Setting='OpenItemsGeneralCessionText' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;

            return DataMethods.gsGetDBValue(oClientInfo, sFields, sTables, sClause, "", DataEnums.wfEnumDataSources.wfDataSourceClient);
        }
    }
}
