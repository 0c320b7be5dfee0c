/*
 * Handler type and event data raised when an asynchronous help content lookup by topic finishes.
 */
namespace dorrador.FrontendApp.AspGeneral.WebServiceOnlineHelp
{
    public delegate void gsGetHelpContentByTopicIDCompletedEventHandler(object sender, gsGetHelpContentByTopicIDCompletedEventArgs e);

    /// <summary>Completion of the asynchronous gsGetHelpContentByTopicID call of the online help service.</summary>
    public class gsGetHelpContentByTopicIDCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// Internal, so only this assembly creates it. Error, cancel flag and user state are handed
        /// to the base class.
        /// </summary>
        internal gsGetHelpContentByTopicIDCompletedEventArgs(object[] oResults, System.Exception oError, bool bCancelled, object oUserState) : base(oError, bCancelled, oUserState) { }
    }
}
