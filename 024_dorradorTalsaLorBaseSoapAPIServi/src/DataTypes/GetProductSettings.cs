/*
 * Holds one option, GetDocuments, with a constructor that sets it through the property setter.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class GetProductSettings : DataObject
    {
        public bool GetDocuments { get => mB("GetDocuments"); set => mSet("GetDocuments", value); }
        public GetProductSettings() { }
        public GetProductSettings(bool bGetDocuments) { GetDocuments = bGetDocuments; }
    }
}
