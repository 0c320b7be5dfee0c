/*
 * Wraps a single field name string on a DataObject.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Field : DataObject
    {
        public string FieldName { get => mS("FieldName"); set => mSet("FieldName", value); }
    }
}
