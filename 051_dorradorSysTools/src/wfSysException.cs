using System;

namespace dorrador.Sys.Tools
{
    /// <summary>An error of the system's own checks, caught by the callers and reported through oErrors.</summary>
    public class wfSysException : Exception
    {
        public wfSysException(string sMessage) : base(sMessage) { }
    }
}
