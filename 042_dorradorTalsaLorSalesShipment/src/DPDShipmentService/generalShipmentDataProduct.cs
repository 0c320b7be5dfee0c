/*
 * Product codes for the XML, each written under its member name, CL through MAX.
 */
namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService
{
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public enum generalShipmentDataProduct
    {
        CL, E830, E10, E12, E18, IE2, PL, PM2, MAIL, MAX
    }
}
