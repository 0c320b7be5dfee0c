/*
 * Returns several PurchaseOrder objects in a list created empty, so it is non-null unless
 * reassigned.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponsePurchaseOrders : SoapAPIResponse
    {
        public List<PurchaseOrder> PurchaseOrders { get; set; } = new List<PurchaseOrder>();
    }
}
