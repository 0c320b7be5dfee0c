/*
 * Carries a language code together with a long and a short description text for one dimension
 * value.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DimensionValueDesc : DataObject
    {
        public string Language { get => mS("Language"); set => mSet("Language", value); }
        public string ShortValueDesc { get => mS("ShortValueDesc"); set => mSet("ShortValueDesc", value); }
        public string ValueDesc { get => mS("ValueDesc"); set => mSet("ValueDesc", value); }
        public DimensionValueDesc() { }
        /// <summary>
        /// Mind the argument order: the long description comes before the short one, which differs
        /// from the order in which the properties are declared above.
        /// </summary>
        public DimensionValueDesc(string sLanguage, string sValueDesc, string sShortValueDesc) { Language = sLanguage; ValueDesc = sValueDesc; ShortValueDesc = sShortValueDesc; }
    }
}
