/*
 * Provides Google Authenticator two-factor setup and code checks for the logged-in portal account.
 * gsGetQRCodeHTML finds an account label and gets or creates the account's secret key. It then
 * renders an HTML table with the setup QR image, the manual entry key and, if requested, the
 * emergency codes. gbValidateInput checks a submitted code against the same secret and, if that
 * fails, against the lowest-indexed unused emergency code, which it marks as used on success. Both
 * call msGetAccountSecretKey, so the key created during setup is the one later validation reads.
 */
using Google.Authenticator;
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.WebPortal.Base
{
    public class GoogleAuthenticationMethods
    {

        /// <summary>
        /// Returns an empty string when the portal ID is zero or no label can be found for the
        /// account.
        /// </summary>
        public static string gsGetQRCodeHTML(PortalInfo oPortalInfo, bool bShowEmergencyCodes)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            TwoFactorAuthenticator TwoFactorAuthenticator = new TwoFactorAuthenticator();

            // Portal parameters can name a specific address or contact for the setup. When a
            // parameter converts to zero, the logged-in user's address or contact ID is used
            // instead.
            int lAddressID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "TwoFactorAuthentication_" + oPortalInfo.lPortalID.ToString() + "_AddressID"));
            int lContactID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "TwoFactorAuthentication_" + oPortalInfo.lPortalID.ToString() + "_ContactID"));
            if (lAddressID == 0)
                lAddressID = oPortalInfo.oLogInInfo.lAddressID;
            if (lContactID == 0)
                lContactID = oPortalInfo.oLogInInfo.lContactID;


            int lPortalID = oPortalInfo.lPortalID;
            if (lPortalID == 0)
                return "";

            string sDefaultTitel = DataMethods.gsGetDBValue(oClientInfo, "DefaultTitle", "tdWPPortals", "PortalID=" + lPortalID.ToString());

            string sEMail = string.Empty;

            //besser gehts sicher nich mit einer View, da es nicht performant rüberkommt
            if (lContactID > 0)
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdContacts", "ContactID=" + lContactID.ToString());
            else if (lAddressID > 0)
            {
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID.ToString());
                if (sEMail.Length == 0)
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "c.CustomerNumber", "tdCustomers c", "c.CustomerID=" + oPortalInfo.oLogInInfo.lCustomerID.ToString());
                if (sEMail.Length == 0)
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "a.AddressNumber", "tdAddresses a", "a.AddressID=" + lAddressID.ToString());
            }
            // Spaces are removed because the value becomes the account label in the setup code. A
            // label that is empty after this stops the setup.
            sEMail = sEMail.Replace(" ", "");
            if (sEMail.Length == 0)
                return "";
            string sSecretKey = msGetAccountSecretKey(oPortalInfo);

            // The default portal title is the issuer and the label is the account name. The two
            // 150 values are the QR image dimensions passed to the library.
            var setupInfo = TwoFactorAuthenticator.GenerateSetupCode(sDefaultTitel, sEMail, sSecretKey, 150, 150);

            string sEmergencyCodes = "";
            if (bShowEmergencyCodes)
            {
                int lCMSAccountType = 0;
                int lCMSAccount = 0;
                TwoFactorAuthenticationMethods.gGetCMSAccountInfos(oPortalInfo, ref lCMSAccountType, ref lCMSAccount);

                // New emergency codes are generated only when the account has no unused code left,
                // so opening the page again shows the same list.
                if (!DataMethods.gbDBExists(oClientInfo, "CodeID", "tdCMSUsersTwoFactorEmergencyCodes", "CMSAccount=" + lCMSAccount.ToString() + " AND CMSAccountType=" + lCMSAccountType.ToString() + " AND CodeUsed=0"))
                    TwoFactorAuthenticationMethods.gbCreateEmergencyCodes(oPortalInfo);

                Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "CodeIndex,Code,CodeUsed", "tdCMSUsersTwoFactorEmergencyCodes", "CMSAccount=" + lCMSAccount.ToString() + " AND CMSAccountType=" + lCMSAccountType.ToString(), "", "CodeIndex");
                
                // Used codes stay in the list but are struck through, with one "index. code" entry
                // per line in CodeIndex order.
                while (!oRS.EOF)
                {
                    if (oRS["CodeUsed"].bValue)
                        sEmergencyCodes += "<STRIKE>" + oRS["CodeIndex"].sValue + ". " + oRS["Code"].sValue + "</STRIKE>";
                    else
                        sEmergencyCodes += oRS["CodeIndex"].sValue + ". " + oRS["Code"].sValue;
                    sEmergencyCodes += "<br>";
                    oRS.MoveNext();
                }
            }

            string sHint = Dictionary.gsTranslateUserLanguage(oClientInfo, "Falls Sie Ihr Smartphone nicht verfügbar haben, können Sie sich mit den Codes dieser Liste anmelden.&#13;Sie sollten diese Codes ausdrucken und an einem sicheren Ort ablegen.", oPortalInfo.sLanguage);
            string sR = string.Empty;
            sR += "<table>";
            sR += "<tr><td COLSPAN=\"2\" align=\"center\"><b>Google Authenticator</b></td></tr>";
            sR += "<tr><td align=\"center\">";
            sR += "<img SRC=\"" + setupInfo.QrCodeSetupImageUrl + "\"><br>&nbsp;";
            sR += setupInfo.ManualEntryKey;
            sR += "</td>";
            // The emergency code column is added only when codes were requested and at least one
            // was found.
            if (sEmergencyCodes.Length > 0)
            {
                sR += "<td valign=\"top\"><div title=\"" + sHint + "\"><br><div id=\"EmergencyCodesTitle\">" + Dictionary.gsTranslateUserLanguage(oClientInfo, "Notfallcodes", oPortalInfo.sLanguage) + "</div>";
                sR += "<div id=\"EmergencyCodes\">" + sEmergencyCodes + "</div>";
                sR += "</div>";
                sR += "</td>";
            }
            sR += "</tr>";
            sR += "</table>";

            return sR;
        }

        /// <summary>
        /// Reads the account's stored secret key from tdCMSUsersPassword. If it is empty, a
        /// 12-character key taken from a new GUID without hyphens is written for the account and
        /// returned, so the first call creates the key and later calls read it back.
        /// </summary>
        private static string msGetAccountSecretKey(PortalInfo oPortalInfo)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            
            int lAccountType = 0;
            int lAccountID = 0;
            TwoFactorAuthenticationMethods.gGetCMSAccountInfos(oPortalInfo, ref lAccountType, ref lAccountID);             
            string sR = DataMethods.gsGetDBValue(oClientInfo, "TwoFactorAuthenticationSecretKey", "tdCMSUsersPassword", "CMSAccount=" + lAccountID.ToString() + " AND CMSAccountType=" + lAccountType.ToString());
            if (sR.bIsNullOrEmpty())
            {
                //Zufälliger Schlüssel von 12 Zeichen
                sR = Guid.NewGuid().ToString().Replace("-", string.Empty).gsLeft(12);
                DataMethods2.glDBUpdate(oClientInfo, "tdCMSUsersPassword", "TwoFactorAuthenticationSecretKey=" + sR.gs2Sql(), "CMSAccount=" + lAccountID.ToString() + " AND CMSAccountType=" + lAccountType.ToString());
            }
            return sR;
        }

        /// <summary>
        /// Returns false with a translated message when no code is entered. Otherwise it returns
        /// true if the PIN matches the account secret, or if emergency codes are allowed and the
        /// input equals the account's first unused code.
        /// </summary>
        public static bool gbValidateInput(PortalInfo oPortalInfo, string sAuthenticationCode, ref string sValidationMsg, bool bAllowEmergencyCodes = true)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            
            if (sAuthenticationCode.Length == 0)
            {
                sValidationMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Es wurde kein Authentifizierungscode eingegeben", oPortalInfo.sLanguage);
                return false;
            }
            TwoFactorAuthenticator TwoFactorAuthenticator = new TwoFactorAuthenticator();
            bool bResult = TwoFactorAuthenticator.ValidateTwoFactorPIN(msGetAccountSecretKey(oPortalInfo), sAuthenticationCode);
            if (!bResult)
            {
                if (bAllowEmergencyCodes)
                {
                    int lCMSAccountType = 0;
                    int lCMSAccount = 0;
                    TwoFactorAuthenticationMethods.gGetCMSAccountInfos(oPortalInfo, ref lCMSAccountType, ref lCMSAccount);
                    Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "CodeID,Code", "tdCMSUsersTwoFactorEmergencyCodes", "CMSAccount=" + lCMSAccount.ToString() + " AND CMSAccountType=" + lCMSAccountType.ToString() + " AND CodeUsed=0", "", "CodeIndex");
                    // Only the lowest-indexed unused code is compared, so emergency codes are
                    // accepted in list order.
                    if (!oRS.EOF)
                    {
                        if (oRS["Code"].sValue == sAuthenticationCode)
                        {
                            bResult = true;
                            // CodeUsed is set to -1 to mark the code as spent, which the setup
                            // page then shows struck through. The count of unused codes left
                            // decides which acceptance message is shown.
                            DataMethods2.glDBUpdate(oClientInfo, "tdCMSUsersTwoFactorEmergencyCodes", "CodeUsed=-1", "CodeID=" +  oRS["CodeID"].lValue.ToString());
                            var lItems = DataMethods.glGetDBCount(oClientInfo, "tdCMSUsersTwoFactorEmergencyCodes", "CMSAccount=" + lCMSAccount.ToString() + " AND CMSAccountType=" + lCMSAccountType.ToString() + " AND CodeUsed=0", "CodeID");
                            if (lItems == 0)
                                sValidationMsg = "Der letzte Notfallcode wurde akzeptiert. Bitte holen Sie sich über die Benutzereinstellungen die neuen Notfallcodes.";
                            else
                                sValidationMsg = "Der Notfallcode wurde akzeptiert. Bitte streichen Sie den Code von Ihrer Liste.";
                                                       
                            sValidationMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, sValidationMsg, oPortalInfo.sLanguage);
                        }
                    }
                }
                // Any failure, including a wrong emergency code, sets the message to the
                // authentication failure text.
                if (!bResult)
                    sValidationMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Authentifizierung mit \"Google Authenticator\" fehlgeschlagen", oPortalInfo.sLanguage);
            }
            return bResult;
        }
    }
}
