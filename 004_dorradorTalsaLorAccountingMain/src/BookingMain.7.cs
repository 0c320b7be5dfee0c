/*
 * Writes journal positions that move VAT on payments between a "not due" VAT account and the
 * regular VAT account, split by tax key, for the open items settled by one session position. The
 * single method reads the open-item settings and the debit and credit account types from the
 * session position to decide whether anything is posted at all and whether the counterparty is a
 * supplier or a customer. For each open item with a non-zero internal payment, it looks up the
 * stored open item, asks BasicFunctions for the payment split per tax key and saves pairs of
 * mirrored JournalPos records. For customer items under the not-due VAT option it also posts the
 * net part of each split to prepayment accounts and, when the session currency needs an exchange
 * rate, a pair of exchange-difference positions against the fixed gain or loss account. Every
 * failure returns false with a translated message in sErr, and positions saved before the failure
 * are not removed by this method.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.Main
{
    public partial class BookingMain
    {
        /// <summary>
        /// Returns true when nothing needs posting or every position was saved, and false with sErr
        /// set on the first missing account, unresolved counterparty or failed save. Only sErr is
        /// written on failure, so callers must check the return value instead of testing sErr. The
        /// session position's properties are read repeatedly through oSessionPos.oMember with
        /// defaults (0, "", DateTime ticks 0), so a missing property yields those defaults rather
        /// than an exception in this method.
        /// </summary>
        private static bool mbWritePaymentTaxation(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
        {
            // Only one of lSupplier and lCustomer is ever assigned below, so at most one of the
            // two branches inside the loop can run for a given session position; both stay 0 when
            // the chosen account property is itself 0.
            int lSupplier = 0;
            int lCustomer = 0;

            // An OpenItemType of 0 means the position carries no open items in the sense used
            // here, so the method succeeds without posting anything.
            if (oSessionPos.oMember.get_lProp("OpenItemType", 0) == 0)
                return true;

            // Only OpenItemType values 2 and 4 lead to VAT-on-payment postings; every other
            // non-zero type also returns true immediately with no journal positions written.
            bool bApplyOpenItemHistoryVAT = (oSessionPos.oMember.get_lProp("OpenItemType", 0) == 2) || (oSessionPos.oMember.get_lProp("OpenItemType", 0) == 4);

            if (!bApplyOpenItemHistoryVAT)
                return true;

            // The debit side is tested before the credit side, and account type 3 is taken as
            // supplier and 2 as customer. If the debit account is a customer (type 2) and the
            // credit account a supplier (type 3), the customer wins because the chain stops at the
            // first match. Any other combination is reported as an error rather than skipped.
            if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == 3)
                lSupplier = oSessionPos.oMember.get_lProp("DebitAccount", 0);
            else if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == 2)
                lCustomer = oSessionPos.oMember.get_lProp("DebitAccount", 0);
            else if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 3)
                lSupplier = oSessionPos.oMember.get_lProp("CreditAccount", 0);
            else if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 2)
                lCustomer = oSessionPos.oMember.get_lProp("CreditAccount", 0);
            else
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Debitors / Kreditors");
                return false;
            }

            int lOpenItemID;
            JournalPos oJournalPos;

            decimal cAmountInternal;
            decimal cAmount;

            int lTaxKey;
            int lVATAccountID, lVATAccountID_NotDue;

            string sErrNumber;

            // The internal (system) currency unit depends on the booking period, while the booking
            // currency comes from the session position; the two are used as rounding targets for
            // the internal and booking-currency tax amounts respectively.
            string sSysCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod", 0));
            string sBookingCurrUnit = oSessionPos.oMember.get_sProp("CurrUnit", "");

            // Each open item is handled independently, but an error in any one of them aborts the
            // whole method, so open items after the failing one are not processed and those before
            // it keep their saved positions.
            foreach (SessionPosOpenItem oPosOpenItem in oSessionPos.oOpenItems)
            {
                // A fresh empty collection per open item guarantees that no split from the
                // previous item is reused when neither branch below assigns colSplit.
                Collection colSplit = new Collection();

                // The supplier branch only runs for open items with a non-zero internal paid
                // amount; items that only carry a cash discount or zero payment are skipped.
                if ((lSupplier > 0) && (oPosOpenItem.oMember.get_cProp("PayedAmountInternal", 0) != 0))
                {
                    // The open item is found by its number and the supplier; DataTools.gsStr2Sql
                    // is applied to the number before it is concatenated into the condition. When
                    // no row matches, the default 0 is returned and later lookups run with
                    // OpenItemID=0.
                    lOpenItemID = DataMethods.glGetDBValue(oClientInfo, "OpenItemID", "tdOpenItemsCredMain", "OpenItemNr=" + DataTools.gsStr2Sql(oPosOpenItem.oMember.get_sProp("OpenItemNumber", "")) + " AND SupplierID=" + lSupplier, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // On the supplier side VATNotDue is read as a boolean; only items flagged true
                    // get the VAT transfer, all others produce no postings at all.
                    if (DataMethods.gbGetDBValue(oClientInfo, "VATNotDue", "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        // The split breaks the paid amount, both internal and in booking currency,
                        // into portions per tax key for this open item and supplier; no cash
                        // discount is passed on this side.
                        colSplit = BasicFunctions.mcolGetOpenItemPaymentSplitSupp(oClientInfo, lOpenItemID, lSupplier, oPosOpenItem.oMember.get_cProp("PayedAmountInternal", 0), oPosOpenItem.oMember.get_cProp("PayedAmount", 0));

                        foreach (OpenItemPaymentSplit oSplit in colSplit)
                        {
                            // Both amounts are reset per split so a split without a positive tax
                            // key cannot inherit the tax of the previous split and is skipped by
                            // the non-zero check below.
                            cAmountInternal = 0;
                            cAmount = 0;
                            lTaxKey = oSplit.lTaxKey;

                            if (lTaxKey > 0)
                            {
                                // The tax portion of the internal payment is computed for the
                                // split's tax key and rounded to the system currency, then the
                                // same is done for the booking-currency payment rounded to the
                                // booking currency. The two roundings are independent, so the
                                // internal and foreign tax values need not convert exactly into
                                // each other.
                                cAmountInternal = Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSplit.cPaymentInternal, false);
                                cAmountInternal = Currencies.gcCurrRound(oClientInfo, cAmountInternal, sSysCurrUnit);

                                cAmount = Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSplit.cPayment, false);
                                cAmount = Currencies.gcCurrRound(oClientInfo, cAmount, sBookingCurrUnit);
                            }

                            // Only the internal tax amount decides whether postings are made; a
                            // split whose internal tax rounds to 0 is skipped even if the
                            // booking-currency tax is non-zero.
                            if (cAmountInternal != 0)
                            {
                                // The purchase VAT default account depends on tax key, division
                                // and booking date, so the same tax key can resolve to different
                                // accounts in different divisions or periods. A result of 0 is
                                // treated as "not configured" and stops the whole method.
                                lVATAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVAT, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));

                                if (lVATAccountID == 0)
                                {
                                    // The translated message carries a $1 placeholder that is
                                    // replaced with the tax key so the user sees which key lacks a
                                    // default account.
                                    sErrNumber = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                    sErrNumber = StringFunctions.Replace(sErrNumber, "$1", lTaxKey.ToString(), true);
                                    sErr = sErrNumber;
                                    return false;
                                }

                                // The second lookup uses the "not due" purchase VAT type with the
                                // same key, division and date; both accounts must exist before any
                                // position for this split is saved.
                                lVATAccountID_NotDue = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATNotDue, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));

                                if (lVATAccountID_NotDue == 0)
                                {
                                    sErrNumber = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto nicht fällig für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                    sErrNumber = StringFunctions.Replace(sErrNumber, "$1", lTaxKey.ToString(), true);
                                    sErr = sErrNumber;
                                    return false;
                                }

                                {
                                    // First position of the pair: the tax amount is debited to the
                                    // regular purchase VAT account with the not-due account as
                                    // contra account. OpenItemID, OpenItemTaxKey and the split's
                                    // booking-currency payment are stored so the position can be
                                    // traced back to the open item and tax key.
                                    oJournalPos = new JournalPos();
                                    oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                    oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                    oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                    oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeVATDuePaymentCust);
                                    oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemID);
                                    oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                                    oJournalPos.oMember.set_Prop("OpenItemPayment", oSplit.cPayment);
                                    oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                    oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                    oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                    oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                    oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                    oJournalPos.oMember.set_Prop("CurrUnit", sBookingCurrUnit);
                                    oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", lVATAccountID_NotDue);
                                    oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("AccountID", lVATAccountID);
                                    oJournalPos.oMember.set_Prop("DebitAmount", cAmount);
                                    oJournalPos.oMember.set_Prop("DebitAmountInternal", cAmountInternal);

                                    // A failed save returns immediately; the mirrored second
                                    // position is then never written, so the first one stays
                                    // without its counterpart.
                                    if (!oJournalPos.bSave(oClientInfo))
                                    {
                                        sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                        return false;
                                    }
                                }

                                {
                                    // Mirror of the previous position: the same amounts are
                                    // credited to the not-due account with the regular VAT account
                                    // as contra, so the pair balances. Example: a split of 119.00
                                    // at a key whose tax value is 19.00 gives a debit of 19.00 on
                                    // the VAT account and a credit of 19.00 on the not-due
                                    // account.
                                    oJournalPos = new JournalPos();
                                    oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                    oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                    oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                    oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeVATDuePaymentCust2);
                                    oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemID);
                                    oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                                    oJournalPos.oMember.set_Prop("OpenItemPayment", oSplit.cPayment);
                                    oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                    oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                    oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                    oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                    oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                    oJournalPos.oMember.set_Prop("CurrUnit", sBookingCurrUnit);
                                    oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", lVATAccountID);
                                    oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("AccountID", lVATAccountID_NotDue);
                                    oJournalPos.oMember.set_Prop("CreditAmount", cAmount);
                                    oJournalPos.oMember.set_Prop("CreditAmountInternal", cAmountInternal);

                                    if (!oJournalPos.bSave(oClientInfo))
                                    {
                                        sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
                else if ((lCustomer > 0) && (oPosOpenItem.oMember.get_cProp("PayedAmountInternal", 0) != 0))
                {
                    // The customer open item is looked up by number and customer ID in the debtor
                    // open-item table; as on the supplier side, a missing row yields ID 0.
                    lOpenItemID = DataMethods.glGetDBValue(oClientInfo, "OpenItemID", "tdOpenItemsDebtMain", "OpenItemNr=" + DataTools.gsStr2Sql(oPosOpenItem.oMember.get_sProp("OpenItemNumber", "")) + " AND CustomerID=" + lCustomer, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Here VATNotDue is read as an integer option rather than a boolean; any
                    // non-zero value enables the VAT transfer, while the cash-discount tax and the
                    // prepayment postings further down are limited to the NotDue option value.
                    int lVATNotDueOption = DataMethods.glGetDBValue(oClientInfo, "VATNotDue", "tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (lVATNotDueOption != 0)
                    {
                        // Unlike the supplier split, the customer split also receives the cash
                        // discount in both currencies, so each split carries payment and discount
                        // portions per tax key.
                        colSplit = BasicFunctions.mcolGetOpenItemPaymentSplitCust(oClientInfo, lOpenItemID, lCustomer, oPosOpenItem.oMember.get_cProp("PayedAmountInternal", 0), oPosOpenItem.oMember.get_cProp("PayedAmount", 0), oPosOpenItem.oMember.get_cProp("CashDiscountInternal", 0), oPosOpenItem.oMember.get_cProp("CashDiscount", 0));

                        foreach (OpenItemPaymentSplit oSplit in colSplit)
                        {
                            cAmountInternal = 0;
                            cAmount = 0;
                            lTaxKey = oSplit.lTaxKey;

                            if (lTaxKey > 0)
                            {
                                // The customer side rounds with gcCurrRoundCash instead of
                                // gcCurrRound; the tax on the internal payment is rounded to the
                                // system currency and the tax on the booking-currency payment to
                                // the booking currency.
                                cAmountInternal = Currencies.gcCurrRoundCash(oClientInfo,
                                                                             Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSplit.cPaymentInternal, false),
                                                                             sSysCurrUnit);

                                cAmount = Currencies.gcCurrRoundCash(oClientInfo,
                                                                     Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSplit.cPayment, false),
                                                                     sBookingCurrUnit);

                                // Only under the NotDue option is the tax on the cash discount
                                // added to the tax on the payment. Example: payment 107.10 and
                                // discount 11.90 at a key giving 17.10 and 1.90 of tax result in
                                // 19.00 transferred instead of 17.10.
                                if (lVATNotDueOption == (int)wfEnumOpenItemVAT.wfEnumOpenItemVATNotDue)
                                {
                                    cAmountInternal += Currencies.gcCurrRoundCash(oClientInfo,
                                                                                  Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSplit.cCashDiscountInternal, false),
                                                                                  sSysCurrUnit);

                                    cAmount += Currencies.gcCurrRoundCash(oClientInfo,
                                                                          Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSplit.cCashDiscount, false),
                                                                          sBookingCurrUnit);
                                }
                            }

                            // Default accounts are looked up only when the internal tax is
                            // non-zero, using the sales VAT types instead of the purchase ones; a
                            // missing account still aborts the method.
                            if (cAmountInternal != 0)
                            {
                                lVATAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVAT, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));

                                if (lVATAccountID == 0)
                                {
                                    sErrNumber = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                    sErrNumber = StringFunctions.Replace(sErrNumber, "$1", lTaxKey.ToString(), true);
                                    sErr = sErrNumber;
                                    return false;
                                }

                                lVATAccountID_NotDue = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATNotDue, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));

                                if (lVATAccountID_NotDue == 0)
                                {
                                    sErrNumber = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto nicht fällig für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                    sErrNumber = StringFunctions.Replace(sErrNumber, "$1", lTaxKey.ToString(), true);
                                    sErr = sErrNumber;
                                    return false;
                                }
                            }
                            else
                            {
                                // When there is no internal tax, both account variables get -1 so
                                // they are definitely assigned for the posting block below, which
                                // the compiler requires because that block depends on the tax key
                                // and not on the amount.
                                lVATAccountID = -1;
                                lVATAccountID_NotDue = -1;
                            }

                            // The posting pair is gated by a positive tax key, not by a non-zero
                            // tax amount as in the supplier branch.
                            if (lTaxKey > 0)
                            {
                                {
                                    // First customer position: the tax is credited to the sales
                                    // VAT account with the not-due account as contra, the reverse
                                    // of the supplier direction.
                                    oJournalPos = new JournalPos();
                                    oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                    oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                    oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                    oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeVATDuePaymentSupp);
                                    oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemID);
                                    oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                                    oJournalPos.oMember.set_Prop("OpenItemPayment", oSplit.cPayment);
                                    oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                    oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                    oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                    oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                    oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                    oJournalPos.oMember.set_Prop("CurrUnit", sBookingCurrUnit);
                                    oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", lVATAccountID_NotDue);
                                    oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("AccountID", lVATAccountID);
                                    oJournalPos.oMember.set_Prop("CreditAmount", cAmount);
                                    oJournalPos.oMember.set_Prop("CreditAmountInternal", cAmountInternal);
                                    if (!oJournalPos.bSave(oClientInfo))
                                    {
                                        sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                        return false;
                                    }
                                }

                                {
                                    // Counter-position debiting the not-due account against the
                                    // sales VAT account with the same amounts, so the pair
                                    // balances.
                                    oJournalPos = new JournalPos();
                                    oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                    oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                    oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                    oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeVATDuePaymentSupp2);
                                    oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemID);
                                    oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                                    oJournalPos.oMember.set_Prop("OpenItemPayment", oSplit.cPayment);
                                    oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                    oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                    oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                    oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                    oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                    oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                    oJournalPos.oMember.set_Prop("CurrUnit", sBookingCurrUnit);
                                    oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", lVATAccountID);
                                    oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                    oJournalPos.oMember.set_Prop("AccountID", lVATAccountID_NotDue);
                                    oJournalPos.oMember.set_Prop("DebitAmount", cAmount);
                                    oJournalPos.oMember.set_Prop("DebitAmountInternal", cAmountInternal);
                                    if (!oJournalPos.bSave(oClientInfo))
                                    {
                                        sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Umsatzsteuer für die Zahlung");
                                        return false;
                                    }
                                }
                            }

                            // The net part of the split is payment plus cash discount minus the
                            // tax just transferred. Example: payment 119.00, discount 0, tax 19.00
                            // leaves 100.00, so prepayment postings follow; a split consisting
                            // entirely of tax leaves 0 and nothing more is posted for it.
                            if (oSplit.cPaymentInternal + oSplit.cCashDiscountInternal - cAmountInternal != 0)
                            {
                                // VATNotDue is read again from the same row; only the NotDue
                                // option continues, so other non-zero options post the VAT
                                // transfer but no prepayment or exchange-difference positions.
                                if (DataMethods.glGetDBValue(oClientInfo,
                                                             "VATNotDue",
                                                             "tdOpenItemsDebtMain",
                                                             "OpenItemID=" + lOpenItemID,
                                                             0,
                                                             PublicEnums.wfEnumDataSources.wfDataSourceClient) == (int)wfEnumOpenItemVAT.wfEnumOpenItemVATNotDue)
                                {
                                    // The fixed account named 'PrePayReq' for the session's
                                    // division must exist; without it the user is told where to
                                    // configure the fixed account for requested prepayments.
                                    int lAccountMiscID = DataMethods.glGetDBValue(oClientInfo,
                                                                                  "ImpersonalAccountID",
                                                                                  "tdBookingAccounts",
                                                                                  "AccountName='PrePayReq' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                  0,
                                                                                  PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    if (lAccountMiscID == 0)
                                    {
                                        sErr = Dictionary.gsTranslate(oClientInfo, "Bitte hinterlegen Sie unter Rechnungswesen/Finanzbuchhaltung/Grundlagen/Festkonten das Konto für \"Angeforderte Anzahlungen\".");
                                        return false;
                                    }

                                    // The received-prepayments default account is resolved per tax
                                    // key, division and booking date like the VAT accounts, and 0
                                    // again means not configured.
                                    int lPrePayVATAccount = BasicFunctions.glGetDefaultAccount(oClientInfo,
                                                                                               wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesReceivedPrePayments,
                                                                                               lTaxKey,
                                                                                               oSessionPos.oMember.get_lProp("DivisionNr", 0),
                                                                                               oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));

                                    if (lPrePayVATAccount == 0)
                                    {
                                        sErrNumber = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto Erhaltene Anzahlungen für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                                        sErrNumber = StringFunctions.Replace(sErrNumber, "$1", lTaxKey.ToString(), true);
                                        sErr = sErrNumber;
                                        return false;
                                    }

                                    // cAmountInternal and cAmount are overwritten with the net
                                    // amounts, so from here on they no longer hold the tax; the
                                    // prepayment pair below books these net values.
                                    cAmountInternal = oSplit.cPaymentInternal + oSplit.cCashDiscountInternal - cAmountInternal;
                                    cAmount = oSplit.cPayment + oSplit.cCashDiscount - cAmount;

                                    {
                                        // Credits the net amount to the received-prepayments
                                        // account against the PrePayReq account; OpenItemPayment
                                        // still records the split's full booking-currency payment,
                                        // not the net amount.
                                        oJournalPos = new JournalPos();
                                        oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                        oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                        oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                        oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypePrePaymentCust);
                                        oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemID);
                                        oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                                        oJournalPos.oMember.set_Prop("OpenItemPayment", oSplit.cPayment);
                                        oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                        oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                        oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                        oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                        oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                        oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                        oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                        oJournalPos.oMember.set_Prop("CurrUnit", sBookingCurrUnit);
                                        oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                        oJournalPos.oMember.set_Prop("ContraAccountID", lAccountMiscID);
                                        oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                        oJournalPos.oMember.set_Prop("AccountID", lPrePayVATAccount);
                                        oJournalPos.oMember.set_Prop("CreditAmount", cAmount);
                                        oJournalPos.oMember.set_Prop("CreditAmountInternal", cAmountInternal);
                                        // On a failed save the counter-position below is not
                                        // written, and the VAT pair already saved for this split
                                        // stays in place.
                                        if (!oJournalPos.bSave(oClientInfo))
                                        {
                                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Anzahlungskonten für die Zahlung");
                                            return false;
                                        }
                                    }

                                    {
                                        // Counter-position debiting PrePayReq against the
                                        // received-prepayments account with the same net amounts,
                                        // balancing the previous position.
                                        oJournalPos = new JournalPos();
                                        oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                        oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                        oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                        oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypePrePaymentCust2);
                                        oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemID);
                                        oJournalPos.oMember.set_Prop("OpenItemTaxKey", lTaxKey);
                                        oJournalPos.oMember.set_Prop("OpenItemPayment", oSplit.cPayment);
                                        oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                        oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                        oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                        oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                        oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                        oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                        oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                        oJournalPos.oMember.set_Prop("CurrUnit", sBookingCurrUnit);
                                        oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                        oJournalPos.oMember.set_Prop("ContraAccountID", lPrePayVATAccount);
                                        oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                        oJournalPos.oMember.set_Prop("AccountID", lAccountMiscID);
                                        oJournalPos.oMember.set_Prop("DebitAmount", cAmount);
                                        oJournalPos.oMember.set_Prop("DebitAmountInternal", cAmountInternal);
                                        if (!oJournalPos.bSave(oClientInfo))
                                        {
                                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Anzahlungskonten für die Zahlung");
                                            return false;
                                        }
                                    }

                                    // Exchange-difference positions are only considered when the
                                    // session currency needs a rate for the booking period;
                                    // cAmount is then reused as the difference in internal
                                    // currency.
                                    if (Currencies.gbRateNeeded(oClientInfo, oSessionPos.oMember.get_sProp("CurrUnit", ""), oSessionPos.oMember.get_lProp("BookingPeriod", 0)))
                                    {
                                        cAmount = 0;

                                        double dRate;
                                        // With FixCurrAmount the rate is recalculated from the
                                        // session's booking amount and internal booking amount on
                                        // the booking date; otherwise the stored CurrRate is used.
                                        // The same rate is written into both exchange-difference
                                        // positions.
                                        if (oSessionPos.oMember.get_bProp("FixCurrAmount", false))
                                            dRate = Currencies.gdCalcCurrRate(oClientInfo,
                                                                              oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)),
                                                                              oSessionPos.oMember.get_sProp("CurrUnit", ""),
                                                                              oSessionPos.oMember.get_cProp("BookingAmount", 0),
                                                                              oSessionPos.oMember.get_cProp("BookingAmountInternal", 0));
                                        else
                                            dRate = oSessionPos.oMember.get_dProp("CurrRate", 0);

                                        // The open item's currency and its invoiced, internally
                                        // invoiced, paid and cash-discount totals are read to
                                        // compare the payment's value at the payment rate with its
                                        // share of the original internal invoice value.
                                        Recordset rsOpenItem = DataMethods.grsGetDBRecordset(oClientInfo,
                                                                                              "CurrUnit,SumInvoiced,SumInvoicedInternal,SumPayed,SumCashDiscount",
                                                                                              "tdOpenItemsDebtMain",
                                                                                              "OpenItemID=" + lOpenItemID + " AND CustomerID=" + lCustomer,
                                                                                              "",
                                                                                              "",
                                                                                              PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                        // An empty result or a different currency on the open item
                                        // leaves cAmount at 0, so no exchange-difference positions
                                        // are written for this split.
                                        if (!rsOpenItem.EOF && (rsOpenItem.get_Item("CurrUnit").sValue == oSessionPos.oMember.get_sProp("CurrUnit", "")))
                                        {
                                            // A zero invoiced sum would make the proportional
                                            // share below divide by zero, so such items produce no
                                            // difference.
                                            if (rsOpenItem.get_Item("SumInvoiced").cValue != 0)
                                            {
                                                // The compared amount is the open item's
                                                // booking-currency payment plus cash discount, not
                                                // the split's portion, so every split with a net
                                                // amount repeats the whole item's difference
                                                // calculation.
                                                decimal cPosAmount = oPosOpenItem.oMember.get_cProp("PayedAmount", 0) + oPosOpenItem.oMember.get_cProp("CashDiscount", 0);

                                                // When the item is marked completed, the remaining
                                                // open amount replaces the paid amount. Example:
                                                // invoiced 1000.00, paid 600.00, discount 20.00
                                                // gives 380.00.
                                                if (oPosOpenItem.oMember.get_bProp("SetCompleted", false))
                                                    cPosAmount = rsOpenItem.get_Item("SumInvoiced").cValue - rsOpenItem.get_Item("SumPayed").cValue - rsOpenItem.get_Item("SumCashDiscount").cValue;

                                                // The position amount is converted from the session
                                                // currency at dRate for the booking date; the
                                                // remaining arguments are passed as empty string, 0
                                                // and false.
                                                decimal cAmountCalc = Currencies.gcCurrConvert(oClientInfo,
                                                                                               cPosAmount,
                                                                                               oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)),
                                                                                               oSessionPos.oMember.get_sProp("CurrUnit", ""),
                                                                                               dRate,
                                                                                               "",
                                                                                               0,
                                                                                               false);

                                                // If the converted value lies within 0.01 of the
                                                // stored internal payment plus discount, the stored
                                                // value is used instead, so rounding noise does not
                                                // turn into a booked difference.
                                                if (DataTypeFunctions.Abs(cAmountCalc - (oPosOpenItem.oMember.get_cProp("PayedAmountInternal", 0) + oPosOpenItem.oMember.get_cProp("CashDiscountInternal", 0))) <= 0.01m)
                                                    cAmountCalc = oPosOpenItem.oMember.get_cProp("PayedAmountInternal", 0) + oPosOpenItem.oMember.get_cProp("CashDiscountInternal", 0);

                                                // The difference is the converted value minus the
                                                // proportional internal invoice value. Example:
                                                // invoiced 1000.00 foreign and 1100.00 internal,
                                                // position 500.00 converted to 540.00 gives 540.00 -
                                                // 1100.00 * 500.00 / 1000.00 = -10.00.
                                                cAmount = cAmount + cAmountCalc - rsOpenItem.get_Item("SumInvoicedInternal").cValue * cPosAmount / rsOpenItem.get_Item("SumInvoiced").cValue;
                                            }
                                        }

                                        // Differences below 0.01 in absolute value are dropped
                                        // before rounding to two decimals commercially; the result
                                        // is then negated, so the -10.00 of the example becomes
                                        // 10.00.
                                        if (DataTypeFunctions.Abs(cAmount) < 0.01m)
                                            cAmount = 0;

                                        cAmount = DataTypeFunctions.gcRound(cAmount, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                                        cAmount = -cAmount;

                                        if (cAmount != 0)
                                        {
                                            // A negative session booking amount marks a reversal;
                                            // the sign of the difference is flipped once more so
                                            // the account choice below follows the reversed
                                            // direction.
                                            bool bRev = false;

                                            if (oSessionPos.oMember.get_cProp("BookingAmount", 0) < 0)
                                                bRev = true;

                                            if (bRev)
                                                cAmount = -cAmount;

                                            int lAccIDCurr;
                                            // A positive difference after the flips uses the
                                            // 'CurrWin' fixed account of the division, anything
                                            // else the 'CurrLoss' account; either missing account
                                            // stops the method with its own message. In the
                                            // example, 10.00 without reversal selects CurrWin.
                                            if (cAmount > 0)
                                            {
                                                lAccIDCurr = DataMethods.glGetDBValue(oClientInfo, "ImpersonalAccountID", "tdBookingAccounts", "AccountName='CurrWin' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr", 0), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                                if (lAccIDCurr == 0)
                                                {
                                                    sErr = Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursgewinne nicht angegeben.");
                                                    return false;
                                                }
                                            }
                                            else
                                            {
                                                lAccIDCurr = DataMethods.glGetDBValue(oClientInfo, "ImpersonalAccountID", "tdBookingAccounts", "AccountName='CurrLoss' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr", 0), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                                if (lAccIDCurr == 0)
                                                {
                                                    sErr = Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursverluste nicht angegeben.");
                                                    return false;
                                                }
                                            }

                                            {
                                                // First exchange-difference position: account
                                                // PrePayReq against the chosen gain or loss account.
                                                // Only internal amounts are set and the
                                                // booking-currency amount is 0, since the difference
                                                // exists only in the system currency;
                                                // EUTriangularTrade and the rate are copied from the
                                                // session position.
                                                oJournalPos = new JournalPos();
                                                oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                                oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                                oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                                oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeCurrWinPrePayment);
                                                oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                                oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                                oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                                oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                                oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                                oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                                oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                                oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                                                oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                                                oJournalPos.oMember.set_Prop("CurrRate", dRate);
                                                oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                                oJournalPos.oMember.set_Prop("AccountID", lAccountMiscID);
                                                oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                                oJournalPos.oMember.set_Prop("ContraAccountID", lAccIDCurr);
                                                // For 10.00 without reversal this sets
                                                // DebitAmountInternal to 10.00. With reversal the
                                                // difference is -10.00 here and CreditAmountInternal
                                                // is set to -10.00, keeping the sign instead of
                                                // moving to the other side.
                                                if (bRev)
                                                {
                                                    if (cAmount > 0)
                                                    {
                                                        oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                                        oJournalPos.oMember.set_Prop("DebitAmountInternal", -cAmount);
                                                    }
                                                    else
                                                    {
                                                        oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                                        oJournalPos.oMember.set_Prop("CreditAmountInternal", cAmount);
                                                    }
                                                }
                                                else
                                                {
                                                    if (cAmount > 0)
                                                    {
                                                        oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                                        oJournalPos.oMember.set_Prop("DebitAmountInternal", cAmount);
                                                    }
                                                    else
                                                    {
                                                        oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                                        oJournalPos.oMember.set_Prop("CreditAmountInternal", -cAmount);
                                                    }
                                                }
                                                if (!oJournalPos.bSave(oClientInfo))
                                                {
                                                    sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Kursdifferenz-Anzahlungs-Position.");
                                                    return false;
                                                }
                                            }

                                            // Negating the difference makes the second position
                                            // post the opposite side: 10.00 becomes -10.00, which
                                            // without reversal is booked as CreditAmountInternal
                                            // 10.00.
                                            cAmount = -cAmount;

                                            {
                                                // Counter-position with account and contra account
                                                // swapped, gain or loss account first and PrePayReq
                                                // as contra, so both positions carry the same
                                                // internal amount on opposite sides.
                                                oJournalPos = new JournalPos();
                                                oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                                oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                                oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                                oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeCurrWinPrePayment2);
                                                oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                                                oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                                oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                                oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                                oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
                                                oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                                oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                                oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                                                oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                                                oJournalPos.oMember.set_Prop("CurrRate", dRate);
                                                oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                                oJournalPos.oMember.set_Prop("AccountID", lAccIDCurr);
                                                oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                                oJournalPos.oMember.set_Prop("ContraAccountID", lAccountMiscID);
                                                // With reversal the flipped difference of 10.00 goes
                                                // to DebitAmountInternal as -10.00, mirroring the
                                                // -10.00 credit of the first position.
                                                if (bRev)
                                                {
                                                    if (cAmount > 0)
                                                    {
                                                        oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                                        oJournalPos.oMember.set_Prop("DebitAmountInternal", -cAmount);
                                                    }
                                                    else
                                                    {
                                                        oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                                        oJournalPos.oMember.set_Prop("CreditAmountInternal", cAmount);
                                                    }
                                                }
                                                else
                                                {
                                                    if (cAmount > 0)
                                                    {
                                                        oJournalPos.oMember.set_Prop("DebitAmount", 0);
                                                        oJournalPos.oMember.set_Prop("DebitAmountInternal", cAmount);
                                                    }
                                                    else
                                                    {
                                                        oJournalPos.oMember.set_Prop("CreditAmount", 0);
                                                        oJournalPos.oMember.set_Prop("CreditAmountInternal", -cAmount);
                                                    }
                                                }
                                                if (!oJournalPos.bSave(oClientInfo))
                                                {
                                                    sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Kursdifferenz-Anzahlungs-Gegen-Position.");
                                                    return false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reached when no open item needed posting or all positions for every open item were
            // saved.
            return true;
        }
    }
}
