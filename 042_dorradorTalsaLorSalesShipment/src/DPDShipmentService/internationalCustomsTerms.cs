/*
 * Customs terms enum with one member, Item01, which XmlSerializer writes under that name.
 */
namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService
{
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public enum internationalCustomsTerms
    {
        Item01
    }
}
