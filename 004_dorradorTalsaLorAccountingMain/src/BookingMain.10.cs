/*
 * Writes off the remaining balance of open items that a booking-session position marks as
 * completed, posting the split amounts as journal entries. The method first decides from the
 * session position whether the counterpart is a customer or a supplier, which side it sits on, and
 * which group account applies. For each flagged open item it fetches the amount splits from
 * BasicFunctions. For each split it resolves the tax and write-off accounts, derives the VAT, and
 * saves a net write-off position, a cost journal, a tax record, an optional tax position, a gross
 * position on the customer or supplier and a gross position on the group account. Any failure sets
 * sErr and returns false at once; nothing here removes positions already saved in the same run.
 */
using System;
using System.Collections.Generic;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.Main
{
    public partial class BookingMain
    {
        /// <summary>
        /// Returns true when the position needs no write-off or when every write-off posting was
        /// saved. Returns false with a translated message in sErr on the first failure. It only
        /// reads the session position and its open items and creates new journal rows; it does not
        /// change the session objects.
        /// </summary>
        private static Boolean mbWriteOpenItemCompleted(dorrador.Sys.Data.ClientInfo oClientInfo, SessionPos oSessionPos, ref String sErr)
        {
            // Only OpenItemType 2 and 4 are handled. Any other value, including a missing property
            // that defaults to 0, leaves the method with true and writes nothing.
            if (oSessionPos.oMember.get_lProp("OpenItemType", 0) != 2 && oSessionPos.oMember.get_lProp("OpenItemType", 0) != 4) return true;
            // Type 4 sets bReverse, which swaps the debit and credit sides of every position
            // written below. It does not change the sign of any amount.
            Boolean bReverse = false;
            // bInvert negates all four amounts after rounding. It is set when a customer sits on
            // the debit side or a supplier on the credit side.
            Boolean bInvert = false;
            JournalPos oJournalPos;
            Int32 lTaxAutoAccountID = 0;
            // Assigned per split, either from the open item's own CompletedAccountID or from a
            // default-account lookup.
            Int32 lBruttoAccountID;
            Int32 lCustomerID = 0;
            Int32 lSupplierID = 0;
            // Needs no default, because both branches that do not return assign it before the loop
            // reads it.
            Int32 lGroupAccountID;
            Boolean bCustomer = false;
            // Only the customer branch sets this flag. It stays false for suppliers, so the
            // supplier VAT-account lookup is called without it.
            Boolean bVATNotDue = false;
            // Starts empty and is replaced by the split collection of each qualifying open item.
            dorrador.Sys.Tools.Collection oCashDiscountCol = new dorrador.Sys.Tools.Collection();
            // Currency of the session position, used only to round the foreign-currency VAT. The
            // internal VAT is rounded with an empty unit instead.
            String sCurrUnit = oSessionPos.oMember.get_sProp("CurrUnit", "");

            if (oSessionPos.oMember.get_lProp("OpenItemType", 0) == 4)
                bReverse = true;

            // The customer test runs first. If either side is a debitor, the customer path wins,
            // even when the other side is a creditor.
            if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor ||
                oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
            {
                bCustomer = true;
                // Example: with DebitAccountType debitor and DebitAccount 500, lCustomerID becomes
                // 500 and the amounts are negated later. With the customer on the credit side,
                // they keep their sign.
                if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
                {
                    lCustomerID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
                    bInvert = true;
                }
                else
                    lCustomerID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
                // The group account is resolved once per call from the customer and division. The
                // last position of every split posts to it.
                lGroupAccountID = mlGetCustomerGroupAccountID(oClientInfo, lCustomerID
                    , oSessionPos.oMember.get_lProp("DivisionNr", 0));
            }
            else if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor ||
                oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
            {
                // Mirrors the customer case with the sides swapped: a supplier on the credit side
                // triggers inversion.
                if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
                {
                    lSupplierID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
                    bInvert = true;
                }
                else
                    lSupplierID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
                lGroupAccountID = mlGetSupplierGroupAccountID(oClientInfo, lSupplierID
                    , oSessionPos.oMember.get_lProp("DivisionNr", 0));
            }
            else
            {
                // Neither side is a debitor or creditor, so there is no personal account to write
                // off against. The translated error is returned.
                sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Steuerart für OP-Ausbuchung.");
                return false;
            }

            // Each open item attached to the session position is checked on its own. Items that do
            // not qualify are skipped silently.
            foreach (SessionPosOpenItem oSessionPosOpenItem in oSessionPos.oOpenItems)
            {
                // An item must be flagged SetCompleted and have a nonzero remainder in at least
                // one currency. A flagged item with both remainders zero produces no postings.
                if (oSessionPosOpenItem.oMember.get_bProp("SetCompleted", false) == true &&
                    (oSessionPosOpenItem.oMember.get_cProp("RemainAmount", 0) != 0 || oSessionPosOpenItem.oMember.get_cProp("RemainAmountInternal", 0) != 0))
                {
                    // This ID is written as OpenItemID on every journal position created for this
                    // item.
                    Int32 lBookingItemID = oSessionPosOpenItem.oMember.get_lProp("OpenItemPosID", 0);
                    // The split lookup takes the open item number, the personal account and both
                    // remainders. Each returned split supplies a tax key, discount amounts in both
                    // currencies, and a cost center and objective.
                    if (bCustomer)
                        oCashDiscountCol = BasicFunctions.mcolGetCashDiscountSplitCust(oClientInfo
                            , oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", "")
                            , lCustomerID
                            , oSessionPosOpenItem.oMember.get_cProp("RemainAmount", 0)
                            , oSessionPosOpenItem.oMember.get_cProp("RemainAmountInternal", 0));
                    else
                        oCashDiscountCol = BasicFunctions.mcolGetCashDiscountSplitSupp(oClientInfo
                            , oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", "")
                            , lSupplierID
                            , oSessionPosOpenItem.oMember.get_cProp("RemainAmount", 0)
                            , oSessionPosOpenItem.oMember.get_cProp("RemainAmountInternal", 0));
                    // An empty split collection means no tax code could be found for this open
                    // item. The message names the item number in place of $1.
                    if (oCashDiscountCol.Count() < 1)
                    {
                        sErr = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Steuercode des Offenen Posten $1 für Skonto-Verbuchung konnte nicht ermittelt werden.");
                        sErr = Sys.Tools.StringFunctions.Replace(sErr, "$1", oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", ""));
                        return false;
                    }
                    // Every split is posted as its own set of positions, so an item with two tax
                    // keys yields two sets.
                    foreach (CashDiscountSplit split in oCashDiscountCol)
                    {
                        Int32 lTaxKey = split.lTaxKey;
                        dorrador.Sys.Data.Recordset oOpenItemRS;
                        if (bCustomer)
                        {
                            // The open item row is looked up by its quoted number and the customer
                            // ID. It is repeated for each split of the same item.
                            oOpenItemRS = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo
                                , "SumInvoiced,SumPayed,SumCashDiscount,CurrUnit,VATNotDue"
                                , "tdOpenItemsDebtMain", "OpenItemNr=" + dorrador.Sys.Data.DataTools.gsStr2Sql(oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", "")) +
                                " AND CustomerID=" + lCustomerID.ToString()
                                , "", "", wfEnumDataSources.wfDataSourceClient);
                        }
                        else
                        {
                            // The supplier lookup uses the supplier open-item table and does not
                            // read a VATNotDue column.
                            oOpenItemRS = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo
                                , "SumInvoiced,SumPayed,SumCashDiscount,CurrUnit"
                                , "tdOpenItemsCredMain", "OpenItemNr=" + dorrador.Sys.Data.DataTools.gsStr2Sql(oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", "")) +
                                " AND SupplierID=" + lSupplierID.ToString()
                                , "", "", wfEnumDataSources.wfDataSourceClient);
                        }
                        // A missing open item row aborts the whole call. The item number replaces
                        // $1 in the message.
                        if (oOpenItemRS.EOF)
                        {
                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Ausbuchen: Offener Posten $1 wurde nicht gefunden.");
                            sErr = dorrador.Sys.Tools.StringFunctions.Replace(sErr, "$1", oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", ""));
                            return false;
                        }
                        if (bCustomer)
                        {
                            // The flag is true only when the column value is exactly 3. It steers
                            // both the VAT-account lookup and the fallback write-off account.
                            bVATNotDue = oOpenItemRS.get_Item("VATNotDue").lValue == 3;

                            // With tax key 0 no VAT account is looked up. The lookup uses the
                            // division, the booking date and the VAT-not-due flag.
                            if (lTaxKey != 0)
                                lTaxAutoAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo
                                    , wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATAuto
                                    , lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0)
                                    , oSessionPos.oMember.get_dtProp("BookingDate", System.DateTime.MinValue), bVATNotDue);

                            // An account set explicitly on the open item takes precedence over
                            // every default.
                            lBruttoAccountID = oSessionPosOpenItem.oMember.get_lProp("CompletedAccountID", 0);

                            if (lBruttoAccountID == 0)
                            {
                                // When VAT is not due, the fallback is the account named PrePayReq
                                // in this division. Otherwise it is the default sales account for
                                // the split's tax key, looked up with division 0 and no date.
                                if (bVATNotDue)
                                    lBruttoAccountID = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo
                                        , "ImpersonalAccountID", "tdBookingAccounts"
                                        , "AccountName='PrePayReq' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr", 0).ToString()
                                        , 0, wfEnumDataSources.wfDataSourceClient);
                                else
                                    lBruttoAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo
                                        , wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesOIComplete
                                        , split.lTaxKey, 0, default(DateTime));
                            }
                        }
                        else
                        {
                            // The same resolution as the customer side but with purchase account
                            // types. There is no VAT-not-due branch.
                            if (lTaxKey != 0)
                                lTaxAutoAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo
                                    , wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATAuto
                                    , lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0)
                                    , oSessionPos.oMember.get_dtProp("BookingDate", System.DateTime.MinValue));

                            lBruttoAccountID = oSessionPosOpenItem.oMember.get_lProp("CompletedAccountID", 0);
                            if (lBruttoAccountID == 0)
                                lBruttoAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo
                                    , wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseOIComplete
                                    , split.lTaxKey, 0, default(System.DateTime));
                        }
                        // The split's discount amount is taken as gross. Example: 119.00 with a
                        // computed VAT of 19.00 gives a net of 100.00 on the write-off account,
                        // 19.00 on the tax account, and 119.00 on each of the two gross positions.
                        Decimal sumCashDiscount = split.cCashDiscount;
                        Decimal sumCashDiscountInternal = split.cCashDiscountInternal;
                        // VAT is derived from the split amount and tax key by the tax module. It
                        // is then rounded in the session currency.
                        Decimal vatCashDiscount = dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo
                            , lTaxKey, sumCashDiscount, false);
                        vatCashDiscount = dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, vatCashDiscount, sCurrUnit);
                        Decimal vatCashDiscountInternal = dorrador.Sys.Main.Tax.gcGetTaxValue2(oClientInfo
                            , lTaxKey, sumCashDiscountInternal, false);
                        // The internal amount is rounded with an empty currency unit, unlike the
                        // foreign amount above.
                        vatCashDiscountInternal = dorrador.Sys.Main.Currencies.gcCurrRound(oClientInfo, vatCashDiscountInternal, "");
                        // Negation happens after rounding, so an inverted run posts exactly the
                        // negated rounded values.
                        if (bInvert)
                        {
                            sumCashDiscount *= -1;
                            sumCashDiscountInternal *= -1;
                            vatCashDiscount *= -1;
                            vatCashDiscountInternal *= -1;
                        }
                        // A missing tax account is an error only when there is VAT to post. A tax
                        // key whose VAT rounds to zero passes even without an account.
                        if (lTaxKey != 0 && lTaxAutoAccountID == 0 && vatCashDiscount != 0)
                        {
                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                            sErr = dorrador.Sys.Tools.StringFunctions.Replace(sErr, "$1", oSessionPos.oMember.get_sProp("TaxKey", ""));
                            return false;
                        }
                        // Without an explicit or default write-off account none of the positions
                        // could be balanced, so the item aborts here.
                        if (lBruttoAccountID == 0)
                        {
                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ausbuchungskonto des Offenen Posten $1 wurde nicht angegeben.");
                            sErr = dorrador.Sys.Tools.StringFunctions.Replace(sErr, "$1", oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", ""));
                            return false;
                        }

                        // First position: the net amount on the write-off account, with the
                        // customer or supplier as contra account. Header fields are copied from
                        // the session position.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                        oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                        oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeOpenItemCompletedDebtCred);
                        oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", System.DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                        oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", System.DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                        oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));

                        oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        oJournalPos.oMember.set_Prop("AccountID", lBruttoAccountID);
                        oJournalPos.oMember.set_Prop("OpenItemID", lBookingItemID);
                        // Side table: customer normal is debit, customer reverse is credit,
                        // supplier normal is credit, supplier reverse is debit. The tax position
                        // below follows the same table.
                        if (bCustomer)
                        {
                            if (bReverse)
                            {
                                oJournalPos.oMember.set_Prop("CreditAmount", sumCashDiscount - vatCashDiscount);
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", sumCashDiscountInternal - vatCashDiscountInternal);
                            }
                            else
                            {
                                oJournalPos.oMember.set_Prop("DebitAmount", sumCashDiscount - vatCashDiscount);
                                oJournalPos.oMember.set_Prop("DebitAmountInternal", sumCashDiscountInternal - vatCashDiscountInternal);
                            }
                            oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor);
                            oJournalPos.oMember.set_Prop("ContraAccountID", lCustomerID);
                        }
                        else
                        {
                            if (bReverse)
                            {
                                oJournalPos.oMember.set_Prop("DebitAmount", sumCashDiscount - vatCashDiscount);
                                oJournalPos.oMember.set_Prop("DebitAmountInternal", sumCashDiscountInternal - vatCashDiscountInternal);
                            }
                            else
                            {
                                oJournalPos.oMember.set_Prop("CreditAmount", sumCashDiscount - vatCashDiscount);
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", sumCashDiscountInternal - vatCashDiscountInternal);
                            }
                            oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor);
                            oJournalPos.oMember.set_Prop("ContraAccountID", lSupplierID);
                        }

                        // The position must be saved before the cost journal and the tax record,
                        // because both read values from it.
                        if (oJournalPos.bSave(oClientInfo) == false)
                        {
                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Ausbuchungs-Position.");
                            return false;
                        }
                        // The cost journal uses the saved position, the write-off account and the
                        // split's cost center and objective. On failure the message joins a
                        // translated prefix, the inner sErr and the client error text with line
                        // breaks.
                        if (mbWriteCostJournal(oClientInfo, oSessionPos, oJournalPos, lBruttoAccountID
                            , split.lCostCenter, split.lCostObjective, ref sErr) == false)
                        {
                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Kosten-Journalposition.")
                                + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sErr
                                + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                            return false;
                        }

                        // A tax record is written whenever there is VAT or a nonzero tax key, so a
                        // tax key with zero VAT still gets a record.
                        if (vatCashDiscount != 0 || lTaxKey != 0)
                        {
                            JournalPosTax oJournalPosTax;

                            oJournalPosTax = new JournalPosTax();
                            dorrador.Sys.Tools.DynamicObject oTaxDyn = oJournalPosTax.oMember;
                            // Links the record to the PosID and SessionPosID of the write-off
                            // position just saved.
                            oTaxDyn.set_Prop("JournalPosID", oJournalPos.oMember.get_lProp("PosID", 0));
                            oTaxDyn.set_Prop("SessionPosID", oJournalPos.oMember.get_lProp("SessionPosID", 0));
                            oTaxDyn.set_Prop("SplitPosID", 0);
                            // TaxType is 1 for customers and 2 for suppliers. This is a plain
                            // integer here, unlike the enum values used on the gross positions.
                            oTaxDyn.set_Prop("TaxType", bCustomer ? 1 : 2);
                            oTaxDyn.set_Prop("TaxKey", lTaxKey);
                            // Every amount in the record carries the opposite sign of the values
                            // posted. Example: VAT 19.00 and gross 119.00 are stored as -19.00,
                            // -100.00 net and -119.00.
                            oTaxDyn.set_Prop("TaxAmount", -vatCashDiscount);
                            oTaxDyn.set_Prop("TaxAmountInternal", -vatCashDiscountInternal);
                            oTaxDyn.set_Prop("NetAmount", -(sumCashDiscount - vatCashDiscount));
                            oTaxDyn.set_Prop("NetAmountInternal", -(sumCashDiscountInternal - vatCashDiscountInternal));
                            oTaxDyn.set_Prop("GrossAmount", -sumCashDiscount);
                            oTaxDyn.set_Prop("GrossAmountInternal", -sumCashDiscountInternal);
                            oTaxDyn.set_Prop("PosFlags", 1);

                            if (oJournalPosTax.bSave(oClientInfo) == false)
                            {
                                sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Steuer-Journalposition.");
                                return false;
                            }

                            // The separate tax position is written only when the rounded VAT is
                            // nonzero. That is also the only case where the tax-account check
                            // above demanded an account.
                            if (vatCashDiscount != 0)
                            {
                                // The variable is reused for a new object. The earlier position is
                                // already saved and is not touched again.
                                oJournalPos = new JournalPos();
                                oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                                oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                                oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                                oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeOpenItemCompletedTax);
                                oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", System.DateTime.MinValue));
                                oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                                oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                                oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                                oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", System.DateTime.MinValue));
                                oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                                oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                                oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                                oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                                oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
                                oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                                // VAT is posted to the automatic tax account resolved for this
                                // split's tax key, against the same customer or supplier contra
                                // account.
                                oJournalPos.oMember.set_Prop("AccountID", lTaxAutoAccountID);
                                oJournalPos.oMember.set_Prop("OpenItemID", lBookingItemID);
                                if (bCustomer)
                                {
                                    if (bReverse)
                                    {
                                        oJournalPos.oMember.set_Prop("CreditAmount", vatCashDiscount);
                                        oJournalPos.oMember.set_Prop("CreditAmountInternal", vatCashDiscountInternal);
                                    }
                                    else
                                    {
                                        oJournalPos.oMember.set_Prop("DebitAmount", vatCashDiscount);
                                        oJournalPos.oMember.set_Prop("DebitAmountInternal", vatCashDiscountInternal);
                                    }
                                    oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", lCustomerID);
                                }
                                else
                                {
                                    if (bReverse)
                                    {
                                        oJournalPos.oMember.set_Prop("DebitAmount", vatCashDiscount);
                                        oJournalPos.oMember.set_Prop("DebitAmountInternal", vatCashDiscountInternal);
                                    }
                                    else
                                    {
                                        oJournalPos.oMember.set_Prop("CreditAmount", vatCashDiscount);
                                        oJournalPos.oMember.set_Prop("CreditAmountInternal", vatCashDiscountInternal);
                                    }
                                    oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor);
                                    oJournalPos.oMember.set_Prop("ContraAccountID", lSupplierID);
                                }

                                if (oJournalPos.bSave(oClientInfo) == false)
                                {
                                    sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Ausbuchungs-Steuer-Position.");
                                    return false;
                                }
                            }
                        }

                        // Third position: the gross amount on the customer or supplier account,
                        // against the write-off account. It carries the tax key and VAT and sits
                        // on the side opposite the net and tax positions.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                        oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                        oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeOpenItemCompletedMain);
                        oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", System.DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                        oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", System.DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                        oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
                        oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        oJournalPos.oMember.set_Prop("ContraAccountID", lBruttoAccountID);
                        oJournalPos.oMember.set_Prop("TaxKey", lTaxKey);
                        oJournalPos.oMember.set_Prop("TaxAmount", vatCashDiscount);
                        oJournalPos.oMember.set_Prop("TaxAmountInternal", vatCashDiscountInternal);
                        oJournalPos.oMember.set_Prop("OpenItemID", lBookingItemID);
                        // Customer normal is credit and customer reverse is debit; supplier normal
                        // is debit and supplier reverse is credit. With the first two positions
                        // this balances net plus VAT against gross.
                        if (bCustomer)
                        {
                            if (bReverse)
                            {
                                oJournalPos.oMember.set_Prop("DebitAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("DebitAmountInternal", sumCashDiscountInternal);
                            }
                            else
                            {
                                oJournalPos.oMember.set_Prop("CreditAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", sumCashDiscountInternal);
                            }
                            oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor);
                            oJournalPos.oMember.set_Prop("AccountID", lCustomerID);
                            oJournalPos.oMember.set_Prop("TaxType", (int)wfEnumTaxTypes.wfEnumTaxTypeSales);
                        }
                        else
                        {
                            if (bReverse)
                            {
                                oJournalPos.oMember.set_Prop("CreditAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", sumCashDiscountInternal);
                            }
                            else
                            {
                                oJournalPos.oMember.set_Prop("DebitAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("DebitAmountInternal", sumCashDiscountInternal);
                            }
                            oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor);
                            oJournalPos.oMember.set_Prop("AccountID", lSupplierID);
                            oJournalPos.oMember.set_Prop("TaxType", (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                        }
                        // A failed save here leaves the net, tax and cost postings of this split
                        // already saved.
                        if (oJournalPos.bSave(oClientInfo) == false)
                        {
                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Ausbuchungs-Brutto-Position.");
                            return false;
                        }

                        // Fourth position: the same gross amount and tax data on the group
                        // account, with the write-off account as contra. The sides match the third
                        // position.
                        oJournalPos = new JournalPos();
                        oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
                        oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
                        oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
                        oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeOpenItemCompletedMainDebtCred);
                        oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", System.DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
                        oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
                        oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
                        oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", System.DateTime.MinValue));
                        oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
                        oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
                        oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
                        oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
                        oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));

                        oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        // The group account resolved once at the start is used for every split and
                        // every item of this call.
                        oJournalPos.oMember.set_Prop("AccountID", lGroupAccountID);
                        oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                        oJournalPos.oMember.set_Prop("ContraAccountID", lBruttoAccountID);
                        oJournalPos.oMember.set_Prop("TaxKey", lTaxKey);
                        oJournalPos.oMember.set_Prop("TaxAmount", vatCashDiscount);
                        oJournalPos.oMember.set_Prop("TaxAmountInternal", vatCashDiscountInternal);
                        oJournalPos.oMember.set_Prop("OpenItemID", lBookingItemID);
                        if (bCustomer)
                        {
                            if (bReverse)
                            {
                                oJournalPos.oMember.set_Prop("DebitAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("DebitAmountInternal", sumCashDiscountInternal);
                            }
                            else
                            {
                                oJournalPos.oMember.set_Prop("CreditAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", sumCashDiscountInternal);
                            }
                            oJournalPos.oMember.set_Prop("TaxType", (int)wfEnumTaxTypes.wfEnumTaxTypeSales);
                        }
                        else
                        {
                            if (bReverse)
                            {
                                oJournalPos.oMember.set_Prop("CreditAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("CreditAmountInternal", sumCashDiscountInternal);
                            }
                            else
                            {
                                oJournalPos.oMember.set_Prop("DebitAmount", sumCashDiscount);
                                oJournalPos.oMember.set_Prop("DebitAmountInternal", sumCashDiscountInternal);
                            }
                            oJournalPos.oMember.set_Prop("TaxType", (int)wfEnumTaxTypes.wfEnumTaxTypePurchase);
                        }
                        if (oJournalPos.bSave(oClientInfo) == false)
                        {
                            sErr = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Ausbuchungs-Sammelkonten-Position.");
                            return false;
                        }
                    }
                }
            }
            // Reached when every qualifying split was posted, or when no open item qualified at
            // all.
            return true;
        }
    }
}
