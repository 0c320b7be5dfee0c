using System;

namespace dorrador.Sys.Tools
{
    /// <summary>An error meant for the user (its message is shown), thrown and caught by the application pages.</summary>
    public class wfAppException : Exception
    {
        public wfAppException(string sMessage) : base(sMessage) { }
    }
}
