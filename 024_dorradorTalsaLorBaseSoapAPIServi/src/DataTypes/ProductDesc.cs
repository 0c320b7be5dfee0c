/*
 * Holds one language's texts for a product: two name lines, a description, an additional text and
 * a web description, each kept under a key equal to its property name. Product keeps a list of
 * these in ProductDescs.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductDesc : DataObject
    {
        public string AdditionalText { get => mS("AdditionalText"); set => mSet("AdditionalText", value); }
        public string DescriptionText { get => mS("DescriptionText"); set => mSet("DescriptionText", value); }
        public string Language { get => mS("Language"); set => mSet("Language", value); }
        public string Name1 { get => mS("Name1"); set => mSet("Name1", value); }
        public string Name2 { get => mS("Name2"); set => mSet("Name2", value); }
        public string WebDescription { get => mS("WebDescription"); set => mSet("WebDescription", value); }
    }
}
