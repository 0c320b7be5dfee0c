/*
 * Turns one booking session position into saved journal lines for its credit side, plus linked tax
 * records and, for some payments, exchange-difference postings. A credit account of type 1 with ID
 * 0 makes the method write one journal line per split with a nonzero amount. Each such line is
 * followed by its tax record and, when flagged, a pair of lines booking the internal-currency
 * difference against a fixed gain or loss account. Any other credit account gets a single journal
 * line built from the position's own totals, then tax records either per split or from the totals.
 * Records are saved as soon as they are built, because tax records take the PosID of the journal
 * line saved before them. A failed save ends the method with false, and records saved earlier are
 * not undone here.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;

using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.Main
{
    public partial class BookingMain
    {
        /// <summary>
        /// Returns true when every needed record was saved. False comes from a failed save or a
        /// missing gain or loss account. sErr is filled only for the missing accounts and for
        /// failed exchange-difference saves, so every other false result leaves it unchanged.
        /// </summary>
        private static bool mbWriteMainCreditLine(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
        {
            // Reused for the main line and the two difference lines of each split; each use starts
            // from a fresh object.
            JournalPos oJournalPos;
            JournalPosTax oJournalPosTax;
            // Tax calculation mode read per tax key. It is compared against taxCalcGrossOn, or
            // against 2 in the totals path, to decide whether tax amounts are recomputed from the
            // gross amount.
            int lTaxCalc;
            bool bPayAmount = false;
            bool bPrePayment = false;

            // Bit 1 of SessionPosFlags marks a prepayment and bit 2 a payment amount; flags 3 set
            // both. The prepayment flag only stamps PrePayment = -1 on tax records. The payment
            // flag turns negative credits into debits and gates exchange differences.
            if ((oSessionPos.oMember.get_lProp("SessionPosFlags", 0) & 1) != 0) bPrePayment = true;
            if ((oSessionPos.oMember.get_lProp("SessionPosFlags", 0) & 2) != 0) bPayAmount = true;

            // A credit account of type 1 with ID 0 sends the credit side through the splits, each
            // split supplying its own AccountID. Any other combination, including other types with
            // ID 0, takes the single-line path below.
            if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 1
                && oSessionPos.oMember.get_lProp("CreditAccount", 0) == 0)
            {
                foreach (SessionPosSplit oSessionPosSplit in oSessionPos.oSplits)
                {
                    // Splits with a zero BookingAmount get no journal line, no tax record and no
                    // exchange difference; a negative amount is still booked.
                    if (oSessionPosSplit.oMember.get_cProp("BookingAmount", 0) != 0)
                    {
                        // A new JournalPos per split. Its PosID, read after the save, links the
                        // tax record and is kept on the split as tmpFirstJournalPos.
                        oJournalPos = new JournalPos();

                        // Joins position text and split text with one space only when both are
                        // non-empty, then cuts the result to 200 characters. For example, 'Rent'
                        // and 'March' give 'Rent March', while an empty split text leaves 'Rent'
                        // with no trailing space.
                        string sBookingText = oSessionPos.oMember.get_sProp("BookingText", "");
                        if (sBookingText.bIsNotNullOrEmpty() && oSessionPosSplit.oMember.get_sProp("SplitBookingText", "").bIsNotNullOrEmpty()) sBookingText += " ";
                        sBookingText += oSessionPosSplit.oMember.get_sProp("SplitBookingText", "");
                        sBookingText = StringFunctions.Left(sBookingText, 200);

                        oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                        // SessionPosID ties every journal line to the position's PosID; the tax
                        // records later copy it from the journal line.
                        oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                        oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        // Tagged as the main credit line; only the exchange-difference lines
                        // further down use other types.
                        oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeMainCreditLine);
                        oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        // Account type is fixed to 1 here because the account ID comes from the
                        // split, not from the position's CreditAccount.
                        oJournalPos.oMember.set_Prop("AccountType", 1);
                        oJournalPos.oMember.set_Prop("AccountID", oSessionPosSplit.oMember.get_lProp("AccountID", 0));
                        // The contra side is the position's debit account for every split, so all
                        // split lines point back to the same counter account.
                        oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("DebitAccountType", 0));
                        oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("DebitAccount", 0));
                        oJournalPos.oMember.set_Prop("BookingText", sBookingText);
                        oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                        // Currency and rate come from the position. The exchange-difference lines
                        // further down carry dRate instead, which can differ when FixCurrAmount is
                        // set.
                        oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0));
                        //Steuer-Eigenschaften nur bei BU-Ausgangssteuer
                        if (oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
                        {
                            // TaxType and TaxKey stay unset for other tax directions. For those
                            // directions the tax record block after the save is skipped as well.
                            oJournalPos.oMember.set_Prop("TaxType", oSessionPos.oMember.get_lProp("TaxType", 0));
                            // TaxKey comes from the split and TaxType from the position, so splits
                            // of one position can carry different keys under one tax type.
                            oJournalPos.oMember.set_Prop("TaxKey", oSessionPosSplit.oMember.get_lProp("TaxKey", 0));
                        }
                        // BookingSplitNet says whether split amounts are net. For TaxDirection 2
                        // the credit ends up net with no TaxAmount: net splits are taken as they
                        // are, and gross splits lose their tax (119 - 19 = 100). Otherwise the
                        // credit ends up gross with TaxAmount set: net splits gain their tax (100
                        // + 19 = 119), and gross splits are taken as they are.
                        if (oSessionPos.oMember.get_bProp("BookingSplitNet", false))
                        {
                            if (oSessionPos.oMember.get_lProp("TaxDirection", 0) == 2)
                            {
                                oJournalPos.oMember.set_Prop("CreditAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0));
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0));
                            }
                            else
                            {
                                // Internal amounts follow the same rule with the internal-currency
                                // fields, so both currencies are built the same way.
                                oJournalPos.oMember.set_Prop("CreditAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0) + oSessionPosSplit.oMember.get_cProp("TaxAmount", 0));
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0) + oSessionPosSplit.oMember.get_cProp("TaxAmountInternal", 0));
                                oJournalPos.oMember.set_Prop("TaxAmount", oSessionPosSplit.oMember.get_cProp("TaxAmount", 0));
                                oJournalPos.oMember.set_Prop("TaxAmountInternal", oSessionPosSplit.oMember.get_cProp("TaxAmountInternal", 0));
                            }
                        }
                        else
                        {
                            if (oSessionPos.oMember.get_lProp("TaxDirection", 0) == 2)
                            {
                                // Gross split in direction 2: the tax is subtracted so only the
                                // net reaches the account, and no TaxAmount is written on the
                                // journal line.
                                oJournalPos.oMember.set_Prop("CreditAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0) - oSessionPosSplit.oMember.get_cProp("TaxAmount", 0));
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0) - oSessionPosSplit.oMember.get_cProp("TaxAmountInternal", 0));
                            }
                            else
                            {
                                // Any other tax direction keeps the gross split amount as the
                                // credit and stores the split's tax on the journal line.
                                oJournalPos.oMember.set_Prop("CreditAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0));
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0));
                                oJournalPos.oMember.set_Prop("TaxAmount", oSessionPosSplit.oMember.get_cProp("TaxAmount", 0));
                                oJournalPos.oMember.set_Prop("TaxAmountInternal", oSessionPosSplit.oMember.get_cProp("TaxAmountInternal", 0));
                            }
                        }
                        // A balance carry moves the credit amount into BalanceCarry with its sign
                        // flipped and removes the credit fields; a credit of 500 becomes
                        // BalanceCarry -500. This test comes first, so a balance carry is never
                        // also turned into a debit.
                        if (oSessionPos.oMember.get_bProp("BalanceCarry", false))
                        {
                            oJournalPos.oMember.set_Prop("BalanceCarry", -oJournalPos.oMember.get_cProp("CreditAmount", 0));
                            oJournalPos.oMember.set_Prop("BalanceCarryInternal", -oJournalPos.oMember.get_cProp("CreditAmountInternal", 0));
                            oJournalPos.oMember.gbRemoveProperty("CreditAmount");
                            oJournalPos.oMember.gbRemoveProperty("CreditAmountInternal");
                        }
                        else if (bPayAmount && oSessionPosSplit.oMember.get_cProp("BookingAmount", 0) < 0)
                        {
                            // For payment amounts a negative split becomes a positive debit:
                            // credit -50 becomes DebitAmount 50, and the credit fields are
                            // removed. Tax fields stay as they were.
                            oJournalPos.oMember.set_Prop("DebitAmount", -oJournalPos.oMember.get_cProp("CreditAmount", 0));
                            oJournalPos.oMember.set_Prop("DebitAmountInternal", -oJournalPos.oMember.get_cProp("CreditAmountInternal", 0));
                            oJournalPos.oMember.gbRemoveProperty("CreditAmount");
                            oJournalPos.oMember.gbRemoveProperty("CreditAmountInternal");
                        }

                        //Save
                        if (oJournalPos.bSave(oClientInfo) == false)
                        {
                            // Returns without setting sErr; journal lines and tax records saved
                            // for earlier splits stay saved.
                            return false;
                        }

                        //ersten JournalPosID-Schlüssel am Splisatz merken für Kassenbucheintrag
                        if (oSessionPosSplit.oMember.get_lProp("tmpFirstJournalPos", 0) == 0)
                            oSessionPosSplit.oMember.set_Prop("tmpFirstJournalPos", oJournalPos.oMember.get_lProp("PosID", 0));

                        //Steuer-Hauptkontenposition
                        //Nur bei BU-Ausgangssteuer
                        if (oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
                        {
                            // By now the split remembers its first journal PosID. That value is
                            // written only while tmpFirstJournalPos is still 0, so a later pass
                            // over the same split keeps the first ID. A tax record follows only
                            // for a split with a nonzero TaxKey, and only in the credit tax
                            // direction tested just above.
                            if (oSessionPosSplit.oMember.get_lProp("TaxKey", 0) != 0)
                            {
                                //Die Steuerermittlungsvariante aus der Steuertablle holen
                                lTaxCalc = dorrador.Sys.Main.Tax.glGetTaxCalculation(oClientInfo, oSessionPosSplit.oMember.get_lProp("TaxKey", 0));

                                // The tax record hangs on the journal line just saved through its
                                // PosID, which is why it is built only after that save.
                                oJournalPosTax = new JournalPosTax();
                                oJournalPosTax.oMember.set_Prop("JournalPosID", oJournalPos.oMember.get_lProp("PosID", 0));
                                oJournalPosTax.oMember.set_Prop("SessionPosID", oJournalPos.oMember.get_lProp("SessionPosID", 0));
                                // SplitPosID stays 0 in this path. The per-split cash book path
                                // further down stores the split's SplitPosID instead.
                                oJournalPosTax.oMember.set_Prop("SplitPosID", 0);
                                // TaxType is read back from the journal line, which received it
                                // from the position earlier under the same tax-direction
                                // condition.
                                oJournalPosTax.oMember.set_Prop("TaxType", oJournalPos.oMember.get_lProp("TaxType", 0));
                                oJournalPosTax.oMember.set_Prop("TaxKey", oSessionPosSplit.oMember.get_lProp("TaxKey", 0));
                                oJournalPosTax.oMember.set_Prop("TaxAmount", oSessionPosSplit.oMember.get_cProp("TaxAmount", 0));
                                oJournalPosTax.oMember.set_Prop("TaxAmountInternal", oSessionPosSplit.oMember.get_cProp("TaxAmountInternal", 0));
                                // Net and gross both start as the split's BookingAmount, and one
                                // of them is corrected below. A net split of 100 with tax 19 gives
                                // gross 119; a gross split of 119 with tax 19 gives net 100.
                                oJournalPosTax.oMember.set_Prop("NetAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0));
                                oJournalPosTax.oMember.set_Prop("NetAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0));
                                oJournalPosTax.oMember.set_Prop("GrossAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0));
                                oJournalPosTax.oMember.set_Prop("GrossAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0));
                                if (oSessionPos.oMember.get_bProp("BookingSplitNet", false))
                                {
                                    oJournalPosTax.oMember.set_Prop("GrossAmount", oJournalPosTax.oMember.get_cProp("GrossAmount", 0) + oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("GrossAmountInternal", oJournalPosTax.oMember.get_cProp("GrossAmountInternal", 0) + oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                                }
                                else
                                {
                                    oJournalPosTax.oMember.set_Prop("NetAmount", oJournalPosTax.oMember.get_cProp("NetAmount", 0) - oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("NetAmountInternal", oJournalPosTax.oMember.get_cProp("NetAmountInternal", 0) - oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                                }

                                //Falls vom Brutto gerechnet wird, muessen Betraege geaendert werden                            
                                if (lTaxCalc == (int)dorrador.Sys.Main.Tax.wfEnumTaxCalculations.taxCalcGrossOn)
                                {
                                    // For gross-on tax calculation, the tax is recomputed from the
                                    // split's BookingAmount via gcGetTaxValue2 and rounded in the
                                    // position's currency. The internal tax is rounded in the
                                    // period's internal currency. Net and gross keep the values
                                    // worked out above from the split's stored tax.
                                    oJournalPosTax.oMember.set_Prop("TaxAmount", dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp("TaxKey", 0), oSessionPosSplit.oMember.get_cProp("BookingAmount", 0), true, true), oSessionPos.oMember.get_sProp("CurrUnit", "")));
                                    oJournalPosTax.oMember.set_Prop("TaxAmountInternal", dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp("TaxKey", 0), oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0), true, true), dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod", 0))));
                                }

                                // Prepayment is marked with -1 on each tax record written for a
                                // prepayment position.
                                if (bPrePayment) oJournalPosTax.oMember.set_Prop("PrePayment", -1);

                                //Save
                                if (oJournalPosTax.bSave(oClientInfo) == false)
                                {
                                    // A failed tax save returns false without sErr; the journal
                                    // line for this split is already saved.
                                    return false;
                                }
                                //Wenn Saldensteuer für Ausgangsrechnung umgekehrt vorsteuern
                                if (lTaxCalc == (int)dorrador.Sys.Main.Tax.wfEnumTaxCalculations.taxCalcGrossOn && oJournalPosTax.oMember.get_lProp("TaxType", 0) == (int)wfEnumTaxTypes.wfEnumTaxTypeSales)
                                {
                                    // For gross-on calculation with sales tax type, the same
                                    // object is switched to purchase tax type, and every amount is
                                    // negated (tax 19 becomes -19, gross 119 becomes -119). It is
                                    // then saved again with the opposite sign.
                                    oJournalPosTax.oMember.set_Prop("TaxType", (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                                    oJournalPosTax.oMember.set_Prop("TaxAmount", -oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("TaxAmountInternal", -oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                                    oJournalPosTax.oMember.set_Prop("NetAmount", -oJournalPosTax.oMember.get_cProp("NetAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("NetAmountInternal", -oJournalPosTax.oMember.get_cProp("NetAmountInternal", 0));
                                    oJournalPosTax.oMember.set_Prop("GrossAmount", -oJournalPosTax.oMember.get_cProp("GrossAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("GrossAmountInternal", -oJournalPosTax.oMember.get_cProp("GrossAmountInternal", 0));
                                    // PrePayment is set again, though the object still carries it
                                    // from the first save.
                                    if (bPrePayment) oJournalPosTax.oMember.set_Prop("PrePayment", -1);
                                    //Save
                                    if (oJournalPosTax.bSave(oClientInfo) == false)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }

                        //**** Kursdifferenzen bestimmen
                        if (bPayAmount && oSessionPosSplit.oMember.get_cProp("BookingAmount", 0) < 0 && (oSessionPosSplit.oMember.get_lProp("SplitPosFlags", 0) & 4) > 0)
                        {
                            // Exchange differences are posted only for payment positions with a
                            // negative split amount whose SplitPosFlags has bit 4 set. They are
                            // also posted only when gbRateNeeded reports that the position's
                            // currency needs a rate in this booking period.
                            if (dorrador.Sys.Main.Currencies.gbRateNeeded(oClientInfo, oSessionPos.oMember.get_sProp("CurrUnit", ""), oSessionPos.oMember.get_lProp("BookingPeriod", 0)))
                            {
                                // Stays 0 unless an open-item payment is found, and a zero result
                                // books nothing.
                                decimal cCurrDifference = 0;
                                double dRate;
                                // With FixCurrAmount the rate is derived from the position's
                                // foreign and internal booking amounts at the booking date;
                                // otherwise the stored CurrRate is used. dRate is written only
                                // onto the two difference lines.
                                if (oSessionPos.oMember.get_bProp("FixCurrAmount", false))
                                    dRate = dorrador.Sys.Main.Currencies.gdCalcCurrRate(oClientInfo, oSessionPos.oMember.get_dtProp("BookingDate", DateTime.MinValue), oSessionPos.oMember.get_sProp("CurrUnit", ""), oSessionPos.oMember.get_cProp("BookingAmount", 0), oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));
                                else
                                    dRate = oSessionPos.oMember.get_dProp("CurrRate", 0);

                                // Matches open-item payments whose PayedAmount equals the split
                                // amount with its sign flipped (split -250 looks for 250). The
                                // payment must also be in the same currency, booked with credit
                                // account type 2, and on a credit account equal to this position's
                                // debit account. The numeric account is concatenated directly,
                                // while amount and currency go through gs2Sql.
                                string sWhere = "spo.PayedAmount=" + (-oSessionPosSplit.oMember.get_cProp("BookingAmount", 0)).gs2Sql() +
                                                    " AND sp.CurrUnit=" + oSessionPos.oMember.get_sProp("CurrUnit", "").gs2Sql() +
                                                    " AND sp.CreditAccountType=2" +
                                                    " AND sp.CreditAccount=" + oSessionPos.oMember.get_lProp("DebitAccount", 0);

                                // TOP 1 with descending OpenItemPosID picks the match with the
                                // highest OpenItemPosID, and only its PayedAmountInternal is read.
                                Recordset oRstOI = DataMethods.grsGetDBRecordset(oClientInfo,
                                                                        "TOP 1 spo.PayedAmountInternal",
                                                                        "tdBookingSessionPos sp INNER JOIN tdBookingSessionPosOpenItems spo ON sp.PosID=spo.SessionPosID",
                                                                        sWhere, "", "spo.OpenItemPosID Desc",
                                                                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                // Without a match the difference stays 0 and no difference lines
                                // are written.
                                if (!oRstOI.EOF)
                                {
                                    // The difference is the split's internal amount with its sign
                                    // flipped, minus the internal amount paid on the open item.
                                    // Split internal -240 and paid internal 230 give 240 - 230 =
                                    // 10.
                                    cCurrDifference = -oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0) - oRstOI.get_Item("PayedAmountInternal").cValue;
                                }
                                // Differences under 0.01 in absolute value count as none. The rest
                                // is rounded commercially to 2 places and then negated, so 10
                                // becomes -10 and 0.004 becomes 0.
                                if (DataTypeFunctions.Abs(cCurrDifference) < 0.01M) cCurrDifference = 0;
                                cCurrDifference = DataTypeFunctions.gcRound(cCurrDifference, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                                cCurrDifference = -cCurrDifference;

                                if (cCurrDifference != 0)
                                {
                                    bool bReverseBooking = false;
                                    // A negative BookingAmount on the position flips the
                                    // difference once more, so -10 turns into 10. bReverseBooking
                                    // also changes the signs written on both difference lines
                                    // below.
                                    if (oSessionPos.oMember.get_cProp("BookingAmount", 0) < 0) bReverseBooking = true;
                                    if (bReverseBooking) cCurrDifference = -cCurrDifference;

                                    int lImpersAccID;
                                    // The sign after these flips picks the fixed account: a
                                    // positive difference looks up the account named CurrWin in
                                    // the position's division, a negative one the account named
                                    // CurrLoss. A missing account sets a translated error and
                                    // returns false, while the split's journal line and tax
                                    // records are already saved.
                                    if (cCurrDifference > 0)
                                    {
                                        // Looked up in tdBookingAccounts by name and division; the
                                        // default 0 passed to glGetDBValue is what the check below
                                        // treats as not found.
                                        lImpersAccID = DataMethods.glGetDBValue(oClientInfo,
                                                                                "ImpersonalAccountID",
                                                                                "tdBookingAccounts",
                                                                                "AccountName='CurrWin' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        if (lImpersAccID == 0)
                                        {
                                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursgewinne nicht angegeben.");
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        lImpersAccID = DataMethods.glGetDBValue(oClientInfo,
                                                                                "ImpersonalAccountID",
                                                                                "tdBookingAccounts",
                                                                                "AccountName='CurrLoss' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        if (lImpersAccID == 0)
                                        {
                                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursverluste nicht angegeben.");
                                            return false;
                                        }
                                    }

                                    //Posting for payment
                                    oJournalPos = new JournalPos();

                                    // First difference line: the split account against the fixed
                                    // gain or loss account. It carries only an internal amount,
                                    // with the foreign amount set to 0, and takes the position's
                                    // texts and document data but not the split text.
                                    oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                    oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                    oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                    // Typed CurrWinMain for both gains and losses; the counter
                                    // line uses CurrWinDebtCred2.
                                    oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeCurrWinMain);
                                    oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", DateTime.MinValue));
                                    oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                    oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                    oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                    oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", DateTime.MinValue));
                                    oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                    oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                    oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));

                                    oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                                    oJournalPos.oMember.set_Prop("CurrRate", dRate);

                                    oJournalPos.oMember.set_Prop("AccountType", 1);
                                    oJournalPos.oMember.set_Prop("AccountID", oSessionPosSplit.oMember.get_lProp("AccountID", 0));
                                    oJournalPos.oMember.set_Prop("ContraAccountType", 1);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", lImpersAccID);

                                    // Side and sign for this line: without reversal, a positive
                                    // difference is a debit of that amount and a negative one a
                                    // credit of its absolute value (-10 gives CreditAmountInternal
                                    // 10). With reversal the same sides are chosen, but the amount
                                    // keeps the opposite sign (10 gives DebitAmountInternal -10).
                                    if (bReverseBooking)
                                    {
                                        if (cCurrDifference > 0)
                                        {
                                            oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                            oJournalPos.oMember.set_Prop("DebitAmountInternal", -cCurrDifference);
                                        }
                                        else
                                        {
                                            oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                            oJournalPos.oMember.set_Prop("CreditAmountInternal", cCurrDifference);
                                        }
                                    }
                                    else
                                    {
                                        if (cCurrDifference > 0)
                                        {
                                            oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                            oJournalPos.oMember.set_Prop("DebitAmountInternal", cCurrDifference);
                                        }
                                        else
                                        {
                                            oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                            oJournalPos.oMember.set_Prop("CreditAmountInternal", -cCurrDifference);
                                        }
                                    }

                                    // A failed save here sets a translated error before returning
                                    // false; the first difference line is the only one attempted
                                    // so far.
                                    if (!oJournalPos.bSave(oClientInfo))
                                    {
                                        sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Kursdifferenz-Anzahlungs-Position.");
                                        return false;
                                    }

                                    // Negating the difference before the counter line puts the
                                    // same amount on the other side: -10 first gives a credit of
                                    // 10, then a debit of 10.
                                    cCurrDifference = -cCurrDifference;

                                    //Posting for payment countering
                                    oJournalPos = new JournalPos();

                                    // The counter line swaps account and contra account, booking
                                    // the fixed gain or loss account against the split account
                                    // under the same sign rules as the first line.
                                    oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                    oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                    oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                    oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeCurrWinDebtCred2);
                                    oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", DateTime.MinValue));
                                    oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                    oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                    oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                    oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", DateTime.MinValue));
                                    oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                    oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                    oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));

                                    oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                                    oJournalPos.oMember.set_Prop("CurrRate", dRate);

                                    oJournalPos.oMember.set_Prop("AccountType", 1);
                                    oJournalPos.oMember.set_Prop("AccountID", lImpersAccID);
                                    oJournalPos.oMember.set_Prop("ContraAccountType", 1);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPosSplit.oMember.get_lProp("AccountID", 0));

                                    if (bReverseBooking)
                                    {
                                        if (cCurrDifference > 0)
                                        {
                                            oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                            oJournalPos.oMember.set_Prop("DebitAmountInternal", -cCurrDifference);
                                        }
                                        else
                                        {
                                            oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                            oJournalPos.oMember.set_Prop("CreditAmountInternal", cCurrDifference);
                                        }
                                    }
                                    else
                                    {
                                        if (cCurrDifference > 0)
                                        {
                                            oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                            oJournalPos.oMember.set_Prop("DebitAmountInternal", cCurrDifference);
                                        }
                                        else
                                        {
                                            oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                            oJournalPos.oMember.set_Prop("CreditAmountInternal", -cCurrDifference);
                                        }
                                    }

                                    // If the counter line can't be saved, the first difference
                                    // line stays saved and a translated error is returned.
                                    if (!oJournalPos.bSave(oClientInfo))
                                    {
                                        sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Kursdifferenz-Anzahlungs-Gegen-Position.");
                                        return false;
                                    }
                                }
                            }
                        }

                    }
                }
                // Reached after every split. It also returns true when no split had a nonzero
                // amount and nothing was written.
                return true;
            }
            else
            {
                // Single-line path: one journal line for the whole position on its own
                // CreditAccountType and CreditAccount, using the position's booking text without
                // any split text.
                oJournalPos = new JournalPos();

                oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeMainCreditLine);
                oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", DateTime.MinValue));
                oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                oJournalPos.oMember.set_Prop("AccountType", oSessionPos.oMember.get_lProp("CreditAccountType", 0));
                oJournalPos.oMember.set_Prop("AccountID", oSessionPos.oMember.get_lProp("CreditAccount", 0));
                oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("DebitAccountType", 0));
                oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("DebitAccount", 0));
                oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", DateTime.MinValue));
                oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0));
                //Steuer-Eigenschaften nur bei BU-Ausgangssteuer
                if (oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
                {
                    // TaxType and TaxKey only for the credit tax direction, as in the split path;
                    // the tax record block below tests these values on the saved journal line.
                    oJournalPos.oMember.set_Prop("TaxType", oSessionPos.oMember.get_lProp("TaxType", 0));
                    oJournalPos.oMember.set_Prop("TaxKey", oSessionPos.oMember.get_lProp("TaxKey", 0));
                }
                // No BookingSplitNet test here, so position amounts are treated as gross.
                // TaxDirection 2 books the net (BookingAmount 119 with tax 19 gives 100) without
                // TaxAmount; other directions book the full amount and carry TaxAmount.
                if (oSessionPos.oMember.get_lProp("TaxDirection", 0) == 2)
                {
                    oJournalPos.oMember.set_Prop("CreditAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0) - oSessionPos.oMember.get_cProp("TaxAmount", 0));
                    oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0) - oSessionPos.oMember.get_cProp("TaxAmountInternal", 0));
                }
                else
                {
                    oJournalPos.oMember.set_Prop("CreditAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0));
                    oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));
                    oJournalPos.oMember.set_Prop("TaxAmount", oSessionPos.oMember.get_cProp("TaxAmount", 0));
                    oJournalPos.oMember.set_Prop("TaxAmountInternal", oSessionPos.oMember.get_cProp("TaxAmountInternal", 0));
                }
                // Same balance-carry and debit conversion as in the split path, but the payment
                // test looks at the position's BookingAmount.
                if (oSessionPos.oMember.get_bProp("BalanceCarry", false))
                {
                    oJournalPos.oMember.set_Prop("BalanceCarry", -oJournalPos.oMember.get_cProp("CreditAmount", 0));
                    oJournalPos.oMember.set_Prop("BalanceCarryInternal", -oJournalPos.oMember.get_cProp("CreditAmountInternal", 0));
                    oJournalPos.oMember.gbRemoveProperty("CreditAmount");
                    oJournalPos.oMember.gbRemoveProperty("CreditAmountInternal");
                }
                else if (bPayAmount && oSessionPos.oMember.get_cProp("BookingAmount", 0) < 0)
                {
                    // A negative payment credit becomes a positive debit: -80 gives DebitAmount
                    // 80.
                    oJournalPos.oMember.set_Prop("DebitAmount", -oJournalPos.oMember.get_cProp("CreditAmount", 0));
                    oJournalPos.oMember.set_Prop("DebitAmountInternal", -oJournalPos.oMember.get_cProp("CreditAmountInternal", 0));
                    oJournalPos.oMember.gbRemoveProperty("CreditAmount");
                    oJournalPos.oMember.gbRemoveProperty("CreditAmountInternal");
                }
                // Returns false without sErr if the journal line can't be saved; the tax records
                // need its PosID, so none are attempted.
                if (oJournalPos.bSave(oClientInfo) == false) return false;

                //KASSENBUCHBUCHUNGEN
                if (oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit
                    && oJournalPos.oMember.get_lProp("TaxType", 0) != (int)wfEnumTaxTypes.wfEnumTaxTypeNone
                    && oJournalPos.oMember.get_lProp("TaxKey", 0) != 0)
                {
                    // Tax records are written only in the credit tax direction, and only when the
                    // saved journal line has a tax type other than none and a nonzero tax key. A
                    // debit account of type 1 with ID 0 leads to per-split tax records; any other
                    // debit account gets one record from the position totals.
                    if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == 1
                        && oSessionPos.oMember.get_lProp("DebitAccount", 0) == 0)
                    {
                        //Steuer für Positionssplits
                        foreach (SessionPosSplit oSessionPosSplit in oSessionPos.oSplits)
                        {
                            // Splits without an amount or without their own TaxKey are skipped;
                            // the key tested here is the split's, not the position's.
                            if (oSessionPosSplit.oMember.get_cProp("BookingAmount", 0) != 0 && oSessionPosSplit.oMember.get_lProp("TaxKey", 0) != 0)
                            {
                                //Die Steuerermittlungsvariante aus der Steuertabelle holen
                                lTaxCalc = dorrador.Sys.Main.Tax.glGetTaxCalculation(oClientInfo, oSessionPosSplit.oMember.get_lProp("TaxKey", 0));

                                // Per-split tax record under the single journal line. All splits
                                // point to the same JournalPosID and are told apart by SplitPosID;
                                // TaxType comes from the journal line, while TaxKey and amounts
                                // come from the split.
                                oJournalPosTax = new JournalPosTax();
                                oJournalPosTax.oMember.set_Prop("JournalPosID", oJournalPos.oMember.get_lProp("PosID", 0));
                                oJournalPosTax.oMember.set_Prop("SessionPosID", oJournalPos.oMember.get_lProp("SessionPosID", 0));
                                oJournalPosTax.oMember.set_Prop("SplitPosID", oSessionPosSplit.oMember.get_lProp("SplitPosID", 0));
                                oJournalPosTax.oMember.set_Prop("TaxType", oJournalPos.oMember.get_lProp("TaxType", 0));
                                oJournalPosTax.oMember.set_Prop("TaxKey", oSessionPosSplit.oMember.get_lProp("TaxKey", 0));
                                oJournalPosTax.oMember.set_Prop("TaxAmount", oSessionPosSplit.oMember.get_cProp("TaxAmount", 0));
                                oJournalPosTax.oMember.set_Prop("TaxAmountInternal", oSessionPosSplit.oMember.get_cProp("TaxAmountInternal", 0));
                                oJournalPosTax.oMember.set_Prop("NetAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0));
                                oJournalPosTax.oMember.set_Prop("NetAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0));
                                oJournalPosTax.oMember.set_Prop("GrossAmount", oSessionPosSplit.oMember.get_cProp("BookingAmount", 0));
                                oJournalPosTax.oMember.set_Prop("GrossAmountInternal", oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0));
                                // Same net and gross correction as in the split path: a net split
                                // of 100 with tax 19 gives gross 119, and a gross split of 119
                                // gives net 100.
                                if (oSessionPos.oMember.get_bProp("BookingSplitNet", false))
                                {
                                    oJournalPosTax.oMember.set_Prop("GrossAmount", oJournalPosTax.oMember.get_cProp("GrossAmount", 0) + oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("GrossAmountInternal", oJournalPosTax.oMember.get_cProp("GrossAmountInternal", 0) + oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                                }
                                else
                                {
                                    oJournalPosTax.oMember.set_Prop("NetAmount", oJournalPosTax.oMember.get_cProp("NetAmount", 0) - oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("NetAmountInternal", oJournalPosTax.oMember.get_cProp("NetAmountInternal", 0) - oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                                }

                                //Falls vom Brutto gerechnet wird, muessen Betraege geaendert werden                            
                                if (lTaxCalc == (int)dorrador.Sys.Main.Tax.wfEnumTaxCalculations.taxCalcGrossOn)
                                {
                                    // Gross-on recalculation as above, from the split's
                                    // BookingAmount; net and gross keep their earlier values.
                                    oJournalPosTax.oMember.set_Prop("TaxAmount", dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp("TaxKey", 0), oSessionPosSplit.oMember.get_cProp("BookingAmount", 0), true, true), oSessionPos.oMember.get_sProp("CurrUnit", "")));
                                    oJournalPosTax.oMember.set_Prop("TaxAmountInternal", dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPosSplit.oMember.get_lProp("TaxKey", 0), oSessionPosSplit.oMember.get_cProp("BookingAmountInternal", 0), true, true), dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod", 0))));
                                }

                                if (bPrePayment) oJournalPosTax.oMember.set_Prop("PrePayment", -1);
                                // This is an equality test, so the deductible-expense flag is set
                                // only when SplitPosFlags equals that value exactly; a split with
                                // any further bit set gets no PosFlags.
                                if (oSessionPosSplit.oMember.get_lProp("SplitPosFlags", 0) == (int)wfEnumSessionPosSplitFlags.wfEnumSessionPosSplitFlagDeductibleBusinessExpense)
                                    oJournalPosTax.oMember.set_Prop("PosFlags", (int)JournalPosTax.JournalPosTaxFlags.DeductibleBusinessExpense); //Betriebsausgabezuordnung

                                //Save
                                if (oJournalPosTax.bSave(oClientInfo) == false)
                                {
                                    // A failed save returns false without sErr; the journal line
                                    // and tax records of earlier splits remain saved.
                                    return false;
                                }
                                //Wenn Saldensteuer für Ausgangsrechnung umgekehrt vorsteuern
                                if (lTaxCalc == (int)dorrador.Sys.Main.Tax.wfEnumTaxCalculations.taxCalcGrossOn && oJournalPosTax.oMember.get_lProp("TaxType", 0) == (int)wfEnumTaxTypes.wfEnumTaxTypeSales)
                                {
                                    // Mirrored purchase-tax entry for gross-on sales tax, as in
                                    // the split path; PosFlags stays on the object from the first
                                    // save.
                                    oJournalPosTax.oMember.set_Prop("TaxType", (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                                    oJournalPosTax.oMember.set_Prop("TaxAmount", -oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("TaxAmountInternal", -oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                                    oJournalPosTax.oMember.set_Prop("NetAmount", -oJournalPosTax.oMember.get_cProp("NetAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("NetAmountInternal", -oJournalPosTax.oMember.get_cProp("NetAmountInternal", 0));
                                    oJournalPosTax.oMember.set_Prop("GrossAmount", -oJournalPosTax.oMember.get_cProp("GrossAmount", 0));
                                    oJournalPosTax.oMember.set_Prop("GrossAmountInternal", -oJournalPosTax.oMember.get_cProp("GrossAmountInternal", 0));
                                    if (bPrePayment) oJournalPosTax.oMember.set_Prop("PrePayment", -1);
                                    //Save
                                    if (oJournalPosTax.bSave(oClientInfo) == false)
                                    {
                                        return false;
                                    }

                                }
                            }
                        }
                    }
                    else
                    {
                        //KASSENBUCHBUCHUNGEN
                        //Die Steuerermittlungsvariante aus der Steuertablle holen
                        lTaxCalc = dorrador.Sys.Main.Tax.glGetTaxCalculation(oClientInfo, oSessionPos.oMember.get_lProp("TaxKey", 0));

                        // Totals-based tax record: TaxKey comes from the journal line and tax from
                        // the position. Net is BookingAmount minus tax and gross is BookingAmount,
                        // so a booking of 119 with tax 19 gives net 100 and gross 119. There is no
                        // BookingSplitNet handling here.
                        oJournalPosTax = new JournalPosTax();
                        oJournalPosTax.oMember.set_Prop("JournalPosID", oJournalPos.oMember.get_lProp("PosID", 0));
                        oJournalPosTax.oMember.set_Prop("SessionPosID", oJournalPos.oMember.get_lProp("SessionPosID", 0));
                        oJournalPosTax.oMember.set_Prop("SplitPosID", 0);
                        oJournalPosTax.oMember.set_Prop("TaxType", oJournalPos.oMember.get_lProp("TaxType", 0));
                        oJournalPosTax.oMember.set_Prop("TaxKey", oJournalPos.oMember.get_lProp("TaxKey", 0));
                        oJournalPosTax.oMember.set_Prop("TaxAmount", oSessionPos.oMember.get_cProp("TaxAmount", 0));
                        oJournalPosTax.oMember.set_Prop("TaxAmountInternal", oSessionPos.oMember.get_cProp("TaxAmountInternal", 0));
                        oJournalPosTax.oMember.set_Prop("NetAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0) - oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                        oJournalPosTax.oMember.set_Prop("NetAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0) - oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                        oJournalPosTax.oMember.set_Prop("GrossAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0));
                        oJournalPosTax.oMember.set_Prop("GrossAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));

                        //Falls vom Brutto gerechnet wird, muessen Betraege geaendert werden                            
                        if (lTaxCalc == 2)
                        {
                            // Here the recalculation is triggered by lTaxCalc equal to 2 and
                            // recomputes the tax from the position's BookingAmount; net and gross
                            // keep their values.
                            oJournalPosTax.oMember.set_Prop("TaxAmount", dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPos.oMember.get_lProp("TaxKey", 0), oSessionPos.oMember.get_cProp("BookingAmount", 0), true, true), oSessionPos.oMember.get_sProp("CurrUnit", "")));
                            oJournalPosTax.oMember.set_Prop("TaxAmountInternal", dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo, oSessionPos.oMember.get_lProp("TaxKey", 0), oSessionPos.oMember.get_cProp("BookingAmountInternal", 0), true, true), dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod", 0))));
                        }

                        // Prepayment marking, as on every other tax record of a prepayment
                        // position.
                        if (bPrePayment) oJournalPosTax.oMember.set_Prop("PrePayment", -1);

                        //Save 
                        if (!oJournalPosTax.bSave(oClientInfo))
                        {
                            // A failed save returns false without sErr; the journal line stays
                            // saved.
                            return false;
                        }
                        //Wenn Saldensteuer für Ausgangsrechnung umgekehrt vorsteuern
                        if (lTaxCalc == 2 && oJournalPosTax.oMember.get_lProp("TaxType", 0) == (int)wfEnumTaxTypes.wfEnumTaxTypeSales)
                        {
                            // Mirrored purchase-tax entry with all amounts negated, under the same
                            // lTaxCalc value of 2 and sales tax type.
                            oJournalPosTax.oMember.set_Prop("TaxType", (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                            oJournalPosTax.oMember.set_Prop("TaxAmount", -oJournalPosTax.oMember.get_cProp("TaxAmount", 0));
                            oJournalPosTax.oMember.set_Prop("TaxAmountInternal", -oJournalPosTax.oMember.get_cProp("TaxAmountInternal", 0));
                            oJournalPosTax.oMember.set_Prop("NetAmount", -oJournalPosTax.oMember.get_cProp("NetAmount", 0));
                            oJournalPosTax.oMember.set_Prop("NetAmountInternal", -oJournalPosTax.oMember.get_cProp("NetAmountInternal", 0));
                            oJournalPosTax.oMember.set_Prop("GrossAmount", -oJournalPosTax.oMember.get_cProp("GrossAmount", 0));
                            oJournalPosTax.oMember.set_Prop("GrossAmountInternal", -oJournalPosTax.oMember.get_cProp("GrossAmountInternal", 0));
                            if (bPrePayment) oJournalPosTax.oMember.set_Prop("PrePayment", -1);
                            if (!oJournalPosTax.bSave(oClientInfo))
                            {
                                return false;
                            }
                        }
                    }
                }

                // Also true when the tax conditions were not met and only the journal line was
                // written.
                return true;
            }
        }// private static bool mbWriteMainCreditLine
    }//public class BookingMain
}//namespace dorrador.TalsaLor.Accounting.Main
