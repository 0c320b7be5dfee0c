namespace dorrador.TalsaLor.Sales.Amazon.AmazonNetConnInside {
    using System.Diagnostics;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="AmazonNetConnServicesSoap", Namespace="http://www.dorrador.com/")]
    public partial class AmazonNetConnServices : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback gbGetUserTokenOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public AmazonNetConnServices() {
            this.Url = global::dorrador.TalsaLor.Sales.Amazon.Properties.Settings.Default.wfSalesAmazonSP_AmazonNetConnInside_AmazonNetConnServices;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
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
        public event gbGetUserTokenCompletedEventHandler gbGetUserTokenCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.com/gbGetUserToken", RequestNamespace="http://www.dorrador.com/", ResponseNamespace="http://www.dorrador.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool gbGetUserToken(string sKey, string sDBName, string sLicence, string sGUID, ref string sToken, ref System.DateTime dtTokenExpiry, ref string sError) {
            object[] results = this.Invoke("gbGetUserToken", new object[] {
                        sKey,
                        sDBName,
                        sLicence,
                        sGUID,
                        sToken,
                        dtTokenExpiry,
                        sError});
            sToken = ((string)(results[1]));
            dtTokenExpiry = ((System.DateTime)(results[2]));
            sError = ((string)(results[3]));
            return ((bool)(results[0]));
        }

        /// <remarks/>
        public void gbGetUserTokenAsync(string sKey, string sDBName, string sLicence, string sGUID, string sToken, System.DateTime dtTokenExpiry, string sError) {
            this.gbGetUserTokenAsync(sKey, sDBName, sLicence, sGUID, sToken, dtTokenExpiry, sError, null);
        }
        
        /// <remarks/>
        public void gbGetUserTokenAsync(string sKey, string sDBName, string sLicence, string sGUID, string sToken, System.DateTime dtTokenExpiry, string sError, object userState) {
            if ((this.gbGetUserTokenOperationCompleted == null)) {
                this.gbGetUserTokenOperationCompleted = new System.Threading.SendOrPostCallback(this.OngbGetUserTokenOperationCompleted);
            }
            this.InvokeAsync("gbGetUserToken", new object[] {
                        sKey,
                        sDBName,
                        sLicence,
                        sGUID,
                        sToken,
                        dtTokenExpiry,
                        sError}, this.gbGetUserTokenOperationCompleted, userState);
        }
        
        private void OngbGetUserTokenOperationCompleted(object arg) {
            if ((this.gbGetUserTokenCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gbGetUserTokenCompleted(this, new gbGetUserTokenCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
}
