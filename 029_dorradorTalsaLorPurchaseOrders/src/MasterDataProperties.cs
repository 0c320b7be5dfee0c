namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>Master-data values of purchase order types and line references.</summary>
    public static class MasterDataProperties
    {
        /// <summary>tdPurchaseOrderTypes.StateOutput (bits 1 orders, 2 deliveries, 4 invoices): stock-in 2, invoice 4, invoice with delivery 6.</summary>
        public enum wfEnumPurchaseOrderType { StockIn = 2, InvoiceShort = 4, InvoiceLong = 6 }

        /// <summary>tdPurchaseOrderPosReferences.ReferenceType: 0 = line of a sales order.</summary>
        public enum wfEnumPurchaseOrderPosReferenceType { SalesOrderPos = 0 }
    }
}
