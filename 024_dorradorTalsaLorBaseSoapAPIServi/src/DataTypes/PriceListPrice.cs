/*
 * Holds one price entry of a price list: the price list ID, a quantity and a price. Each property
 * reads and writes through the base class under a string key equal to its own name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class PriceListPrice : DataObject
    {
        public decimal Price { get => mC("Price"); set => mSet("Price", value); }
        public int PriceListID { get => mL("PriceListID"); set => mSet("PriceListID", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public PriceListPrice() { }
        /// <summary>
        /// Assigns through the setters in the order PriceListID, Quantity, Price. Each value
        /// therefore goes through mSet, just as a later property assignment would.
        /// </summary>
        public PriceListPrice(int lPriceListID, decimal cQuantity, decimal cPrice) { PriceListID = lPriceListID; Quantity = cQuantity; Price = cPrice; }
    }
}
