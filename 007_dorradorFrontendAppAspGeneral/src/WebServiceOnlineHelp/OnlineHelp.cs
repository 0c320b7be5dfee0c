/*
 * Wraps a remote SOAP help-and-news service as a client proxy. Each remote operation has a
 * blocking method and two Async overloads. The blocking method sends its arguments as a wrapped
 * document-literal request and returns the first response element as a string. The Async overloads
 * start the same call without blocking; they lazily create one callback per operation and hand it
 * to the base class with the caller's userState, and on completion that callback raises the
 * matching Completed event if anyone subscribed. The Url and UseDefaultCredentials properties
 * share a flag, so credentials switched on automatically for a local high-port endpoint are
 * switched off again when the address moves elsewhere, unless a caller chose them.
 */
namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp {
    /// <summary>
    /// The binding attribute supplies the binding name and the XML namespace under which every
    /// operation below is requested and answered.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9032.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Web.Services.WebServiceBindingAttribute(Name="OnlineHelpSoap", Namespace="http://www.dorrador.de/")]
    public class OnlineHelp : global::System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Completion callback for the asynchronous top-news call. It stays null until the first
        /// Async call creates it, then is reused for every later call on this instance.
        /// </summary>
        private System.Threading.SendOrPostCallback gsGetDorradorTopNewsOperationCompleted;
        
        /// <summary>
        /// Each of the following callback fields belongs to exactly one operation, so a completion
        /// is routed to that operation's own handler and event.
        /// </summary>
        private System.Threading.SendOrPostCallback gsGetDorradorTopNews2OperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetDorradorTopNews3OperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetHelpContentByWindowNameOperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetPartnerHelpContentByWindowNameOperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetHelpContentByTopicIDOperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetHelpTopicDescOperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetSearchResultsOperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetFullTextSearchResultsOperationCompleted;
        
        private System.Threading.SendOrPostCallback gsGetHelpTreeXMLOperationCompleted;
        
        /// <summary>
        /// True once UseDefaultCredentials has been assigned through this class's setter, or when
        /// the constructor's starting address is not a local high-port one. While it is false, the
        /// Url setter may switch default credentials off again when the address leaves the local
        /// endpoint.
        /// </summary>
        private bool useDefaultCredentialsSetExplicitly;

        /// <summary>
        /// Starts from a fixed localhost address with no explicit port, so the http default port 80
        /// applies. IsLocalFileSystemWebService returns false for it, the else branch runs, and the
        /// flag becomes true. Only a starting address on localhost with a port of 1024 or more
        /// would take the first branch.
        /// </summary>
        public OnlineHelp() {
            this.Url = "http://localhost/dorrador30/services/onlinehelp.asmx";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                // Assigns through this class's own property, whose setter marks the choice as
                // explicit. The next line resets the flag to false so the credentials count as
                // automatic, not caller-chosen.
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                // With the flag true, later Url changes never touch UseDefaultCredentials.
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <summary>
        /// Hides the base Url so that leaving a local endpoint can also drop automatically enabled
        /// credentials. Code holding this object typed as the base class calls the base property
        /// and skips this check.
        /// </summary>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                // The test reads base.Url before it is overwritten, so it compares the old address
                // with the new one. Example: old address localhost:8080 with automatic
                // credentials, new address on another host; the old one is local, the flag is
                // false and the new one is not local, so credentials are switched off. Moving from
                // localhost:8080 to localhost:9090 keeps them.
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    // Writes to the base property directly so the flag stays false; going through
                    // this class's setter would mark the setting as explicit.
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <summary>
        /// Hides the base property so that every assignment through it records that the caller
        /// decided.
        /// </summary>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                // Any assignment, even of the current value, sets the flag, after which the Url
                // setter leaves credentials alone.
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <summary>
        /// Raised when gsGetDorradorTopNewsAsync finishes. It is raised also on error or cancel, so
        /// handlers must check Error and Cancelled before reading the result.
        /// </summary>
        public event gsGetDorradorTopNewsCompletedEventHandler gsGetDorradorTopNewsCompleted;
        
        /// <summary>
        /// Each remaining Completed event pairs with one operation's Async overloads and its
        /// On...OperationCompleted handler below, and is raised the same way as
        /// gsGetDorradorTopNewsCompleted.
        /// </summary>
        public event gsGetDorradorTopNews2CompletedEventHandler gsGetDorradorTopNews2Completed;
        
        public event gsGetDorradorTopNews3CompletedEventHandler gsGetDorradorTopNews3Completed;
        
        public event gsGetHelpContentByWindowNameCompletedEventHandler gsGetHelpContentByWindowNameCompleted;
        
        public event gsGetPartnerHelpContentByWindowNameCompletedEventHandler gsGetPartnerHelpContentByWindowNameCompleted;
        
        public event gsGetHelpContentByTopicIDCompletedEventHandler gsGetHelpContentByTopicIDCompleted;
        
        public event gsGetHelpTopicDescCompletedEventHandler gsGetHelpTopicDescCompleted;
        
        public event gsGetSearchResultsCompletedEventHandler gsGetSearchResultsCompleted;
        
        public event gsGetFullTextSearchResultsCompletedEventHandler gsGetFullTextSearchResultsCompleted;
        
        public event gsGetHelpTreeXMLCompletedEventHandler gsGetHelpTreeXMLCompleted;
        
        /// <summary>
        /// Each operation's SoapDocumentMethod attribute sets its SOAPAction and declares literal,
        /// wrapped encoding. The parameters therefore travel as child elements of one element named
        /// after the operation.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetDorradorTopNews", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetDorradorTopNews(string sKey, string sLanguageID) {
            // Blocks until the response arrives. The name passed to Invoke must match this
            // method's name, because the base class finds the operation's SOAP metadata by it. The
            // array must follow the order of this method's parameters. A SOAP fault or transport
            // failure surfaces as an exception from Invoke, not as a return value.
            object[] results = this.Invoke("gsGetDorradorTopNews", new object[] {
                        sKey,
                        sLanguageID});
            // The wrapped response carries one return value, read from the first slot. A null
            // element yields null here rather than a cast error.
            return ((string)(results[0]));
        }
        
        /// <summary>
        /// Delegates with a null userState, so the completed event reports a null UserState.
        /// </summary>
        public void gsGetDorradorTopNewsAsync(string sKey, string sLanguageID) {
            this.gsGetDorradorTopNewsAsync(sKey, sLanguageID, null);
        }
        
        /// <summary>
        /// userState is handed back unchanged in the completion event and is the token CancelAsync
        /// uses to pick this call.
        /// </summary>
        public void gsGetDorradorTopNewsAsync(string sKey, string sLanguageID, object userState) {
            // The callback is created once and cached in the field, so repeated calls reuse one
            // delegate.
            if ((this.gsGetDorradorTopNewsOperationCompleted == null)) {
                this.gsGetDorradorTopNewsOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetDorradorTopNewsOperationCompleted);
            }
            // Returns at once. The base class performs the request and later passes an
            // InvokeCompletedEventArgs to the cached callback.
            this.InvokeAsync("gsGetDorradorTopNews", new object[] {
                        sKey,
                        sLanguageID}, this.gsGetDorradorTopNewsOperationCompleted, userState);
        }
        
        /// <summary>
        /// Runs when the asynchronous call ends. If no handler is subscribed, the outcome,
        /// including any error, is dropped without notice.
        /// </summary>
        private void OngsGetDorradorTopNewsOperationCompleted(object arg) {
            if ((this.gsGetDorradorTopNewsCompleted != null)) {
                // The cast holds because the base class supplies an InvokeCompletedEventArgs as
                // the callback argument.
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Copies results, error, cancel flag and userState into the operation's own event
                // args so a handler receives them together, with this proxy as sender.
                this.gsGetDorradorTopNewsCompleted(this, new gsGetDorradorTopNewsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetDorradorTopNews2", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetDorradorTopNews2(string sKey, string sLanguageID) {
            // Same request shape as the first top-news call, but under its own operation name, so
            // the string here must track the method name.
            object[] results = this.Invoke("gsGetDorradorTopNews2", new object[] {
                        sKey,
                        sLanguageID});
            return ((string)(results[0]));
        }
        
        public void gsGetDorradorTopNews2Async(string sKey, string sLanguageID) {
            this.gsGetDorradorTopNews2Async(sKey, sLanguageID, null);
        }
        
        public void gsGetDorradorTopNews2Async(string sKey, string sLanguageID, object userState) {
            // Uses its own cached field, so a completion from this operation cannot reach the
            // first top-news event.
            if ((this.gsGetDorradorTopNews2OperationCompleted == null)) {
                this.gsGetDorradorTopNews2OperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetDorradorTopNews2OperationCompleted);
            }
            this.InvokeAsync("gsGetDorradorTopNews2", new object[] {
                        sKey,
                        sLanguageID}, this.gsGetDorradorTopNews2OperationCompleted, userState);
        }
        
        /// <summary>
        /// Same dispatch as the first handler, but raises the second top-news event; unsubscribed
        /// completions are discarded.
        /// </summary>
        private void OngsGetDorradorTopNews2OperationCompleted(object arg) {
            if ((this.gsGetDorradorTopNews2Completed != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gsGetDorradorTopNews2Completed(this, new gsGetDorradorTopNews2CompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetDorradorTopNews3", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetDorradorTopNews3(string sKey, string sLanguageID, string sCountry) {
            // Sends sCountry as a third element after the language. Reordering the array relative
            // to the signature would misplace the values in the request.
            object[] results = this.Invoke("gsGetDorradorTopNews3", new object[] {
                        sKey,
                        sLanguageID,
                        sCountry});
            return ((string)(results[0]));
        }
        
        public void gsGetDorradorTopNews3Async(string sKey, string sLanguageID, string sCountry) {
            this.gsGetDorradorTopNews3Async(sKey, sLanguageID, sCountry, null);
        }
        
        public void gsGetDorradorTopNews3Async(string sKey, string sLanguageID, string sCountry, object userState) {
            // Lazy callback creation as above, keyed to the third top-news operation.
            if ((this.gsGetDorradorTopNews3OperationCompleted == null)) {
                this.gsGetDorradorTopNews3OperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetDorradorTopNews3OperationCompleted);
            }
            this.InvokeAsync("gsGetDorradorTopNews3", new object[] {
                        sKey,
                        sLanguageID,
                        sCountry}, this.gsGetDorradorTopNews3OperationCompleted, userState);
        }
        
        /// <summary>
        /// Raises only the third top-news event; nothing happens here when it has no subscribers.
        /// </summary>
        private void OngsGetDorradorTopNews3OperationCompleted(object arg) {
            if ((this.gsGetDorradorTopNews3Completed != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gsGetDorradorTopNews3Completed(this, new gsGetDorradorTopNews3CompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetHelpContentByWindowName", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetHelpContentByWindowName(string sKey, string sVersionString, string sLanguageID, string sWindowName, string sEdition) {
            // Five arguments go out in signature order: key, version string, language, window
            // name, edition.
            object[] results = this.Invoke("gsGetHelpContentByWindowName", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sWindowName,
                        sEdition});
            return ((string)(results[0]));
        }
        
        public void gsGetHelpContentByWindowNameAsync(string sKey, string sVersionString, string sLanguageID, string sWindowName, string sEdition) {
            // Null userState as in the other short overloads.
            this.gsGetHelpContentByWindowNameAsync(sKey, sVersionString, sLanguageID, sWindowName, sEdition, null);
        }
        
        public void gsGetHelpContentByWindowNameAsync(string sKey, string sVersionString, string sLanguageID, string sWindowName, string sEdition, object userState) {
            if ((this.gsGetHelpContentByWindowNameOperationCompleted == null)) {
                // One callback per operation, created on first use and reused afterwards.
                this.gsGetHelpContentByWindowNameOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetHelpContentByWindowNameOperationCompleted);
            }
            this.InvokeAsync("gsGetHelpContentByWindowName", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sWindowName,
                        sEdition}, this.gsGetHelpContentByWindowNameOperationCompleted, userState);
        }
        
        private void OngsGetHelpContentByWindowNameOperationCompleted(object arg) {
            if ((this.gsGetHelpContentByWindowNameCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Results stay as the raw object array from the base class; the returned string is
                // read from it by the event args type.
                this.gsGetHelpContentByWindowNameCompleted(this, new gsGetHelpContentByWindowNameCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetPartnerHelpContentByWindowName", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetPartnerHelpContentByWindowName(string sKey, string sVersionString, string sLanguageID, string sWindowName, string sEdition) {
            // Same parameters and order as gsGetHelpContentByWindowName, but a different operation
            // name, so the server treats it as a separate call.
            object[] results = this.Invoke("gsGetPartnerHelpContentByWindowName", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sWindowName,
                        sEdition});
            return ((string)(results[0]));
        }
        
        public void gsGetPartnerHelpContentByWindowNameAsync(string sKey, string sVersionString, string sLanguageID, string sWindowName, string sEdition) {
            this.gsGetPartnerHelpContentByWindowNameAsync(sKey, sVersionString, sLanguageID, sWindowName, sEdition, null);
        }
        
        public void gsGetPartnerHelpContentByWindowNameAsync(string sKey, string sVersionString, string sLanguageID, string sWindowName, string sEdition, object userState) {
            // Keeps the partner variant's completions apart from the plain window-name ones
            // through its own field.
            if ((this.gsGetPartnerHelpContentByWindowNameOperationCompleted == null)) {
                this.gsGetPartnerHelpContentByWindowNameOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetPartnerHelpContentByWindowNameOperationCompleted);
            }
            this.InvokeAsync("gsGetPartnerHelpContentByWindowName", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sWindowName,
                        sEdition}, this.gsGetPartnerHelpContentByWindowNameOperationCompleted, userState);
        }
        
        private void OngsGetPartnerHelpContentByWindowNameOperationCompleted(object arg) {
            if ((this.gsGetPartnerHelpContentByWindowNameCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Raises only the partner window-name event, even though the arguments match the
                // plain variant.
                this.gsGetPartnerHelpContentByWindowNameCompleted(this, new gsGetPartnerHelpContentByWindowNameCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetHelpContentByTopicID", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetHelpContentByTopicID(string sKey, string sVersionString, string sLanguageID, int lTopicID, string sEdition) {
            // lTopicID is the only non-string argument in this operation; it is boxed into the
            // array and serialized as an integer element.
            object[] results = this.Invoke("gsGetHelpContentByTopicID", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        lTopicID,
                        sEdition});
            return ((string)(results[0]));
        }
        
        public void gsGetHelpContentByTopicIDAsync(string sKey, string sVersionString, string sLanguageID, int lTopicID, string sEdition) {
            // The int topic id passes through unchanged to the overload taking userState.
            this.gsGetHelpContentByTopicIDAsync(sKey, sVersionString, sLanguageID, lTopicID, sEdition, null);
        }
        
        public void gsGetHelpContentByTopicIDAsync(string sKey, string sVersionString, string sLanguageID, int lTopicID, string sEdition, object userState) {
            if ((this.gsGetHelpContentByTopicIDOperationCompleted == null)) {
                this.gsGetHelpContentByTopicIDOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetHelpContentByTopicIDOperationCompleted);
            }
            this.InvokeAsync("gsGetHelpContentByTopicID", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        lTopicID,
                        sEdition}, this.gsGetHelpContentByTopicIDOperationCompleted, userState);
        }
        
        private void OngsGetHelpContentByTopicIDOperationCompleted(object arg) {
            if ((this.gsGetHelpContentByTopicIDCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Hands on the topic-content outcome; handlers need the Error and Cancelled checks
                // described for the first event.
                this.gsGetHelpContentByTopicIDCompleted(this, new gsGetHelpContentByTopicIDCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetHelpTopicDesc", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetHelpTopicDesc(string sKey, string sVersionString, string sLanguageID, int lTopicID, string sEdition) {
            // Takes the same arguments in the same order as gsGetHelpContentByTopicID, but
            // requests a different operation.
            object[] results = this.Invoke("gsGetHelpTopicDesc", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        lTopicID,
                        sEdition});
            return ((string)(results[0]));
        }
        
        public void gsGetHelpTopicDescAsync(string sKey, string sVersionString, string sLanguageID, int lTopicID, string sEdition) {
            this.gsGetHelpTopicDescAsync(sKey, sVersionString, sLanguageID, lTopicID, sEdition, null);
        }
        
        public void gsGetHelpTopicDescAsync(string sKey, string sVersionString, string sLanguageID, int lTopicID, string sEdition, object userState) {
            // Cached per instance; the description call never shares its callback with the
            // topic-content call.
            if ((this.gsGetHelpTopicDescOperationCompleted == null)) {
                this.gsGetHelpTopicDescOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetHelpTopicDescOperationCompleted);
            }
            this.InvokeAsync("gsGetHelpTopicDesc", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        lTopicID,
                        sEdition}, this.gsGetHelpTopicDescOperationCompleted, userState);
        }
        
        private void OngsGetHelpTopicDescOperationCompleted(object arg) {
            if ((this.gsGetHelpTopicDescCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gsGetHelpTopicDescCompleted(this, new gsGetHelpTopicDescCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetSearchResults", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetSearchResults(string sKey, string sVersionString, string sLanguageID, string sSearchText, string sEdition) {
            // sSearchText sits in the fourth position, where the window-name operations send the
            // window name.
            object[] results = this.Invoke("gsGetSearchResults", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sSearchText,
                        sEdition});
            return ((string)(results[0]));
        }
        
        public void gsGetSearchResultsAsync(string sKey, string sVersionString, string sLanguageID, string sSearchText, string sEdition) {
            this.gsGetSearchResultsAsync(sKey, sVersionString, sLanguageID, sSearchText, sEdition, null);
        }
        
        public void gsGetSearchResultsAsync(string sKey, string sVersionString, string sLanguageID, string sSearchText, string sEdition, object userState) {
            if ((this.gsGetSearchResultsOperationCompleted == null)) {
                this.gsGetSearchResultsOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetSearchResultsOperationCompleted);
            }
            // The search text travels with the other four arguments in the order of the
            // synchronous signature.
            this.InvokeAsync("gsGetSearchResults", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sSearchText,
                        sEdition}, this.gsGetSearchResultsOperationCompleted, userState);
        }
        
        private void OngsGetSearchResultsOperationCompleted(object arg) {
            if ((this.gsGetSearchResultsCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gsGetSearchResultsCompleted(this, new gsGetSearchResultsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetFullTextSearchResults", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetFullTextSearchResults(string sKey, string sVersionString, string sLanguageID, string sSearchText, string sEdition) {
            // Identical argument list to gsGetSearchResults; only the operation name separates the
            // two requests.
            object[] results = this.Invoke("gsGetFullTextSearchResults", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sSearchText,
                        sEdition});
            return ((string)(results[0]));
        }
        
        public void gsGetFullTextSearchResultsAsync(string sKey, string sVersionString, string sLanguageID, string sSearchText, string sEdition) {
            this.gsGetFullTextSearchResultsAsync(sKey, sVersionString, sLanguageID, sSearchText, sEdition, null);
        }
        
        public void gsGetFullTextSearchResultsAsync(string sKey, string sVersionString, string sLanguageID, string sSearchText, string sEdition, object userState) {
            if ((this.gsGetFullTextSearchResultsOperationCompleted == null)) {
                this.gsGetFullTextSearchResultsOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetFullTextSearchResultsOperationCompleted);
            }
            // Started with its own callback so its completion reaches only the full-text search
            // event.
            this.InvokeAsync("gsGetFullTextSearchResults", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sSearchText,
                        sEdition}, this.gsGetFullTextSearchResultsOperationCompleted, userState);
        }
        
        private void OngsGetFullTextSearchResultsOperationCompleted(object arg) {
            if ((this.gsGetFullTextSearchResultsCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.gsGetFullTextSearchResultsCompleted(this, new gsGetFullTextSearchResultsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorrador.de/gsGetHelpTreeXML", RequestNamespace="http://www.dorrador.de/", ResponseNamespace="http://www.dorrador.de/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string gsGetHelpTreeXML(string sKey, string sVersionString, string sLanguageID, string sEdition) {
            // Four arguments only: no window name, topic id or search text is sent for this
            // operation.
            object[] results = this.Invoke("gsGetHelpTreeXML", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sEdition});
            // Whatever the service returns comes back as a plain string; this proxy does not parse
            // it.
            return ((string)(results[0]));
        }
        
        public void gsGetHelpTreeXMLAsync(string sKey, string sVersionString, string sLanguageID, string sEdition) {
            this.gsGetHelpTreeXMLAsync(sKey, sVersionString, sLanguageID, sEdition, null);
        }
        
        public void gsGetHelpTreeXMLAsync(string sKey, string sVersionString, string sLanguageID, string sEdition, object userState) {
            // Same one-time callback creation as the other operations.
            if ((this.gsGetHelpTreeXMLOperationCompleted == null)) {
                this.gsGetHelpTreeXMLOperationCompleted = new System.Threading.SendOrPostCallback(this.OngsGetHelpTreeXMLOperationCompleted);
            }
            this.InvokeAsync("gsGetHelpTreeXML", new object[] {
                        sKey,
                        sVersionString,
                        sLanguageID,
                        sEdition}, this.gsGetHelpTreeXMLOperationCompleted, userState);
        }
        
        private void OngsGetHelpTreeXMLOperationCompleted(object arg) {
            if ((this.gsGetHelpTreeXMLCompleted != null)) {
                global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Last completion handler. Like the others, it runs only when a subscriber exists
                // and passes the outcome on unchanged.
                this.gsGetHelpTreeXMLCompleted(this, new gsGetHelpTreeXMLCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <summary>
        /// Forwards to the base class, which cancels the pending call whose userState matches. That
        /// call's Completed event is then raised with Cancelled set.
        /// </summary>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }

        /// <summary>
        /// An address counts as local only when its host is localhost, compared without regard to
        /// case, and its port is 1024 or higher. A null or empty string returns false before any
        /// parsing.
        /// </summary>
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            // new Uri throws for a relative or malformed address. In the Url setter this can only
            // happen for the new value when the old address is local and the flag is false,
            // because the earlier conditions short-circuit otherwise.
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", global::System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
