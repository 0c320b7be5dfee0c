using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Purchase.Orders.Stat
{
    /// <summary>Purchase statistics of saved orders: supplier turnover per period (tdStatPurchaseSuppliers, read by the ABC analysis and the info pages) and one row per product line (tdStatPurchaseDetail).</summary>
    public static class PurchaseStat
    {
        private const string msPosClause = "pop.OrderID=@OrderID AND pop.PosDeleted=0 AND pop.PosType IN (1,2)";

        /// <summary>Adds the order's turnover (negated for types with negative statistics); quantities only for lQuantityStat≠0, with its sign.</summary>
        public static bool gbAddPurchaseStat(ClientInfo oClientInfo, int lOrderID, bool bNegative, int lQuantityStat)
        {
            gbDeletePurchaseStat(oClientInfo, lOrderID);
            var oParams = new QueryParams("OrderID", lOrderID).AddParamInt("Sign", bNegative ? -1 : 1).AddParamInt("QSign", System.Math.Sign(lQuantityStat));
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdStatPurchaseSuppliers (OrderID,SupplierID,PurchasePeriod,Turnover,Quantity) " +
                "SELECT po.OrderID, po.SupplierID, po.BookingPeriod, @Sign*SUM(pop.InternalTurnover), @QSign*SUM(pop.BaseQuantity) " +
                "FROM tdPurchaseOrders po INNER JOIN tdPurchaseOrderPos pop ON po.OrderID=pop.OrderID WHERE " + msPosClause +
                " GROUP BY po.OrderID, po.SupplierID, po.BookingPeriod", oParams);
            return true;
        }

        public static bool gbDeletePurchaseStat(ClientInfo oClientInfo, int lOrderID)
        {
            DataMethods2.glDBDeletePQ(oClientInfo, "tdStatPurchaseSuppliers", "OrderID=@OrderID", new QueryParams("OrderID", lOrderID));
            return true;
        }

        /// <summary>Writes one history row per product or manual line of the order.</summary>
        public static bool gbAddPurchaseHistory(ClientInfo oClientInfo, int lOrderID)
        {
            gbDeletePurchaseHistory(oClientInfo, lOrderID);
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdStatPurchaseDetail (OrderID,OrderPosID,SupplierID,ProductID,PurchasePeriod,Quantity,Turnover) " +
                "SELECT po.OrderID, pop.OrderPosID, po.SupplierID, pop.ProductID, po.BookingPeriod, pop.BaseQuantity, pop.InternalTurnover " +
                "FROM tdPurchaseOrders po INNER JOIN tdPurchaseOrderPos pop ON po.OrderID=pop.OrderID WHERE " + msPosClause, new QueryParams("OrderID", lOrderID));
            return true;
        }

        public static bool gbDeletePurchaseHistory(ClientInfo oClientInfo, int lOrderID)
        {
            DataMethods2.glDBDeletePQ(oClientInfo, "tdStatPurchaseDetail", "OrderID=@OrderID", new QueryParams("OrderID", lOrderID));
            return true;
        }
    }
}
