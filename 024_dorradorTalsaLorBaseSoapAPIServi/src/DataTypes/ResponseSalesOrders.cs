/*
 * Returns Order objects in a list that is initialized empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseSalesOrders : SoapAPIResponse
    {
        public List<Order> Orders { get; set; } = new List<Order>();
    }
}
