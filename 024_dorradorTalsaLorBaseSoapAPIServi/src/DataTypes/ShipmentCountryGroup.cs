/*
 * Same shape as ShipmentCountry but keyed by a country group name, with an exempt amount and a
 * ShipmentCountryGroupPrice list that starts empty. The two-argument constructor fills in only the
 * name and the exempt amount.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ShipmentCountryGroup : DataObject
    {
        public string CountryGroupName { get => mS("CountryGroupName"); set => mSet("CountryGroupName", value); }
        public decimal ExemptAmount { get => mC("ExemptAmount"); set => mSet("ExemptAmount", value); }
        public List<ShipmentCountryGroupPrice> ShipmentCountryGroupPrices { get; set; } = new List<ShipmentCountryGroupPrice>();
        public ShipmentCountryGroup() { }
        public ShipmentCountryGroup(string sCountryGroupName, decimal cExemptAmount) { CountryGroupName = sCountryGroupName; ExemptAmount = cExemptAmount; }
    }
}
