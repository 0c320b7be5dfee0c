namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetHelpTopicDescCompletedEventHandler(object sender, gsGetHelpTopicDescCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetHelpTopicDesc call of the online help service.</summary>
    public class gsGetHelpTopicDescCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal gsGetHelpTopicDescCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
