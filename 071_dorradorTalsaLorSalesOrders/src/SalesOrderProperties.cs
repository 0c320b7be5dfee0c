/*
 * Order states as stored in OrderState. gsGetOpenOrdersClause counts every value below Completed
 * as open.
 */
namespace dorrador.TalsaLor.Sales.Orders
{
    public class SalesOrderProperties
    {
        /// <summary>tdSalesOrders.OrderState</summary>
        public enum wfEnumSalesOrderState
        {
            Open = 0,
            Checked = 1,
            Finalized = 2,
            Completed = 3
        }
    }
}
