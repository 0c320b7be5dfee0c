#pragma warning disable 1591

namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class shipmentServiceData {
        
        private generalShipmentData generalShipmentDataField;
        
        private parcel[] parcelsField;
        
        private productAndServiceData productAndServiceDataField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public generalShipmentData generalShipmentData {
            get {
                return this.generalShipmentDataField;
            }
            set {
                this.generalShipmentDataField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("parcels", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public parcel[] parcels {
            get {
                return this.parcelsField;
            }
            set {
                this.parcelsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public productAndServiceData productAndServiceData {
            get {
                return this.productAndServiceDataField;
            }
            set {
                this.productAndServiceDataField = value;
            }
        }
    }
}

#pragma warning restore 1591
