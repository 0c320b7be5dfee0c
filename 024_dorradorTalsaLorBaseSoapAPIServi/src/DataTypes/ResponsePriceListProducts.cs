/*
 * Returns PriceListProduct items; the list is created empty at construction rather than left null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponsePriceListProducts : SoapAPIResponse
    {
        public List<PriceListProduct> PriceListProducts { get; set; } = new List<PriceListProduct>();
    }
}
