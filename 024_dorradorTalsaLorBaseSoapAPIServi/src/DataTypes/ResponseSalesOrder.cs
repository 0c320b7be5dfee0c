/*
 * Returns an Order together with its Customer and a separate delivery Address; all three start
 * null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseSalesOrder : SoapAPIResponse
    {
        public Customer Customer { get; set; }
        public Address DeliveryAddress { get; set; }
        public Order Order { get; set; }
    }
}
