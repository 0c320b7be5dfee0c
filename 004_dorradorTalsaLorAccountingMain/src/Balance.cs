/*
 * Computes debit, credit and balance-carry totals for one account by building a SQL WHERE clause
 * over the booking journal position table and summing the matching rows in one aggregate query.
 * The journal table can also be joined to the cost allocation table. Every public overload ends in
 * one of three core routines: a key-date sum whose lower bound is derived from periods, a
 * date-range movement sum and a period-range movement sum. The other overloads only supply zero
 * cost center and cost objective IDs, repeat a single period as both bounds, or pass the
 * "INTERNAL" marker. That marker travels in the ref currency parameter and forces the
 * internal-amount columns; otherwise a currency is looked up, selects the column set and is handed
 * back to the caller. Balance wrappers turn the three totals into debit minus credit plus carry,
 * and two plain data classes for per-tax-key splits close the file.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>
    /// Static helpers only. Every query is rebuilt on each call from the arguments and oClientInfo,
    /// so no state is shared between calls and they can be made in any order.
    /// </summary>
    public class Balance
    {

		/// <summary>
		/// get Balance Carry Date
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lAccountID"></param>
		/// <param name="lAccountType"></param>
		/// <param name="lDivisionNr"></param>
		/// <param name="dtKeyDate"></param>
		/// <returns></returns>
		public static DateTime gdtGetLastBalanceCarryDate(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
			int lDivisionNr, DateTime dtKeyDate)
		{
			int lKeyPeriod;

			// The key date is first mapped to its period number through Period, so the resulting
			// start date follows the period numbering and not the calendar date directly.
			lKeyPeriod = Period.glDate2Period(oClientInfo, dtKeyDate);
			// Integer division by 1000 drops the last three digits and "001" is appended. For
			// example, key period 7042 gives 7, then the text "7001", then 7001, and Period turns
			// that period back into a date.
			return Period.gdtPeriod2Date(oClientInfo, DataTypeFunctions.glCInt(((lKeyPeriod / 1000).ToString() + "001")), true);
		}

        /// <summary>
        /// Gets balance total, account totals
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAccountID"></param>
        /// <param name="lAccountType"></param>
        /// <param name="lDivisionNr"></param>
        /// <param name="dtKeyDate"></param>
        /// <param name="cDebitAmount"></param>
        /// <param name="cCreditAmount"></param>
        /// <param name="cBalanceCarry"></param>
        /// <param name="sCurrUnit"></param>
        /// <returns></returns>
        public static bool gbGetAccountSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtKeyDate, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, ref string sCurrUnit)
        {
            DateTime dtStartDate;
            Recordset oTempRecordset;
            string sWhere;
            string sColumns;

            // The lower bound comes from the period-derived date above, so only bookings from that
            // date up to the key date are summed.
            dtStartDate = gdtGetLastBalanceCarryDate(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtKeyDate);
            // The account ID and the integer value of the enum are concatenated directly into the
            // clause; both are ints, so the text holds only digits and possibly a minus sign.
            sWhere = "AccountID=" + lAccountID + " AND AccountType=" + ((int)lAccountType);
            // When gbDate rejects the derived date, no start bound is added and the sum reaches
            // back over all earlier bookings.
            if (DataTypeFunctions.gbDate(dtStartDate))
            {
                sWhere = DataTools.gsClauseAnd(sWhere, "BookingDate>= " + DataTools.gsDate2Sql(dtStartDate));
            }
            // A division number of zero means all divisions; any other value restricts the sum to
            // that one division.
            if (lDivisionNr != 0)
            {
                sWhere = DataTools.gsClauseAnd(sWhere, "DivisionNr=" + lDivisionNr);
            }
            //add keydate if exists
            if (DataTypeFunctions.gbDate(dtKeyDate))
            {
                // The bound is inclusive (<=), so bookings dated exactly on the key date are
                // counted.
                sWhere = DataTools.gsClauseAnd(sWhere, "BookingDate<=" + DataTools.gsDate2Sql(dtKeyDate));
            }

            // "INTERNAL" is a marker, not a currency code. It is cleared to an empty string here,
            // so the internal columns are summed below and the caller gets an empty string back.
            if (sCurrUnit == "INTERNAL")
            {
                sCurrUnit = "";
            }
            else
            {
                // Any currency the caller passed is discarded. The unit always comes from
                // gsGetUniqueBookingCurrUnit for this account, type and date range, and that value
                // is returned through the ref parameter.
                sCurrUnit = "";
                sCurrUnit = BasicFunctions.gsGetUniqueBookingCurrUnit(oClientInfo, lAccountID, lAccountType,
                    dtStartDate, dtKeyDate);
            }

            //add criteria about ledger depends on the ledger column
            if (sCurrUnit.bIsNullOrEmpty())
            {
                // An empty unit selects the ...Internal columns, whether it came from the marker
                // or from a lookup that returned nothing.
                sColumns = "SUM(DebitAmountInternal) AS SumDebitAmount, SUM(CreditAmountInternal) AS SumCreditAmount, "
                    + "SUM(BalanceCarryInternal) AS SumBalanceCarry ";
            }
            else
            {
                // A non-empty unit selects the plain amount columns. The aliases are the same in
                // both branches, so the reading code below does not depend on which branch ran.
                sColumns = "SUM(DebitAmount) AS SumDebitAmount, SUM(CreditAmount) AS SumCreditAmount, "
                    + "SUM(BalanceCarry) AS SumBalanceCarry ";
            }

            // The select list holds only aggregates and has no GROUP BY, so the result has at most
            // one row.
            oTempRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sColumns,
                "tdBookingJournalPos", sWhere);
            // The EOF guard sets all three outputs to zero, so callers never keep the values their
            // variables held before the call.
            if (oTempRecordset.EOF)
            {
                cDebitAmount = 0;
                cCreditAmount = 0;
                cBalanceCarry = 0;
            }
            else
            {
                // Columns are read by position in the order the SELECT lists them: debit, then
                // credit, then carry. Reordering sColumns would swap the outputs.
                cDebitAmount = (Decimal)oTempRecordset[0].cValue;
                cCreditAmount = (Decimal)oTempRecordset[1].cValue;
                cBalanceCarry = (Decimal)oTempRecordset[2].cValue;
            }

            // The flag is true on every path that reaches this point.
            return true;
        }

        /// <summary>
        /// Same totals as gbGetAccountSums, always taken from the internal columns. The unit is
        /// held in a local variable and never returned.
        /// </summary>
        public static bool gbGetAccountSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtKeyDate, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry)
        {
            //declarations
            string sCurrUnit;

			sCurrUnit = "INTERNAL";
			return gbGetAccountSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtKeyDate,
				ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit);
		}

        /// <summary>
        /// Account balance at dtKeyDate, built from the three totals of gbGetAccountSums with the
        /// same start-date rule.
        /// </summary>
        public static decimal gcGetAccountBalance(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtKeyDate, ref string sCurrUnit)
        {
            decimal cCredit;
            decimal cDebit;
            decimal cBalanceCarry;
            bool bResult;

            cDebit = 0;
            cCredit = 0;
            cBalanceCarry = 0;
            // Any unit the caller passes, other than the marker, is reset. The callee then runs
            // its own lookup and returns the resolved unit through sCurrUnit.
            if (sCurrUnit != "INTERNAL")
                sCurrUnit = "";

            bResult = gbGetAccountSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtKeyDate,
                 ref cDebit, ref cCredit, ref cBalanceCarry, ref sCurrUnit);
            if (!bResult)
            {
                return 0;
            }
            // Example: debit 500, credit 200 and carry 100 give 500 - 200 + 100 = 400. An account
            // with more credit than debit yields a negative result.
            return cDebit - cCredit + cBalanceCarry;
        }

        /// <summary>
        /// Goes through gcGetAccountBalance with the marker, so the result is always in internal
        /// amounts.
        /// </summary>
        public static decimal gcGetAccountBalanceInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtKeyDate)
        {
            //declarations
            string sCurrUnit;

            sCurrUnit = "INTERNAL";
            return gcGetAccountBalance(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtKeyDate, ref sCurrUnit);
        }

        /// <summary>
        /// Date-range overload with no cost filters. Zero for both cost IDs selects the plain
        /// journal query without the join.
        /// </summary>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, ref string sCurrUnit)
        {
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate,
                 ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit, 0, 0);
        }

        /// <summary>
        /// Adds a cost center filter; zero for the cost objective leaves that dimension unfiltered.
        /// </summary>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, ref string sCurrUnit, int lCostCenterID)
        {
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr,
                dtStartDate, dtEndDate, ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit, lCostCenterID, 0);
        }

        /// <summary>
        /// Core date-range routine. Unlike gbGetAccountSums, it takes the start date from the
        /// caller as given instead of deriving it from periods, and cost IDs can switch the query
        /// to the cost allocation rows.
        /// </summary>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref decimal cDebitAmount,
            ref decimal cCreditAmount, ref decimal cBalanceCarry, ref string sCurrUnit,
            int lCostCenterID, int lCostObjectiveID)
        {
            //declarations
            string sWhere;
            string sColumns;
            Recordset oTempRecordset;
            string sPrefix;
            string sTables;

            sWhere = "";
            // Without cost IDs, rows match on j.AccountID and j.AccountType. With either cost ID,
            // rows match on jc.ImpersonalAccountID only, and the account type is not part of the
            // clause.
            if (lCostCenterID == 0 && lCostObjectiveID == 0)
            {
                //account key field
                sWhere = "j.AccountID=" + lAccountID + " AND j.AccountType=" + ((int)lAccountType);
            }
            else
            {
                //account key field
                sWhere = DataTools.gsClauseAnd(sWhere, "jc.ImpersonalAccountID=" + lAccountID);
            }

            //where statement, start date
            if (DataTypeFunctions.gbDate(dtStartDate))
                sWhere = DataTools.gsClauseAnd(sWhere, "j.BookingDate>= " + DataTools.gsDate2Sql(dtStartDate));

            //division
            if (lDivisionNr != 0)
                sWhere = DataTools.gsClauseAnd(sWhere, "j.DivisionNr=" + lDivisionNr);

            // The cost center and cost objective filters name the jc alias, which exists only in
            // the joined table list chosen below.
            if (lCostCenterID != 0)
                sWhere = DataTools.gsClauseAnd(sWhere, "jc.CostCenter=" + lCostCenterID);

            if (lCostObjectiveID != 0)
                sWhere = DataTools.gsClauseAnd(sWhere, "jc.CostObjective=" + lCostObjectiveID);

            //where statement, end date
            if (DataTypeFunctions.gbDate(dtEndDate))
                sWhere = DataTools.gsClauseAnd(sWhere, "j.BookingDate<=" + DataTools.gsDate2Sql(dtEndDate));

            // The marker is cleared, so the internal columns are summed and an empty unit is
            // returned.
            if (sCurrUnit == "INTERNAL")
            {
                sCurrUnit = "";
            }
            else
            {
                sCurrUnit = "";
                // Only impersonal accounts get a currency, taken from the account through
                // gsGetAccountCurr. Every other account type keeps an empty unit and is summed in
                // internal columns.
                if (lAccountType == wfEnumAccountTypes.wfEnumAccountTypeImpersonal)
                {
                    //wildcard accepted, we need valid guess for balancing accounts
                    sCurrUnit = BasicFunctions.gsGetAccountCurr(oClientInfo, lAccountID);
                }
            }

            // The table list and the column prefix are chosen together. With a positive cost ID
            // the amounts come from the jc cost allocation rows; otherwise they come from the
            // journal rows under j.
            if (lCostCenterID > 0 || lCostObjectiveID > 0)
            {
                sPrefix = "jc";
                sTables = sGetTables(true);
            }
            else
            {
                sPrefix = "j";
                sTables = sGetTables(false);
            }

            if (sCurrUnit.bIsNullOrEmpty())
            {
                // Example: prefix jc gives SUM(jc.DebitAmountInternal) AS SumDebitAmount, so the
                // positional reads below stay the same for both tables.
                sColumns = "SUM(" + sPrefix + ".DebitAmountInternal) AS SumDebitAmount, SUM(" + sPrefix + ".CreditAmountInternal) AS SumCreditAmount, "
                + "SUM(" + sPrefix + ".BalanceCarryInternal) AS SumBalanceCarry ";
            }
            else
            {
                // Plain amount columns carry the same aliases and keep the same positions.
                sColumns = "SUM(" + sPrefix + ".DebitAmount) AS SumDebitAmount, SUM(" + sPrefix + ".CreditAmount) AS SumCreditAmount, "
                + "SUM(" + sPrefix + ".BalanceCarry) AS SumBalanceCarry ";
            }

            // With the join, the date and division filters still name j while the sums come from
            // jc.
            oTempRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sColumns,
                sTables, sWhere);
            // An empty result zeroes all three outputs, as in gbGetAccountSums.
            if (oTempRecordset.EOF)
            {
                cDebitAmount = 0;
                cCreditAmount = 0;
                cBalanceCarry = 0;
            }
            else
            {
                // Outputs are read by position: debit, credit, carry.
                cDebitAmount = (Decimal)oTempRecordset[0].cValue;
                cCreditAmount = (Decimal)oTempRecordset[1].cValue;
                cBalanceCarry = (Decimal)oTempRecordset[2].cValue;
            }

            return true;
        }

        /// <summary>
        /// get Account Movement Sums Period - for BWA - business accounting
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAccountID"></param>
        /// <param name="lAccountType"></param>
        /// <param name="lDivisionNr"></param>
        /// <param name="lPeriod"></param>
        /// <param name="cDebitAmount"></param>
        /// <param name="cCreditAmount"></param>
        /// <param name="cBalanceCarry"></param>
        /// <param name="sCurrUnit"></param>
        /// <param name="lCostCenterID"></param>
        /// <returns></returns>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriod, ref decimal cDebitAmount,
            ref decimal cCreditAmount, ref decimal cBalanceCarry, ref string sCurrUnit, int lCostCenterID)
        {
            // A single period is passed as both bounds. For example, period 5 yields
            // BookingPeriod>=5 AND BookingPeriod<=5.
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr,
                lPeriod, lPeriod, ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit, lCostCenterID, 0);
        }

        /// <summary>
        /// Single-period overload without cost filters; it forwards the period twice to the
        /// period-range overload.
        /// </summary>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriod, ref decimal cDebitAmount,
            ref decimal cCreditAmount, ref decimal cBalanceCarry, ref string sCurrUnit)
        {
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr,
                lPeriod, lPeriod, ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit);
        }

        /// <summary>
        /// Period-range overload without cost filters; both cost IDs default to zero.
        /// </summary>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriodFrom, int lPeriodTo, ref decimal cDebitAmount,
            ref decimal cCreditAmount, ref decimal cBalanceCarry, ref string sCurrUnit)
        {
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, lPeriodFrom, lPeriodTo,
                 ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit, 0, 0);
        }

        /// <summary>
        /// Period-range overload with a cost center; the cost objective defaults to zero.
        /// </summary>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriodFrom, int lPeriodTo, ref decimal cDebitAmount,
            ref decimal cCreditAmount, ref decimal cBalanceCarry, ref string sCurrUnit, int lCostCenterID)
        {
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, lPeriodFrom, lPeriodTo,
                ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit, lCostCenterID, 0);
        }

        /// <summary>
        /// Core period-range routine. Both period bounds are always added without any validity
        /// check, so passing 0 for both would restrict the sum to period 0.
        /// </summary>
        public static bool gbGetAccountMovementSums(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriodFrom, int lPeriodTo, ref decimal cDebitAmount,
            ref decimal cCreditAmount, ref decimal cBalanceCarry, ref string sCurrUnit,
            int lCostCenterID, int lCostObjectiveID)
        {
            //declarations
            string sWhere;
            string sColumns;
            Recordset oTempRecordset;
            string sPrefix;
            string sTables;

            sWhere = "";

            // Without cost IDs, every filter uses the journal alias j. Otherwise every filter,
            // division included, uses jc, whereas the date-range routine filters dates and
            // division on j.
            if (lCostCenterID == 0 && lCostObjectiveID == 0)
            {
                //account key field
                sWhere = DataTools.gsClauseAnd(sWhere, "j.AccountID=" + lAccountID);
                // The account type is filtered only in this branch; on the cost path the
                // impersonal account ID alone identifies the rows.
                sWhere = DataTools.gsClauseAnd(sWhere, "j.AccountType=" + ((int)lAccountType));
                //where statement, start period
                sWhere = DataTools.gsClauseAnd(sWhere, "j.BookingPeriod>=" + lPeriodFrom);
                //where statement, end period
                sWhere = DataTools.gsClauseAnd(sWhere, "j.BookingPeriod<=" + lPeriodTo);
                //divisionnr
                if (lDivisionNr != 0)
                    sWhere = DataTools.gsClauseAnd(sWhere, "j.DivisionNr=" + lDivisionNr);
            }
            else
            {
                //account key field
                sWhere = DataTools.gsClauseAnd(sWhere, "jc.ImpersonalAccountID=" + lAccountID);
                //where statement, start period
                sWhere = DataTools.gsClauseAnd(sWhere, "jc.BookingPeriod>=" + lPeriodFrom);
                //where statement, end period
                sWhere = DataTools.gsClauseAnd(sWhere, "jc.BookingPeriod<=" + lPeriodTo);

                // Zero leaves the cost center unfiltered; only non-zero IDs add a condition.
                if (lCostCenterID != 0)
                    sWhere = DataTools.gsClauseAnd(sWhere, "jc.CostCenter=" + lCostCenterID);

                if (lCostObjectiveID != 0)
                    sWhere = DataTools.gsClauseAnd(sWhere, "jc.CostObjective=" + lCostObjectiveID);

                //divisionnr
                if (lDivisionNr != 0)
                    sWhere = DataTools.gsClauseAnd(sWhere, "jc.DivisionNr=" + lDivisionNr);
            }

            // The marker is cleared, so the internal columns are summed and an empty unit is
            // returned.
            if (sCurrUnit == "INTERNAL")
            {
                sCurrUnit = "";
            }
            else
            {
                sCurrUnit = "";
                // Only impersonal accounts look up their own currency; other types are summed in
                // internal columns.
                if (lAccountType == wfEnumAccountTypes.wfEnumAccountTypeImpersonal)
                {
                    sCurrUnit = BasicFunctions.gsGetAccountCurr(oClientInfo, lAccountID);
                }
            }

            // A positive cost ID selects the join and the jc prefix; otherwise the plain journal
            // table under j is used.
            if (lCostCenterID > 0 || lCostObjectiveID > 0)
            {
                sPrefix = "jc";
                sTables = sGetTables(true);
            }
            else
            {
                sPrefix = "j";
                sTables = sGetTables(false);
            }

            // An empty unit sums the ...Internal columns and a non-empty unit sums the plain ones,
            // with identical aliases in both cases.
            if (sCurrUnit.bIsNullOrEmpty())
            {
                sColumns = "SUM(" + sPrefix + ".DebitAmountInternal) AS SumDebitAmount, SUM(" + sPrefix + ".CreditAmountInternal) AS SumCreditAmount, "
                + "SUM(" + sPrefix + ".BalanceCarryInternal) AS SumBalanceCarry ";
            }
            else
            {
                sColumns = "SUM(" + sPrefix + ".DebitAmount) AS SumDebitAmount, SUM(" + sPrefix + ".CreditAmount) AS SumCreditAmount, "
                + "SUM(" + sPrefix + ".BalanceCarry) AS SumBalanceCarry ";
            }

            // The aggregate query returns at most one row.
            oTempRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sColumns,
                sTables, sWhere);
            // No row means all three outputs are zero.
            if (oTempRecordset.EOF)
            {
                cDebitAmount = 0;
                cCreditAmount = 0;
                cBalanceCarry = 0;
            }
            else
            {
                // Values are read by position in SELECT order: debit, credit, carry.
                cDebitAmount = (Decimal)oTempRecordset[0].cValue;
                cCreditAmount = (Decimal)oTempRecordset[1].cValue;
                cBalanceCarry = (Decimal)oTempRecordset[2].cValue;
            }

            return true;
        }

        /// <summary>
        /// get tables for account movement sums
        /// </summary>
        /// <param name="bShowCost"></param>
        /// <returns></returns>
        static string sGetTables(bool bShowCost)
        {
            // The RIGHT JOIN keeps every cost allocation row and matches it to its journal
            // position through PosID = JournalPosID. Without cost filters, the journal table is
            // read alone under the alias j that the plain clauses expect.
            if (bShowCost)
                return "tdBookingJournalPos j RIGHT JOIN tdBookingJournalCostAcc jc ON j.PosID=jc.JournalPosID";
            else
                return "tdBookingJournalPos j";
        }

        /// <summary>
        /// Internal date-range overload with both cost IDs zero.
        /// </summary>
        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry)
        {
            return gbGetAccountMovementSumsInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate,
                 ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, 0, 0);
        }

        /// <summary>
        /// Internal date-range overload with a cost center; the cost objective defaults to zero.
        /// </summary>
        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, int lCostCenterID)
        {
            return gbGetAccountMovementSumsInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr,
                dtStartDate, dtEndDate, ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, lCostCenterID, 0);
        }

        /// <summary>
        /// Sets the marker and forwards to the core date-range routine; the cleared unit stays in
        /// the local variable.
        /// </summary>
        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, int lCostCenterID, int lCostObjectiveID)
        {
            //declarations
            string sCurrUnit;

            sCurrUnit = "INTERNAL";
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate,
                ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit, lCostCenterID, lCostObjectiveID);
        }

        /// <summary>
        /// get Account Movement Sums Period internal - business accounting
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAccountID"></param>
        /// <param name="lAccountType"></param>
        /// <param name="lDivisionNr"></param>
        /// <param name="lPeriod"></param>
        /// <param name="cDebitAmount"></param>
        /// <param name="cCreditAmount"></param>
        /// <param name="cBalanceCarry"></param>
        /// <returns></returns>
        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriod, ref decimal cDebitAmount, ref decimal cCreditAmount, ref decimal cBalanceCarry)
        {
            // Internal single-period overload with both cost IDs zero.
            return gbGetAccountMovementSumsInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr, lPeriod,
                 ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, 0, 0);
        }

        /// <summary>
        /// Internal single-period overload with a cost center; the cost objective defaults to zero.
        /// </summary>
        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriod, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, int lCostCenterID)
        {
            return gbGetAccountMovementSumsInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr, lPeriod,
                ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, lCostCenterID, 0);
        }

        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriod, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, int lCostCenterID, int lCostObjectiveID)
        {
            //declarations
            string sCurrUnit;

            sCurrUnit = "INTERNAL";
            // The single period is passed twice, so the period-range routine sums exactly that one
            // period.
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr,
                lPeriod, lPeriod, ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit,
                lCostCenterID, lCostObjectiveID);
        }

        /// <summary>
        /// get Account Movement Sums Period internal - business accounting
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAccountID"></param>
        /// <param name="lAccountType"></param>
        /// <param name="lDivisionNr"></param>
        /// <param name="lPeriodFrom"></param>
        /// <param name="lPeriodTo"></param>
        /// <param name="cDebitAmount"></param>
        /// <param name="cCreditAmount"></param>
        /// <param name="cBalanceCarry"></param>
        /// <returns></returns>
        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriodFrom, int lPeriodTo, ref decimal cDebitAmount, ref decimal cCreditAmount, ref decimal cBalanceCarry)
        {
            // Internal period-range overload with both cost IDs zero.
            return gbGetAccountMovementSumsInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr, lPeriodFrom, lPeriodTo,
                 ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, 0, 0);
        }

        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriodFrom, int lPeriodTo, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, int lCostCenterID)
        {
            // Forwards with a zero cost objective.
            return gbGetAccountMovementSumsInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr, lPeriodFrom, lPeriodTo,
                ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, lCostCenterID, 0);
        }

        public static bool gbGetAccountMovementSumsInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, int lPeriodFrom, int lPeriodTo, ref decimal cDebitAmount, ref decimal cCreditAmount,
            ref decimal cBalanceCarry, int lCostCenterID, int lCostObjectiveID)
        {
            //declarations
            string sCurrUnit;

            sCurrUnit = "INTERNAL";
            // The marker makes the period-range routine sum the internal columns for the whole
            // range.
            return gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, lPeriodFrom, lPeriodTo,
                ref cDebitAmount, ref cCreditAmount, ref cBalanceCarry, ref sCurrUnit,
                lCostCenterID, lCostObjectiveID);
        }

        /// <summary>
        /// get account balance
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAccountID"></param>
        /// <param name="lAccountType"></param>
        /// <param name="lDivisionNr"></param>
        /// <param name="dtStartDate"></param>
        /// <param name="dtEndDate"></param>
        /// <param name="sCurrUnit"></param>
        /// <returns></returns>
        public static decimal gcGetAccountMovementBalance(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref string sCurrUnit)
        {
            // Movement balance with both cost IDs zero.
            return gcGetAccountMovementBalance(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate, ref sCurrUnit, 0, 0);
        }

        public static decimal gcGetAccountMovementBalance(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref string sCurrUnit, int lCostCenterID)
        {
            // Movement balance with a cost center; the cost objective defaults to zero.
            return gcGetAccountMovementBalance(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate, ref sCurrUnit, lCostCenterID, 0);
        }

        /// <summary>
        /// Balance over an explicit date range. Unlike gcGetAccountBalance, it has no
        /// period-derived start date and can be filtered by cost dimensions.
        /// </summary>
        public static decimal gcGetAccountMovementBalance(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, ref string sCurrUnit, int lCostCenterID, int lCostObjectiveID)
        {
            decimal cCredit;
            decimal cDebit;
            decimal cBalanceCarry;
            bool bResult;

            cDebit = 0;
            cCredit = 0;
            cBalanceCarry = 0;
            // Any unit other than the marker is reset, so the core routine does its own lookup and
            // returns the resolved currency.
            if (sCurrUnit != "INTERNAL")
                sCurrUnit = "";

            bResult = gbGetAccountMovementSums(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate, 
                ref cDebit, ref cCredit, ref cBalanceCarry, ref sCurrUnit, lCostCenterID, lCostObjectiveID);
            if (!bResult)
            {
                return 0;
            }
            // Example: debit 80, credit 120 and carry 0 give 80 - 120 + 0 = -40.
            return cDebit - cCredit + cBalanceCarry;
        }

        /// <summary>
        /// get internal account balance
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAccountID"></param>
        /// <param name="lAccountType"></param>
        /// <param name="lDivisionNr"></param>
        /// <param name="dtStartDate"></param>
        /// <param name="dtEndDate"></param>
        /// <returns></returns>
        public static decimal gcGetAccountMovementBalanceInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate)
        {
            // Internal movement balance with both cost IDs zero.
            return gcGetAccountMovementBalanceInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate, 0, 0);
        }

        public static decimal gcGetAccountMovementBalanceInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, int lCostCenterID)
        {
            // Internal movement balance with a cost center; the cost objective defaults to zero.
            return gcGetAccountMovementBalanceInternal(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate, 
                lCostCenterID, 0);
        }

        public static decimal gcGetAccountMovementBalanceInternal(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType,
            int lDivisionNr, DateTime dtStartDate, DateTime dtEndDate, int lCostCenterID, int lCostObjectiveID)
        {
            //declarations
            string sCurrUnit;

            // The marker makes the movement balance use internal columns and return an empty unit.
            sCurrUnit = "INTERNAL";
            return gcGetAccountMovementBalance(oClientInfo, lAccountID, lAccountType, lDivisionNr, dtStartDate, dtEndDate,
                 ref sCurrUnit, lCostCenterID, lCostObjectiveID);
        }

    }

    /// <summary>
    /// Holder with public fields only. Each instance pairs a tax key with payment and cash discount
    /// amounts, each in a plain and an Internal variant, like the two column sets the sums above
    /// choose between.
    /// </summary>
    public class OpenItemPaymentSplit
    {
        public int lTaxKey;
        public decimal cPayment;
        public decimal cPaymentInternal;
        public decimal cCashDiscount;
        public decimal cCashDiscountInternal;
    }


    /// <summary>
    /// cash discount split
    /// </summary>
    public class CashDiscountSplit
    {
        /// <summary>
        /// Tax key plus cash discount amounts, together with cost center, cost objective and
        /// project IDs; the class has fields only and no behaviour.
        /// </summary>
        public int lTaxKey;
        public decimal cCashDiscount;
        public decimal cCashDiscountInternal;
        public int lCostCenter;
        public int lCostObjective;
        public int lProjectID;
    }

}
