/*
 * Reports a next delivery date and quantity; if never set they stay DateTime.MinValue and zero.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseProductDeliveryInformations : SoapAPIResponse
    {
        public DateTime NextDeliveryDate { get; set; }
        public decimal NextDeliveryQuantity { get; set; }
    }
}
