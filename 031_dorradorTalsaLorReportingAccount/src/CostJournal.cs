/*
 * Builds a cost journal report from tdBookingJournalCostAcc rows for one cost center, cost
 * objective or project, chosen by the REPORT value in an XML parameter string. The caption, the
 * validation hint, the column headers, the paged body, the totals footer and the page count each
 * read that same string. Body, footer and page count share one WHERE clause from msGetClause, so
 * totals and page numbers cover exactly the rows the body pages through. When chkCurr is set, a
 * block of four foreign-currency columns is inserted at the same position in the headers, the body
 * fields and the footer, and goGetRptHeader stores the report name with a "Curr" suffix in the
 * session cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    /// <summary>
    /// Keeps no fields, so each interface method parses sParams again on its own.
    /// </summary>
    public class CostJournal : IRptInterface
    {
        #region IRptInterface 


        /// <summary>
        /// The caption is the translated journal label plus the record-index description of the
        /// selected entity, e.g. REPORT "CostObjectiveJournal" with txtCostObjectiveID "12" gives
        /// the label followed by the description of CostObjectives record 12.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sCostEntityDesc;
            string sCostEntity;
            int lCostEntityID;

            switch (XmlFunctions.gsGetXMLText(sParams, "REPORT"))
            {
                case "CostCenterJournal":
                    lCostEntityID = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostCenterID"));
                    sCostEntity = "CostCenter";
                    sCostEntityDesc = Dictionary.gsTranslate(oClientInfo, "Kostenstellenjournal");
                    break;
                case "CostObjectiveJournal":
                    lCostEntityID = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostObjectiveID"));
                    sCostEntity = "CostObjectives";
                    sCostEntityDesc = Dictionary.gsTranslate(oClientInfo, "Kostenträgerjournal");
                    break;
                // Any REPORT value other than the two named ones, including an empty one, is
                // handled as a project journal; msGetClause and gsGetRptInfoString use the same
                // fallback.
                default:
                    lCostEntityID = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtProjectID"));
                    sCostEntity = "Projects";
                    sCostEntityDesc = Dictionary.gsTranslate(oClientInfo, "Projektkostenjournal");
                    break;
            }

            sCostEntityDesc = sCostEntityDesc + " " + dorrador.Sys.Main.Entities.gsGetEntityDesc(oClientInfo, sCostEntity, lCostEntityID, dorrador.Sys.Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);
            return sCostEntityDesc;
        }


        /// <summary>
        /// Returns a translated hint when the ID field for the chosen report converts to 0 and an
        /// empty string otherwise; nInfoString is not consulted. The same zero check in msGetClause
        /// yields a clause that matches no rows.
        /// </summary>
        public string gsGetRptInfoString(Sys.Data.ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            switch (XmlFunctions.gsGetXMLText(sParams, "REPORT"))
            {
                case "CostCenterJournal":
                    if (DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostCenterID")) == 0)
                        return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine gültige Kostenstelle an.");
                    break;
                case "CostObjectiveJournal":                    
                    if (DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostObjectiveID")) == 0)
                        return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen gültigen Kostenträger an.");
                    break;
                default:
                    if (DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtProjectID")) == 0)
                        return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Projekt an.");

                    break;
            }
            
            // An empty string means there is no message for the report.
            return "";
        }

        /// <summary>
        /// Adds 13 columns, or 17 with chkCurr; goGetRptFooter adds the same number of cells in the
        /// same order, so the Summe label and the totals line up under Bezeichnung and the amount
        /// columns.
        /// </summary>
        public clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            //Tabellenheader:
            clsRptHeader oResultHeaders = new clsRptHeader();
            string sRptName = XmlFunctions.gsGetXMLText(sParams, "REPORT");
            bool bShowCurr = Sys.Data.Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkCurr"));

            oResultHeaders.gAddItem("70", "Datum");
            oResultHeaders.gAddItem("60", "Belegnr.");
            oResultHeaders.gAddItem("90", "Buchungsnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oResultHeaders.gAddItem("70", "Belegdatum");
            oResultHeaders.gAddItem("*", "Buchungstext");
            oResultHeaders.gAddItem("80", "Konto");
            oResultHeaders.gAddItem("200", "Bezeichnung");
            oResultHeaders.gAddItem("60", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumItemHeaderProperies.Numeric2);
            oResultHeaders.gAddItem("60", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumItemHeaderProperies.Numeric2);
            oResultHeaders.gAddItem("60", "Differenz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumItemHeaderProperies.Numeric2);         
            if (bShowCurr)
            {
                oResultHeaders.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                // These repeat the captions Soll, Haben and Differenz but pass Soll2, Haben2 and
                // Differenz2 as the fourth argument, where the internal-currency columns pass an
                // empty string.
                oResultHeaders.gAddItem("60", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "Soll2", (int)PublicEnums.wfEnumItemHeaderProperies.Numeric2);
                oResultHeaders.gAddItem("60", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "Haben2", (int)PublicEnums.wfEnumItemHeaderProperies.Numeric2);
                oResultHeaders.gAddItem("60", "Differenz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "Differenz2", (int)PublicEnums.wfEnumItemHeaderProperies.Numeric2);

                // E.g. "CostCenterJournal" becomes "CostCenterJournalCurr" before it is stored
                // below.
                sRptName = sRptName + "Curr";
            }
            oResultHeaders.gAddItem("100", "KSt.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oResultHeaders.gAddItem("100", "KTr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            oResultHeaders.gAddItem("100", "Projekt", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            // Captions are added as German dictionary keys and translated together once all
            // columns exist.
            oResultHeaders.gbTranslateDescriptions(oClientInfo);
            
            oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", sRptName);
            return oResultHeaders;
        }

        /// <summary>
        /// Returns one page of journal rows under the clause from msGetClause, with the currency
        /// fields inserted between the internal amounts and the cost assignment fields to match the
        /// header order. BookingNumber takes the booking session position ID when the journal row
        /// has one, else the cost booking session position ID, and HiddenContraEntity names the
        /// table that ID belongs to; e.g. j.SessionPosID NULL and csp.PosID 40 gives 40 and
        /// 'CostBookingSessionPos'. saldointernal and saldo are selected as empty strings, so no
        /// difference is computed per row.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            // Grunddaten:
            string sFields = "jc.BookingDate, j.DocumentNumber, coalesce(j.SessionPosID,csp.PosID) as BookingNumber,j.DocumentDate,"
                + "coalesce(j.SessionPosID,csp.PosID) AS Entity_HiddenContraEntity,"
                + "coalesce(sp.BookingText + ' ' + ISNULL(s.SplitBookingText,''),csp.BookingText) AS BookingText,"
                + "CASE WHEN j.SessionPosID IS NULL THEN 'CostBookingSessionPos' ELSE 'BookingSessionPos' END AS HiddenContraEntity,"
                + "i.AccountID AS EntityImpersonalAccounts,i.AccountNumber,i.AccountDesc,"
                + "jc.DebitAmountInternal, jc.CreditAmountInternal,'' as saldointernal";
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkCurr")))
                sFields += ",jc.CurrUnit ,jc.DebitAmount,jc.CreditAmount,'' as saldo";
            sFields += ",cc.CostCenterID AS EntityCostCenter,cc.CostCenterNumber,"
                + "co.CostObjectiveID AS EntityCostObjectives,co.CostObjectiveNumber,"
                + "p.ProjectID AS EntityProjects,p.ProjectNumber";

            // All joins are LEFT, so every matching journal row is returned even without a related
            // account or position. The split and session position joins only match rows with no
            // CostSessionPosID and a positive JournalPosID; the cost booking join matches by
            // CostSessionPosID or, when ReferenceMainPosID is set, by SessionPosID.
            string sFrom = "tdBookingJournalCostAcc jc "
                + "LEFT JOIN tdBookingJournalPos j ON jc.JournalPosID=j.PosID "
                + "LEFT JOIN tdImpersonalAccounts i on jc.ImpersonalAccountID=i.AccountID "
                + "LEFT JOIN tdBookingSessionPosSplit s ON jc.SessionPosSplitID=s.SplitPosID AND (jc.CostSessionPosID IS NULL AND jc.JournalPosID>0) "
                + "LEFT JOIN tdBookingSessionPos sp ON jc.SessionPosID=sp.PosID AND (jc.CostSessionPosID IS NULL AND jc.JournalPosID>0) "
                + "LEFT JOIN tdCostBookingSessionPos csp ON jc.CostSessionPosID=csp.PosID OR (jc.ReferenceMainPosID IS NOT NULL AND jc.SessionPosID=csp.PosID) "
                + "LEFT JOIN tdCostCenter cc ON jc.CostCenter=cc.CostCenterID "
                + "LEFT JOIN tdCostObjectives co ON jc.CostObjective=co.CostObjectiveID "
                + "LEFT JOIN tdProjects p ON jc.ProjectID=p.ProjectID";

            // PosID breaks ties between rows with the same BookingDate, giving a fixed order so
            // that page boundaries fall in the same place on each request.
            string sOrderBy = "jc.BookingDate, jc.PosID";
            string sClause = msGetClause(oClientInfo, sParams);
            // Uses the same reporting page size as glGetRptPageCount so the page count and the
            // pages fetched agree.
            int lPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            return dorrador.Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sFrom, sClause, string.Empty, sOrderBy, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Sums the filtered rows without paging, so the totals span every page. The first call
        /// with an empty sRepeatParam returns the total row and sets sRepeatParam to "1"; a call
        /// with a non-empty value clears it and returns null.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            bool lDummy;
            bool bShowCurr = false;
            string sCurrUnit = "";
            decimal cDebitAmount = 0.0m;
            decimal cCreditAmount = 0.0m;
            decimal cDebitAmountInternal = 0.0m;
            decimal cCreditAmountInternal = 0.0m;

            // lDummy holds whether chkCurr is set.
            lDummy = Sys.Data.Extensions.bIsNotNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkCurr"));

            // Only jc columns are summed and filtered on, so the journal table alone is queried.
            string sCols = "SUM(jc.DebitAmountInternal) AS SumDebitInternal, SUM(jc.CreditAmountInternal) AS SumCreditInternal";
            if (lDummy) sCols = sCols + ",SUM(jc.DebitAmount) AS SumDebit,SUM(jc.CreditAmount) AS SumCredit";
            string sFrom = "tdBookingJournalCostAcc jc ";
            string sClause =  msGetClause(oClientInfo, sParams);
            Recordset oSumRecordset = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sCols, sFrom, sClause, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // With no record all totals stay 0.
            if (!oSumRecordset.EOF)
            {
                cDebitAmountInternal = oSumRecordset["SumDebitInternal"].cValue;
                cCreditAmountInternal = oSumRecordset["SumCreditInternal"].cValue;

                if (lDummy)
                {
                    cDebitAmount = oSumRecordset["SumDebit"].cValue;
                    cCreditAmount = oSumRecordset["SumCredit"].cValue;

                    // Groups the rows by currency unit; foreign totals are only shown when exactly
                    // one currency occurs, e.g. rows in two currencies give RecordCount 2 and the
                    // four currency cells are written empty, since their sums would mix units.
                    oSumRecordset = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "jc.CurrUnit", sFrom, sClause, "jc.CurrUnit", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (oSumRecordset.RecordCount == 1) { sCurrUnit = oSumRecordset[0].sValue; bShowCurr = true; }
                    else sCurrUnit = "";
                }
            }
            if (Sys.Data.Extensions.bIsNullOrEmpty(sRepeatParam))
            {
                // The internal totals are formatted in the internal currency of the client's
                // current period.
                string sCurrencyCode = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
                // Vierte Zeile: Summen:
                clsRptFooter oResultFooters = new clsRptFooter();
                // Six empty cells fill Datum through Konto so that Summe falls under Bezeichnung.
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem(dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo,cDebitAmountInternal, sCurrencyCode, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem(dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo,cCreditAmountInternal, sCurrencyCode, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                // The difference is debit minus credit, e.g. 1500.00 debit and 400.00 credit give
                // 1100.00.
                oResultFooters.gAddItem(dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo,(cDebitAmountInternal - cCreditAmountInternal), sCurrencyCode, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
               
                if (lDummy)
                {
                    if (bShowCurr)
                    {
                        oResultFooters.gAddItem(sCurrUnit, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                        oResultFooters.gAddItem(dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo,cDebitAmount, sCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                        oResultFooters.gAddItem(dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo,cCreditAmount, sCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                        oResultFooters.gAddItem(dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo,(cDebitAmount - cCreditAmount), sCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                    }
                    else
                    {
                        // Empty cells keep the four currency columns filled so the cost assignment
                        // cells after them stay aligned.
                        oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                        oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                        oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                        oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                    }
                }

                // Empty cells under KSt., KTr. and Projekt.
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oResultFooters.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                sRepeatParam = "1";
                return oResultFooters;
            }            
            sRepeatParam = "";
            return null;
        }



        /// <summary>
        /// Counts the rows matched by the shared clause and divides up by the page size, e.g. 101
        /// rows with a page size of 50 give (101 - 1) / 50 + 1 = 3 pages; 0 rows, including the
        /// "1=2" case, give 0. sInfoText is left unchanged.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sFrom = "tdBookingJournalCostAcc jc ";
            string sClause = msGetClause(oClientInfo, sParams);
            int lCount = dorrador.Sys.Data.DataMethods.glGetDBCount(oClientInfo, sFrom, sClause, "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lCount > 0) return (lCount - 1) / lPageSize + 1;
            return 0;
        }


        /// <summary>
        /// The report has no group footers.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

	    /// <summary>
	    /// Builds the WHERE clause shared by body, footer and page count. It requires the entity of
	    /// the chosen report, restricts BookingDate to the given range inclusively when the values
	    /// parse as dates, limits to the client's division unless chkAllDivisions is set, and
	    /// optionally filters on accounting cost types. Then each of the three entity ID fields
	    /// that is non-zero adds its own condition, e.g. CostCenterJournal with txtCostCenterID 5
	    /// and txtProjectID 9 yields jc.CostCenter=5 and jc.ProjectID=9 besides the other
	    /// conditions.
	    /// </summary>
	    private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sResult = "";
            int lCostEntityID;
            string sRptName = XmlFunctions.gsGetXMLText(sParams, "REPORT");

            switch (sRptName)
            {
                case "CostCenterJournal":
                    lCostEntityID = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostCenterID"));
                    sResult = DataTools.gsClauseAnd(sResult, "jc.CostCenter=" + lCostEntityID);
                    break;
                    case "CostObjectiveJournal":
                    lCostEntityID = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostObjectiveID"));
                    sResult = DataTools.gsClauseAnd(sResult, "jc.CostObjective=" + lCostEntityID);
                    break;
                default:
                    lCostEntityID = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtProjectID"));
                    sResult = DataTools.gsClauseAnd(sResult, "jc.ProjectID=" + lCostEntityID);
                    break;
            }
            // "1=2" is false for every row, so a missing or zero entity yields an empty report
            // instead of a journal over all entities.
            if (lCostEntityID == 0) return "1=2";

        string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
        string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
        // Terminierung:
        // in den Bewegungen wird das "BookingDate" verwendet
        if (DataTypeFunctions.IsDate(sDateFrom)) sResult = DataTools.gsClauseAnd(sResult, "jc.BookingDate>=" + dorrador.Sys.Data.DataTools.gsDate2Sql(sDateFrom));

        if (DataTypeFunctions.IsDate(sDateTo)) sResult = DataTools.gsClauseAnd(sResult, "jc.BookingDate<=" + dorrador.Sys.Data.DataTools.gsDate2Sql(sDateTo));
        // Without chkAllDivisions only rows of the division in the client properties are included.
        if (Sys.Data.Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
            sResult = DataTools.gsClauseAnd(sResult, "jc.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
        string sAcctgCostType = XmlFunctions.gsGetXMLText(sParams, "txtAccountingCostTypeFilter");

        // The field may hold several cost type IDs separated by ";"; an account qualifies when
        // tdAccountingCostTypeAccounts links it to any of them.
        if (sAcctgCostType.Length > 0)
        {
            // da könnten auch mehrere markiert sein.
            if (sAcctgCostType.Contains(";"))
            {
                // dazu erstmal in eine DB kompatible Darstellung konvertieren
                string sSeparetedIntString = dorrador.Sys.Data.DataTools.gsSeparetedIntStringToSQL(sAcctgCostType, ";");
                sResult = dorrador.Sys.Data.Extensions.gsClauseAnd(sResult, "exists(select 1 from tdAccountingCostTypeAccounts a where a.AccountID=jc.ImpersonalAccountID and a.CostTypeID IN (" + sSeparetedIntString + "))");
            }
            else
            {
                // A single value that converts to 0 adds no cost type condition.
                int nSingleCostType = dorrador.Sys.Tools.DataTypeFunctions.glCInt((object)sAcctgCostType);
                if (nSingleCostType != 0)
                    sResult = dorrador.Sys.Data.Extensions.gsClauseAnd(sResult, "exists(select 1 from tdAccountingCostTypeAccounts a where a.AccountID=jc.ImpersonalAccountID and a.CostTypeID=" + nSingleCostType + ")");

            }
        }
            // Crossovercheckboxen:
            int lCostCenterID = dorrador.Sys.Tools.DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostCenterID"));
            // The third argument is the check lCostCenterID != 0, so an empty field is passed with
            // false; the report's own entity condition from the switch above is added here again
            // with the same value.
            sResult = Sys.Data.Extensions.gsClauseAnd(sResult, "jc.CostCenter=" + lCostCenterID, lCostCenterID != 0);

            int lCostObjectiveID = dorrador.Sys.Tools.DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtCostObjectiveID"));
            sResult = Sys.Data.Extensions.gsClauseAnd(sResult, "jc.CostObjective=" + lCostObjectiveID, lCostObjectiveID != 0);

            int lProjectID = dorrador.Sys.Tools.DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLText(sParams, "txtProjectID"));
            sResult = Sys.Data.Extensions.gsClauseAnd(sResult, "jc.ProjectID=" + lProjectID, lProjectID != 0);
            
            return sResult;
        }
        #endregion
    }
}
