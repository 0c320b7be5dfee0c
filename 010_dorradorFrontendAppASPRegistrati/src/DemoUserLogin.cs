/*
 * Hooks into the system events for demo user login. None of the three handlers changes the cancel,
 * error or message arguments, so every event passes through with the caller's values.
 */
using dorrador.Sys.Data; 
using dorrador.Sys.Tools;
using dorrador.Sys.Main;



namespace dorrador.FrontendApp.ASPRegistration
{
    public class DemoUserLogin : ISysEvents
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }

        /// <summary>
        /// bCancel and sMsg keep the values passed in, so the event is never cancelled here.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            string sUser = oClientInfo.oClientProperties.sCurrentUser;
            string sDatabase = oClientInfo.oClientProperties.sCurrentDatabase;
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {

        }


    }

}
