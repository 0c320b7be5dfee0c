/*
 * Returns one Supplier, null by default, and an ExistingSuppliers list that starts empty and is
 * filled independently.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseSupplier : SoapAPIResponse
    {
        public List<Supplier> ExistingSuppliers { get; set; } = new List<Supplier>();
        public Supplier Supplier { get; set; }
    }
}
