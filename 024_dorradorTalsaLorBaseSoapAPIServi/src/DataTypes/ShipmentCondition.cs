/*
 * Shipment condition with a name, a description and a calculation base, an optional Product, and
 * per-country and per-country-group price lists that start empty. The parameterless constructor
 * leaves everything at defaults; the two-argument one sets only the name and the description.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ShipmentCondition : DataObject
    {
        public int CalculationBase { get => mL("CalculationBase"); set => mSet("CalculationBase", value); }
        public string ShipmentCondDesc { get => mS("ShipmentCondDesc"); set => mSet("ShipmentCondDesc", value); }
        public string ShipmentCondName { get => mS("ShipmentCondName"); set => mSet("ShipmentCondName", value); }
        public Product ShipmentCondProduct { get; set; }
        public List<ShipmentCountry> ShipmentCountries { get; set; } = new List<ShipmentCountry>();
        public List<ShipmentCountryGroup> ShipmentCountryGroups { get; set; } = new List<ShipmentCountryGroup>();
        public ShipmentCondition() { }
        /// <summary>
        /// Argument order is name first, then description.
        /// </summary>
        public ShipmentCondition(string sShipmentCondName, string sShipmentCondDesc) { ShipmentCondName = sShipmentCondName; ShipmentCondDesc = sShipmentCondDesc; }
    }
}
