/*
 * Links a customer ID to a product group name and a decimal discount, each stored under a key
 * equal to its property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductGroupCustomerInformation : DataObject
    {
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public decimal Discount { get => mC("Discount"); set => mSet("Discount", value); }
        public string ProductGroupName { get => mS("ProductGroupName"); set => mSet("ProductGroupName", value); }
    }
}
