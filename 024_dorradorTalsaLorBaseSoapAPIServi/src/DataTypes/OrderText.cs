/*
 * Holds the per-language texts of an order text in a list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OrderText : DataObject
    {
        public List<OrderTextLanguage> OrderTextLanguages { get; set; } = new List<OrderTextLanguage>();
    }
}
