/*
 * One language code with its text content, as an element of OrderText's language list.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class OrderTextLanguage : DataObject
    {
        public string Language { get => mS("Language"); set => mSet("Language", value); }
        public string TextContent { get => mS("TextContent"); set => mSet("TextContent", value); }
    }
}
