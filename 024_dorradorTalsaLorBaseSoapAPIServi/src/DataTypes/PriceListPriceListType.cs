/*
 * Pairs a price list type ID with its description; both properties pass their own name as the key
 * to the base-class accessors and to mSet.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class PriceListPriceListType : DataObject
    {
        public string PriceListTypeDesc { get => mS("PriceListTypeDesc"); set => mSet("PriceListTypeDesc", value); }
        public int PriceListTypeID { get => mL("PriceListTypeID"); set => mSet("PriceListTypeID", value); }
    }
}
