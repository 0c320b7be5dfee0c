/*
 * Supports two-factor login with Google Authenticator. It builds a setup panel with QR code,
 * manual key and emergency codes, plus the login-form field and script for entering a code, and it
 * validates the submitted code. Setup and validation both take the per-user secret from
 * msGetAccountSecretKey, so the QR code and the check use the same key, and the first call can
 * create that key. Validation reads the AuthenticatorCode parameter that the generated script
 * appends to the SysLoginComplete.aspx URL. It also uses the user's LastAuthenticationCode and
 * their tsTwoFactorEmergencyCodes rows, all looked up by the current user's initials.
 */
using System;
using System.Collections.Generic;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.FrontendSystem.AspTools;

using Google.Authenticator;

namespace dorrador.FrontendApp.AspGeneral
{
    public class GoogleAuthenticatorMethods
    {
        public static string gsGetQRCodeHTML(ClientInfo oClientInfo)
        {
            TwoFactorAuthenticator TwoFactorAuthenticator = new TwoFactorAuthenticator();
            // The issuer label shown in the authenticator app is made from "dorrador / ", the
            // translated word for instance, and the application name.
            string sTitle = "dorrador / " + Dictionary.gsTranslate(oClientInfo, "Instanz") + ": " + oClientInfo.sAppName;
            // The SQL isNull makes the account label the user's e-mail address, or the user name
            // when no e-mail is stored; spaces are removed before the label goes into the setup
            // code.
            string sUser = DataMethods.gsGetDBValue(oClientInfo, "isNull(UserEMail,UserName)", "tsUsers", "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", wfEnumDataSources.wfDataSourceSystem).Replace(" ", "");

            string sSecretKey = msGetAccountSecretKey(oClientInfo);
            SetupCode oSetupInfo = TwoFactorAuthenticator.GenerateSetupCode(sTitle, sUser, sSecretKey, false, 3);


            // When the user has no unused emergency code left, a new set is created first, so the
            // list below reads the new codes.
            if (DataMethods.gbDBExists(oClientInfo, "CodeID", "tsTwoFactorEmergencyCodes",
                                            "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND CodeUsed=0", wfEnumDataSources.wfDataSourceSystem) == false)
                    TwoFactorAuthenticatorMethods.gbCreateEmergencyCodes(oClientInfo, "");

            string sECodes = "";
            Recordset oRS;
            // All of the user's codes are listed in CodeIndex order as "index. code" lines
            // separated by <br>, and used ones are wrapped in STRIKE so they show crossed out.
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "CodeIndex,Code,CodeUsed", "tsTwoFactorEmergencyCodes",
                                            "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", "CodeIndex", wfEnumDataSources.wfDataSourceSystem);
            while (oRS.EOF == false)
            {
                if (oRS.Fields["CodeUsed"].bValue) sECodes += "<STRIKE>" + oRS.Fields["CodeIndex"].sValue + ". " + oRS.Fields["Code"].sValue + "</STRIKE>";
                else sECodes += oRS.Fields["CodeIndex"].sValue + ". " + oRS.Fields["Code"].sValue;
                sECodes += "<br>";

                oRS.MoveNext();
            }
            // "&#13;" gives a line break inside the title tooltip.
            string sHint = Dictionary.gsTranslate(oClientInfo, "Falls Sie Ihr Smartphone nicht verfügbar haben, können Sie sich mit den Codes dieser Liste anmelden.&#13;Sie sollten diese Codes ausdrucken und an einem sicheren Ort ablegen.");

            // The left cell holds the QR image with the manual-entry key below it; the right cell
            // holds the emergency list in a DIV whose title shows the translated hint on hover.
            string sOutput =  "<table>" +
                                 "<tr><td COLSPAN=\"2\" align=\"center\"><b>Google Authenticator</b></td></tr>"+
                                 "<tr>" +
                                    "<td align=\"center\">" +
                                        "<img SRC=\"" + oSetupInfo.QrCodeSetupImageUrl + "\"><br>" +
                                        "&nbsp;" + oSetupInfo.ManualEntryKey + 
                                    "</td>" + 
                                    "<td valign=\"top\"><DIV title=\""+ sHint + "\"><br>" + Dictionary.gsTranslate(oClientInfo, "Notfallcodes") + "<br><br>" + sECodes + "</DIV></td>" +
                                 "</tr>"+
                              "</table>" ;
            return sOutput;
        }

        private static string msGetAccountSecretKey(ClientInfo oClientInfo)
        {
            string sGoogleAuthSecretKey = "";
            
            // 2FA-Setup nach 2021.35.49    
            sGoogleAuthSecretKey = DataMethods.gsGetDBValue(oClientInfo, "TwoFactorAuthSecretKey", "tsUsers", "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", wfEnumDataSources.wfDataSourceSystem);
            // A key already stored for the user is returned unchanged, so later calls never
            // replace it.
            if (sGoogleAuthSecretKey.bIsNotNullOrEmpty()) return sGoogleAuthSecretKey;

            // 2FA-Key-Setup auf eigene zufällige pro Benutzer-Keys geändert (statt eines gemeinsamen Keys "2FASecretKey")
            // ggf. vorhandenen Key holen und setzen...
            sGoogleAuthSecretKey = Settings.gsGetSetting(oClientInfo, "2FASecretKey", "");
            if (sGoogleAuthSecretKey.bIsNotNullOrEmpty())
            {
                // The shared key is written to every user with two-factor enabled
                // (UseTwoFactorAuth=-1) who has no key yet, and the setting is then cleared so
                // this branch runs once. The key is returned even if the current user was not
                // among the updated rows.
                DataMethods2.glDBUpdate(oClientInfo, "tsUsers", "TwoFactorAuthSecretKey=" + sGoogleAuthSecretKey.gs2Sql(), "UseTwoFactorAuth=-1 AND TwoFactorAuthSecretKey IS NULL", wfEnumDataSources.wfDataSourceSystem);
                Settings.gbSetSetting(oClientInfo, "2FASecretKey", "");
                return sGoogleAuthSecretKey;
            }
            else
            {
                // Zufälligen Key generieren...
                sGoogleAuthSecretKey = Guid.NewGuid().ToString().Replace("-", string.Empty).gsLeft(12);
                // The key built above is the first 12 of the 32 hexadecimal characters of a new
                // GUID. It is saved for the current user only, so that user's later calls take the
                // first branch.
                DataMethods2.glDBUpdate(oClientInfo, "tsUsers", "TwoFactorAuthSecretKey=" + sGoogleAuthSecretKey.gs2Sql(), "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), wfEnumDataSources.wfDataSourceSystem);
                return sGoogleAuthSecretKey;
            }
        }

        public static string gsGetInputHTML(ClientInfo oClientInfo)
        {
            string sHtml = "";
            // Builds one login-form row with the translated caption and a text input; its id and
            // name, txtAuthenticatorCode, are what the script from gsGetInputJS reads.
            sHtml =	"<tr>" + StringFunctions.vbCrLf() +
                        "<td style=\"position:relative\" >" + StringFunctions.vbCrLf() +
                            "<div class=\"descField\">" + StringFunctions.vbCrLf() +
                                Dictionary.gsTranslate(oClientInfo, "2-Faktor-Code") + StringFunctions.vbCrLf() +
                            "</div>" + StringFunctions.vbCrLf() +
                            "<input id=\"txtAuthenticatorCode\" NAME=\"txtAuthenticatorCode\" >" + StringFunctions.vbCrLf() +
                        "</td>" + StringFunctions.vbCrLf() +
                    "</tr>" + StringFunctions.vbCrLf();
            
            return sHtml;
        }

        public static string gsGetInputJS(ClientInfo oClientInfo)
        {
            // msOnEventOkClick returns the login-completion URL with the entered code appended as
            // "&AuthenticatorCode=", so sParams has to start the query string already.
            // mOnEventLoad focuses and selects the field and ignores any script error.
            string sHtml = "<SCRIPT LANGUAGE=\"JavaScript\">" + StringFunctions.vbCrLf() +
            "function msOnEventOkClick(sParams)" + StringFunctions.vbCrLf() +
            "{" + StringFunctions.vbCrLf() +
            " return 'SysLoginComplete.aspx' + sParams  + '&AuthenticatorCode=' + document.all.txtAuthenticatorCode.value; " + StringFunctions.vbCrLf() +
            "}" + StringFunctions.vbCrLf() +
            "function mOnEventLoad()" + StringFunctions.vbCrLf() +
            "{" + StringFunctions.vbCrLf() +
                "  try{" + StringFunctions.vbCrLf() +
                "     document.all.txtAuthenticatorCode.focus();" + StringFunctions.vbCrLf() +
                "     document.all.txtAuthenticatorCode.select();" + StringFunctions.vbCrLf() +
                "  }catch(e) {};" + StringFunctions.vbCrLf() +
            "}" + StringFunctions.vbCrLf() +
            "</SCRIPT>" + StringFunctions.vbCrLf();

            return sHtml;
        }

        public static bool gbValidateInput(ClientInfo oClientInfo, HttpRequest oRequest, ref string sValidationMsg)
        {
            // The code is taken from the query string first, and from the posted form only when
            // the query string has none.
            string sAuthenticatorCode = (oRequest.QueryString["AuthenticatorCode"]).gsCStr();

            if (sAuthenticatorCode.bIsNullOrEmpty()) sAuthenticatorCode = (oRequest.Form["AuthenticatorCode"]).gsCStr();
            string sLastUsedCode = DataMethods.gsGetDBValue(oClientInfo, "LastAuthenticationCode", "tsUsers", "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", wfEnumDataSources.wfDataSourceSystem);
            // A code equal to the last one stored for the user is rejected, which stops the same
            // one-time code from being used twice; an empty stored value never matches, so a first
            // login is not blocked.
            if (sLastUsedCode.bIsNotNullOrEmpty() && sLastUsedCode == sAuthenticatorCode)
            {
                sValidationMsg = "Der Authentication-Code wurde bereits genutzt. Bitte warten Sie, bis ein neuer Code angezeigt wird.";
                sValidationMsg = Dictionary.gsTranslate(oClientInfo, sValidationMsg);
                return false;
            }

            TwoFactorAuthenticator TwoFactorAuthenticator = new TwoFactorAuthenticator();
            // Checks the code as a time-based one-time password against the user's secret; if the
            // user had no key yet, this call creates one.
            bool bIsCorrectPIN = TwoFactorAuthenticator.ValidateTwoFactorPIN(msGetAccountSecretKey(oClientInfo), sAuthenticatorCode);
            if (bIsCorrectPIN == false)
            {
                bool bEmergency = false;
                Recordset oRS;
                // Only the first unused emergency code in CodeIndex order is compared, so
                // emergency codes are accepted only in list order.
                oRS = DataMethods.grsGetDBRecordset(oClientInfo, "CodeID,Code", "tsTwoFactorEmergencyCodes",
                                                "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND CodeUsed=0" , "", "CodeIndex", wfEnumDataSources.wfDataSourceSystem);
                if (oRS.EOF == false)
                {
                    if (oRS.Fields["Code"].sValue == sAuthenticatorCode)
                    {
                        bEmergency = true;
                        bIsCorrectPIN = true;
                        // The matching code is marked used with -1, and the count of unused codes
                        // left chooses the message: at 0 the user is told to fetch new codes,
                        // otherwise to strike this code from the list.
                        DataMethods2.glDBUpdate(oClientInfo, "tsTwoFactorEmergencyCodes", "CodeUsed=-1", "CodeID=" + oRS.Fields["CodeID"].lValue, wfEnumDataSources.wfDataSourceSystem); //Code verbrennen...
                        int iAnz = DataMethods.glGetDBCount(oClientInfo, "tsTwoFactorEmergencyCodes","UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND CodeUsed=0","CodeID", wfEnumDataSources.wfDataSourceSystem);
                        if (iAnz == 0) sValidationMsg = "Der letzte Notfallcode wurde akzeptiert. Bitte holen Sie sich über die Benutzereinstellungen die neuen Notfallcodes.";
                        else sValidationMsg = "Der Notfallcode wurde akzeptiert. Bitte streichen Sie den Code von Ihrer Liste.";

                        sValidationMsg = Dictionary.gsTranslate(oClientInfo, sValidationMsg);
                    }
                }
                // This message is set only when neither the one-time password nor an emergency
                // code matched, so it replaces no success message.
                if (!bIsCorrectPIN) sValidationMsg = Dictionary.gsTranslate(oClientInfo, "Authentifizierung mit \"Google Authenticator\" fehlgeschlagen");
            }
            // The submitted code is stored as the last used code whether or not it passed, so the
            // same value is refused on the next attempt.
            DataMethods2.glDBUpdate(oClientInfo, "tsUsers", "LastAuthenticationCode=" + sAuthenticatorCode.gs2Sql(), "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), wfEnumDataSources.wfDataSourceSystem);

            if (bIsCorrectPIN)
            {
                // On success, a pending password reset by mail moves the CMS-used state on to the
                // new-password page; any other state is reset to NotUsed.
                if (ToolFunctions.glGetCMSUsed(oClientInfo) == (int)wfEnumCMSUsed.PWResetByMail)
                {
                    ToolFunctions.gbSetCMSUsed(oClientInfo, (int)wfEnumCMSUsed.NewPasswordRequestPage);
                }
                else
                {
                    ToolFunctions.gbSetCMSUsed(oClientInfo, (int)wfEnumCMSUsed.NotUsed);
                }
            }
            // When true is returned after an emergency code was accepted, sValidationMsg still
            // carries the emergency-code notice.
            return bIsCorrectPIN;
        }

     }
}
