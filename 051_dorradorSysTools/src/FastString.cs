/*
 * Wraps a StringBuilder so text can be collected piece by piece and read at the end through
 * sString or ToString. Every method that changes the text returns true.
 */
using System;
using System.Globalization;
using System.Text;

namespace dorrador.Sys.Tools
{
    /// <summary>Fast string building (a StringBuilder with the VB-style calls of the parts).</summary>
    public class FastString
    {
        private readonly StringBuilder moBuffer = new StringBuilder();

        public FastString() { }
        public FastString(string sValue) { moBuffer.Append(sValue); }

        public string sString => moBuffer.ToString();
        public int Length => moBuffer.Length;

        public bool bAppend(object vntValue)
        {
            // Null and DBNull add nothing. Other values are formatted with the current culture, so
            // 1.5 appends "1,5" under a German culture.
            moBuffer.Append(vntValue == null || vntValue is DBNull ? "" : Convert.ToString(vntValue, CultureInfo.CurrentCulture));
            return true;
        }

        public bool bAppend(params object[] avntValues)
        {
            // Each element is appended through the single-value overload, so nulls inside the
            // array add nothing.
            foreach (object vnt in avntValues) bAppend(vnt);
            return true;
        }

        /// <summary>Replaces every occurrence (case-sensitive); an empty search text changes nothing.</summary>
        public bool bReplace(string sFind, object vntReplace)
        {
            // The replacement is formatted the same way as an appended value, and a null
            // replacement removes the found text.
            if (!string.IsNullOrEmpty(sFind)) moBuffer.Replace(sFind, Convert.ToString(vntReplace, CultureInfo.CurrentCulture));
            return true;
        }

        public bool bClear()
        {
            moBuffer.Clear();
            return true;
        }

        public override string ToString() => moBuffer.ToString();
    }
}
