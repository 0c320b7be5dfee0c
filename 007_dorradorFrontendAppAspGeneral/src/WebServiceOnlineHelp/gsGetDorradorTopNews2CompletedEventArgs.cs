namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetDorradorTopNews2CompletedEventHandler(object sender, gsGetDorradorTopNews2CompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetDorradorTopNews2 call of the online help service.</summary>
    public class gsGetDorradorTopNews2CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal gsGetDorradorTopNews2CompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
