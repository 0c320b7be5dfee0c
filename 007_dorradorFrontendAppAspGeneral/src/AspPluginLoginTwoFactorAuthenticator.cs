/*
 * Gates login on two-factor authentication for the current user. LoginCompleteCheckData.OnBefore
 * casts oParam to a DynamicObject and reads its "Request". When two-factor applies, it passes that
 * request to GoogleAuthenticatorMethods.gbValidateInput. A valid input stores the returned message
 * as "Message". An invalid one adds the message to the client errors and sets "Cancel".
 * TwoFactorAuthenticatorMethods decides whether two-factor applies, first from a general property
 * and then from a per-user flag in tsUsers, and it also regenerates a user's emergency codes.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;

using Google.Authenticator;
using System.Web;

namespace dorrador.FrontendApp.AspGeneral
{
    public class LoginCompleteCheckData : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref Boolean bError, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref Boolean bCancel, ref string sMsg)
        {
            // oParam must be a DynamicObject, otherwise this cast throws InvalidCastException.
            DynamicObject oDynamicObject = (DynamicObject)oParam;
            
            bool bTwoFactorAuth = TwoFactorAuthenticatorMethods.gbUseTwoFactoryAuthentication(oClientInfo);
            if (bTwoFactorAuth)
            {
                HttpRequest oRequest = (HttpRequest)(oDynamicObject.get_oProp("Request"));
                string sMessage = "";
                if (GoogleAuthenticatorMethods.gbValidateInput(oClientInfo, oRequest, ref sMessage))
                {
                    oDynamicObject.set_Prop("Message", sMessage);
                }
                else
                {
                    oClientInfo.oErrors.bAdd(sMessage);
                    // Cancellation goes to the caller through the object's "Cancel" property, not
                    // through bCancel.
                    oDynamicObject.set_Prop("Cancel", true);
                    
                }
            }
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }


    public class TwoFactorAuthenticatorMethods
    {
        public static bool gbUseTwoFactoryAuthentication(ClientInfo oClientInfo, string sUserInitials = "")
        {
            // A null or empty sUserInitials falls back to the logged-in user.
            if (sUserInitials.bIsNullOrEmpty()) sUserInitials = oClientInfo.oClientProperties.sCurrentUser;
            int lValue = GeneralProperties.glGetGeneralProperty(oClientInfo, "TwoFactorAuthMandatory", false);
            // The general property -1 forces two-factor on for everyone and 2 forces it off. Any
            // other value, for example 0, defers to the user's own UseTwoFactorAuth column.
            if (lValue == -1) return true;
            if (lValue == 2) return false;
            bool bUsed = DataMethods.gbGetDBValue(oClientInfo, "UseTwoFactorAuth", "tsUsers", "UserInitials=" + sUserInitials.gs2Sql(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return bUsed;
        }

        public static bool gbCreateEmergencyCodes(ClientInfo oClientInfo, string sUserInitials = "")
        {
            if (sUserInitials.bIsNullOrEmpty()) sUserInitials = oClientInfo.oClientProperties.sCurrentUser;
            try
            {
                // Deleting first means each successful call leaves the user with only the five new
                // codes.
                DataMethods2.glDBDelete(oClientInfo, "tsTwoFactorEmergencyCodes", "UserInitials=" + sUserInitials.gs2Sql());
                for (int lCount = 1; lCount <= 5; lCount++)
                {
                    int lCodeID = RecordID.glGetNextRecordID(oClientInfo, "tsTwoFactorEmergencyCodes");
                    // This takes the first 8 hex digits of a new GUID with hyphens removed,
                    // uppercased, so each code is 8 characters from 0-9 and A-F.
                    string sCode = Guid.NewGuid().ToString().Replace("-", string.Empty).Substring(0, 8).ToUpper();
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsTwoFactorEmergencyCodes (CodeID,UserInitials,CodeIndex,Code,CodeUsed) " +
                        " VALUES (" + lCodeID.ToString() + "," + sUserInitials.gs2Sql() + "," + lCount.ToString() + "," + sCode.gs2Sql() + ",0)");
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception is logged and reported as false rather than rethrown.
                oClientInfo.LogSysEvent("Fehler in gbCreateEmergencyCodes:" + e.Message);
                return false;
            }
        }
    }
}
