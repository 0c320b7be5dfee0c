using System;
using System.Globalization;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// VB conversions the portal elements import with using static.
    /// </summary>
    public static class VBCompatibility
    {
        /// <summary>Value as text like VB CStr, numbers culture-invariant (fit for SQL).</summary>
        public static string glCStr(object vntValue) => Convert.ToString(vntValue, CultureInfo.InvariantCulture) ?? "";
    }
}
