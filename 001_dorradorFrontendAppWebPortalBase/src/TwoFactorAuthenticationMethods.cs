/*
 * Works out which CMS account the logged-in portal user maps to, then uses that account to read
 * the user's two-factor state or to replace their emergency codes. gGetCMSAccountInfos is the
 * shared first step. glGetTwoFactorAuthenticationState and gbCreateEmergencyCodes both call it,
 * then filter tdCMSUsersPassword or tdCMSUsersTwoFactorEmergencyCodes by the resulting CMSAccount
 * and CMSAccountType pair. gbUseTwoFactorAuthentication reduces the state to a yes/no answer.
 */
using System;
using System.Web;
using System.Web.UI;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.WebPortal.Base
{
    public class TwoFactorAuthenticationMethods
    {
        /// <summary>
        /// gibt die aktuellen Adress und Kontakt ID des eingeloggten Benutzers zurück
        /// </summary>
        public static void gGetCMSAccountInfos(PortalInfo oPortalInfo, ref int lCMSAccountType, ref int lCMSAccount)
        {
            // Portal parameters whose names include the portal ID are checked first. A result of 0
            // from either conversion means no override, and the login's own ID is used instead.
            int lAddressID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "TwoFactorAuthentication_"+oPortalInfo.lPortalID.ToString()+"_AddressID"));
            int lContactID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "TwoFactorAuthentication_" + oPortalInfo.lPortalID.ToString() + "_ContactID"));

            if (lAddressID == 0)
                lAddressID = oPortalInfo.oLogInInfo.lAddressID;

            if (lContactID == 0)
                lContactID = oPortalInfo.oLogInInfo.lContactID;

            // The address is the default account, and a positive contact ID replaces it. With
            // address 42 and contact 0 the pair is type 1000, account 42; with contact 7 it
            // becomes type 1050, account 7.
            lCMSAccountType = 1000;
            lCMSAccount = lAddressID;

            if (lContactID > 0)
            {
                lCMSAccountType = 1050;
                lCMSAccount = lContactID;
            }

            
        }

        /// <summary>
        /// Gets the state of the two factor authentication for the user.
        /// </summary>
        /// <param name="oPortalInfo">The portal info.</param>
        public static wfEnumTwoFactorAuthenticationState glGetTwoFactorAuthenticationState(PortalInfo oPortalInfo)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            int lCMSAccountType=0, lCMSAccount = 0;
            gGetCMSAccountInfos(oPortalInfo, ref lCMSAccountType, ref lCMSAccount);
            // The stored integer is cast directly to the enum, so 0 reads as NotSelected, and a
            // value outside 0 to 2 passes through as an unnamed enum value.
            wfEnumTwoFactorAuthenticationState euState = (wfEnumTwoFactorAuthenticationState)DataMethods.glGetDBValue(oClientInfo, "TwoFactorAuthenticationState",
                "tdCMSUsersPassword", "CMSAccount=" + lCMSAccount.ToString()+ " AND CMSAccountType=" + lCMSAccountType.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceCache);

            return euState;
        }




        /// <summary>
        /// whether to use two factor authentication
        /// </summary>
        public static bool gbUseTwoFactorAuthentication(PortalInfo oPortalInfo)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            bool bUseTwoFactorAuthentication = false;

            wfEnumTwoFactorAuthenticationState euState = glGetTwoFactorAuthenticationState(oPortalInfo);
            // Only Activated counts; NotSelected and Disabled both give false.
            if (euState== wfEnumTwoFactorAuthenticationState.Activated)
                bUseTwoFactorAuthentication = true;

            return bUseTwoFactorAuthentication;
        }


        /// <summary>
        ///  erstellt Codes die benutzt werden können, falls das Smartphone nicht funktioniert
        /// </summary>
        /// <param name="oPortalInfo"></param>
        public static bool gbCreateEmergencyCodes(PortalInfo oPortalInfo)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            int lCMSAccountType = 0, lCMSAccount = 0;
            gGetCMSAccountInfos(oPortalInfo, ref lCMSAccountType, ref lCMSAccount);

            try
            {
            
                // Existing codes for the account are deleted first, so a call that completes
                // leaves only the five new codes.
                DataMethods2.glDBDelete(oClientInfo, "tdCMSUsersTwoFactorEmergencyCodes", "CMSAccount=" + lCMSAccount.ToString() + " AND CMSAccountType=" + lCMSAccountType.ToString());

                for (int i = 1; i <= 5; i++)
                {
                    // Each row gets its own record ID, while CodeIndex runs from 1 to 5 following
                    // the loop counter.
                    int lCodeID = RecordID.glGetNextRecordID(oClientInfo, "tdCMSUsersTwoFactorEmergencyCodes");
                    // The code is the first eight hex digits of a new GUID, upper-cased. A GUID
                    // starting 3f2a9c1b- yields 3F2A9C1B.
                    string sCode = Guid.NewGuid().ToString().Replace("-", string.Empty).Substring(0, 8).ToUpper();

                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUsersTwoFactorEmergencyCodes (CodeID,CMSAccount,CMSAccountType,CodeIndex,Code)  VALUES (" + lCodeID + "," + lCMSAccount.ToString() + "," + lCMSAccountType.ToString() + "," + i.ToString() + "," + sCode.gs2Sql() + ")");
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception from the delete or the inserts is logged with its message and
                // reported as false instead of being rethrown.
                oClientInfo.LogSysEvent("Fehler in gbCreateEmergencyCodes:" + e.Message);

                return false;
            }

            
        }
        


       /// <summary>
       /// Zeigt den Status der Zwei Faktor Authentifizierung an.
       /// </summary>
        public enum wfEnumTwoFactorAuthenticationState
        {
            /// <summary>Nicht ausgewählt.</summary>
            NotSelected = 0,
            /// <summary>Aktiviert.</summary>
            Activated = 1,
            /// <summary>Deaktiviert.</summary>
            Disabled = 2
        }
    }
    
}
