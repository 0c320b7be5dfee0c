namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetDorradorTopNewsCompletedEventHandler(object sender, gsGetDorradorTopNewsCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetDorradorTopNews call of the online help service.</summary>
    public class gsGetDorradorTopNewsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal gsGetDorradorTopNewsCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
