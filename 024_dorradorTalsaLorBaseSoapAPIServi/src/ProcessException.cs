/*
 * An exception that carries a string error code besides its message; the code stays "0" unless one
 * is given.
 */
using System;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    public class ProcessException : Exception
    {
        public string sErrorCode { get; set; } = "0";

        public ProcessException()
        {
        }

        public ProcessException(string sMessage) : base(sMessage)
        {
        }

        /// <summary>
        /// This is the only constructor that sets the code; the other two keep the default.
        /// </summary>
        public ProcessException(string sMessage, string sErrorCode) : base(sMessage)
        {
            this.sErrorCode = sErrorCode;
        }
    }
}
