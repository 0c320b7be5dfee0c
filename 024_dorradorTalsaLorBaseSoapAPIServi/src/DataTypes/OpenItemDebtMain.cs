/*
 * Summarises one open receivable: the customer, item ID and number, due date, payment condition,
 * currency, the invoiced and paid sums, and a completion flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OpenItemDebtMain : DataObject
    {
        public bool Completed { get => mB("Completed"); set => mSet("Completed", value); }
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public DateTime DueDate { get => mDt("DueDate"); set => mSet("DueDate", value); }
        public int OpenItemID { get => mL("OpenItemID"); set => mSet("OpenItemID", value); }
        public string OpenItemNr { get => mS("OpenItemNr"); set => mSet("OpenItemNr", value); }
        public int PaymentCondition { get => mL("PaymentCondition"); set => mSet("PaymentCondition", value); }
        /// <summary>
        /// SumInvoiced and SumPayed are stored independently and nothing here computes a balance
        /// from them, so with 100 invoiced and 40 paid the remaining 60 has to be worked out by the
        /// caller.
        /// </summary>
        public decimal SumInvoiced { get => mC("SumInvoiced"); set => mSet("SumInvoiced", value); }
        public decimal SumPayed { get => mC("SumPayed"); set => mSet("SumPayed", value); }
    }
}
