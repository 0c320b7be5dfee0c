/*
 * Shipment pricing for one country ID, made up of an exempt amount plus a list of
 * ShipmentCountryPrice entries created empty. The second constructor sets only CountryID and
 * ExemptAmount and leaves the list empty.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ShipmentCountry : DataObject
    {
        public string CountryID { get => mS("CountryID"); set => mSet("CountryID", value); }
        public decimal ExemptAmount { get => mC("ExemptAmount"); set => mSet("ExemptAmount", value); }
        public List<ShipmentCountryPrice> ShipmentCountryPrices { get; set; } = new List<ShipmentCountryPrice>();
        public ShipmentCountry() { }
        public ShipmentCountry(string sCountryID, decimal cExemptAmount) { CountryID = sCountryID; ExemptAmount = cExemptAmount; }
    }
}
