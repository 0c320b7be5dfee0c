namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetSearchResultsCompletedEventHandler(object sender, gsGetSearchResultsCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetSearchResults call of the online help service.</summary>
    public class gsGetSearchResultsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal gsGetSearchResultsCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
