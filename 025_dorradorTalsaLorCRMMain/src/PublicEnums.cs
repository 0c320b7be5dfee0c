namespace dorrador.TalsaLor.CRM.Main
{
    /// <summary>Enums of the support cases; the framework's enums are reached through the base class.</summary>
    public class PublicEnums : dorrador.Sys.Data.PublicEnums
    {
        /// <summary>tdSupportCaseGeneralProperties DueDateAsOrderDateSales: the case's due date (plus grace days) goes into the sales order.</summary>
        public enum DueDateSales { None = 0, OrderDateInHeader = 1, OrderDateInPosition = 2, DueDateInPosition = 3 }
        /// <summary>tdSupportCaseGeneralProperties DueDateAsOrderDatePurchase: the case's due date (less grace days) goes into the purchase order.</summary>
        public enum DueDatePurchase { None = 0, OrderDateInHeader = 1, OrderDateInPosition = 2, DueDateInPosition = 3 }
    }
}
