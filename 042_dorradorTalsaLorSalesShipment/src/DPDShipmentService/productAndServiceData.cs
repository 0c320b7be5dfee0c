/*
 * Groups an order type, a Saturday delivery flag and a predict notification for XML.
 */
namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService
{
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class productAndServiceData
    {
        public productAndServiceDataOrderType orderType { get; set; }
        public bool saturdayDelivery { get; set; }
        /// <summary>
        /// saturdayDelivery is written only when this is true, and the flag itself never is, so set
        /// both together.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool saturdayDeliverySpecified { get; set; }
        public notification predict { get; set; }
    }
}
