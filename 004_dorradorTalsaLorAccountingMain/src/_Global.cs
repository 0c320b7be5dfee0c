/*
 * Enumerations shared by the accounting module for tax types, account kinds, open items, booking
 * sessions and journal line kinds. Several values equal numbers written directly into SQL in
 * VATDeclaration, such as account type 1, journal line types 1, 2, 8 and 12, and open-item VAT
 * state 3. Those literals do not follow changes here, so both must be kept in step.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.Main
{
    public enum wfEnumTaxTypes
    {
        wfEnumTaxTypeNone = 0,
        wfEnumTaxTypeSales = 1,
        wfEnumTaxTypePurchase = 2
    }

    public enum wfEnumTaxDirections
    {
        wfEnumTaxTypeDirectionNone = 0,
        wfEnumTaxTypeDirectionDebit = 1,
        wfEnumTaxTypeDirectionCredit = 2
    }

    public enum wfEnumDefaultAccountTypes
    {
        wfEnumDefaultAccountTypePurchaseRevenue = 1,
        wfEnumDefaultAccountTypePurchaseCashDiscount = 2,
        wfEnumDefaultAccountTypePurchaseVAT = 3,
        wfEnumDefaultAccountTypeSalesRevenue = 4,
        wfEnumDefaultAccountTypeSalesCashDiscount = 5,
        wfEnumDefaultAccountTypeSalesVAT = 6,
        wfEnumDefaultAccountTypePurchaseOIComplete = 7,
        wfEnumDefaultAccountTypeSalesOIComplete = 8,
        wfEnumDefaultAccountTypePurchaseVATNotDue = 9,
        wfEnumDefaultAccountTypeSalesVATNotDue = 10,
        wfEnumDefaultAccountTypePurchaseVATAuto = 11,
        wfEnumDefaultAccountTypeSalesVATAuto = 12,
        wfEnumDefaultAccountTypeSalesReceivedPrePayments = 13
    }

    /// <summary>
    /// Values 1 to 3 are the AccountType and ContraAccountType codes filtered in VATDeclaration: 1
    /// for impersonal main or contra accounts, 2 and 3 for the debitor and creditor contra accounts
    /// of purchase positions.
    /// </summary>
    public enum wfEnumAccountTypes
    {
        wfEnumAccountTypeNone = 0,
        wfEnumAccountTypeImpersonal = 1,
        wfEnumAccountTypeDebitor = 2,
        wfEnumAccountTypeCreditor = 3
    }

    public enum wfEnumOpenItemTypes
    {
        wfEnumOpenItemTypeNone = 0,
        wfEnumOpenItemTypeCreation = 1,
        wfEnumOpenItemTypePayment = 2,
        wfEnumOpenItemTypeCreationNeg = 3,
        wfEnumOpenItemTypePaymentNeg = 4,
        wfEnumOpenItemTypeAccountIn = 5,
        wfEnumOpenItemTypeAccountOut = 6,
        wfEnumOpenItemTypeExpense = 7,
        wfEnumOpenItemTypeFinancialCharges = 8,
        wfEnumOpenItemTypeOIHandling = 9
    }

    /// <summary>
    /// VATNotDuePrePayment (3) is the value VATDeclaration excludes through
    /// ISNULL(oi.VATNOTDue,0)&lt;&gt;3 when VAT is due; a NULL there is read as 0, the default
    /// member.
    /// </summary>
    public enum wfEnumOpenItemVAT
    {
        wfEnumOpenItemVATDefault = 0,//COMPLETE,LOHN
        wfEnumOpenItemVATNotDue = -1,//VATNOTDUE
        wfEnumOpenItemVATNotDuePrePayment = 3
    }

    public enum wfEnumPosStates
    {
        wfEnumPosStateNew = 0,
        wfEnumPosStateProcessed = 1,
        wfEnumPosStateError = 2
    }

    /// <summary>tdBookingSessions.SessionType.</summary>
    public enum wfEnumSessionTypes
    {
        /// <summary>
        /// Only 0 and 3 have members; any other SessionType number has no name here.
        /// </summary>
        wfSessionTypeBookingSkr04 = 0,
        wfEnumSessionTypeAssetBookingTransfer = 3
    }

    public enum wfEnumProcessTypes
    {
        wfEnumProcessTypeDialog = 0,
        wfEnumProcessTypeBatch = 1
    }

    /// <summary>
    /// The values are distinct powers of two, so several flags can be combined in one number and
    /// tested bitwise.
    /// </summary>
    public enum wfEnumSessionPosFlags
    {
        wfEnumSessionPosFlagPrePaymentInvoice = 1,
        wfEnumSessionPosFlagPrePaymentFinalInvoice = 2,
        wfEnumSessionPosFlagManualTaxAccounting = 8,
        wfEnumSessionPosFlagImportOpenItemWithoutVATNotDue = 16
    }

    /// <summary>TaxKey -1 of a position: several tax keys, one per split.</summary>
    public enum wfEnumTaxKeys
    {
        wfEnumTaxKeyMore = -1
    }

    /// <summary>
    /// These are also powers of two (1, 2, 4) and can be combined in the same way.
    /// </summary>
    public enum wfEnumSessionPosSplitFlags
    {
        wfEnumSessionPosSplitFlagSkontoLink = 1,
        wfEnumSessionPosSplitFlagDeductibleBusinessExpense = 2,
        wfEnumSessionPosFlagPrePaymentPos = 4
    }

    public enum wfEnumSessionPosSources
    {
        wfEnumSessionPosSourceFMS = 0,
        wfEnumSessionPosSourceERP = 1,
        wfEnumSessionPosSourceCashbook = 2,
        wfEnumSessionPosSourceAssets = 3,
        wfEnumSessionPosSourceOpenItems = 4,
        wfEnumSessionPosSourcePOSClose = 5
    }

    /// <summary>
    /// VATDeclaration sums types 1, 2 and 12 for purchase positions, and adds type 8 lines to
    /// payment positions.
    /// </summary>
    public enum wfEnumJournalPosTypes
    {
        wfEnumJournalPosTypeMainDebitLine = 1,
        wfEnumJournalPosTypeMainCreditLine = 2,
        wfEnumJournalPosTypeDebtCredDebitLine = 3,
        wfEnumJournalPosTypeDebtCredCreditLine = 4,
        wfEnumJournalPosTypeMainTaxLine = 5,
        wfEnumJournalPosTypeEUTaxLineDebit = 6,
        wfEnumJournalPosTypeEUTaxLineCredit = 7,
        wfEnumJournalPosTypeVATDuePaymentCust = 8,
        wfEnumJournalPosTypeVATDuePaymentCust2 = 9,
        wfEnumJournalPosTypeVATDuePaymentSupp = 10,
        wfEnumJournalPosTypeVATDuePaymentSupp2 = 11,
        wfEnumJournalPosTypeCashDiscountDebtCred = 12,
        wfEnumJournalPosTypeCashDiscountTax = 13,
        wfEnumJournalPosTypeCashDiscountEUTax = 14,
        wfEnumJournalPosTypeCashDiscountEUTax2 = 15,
        wfEnumJournalPosTypeCashDiscountMain = 16,
        wfEnumJournalPosTypeCashDiscountMainDebtCred = 17,
        wfEnumJournalPosTypeOpenItemCompletedDebtCred = 18,
        wfEnumJournalPosTypeOpenItemCompletedTax = 19,
        wfEnumJournalPosTypeOpenItemCompletedMain = 20,
        wfEnumJournalPosTypeOpenItemCompletedMainDebtCred = 21,
        wfEnumJournalPosTypeCurrWinDebtCred = 22,
        wfEnumJournalPosTypeCurrWinMain = 23,
        wfEnumJournalPosTypeCurrWinDebtCred2 = 24,
        wfEnumJournalPosTypePrePaymentCust = 25,
        wfEnumJournalPosTypePrePaymentCust2 = 26,
        wfEnumJournalPosTypeCurrWinPrePayment = 27,
        wfEnumJournalPosTypeCurrWinPrePayment2 = 28,
        wfEnumJournalPosTypeCurrWinPrePaymentFinal = 29,
        wfEnumJournalPosTypeCurrWinPrePaymentFinal2 = 30
    }
}
