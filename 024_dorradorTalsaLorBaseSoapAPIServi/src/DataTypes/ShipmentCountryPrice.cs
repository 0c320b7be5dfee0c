/*
 * One price step for a country, pairing a decimal quantity with a sales amount.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ShipmentCountryPrice : DataObject
    {
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public decimal SalesAmount { get => mC("SalesAmount"); set => mSet("SalesAmount", value); }
        public ShipmentCountryPrice() { }
        /// <summary>
        /// The constructor takes quantity first, then sales amount, matching the property order.
        /// </summary>
        public ShipmentCountryPrice(decimal cQuantity, decimal cSalesAmount) { Quantity = cQuantity; SalesAmount = cSalesAmount; }
    }
}
