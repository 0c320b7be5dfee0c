/*
 * Pairs a product type ID with its description. Unlike the int ProductType on Product, the ID here
 * is a string.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductType : DataObject
    {
        public string ProductTypeDesc { get => mS("ProductTypeDesc"); set => mSet("ProductTypeDesc", value); }
        public string ProductTypeID { get => mS("ProductTypeID"); set => mSet("ProductTypeID", value); }
        public ProductType() { }
        /// <summary>
        /// Assigns the ID first and then the description, both through the setters.
        /// </summary>
        public ProductType(string sProductTypeID, string sProductTypeDesc) { ProductTypeID = sProductTypeID; ProductTypeDesc = sProductTypeDesc; }
    }
}
