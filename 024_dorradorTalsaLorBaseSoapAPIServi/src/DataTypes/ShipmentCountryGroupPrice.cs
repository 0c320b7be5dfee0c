/*
 * One price step for a country group, pairing a scale amount with a sales amount.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ShipmentCountryGroupPrice : DataObject
    {
        public decimal SalesAmount { get => mC("SalesAmount"); set => mSet("SalesAmount", value); }
        public decimal ScaleAmount { get => mC("ScaleAmount"); set => mSet("ScaleAmount", value); }
        public ShipmentCountryGroupPrice() { }
        /// <summary>
        /// The constructor takes the scale amount before the sales amount, the reverse of the
        /// property order.
        /// </summary>
        public ShipmentCountryGroupPrice(decimal cScaleAmount, decimal cSalesAmount) { ScaleAmount = cScaleAmount; SalesAmount = cSalesAmount; }
    }
}
