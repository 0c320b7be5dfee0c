/*
 * Gives every SOAP data type one store for its values. The typed helpers read an entry of oDyn by
 * name, mSet writes one, and sXml returns oDyn's XML form.
 */
using System;
using System.Xml.Serialization;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Basis der SOAP-Datentypen: die Eigenschaften liegen im DynamicObject (Spaltenname = Eigenschaft), so dass gbInit/gbBuildUpdateExpression direkt darauf arbeiten.</summary>
    public abstract class DataObject
    {
        /// <summary>
        /// XmlIgnore stops XmlSerializer from writing this field itself; the derived classes'
        /// public properties are serialized instead, each reading through oDyn. Each instance
        /// creates its own DynamicObject.
        /// </summary>
        [XmlIgnore] public DynamicObject oDyn = new DynamicObject();

        public string sXml() => oDyn.gsXml();

        protected string mS(string sName) => oDyn.get_sProp(sName);
        protected int mL(string sName) => oDyn.get_lProp(sName);
        protected decimal mC(string sName) => oDyn.get_cProp(sName);
        protected bool mB(string sName) => oDyn.get_bProp(sName);
        protected DateTime mDt(string sName) => oDyn.get_dtProp(sName);
        /// <summary>
        /// Takes object, so value types are boxed. Enum properties pass an int so that mL can
        /// return it.
        /// </summary>
        protected void mSet(string sName, object vntValue) => oDyn.set_Prop(sName, vntValue);
    }
}
