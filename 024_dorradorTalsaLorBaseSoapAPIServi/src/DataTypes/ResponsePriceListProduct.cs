/*
 * Wraps one PriceListProduct under the property name oPriceListProduct, null by default.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponsePriceListProduct : SoapAPIResponse
    {
        public PriceListProduct oPriceListProduct { get; set; }
    }
}
