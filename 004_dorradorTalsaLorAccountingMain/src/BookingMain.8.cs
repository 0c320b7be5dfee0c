/*
 * Writes the tax re-posting for a payment session position under the not-due taxation method. It
 * books the tax amount between the regular tax account and its not-due counterpart as a pair of
 * journal positions. The single method first runs a series of guard checks on the session
 * position's properties. Any position that does not qualify returns true with nothing written.
 * Otherwise it picks sales VAT (TaxType 1) or purchase VAT (TaxType 2), then handles either the
 * position itself or each of its splits. For each taxed entry it looks up two default accounts and
 * saves two mirrored JournalPos records, returning false with a translated message in sErr on the
 * first lookup or save failure.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    public partial class BookingMain
    {
        #region "WriteNotDueTaxation"

        /// <summary>
        /// Returns true both when nothing has to be posted and when all postings were saved. It
        /// returns false only after setting sErr, and that happens only on a failed default-account
        /// lookup or a failed JournalPos save. Journal positions saved before such a failure are
        /// not removed by this method, so the caller sees false while earlier lines may already
        /// exist.
        /// </summary>
        private static bool mbWriteNotDueTaxation(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
        {
            // Any OpenItemType other than 0 ends the method with true, so only positions of open
            // item type 0 get the tax re-posting.
            if (oSessionPos.oMember.get_lProp("OpenItemType", 0) != 0)
                //OP-Zahlung muss OP-Typ Offener Posten sein
                return true;
            // A missing tax key (0) means there is no tax to move. The later checks on lTaxKey in
            // the no-split paths therefore only see a non-zero key from here on.
            if (oSessionPos.oMember.get_lProp("TaxKey", 0) == 0)
                //Bei Zahlung muss ein Steuerschlüssel angegeben worden sein
                return true;
            // Positions whose debit account type is 3 or 2 are skipped with true. The same rule is
            // applied to the credit account type below, so both sides must have an account type
            // other than 2 and 3.
            if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == 3)
                return true;
            if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == 2)
                return true;
            if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 3)
                return true;
            if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 2)
                return true;

            // Selects which pair of default accounts and which journal position types are used
            // later. Sales VAT uses types 8 and 9, purchase VAT uses types 10 and 11.
            bool bSalesVAT;
            // TaxType 1 selects sales VAT and 2 selects purchase VAT. Any other value, including
            // the default 0, returns true without posting.
            if (oSessionPos.oMember.get_lProp("TaxType", 0) == 1)
                bSalesVAT = true;
            else if (oSessionPos.oMember.get_lProp("TaxType", 0) == 2)
                bSalesVAT = false;
            else
                return true;  //Buchung nichts prüfen

            // The client-level setting is read per tax direction. If the not-due method is not
            // active for this direction, nothing is posted and the method reports success.
            bool bMethod = BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, bSalesVAT);
            if (!bMethod)
                return true;

            // These locals are shared by all four posting paths and are reassigned in each one.
            // The loop paths reset the amounts for every split, so no value carries over from a
            // previous split.
            JournalPos     oJournalPos;
            decimal        cTaxAmountInternal;
            decimal        cTaxAmount;
            int            lTaxKey;
            int            lTaxDebitAccountID;
            int            lTaxCreditAccountID;
            string         sTmp;
            string         sCurrUnitLocal;
            string         sCurrUnitCompany;

            sCurrUnitCompany = Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod", 0));
            // The position's own currency unit is stamped on every journal position written here.
            // When the property is absent, the empty default is passed on unchanged.
            sCurrUnitLocal = oSessionPos.oMember.get_sProp("CurrUnit", "");


            // Both directions follow the same shape: a no-split path reading from the session
            // position and a split path reading tax data from each SessionPosSplit. They differ in
            // the account types, the journal position types, which line carries the debit, and
            // when lines are written.
            if (bSalesVAT)
            {
                #region "Umsatzsteuer bei der Zahlung wieder aufbuchen"

                // With no splits, the tax key and tax amounts come from the session position
                // itself.
                if (oSessionPos.oSplits.lCount() == 0)
                {
                    //Zahlung bucht Umsatzsteuer wieder auf
                    cTaxAmountInternal       = 0;
                    cTaxAmount               = 0;
                    // The key was already checked for 0 above, so the test below only excludes
                    // negative keys. A negative key leaves both amounts at 0 and skips posting.
                    lTaxKey                  = oSessionPos.oMember.get_lProp("TaxKey", 0);
                    if (lTaxKey > 0)
                    {
                        // TaxAmountInternal decides whether accounts are looked up. TaxAmount is
                        // the amount in the position's currency unit and is posted alongside it.
                        cTaxAmountInternal = oSessionPos.oMember.get_cProp("TaxAmountInternal", 0);
                        cTaxAmount         = oSessionPos.oMember.get_cProp("TaxAmount",         0);
                    }

                    // Account lookups happen only for a non-zero internal tax amount. A zero
                    // amount takes the else branch instead of failing on a missing default
                    // account.
                    if (cTaxAmountInternal != 0)
                    {
                        //UmSt wieder aufbuchen
                        lTaxDebitAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVAT,
                                                                                lTaxKey,
                                                                                oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        // A returned account ID of 0 is treated as "not found". The message gets
                        // the tax key substituted for $1 after translation, so translations must
                        // keep the $1 placeholder.
                        if (lTaxDebitAccountID == 0)
                        {
                            sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                            sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                            sErr = sTmp;
                            return false;
                        }

                        // The second lookup uses the same tax key, division and booking date but
                        // asks for the not-due sales VAT account. This account becomes the counter
                        // side of the regular sales VAT account in both lines.
                        lTaxCreditAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                 wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATNotDue,
                                                                                 lTaxKey,
                                                                                 oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                 oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        if (lTaxCreditAccountID == 0)
                        {
                            // Same failure handling as the first lookup, with a message naming the
                            // not-due account. Nothing has been saved yet on this path, so
                            // returning here leaves no partial postings.
                            sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto nicht fällig für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                            sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                            sErr = sTmp;
                            return false;
                        }
                    }
                    else
                    {
                        // When the internal tax amount is 0, no lookups run and both account IDs
                        // are set to -1. In the sales no-split path, the two lines below are still
                        // written with these IDs and zero amounts, because that block depends only
                        // on the key.
                        lTaxDebitAccountID = -1;
                        lTaxCreditAccountID = -1;
                    }

                    // In the sales path, writing depends only on a positive key, not on a non-zero
                    // amount. This differs from the purchase path, where the lines are written
                    // only inside the non-zero amount block.
                    if (lTaxKey > 0)
                    {
                        // First line of the pair, type 8, booked on the regular sales VAT account
                        // with the not-due account as contra. The header fields (journal, session
                        // position, division, dates, texts, document numbers) are copied from the
                        // session position so both lines can be traced back to it.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID"             , oSessionPos.oMember.get_lProp("JournalID", 0));
                        oJournalPos.oMember.set_Prop("SessionPosID"          , oSessionPos.oMember.get_lProp("PosID"    , 0));
                        oJournalPos.oMember.set_Prop("DivisionNr"            , oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oJournalPos.oMember.set_Prop("JournalPosType"        , 8);
                        oJournalPos.oMember.set_Prop("OpenItemID"            , 0);
                        oJournalPos.oMember.set_Prop("OpenItemTaxKey"        , lTaxKey);
                        // The full internal booking amount of the payment is recorded as the open
                        // item payment. The tax amount is recorded separately in the credit amount
                        // fields.
                        oJournalPos.oMember.set_Prop("OpenItemPayment"       , oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));
                        oJournalPos.oMember.set_Prop("BookingDate"           , oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("BookingPeriod"         , oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oJournalPos.oMember.set_Prop("BookingText"           , oSessionPos.oMember.get_sProp("BookingText", ""));
                        oJournalPos.oMember.set_Prop("BookingMemo"           , oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate"          , oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("DocumentNumber"        , oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2"       , oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit"              , sCurrUnitLocal);
                        oJournalPos.oMember.set_Prop("ContraAccountType"     , 1);
                        // Contra is the not-due account and the posting account is the regular
                        // sales VAT account. Both are given account type 1.
                        oJournalPos.oMember.set_Prop("ContraAccountID"       , lTaxCreditAccountID);
                        oJournalPos.oMember.set_Prop("AccountType"           , 1);
                        oJournalPos.oMember.set_Prop("AccountID"             , lTaxDebitAccountID);
                        // The sales VAT account is credited with the tax amount in both the
                        // posting currency and internal currency.
                        oJournalPos.oMember.set_Prop("CreditAmount"          , cTaxAmount);
                        oJournalPos.oMember.set_Prop("CreditAmountInternal"  , cTaxAmountInternal);
                        // A failed save aborts with a translated message. Nothing from this pair
                        // has been written yet.
                        if (!oJournalPos.bSave(oClientInfo))
                        {
                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                            return false;
                        }

                        // Second line, type 9, mirrors the first. The two account IDs swap roles
                        // and the same amounts go to the debit side, so the not-due account is
                        // debited by exactly what the regular account was credited. Example: a tax
                        // amount of 19 gives a credit of 19 on the sales VAT account in the type 8
                        // line and a debit of 19 on the not-due account in this line.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID"             , oSessionPos.oMember.get_lProp("JournalID", 0));
                        oJournalPos.oMember.set_Prop("SessionPosID"          , oSessionPos.oMember.get_lProp("PosID"    , 0));
                        oJournalPos.oMember.set_Prop("DivisionNr"            , oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oJournalPos.oMember.set_Prop("JournalPosType"        , 9);
                        oJournalPos.oMember.set_Prop("OpenItemID"            , 0);
                        oJournalPos.oMember.set_Prop("OpenItemTaxKey"        , lTaxKey);
                        oJournalPos.oMember.set_Prop("OpenItemPayment"       , oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));
                        oJournalPos.oMember.set_Prop("BookingDate"           , oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("BookingPeriod"         , oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oJournalPos.oMember.set_Prop("BookingText"           , oSessionPos.oMember.get_sProp("BookingText", ""));
                        oJournalPos.oMember.set_Prop("BookingMemo"           , oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate"          , oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("DocumentNumber"        , oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2"       , oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit"              , sCurrUnitLocal);
                        oJournalPos.oMember.set_Prop("ContraAccountType"     , 1);
                        oJournalPos.oMember.set_Prop("ContraAccountID"       , lTaxDebitAccountID);
                        oJournalPos.oMember.set_Prop("AccountType"           , 1);
                        oJournalPos.oMember.set_Prop("AccountID"             , lTaxCreditAccountID);
                        oJournalPos.oMember.set_Prop("DebitAmount"           , cTaxAmount);
                        oJournalPos.oMember.set_Prop("DebitAmountInternal"   , cTaxAmountInternal);
                        // If this save fails, the type 8 line saved just before stays in place
                        // while the method returns false.
                        if (!oJournalPos.bSave(oClientInfo))
                        {
                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                            return false;
                        }
                    }
                }
                else
                {
                    //Zahlung mit mehreren Konten bucht Umsatzsteuer wieder auf
                    //---------------------------------------------------------

                    foreach (SessionPosSplit oItem in oSessionPos.oSplits)
                    {
                        // Resetting per split matters because a split without a positive key skips
                        // the amount reads. Without the reset it would reuse the previous split's
                        // tax amounts and account IDs.
                        cTaxAmountInternal = 0;
                        cTaxAmount = 0;
                        // In split mode the tax key and tax amounts are read from each split,
                        // while division, booking date and all header fields still come from the
                        // parent session position.
                        lTaxKey = oItem.oMember.get_lProp("TaxKey", 0);
                        if (lTaxKey > 0)
                        {
                            cTaxAmountInternal = oItem.oMember.get_cProp("TaxAmountInternal", 0);
                            cTaxAmount = oItem.oMember.get_cProp("TaxAmount", 0);
                        }

                        // Lookups run per split, so the default accounts can differ by tax key
                        // within one payment. A lookup failure on a later split returns false
                        // after earlier splits' lines are already saved.
                        if (cTaxAmountInternal != 0)
                        {
                            //UmSt wieder aufbuchen
                            lTaxDebitAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                    wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVAT,
                                                                                    lTaxKey,
                                                                                    oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                    oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            // Same not-found rule as the no-split path: account ID 0 ends the
                            // method with the tax key in the message.
                            if (lTaxDebitAccountID == 0)
                            {
                                sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                                sErr = sTmp;
                                return false;
                            }

                            lTaxCreditAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                     wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATNotDue,
                                                                                     lTaxKey,
                                                                                     oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                     oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            if (lTaxCreditAccountID == 0)
                            {
                                sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto nicht fällig für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                                sErr = sTmp;
                                return false;
                            }
                        }
                        else
                        {
                            // As in the no-split sales path, a zero tax amount with a positive key
                            // still leads to both lines being written, with -1 IDs and zero
                            // amounts.
                            lTaxDebitAccountID = -1;
                            lTaxCreditAccountID = -1;
                        }

                        if (lTaxKey > 0)
                        {
                            // The open item payment for a split starts from that split's own
                            // internal booking amount rather than the whole payment's amount.
                            decimal cAmountInternal = oItem.oMember.get_cProp("BookingAmountInternal", 0);
                            // When the parent marks split amounts as net, the split's internal tax
                            // is added to get a gross figure. Example: split amount 100 and tax 19
                            // give 119. Without the flag the split amount is used as is.
                            if (oSessionPos.oMember.get_bProp("BookingSplitNet", false))
                                cAmountInternal += cTaxAmountInternal;

                            // Same type 8 line as in the no-split path, but with this split's key,
                            // tax amounts and derived payment amount.
                            oJournalPos = new JournalPos();
                            oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                            oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                            oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                            oJournalPos.oMember.set_Prop("JournalPosType", 8);
                            oJournalPos.oMember.set_Prop("OpenItemID", 0);
                            oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                            oJournalPos.oMember.set_Prop("OpenItemPayment", cAmountInternal);
                            oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                            oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                            oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                            oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                            oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                            oJournalPos.oMember.set_Prop("CurrUnit", sCurrUnitLocal);
                            oJournalPos.oMember.set_Prop("ContraAccountType", 1);
                            oJournalPos.oMember.set_Prop("ContraAccountID", lTaxCreditAccountID);
                            oJournalPos.oMember.set_Prop("AccountType", 1);
                            oJournalPos.oMember.set_Prop("AccountID", lTaxDebitAccountID);
                            oJournalPos.oMember.set_Prop("CreditAmount", cTaxAmount);
                            oJournalPos.oMember.set_Prop("CreditAmountInternal", cTaxAmountInternal);
                            // A failed save stops the whole loop, so splits after this one are not
                            // processed.
                            if (!oJournalPos.bSave(oClientInfo))
                            {
                                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                return false;
                            }

                            // Mirrored type 9 line for the split: the accounts swap and the tax
                            // moves to the debit side, keeping the two lines of each split equal
                            // in amount.
                            oJournalPos = new JournalPos();
                            oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                            oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                            oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                            oJournalPos.oMember.set_Prop("JournalPosType", 9);
                            oJournalPos.oMember.set_Prop("OpenItemID", 0);
                            oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                            oJournalPos.oMember.set_Prop("OpenItemPayment", cAmountInternal);
                            oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                            oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                            oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                            oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                            oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                            oJournalPos.oMember.set_Prop("CurrUnit", sCurrUnitLocal);
                            oJournalPos.oMember.set_Prop("ContraAccountType", 1);
                            oJournalPos.oMember.set_Prop("ContraAccountID", lTaxDebitAccountID);
                            oJournalPos.oMember.set_Prop("AccountType", 1);
                            oJournalPos.oMember.set_Prop("AccountID", lTaxCreditAccountID);
                            oJournalPos.oMember.set_Prop("DebitAmount", cTaxAmount);
                            oJournalPos.oMember.set_Prop("DebitAmountInternal", cTaxAmountInternal);
                            // If this save fails, the split's type 8 line, and any lines of
                            // earlier splits, are already saved when false is returned.
                            if (!oJournalPos.bSave(oClientInfo))
                            {
                                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                return false;
                            }
                        }
                    }
                }
                #endregion "Umsatzsteuer bei der Zahlung wieder aufbuchen"
            }
            else
            {
                #region "Vorsteuer bei der Zahlung wieder aufbuchen"

                // Purchase VAT with no splits again reads key and amounts from the session
                // position. Posting, however, is nested inside the non-zero amount block.
                if (oSessionPos.oSplits.lCount() == 0)
                {
                    //Zahlung bucht Vorsteuer wieder auf
                    cTaxAmountInternal = 0;
                    cTaxAmount = 0;
                    lTaxKey = oSessionPos.oMember.get_lProp("TaxKey", 0);
                    if (lTaxKey > 0)
                    {
                        cTaxAmountInternal = oSessionPos.oMember.get_cProp("TaxAmountInternal", 0);
                        cTaxAmount = oSessionPos.oMember.get_cProp("TaxAmount", 0);
                    }

                    // Only a non-zero internal tax amount leads to lookups and postings. A zero
                    // amount in this path writes nothing and falls through to return true.
                    if (cTaxAmountInternal != 0)
                    {
                        //VorSt wieder aufbuchen
                        lTaxDebitAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVAT,
                                                                                lTaxKey,
                                                                                oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        // Account ID 0 means the regular purchase VAT account was not found. The
                        // error text carries the tax key in place of $1.
                        if (lTaxDebitAccountID == 0)
                        {
                            sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                            sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                            sErr = sTmp;
                            return false;
                        }

                        lTaxCreditAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                 wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATNotDue,
                                                                                 lTaxKey,
                                                                                 oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                 oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        // Failure to find the not-due purchase account returns before any line of
                        // this pair is saved.
                        if (lTaxCreditAccountID == 0)
                        {
                            sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto nicht fällig für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                            sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                            sErr = sTmp;
                            return false;
                        }

                        // Type 10 line for purchase VAT: the regular purchase VAT account is the
                        // posting account with the not-due account as contra. Unlike the sales
                        // type 8 line, it is debited rather than credited.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID"             , oSessionPos.oMember.get_lProp("JournalID", 0));
                        oJournalPos.oMember.set_Prop("SessionPosID"          , oSessionPos.oMember.get_lProp("PosID"    , 0));
                        oJournalPos.oMember.set_Prop("DivisionNr"            , oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oJournalPos.oMember.set_Prop("JournalPosType"        , 10);
                        oJournalPos.oMember.set_Prop("OpenItemID"            , 0);
                        oJournalPos.oMember.set_Prop("OpenItemTaxKey"        , lTaxKey);
                        // The full internal booking amount of the payment is stored as the open
                        // item payment, the same as in the sales no-split path.
                        oJournalPos.oMember.set_Prop("OpenItemPayment"       , oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));
                        oJournalPos.oMember.set_Prop("BookingDate"           , oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("BookingPeriod"         , oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oJournalPos.oMember.set_Prop("BookingText"           , oSessionPos.oMember.get_sProp("BookingText", ""));
                        oJournalPos.oMember.set_Prop("BookingMemo"           , oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate"          , oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("DocumentNumber"        , oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2"       , oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit"              , sCurrUnitLocal);
                        oJournalPos.oMember.set_Prop("ContraAccountType"     , 1);
                        oJournalPos.oMember.set_Prop("ContraAccountID"       , lTaxCreditAccountID);
                        oJournalPos.oMember.set_Prop("AccountType"           , 1);
                        oJournalPos.oMember.set_Prop("AccountID"             , lTaxDebitAccountID);
                        // The purchase VAT account is debited with the tax amount in both
                        // currencies, the reverse side of the sales path.
                        oJournalPos.oMember.set_Prop("DebitAmount"           , cTaxAmount);
                        oJournalPos.oMember.set_Prop("DebitAmountInternal"   , cTaxAmountInternal);
                        // A failed save returns false with the translated message before the
                        // second line is attempted.
                        if (!oJournalPos.bSave(oClientInfo))
                        {
                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                            return false;
                        }

                        // Type 11 line mirrors type 10. The not-due account becomes the posting
                        // account, with the purchase VAT account as contra, and it is credited
                        // with the same amounts.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID"             , oSessionPos.oMember.get_lProp("JournalID", 0));
                        oJournalPos.oMember.set_Prop("SessionPosID"          , oSessionPos.oMember.get_lProp("PosID"    , 0));
                        oJournalPos.oMember.set_Prop("DivisionNr"            , oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oJournalPos.oMember.set_Prop("JournalPosType"        , 11);
                        oJournalPos.oMember.set_Prop("OpenItemID"            , 0);
                        oJournalPos.oMember.set_Prop("OpenItemTaxKey"        , lTaxKey);
                        oJournalPos.oMember.set_Prop("OpenItemPayment"       , oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));
                        oJournalPos.oMember.set_Prop("BookingDate"           , oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("BookingPeriod"         , oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oJournalPos.oMember.set_Prop("BookingText"           , oSessionPos.oMember.get_sProp("BookingText", ""));
                        oJournalPos.oMember.set_Prop("BookingMemo"           , oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate"          , oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                        oJournalPos.oMember.set_Prop("DocumentNumber"        , oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2"       , oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit"              , sCurrUnitLocal);
                        oJournalPos.oMember.set_Prop("ContraAccountType"     , 1);
                        oJournalPos.oMember.set_Prop("ContraAccountID"       , lTaxDebitAccountID);
                        oJournalPos.oMember.set_Prop("AccountType"           , 1);
                        oJournalPos.oMember.set_Prop("AccountID"             , lTaxCreditAccountID);
                        oJournalPos.oMember.set_Prop("CreditAmount"          , cTaxAmount);
                        oJournalPos.oMember.set_Prop("CreditAmountInternal"  , cTaxAmountInternal);
                        // If this save fails, the type 10 line is already saved when false is
                        // returned.
                        if (!oJournalPos.bSave(oClientInfo))
                        {
                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                            return false;
                        }
                    }
                }
                else
                {
                    //Zahlung mit mehreren Konten bucht Vorsteuer wieder auf
                    //------------------------------------------------------

                    foreach (SessionPosSplit oItem in oSessionPos.oSplits)
                    {
                        // Per-split reset so a split without a positive key cannot reuse the
                        // previous split's amounts.
                        cTaxAmountInternal = 0;
                        cTaxAmount = 0;
                        // Each split supplies its own tax key and tax amounts, while the header
                        // values still come from the parent position.
                        lTaxKey = oItem.oMember.get_lProp("TaxKey", 0);
                        if (lTaxKey > 0)
                        {
                            cTaxAmountInternal = oItem.oMember.get_cProp("TaxAmountInternal", 0);
                            cTaxAmount = oItem.oMember.get_cProp("TaxAmount", 0);
                        }

                        // As in the purchase no-split path, everything for the split, including
                        // the payment amount calculation and both saves, happens only when the
                        // internal tax amount is non-zero. Zero-tax splits are skipped.
                        if (cTaxAmountInternal != 0)
                        {
                            //VorSt wieder aufbuchen
                            lTaxDebitAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                    wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVAT,
                                                                                    lTaxKey,
                                                                                    oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                    oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            // Account ID 0 for any split aborts the whole method, even if earlier
                            // splits were already posted.
                            if (lTaxDebitAccountID == 0)
                            {
                                sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                                sErr = sTmp;
                                return false;
                            }

                            lTaxCreditAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                     wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATNotDue,
                                                                                     lTaxKey,
                                                                                     oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                     oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            if (lTaxCreditAccountID == 0)
                            {
                                sTmp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto nicht fällig für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                sTmp = StringFunctions.Replace(sTmp, "$1", lTaxKey.ToString(), true);
                                sErr = sTmp;
                                return false;
                            }

                            // Same gross-up rule as the sales split path: with BookingSplitNet
                            // set, split amount 200 and tax 38 give an open item payment of 238.
                            decimal cAmountInternal = oItem.oMember.get_cProp("BookingAmountInternal", 0);
                            if (oSessionPos.oMember.get_bProp("BookingSplitNet", false))
                                cAmountInternal += cTaxAmountInternal;

                            // Type 10 debit line for this split on the regular purchase VAT
                            // account.
                            oJournalPos = new JournalPos();
                            oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                            oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                            oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                            oJournalPos.oMember.set_Prop("JournalPosType", 10);
                            oJournalPos.oMember.set_Prop("OpenItemID", 0);
                            oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                            oJournalPos.oMember.set_Prop("OpenItemPayment", cAmountInternal);
                            oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                            oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                            oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                            oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                            oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                            oJournalPos.oMember.set_Prop("CurrUnit", sCurrUnitLocal);
                            oJournalPos.oMember.set_Prop("ContraAccountType", 1);
                            oJournalPos.oMember.set_Prop("ContraAccountID", lTaxCreditAccountID);
                            oJournalPos.oMember.set_Prop("AccountType", 1);
                            oJournalPos.oMember.set_Prop("AccountID", lTaxDebitAccountID);
                            oJournalPos.oMember.set_Prop("DebitAmount", cTaxAmount);
                            oJournalPos.oMember.set_Prop("DebitAmountInternal", cTaxAmountInternal);
                            // A failed save ends the loop with false. Lines from earlier splits
                            // remain saved.
                            if (!oJournalPos.bSave(oClientInfo))
                            {
                                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                return false;
                            }

                            // Type 11 credit line for this split on the not-due account, mirroring
                            // the previous line's amounts and swapping the accounts.
                            oJournalPos = new JournalPos();
                            oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                            oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                            oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                            oJournalPos.oMember.set_Prop("JournalPosType", 11);
                            oJournalPos.oMember.set_Prop("OpenItemID", 0);
                            oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                            oJournalPos.oMember.set_Prop("OpenItemPayment", cAmountInternal);
                            oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                            oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                            oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                            oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime()));
                            oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                            oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                            oJournalPos.oMember.set_Prop("CurrUnit", sCurrUnitLocal);
                            oJournalPos.oMember.set_Prop("ContraAccountType", 1);
                            oJournalPos.oMember.set_Prop("ContraAccountID", lTaxDebitAccountID);
                            oJournalPos.oMember.set_Prop("AccountType", 1);
                            oJournalPos.oMember.set_Prop("AccountID", lTaxCreditAccountID);
                            oJournalPos.oMember.set_Prop("CreditAmount", cTaxAmount);
                            oJournalPos.oMember.set_Prop("CreditAmountInternal", cTaxAmountInternal);
                            // If this save fails, the split's type 10 line and all earlier splits'
                            // lines stay saved while false is returned.
                            if (!oJournalPos.bSave(oClientInfo))
                            {
                                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                return false;
                            }
                        }
                    }
                }
                #endregion "Vorsteuer bei der Zahlung wieder aufbuchen"
            }

            // Reached after all required lines were saved, or when the taken path had nothing to
            // write, such as a zero tax amount in the purchase no-split path.
            return true;
        }
        #endregion

    }

}
