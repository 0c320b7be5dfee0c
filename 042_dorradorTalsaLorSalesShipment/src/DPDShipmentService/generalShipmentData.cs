#pragma warning disable 1591

namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class generalShipmentData {
        
        private string mpsIdField;
        
        private string cUserField;
        
        private string mpsCustomerReferenceNumber1Field;
        
        private string mpsCustomerReferenceNumber2Field;
        
        private string mpsCustomerReferenceNumber3Field;
        
        private string mpsCustomerReferenceNumber4Field;
        
        private string identificationNumberField;
        
        private string sendingDepotField;
        
        private generalShipmentDataProduct productField;
        
        private bool mpsCompleteDeliveryField;
        
        private bool mpsCompleteDeliveryFieldSpecified;
        
        private bool mpsCompleteDeliveryLabelField;
        
        private bool mpsCompleteDeliveryLabelFieldSpecified;
        
        private int mpsVolumeField;
        
        private bool mpsVolumeFieldSpecified;
        
        private int mpsWeightField;
        
        private bool mpsWeightFieldSpecified;
        
        private string mpsExpectedSendingDateField;
        
        private string mpsExpectedSendingTimeField;
        
        private addressWithType senderField;
        
        private addressWithType recipientField;
        
        private addressWithType returnAddressField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string mpsId {
            get {
                return this.mpsIdField;
            }
            set {
                this.mpsIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string cUser {
            get {
                return this.cUserField;
            }
            set {
                this.cUserField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string mpsCustomerReferenceNumber1 {
            get {
                return this.mpsCustomerReferenceNumber1Field;
            }
            set {
                this.mpsCustomerReferenceNumber1Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string mpsCustomerReferenceNumber2 {
            get {
                return this.mpsCustomerReferenceNumber2Field;
            }
            set {
                this.mpsCustomerReferenceNumber2Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string mpsCustomerReferenceNumber3 {
            get {
                return this.mpsCustomerReferenceNumber3Field;
            }
            set {
                this.mpsCustomerReferenceNumber3Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string mpsCustomerReferenceNumber4 {
            get {
                return this.mpsCustomerReferenceNumber4Field;
            }
            set {
                this.mpsCustomerReferenceNumber4Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string identificationNumber {
            get {
                return this.identificationNumberField;
            }
            set {
                this.identificationNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string sendingDepot {
            get {
                return this.sendingDepotField;
            }
            set {
                this.sendingDepotField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public generalShipmentDataProduct product {
            get {
                return this.productField;
            }
            set {
                this.productField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool mpsCompleteDelivery {
            get {
                return this.mpsCompleteDeliveryField;
            }
            set {
                this.mpsCompleteDeliveryField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool mpsCompleteDeliverySpecified {
            get {
                return this.mpsCompleteDeliveryFieldSpecified;
            }
            set {
                this.mpsCompleteDeliveryFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool mpsCompleteDeliveryLabel {
            get {
                return this.mpsCompleteDeliveryLabelField;
            }
            set {
                this.mpsCompleteDeliveryLabelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool mpsCompleteDeliveryLabelSpecified {
            get {
                return this.mpsCompleteDeliveryLabelFieldSpecified;
            }
            set {
                this.mpsCompleteDeliveryLabelFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int mpsVolume {
            get {
                return this.mpsVolumeField;
            }
            set {
                this.mpsVolumeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool mpsVolumeSpecified {
            get {
                return this.mpsVolumeFieldSpecified;
            }
            set {
                this.mpsVolumeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int mpsWeight {
            get {
                return this.mpsWeightField;
            }
            set {
                this.mpsWeightField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool mpsWeightSpecified {
            get {
                return this.mpsWeightFieldSpecified;
            }
            set {
                this.mpsWeightFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string mpsExpectedSendingDate {
            get {
                return this.mpsExpectedSendingDateField;
            }
            set {
                this.mpsExpectedSendingDateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string mpsExpectedSendingTime {
            get {
                return this.mpsExpectedSendingTimeField;
            }
            set {
                this.mpsExpectedSendingTimeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public addressWithType sender {
            get {
                return this.senderField;
            }
            set {
                this.senderField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public addressWithType recipient {
            get {
                return this.recipientField;
            }
            set {
                this.recipientField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public addressWithType returnAddress {
            get {
                return this.returnAddressField;
            }
            set {
                this.returnAddressField = value;
            }
        }
    }
}

#pragma warning restore 1591
