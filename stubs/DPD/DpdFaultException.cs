// Stands in for the SOAP faults DPD's services answer with (message, detail text).
using System;
using System.Xml;

namespace dorrador.Stubs.DPD
{
    /// <summary>A fault like SoapException: Message "Fault occured", the error text in Detail.</summary>
    public class DpdFaultException : Exception
    {
        public XmlNode Detail { get; }

        public DpdFaultException(string sError) : base("Fault occured")
        {
            Detail = new XmlDocument().CreateElement("detail");
            Detail.InnerText = sError;
        }
    }
}
