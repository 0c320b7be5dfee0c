/*
 * Pairs a channel number with a value and a language for XML.
 */
namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService
{
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class notification
    {
        /// <summary>
        /// An int with no Specified flag, so it is always written, zero included.
        /// </summary>
        public int channel { get; set; }
        public string value { get; set; }
        public string language { get; set; }
    }
}
