using System;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{
    /// <summary>Error log of the base functions.</summary>
    public class Logging
    {
        /// <summary>Writes an exception caught in sSource to the system log of the instance.</summary>
        public static void Errorhandling(Exception ex, string sSource, string sInstanceName) =>
            BasicFunctions.LogSysEvent(sSource + ": " + ex, sInstanceName.Length > 0 ? sInstanceName : "dorrador");
    }
}
