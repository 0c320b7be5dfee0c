/*
 * Handler type and event data raised when an asynchronous partner help content lookup by window
 * name finishes.
 */
namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetPartnerHelpContentByWindowNameCompletedEventHandler(object sender, gsGetPartnerHelpContentByWindowNameCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetPartnerHelpContentByWindowName call of the online help service.</summary>
    public class gsGetPartnerHelpContentByWindowNameCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// Internal, so only this assembly creates it. Error, cancel flag and user state are handed
        /// to the base class.
        /// </summary>
        internal gsGetPartnerHelpContentByWindowNameCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
