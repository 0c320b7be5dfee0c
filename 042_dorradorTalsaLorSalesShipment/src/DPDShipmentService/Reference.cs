#pragma warning disable 1591

namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ShipmentService-Public_4_4_SOAP", Namespace="http://dpd.com/common/service/ShipmentService/4.4")]
    public partial class ShipmentServicePublic_4_4 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private authentication authenticationValueField;
        
        private System.Threading.SendOrPostCallback storeOrdersOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public ShipmentServicePublic_4_4() {
            this.Url = global::dorrador.TalsaLor.Sales.Shipment.Properties.Settings.Default.wfSalesShipment_DPDShipmentService_ShipmentService_Public_4_3;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public authentication authenticationValue {
            get {
                return this.authenticationValueField;
            }
            set {
                this.authenticationValueField = value;
            }
        }
        
        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event storeOrdersCompletedEventHandler storeOrdersCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dpd.com/common/service/ShipmentService/4.4/storeOrders", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("authenticationValue")]
        [return: System.Xml.Serialization.XmlElementAttribute("storeOrdersResponse", Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
        public storeOrdersResponse storeOrders([System.Xml.Serialization.XmlElementAttribute("storeOrders", Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")] storeOrders storeOrders1) {
            object[] results = this.Invoke("storeOrders", new object[] {
                        storeOrders1});
            return ((storeOrdersResponse)(results[0]));
        }
        
        /// <remarks/>
        public void storeOrdersAsync(storeOrders storeOrders1) {
            this.storeOrdersAsync(storeOrders1, null);
        }
        
        /// <remarks/>
        public void storeOrdersAsync(storeOrders storeOrders1, object userState) {
            if ((this.storeOrdersOperationCompleted == null)) {
                this.storeOrdersOperationCompleted = new System.Threading.SendOrPostCallback(this.OnstoreOrdersOperationCompleted);
            }
            this.InvokeAsync("storeOrders", new object[] {
                        storeOrders1}, this.storeOrdersOperationCompleted, userState);
        }
        
        private void OnstoreOrdersOperationCompleted(object arg) {
            if ((this.storeOrdersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.storeOrdersCompleted(this, new storeOrdersCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://dpd.com/common/service/types/Authentication/2.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://dpd.com/common/service/types/Authentication/2.0", IsNullable=false)]
    public partial class authentication : System.Web.Services.Protocols.SoapHeader {
        
        private string delisIdField;
        
        private string authTokenField;
        
        private string messageLanguageField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string delisId {
            get {
                return this.delisIdField;
            }
            set {
                this.delisIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string authToken {
            get {
                return this.authTokenField;
            }
            set {
                this.authTokenField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string messageLanguage {
            get {
                return this.messageLanguageField;
            }
            set {
                this.messageLanguageField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class faultCodeType {
        
        private string faultCodeField;
        
        private string messageField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string faultCode {
            get {
                return this.faultCodeField;
            }
            set {
                this.faultCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class parcelInformationType {
        
        private string parcelLabelNumberField;
        
        private string dpdReferenceField;
        
        private OutputType[] outputField;
        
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
        public string dpdReference {
            get {
                return this.dpdReferenceField;
            }
            set {
                this.dpdReferenceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("output", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public OutputType[] output {
            get {
                return this.outputField;
            }
            set {
                this.outputField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class OutputType {
        
        private OutputFormatType formatField;
        
        private byte[] contentField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public OutputFormatType format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="base64Binary")]
        public byte[] content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class shipmentResponse {
        
        private string identificationNumberField;
        
        private string mpsIdField;
        
        private parcelInformationType[] parcelInformationField;
        
        private faultCodeType[] faultsField;
        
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
        public string mpsId {
            get {
                return this.mpsIdField;
            }
            set {
                this.mpsIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("parcelInformation", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public parcelInformationType[] parcelInformation {
            get {
                return this.parcelInformationField;
            }
            set {
                this.parcelInformationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("faults", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public faultCodeType[] faults {
            get {
                return this.faultsField;
            }
            set {
                this.faultsField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class storeOrdersResponseType {
        
        private OutputType outputField;
        
        private shipmentResponse[] shipmentResponsesField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public OutputType output {
            get {
                return this.outputField;
            }
            set {
                this.outputField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("shipmentResponses", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public shipmentResponse[] shipmentResponses {
            get {
                return this.shipmentResponsesField;
            }
            set {
                this.shipmentResponsesField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class storeOrdersResponse {
        
        private storeOrdersResponseType orderResultField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public storeOrdersResponseType orderResult {
            get {
                return this.orderResultField;
            }
            set {
                this.orderResultField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class additionalInvoiceLine {
        
        private int customsInvoicePositionField;
        
        private bool customsInvoicePositionFieldSpecified;
        
        private int quantityItemsField;
        
        private bool quantityItemsFieldSpecified;
        
        private string customsContentField;
        
        private string customsTarifField;
        
        private long customsAmountLineField;
        
        private bool customsAmountLineFieldSpecified;
        
        private int customsOriginField;
        
        private bool customsOriginFieldSpecified;
        
        private int customsNetWeightField;
        
        private bool customsNetWeightFieldSpecified;
        
        private int customsGrossWeightField;
        
        private bool customsGrossWeightFieldSpecified;
        
        private string productFabricCompositionField;
        
        private string productCodeField;
        
        private string productShortDescriptionField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int customsInvoicePosition {
            get {
                return this.customsInvoicePositionField;
            }
            set {
                this.customsInvoicePositionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsInvoicePositionSpecified {
            get {
                return this.customsInvoicePositionFieldSpecified;
            }
            set {
                this.customsInvoicePositionFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int quantityItems {
            get {
                return this.quantityItemsField;
            }
            set {
                this.quantityItemsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool quantityItemsSpecified {
            get {
                return this.quantityItemsFieldSpecified;
            }
            set {
                this.quantityItemsFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsContent {
            get {
                return this.customsContentField;
            }
            set {
                this.customsContentField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsTarif {
            get {
                return this.customsTarifField;
            }
            set {
                this.customsTarifField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long customsAmountLine {
            get {
                return this.customsAmountLineField;
            }
            set {
                this.customsAmountLineField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsAmountLineSpecified {
            get {
                return this.customsAmountLineFieldSpecified;
            }
            set {
                this.customsAmountLineFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int customsOrigin {
            get {
                return this.customsOriginField;
            }
            set {
                this.customsOriginField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsOriginSpecified {
            get {
                return this.customsOriginFieldSpecified;
            }
            set {
                this.customsOriginFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int customsNetWeight {
            get {
                return this.customsNetWeightField;
            }
            set {
                this.customsNetWeightField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsNetWeightSpecified {
            get {
                return this.customsNetWeightFieldSpecified;
            }
            set {
                this.customsNetWeightFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int customsGrossWeight {
            get {
                return this.customsGrossWeightField;
            }
            set {
                this.customsGrossWeightField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsGrossWeightSpecified {
            get {
                return this.customsGrossWeightFieldSpecified;
            }
            set {
                this.customsGrossWeightFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string productFabricComposition {
            get {
                return this.productFabricCompositionField;
            }
            set {
                this.productFabricCompositionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string productCode {
            get {
                return this.productCodeField;
            }
            set {
                this.productCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string productShortDescription {
            get {
                return this.productShortDescriptionField;
            }
            set {
                this.productShortDescriptionField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class international {
        
        private bool parcelTypeField;
        
        private long customsAmountField;
        
        private string customsCurrencyField;
        
        private long customsAmountExportField;
        
        private bool customsAmountExportFieldSpecified;
        
        private string customsCurrencyExportField;
        
        private internationalCustomsTerms customsTermsField;
        
        private string customsPaperField;
        
        private bool customsEnclosureField;
        
        private bool customsEnclosureFieldSpecified;
        
        private string customsInvoiceField;
        
        private int customsInvoiceDateField;
        
        private bool customsInvoiceDateFieldSpecified;
        
        private string customsOriginField;
        
        private string customsOrderField;
        
        private internationalLinehaul linehaulField;
        
        private bool linehaulFieldSpecified;
        
        private string shipMrnField;
        
        private bool collectiveCustomsClearanceField;
        
        private bool collectiveCustomsClearanceFieldSpecified;
        
        private int invoicePositionField;
        
        private bool invoicePositionFieldSpecified;
        
        private string comment1Field;
        
        private string comment2Field;
        
        private int numberOfArticleField;
        
        private bool numberOfArticleFieldSpecified;
        
        private string countryRegistrationNumberField;
        
        private string commercialInvoiceConsigneeVatNumberField;
        
        private addressWithBusinessUnit commercialInvoiceConsigneeField;
        
        private string commercialInvoiceConsignorVatNumberField;
        
        private address commercialInvoiceConsignorField;
        
        private additionalInvoiceLine[] additionalInvoiceLinesField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool parcelType {
            get {
                return this.parcelTypeField;
            }
            set {
                this.parcelTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long customsAmount {
            get {
                return this.customsAmountField;
            }
            set {
                this.customsAmountField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsCurrency {
            get {
                return this.customsCurrencyField;
            }
            set {
                this.customsCurrencyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long customsAmountExport {
            get {
                return this.customsAmountExportField;
            }
            set {
                this.customsAmountExportField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsAmountExportSpecified {
            get {
                return this.customsAmountExportFieldSpecified;
            }
            set {
                this.customsAmountExportFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsCurrencyExport {
            get {
                return this.customsCurrencyExportField;
            }
            set {
                this.customsCurrencyExportField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public internationalCustomsTerms customsTerms {
            get {
                return this.customsTermsField;
            }
            set {
                this.customsTermsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsPaper {
            get {
                return this.customsPaperField;
            }
            set {
                this.customsPaperField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool customsEnclosure {
            get {
                return this.customsEnclosureField;
            }
            set {
                this.customsEnclosureField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsEnclosureSpecified {
            get {
                return this.customsEnclosureFieldSpecified;
            }
            set {
                this.customsEnclosureFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsInvoice {
            get {
                return this.customsInvoiceField;
            }
            set {
                this.customsInvoiceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int customsInvoiceDate {
            get {
                return this.customsInvoiceDateField;
            }
            set {
                this.customsInvoiceDateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool customsInvoiceDateSpecified {
            get {
                return this.customsInvoiceDateFieldSpecified;
            }
            set {
                this.customsInvoiceDateFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsOrigin {
            get {
                return this.customsOriginField;
            }
            set {
                this.customsOriginField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string customsOrder {
            get {
                return this.customsOrderField;
            }
            set {
                this.customsOrderField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public internationalLinehaul linehaul {
            get {
                return this.linehaulField;
            }
            set {
                this.linehaulField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool linehaulSpecified {
            get {
                return this.linehaulFieldSpecified;
            }
            set {
                this.linehaulFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string shipMrn {
            get {
                return this.shipMrnField;
            }
            set {
                this.shipMrnField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool collectiveCustomsClearance {
            get {
                return this.collectiveCustomsClearanceField;
            }
            set {
                this.collectiveCustomsClearanceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool collectiveCustomsClearanceSpecified {
            get {
                return this.collectiveCustomsClearanceFieldSpecified;
            }
            set {
                this.collectiveCustomsClearanceFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int invoicePosition {
            get {
                return this.invoicePositionField;
            }
            set {
                this.invoicePositionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool invoicePositionSpecified {
            get {
                return this.invoicePositionFieldSpecified;
            }
            set {
                this.invoicePositionFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string comment1 {
            get {
                return this.comment1Field;
            }
            set {
                this.comment1Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string comment2 {
            get {
                return this.comment2Field;
            }
            set {
                this.comment2Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int numberOfArticle {
            get {
                return this.numberOfArticleField;
            }
            set {
                this.numberOfArticleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool numberOfArticleSpecified {
            get {
                return this.numberOfArticleFieldSpecified;
            }
            set {
                this.numberOfArticleFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string countryRegistrationNumber {
            get {
                return this.countryRegistrationNumberField;
            }
            set {
                this.countryRegistrationNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string commercialInvoiceConsigneeVatNumber {
            get {
                return this.commercialInvoiceConsigneeVatNumberField;
            }
            set {
                this.commercialInvoiceConsigneeVatNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public addressWithBusinessUnit commercialInvoiceConsignee {
            get {
                return this.commercialInvoiceConsigneeField;
            }
            set {
                this.commercialInvoiceConsigneeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string commercialInvoiceConsignorVatNumber {
            get {
                return this.commercialInvoiceConsignorVatNumberField;
            }
            set {
                this.commercialInvoiceConsignorVatNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public address commercialInvoiceConsignor {
            get {
                return this.commercialInvoiceConsignorField;
            }
            set {
                this.commercialInvoiceConsignorField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("additionalInvoiceLines", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public additionalInvoiceLine[] additionalInvoiceLines {
            get {
                return this.additionalInvoiceLinesField;
            }
            set {
                this.additionalInvoiceLinesField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(addressWithType))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dpd.com/common/service/types/ShipmentService/4.4")]
    public partial class addressWithBusinessUnit : address {
        
        private int businessUnitField;
        
        private bool businessUnitFieldSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int businessUnit {
            get {
                return this.businessUnitField;
            }
            set {
                this.businessUnitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool businessUnitSpecified {
            get {
                return this.businessUnitFieldSpecified;
            }
            set {
                this.businessUnitFieldSpecified = value;
            }
        }
    }
}

#pragma warning restore 1591
