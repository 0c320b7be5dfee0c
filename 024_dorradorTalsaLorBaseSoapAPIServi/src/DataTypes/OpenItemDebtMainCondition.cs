/*
 * A filter for open receivables with a due-date range and Specified flags for the boolean, integer
 * and date criteria; CurrUnit and OpenItemNr have no flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OpenItemDebtMainCondition : DataObject
    {
        public bool Completed { get => mB("Completed"); set => mSet("Completed", value); }
        /// <summary>
        /// Each Specified flag is a plain auto-property that starts false and is left alone by the
        /// value setters, so setting CustomerID = 42 on its own leaves CustomerIDSpecified false.
        /// </summary>
        public bool CompletedSpecified { get; set; }
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public bool CustomerIDSpecified { get; set; }
        public DateTime DueDateFrom { get => mDt("DueDateFrom"); set => mSet("DueDateFrom", value); }
        public bool DueDateFromSpecified { get; set; }
        public DateTime DueDateTo { get => mDt("DueDateTo"); set => mSet("DueDateTo", value); }
        public bool DueDateToSpecified { get; set; }
        public int OpenItemID { get => mL("OpenItemID"); set => mSet("OpenItemID", value); }
        public bool OpenItemIDSpecified { get; set; }
        public string OpenItemNr { get => mS("OpenItemNr"); set => mSet("OpenItemNr", value); }
        /// <summary>
        /// Here the payment condition is named PaymentConditionID, while OpenItemDebtMain names it
        /// PaymentCondition.
        /// </summary>
        public int PaymentConditionID { get => mL("PaymentConditionID"); set => mSet("PaymentConditionID", value); }
        public bool PaymentConditionIDSpecified { get; set; }
    }
}
