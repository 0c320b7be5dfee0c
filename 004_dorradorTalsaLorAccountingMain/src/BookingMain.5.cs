/*
 * Writes the secondary journal entries that go with a booked session position: a pair of EU tax
 * correction lines between the purchase VAT and sales VAT default accounts, and cost accounting
 * entries that tie amounts to cost centers, cost objectives and projects. Each routine reads its
 * values from the session position, its splits or its cost allocation entries through typed
 * property getters. It then builds a new JournalPos or JournalCostPos and saves it at once with
 * bSave. Every routine stops with false at the first failed save, and also at a failed account
 * lookup or account type check, where sErr gets a translated message. Cost entries take their
 * JournalPosID from the tmpFirstJournalPos property of the session position or split, which these
 * methods read but never set.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Accounting;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>
    /// Classes and functions for booking change handling in journal
    /// </summary>
    public partial class BookingMain
    {
        // Functions (private)
        /// <summary>
		/// Write EU correction tax line - German 
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="oSessionPos"></param>
		/// <param name="sErr"></param>
		/// <returns></returns>
		private static bool mbWriteEUTaxLine(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr) 
        {
            // oJournalPos is reused: each posting builds a fresh instance for the debit line,
            // saves it, then replaces it with a new instance for the credit line.
            JournalPos oJournalPos;
            int lTaxAccount;
            // lContraAccount only serves as the temporary while lTaxAccount and lReserveAccount
            // trade places.
            int lContraAccount;
            int lReserveAccount;
            string sTmp;
            int lTax;
            // bUsTax decides whether the purchase VAT and sales VAT accounts swap roles in both
            // correction lines.
            bool bUsTax = false;
            // cTaxAmount holds the tax in booking currency and cTaxAmountInt the tax in internal
            // currency; both are rounded before they are posted.
            decimal cTaxAmount = 0;
            decimal cTaxAmountInt = 0;

            // With no tax type there is nothing to correct, so the method reports success without
            // writing anything.
            if (oSessionPos.oMember.get_lProp("TaxType",0) == (int)wfEnumTaxTypes.wfEnumTaxTypeNone)
                return true;
            // bUsTax is set when the debit side is a creditor account, or when both sides are
            // impersonal accounts and the tax direction is credit; in every other case the
            // accounts keep their default roles.
            if (oSessionPos.oMember.get_lProp("DebitAccountType",0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
                bUsTax = true;
            else if (oSessionPos.oMember.get_lProp("DebitAccountType",0) == (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal && 
                     oSessionPos.oMember.get_lProp("CreditAccountType",0) == (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal && 
                     oSessionPos.oMember.get_lProp("TaxDirection",0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
                bUsTax = true;
            // A TaxKey of -1 on the position means the tax keys sit on the splits, so each split
            // is taxed and posted on its own.
            if (oSessionPos.oMember.get_lProp("TaxKey",0) == -1) 
            {
                // An empty split list writes nothing and still returns true.
                foreach (SessionPosSplit oSplit in oSessionPos.oSplits) 
                {
                    // Only splits whose tax key uses the net amount calculation produce lines;
                    // splits with other calculations are skipped without error.
                    lTax = dorrador.Sys.Main.Tax.glGetTaxCalculation(oClientInfo, oSplit.oMember.get_lProp("TaxKey",0));
                    if (lTax == (int)Tax.wfEnumTaxCalculations.taxCalcNetAmount) 
                    {
                        // The tax is computed from the split's booking amount and rounded to the
                        // position's currency unit.
                        cTaxAmount = dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSplit.oMember.get_lProp("TaxKey",0),oSplit.oMember.get_cProp("BookingAmount",0), true,true);
                        cTaxAmount = Currencies.gcCurrRound(oClientInfo, cTaxAmount, oSessionPos.oMember.get_sProp("CurrUnit",""));
                        // The internal amount is taxed the same way but rounded to the internal
                        // currency unit of the booking period, so the two amounts can round
                        // differently.
                        cTaxAmountInt = dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSplit.oMember.get_lProp("TaxKey",0),oSplit.oMember.get_cProp("BookingAmountInternal",0), true,true);
                        cTaxAmountInt = Currencies.gcCurrRound(oClientInfo, cTaxAmountInt, Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod",0)));
                    }
                    // lTax is tested again so that amounts left from an earlier split are never
                    // posted for a split with another calculation; a split whose rounded tax is
                    // zero in both currencies writes no lines.
                    if (lTax == (int)Tax.wfEnumTaxCalculations.taxCalcNetAmount && (cTaxAmount != 0 || cTaxAmountInt != 0)) 
                    {
                        // The debit line copies journal, position, division, dates, period, texts,
                        // document numbers, triangular trade value and currency data from the
                        // session position.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID",oSessionPos.oMember.get_lProp("JournalID",0));
                        oJournalPos.oMember.set_Prop("SessionPosID",oSessionPos.oMember.get_lProp("PosID",0));
                        oJournalPos.oMember.set_Prop("DivisionNr",oSessionPos.oMember.get_lProp("DivisionNr",0));
                        // The JournalPosType tells the debit line of the pair apart from the
                        // credit line written after it.
                        oJournalPos.oMember.set_Prop("JournalPosType",(int)wfEnumJournalPosTypes.wfEnumJournalPosTypeEUTaxLineDebit);
                        oJournalPos.oMember.set_Prop("BookingDate",oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("BookingPeriod",oSessionPos.oMember.get_lProp("BookingPeriod",0));
                        oJournalPos.oMember.set_Prop("BookingText",oSessionPos.oMember.get_sProp("BookingText",""));
                        oJournalPos.oMember.set_Prop("BookingMemo",oSessionPos.oMember.get_sProp("BookingMemo",""));
                        oJournalPos.oMember.set_Prop("DocumentDate",oSessionPos.oMember.get_dtProp("DocumentDate",DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("DocumentNumber",oSessionPos.oMember.get_sProp("DocumentNumber",""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2",oSessionPos.oMember.get_sProp("DocumentNumber2",""));
                        oJournalPos.oMember.set_Prop("EUTriangularTrade",oSessionPos.oMember.get_sProp("EUTriangularTrade",""));
                        oJournalPos.oMember.set_Prop("CurrUnit",oSessionPos.oMember.get_sProp("CurrUnit",""));
                        oJournalPos.oMember.set_Prop("CurrRate",oSessionPos.oMember.get_dProp("CurrRate",0.0));
                        // Default accounts are looked up by the split's tax key, the division and
                        // the booking date, so splits with different keys can post to different
                        // account pairs.
                        lTaxAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVAT, 
                            oSplit.oMember.get_lProp("TaxKey",0), oSessionPos.oMember.get_lProp("DivisionNr",0),oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                        // A result of 0 means no default account was found; the message names the
                        // tax key through the $1 placeholder and the method stops before anything
                        // is saved for this split.
                        if (lTaxAccount == 0) 
                        {
                            sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto Vorsteuer für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                            sTmp = StringFunctions.Replace(sTmp,"$1",oSplit.oMember.get_sProp("TaxKey",""), true);
                            sErr = sTmp;
                            return false;
                        }
                        // The sales VAT account is required just like the purchase VAT account;
                        // without it no line of the pair is written.
                        lReserveAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVAT, oSplit.oMember.get_lProp("TaxKey",0), oSessionPos.oMember.get_lProp("DivisionNr",0),oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                        if (lReserveAccount == 0) 
                        {
                            sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto Umsatzsteuer für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                            sTmp = StringFunctions.Replace(sTmp,"$1",oSplit.oMember.get_sProp("TaxKey",""), true);
                            sErr = sTmp;
                            return false;
                        }
                        // With purchase VAT account P and sales VAT account S, the debit line
                        // normally posts P against S and the credit line S against P; when bUsTax
                        // is set both lines are built with S and P exchanged.
                        if (bUsTax) 
                        {
                            lContraAccount = lTaxAccount;
                            lTaxAccount = lReserveAccount;
                            lReserveAccount = lContraAccount;
                        }
                        // On the debit line the tax account is the account and the reserve account
                        // is the contra account, and only the debit amounts are set.
                        oJournalPos.oMember.set_Prop("AccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        oJournalPos.oMember.set_Prop("AccountID",lTaxAccount);
                        oJournalPos.oMember.set_Prop("ContraAccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        oJournalPos.oMember.set_Prop("ContraAccountID",lReserveAccount);
                        oJournalPos.oMember.set_Prop("DebitAmount",cTaxAmount);
                        oJournalPos.oMember.set_Prop("DebitAmountInternal",cTaxAmountInt);
                        // A failed save returns false without setting sErr; lines already saved
                        // for earlier splits stay written.
                        if (!oJournalPos.bSave(oClientInfo)) return false;
                        // The credit line mirrors the debit line: same header fields, accounts
                        // exchanged and the same amounts on the credit side, so the pair balances
                        // across both accounts.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID",oSessionPos.oMember.get_lProp("JournalID",0));
                        oJournalPos.oMember.set_Prop("SessionPosID",oSessionPos.oMember.get_lProp("PosID",0));
                        oJournalPos.oMember.set_Prop("DivisionNr",oSessionPos.oMember.get_lProp("DivisionNr",0));
                        oJournalPos.oMember.set_Prop("JournalPosType",(int)wfEnumJournalPosTypes.wfEnumJournalPosTypeEUTaxLineCredit);
                        oJournalPos.oMember.set_Prop("BookingDate",oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("BookingPeriod",oSessionPos.oMember.get_lProp("BookingPeriod",0));
                        oJournalPos.oMember.set_Prop("BookingText",oSessionPos.oMember.get_sProp("BookingText",""));
                        oJournalPos.oMember.set_Prop("BookingMemo",oSessionPos.oMember.get_sProp("BookingMemo",""));
                        oJournalPos.oMember.set_Prop("DocumentDate",oSessionPos.oMember.get_dtProp("DocumentDate",DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("DocumentNumber",oSessionPos.oMember.get_sProp("DocumentNumber",""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2",oSessionPos.oMember.get_sProp("DocumentNumber2",""));
                        oJournalPos.oMember.set_Prop("EUTriangularTrade",oSessionPos.oMember.get_sProp("EUTriangularTrade",""));
                        oJournalPos.oMember.set_Prop("CurrUnit",oSessionPos.oMember.get_sProp("CurrUnit",""));
                        oJournalPos.oMember.set_Prop("CurrRate",oSessionPos.oMember.get_dProp("CurrRate",0.0));
                        oJournalPos.oMember.set_Prop("AccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        oJournalPos.oMember.set_Prop("AccountID",lReserveAccount);
                        oJournalPos.oMember.set_Prop("ContraAccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        oJournalPos.oMember.set_Prop("ContraAccountID",lTaxAccount);
                        oJournalPos.oMember.set_Prop("CreditAmount",cTaxAmount);
                        oJournalPos.oMember.set_Prop("CreditAmountInternal",cTaxAmountInt);
                        if (!oJournalPos.bSave(oClientInfo)) return false;
                    }
                }
                // Returning here keeps the split path from running into the single tax key path
                // below.
                return true;
            } 
            else 
            {
                // Without a split tax key the position's own tax key and amounts are used; a
                // calculation other than net amount ends with success and nothing written.
                lTax = dorrador.Sys.Main.Tax.glGetTaxCalculation(oClientInfo, oSessionPos.oMember.get_lProp("TaxKey",0));
                if (lTax != (int)Tax.wfEnumTaxCalculations.taxCalcNetAmount)
                    return true;
                // Tax and rounding follow the same rule as on the split path: booking currency on
                // the position's unit, internal amount on the internal unit of the booking period.
                cTaxAmount =dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPos.oMember.get_lProp("TaxKey",0),oSessionPos.oMember.get_cProp("BookingAmount",0), true, true);
                cTaxAmount = Currencies.gcCurrRound(oClientInfo, cTaxAmount, oSessionPos.oMember.get_sProp("CurrUnit",""));
                cTaxAmountInt =dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPos.oMember.get_lProp("TaxKey",0),oSessionPos.oMember.get_cProp("BookingAmountInternal",0), true, true);
                cTaxAmountInt = Currencies.gcCurrRound(oClientInfo, cTaxAmountInt, Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod",0)));
                // A rounded tax of zero in both currencies writes no lines.
                if (cTaxAmount == 0 && cTaxAmountInt == 0)
                    return true;
                // The debit line is filled before the account lookups; if a lookup fails, this
                // unsaved object is simply dropped.
                oJournalPos = new JournalPos();
                oJournalPos.oMember.set_Prop("JournalID",oSessionPos.oMember.get_lProp("JournalID",0));
                oJournalPos.oMember.set_Prop("SessionPosID",oSessionPos.oMember.get_lProp("PosID",0));
                oJournalPos.oMember.set_Prop("DivisionNr",oSessionPos.oMember.get_lProp("DivisionNr",0));
                oJournalPos.oMember.set_Prop("JournalPosType",(int)wfEnumJournalPosTypes.wfEnumJournalPosTypeEUTaxLineDebit);
                oJournalPos.oMember.set_Prop("BookingDate",oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                oJournalPos.oMember.set_Prop("BookingPeriod",oSessionPos.oMember.get_lProp("BookingPeriod",0));
                oJournalPos.oMember.set_Prop("BookingText",oSessionPos.oMember.get_sProp("BookingText",""));
                oJournalPos.oMember.set_Prop("BookingMemo",oSessionPos.oMember.get_sProp("BookingMemo",""));
                oJournalPos.oMember.set_Prop("DocumentDate",oSessionPos.oMember.get_dtProp("DocumentDate",DateTime.MinValue));
                oJournalPos.oMember.set_Prop("DocumentNumber",oSessionPos.oMember.get_sProp("DocumentNumber",""));
                oJournalPos.oMember.set_Prop("DocumentNumber2",oSessionPos.oMember.get_sProp("DocumentNumber2",""));
                oJournalPos.oMember.set_Prop("EUTriangularTrade",oSessionPos.oMember.get_sProp("EUTriangularTrade",""));
                oJournalPos.oMember.set_Prop("CurrUnit",oSessionPos.oMember.get_sProp("CurrUnit",""));
                oJournalPos.oMember.set_Prop("CurrRate",oSessionPos.oMember.get_dProp("CurrRate",0.0));
                // The lookups use the position's tax key, division and booking date, with the same
                // error handling as on the split path.
                lTaxAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVAT, oSessionPos.oMember.get_lProp("TaxKey",0), oSessionPos.oMember.get_lProp("DivisionNr",0), 
                    oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                if (lTaxAccount == 0) 
                {
                    sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto Vorsteuer für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                    sTmp = StringFunctions.Replace(sTmp,"$1",oSessionPos.oMember.get_sProp("TaxKey",""), true);
                    sErr = sTmp;
                    return false;
                }
                lReserveAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVAT, oSessionPos.oMember.get_lProp("TaxKey",0), oSessionPos.oMember.get_lProp("DivisionNr",0), oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                if (lReserveAccount == 0) 
                {
                    sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto Umsatzsteuer für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                    sTmp = StringFunctions.Replace(sTmp,"$1",oSessionPos.oMember.get_sProp("TaxKey",""), true);
                    sErr = sTmp;
                    return false;
                }
                // The same swap as on the split path applies when bUsTax is set.
                if (bUsTax) 
                {
                    lContraAccount = lTaxAccount;
                    lTaxAccount = lReserveAccount;
                    lReserveAccount = lContraAccount;
                }
                oJournalPos.oMember.set_Prop("AccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                oJournalPos.oMember.set_Prop("AccountID",lTaxAccount);
                oJournalPos.oMember.set_Prop("ContraAccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                oJournalPos.oMember.set_Prop("ContraAccountID",lReserveAccount);
                oJournalPos.oMember.set_Prop("DebitAmount",cTaxAmount);
                oJournalPos.oMember.set_Prop("DebitAmountInternal",cTaxAmountInt);
                if (!oJournalPos.bSave(oClientInfo)) return false;
                // The credit line repeats the header of the debit line, exchanges the accounts and
                // puts the same amounts on the credit side.
                oJournalPos = new JournalPos();
                oJournalPos.oMember.set_Prop("JournalID",oSessionPos.oMember.get_lProp("JournalID",0));
                oJournalPos.oMember.set_Prop("SessionPosID",oSessionPos.oMember.get_lProp("PosID",0));
                oJournalPos.oMember.set_Prop("DivisionNr",oSessionPos.oMember.get_lProp("DivisionNr",0));
                oJournalPos.oMember.set_Prop("JournalPosType",(int)wfEnumJournalPosTypes.wfEnumJournalPosTypeEUTaxLineCredit);
                oJournalPos.oMember.set_Prop("BookingDate",oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
                oJournalPos.oMember.set_Prop("BookingPeriod",oSessionPos.oMember.get_lProp("BookingPeriod",0));
                oJournalPos.oMember.set_Prop("BookingText",oSessionPos.oMember.get_sProp("BookingText",""));
                oJournalPos.oMember.set_Prop("BookingMemo",oSessionPos.oMember.get_sProp("BookingMemo",""));
                oJournalPos.oMember.set_Prop("DocumentDate",oSessionPos.oMember.get_dtProp("DocumentDate",DateTime.MinValue));
                oJournalPos.oMember.set_Prop("DocumentNumber",oSessionPos.oMember.get_sProp("DocumentNumber",""));
                oJournalPos.oMember.set_Prop("DocumentNumber2",oSessionPos.oMember.get_sProp("DocumentNumber2",""));
                oJournalPos.oMember.set_Prop("EUTriangularTrade",oSessionPos.oMember.get_sProp("EUTriangularTrade",""));
                oJournalPos.oMember.set_Prop("CurrUnit",oSessionPos.oMember.get_sProp("CurrUnit",""));
                oJournalPos.oMember.set_Prop("CurrRate",oSessionPos.oMember.get_dProp("CurrRate",0.0));
                oJournalPos.oMember.set_Prop("AccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                oJournalPos.oMember.set_Prop("AccountID",lReserveAccount);
                oJournalPos.oMember.set_Prop("ContraAccountType",(int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                oJournalPos.oMember.set_Prop("ContraAccountID",lTaxAccount);
                oJournalPos.oMember.set_Prop("CreditAmount",cTaxAmount);
                oJournalPos.oMember.set_Prop("CreditAmountInternal",cTaxAmountInt);
                if (!oJournalPos.bSave(oClientInfo)) return false;
            }
            return true;
        }

        #region "Cost Journal"
        /// <summary>
        /// Write costbooking for journal position with account cost recognition
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="oSessionPos">Source session pos object</param>
        /// <param name="oJournalPos">Source journal pos object</param>
        /// <param name="lAccount">Account number</param>
        /// <param name="lCostCenter">Cost center</param>
        /// <param name="lCostObjective">Cost objective</param>
        /// <param name="sErr">Out: Error message</param>        
        private static bool mbWriteCostJournal(ClientInfo oClientInfo, SessionPos oSessionPos, JournalPos oJournalPos, int lAccount, int lCostCenter, int lCostObjective, ref string sErr) {
            // Positions flagged as balance carry never get cost entries; the method returns true
            // for them.
            if (!oSessionPos.oMember.get_bProp("BalanceCarry",false)) 
            {
                // Only accounts that take part in cost accounting get an entry; for any other
                // account nothing is written and the result is true.
                if (BasicFunctions.gbAccountCostAcc(oClientInfo, lAccount)) 
                {
                    // Values passed in win over the account's defaults, and each one is filled on
                    // its own: with lCostCenter 0, lCostObjective 7 and account defaults 3 and 9,
                    // the entry gets cost center 3 and cost objective 7.
                    if (lCostCenter == 0 || lCostObjective == 0) 
                    {
                        int lGetCostCenter = 0;
                        int lGetCostObjective = 0;
                        // The lookup's return value is not checked; if it fills in nothing, both
                        // values can stay 0 and the entry is skipped below.
                        BasicFunctions.gbGetAccountCost(oClientInfo, lAccount, ref lGetCostCenter, ref lGetCostObjective);
                        if (lCostCenter == 0)
                            lCostCenter = lGetCostCenter;
                        if (lCostObjective == 0)
                            lCostObjective = lGetCostObjective;
                    }
                    // At least one of cost center and cost objective must be non-zero for an entry
                    // to be written.
                    if (lCostCenter != 0 || lCostObjective != 0)
                    {
                        JournalCostPos oCostPos = new JournalCostPos();
                        oCostPos.oMember.set_Prop("ImpersonalAccountID", lAccount);
                        oCostPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", DateTime.MinValue));
                        oCostPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oCostPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                        // JournalPosID comes from the session position's tmpFirstJournalPos, not
                        // from oJournalPos, which only supplies the amounts.
                        oCostPos.oMember.set_Prop("JournalPosID", oSessionPos.oMember.get_lProp("tmpFirstJournalPos", 0));
                        oCostPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oCostPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                        oCostPos.oMember.set_Prop("CostCenter", lCostCenter);
                        oCostPos.oMember.set_Prop("CostObjective", lCostObjective);
                        // All four amounts are copied as they stand, so the cost entry carries the
                        // same debit and credit sides as the journal position.
                        oCostPos.oMember.set_Prop("CreditAmount", oJournalPos.oMember.get_cProp("CreditAmount", 0));
                        oCostPos.oMember.set_Prop("CreditAmountInternal", oJournalPos.oMember.get_cProp("CreditAmountInternal", 0));
                        oCostPos.oMember.set_Prop("DebitAmount", oJournalPos.oMember.get_cProp("DebitAmount", 0));
                        oCostPos.oMember.set_Prop("DebitAmountInternal", oJournalPos.oMember.get_cProp("DebitAmountInternal", 0));
                        // sErr is never set in this method; false comes only from a failed save.
                        if (!oCostPos.bSave(oClientInfo))
                            return false;
                    }
                }
            }
            return true;

        }

        /// <summary>
		/// Write costbooking for sessionpos object
		/// </summary>
		/// <param name="oClientInfo">ClientInfo</param>
		/// <param name="oSessionPos">Source session pos object</param>
		/// <param name="sErr">Out: Error message</param>		
		private static bool mbWriteCostJournal(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr) 
        {
            // Each entry written below gets its own new instance, so this first one is replaced
            // before any save.
            JournalCostPos oCostPos = new JournalCostPos();
            // Split amounts are used only when the position is split on the credit or debit side;
            // cost allocation entries are handled afterwards in either case.
            if (oSessionPos.bCreditSplit || oSessionPos.bDebitSplit) 
            {
                foreach (SessionPosSplit oSplit in oSessionPos.oSplits) 
                {
					// Splits with zero amounts in both currencies get no cost entry.
					if (oSplit.oMember.get_cProp("BookingAmount",0) != 0 || 
                        oSplit.oMember.get_cProp("BookingAmountInternal",0) != 0) 
                    {
						// A split needs at least one of cost center, cost objective or project to
						// be set.
						if (!(oSplit.oMember.get_lProp("CostCenter", 0) == 0 && oSplit.oMember.get_lProp("CostObjective", 0) == 0) || oSplit.oMember.get_lProp("ProjectID", 0) != 0) 
                        {
							oCostPos = new JournalCostPos();
							oCostPos.oMember.set_Prop("BookingDate",oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
							oCostPos.oMember.set_Prop("BookingPeriod",oSessionPos.oMember.get_lProp("BookingPeriod",0));
							oCostPos.oMember.set_Prop("SessionPosID",oSessionPos.oMember.get_lProp("PosID",0));
							// The split's own first journal position is used when set; otherwise
							// the entry falls back to the session position's.
							if (oSplit.oMember.get_lProp("tmpFirstJournalPos",0) != 0) 
								oCostPos.oMember.set_Prop("JournalPosID",oSplit.oMember.get_lProp("tmpFirstJournalPos",0));
							else 
								oCostPos.oMember.set_Prop("JournalPosID",oSessionPos.oMember.get_lProp("tmpFirstJournalPos",0));
							oCostPos.oMember.set_Prop("DivisionNr",oSessionPos.oMember.get_lProp("DivisionNr",0));
							oCostPos.oMember.set_Prop("CurrUnit",oSessionPos.oMember.get_sProp("CurrUnit",""));
							oCostPos.oMember.set_Prop("CostCenter",oSplit.oMember.get_lProp("CostCenter",0));
							oCostPos.oMember.set_Prop("CostObjective",oSplit.oMember.get_lProp("CostObjective",0));
							oCostPos.oMember.set_Prop("ProjectID",oSplit.oMember.get_lProp("ProjectID",0));
							// The split's own account becomes the impersonal account of the cost
							// entry, and SessionPosSplitID links the entry back to the split.
							oCostPos.oMember.set_Prop("ImpersonalAccountID",oSplit.oMember.get_lProp("AccountID",0));
							oCostPos.oMember.set_Prop("SessionPosSplitID",oSplit.oMember.get_lProp("SplitPosID",0));
							// With BookingSplitNet the split amounts go in unchanged; otherwise
							// the split's tax is subtracted, so BookingAmount 119 and TaxAmount 19
							// give 100, and the internal amounts are reduced the same way.
							if (oSessionPos.oMember.get_bProp("BookingSplitNet",false)) 
                            {
								// The amount side follows the split side; if both bCreditSplit and
								// bDebitSplit are true, the credit side is used.
								if (oSessionPos.bCreditSplit) 
                                {
									oCostPos.oMember.set_Prop("CreditAmount",oSplit.oMember.get_cProp("BookingAmount",0));
									oCostPos.oMember.set_Prop("CreditAmountInternal",oSplit.oMember.get_cProp("BookingAmountInternal",0));
								} 
                                else 
                                {
									oCostPos.oMember.set_Prop("DebitAmount",oSplit.oMember.get_cProp("BookingAmount",0));
									oCostPos.oMember.set_Prop("DebitAmountInternal",oSplit.oMember.get_cProp("BookingAmountInternal",0));
								}
							} 
                            else 
                            {
								if (oSessionPos.bCreditSplit) 
                                {
									oCostPos.oMember.set_Prop("CreditAmount",oSplit.oMember.get_cProp("BookingAmount",0) - oSplit.oMember.get_cProp("TaxAmount",0));
									oCostPos.oMember.set_Prop("CreditAmountInternal",oSplit.oMember.get_cProp("BookingAmountInternal",0) - oSplit.oMember.get_cProp("TaxAmountInternal",0));
								} 
                                else 
                                {
									oCostPos.oMember.set_Prop("DebitAmount",oSplit.oMember.get_cProp("BookingAmount",0) - oSplit.oMember.get_cProp("TaxAmount",0));
									oCostPos.oMember.set_Prop("DebitAmountInternal",oSplit.oMember.get_cProp("BookingAmountInternal",0) - oSplit.oMember.get_cProp("TaxAmountInternal",0));
								}
							}
							if (!oCostPos.bSave(oClientInfo)) return false;
						}
					}
				}
            }
            // Each cost allocation entry can yield up to two cost entries: one for its debit
            // amounts on the position's debit account and one for its credit amounts on the credit
            // account.
            foreach(SessionPosCostAcc oCost in oSessionPos.oCostAccs)
			{
				if (oCost.oMember.get_cProp("DebitAmount",0) != 0 || oCost.oMember.get_cProp("DebitAmountInternal",0) != 0) 
				{
					oCostPos = new JournalCostPos();
					oCostPos.oMember.set_Prop("BookingDate",oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
					oCostPos.oMember.set_Prop("BookingPeriod",oSessionPos.oMember.get_lProp("BookingPeriod",0));
					oCostPos.oMember.set_Prop("SessionPosID",oSessionPos.oMember.get_lProp("PosID",0));
					oCostPos.oMember.set_Prop("JournalPosID",oSessionPos.oMember.get_lProp("tmpFirstJournalPos",0));
					oCostPos.oMember.set_Prop("DivisionNr",oSessionPos.oMember.get_lProp("DivisionNr",0));
					oCostPos.oMember.set_Prop("CurrUnit",oSessionPos.oMember.get_sProp("CurrUnit",""));
					oCostPos.oMember.set_Prop("CostCenter",oCost.oMember.get_lProp("CostCenter",0));
					oCostPos.oMember.set_Prop("CostObjective",oCost.oMember.get_lProp("CostObjective",0));
					oCostPos.oMember.set_Prop("ProjectID",oCost.oMember.get_lProp("ProjectID",0));
                    // The account type is checked only when the entry has a debit amount; a debit
                    // side that is not an impersonal account ends the whole method with a message,
                    // and entries already saved stay written.
                    if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) != (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal) 
                    {
						sErr = Dictionary.gsTranslate(oClientInfo, "Das Kostenjournal kann nur für Sachkonten geschrieben werden.");
						return false;
					}
					oCostPos.oMember.set_Prop("ImpersonalAccountID",oSessionPos.oMember.get_lProp("DebitAccount",0));
					oCostPos.oMember.set_Prop("DebitAmount",oCost.oMember.get_cProp("DebitAmount",0));
					oCostPos.oMember.set_Prop("DebitAmountInternal",oCost.oMember.get_cProp("DebitAmountInternal",0));
					if (!oCostPos.bSave(oClientInfo)) return false;
				}
                // The credit amounts of the same allocation entry are written as a separate cost
                // entry.
                if (oCost.oMember.get_cProp("CreditAmount", 0) != 0 || oCost.oMember.get_cProp("CreditAmountInternal", 0) != 0)
				{
					oCostPos = new JournalCostPos();
					oCostPos.oMember.set_Prop("BookingDate",oSessionPos.oMember.get_dtProp("BookingDate",DateTime.MinValue));
					oCostPos.oMember.set_Prop("BookingPeriod",oSessionPos.oMember.get_lProp("BookingPeriod",0));
					oCostPos.oMember.set_Prop("SessionPosID",oSessionPos.oMember.get_lProp("PosID",0));
					oCostPos.oMember.set_Prop("JournalPosID",oSessionPos.oMember.get_lProp("tmpFirstJournalPos",0));
					oCostPos.oMember.set_Prop("DivisionNr",oSessionPos.oMember.get_lProp("DivisionNr",0));
					oCostPos.oMember.set_Prop("CurrUnit",oSessionPos.oMember.get_sProp("CurrUnit",""));
					oCostPos.oMember.set_Prop("CostCenter",oCost.oMember.get_lProp("CostCenter",0));
					oCostPos.oMember.set_Prop("CostObjective",oCost.oMember.get_lProp("CostObjective",0));
					oCostPos.oMember.set_Prop("ProjectID",oCost.oMember.get_lProp("ProjectID",0));
                    // The credit side must likewise be an impersonal account, since its account
                    // number becomes ImpersonalAccountID.
                    if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) != (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal)
                    {
						sErr = Dictionary.gsTranslate(oClientInfo, "Das Kostenjournal kann nur für Sachkonten geschrieben werden.");
						return false;
					}
					oCostPos.oMember.set_Prop("ImpersonalAccountID",oSessionPos.oMember.get_lProp("CreditAccount",0));
					oCostPos.oMember.set_Prop("CreditAmount",oCost.oMember.get_cProp("CreditAmount",0));
					oCostPos.oMember.set_Prop("CreditAmountInternal",oCost.oMember.get_cProp("CreditAmountInternal",0));
					if (!oCostPos.bSave(oClientInfo)) return false;
				}
			}
            // Success once every split and every cost allocation entry has been written or
            // skipped.
            return true;
		}
        #endregion
    }
}
