/*
 * Holds a postal and contact address as string properties for XmlSerializer; the XmlInclude lets a
 * property typed as address carry an addressWithBusinessUnit instance, written with an xsi:type
 * marker.
 */
namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService
{
    /// <remarks/>
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(addressWithBusinessUnit))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class address
    {
        /// <summary>
        /// Any property left null is omitted from the XML rather than sent empty.
        /// </summary>
        public string name1 { get; set; }
        public string name2 { get; set; }
        public string street { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string zipCode { get; set; }
        public string city { get; set; }
        public string customerNumber { get; set; }
        public string contact { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
        public string email { get; set; }
    }
}
