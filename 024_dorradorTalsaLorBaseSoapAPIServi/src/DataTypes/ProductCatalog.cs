/*
 * Places a product in a catalog through a catalog ID, name, tree string and sort order.
 * Per-language descriptions go in a list that starts empty for each instance.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductCatalog : DataObject
    {
        public List<ProductCatalogDesc> ProductCatalogDescs { get; set; } = new List<ProductCatalogDesc>();
        public int ProductCatalogID { get => mL("ProductCatalogID"); set => mSet("ProductCatalogID", value); }
        public string ProductCatalogName { get => mS("ProductCatalogName"); set => mSet("ProductCatalogName", value); }
        public string ProductCatalogTree { get => mS("ProductCatalogTree"); set => mSet("ProductCatalogTree", value); }
        /// <summary>
        /// The sort order is a decimal, so a value such as 1.5 can sit between 1 and 2.
        /// </summary>
        public decimal ProductSortOrder { get => mC("ProductSortOrder"); set => mSet("ProductSortOrder", value); }
    }
}
