/*
 * Describes a product group by name, description and tree string, each stored through the base
 * class under a key equal to its property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductGroup : DataObject
    {
        public string ProductGroupDesc { get => mS("ProductGroupDesc"); set => mSet("ProductGroupDesc", value); }
        public string ProductGroupName { get => mS("ProductGroupName"); set => mSet("ProductGroupName", value); }
        public string ProductGroupTree { get => mS("ProductGroupTree"); set => mSet("ProductGroupTree", value); }
    }
}
