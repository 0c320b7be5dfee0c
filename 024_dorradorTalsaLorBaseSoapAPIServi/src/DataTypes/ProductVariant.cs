/*
 * Describes a product variant by its ID and EAN number, plus a list of dimension combinations that
 * starts empty.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductVariant : DataObject
    {
        public List<DimensionCombination> DimensionCombinations { get; set; } = new List<DimensionCombination>();
        public string EANNumber { get => mS("EANNumber"); set => mSet("EANNumber", value); }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
        public ProductVariant() { }
        /// <summary>
        /// Sets only the ID and EAN; DimensionCombinations stays the empty list from its
        /// initializer.
        /// </summary>
        public ProductVariant(int lVariantID, string sEANNumber) { VariantID = lVariantID; EANNumber = sEANNumber; }
    }
}
