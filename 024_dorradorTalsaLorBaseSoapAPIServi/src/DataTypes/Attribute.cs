/*
 * Name and value pair stored as two string entries in oDyn. Inside this namespace, the name
 * Attribute refers to this class, ahead of System.Attribute brought in by the using directive.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Attribute : DataObject
    {
        public string AttributeName { get => mS("AttributeName"); set => mSet("AttributeName", value); }
        public string AttributeValue { get => mS("AttributeValue"); set => mSet("AttributeValue", value); }
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor, and declaring the two-argument
        /// one removes the implicit default.
        /// </summary>
        public Attribute() { }
        public Attribute(string sAttributeName, string sAttributeValue) { AttributeName = sAttributeName; AttributeValue = sAttributeValue; }
    }
}
