/*
 * Wraps one PriceList, null until assigned, plus the inherited status fields.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponsePriceList : SoapAPIResponse
    {
        public PriceList PriceList { get; set; }
    }
}
