/*
 * Builds the main debit journal line or lines for one session position and the tax rows that go
 * with them. The method takes one of two paths. If the debit side is a debitor with account 0,
 * each split with a nonzero amount gets its own JournalPos on the split's account. Otherwise a
 * single JournalPos is written from the session position's own accounts and amounts. In both
 * paths, a credit tax direction with a tax key adds JournalPosTax rows tied to a saved journal
 * line by its PosID. The PosID of the first written journal line is stored back on the session
 * position under the temporary property "tmpFirstJournalPos", and on each split in the split path.
 */
using System;
using System.Dynamic;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;


namespace dorrador.TalsaLor.Accounting.Main
{
    public partial class BookingMain
    {
        /// <summary>
        /// Returns true when every row it tries to save is saved, and false as soon as a save
        /// reports failure. Rows saved before that failure are not touched again here. oClientInfo
        /// is passed to every save, tax lookup, currency lookup and rounding call. sErr is not
        /// written by this method.
        /// </summary>
        private static bool mbWriteMainDebitLine(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
        {
            JournalPos oJournalPos;
            JournalPosTax oJournalPosTax;
            bool bRet;
            // Reassigned from the relevant tax key right before each use, so its value from an
            // earlier split never decides anything for a later one.
            int lTaxCalculation = 0;

            // A prepayment invoice is detected by a bit test on the session position flags, so
            // other bits set alongside it do not matter. When true, every tax row written below
            // gets PrePayment set to -1.
            bool bPrePayment = false;
            if ((oSessionPos.oMember.get_lProp(SessionPos.sSessionPosFlags, 0) & (Convert.ToInt32(wfEnumSessionPosFlags.wfEnumSessionPosFlagPrePaymentInvoice))) != 0) bPrePayment = true;

            //Einzelposten pro Split
            if (oSessionPos.oMember.get_lProp(SessionPos.sDebitAccountType, 0) == Convert.ToInt32(wfEnumAccountTypes.wfEnumAccountTypeDebitor) && oSessionPos.oMember.get_lProp(SessionPos.sDebitAccount, 0) == 0)
            {
                // Split path: the session position has a debitor type with account 0, so the
                // debitor accounts come from the splits. Splits with a zero booking amount are
                // skipped entirely: they get no journal line, no tax row and no
                // tmpFirstJournalPos. With no splits, or only zero splits, nothing is written and
                // the method still returns true.
                foreach (SessionPosSplit oSessionPosSplit in oSessionPos.oSplits)
                {
                    //Buchungsbetrag = 0 ?
                    if (oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero) != decimal.Zero)
                    {
                        // A fresh JournalPos is created for every split that is booked, so no
                        // property carries over from the previous split.
                        oJournalPos = new JournalPos();

                        // The journal text joins the session text and the split text, with a space
                        // only when both are non-empty, and is then cut with Left(200). For
                        // example, "Rent" and "March" give "Rent March", while "" and "March" give
                        // "March".
                        string sBookingText = oSessionPos.oMember.get_sProp(SessionPos.sBookingText, "");
                        if ((sBookingText.bIsNotNullOrEmpty()) && (oSessionPosSplit.oMember.get_sProp(SessionPosSplit.sSplitBookingText, "").bIsNotNullOrEmpty())) sBookingText += " ";
                        sBookingText += oSessionPosSplit.oMember.get_sProp(SessionPosSplit.sSplitBookingText, "");
                        sBookingText = sBookingText.Left(200);

                        // Journal, session position, division, dates, period, document numbers,
                        // currency unit and rate are copied from the session position, so all
                        // split lines of one position share them.
                        oJournalPos.oMember.set_Prop(JournalPos.sJournalID, oSessionPos.oMember.get_lProp(SessionPos.sJournalID, 0));
                        oJournalPos.oMember.set_Prop(JournalPos.sSessionPosID, oSessionPos.oMember.get_lProp(SessionPos.sPosID, 0));
                        oJournalPos.oMember.set_Prop(JournalPos.sDivisionNr, oSessionPos.oMember.get_lProp(SessionPos.sDivisionNr, 0));
                        oJournalPos.oMember.set_Prop(JournalPos.sJournalPosType, Convert.ToInt32(wfEnumJournalPosTypes.wfEnumJournalPosTypeMainDebitLine));
                        oJournalPos.oMember.set_Prop(JournalPos.sBookingDate, oSessionPos.oMember.get_dtProp(SessionPos.sBookingDate, new DateTime(0)));
                        oJournalPos.oMember.set_Prop(JournalPos.sBookingPeriod, oSessionPos.oMember.get_lProp(SessionPos.sBookingPeriod, 0));
                        // The account type is fixed to debitor and the account comes from the
                        // split. The contra side is the session position's credit side.
                        oJournalPos.oMember.set_Prop(JournalPos.sAccountType, Convert.ToInt32(wfEnumAccountTypes.wfEnumAccountTypeDebitor));
                        oJournalPos.oMember.set_Prop(JournalPos.sAccountID, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sAccountID, 0));
                        oJournalPos.oMember.set_Prop(JournalPos.sContraAccountType, oSessionPos.oMember.get_lProp(SessionPos.sCreditAccountType, 0));
                        oJournalPos.oMember.set_Prop(JournalPos.sContraAccountID, oSessionPos.oMember.get_lProp(SessionPos.sCreditAccount, 0));
                        oJournalPos.oMember.set_Prop(JournalPos.sBookingText, sBookingText);
                        oJournalPos.oMember.set_Prop(JournalPos.sBookingMemo, oSessionPos.oMember.get_sProp(SessionPos.sBookingMemo, ""));
                        oJournalPos.oMember.set_Prop(JournalPos.sDocumentDate, oSessionPos.oMember.get_dtProp(SessionPos.sDocumentDate, new DateTime(0)));
                        oJournalPos.oMember.set_Prop(JournalPos.sDocumentNumber, oSessionPos.oMember.get_sProp(SessionPos.sDocumentNumber, ""));
                        oJournalPos.oMember.set_Prop(JournalPos.sDocumentNumber2, oSessionPos.oMember.get_sProp(SessionPos.sDocumentNumber2, ""));
                        oJournalPos.oMember.set_Prop(JournalPos.sEUTriangularTrade, oSessionPos.oMember.get_sProp(SessionPos.sEUTriangularTrade, ""));
                        oJournalPos.oMember.set_Prop(JournalPos.sCurrUnit, oSessionPos.oMember.get_sProp(SessionPos.sCurrUnit, ""));
                        oJournalPos.oMember.set_Prop(JournalPos.sCurrRate, oSessionPos.oMember.get_dProp(SessionPos.sCurrRate, 0.0));

                        // Tax type and tax key are written to the line only in the credit tax
                        // direction. The tax type comes from the session position and the key from
                        // the split. In any other direction both stay unset.
                        if (oSessionPos.oMember.get_lProp(SessionPos.sTaxDirection, 0) == Convert.ToInt32(wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit))
                        {
                            oJournalPos.oMember.set_Prop(JournalPos.sTaxType, oSessionPos.oMember.get_lProp(SessionPos.sTaxType, 0));
                            oJournalPos.oMember.set_Prop(JournalPos.sTaxKey, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0));
                        }

                        // Amount rules per split. With BookingSplitNet set, booking 100 and tax 19
                        // give a debit of 100 in the debit direction and 119 otherwise. Without
                        // it, booking 119 and tax 19 give 100 in the debit direction and 119
                        // otherwise. Any direction other than debit also stores the split's tax
                        // amount on the line.
                        if (oSessionPos.oMember.get_bProp(SessionPos.sBookingSplitNet, false))
                        {
                            if (oSessionPos.oMember.get_lProp(SessionPos.sTaxDirection, 0) == Convert.ToInt32(wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit))
                            {
                                // Internal amounts always follow the same formula as the
                                // document-currency amounts, using the Internal fields of the
                                // split.
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero));
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero));
                            }
                            else
                            {
                                // Net booking in a non-debit direction: the debit becomes booking
                                // plus tax, so the line carries the gross.
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero) + oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmount, decimal.Zero));
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero) + oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmountInternal, decimal.Zero));

                                oJournalPos.oMember.set_Prop(JournalPos.sTaxAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmount, decimal.Zero));
                                oJournalPos.oMember.set_Prop(JournalPos.sTaxAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmountInternal, decimal.Zero));
                            }
                        }
                        else
                        {
                            if (oSessionPos.oMember.get_lProp(SessionPos.sTaxDirection, 0) == Convert.ToInt32(wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit))
                            {
                                // Gross booking in the debit direction: the tax is taken out, so
                                // the line carries the net.
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero) - oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmount, decimal.Zero));
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero) - oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmountInternal, decimal.Zero));
                            }
                            else
                            {
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero));
                                oJournalPos.oMember.set_Prop(JournalPos.sDebitAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero));

                                oJournalPos.oMember.set_Prop(JournalPos.sTaxAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmount, decimal.Zero));
                                oJournalPos.oMember.set_Prop(JournalPos.sTaxAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmountInternal, decimal.Zero));
                            }
                        }

                        //Auflaufposten
                        if (oSessionPos.oMember.get_bProp(SessionPos.sBalanceCarry, false))
                        {
                            // For a balance-carry booking, the debit amounts just computed are
                            // moved into the BalanceCarry fields and the debit properties are
                            // removed. This must stay after the amount block because it reads
                            // those values. Tax amounts are left on the line.
                            oJournalPos.oMember.set_Prop(JournalPos.sBalanceCarry, oJournalPos.oMember.get_cProp(JournalPos.sDebitAmount, decimal.Zero));
                            oJournalPos.oMember.set_Prop(JournalPos.sBalanceCarryInternal, oJournalPos.oMember.get_cProp(JournalPos.sDebitAmountInternal, decimal.Zero));
                            oJournalPos.oMember.gbRemoveProperty(JournalPos.sDebitAmount);
                            oJournalPos.oMember.gbRemoveProperty(JournalPos.sDebitAmountInternal);
                        }

                        // The save result is kept in bRet and checked only after this split's tax
                        // rows have been handled.
                        bRet = oJournalPos.bSave(oClientInfo);

                        // Only the first booked split sets the session position's
                        // tmpFirstJournalPos, because later splits find it already nonzero. If the
                        // property is already nonzero when the method starts, no split overwrites
                        // it.
                        if (oSessionPos.oMember.get_lProp("tmpFirstJournalPos", 0) == 0)
                            oSessionPos.oMember.set_Prop("tmpFirstJournalPos", oJournalPos.oMember.get_lProp(JournalPos.sPosID, 0));

                        // Every booked split records the PosID of its own journal line.
                        oSessionPosSplit.oMember.set_Prop("tmpFirstJournalPos", oJournalPos.oMember.get_lProp(JournalPos.sPosID, 0));

                        //Steuer
                        if (oSessionPos.oMember.get_lProp(SessionPos.sTaxDirection, 0) == Convert.ToInt32(wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
                            && oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0) != 0)
                        {
                            // Tax rows for this split need the credit tax direction and a nonzero
                            // split tax key. The calculation mode is looked up for that key.
                            lTaxCalculation = Tax.glGetTaxCalculation(oClientInfo, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0));

                            oJournalPosTax = new JournalPosTax();
                            // The tax row is linked through the journal line's PosID, read only
                            // after the line's bSave.
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sJournalPosID, oJournalPos.oMember.get_lProp(JournalPos.sPosID, 0));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sSessionPosID, oJournalPos.oMember.get_lProp(JournalPos.sSessionPosID, 0));
                            // SplitPosID is 0 here because the journal line this row belongs to
                            // already exists per split.
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sSplitPosID, 0);

                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxType, oJournalPos.oMember.get_lProp(JournalPos.sTaxType, 0));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxKey, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0));

                            // Tax comes from the split. Net and gross both start at the split's
                            // booking amount, and exactly one of them is adjusted next.
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmount, decimal.Zero));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmountInternal, decimal.Zero));

                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero));

                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero));

                            // With BookingSplitNet the booking amount is net, so the gross adds
                            // the tax: 100 and 19 give net 100 and gross 119. Otherwise the
                            // booking amount is gross, so the net subtracts the tax: 119 and 19
                            // give net 100 and gross 119.
                            if (oSessionPos.oMember.get_bProp(SessionPos.sBookingSplitNet, false))
                            {
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmount, decimal.Zero) + oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmountInternal, decimal.Zero) + oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));
                            }
                            else
                            {
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmount, decimal.Zero) - oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmountInternal, decimal.Zero) - oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));
                            }

                            //Ist-Besteuert: Steuer neu berechnen
                            if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn)
                            {
                                // In gross-on mode the tax is recomputed from the split's booking
                                // amount through Tax.gcGetTaxValue2. It is rounded in the session
                                // currency unit, and the internal tax in the internal currency
                                // unit of the booking period. Net and gross keep the values set
                                // above.
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, Currencies.gcCurrRound(oClientInfo, Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0), oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero), true, true), oSessionPos.oMember.get_sProp(SessionPos.sCurrUnit, ""))); //Bruttoausgabe //GrossAmount
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, Currencies.gcCurrRound(oClientInfo, Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0), oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero), true, true), Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp(SessionPos.sBookingPeriod, 0)))); //Bruttoausgabe //GrossAmount
                            }

                            // The prepayment mark is set before the first save, so the saved row
                            // carries it.
                            if (bPrePayment) oJournalPosTax.oMember.set_Prop(JournalPosTax.sPrePayment, -1);

                            // A failed tax save returns false at once, before the journal line's
                            // own save result is looked at.
                            if (!oJournalPosTax.bSave(oClientInfo)) return (false);

                            //Differenzbesteuerung? für jeden MWSt-Satz = 0 zwei Steuerposten erzeugen 0=0%+10%
                            if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn
                                && oJournalPosTax.oMember.get_lProp(JournalPosTax.sTaxType, 0) == (int)wfEnumTaxTypes.wfEnumTaxTypeSales)
                            {
                                // In gross-on mode with sales tax, the same object is saved again
                                // as purchase tax with every amount negated. For example, tax 19,
                                // net 100 and gross 119 become -19, -100 and -119. This second
                                // save happens only after the sales row was saved successfully.
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxType, (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));

                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmountInternal, decimal.Zero));

                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmountInternal, decimal.Zero));

                                if (bPrePayment) oJournalPosTax.oMember.set_Prop(JournalPosTax.sPrePayment, -1);

                                if (!oJournalPosTax.bSave(oClientInfo)) return false;
                            }
                        }
                        // A failed save of this split's journal line stops the loop here, so later
                        // splits are not booked.
                        if (!bRet) return (false);
                    }
                }
                // Reached when every booked split and its tax rows were saved.
                return (true);
            }
            else
            {
                // Single-line path: one JournalPos built from the session position's own debit
                // account and type.
                oJournalPos = new JournalPos();

                oJournalPos.oMember.set_Prop(JournalPos.sJournalID, oSessionPos.oMember.get_lProp(SessionPos.sJournalID, 0));
                oJournalPos.oMember.set_Prop(JournalPos.sSessionPosID, oSessionPos.oMember.get_lProp(SessionPos.sPosID, 0));
                oJournalPos.oMember.set_Prop(JournalPos.sDivisionNr, oSessionPos.oMember.get_lProp(SessionPos.sDivisionNr, 0));
                oJournalPos.oMember.set_Prop(JournalPos.sJournalPosType, Convert.ToInt32(wfEnumJournalPosTypes.wfEnumJournalPosTypeMainDebitLine));
                oJournalPos.oMember.set_Prop(JournalPos.sBookingDate, oSessionPos.oMember.get_dtProp(SessionPos.sBookingDate, new DateTime(0)));
                oJournalPos.oMember.set_Prop(JournalPos.sBookingPeriod, oSessionPos.oMember.get_lProp(SessionPos.sBookingPeriod, 0));
                // Account type and account come from the session position's debit side, the contra
                // side from its credit side.
                oJournalPos.oMember.set_Prop(JournalPos.sAccountType, oSessionPos.oMember.get_lProp(SessionPos.sDebitAccountType, 0));
                oJournalPos.oMember.set_Prop(JournalPos.sAccountID, oSessionPos.oMember.get_lProp(SessionPos.sDebitAccount, 0));
                oJournalPos.oMember.set_Prop(JournalPos.sContraAccountType, oSessionPos.oMember.get_lProp(SessionPos.sCreditAccountType, 0));
                oJournalPos.oMember.set_Prop(JournalPos.sContraAccountID, oSessionPos.oMember.get_lProp(SessionPos.sCreditAccount, 0));
                // The session booking text is copied as it is, without the split text and without
                // the Left(200) cut used in the split path.
                oJournalPos.oMember.set_Prop(JournalPos.sBookingText, oSessionPos.oMember.get_sProp(SessionPos.sBookingText, ""));
                oJournalPos.oMember.set_Prop(JournalPos.sBookingMemo, oSessionPos.oMember.get_sProp(SessionPos.sBookingMemo, ""));
                oJournalPos.oMember.set_Prop(JournalPos.sDocumentDate, oSessionPos.oMember.get_dtProp(SessionPos.sDocumentDate, new DateTime(0)));
                oJournalPos.oMember.set_Prop(JournalPos.sDocumentNumber, oSessionPos.oMember.get_sProp(SessionPos.sDocumentNumber, ""));
                oJournalPos.oMember.set_Prop(JournalPos.sDocumentNumber2, oSessionPos.oMember.get_sProp(SessionPos.sDocumentNumber2, ""));
                oJournalPos.oMember.set_Prop(JournalPos.sEUTriangularTrade, oSessionPos.oMember.get_sProp(SessionPos.sEUTriangularTrade, ""));
                oJournalPos.oMember.set_Prop(JournalPos.sCurrUnit, oSessionPos.oMember.get_sProp(SessionPos.sCurrUnit, ""));
                oJournalPos.oMember.set_Prop(JournalPos.sCurrRate, oSessionPos.oMember.get_dProp(SessionPos.sCurrRate, 0.0));

                // As in the split path, tax type and key are set only in the credit direction, but
                // here both come from the session position.
                if (oSessionPos.oMember.get_lProp(SessionPos.sTaxDirection, 0) == Convert.ToInt32(wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit))
                {
                    oJournalPos.oMember.set_Prop(JournalPos.sTaxType, oSessionPos.oMember.get_lProp(SessionPos.sTaxType, 0));
                    oJournalPos.oMember.set_Prop(JournalPos.sTaxKey, oSessionPos.oMember.get_lProp(SessionPos.sTaxKey, 0));
                }

                // This path ignores BookingSplitNet. The debit direction books booking minus tax,
                // for example 119 and 19 give 100. Any other direction books the full booking
                // amount and stores the tax amount on the line.
                if (oSessionPos.oMember.get_lProp(SessionPos.sTaxDirection, 0) == Convert.ToInt32(wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit))
                {
                    oJournalPos.oMember.set_Prop(JournalPos.sDebitAmount, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmount, decimal.Zero) - oSessionPos.oMember.get_cProp(SessionPos.sTaxAmount, decimal.Zero));
                    oJournalPos.oMember.set_Prop(JournalPos.sDebitAmountInternal, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmountInternal, decimal.Zero) - oSessionPos.oMember.get_cProp(SessionPos.sTaxAmountInternal, decimal.Zero));
                }
                else
                {
                    oJournalPos.oMember.set_Prop(JournalPos.sDebitAmount, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmount, decimal.Zero));
                    oJournalPos.oMember.set_Prop(JournalPos.sDebitAmountInternal, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmountInternal, decimal.Zero));

                    oJournalPos.oMember.set_Prop(JournalPos.sTaxAmount, oSessionPos.oMember.get_cProp(SessionPos.sTaxAmount, decimal.Zero));
                    oJournalPos.oMember.set_Prop(JournalPos.sTaxAmountInternal, oSessionPos.oMember.get_cProp(SessionPos.sTaxAmountInternal, decimal.Zero));
                }

                //Auflaufposten
                if (oSessionPos.oMember.get_bProp(SessionPos.sBalanceCarry, false))
                {
                    // Balance carry moves the debit amounts into the BalanceCarry fields and
                    // removes the debit properties, as in the split path.
                    oJournalPos.oMember.set_Prop(JournalPos.sBalanceCarry, oJournalPos.oMember.get_cProp(JournalPos.sDebitAmount, decimal.Zero));
                    oJournalPos.oMember.set_Prop(JournalPos.sBalanceCarryInternal, oJournalPos.oMember.get_cProp(JournalPos.sDebitAmountInternal, decimal.Zero));
                    oJournalPos.oMember.gbRemoveProperty(JournalPos.sDebitAmount);
                    oJournalPos.oMember.gbRemoveProperty(JournalPos.sDebitAmountInternal);
                }

                // The save result is checked right after tmpFirstJournalPos is recorded, before
                // any tax row is written.
                bRet = oJournalPos.bSave(oClientInfo);

                // Set unconditionally, because this path writes exactly one journal line. A line
                // whose save did not assign a PosID gives 0 here.
                oSessionPos.oMember.set_Prop("tmpFirstJournalPos", oJournalPos.oMember.get_lProp(JournalPos.sPosID, 0));

                // A failed journal save ends the method before any tax row exists for this line.
                if (!bRet) return (false);

                //MIT Steuer
                if (oSessionPos.oMember.get_lProp(SessionPos.sTaxDirection, 0) == Convert.ToInt32(wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
                    && oJournalPos.oMember.get_lProp(JournalPos.sTaxType, 0) != 0
                    && oJournalPos.oMember.get_lProp(JournalPos.sTaxKey, 0) != 0)
                {

                    //Filiale?
                    if (oSessionPos.oMember.get_lProp(SessionPos.sCreditAccountType, 0) == Convert.ToInt32(wfEnumAccountTypes.wfEnumAccountTypeDebitor)
                        && oSessionPos.oMember.get_lProp(SessionPos.sCreditAccount, 0) == 0)
                    {

                        // Tax rows in this path need the credit direction and a nonzero tax type
                        // and tax key on the journal line. When the credit side is a debitor with
                        // account 0, each qualifying split gets its own tax row, and all of them
                        // are linked to the single journal line.
                        foreach (SessionPosSplit oSessionPosSplit in oSessionPos.oSplits)
                        {
                            //Buchungsbetrag
                            if (oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero) != decimal.Zero
                                && oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0) != 0)
                            {
                                // Splits with a zero booking amount or a zero tax key are skipped.
                                // The calculation mode is looked up per split key.
                                lTaxCalculation = Tax.glGetTaxCalculation(oClientInfo, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0));

                                oJournalPosTax = new JournalPosTax();
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sJournalPosID, oJournalPos.oMember.get_lProp(JournalPos.sPosID, 0));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sSessionPosID, oJournalPos.oMember.get_lProp(JournalPos.sSessionPosID, 0));
                                // Unlike the split path, the split's SplitPosID is recorded,
                                // because several tax rows share one journal line and need to be
                                // told apart.
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sSplitPosID, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sSplitPosID, 0));

                                // The tax type comes from the journal line, which holds the
                                // session position's tax type, and the key from the split.
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxType, oJournalPos.oMember.get_lProp(JournalPos.sTaxType, 0));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxKey, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0));

                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sTaxAmountInternal, decimal.Zero));

                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero));

                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero));
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero));

                                // The same net/gross rule as in the split path: BookingSplitNet
                                // adds tax to get the gross, otherwise tax is subtracted to get
                                // the net.
                                if (oSessionPos.oMember.get_bProp(SessionPos.sBookingSplitNet, false))
                                {
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmount, decimal.Zero) + oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmountInternal, decimal.Zero) + oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));
                                }
                                else
                                {
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmount, decimal.Zero) - oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmountInternal, decimal.Zero) - oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));
                                }

                                //Ist-Besteuert: Steuer neu berechnen
                                if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn)
                                {
                                    // Gross-on mode replaces only the tax amounts, rounded per
                                    // currency unit as in the split path. Net and gross stay as
                                    // set above.
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, Currencies.gcCurrRound(oClientInfo, Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0), oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmount, decimal.Zero), true, true), oSessionPos.oMember.get_sProp(SessionPos.sCurrUnit, ""))); //Bruttoausgabe //GrossAmount
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, Currencies.gcCurrRound(oClientInfo, Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sTaxKey, 0), oSessionPosSplit.oMember.get_cProp(SessionPosSplit.sBookingAmountInternal, decimal.Zero), true, true), Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp(SessionPos.sBookingPeriod, 0)))); //Bruttoausgabe //GrossAmount
                                }

                                // The prepayment mark is applied to each split's tax row before
                                // its save.
                                if (bPrePayment) oJournalPosTax.oMember.set_Prop(JournalPosTax.sPrePayment, -1);

                                // The split flags are compared for equality, not masked, so only a
                                // split whose flags equal SkontoLink exactly marks its tax row
                                // with the SkontoLink flag.
                                if (oSessionPosSplit.oMember.get_lProp(SessionPosSplit.sSplitPosFlags, 0) == (int)wfEnumSessionPosSplitFlags.wfEnumSessionPosSplitFlagSkontoLink)
                                oJournalPosTax.oMember.set_Prop(JournalPosTax.sPosFlags, (int)JournalPosTax.JournalPosTaxFlags.SkontoLink);

                                // Any failed tax save returns false immediately, so later splits
                                // get no tax rows.
                                if (!oJournalPosTax.bSave(oClientInfo)) return (false);

                                //Differenzbesteuerung? für jeden MWSt-Satz = 0 zwei Steuerposten erzeugen 0=0%+10%
                                if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn
                                && oJournalPosTax.oMember.get_lProp(JournalPosTax.sTaxType, 0) == (int)wfEnumTaxTypes.wfEnumTaxTypeSales)
                                {
                                    // The negated purchase copy is saved from the same object, so
                                    // it also keeps the SkontoLink flag and the split link set
                                    // above.
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxType, (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));

                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmount, decimal.Zero));
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmountInternal, decimal.Zero));

                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmount, decimal.Zero));
                                    oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmountInternal, decimal.Zero));

                                    if (bPrePayment) oJournalPosTax.oMember.set_Prop(JournalPosTax.sPrePayment, -1);

                                    if (!oJournalPosTax.bSave(oClientInfo)) return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // One tax row for the whole position, using the session position's tax key
                        // to look up the calculation mode.
                        lTaxCalculation = Tax.glGetTaxCalculation(oClientInfo, oSessionPos.oMember.get_lProp(SessionPos.sTaxKey, 0));

                        oJournalPosTax = new JournalPosTax();
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sJournalPosID, oJournalPos.oMember.get_lProp(JournalPos.sPosID, 0));
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sSessionPosID, oJournalPos.oMember.get_lProp(JournalPos.sSessionPosID, 0));
                        // SplitPosID 0 marks a tax row that is not tied to any split.
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sSplitPosID, 0);

                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxType, oJournalPos.oMember.get_lProp(JournalPos.sTaxType, 0));
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxKey, oJournalPos.oMember.get_lProp(JournalPos.sTaxKey, 0));

                        // Here the booking amount is always treated as gross, whatever
                        // BookingSplitNet says. Booking 119 and tax 19 give net 100 and gross 119.
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, oSessionPos.oMember.get_cProp(SessionPos.sTaxAmount, decimal.Zero));
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, oSessionPos.oMember.get_cProp(SessionPos.sTaxAmountInternal, decimal.Zero));

                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmount, decimal.Zero) - oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmountInternal, decimal.Zero) - oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));

                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmount, decimal.Zero));
                        oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, oSessionPos.oMember.get_cProp(SessionPos.sBookingAmountInternal, decimal.Zero));

                        //Ist-Besteuert: Steuer neu berechnen
                        if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn)
                        {
                            // Gross-on mode recomputes the tax from the session booking amount.
                            // Net remains booking minus the session tax amount set above.
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, Currencies.gcCurrRound(oClientInfo, Tax.gcGetTaxValue2(oClientInfo, oSessionPos.oMember.get_lProp(SessionPos.sTaxKey, 0), oSessionPos.oMember.get_cProp(SessionPos.sBookingAmount, decimal.Zero), true, true), oSessionPos.oMember.get_sProp(SessionPos.sCurrUnit, ""))); //Bruttoausgabe //GrossAmount
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, Currencies.gcCurrRound(oClientInfo, Tax.gcGetTaxValue2(oClientInfo, oSessionPos.oMember.get_lProp(SessionPos.sTaxKey, 0), oSessionPos.oMember.get_cProp(SessionPos.sBookingAmountInternal, decimal.Zero), true, true), Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp(SessionPos.sBookingPeriod, 0)))); //Bruttoausgabe //GrossAmount
                        }

                        // The prepayment mark is applied before the first save, so it is on both
                        // the sales row and any negated copy.
                        if (bPrePayment) oJournalPosTax.oMember.set_Prop(JournalPosTax.sPrePayment, -1);

                        // A failed save of the single tax row ends the method with false.
                        if (!oJournalPosTax.bSave(oClientInfo)) return (false);

                        //Differenzbesteuerung? für jeden MWSt-Satz = 0 zwei Steuerposten erzeugen 0=0%+10%
                        if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn
                            && oJournalPosTax.oMember.get_lProp(JournalPosTax.sTaxType, 0) == (int)wfEnumTaxTypes.wfEnumTaxTypeSales)
                        {
                            // Gross-on sales tax is saved a second time from the same object as
                            // purchase tax with tax, net and gross negated.
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxType, (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmount, decimal.Zero));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sTaxAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sTaxAmountInternal, decimal.Zero));

                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmount, decimal.Zero));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sNetAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sNetAmountInternal, decimal.Zero));

                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmount, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmount, decimal.Zero));
                            oJournalPosTax.oMember.set_Prop(JournalPosTax.sGrossAmountInternal, -oJournalPosTax.oMember.get_cProp(JournalPosTax.sGrossAmountInternal, decimal.Zero));

                            if (bPrePayment) oJournalPosTax.oMember.set_Prop(JournalPosTax.sPrePayment, -1);

                            if (!oJournalPosTax.bSave(oClientInfo)) return false;
                        }
                    }
                }
                // Reached when the journal line and every tax row it needed were saved, or when no
                // tax row was required.
                return (true);
            }
        }
    }
}
