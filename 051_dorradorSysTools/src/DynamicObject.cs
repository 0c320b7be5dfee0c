/*
 * Keeps named values in insertion order with case-insensitive lookup, returns them converted to a
 * requested type, and writes them to and reads them from a flat XML form. Every setter and alias
 * ends in set_Prop, and every getter goes through mvnt, which turns a missing name and a DBNull
 * value alike into null so the typed getters fall back to their default. gsXml builds one element
 * per property through moElement, recursing into nested DynamicObjects. gbInit and gbNew parse
 * that XML back through mvntRead, which uses the dt attribute to restore the value's type. Every
 * method that adds or removes changes the list and the name index together, so both hold the same
 * property objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace dorrador.Sys.Tools
{
    /// <summary>Property bag (names case-insensitive, order kept): the members of business objects and the payload of
    /// events. Missing or null values give the default of the typed getters.</summary>
    public class DynamicObject : IEnumerable<DynamicObjectProperty>
    {
        /// <summary>
        /// Holds the properties in the order they were first set; enumeration, get_oProperty and
        /// gsXml all follow this order.
        /// </summary>
        private readonly List<DynamicObjectProperty> moProps = new List<DynamicObjectProperty>();
        /// <summary>
        /// Maps each name, ignoring case, to the same DynamicObjectProperty instance that moProps
        /// holds, so a value written through the index is also seen in the list.
        /// </summary>
        private readonly Dictionary<string, DynamicObjectProperty> moIndex = new Dictionary<string, DynamicObjectProperty>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Sets a property, adding it if it is new.</summary>
        public void set_Prop(string sName, object vntValue)
        {
            // An existing entry is updated in place and keeps both its position and the spelling
            // of its first name: setting "amount" after "Amount" changes the value, but sName
            // stays "Amount".
            if (moIndex.TryGetValue(sName, out DynamicObjectProperty o)) o.vntValue = vntValue;
            else { o = new DynamicObjectProperty(sName, vntValue); moProps.Add(o); moIndex.Add(sName, o); }
        }

        public object this[string sName]
        {
            // Gives null, not an exception, for a missing name or a DBNull value.
            get => mvnt(sName);
            set => set_Prop(sName, value);
        }

        /// <summary>
        /// Aliases of set_Prop; like the indexer setter, they add a new property or update an
        /// existing one.
        /// </summary>
        public void Prop(string sName, object vntValue) => set_Prop(sName, vntValue);
        public void SetProp(string sName, object vntValue) => set_Prop(sName, vntValue);

        public bool bPropExists(string sName) => moIndex.ContainsKey(sName);

        /// <summary>
        /// This single lookup serves every getter. DBNull is treated as absent, so the typed
        /// getters give their default for database nulls as well as for missing names.
        /// </summary>
        private object mvnt(string sName) => moIndex.TryGetValue(sName, out DynamicObjectProperty o) && !(o.vntValue is DBNull) ? o.vntValue : null;

        /// <summary>
        /// The default applies only when mvnt gives null; a stored empty string or 0 is returned as
        /// it is.
        /// </summary>
        public object get_vntProp(string sName, object vntDefault = null) => mvnt(sName) ?? vntDefault;
        public object get_oProp(string sName, object oDefault = null) => mvnt(sName) ?? oDefault;
        public object vntProp(string sName, object vntDefault = null) => get_vntProp(sName, vntDefault);
        public object oProp(string sName, object oDefault = null) => get_vntProp(sName, oDefault);

        /// <summary>
        /// The default covers only a missing or DBNull value; converting a present value is left
        /// entirely to DataTypeFunctions.
        /// </summary>
        public string get_sProp(string sName, string sDefault = "") { object v = mvnt(sName); return v == null ? sDefault : DataTypeFunctions.gsCStr(v); }
        public int get_lProp(string sName, int lDefault = 0) { object v = mvnt(sName); return v == null ? lDefault : DataTypeFunctions.glCInt(v); }
        public bool get_bProp(string sName, bool bDefault = false) { object v = mvnt(sName); return v == null ? bDefault : DataTypeFunctions.gbCBool(v); }
        public decimal get_cProp(string sName, decimal cDefault = 0) { object v = mvnt(sName); return v == null ? cDefault : DataTypeFunctions.gcCCur(v); }
        public double get_dProp(string sName, double dDefault = 0) { object v = mvnt(sName); return v == null ? dDefault : DataTypeFunctions.gdCDbl(v); }
        public DateTime get_dtProp(string sName, DateTime dtDefault = default(DateTime)) { object v = mvnt(sName); return v == null ? dtDefault : DataTypeFunctions.gdtCDate(v); }

        /// <summary>A date, or for a bare time of day ("14:30") that time on dtNull.</summary>
        public DateTime get_dtDateOrTimeProp(string sName)
        {
            object v = mvnt(sName);
            // Only a string that gbTime accepts takes the time path; every other value, including
            // null for a missing name, goes to gdtCDate.
            return v is string s && DataTypeFunctions.gbTime(s) ? DataTypeFunctions.gdtTime(s) : DataTypeFunctions.gdtCDate(v);
        }

        /// <summary>
        /// Shorter aliases of the get_ methods, with the same defaults.
        /// </summary>
        public string sProp(string sName, string sDefault = "") => get_sProp(sName, sDefault);
        public int lProp(string sName, int lDefault = 0) => get_lProp(sName, lDefault);
        public bool bProp(string sName, bool bDefault = false) => get_bProp(sName, bDefault);
        public decimal cProp(string sName, decimal cDefault = 0) => get_cProp(sName, cDefault);
        public DateTime dtProp(string sName, DateTime dtDefault = default(DateTime)) => get_dtProp(sName, dtDefault);
        public string sGetProp(string sName, string sDefault = "") => get_sProp(sName, sDefault);
        public int lGetProp(string sName, int lDefault = 0) => get_lProp(sName, lDefault);

        /// <summary>The value converted to the type of the default.</summary>
        public T GetProp<T>(string sName, T vntDefault)
        {
            object v = mvnt(sName);
            if (v == null) return vntDefault;
            // A stored value that already has type T comes back unconverted, so with T as object
            // the raw value is always returned.
            if (v is T o) return o;
            object r;
            // The conversion is chosen by the runtime type of the default, not by T.
            // GetProp("Qty", 0) with "12" stored goes through glCInt and gives 12; a null default,
            // such as a string default of null, falls through to Convert.ChangeType.
            switch (vntDefault)
            {
                case string _: r = DataTypeFunctions.gsCStr(v); break;
                case int _: r = DataTypeFunctions.glCInt(v); break;
                case bool _: r = DataTypeFunctions.gbCBool(v); break;
                case decimal _: r = DataTypeFunctions.gcCCur(v); break;
                case double _: r = DataTypeFunctions.gdCDbl(v); break;
                case DateTime _: r = DataTypeFunctions.gdtCDate(v); break;
                // Other types, such as long, go through Convert.ChangeType with the current
                // culture, which throws when the value cannot be converted.
                default: r = Convert.ChangeType(v, typeof(T), CultureInfo.CurrentCulture); break;
            }
            return (T)r;
        }

        public int lPropertyCount => moProps.Count;

        /// <summary>The property at a 0-based position.</summary>
        public DynamicObjectProperty get_oProperty(int lIndex) => moProps[lIndex];

        public bool gbRemoveProperty(string sName)
        {
            if (!moIndex.TryGetValue(sName, out DynamicObjectProperty o)) return false;
            // The entry is removed from the list by the instance found in the index, so the casing
            // of sName need not match the stored name.
            moProps.Remove(o);
            moIndex.Remove(sName);
            return true;
        }

        public bool gbClear()
        {
            moProps.Clear();
            moIndex.Clear();
            return true;
        }

        /// <summary>Takes the fields of the current record as properties.</summary>
        public bool gbInit(dorrador.Sys.Data.Recordset rs) => dorrador.Sys.Data.DynamicObjectTools.gbInit(this, rs);

        /// <summary>Adds the child elements of the XML's root as properties (as gbNew, without clearing first).</summary>
        public bool gbInit(string sXml)
        {
            // XDocument.Parse throws on text that is not well-formed XML, so bad input raises an
            // exception instead of returning false.
            XElement oRoot = XDocument.Parse(sXml).Root;
            // DecodeName undoes the EncodeLocalName in moElement, so "First Name", written as
            // First_x0020_Name, comes back with its space. Properties of the same name are
            // overwritten and all others are kept.
            foreach (XElement o in oRoot.Elements()) set_Prop(XmlConvert.DecodeName(o.Name.LocalName), mvntRead(o));
            return true;
        }

        /// <summary>Replaces all properties by those of an XML made by gsXml (or any XML with one element per property).</summary>
        public bool gbNew(string sXml)
        {
            gbClear();
            // Blank or white-space XML leaves the object empty and still returns true.
            return string.IsNullOrWhiteSpace(sXml) || gbInit(sXml);
        }

        /// <summary>Replaces all properties by a copy of those of another object.</summary>
        public bool gbNew(DynamicObject oSource)
        {
            gbClear();
            // Values are taken over as they are, so a nested DynamicObject ends up shared by both
            // objects, not copied.
            foreach (DynamicObjectProperty o in oSource) set_Prop(o.sName, o.vntValue);
            return true;
        }

        /// <summary>XML of the properties: one element per property, typed values marked with dt; values that are
        /// neither simple nor DynamicObjects are left out.</summary>
        public string gsXml() => moElement("DynamicObject").ToString(SaveOptions.DisableFormatting);

        private XElement moElement(string sName)
        {
            var oRoot = new XElement(sName);
            foreach (DynamicObjectProperty o in moProps)
            {
                // Encoding lets names that are not valid XML names, such as ones with spaces or
                // leading digits, still be written.
                var oEl = new XElement(XmlConvert.EncodeLocalName(o.sName));
                switch (o.vntValue)
                {
                    // Null and DBNull both become an empty element marked dt="null", which reads
                    // back as null.
                    case null: case DBNull _: oEl.SetAttributeValue("dt", "null"); break;
                    // Strings get no dt attribute; mvntRead returns the element text for any
                    // element without a known dt.
                    case string s: oEl.Value = s; break;
                    // A nested DynamicObject replaces the element with its own tree under the same
                    // name, marked dt="object", so its properties become child elements.
                    case DynamicObject oDyn: oEl = oDyn.moElement(oEl.Name.LocalName); oEl.SetAttributeValue("dt", "object"); break;
                    case DateTime dt: oEl.SetAttributeValue("dt", "dateTime"); oEl.Value = XmlConvert.ToString(dt, XmlDateTimeSerializationMode.Unspecified); break;
                    case bool b: oEl.SetAttributeValue("dt", "boolean"); oEl.Value = b ? "1" : "0"; break;
                    // Enums and the small integer types are all stored as i4 and read back as int,
                    // so their original type is not restored.
                    case int _: case short _: case byte _: case Enum _: oEl.SetAttributeValue("dt", "i4"); oEl.Value = Convert.ToInt32(o.vntValue).ToString(CultureInfo.InvariantCulture); break;
                    case long l: oEl.SetAttributeValue("dt", "i8"); oEl.Value = l.ToString(CultureInfo.InvariantCulture); break;
                    case decimal c: oEl.SetAttributeValue("dt", "fixed"); oEl.Value = c.ToString(CultureInfo.InvariantCulture); break;
                    // The "R" format writes the double so that double.Parse gives back the same
                    // value.
                    case double d: oEl.SetAttributeValue("dt", "r8"); oEl.Value = d.ToString("R", CultureInfo.InvariantCulture); break;
                    // A float is widened to double and reads back as a double.
                    case float f: oEl.SetAttributeValue("dt", "r8"); oEl.Value = ((double)f).ToString("R", CultureInfo.InvariantCulture); break;
                    // continue skips oRoot.Add for this property.
                    default: continue;
                }
                oRoot.Add(oEl);
            }
            return oRoot;
        }

        private static object mvntRead(XElement o)
        {
            string s = o.Value;
            // The dt attribute written by moElement chooses the parse; numbers are parsed in the
            // invariant culture to match how they were written.
            switch ((string)o.Attribute("dt"))
            {
                case "null": return null;
                // The element's whole markup is parsed again, so its children become the
                // properties of the nested object.
                case "object": var oDyn = new DynamicObject(); oDyn.gbInit(o.ToString()); return oDyn;
                case "dateTime": return XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.Unspecified);
                // Only "1" is true; any other text reads as false.
                case "boolean": return s == "1";
                case "i4": return int.Parse(s, CultureInfo.InvariantCulture);
                case "i8": return long.Parse(s, CultureInfo.InvariantCulture);
                case "fixed": return decimal.Parse(s, CultureInfo.InvariantCulture);
                case "r8": return double.Parse(s, CultureInfo.InvariantCulture);
            }
            // Plain strings and unknown dt values come back as the element's text.
            return s;
        }

        /// <summary>
        /// Enumerates in insertion order.
        /// </summary>
        public IEnumerator<DynamicObjectProperty> GetEnumerator() => moProps.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => moProps.GetEnumerator();
    }
}
