/*
 * Adds the two-factor input to the login session page when two-factor applies to the current user.
 * OnBefore takes input HTML and script from GoogleAuthenticatorMethods and stores them in the
 * DynamicObject's "AddHTML" and "AddInclude" properties. It then changes the CMS-used value
 * through ToolFunctions. When two-factor is off, nothing is set.
 */
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System.Web;
using dorrador.Sys.Permissions;
using System.Security.Cryptography;
using dorrador.Sys.Document;

using System.Drawing.Imaging;
using dorrador.Sys.Zip;
using System.Web.UI.WebControls;
using System.Security.Policy;
using System.Web.UI;
using Google.Authenticator;
using dorrador.FrontendSystem.AspTools;

namespace dorrador.FrontendApp.AspGeneral
{
    public class SysLoginSessionAdditionalLoginMethod : dorrador.Sys.Main.ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            DynamicObject oDynamicObject = (DynamicObject)oParam;
            string sHTML = "";
            string sJS = "";

            // This uses the same rule that LoginCompleteCheckData applies when checking the input,
            // so the field is only shown to users who will be asked to validate it.
            bool bTwoFactorAuth = TwoFactorAuthenticatorMethods.gbUseTwoFactoryAuthentication(oClientInfo);
            if (bTwoFactorAuth)
            {
                sHTML = GoogleAuthenticatorMethods.gsGetInputHTML(oClientInfo);
                sJS = GoogleAuthenticatorMethods.gsGetInputJS(oClientInfo);
                oDynamicObject.set_Prop("AddHTML", sHTML);
                oDynamicObject.set_Prop("AddInclude", sJS);
                // The switch happens only with two-factor on: a current value of 11 becomes 14,
                // and any other value becomes 13.
                if (ToolFunctions.glGetCMSUsed(oClientInfo) == 11)
                {
                    ToolFunctions.gbSetCMSUsed(oClientInfo, 14);
                }
                else
                {
                    ToolFunctions.gbSetCMSUsed(oClientInfo, 13);
                }
            }
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
