namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetHelpTreeXMLCompletedEventHandler(object sender, gsGetHelpTreeXMLCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetHelpTreeXML call of the online help service.</summary>
    public class gsGetHelpTreeXMLCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal gsGetHelpTreeXMLCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
