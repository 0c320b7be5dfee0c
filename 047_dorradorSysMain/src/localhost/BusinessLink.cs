#pragma warning disable 1591

namespace dorrador.Sys.Main.localhost {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="BusinessLinkSoap", Namespace="http://www.dorrador.de/")]
    public class BusinessLink : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback gbCallCustomerBusinessLinkMethodOperationCompleted;
        
        private System.Threading.SendOrPostCallback gbCallBusinessLinkMethodOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public BusinessLink() {
            this.Url = "http://localhost/dorrador30/services/BusinessLink.asmx";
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
        
        public event gbCallCustomerBusinessLinkMethodCompletedEventHandler gbCallCustomerBusinessLinkMethodCompleted;
        
        public event gbCallBusinessLinkMethodCompletedEventHandler gbCallBusinessLinkMethodCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gbCallCustomerBusinessLinkMethod", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool gbCallCustomerBusinessLinkMethod(string sAccessArea, string sCustomerNumber, string sPassword, string sMethod, string sParams, ref string sResult) {
            object[] results = this.Invoke("gbCallCustomerBusinessLinkMethod", new object[] {
                        sAccessArea,
                        sCustomerNumber,
                        sPassword,
                        sMethod,
                        sParams,
                        sResult});
            sResult = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BegingbCallCustomerBusinessLinkMethod(string sAccessArea, string sCustomerNumber, string sPassword, string sMethod, string sParams, string sResult, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("gbCallCustomerBusinessLinkMethod", new object[] {
                        sAccessArea,
                        sCustomerNumber,
                        sPassword,
                        sMethod,
                        sParams,
                        sResult}, callback, asyncState);
        }
        
        public bool EndgbCallCustomerBusinessLinkMethod(System.IAsyncResult asyncResult, out string sResult) {
            object[] results = this.EndInvoke(asyncResult);
            sResult = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        public void gbCallCustomerBusinessLinkMethodAsync(string sAccessArea, string sCustomerNumber, string sPassword, string sMethod, string sParams, string sResult) {
            this.gbCallCustomerBusinessLinkMethodAsync(sAccessArea, sCustomerNumber, sPassword, sMethod, sParams, sResult, null);
        }
        
        public void gbCallCustomerBusinessLinkMethodAsync(string sAccessArea, string sCustomerNumber, string sPassword, string sMethod, string sParams, string sResult, object userState) {
            if ((this.gbCallCustomerBusinessLinkMethodOperationCompleted == null)) {
                this.gbCallCustomerBusinessLinkMethodOperationCompleted = new System.Threading.SendOrPostCallback(this.OngbCallCustomerBusinessLinkMethodOperationCompleted);
            }
            this.InvokeAsync("gbCallCustomerBusinessLinkMethod", new object[] {
                        sAccessArea,
                        sCustomerNumber,
                        sPassword,
                        sMethod,
                        sParams,
                        sResult}, this.gbCallCustomerBusinessLinkMethodOperationCompleted, userState);
        }
        
        private void OngbCallCustomerBusinessLinkMethodOperationCompleted(object arg) {
            if ((this.gbCallCustomerBusinessLinkMethodCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gbCallCustomerBusinessLinkMethodCompleted(this, new gbCallCustomerBusinessLinkMethodCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gbCallBusinessLinkMethod", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool gbCallBusinessLinkMethod(string sAccessArea, string sCallerNumber, int lCallerType, string sPassword, string sMethod, string sParams, ref string sResult) {
            object[] results = this.Invoke("gbCallBusinessLinkMethod", new object[] {
                        sAccessArea,
                        sCallerNumber,
                        lCallerType,
                        sPassword,
                        sMethod,
                        sParams,
                        sResult});
            sResult = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BegingbCallBusinessLinkMethod(string sAccessArea, string sCallerNumber, int lCallerType, string sPassword, string sMethod, string sParams, string sResult, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("gbCallBusinessLinkMethod", new object[] {
                        sAccessArea,
                        sCallerNumber,
                        lCallerType,
                        sPassword,
                        sMethod,
                        sParams,
                        sResult}, callback, asyncState);
        }
        
        public bool EndgbCallBusinessLinkMethod(System.IAsyncResult asyncResult, out string sResult) {
            object[] results = this.EndInvoke(asyncResult);
            sResult = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        public void gbCallBusinessLinkMethodAsync(string sAccessArea, string sCallerNumber, int lCallerType, string sPassword, string sMethod, string sParams, string sResult) {
            this.gbCallBusinessLinkMethodAsync(sAccessArea, sCallerNumber, lCallerType, sPassword, sMethod, sParams, sResult, null);
        }
        
        public void gbCallBusinessLinkMethodAsync(string sAccessArea, string sCallerNumber, int lCallerType, string sPassword, string sMethod, string sParams, string sResult, object userState) {
            if ((this.gbCallBusinessLinkMethodOperationCompleted == null)) {
                this.gbCallBusinessLinkMethodOperationCompleted = new System.Threading.SendOrPostCallback(this.OngbCallBusinessLinkMethodOperationCompleted);
            }
            this.InvokeAsync("gbCallBusinessLinkMethod", new object[] {
                        sAccessArea,
                        sCallerNumber,
                        lCallerType,
                        sPassword,
                        sMethod,
                        sParams,
                        sResult}, this.gbCallBusinessLinkMethodOperationCompleted, userState);
        }
        
        private void OngbCallBusinessLinkMethodOperationCompleted(object arg) {
            if ((this.gbCallBusinessLinkMethodCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gbCallBusinessLinkMethodCompleted(this, new gbCallBusinessLinkMethodCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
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

#pragma warning restore 1591
