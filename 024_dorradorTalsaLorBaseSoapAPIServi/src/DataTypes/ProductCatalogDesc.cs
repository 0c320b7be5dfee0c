/*
 * Pairs a catalog description text with a language; both are stored under keys equal to their
 * property names.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductCatalogDesc : DataObject
    {
        public string CatalogDesc { get => mS("CatalogDesc"); set => mSet("CatalogDesc", value); }
        public string Language { get => mS("Language"); set => mSet("Language", value); }
    }
}
