#pragma warning disable 1591

namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class parcel {
        
        private string parcelLabelNumberField;
        
        private string customerReferenceNumber1Field;
        
        private string customerReferenceNumber2Field;
        
        private string customerReferenceNumber3Field;
        
        private string customerReferenceNumber4Field;
        
        private bool swapField;
        
        private bool swapFieldSpecified;
        
        private int volumeField;
        
        private bool volumeFieldSpecified;
        
        private int weightField;
        
        private bool weightFieldSpecified;
        
        private bool hazardousLimitedQuantitiesField;
        
        private bool hazardousLimitedQuantitiesFieldSpecified;
        
        private higherInsurance higherInsuranceField;
        
        private string contentField;
        
        private int addServiceField;
        
        private bool addServiceFieldSpecified;
        
        private int messageNumberField;
        
        private bool messageNumberFieldSpecified;
        
        private parcelFunction functionField;
        
        private bool functionFieldSpecified;
        
        private string parameterField;
        
        private hazardous[] hazardousField;
        
        private bool printInfo1OnParcelLabelField;
        
        private bool printInfo1OnParcelLabelFieldSpecified;
        
        private string info1Field;
        
        private string info2Field;
        
        private bool returnsField;
        
        private bool returnsFieldSpecified;
        
        private string parcelClassField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string parcelLabelNumber {
            get {
                return this.parcelLabelNumberField;
            }
            set {
                this.parcelLabelNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customerReferenceNumber1 {
            get {
                return this.customerReferenceNumber1Field;
            }
            set {
                this.customerReferenceNumber1Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customerReferenceNumber2 {
            get {
                return this.customerReferenceNumber2Field;
            }
            set {
                this.customerReferenceNumber2Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customerReferenceNumber3 {
            get {
                return this.customerReferenceNumber3Field;
            }
            set {
                this.customerReferenceNumber3Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customerReferenceNumber4 {
            get {
                return this.customerReferenceNumber4Field;
            }
            set {
                this.customerReferenceNumber4Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool swap {
            get {
                return this.swapField;
            }
            set {
                this.swapField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool swapSpecified {
            get {
                return this.swapFieldSpecified;
            }
            set {
                this.swapFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int volume {
            get {
                return this.volumeField;
            }
            set {
                this.volumeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool volumeSpecified {
            get {
                return this.volumeFieldSpecified;
            }
            set {
                this.volumeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int weight {
            get {
                return this.weightField;
            }
            set {
                this.weightField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool weightSpecified {
            get {
                return this.weightFieldSpecified;
            }
            set {
                this.weightFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool hazardousLimitedQuantities {
            get {
                return this.hazardousLimitedQuantitiesField;
            }
            set {
                this.hazardousLimitedQuantitiesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool hazardousLimitedQuantitiesSpecified {
            get {
                return this.hazardousLimitedQuantitiesFieldSpecified;
            }
            set {
                this.hazardousLimitedQuantitiesFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public higherInsurance higherInsurance {
            get {
                return this.higherInsuranceField;
            }
            set {
                this.higherInsuranceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int addService {
            get {
                return this.addServiceField;
            }
            set {
                this.addServiceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool addServiceSpecified {
            get {
                return this.addServiceFieldSpecified;
            }
            set {
                this.addServiceFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int messageNumber {
            get {
                return this.messageNumberField;
            }
            set {
                this.messageNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool messageNumberSpecified {
            get {
                return this.messageNumberFieldSpecified;
            }
            set {
                this.messageNumberFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public parcelFunction function {
            get {
                return this.functionField;
            }
            set {
                this.functionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool functionSpecified {
            get {
                return this.functionFieldSpecified;
            }
            set {
                this.functionFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string parameter {
            get {
                return this.parameterField;
            }
            set {
                this.parameterField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("hazardous", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public hazardous[] hazardous {
            get {
                return this.hazardousField;
            }
            set {
                this.hazardousField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool printInfo1OnParcelLabel {
            get {
                return this.printInfo1OnParcelLabelField;
            }
            set {
                this.printInfo1OnParcelLabelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool printInfo1OnParcelLabelSpecified {
            get {
                return this.printInfo1OnParcelLabelFieldSpecified;
            }
            set {
                this.printInfo1OnParcelLabelFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string info1 {
            get {
                return this.info1Field;
            }
            set {
                this.info1Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string info2 {
            get {
                return this.info2Field;
            }
            set {
                this.info2Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool returns {
            get {
                return this.returnsField;
            }
            set {
                this.returnsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool returnsSpecified {
            get {
                return this.returnsFieldSpecified;
            }
            set {
                this.returnsFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string parcelClass {
            get {
                return this.parcelClassField;
            }
            set {
                this.parcelClassField = value;
            }
        }
    }
}

#pragma warning restore 1591
