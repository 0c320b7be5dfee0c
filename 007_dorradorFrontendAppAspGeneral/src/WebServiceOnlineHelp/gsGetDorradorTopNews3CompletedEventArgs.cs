namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetDorradorTopNews3CompletedEventHandler(object sender, gsGetDorradorTopNews3CompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetDorradorTopNews3 call of the online help service.</summary>
    public class gsGetDorradorTopNews3CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal gsGetDorradorTopNews3CompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
