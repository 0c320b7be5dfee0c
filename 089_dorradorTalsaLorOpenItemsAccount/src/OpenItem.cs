using System;

namespace dorrador.TalsaLor.OpenItems.Accounting
{
    /// <summary>
    /// An open item (Offener Posten) as a booking hands it on: head data (number, account, terms, due
    /// dates) and the amounts of this booking's line — invoiced for customers/suppliers, debit/credit for
    /// clearing accounts. lOpenItemID is filled when the item is created.
    /// </summary>
    public class OpenItem
    {
        public int lOpenItemID;
        public string sOpenItemNr = "";
        public int lBookingID;
        public int lBookingSource;
        public DateTime dtBookingDate;
        public int lDivisionNr;
        public int lPeriod;
        public DateTime dtInitialDate;
        public int lAccountID;
        public int lAddressID;
        public string sDocumentNr = "";
        public DateTime dtDocumentDate;
        public int lPaymentCondition;
        public string sCollectionType = "";
        public int lPaymentTarget;
        public int lCashDiscountDuration1;
        public int lCashDiscountDuration2;
        public decimal cCashDiscountPercentage1;
        public decimal cCashDiscountPercentage2;
        public DateTime dtDueDate;
        public DateTime dtDueDateCashDiscount1;
        public DateTime dtDueDateCashDiscount2;
        public int lRepresentativeID;
        public string sCurrUnit = "";
        public decimal cInvoice;
        public decimal cInvoiceInternal;
        public decimal cSumInvoicedCashDiscountable;
        public int lHasSumCashDiscountable;
        public decimal cDebt;
        public decimal cDebtInternal;
        public decimal cCred;
        public decimal cCredInternal;
        public string sMemo = "";
        public string sReferenceText = "";
        public int lOPBankDataID;
        public int lTaxKey;
        public string sCreditCard = "";
        public string sCreditCardNumber = "";
        public string sCreditCardCheckNumber = "";
        public int lCreditCardValidTo;
        public string sCreditCardPermission = "";
        public string sCreditCardHolder = "";
    }
}
