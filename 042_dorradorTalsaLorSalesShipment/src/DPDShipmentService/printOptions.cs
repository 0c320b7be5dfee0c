#pragma warning disable 1591

namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService {
    using System;
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class printOptions {
        
        private printOption[] printOptionField;
        
        private bool splitByParcelField;
        
        public printOptions() {
            this.splitByParcelField = false;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("printOption", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public printOption[] printOption {
            get {
                return this.printOptionField;
            }
            set {
                this.printOptionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool splitByParcel {
            get {
                return this.splitByParcelField;
            }
            set {
                this.splitByParcelField = value;
            }
        }
    }
}

#pragma warning restore 1591
