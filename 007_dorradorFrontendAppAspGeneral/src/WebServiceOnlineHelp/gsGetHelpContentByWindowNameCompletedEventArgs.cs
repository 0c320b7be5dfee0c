/*
 * Handler type and event data raised when an asynchronous help content lookup by window name
 * finishes.
 */
namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetHelpContentByWindowNameCompletedEventHandler(object sender, gsGetHelpContentByWindowNameCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetHelpContentByWindowName call of the online help service.</summary>
    public class gsGetHelpContentByWindowNameCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// Internal, so only this assembly creates it. Error, cancel flag and user state are handed
        /// to the base class.
        /// </summary>
        internal gsGetHelpContentByWindowNameCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
