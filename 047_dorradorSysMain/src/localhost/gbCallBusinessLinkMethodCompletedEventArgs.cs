/*
 * Carries the two outputs of a finished asynchronous web call: results[0] is Result and results[1]
 * is sResult.
 */
namespace dorrador.Sys.Main.localhost
{
    /// <summary>Result of the asynchronous gbCallBusinessLinkMethod call: Result and sResult.</summary>
    public partial class gbCallBusinessLinkMethodCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private object[] results;

        internal gbCallBusinessLinkMethodCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public bool Result
        {
            // Throws the call's error, or reports the cancellation, instead of returning a value.
            get { this.RaiseExceptionIfNecessary(); return (bool)this.results[0]; }
        }

        public string sResult
        {
            get { this.RaiseExceptionIfNecessary(); return (string)this.results[1]; }
        }
    }
}
