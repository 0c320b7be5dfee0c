// Stand-in for the EWS exceptions part 022 catches.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string sMessage, Exception oInner = null) : base(sMessage, oInner) { }
    }

    public class ServiceResponseException : Exception
    {
        /// <summary>
        /// EWS builds this from a server response, not from an error code.
        /// </summary>
        public ServiceResponseException(ServiceError nError, string sMessage) : base(sMessage) { ErrorCode = nError; }
        public ServiceError ErrorCode { get; }
    }
}
