/*
 * Returns PriceListPriceListType entries in a list initialized empty, so readers need no null
 * check.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponsePriceListPriceTypes : SoapAPIResponse
    {
        public List<PriceListPriceListType> PriceListTypes { get; set; } = new List<PriceListPriceListType>();
    }
}
