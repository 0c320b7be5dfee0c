/*
 * Writes the open items of one booking session position into the open-item tables.
 * mbWriteOpenItems first has mbWriteAccountOpenItems write the clearing-account entries from
 * oAccOpenItems. It then uses the position's debit and credit account types to decide whether its
 * oOpenItems belong to a customer or a supplier. For each entry it looks up an existing item by
 * number and account, and then creates that item, edits it, or books a payment against it. Both
 * methods return false at the first failure, and the payment path writes the remaining amounts
 * back onto each SessionPosOpenItem.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.OpenItems;
using dorrador.TalsaLor.OpenItems.Accounting;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.Main
{
    public partial class BookingMain
    {
        /// <summary>
        /// Returns true when there is nothing to write or every entry was handled, and false with a
        /// translated message in sErr (or the callee's message) otherwise. Items written before a
        /// failing entry are not revisited here.
        /// </summary>
        private static bool mbWriteOpenItems(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
        {
            // Clearing-account entries are written before anything else, and also for OIHandling
            // positions, because the OIHandling early return comes after this call. A failure here
            // stops the method before any customer or supplier item is touched.
            if (!mbWriteAccountOpenItems(oClientInfo, oSessionPos, ref sErr)) return false;

            // At most one of these two IDs gets the matched account; the other stays 0. The loop
            // below picks its branch by which one is above 0.
            int lBuDebtorID = 0;
            int lBuCrediterID = 0;
            // Left unassigned on purpose: each branch of the account-type chain below either
            // assigns it or returns, which satisfies definite assignment.
            int lContraAccountID;

            // ID of the current entry's item. It is 0 when the lookup finds nothing, and later
            // holds the created item's ID, which is the target of the edit or payment calls.
            int lXXXID;

            // Filled by the payment booking through ref. They are shared across loop iterations
            // and overwritten by each payment call.
            decimal cRemainAmount = 0;
            decimal cRemainInternalAmount = 0;

            bool bTaxationMethodNotDue;
            bool bReaBankA = false;

            // An OIHandling position writes no customer or supplier items. It still returns true,
            // because the clearing-account step has already run.
            if (oSessionPos.oMember.get_lProp("OpenItemType", 0) == (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeOIHandling) return true;

            // For a payment (or negative payment), existing items are never edited. Instead, the
            // paid amount and cash discount of each entry are booked against the item as a
            // payment.
            if (oSessionPos.oMember.get_lProp("OpenItemType", 0) == (int)wfEnumOpenItemTypes.wfEnumOpenItemTypePayment ||
                oSessionPos.oMember.get_lProp("OpenItemType", 0) == (int)wfEnumOpenItemTypes.wfEnumOpenItemTypePaymentNeg) bReaBankA = true;


            // The debit side is checked before the credit side, so the debit account wins when
            // both sides are debtor or creditor accounts. The other side of the line always
            // becomes the contra account passed to the payment booking. Below, lBuDebtorID runs
            // the supplier items (tdOpenItemsCredMain) and lBuCrediterID the customer items, so a
            // customer account goes to lBuCrediterID and a supplier account to lBuDebtorID.
            if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
            {
                lBuCrediterID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
                lContraAccountID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
            }
            else if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
            {
                lBuDebtorID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
                lContraAccountID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
            }
            else if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
            {
                lBuCrediterID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
                lContraAccountID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
            }
            else if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
            {
                lBuDebtorID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
                lContraAccountID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
            }
            else
            {
                // Reached when neither side is a customer or supplier account. No entry of
                // oOpenItems is written in that case.
                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Debitors / Kreditors");
                return false;
            }

            // The taxation-method lookup gets false (purchase) for a supplier and true (sales) for a
            // customer. The import flag forces "not due" on only for a customer.
            if (lBuDebtorID > 0)//für Debitor
                bTaxationMethodNotDue = BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, false);
            else if ((oSessionPos.oMember.get_lProp("SessionPosFlags", 0) & (int)wfEnumSessionPosFlags.wfEnumSessionPosFlagImportOpenItemWithoutVATNotDue) != 0)
                bTaxationMethodNotDue = true;
            else
                bTaxationMethodNotDue = BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, true);


            // Each entry is handled on its own: look up, then create, edit or pay. If the matched
            // account property was 0, neither ID is above 0 and every entry is skipped without
            // error.
            foreach (SessionPosOpenItem oSPOI in oSessionPos.oOpenItems)
            {
                if (lBuDebtorID > 0)//für Debitor
                {
                    // Looks up the existing item by the entry's number (quoted via gsStr2Sql) and
                    // this supplier. A result of 0 selects the create path.
                    lXXXID = DataMethods.glGetDBValue(oClientInfo, "OpenItemID", "tdOpenItemsCredMain", "OpenItemNr=" + DataTools.gsStr2Sql(oSPOI.oMember.get_sProp("OpenItemNumber", "")) +
                        " AND SupplierID=" + lBuDebtorID, 0, wfEnumDataSources.wfDataSourceClient);

                    // The item is filled the same way for create and edit. Header fields (booking,
                    // period, document, currency) come from the position; terms, amounts and card
                    // data come from the entry.
                    OpenItem oNewOpenItem = new OpenItem();
                    oNewOpenItem.sOpenItemNr = oSPOI.oMember.get_sProp("OpenItemNumber", "");
                    oNewOpenItem.lBookingID = oSessionPos.oMember.get_lProp("PosID", 0);
                    oNewOpenItem.lBookingSource = (int)wfEnumSessionPosSources.wfEnumSessionPosSourceFMS;
                    oNewOpenItem.dtBookingDate = oSessionPos.oMember.get_dtProp("BookingDate", (DateTime)default(DateTime));
                    oNewOpenItem.lDivisionNr = oSessionPos.oMember.get_lProp("DivisionNr", 0);
                    oNewOpenItem.lPeriod = oSessionPos.oMember.get_lProp("BookingPeriod", 0);

                    // Terms count from the entry's valuta date. If that is not a valid date, the
                    // position's document date is used instead.
                    oNewOpenItem.dtInitialDate = oSPOI.oMember.get_dtProp("ValutaDate", (DateTime)default(DateTime));
                    if (!DataTypeFunctions.gbDate(oNewOpenItem.dtInitialDate)) oNewOpenItem.dtInitialDate = oSessionPos.oMember.get_dtProp("DocumentDate", (DateTime)default(DateTime));

                    oNewOpenItem.lAccountID = lBuDebtorID;
                    oNewOpenItem.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", "SupplierID=" + lBuDebtorID,
                        0, wfEnumDataSources.wfDataSourceClient);

                    oNewOpenItem.sDocumentNr = oSessionPos.oMember.get_sProp("DocumentNumber", "");
                    oNewOpenItem.dtDocumentDate = oSessionPos.oMember.get_dtProp("DocumentDate", (DateTime)default(DateTime));
                    oNewOpenItem.lPaymentCondition = oSPOI.oMember.get_lProp("PaymentCondition", 0);
                    oNewOpenItem.sCollectionType = oSPOI.oMember.get_sProp("CollectionType", "");
                    oNewOpenItem.lPaymentTarget = oSPOI.oMember.get_lProp("PaymentTarget", 0);
                    oNewOpenItem.lCashDiscountDuration1 = oSPOI.oMember.get_lProp("CashDiscountDuration1", 0);
                    oNewOpenItem.lCashDiscountDuration2 = oSPOI.oMember.get_lProp("CashDiscountDuration2", 0);

                    oNewOpenItem.cCashDiscountPercentage1 = oSPOI.oMember.get_cProp("CashDiscountPercent1", (decimal)0);
                    oNewOpenItem.cCashDiscountPercentage2 = oSPOI.oMember.get_cProp("CashDiscountPercent2", (decimal)0);

                    // Each due date is the initial date plus a number of days. For example, a
                    // target of 30 and a first discount duration of 10 give a due date 30 days and
                    // a first discount date 10 days after the initial date; a duration of 0 gives
                    // the initial date itself.
                    oNewOpenItem.dtDueDate = DataTypeFunctions.DateAdd("d", oNewOpenItem.lPaymentTarget, oNewOpenItem.dtInitialDate);
                    oNewOpenItem.dtDueDateCashDiscount1 = DataTypeFunctions.DateAdd("d", oNewOpenItem.lCashDiscountDuration1, oNewOpenItem.dtInitialDate);
                    oNewOpenItem.dtDueDateCashDiscount2 = DataTypeFunctions.DateAdd("d", oNewOpenItem.lCashDiscountDuration2, oNewOpenItem.dtInitialDate);
                    oNewOpenItem.lRepresentativeID = oSPOI.oMember.get_lProp("RepresentativeID", 0);

                    oNewOpenItem.sCurrUnit = oSessionPos.oMember.get_sProp("CurrUnit", "");
                    oNewOpenItem.cInvoice = oSPOI.oMember.get_cProp("InvoicedAmount", (decimal)0);
                    oNewOpenItem.cInvoiceInternal = oSPOI.oMember.get_cProp("InvoicedAmountInternal", (decimal)0);
                    oNewOpenItem.cSumInvoicedCashDiscountable = oSPOI.oMember.get_cProp("InvoicedCashDiscountable", (decimal)0);
                    oNewOpenItem.lHasSumCashDiscountable = oSPOI.oMember.get_lProp("HasSumCashDiscountable", 0);

                    oNewOpenItem.sMemo = "";

                    oNewOpenItem.sCreditCard = oSPOI.oMember.get_sProp("CreditCard", "");
                    oNewOpenItem.sCreditCardNumber = oSPOI.oMember.get_sProp("CreditCardNumber", "");
                    oNewOpenItem.sCreditCardCheckNumber = oSPOI.oMember.get_sProp("CreditCardCheckNumber", "");
                    oNewOpenItem.lCreditCardValidTo = oSPOI.oMember.get_lProp("CreditCardValidTo", 0);
                    oNewOpenItem.sCreditCardPermission = oSPOI.oMember.get_sProp("CreditCardPermission", "");
                    oNewOpenItem.sCreditCardHolder = oSPOI.oMember.get_sProp("CreditCardHolder", "");

                    // The position's tax key is the default. Only on the create path does an
                    // entry's own nonzero key replace it, so edits keep the position's key.
                    oNewOpenItem.lTaxKey = oSessionPos.oMember.get_lProp("TaxKey", 0);

                    if (lXXXID == 0)
                    {
                        //Bestimmen des Steuerschlüssels
                        if (oSPOI.oMember.get_lProp("TaxKey", 0) != 0) oNewOpenItem.lTaxKey = oSPOI.oMember.get_lProp("TaxKey", 0);

                        // An entry whose five amounts are all zero creates no item. lXXXID stays
                        // 0, and because the paid amounts and discount are zero as well, the
                        // payment step below also skips it.
                        if (oSPOI.oMember.get_cProp("InvoicedAmount", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("InvoicedAmountInternal", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("PayedAmount", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("CashDiscount", (decimal)0) != 0
                            )
                        {
                            // The created ID is read back from oNewOpenItem.lOpenItemID. A zero ID
                            // is turned into an error even when the call itself returned true.
                            if (!OICredAccounting.gbAddNewOpenItem(oClientInfo, oNewOpenItem, ref sErr, true)) return false;

                            lXXXID = oNewOpenItem.lOpenItemID;

                            if (lXXXID == 0)
                            {
                                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Erzeugen des Offenen Posten.");
                                return false;
                            }
                            // VATNotDue is set by a separate update after the insert. It therefore
                            // applies only to items created here, never to edited ones.
                            if (bTaxationMethodNotDue)
                                DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemsCredMain", "VATNotDue=-1", "OpenItemID=" + lXXXID);
                        }
                    }
                    else if (!bReaBankA)
                    {
                        // An existing item is edited only outside the payment case. During a
                        // payment it is left as is and only receives the payment below.
                        if (!OICredAccounting.gbAddEditOpenItem(oClientInfo, oNewOpenItem, 0, ref sErr, lXXXID)) return false;
                    }



                    // A payment is booked only when the paid amount, the internal paid amount or
                    // the cash discount is nonzero. On the create path the item was made just
                    // above, so lXXXID is the new ID here.
                    if (bReaBankA && (
                        oSPOI.oMember.get_cProp("PayedAmount", (decimal)0) != 0 ||
                        oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0) != 0 ||
                        oSPOI.oMember.get_cProp("CashDiscount", (decimal)0) != 0)
                        )
                    {
                        // Books the entry's paid amount and discount, foreign and internal,
                        // against lXXXID with lContraAccountID as the counter side. It uses the
                        // document date and booking date, and passes SetCompleted and
                        // FixCurrAmount through.
                        if (!OICredAccounting.gbAddPaymentEx(oClientInfo, lXXXID, oSessionPos.oMember.get_dtProp("DocumentDate", (DateTime)default(DateTime)),
                          oSessionPos.oMember.get_sProp("CurrUnit", ""),
                          oSPOI.oMember.get_cProp("PayedAmount", (decimal)0),
                          oSPOI.oMember.get_cProp("CashDiscount", (decimal)0),
                          oSPOI.oMember.get_bProp("SetCompleted", false),
                          lContraAccountID,
                          oSessionPos.oMember.get_sProp("DocumentNumber", ""),
                          true,
                          oSessionPos.oMember.get_lProp("PosID", 0),
                          (int)wfEnumSessionPosSources.wfEnumSessionPosSourceFMS,
                          ref cRemainAmount, ref cRemainInternalAmount,
                          oSessionPos.oMember.get_dtProp("BookingDate", (DateTime)default(DateTime)),
                          oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0),
                          oSPOI.oMember.get_cProp("CashDiscountInternal", (decimal)0),
                          oSessionPos.oMember.get_bProp("FixCurrAmount", false)
                        ))
                        {
                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Zahlung");
                            return false;
                        }

                        // The foreign remainder goes back onto the entry. The internal remainder
                        // from the call is then replaced by converting cRemainAmount from CurrUnit
                        // at the position's CurrRate on the booking date, so the stored internal
                        // value is derived from the foreign one.
                        oSPOI.oMember.set_Prop("RemainAmount", cRemainAmount);
                        cRemainInternalAmount = Currencies.gcCurrConvert(oClientInfo, cRemainAmount, oSessionPos.oMember.get_dtProp("BookingDate", (DateTime)default(DateTime)), oSessionPos.oMember.get_sProp("CurrUnit", ""), oSessionPos.oMember.get_dProp("CurrRate", (double)0), "", 0, true);
                        oSPOI.oMember.set_Prop("RemainAmountInternal", cRemainInternalAmount);
                    }
                }
                else if (lBuCrediterID > 0)//für Kreditor
                {
                    // Customer branch: same steps as the supplier branch, but with
                    // tdOpenItemsDebtMain, CustomerID and tdCustomers. It also sets the reference
                    // text and bank data ID.
                    lXXXID = DataMethods.glGetDBValue(oClientInfo, "OpenItemID", "tdOpenItemsDebtMain", "OpenItemNr=" + DataTools.gsStr2Sql(oSPOI.oMember.get_sProp("OpenItemNumber", "")) +
                        " AND CustomerID=" + lBuCrediterID, 0, wfEnumDataSources.wfDataSourceClient);

                    OpenItem oNewOpenItem = new OpenItem();


                    // Only customer items carry the position's reference text. Further down, they
                    // also get the entry's BankDataID as lOPBankDataID.
                    oNewOpenItem.sReferenceText = oSessionPos.oMember.get_sProp("ReferenceText", "");

                    oNewOpenItem.sOpenItemNr = oSPOI.oMember.get_sProp("OpenItemNumber", "");
                    oNewOpenItem.lBookingID = oSessionPos.oMember.get_lProp("PosID", 0);
                    oNewOpenItem.lBookingSource = (int)wfEnumSessionPosSources.wfEnumSessionPosSourceFMS;
                    oNewOpenItem.dtBookingDate = oSessionPos.oMember.get_dtProp("BookingDate", (DateTime)default(DateTime));
                    oNewOpenItem.lDivisionNr = oSessionPos.oMember.get_lProp("DivisionNr", 0);
                    oNewOpenItem.lPeriod = oSessionPos.oMember.get_lProp("BookingPeriod", 0);

                    oNewOpenItem.dtInitialDate = oSPOI.oMember.get_dtProp("ValutaDate", (DateTime)default(DateTime));
                    // Same fallback as for suppliers: document date when the valuta date is not a
                    // valid date.
                    if (!DataTypeFunctions.gbDate(oNewOpenItem.dtInitialDate)) oNewOpenItem.dtInitialDate = oSessionPos.oMember.get_dtProp("DocumentDate", (DateTime)default(DateTime));

                    oNewOpenItem.lAccountID = lBuCrediterID;
                    oNewOpenItem.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lBuCrediterID,
                        0, wfEnumDataSources.wfDataSourceClient);

                    oNewOpenItem.sDocumentNr = oSessionPos.oMember.get_sProp("DocumentNumber", "");
                    oNewOpenItem.dtDocumentDate = oSessionPos.oMember.get_dtProp("DocumentDate", (DateTime)default(DateTime));
                    oNewOpenItem.lPaymentCondition = oSPOI.oMember.get_lProp("PaymentCondition", 0);
                    oNewOpenItem.sCollectionType = oSPOI.oMember.get_sProp("CollectionType", "");
                    oNewOpenItem.lPaymentTarget = oSPOI.oMember.get_lProp("PaymentTarget", 0);
                    oNewOpenItem.lCashDiscountDuration1 = oSPOI.oMember.get_lProp("CashDiscountDuration1", 0);
                    oNewOpenItem.lCashDiscountDuration2 = oSPOI.oMember.get_lProp("CashDiscountDuration2", 0);

                    oNewOpenItem.cCashDiscountPercentage1 = oSPOI.oMember.get_cProp("CashDiscountPercent1", (decimal)0);
                    oNewOpenItem.cCashDiscountPercentage2 = oSPOI.oMember.get_cProp("CashDiscountPercent2", (decimal)0);

                    // Due dates are computed as in the supplier branch: initial date plus target
                    // or discount days.
                    oNewOpenItem.dtDueDate = DataTypeFunctions.DateAdd("d", oNewOpenItem.lPaymentTarget, oNewOpenItem.dtInitialDate);
                    oNewOpenItem.dtDueDateCashDiscount1 = DataTypeFunctions.DateAdd("d", oNewOpenItem.lCashDiscountDuration1, oNewOpenItem.dtInitialDate);
                    oNewOpenItem.dtDueDateCashDiscount2 = DataTypeFunctions.DateAdd("d", oNewOpenItem.lCashDiscountDuration2, oNewOpenItem.dtInitialDate);
                    oNewOpenItem.lRepresentativeID = oSPOI.oMember.get_lProp("RepresentativeID", 0);

                    oNewOpenItem.sCurrUnit = oSessionPos.oMember.get_sProp("CurrUnit", "");
                    oNewOpenItem.cInvoice = oSPOI.oMember.get_cProp("InvoicedAmount", (decimal)0);
                    oNewOpenItem.cInvoiceInternal = oSPOI.oMember.get_cProp("InvoicedAmountInternal", (decimal)0);
                    oNewOpenItem.cSumInvoicedCashDiscountable = oSPOI.oMember.get_cProp("InvoicedCashDiscountable", (decimal)0);
                    oNewOpenItem.lHasSumCashDiscountable = oSPOI.oMember.get_lProp("HasSumCashDiscountable", 0);

                    oNewOpenItem.sMemo = "";

                    oNewOpenItem.sCreditCard = oSPOI.oMember.get_sProp("CreditCard", "");
                    oNewOpenItem.sCreditCardNumber = oSPOI.oMember.get_sProp("CreditCardNumber", "");
                    oNewOpenItem.sCreditCardCheckNumber = oSPOI.oMember.get_sProp("CreditCardCheckNumber", "");
                    oNewOpenItem.lCreditCardValidTo = oSPOI.oMember.get_lProp("CreditCardValidTo", 0);
                    oNewOpenItem.sCreditCardPermission = oSPOI.oMember.get_sProp("CreditCardPermission", "");
                    oNewOpenItem.sCreditCardHolder = oSPOI.oMember.get_sProp("CreditCardHolder", "");

                    oNewOpenItem.lTaxKey = oSessionPos.oMember.get_lProp("TaxKey", 0);
                    oNewOpenItem.lOPBankDataID = oSPOI.oMember.get_lProp("BankDataID", 0);

                    // Create path for customers. The entry's nonzero tax key applies here only,
                    // and an entry with all five amounts at zero is skipped.
                    if (lXXXID == 0)
                    {
                        //Bestimmen des Steuerschlüssels
                        if (oSPOI.oMember.get_lProp("TaxKey", 0) != 0) oNewOpenItem.lTaxKey = oSPOI.oMember.get_lProp("TaxKey", 0);

                        if (oSPOI.oMember.get_cProp("InvoicedAmount", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("InvoicedAmountInternal", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("PayedAmount", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0) != 0 ||
                            oSPOI.oMember.get_cProp("CashDiscount", (decimal)0) != 0
                            )
                        {
                            if (!OIDebtAccounting.gbAddNewOpenItem(oClientInfo, oNewOpenItem, ref sErr, true)) return false;

                            // A zero ID after a successful call is still reported as a creation
                            // error.
                            lXXXID = oNewOpenItem.lOpenItemID;

                            if (lXXXID == 0)
                            {
                                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Erzeugen des Offenen Posten.");
                                return false;
                            }

                            if (bTaxationMethodNotDue)
                            {
                                // With the import flag set, bTaxationMethodNotDue was forced to
                                // true for customers, so every new imported customer item gets
                                // VATNotDue=3. Without the flag it gets -1, as supplier items do.
                                if ((oSessionPos.oMember.get_lProp("SessionPosFlags", 0) & (int)wfEnumSessionPosFlags.wfEnumSessionPosFlagImportOpenItemWithoutVATNotDue) != 0)
                                    DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemsDebtMain", "VATNotDue=3", "OpenItemID=" + lXXXID);
                                else
                                    DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemsDebtMain", "VATNotDue=-1", "OpenItemID=" + lXXXID);
                            }
                        }
                    }
                    else if (!bReaBankA)
                    {
                        // As for suppliers, an existing customer item is edited only when this is
                        // not a payment position.
                        if (!OIDebtAccounting.gbAddEditOpenItem(oClientInfo, oNewOpenItem, 0, ref sErr, lXXXID)) return false;
                    }

                    if (bReaBankA && (
                        oSPOI.oMember.get_cProp("PayedAmount", (decimal)0) != 0 ||
                        oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0) != 0 ||
                        oSPOI.oMember.get_cProp("CashDiscount", (decimal)0) != 0)
                        )
                    {
                        // Same payment booking as the supplier branch, against the customer item
                        // and with the same contra account.
                        if (!OIDebtAccounting.gbAddPaymentEx(oClientInfo, lXXXID, oSessionPos.oMember.get_dtProp("DocumentDate", (DateTime)default(DateTime)),
                          oSessionPos.oMember.get_sProp("CurrUnit", ""),
                          oSPOI.oMember.get_cProp("PayedAmount", (decimal)0),
                          oSPOI.oMember.get_cProp("CashDiscount", (decimal)0),
                          oSPOI.oMember.get_bProp("SetCompleted", false),
                          lContraAccountID,
                          oSessionPos.oMember.get_sProp("DocumentNumber", ""),
                          true,
                          oSessionPos.oMember.get_lProp("PosID", 0),
                          (int)wfEnumSessionPosSources.wfEnumSessionPosSourceFMS,
                          ref cRemainAmount, ref cRemainInternalAmount,
                          oSessionPos.oMember.get_dtProp("BookingDate", (DateTime)default(DateTime)),
                          oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0),
                          oSPOI.oMember.get_cProp("CashDiscountInternal", (decimal)0),
                          oSessionPos.oMember.get_bProp("FixCurrAmount", false)
                        ))
                        {
                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Zahlung");
                            return false;
                        }

                        // The entry's remainder is stored, and its internal value is recomputed
                        // from the foreign remainder at the position's rate.
                        oSPOI.oMember.set_Prop("RemainAmount", cRemainAmount);
                        cRemainInternalAmount = Currencies.gcCurrConvert(oClientInfo, cRemainAmount, oSessionPos.oMember.get_dtProp("BookingDate", (DateTime)default(DateTime)), oSessionPos.oMember.get_sProp("CurrUnit", ""), oSessionPos.oMember.get_dProp("CurrRate", (double)0), "", 0, true);
                        oSPOI.oMember.set_Prop("RemainAmountInternal", cRemainInternalAmount);
                    }
                }
            }







            // Reached when every entry was created, edited, paid or skipped.
            return true;
        }

        /// <summary>
        /// Writes the entries of oAccOpenItems into tdOpenItemsImpAcMain, keyed by item number and
        /// clearing account. When the position is not an account open-item type, it returns true
        /// without writing anything.
        /// </summary>
        private static bool mbWriteAccountOpenItems(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
        {

            bool bMultipleAccounts = false;
            string sErrorTranslate = null;
            // Besides the result, the call can hand back an untranslated error text through
            // sErrorTranslate.
            bool bIsAccOiType = oSessionPos.bIsAccountOpenItemType(oClientInfo, ref bMultipleAccounts, ref sErrorTranslate);

            // A returned error text takes precedence over the result. It is translated into
            // oClientInfo.oErrors rather than sErr, and the method fails.
            if (!string.IsNullOrEmpty(sErrorTranslate))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, sErrorTranslate));
                return false;
            }
			
			
			//nicht beachten, wenn sonstiges Konto
			if (!bIsAccOiType)
			{
				return true;
			}

            foreach (SessionPosOpenItem oSPOI in oSessionPos.oAccOpenItems)
            {
                // The clearing account ID and the item number together identify an existing item.
                int iClAccoutnId = oSPOI.oMember.get_lProp("ClearingAccountID", 0);
                string sOiNumber = oSPOI.oMember.get_sProp("OpenItemNumber", "");

                QueryParams paramsListExistentOI = new QueryParams();
                paramsListExistentOI.AddParamString("OpenItemNr", sOiNumber);
                paramsListExistentOI.AddParamInt("Account", iClAccoutnId);

                // The lookup passes the number and account as named parameters. A result of 0
                // means no such item and selects the create path.
                int lOpenItemID = DataMethods.glGetDBValuePQ(oClientInfo, "OpenItemID", "tdOpenItemsImpAcMain",
                                                    "OpenItemNr=@OpenItemNr AND AccountID=@Account",
                                                    paramsListExistentOI, 0, wfEnumDataSources.wfDataSourceClient);

                // Invoiced amounts go to the debit fields and paid amounts to the credit fields.
                // Unlike customer and supplier items, no terms, tax key or address are set.
                OpenItem oNewOpenItem = new OpenItem()
                {
                    sOpenItemNr = oSPOI.oMember.get_sProp("OpenItemNumber", ""),
                    lBookingID = oSessionPos.oMember.get_lProp("PosID", 0),
                    lBookingSource = (int)wfEnumSessionPosSources.wfEnumSessionPosSourceFMS,
                    dtBookingDate = oSessionPos.oMember.get_dtProp("BookingDate", (DateTime)default(DateTime)),
                    lDivisionNr = oSessionPos.oMember.get_lProp("DivisionNr", 0),
                    lPeriod = oSessionPos.oMember.get_lProp("BookingPeriod", 0),

                    sDocumentNr = oSessionPos.oMember.get_sProp("DocumentNumber", ""),
                    dtDocumentDate = oSessionPos.oMember.get_dtProp("DocumentDate", (DateTime)default(DateTime)),

                    sCurrUnit = oSessionPos.oMember.get_sProp("CurrUnit", ""),
                    cDebt = oSPOI.oMember.get_cProp("InvoicedAmount", (decimal)0),
                    cDebtInternal = oSPOI.oMember.get_cProp("InvoicedAmountInternal", (decimal)0),
                    cCred = oSPOI.oMember.get_cProp("PayedAmount", (decimal)0),
                    cCredInternal = oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0),
                    lAccountID =  iClAccoutnId
                };

                if (lOpenItemID == 0)
                {
                    // Unlike the customer and supplier paths, cash discount is not among the
                    // checked amounts. An entry with these four amounts all zero creates nothing.
                    if (oSPOI.oMember.get_cProp("InvoicedAmount", (decimal)0) != 0 ||
                        oSPOI.oMember.get_cProp("InvoicedAmountInternal", (decimal)0) != 0 ||
                        oSPOI.oMember.get_cProp("PayedAmount", (decimal)0) != 0 ||
                        oSPOI.oMember.get_cProp("PayedAmountInternal", (decimal)0) != 0
                        )
                    {
                        // The new ID is read back from oNewOpenItem. A zero ID is reported with a
                        // translated message in sErr.
                        if (!OIAccounting.gbAddNewOpenItem(oClientInfo, oNewOpenItem)) return false;

                        lOpenItemID = oNewOpenItem.lOpenItemID;
                        if (lOpenItemID == 0)
                        {
                            sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Erzeugen des Offenen Posten.");
                            return false;
                        }
                    }
                }
                else 
                {
                    // An existing item is always edited here, whatever the open item type. This
                    // path has no payment-only case as mbWriteOpenItems has.
                    if (!OIAccounting.gbAddEditOpenItem(oClientInfo, oNewOpenItem, 0, lOpenItemID))
                        return false;
                }

                
            }

            // Reached when every clearing-account entry was created, edited or skipped.
            return true;
        }




    }
}
