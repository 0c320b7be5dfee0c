/*
 * Handler type and event data raised when an asynchronous full-text search call of the help
 * service finishes.
 */
namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetFullTextSearchResultsCompletedEventHandler(object sender, gsGetFullTextSearchResultsCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetFullTextSearchResults call of the online help service.</summary>
    public class gsGetFullTextSearchResultsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// Internal, so only this assembly creates it. Error, cancel flag and user state are handed
        /// to the base class.
        /// </summary>
        internal gsGetFullTextSearchResultsCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
