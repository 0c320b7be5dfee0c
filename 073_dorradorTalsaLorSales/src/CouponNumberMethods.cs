using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Sales.Coupons
{
    public class CouponNumberMethods
    {
        /// <summary>Restwert eines Wertgutscheins: Wert der Aktion abzüglich der Gutscheinpositionen (negative Preise) aller
        /// Belege außer lExceptOrderID; nie unter 0.</summary>
        public static decimal gcGetCurrentCouponNumberValue(ClientInfo oClientInfo, int lNumberID, int lExceptOrderID)
        {
            decimal cValue = DataMethods.gcGetDBValue(oClientInfo, "c.CouponValue", "tdCoupons c INNER JOIN tdCouponNumbers n ON c.CouponID=n.CouponID", "n.NumberID=" + lNumberID, 0);
            decimal cUsed = DataMethods.gcGetDBValue(oClientInfo, "SUM(Price*Quantity)", "tdSalesOrderPos", "CouponNumberID=" + lNumberID + " AND OrderID<>" + lExceptOrderID, 0);
            return Math.Max(0, cValue + cUsed);
        }
    }
}
