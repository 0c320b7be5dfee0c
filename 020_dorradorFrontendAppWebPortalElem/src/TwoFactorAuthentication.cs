/*
 * Renders a form that lets a logged-in user turn two-factor authentication on or off, and saves
 * that choice when the form posts back. bDraw writes a checkbox preset from the current state, the
 * QR-code HTML (optionally with emergency codes), a code input and a submit button. A hidden
 * txtWebPortalCmd field carries the element ID with the post. bExecuteCmd requires a code that
 * passes validation before writing the new state to tdCMSUsersPassword for the account, then sets
 * an info text. Both methods return false when properties cannot be read or nobody is logged in.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.BaseUpdates;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Zeigt die Formularfelder für die Zwei-Faktor-Authentifizierung an,
    /// damit sich die Anwendenden den QR-Code und die Notfallcodes anzeigen
    /// lassen können, den Status der Zwei-Faktor-Authentifizierung ändern
    /// können und den Status speichern können
    /// </summary>
    public class TwoFactorAuthentication : dorrador.FrontendApp.WebPortal.Base.WPElement
    {

        /// <summary>
        /// Erzeugt den HTML-Code
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            ClientInfo oClientInfo;
            oClientInfo = moPortalInfo.oClientInfo;

            if (!bReadProps())
            {
                return false;
            }

            // Anonymous visitors get no output; the form only applies to a logged-in account.
            if (!moPortalInfo.oLogInInfo.bLoggedIn)
            {
                return false;
            }

            DynamicObject oProps;
            oProps = this.oProps;

            string sClass;
            // Each class below is read the same way: the WPFormat...Ext property wins, and the
            // plain Class... property is used only when it is empty.
            sClass = oProps.get_sProp("WPFormatExt", "");

            if (sClass.bIsNullOrEmpty())
            {
                sClass = oProps.get_sProp("Class", "");
            }

            string sClassButton;
            sClassButton = oProps.get_sProp("WPFormatButtonExt", "");

            if (sClassButton.bIsNullOrEmpty())
            {
                sClassButton = oProps.get_sProp("ClassButton", "");
            }

            string sClassLabel;
            sClassLabel = oProps.get_sProp("WPFormatLabelExt", "");

            if (sClassLabel.bIsNullOrEmpty())
            {
                sClassLabel = oProps.get_sProp("ClassLabel", "");
            }

            string sClassLabelInput;
            sClassLabelInput = oProps.get_sProp("WPFormatLabelInputExt", "");

            if (sClassLabelInput.bIsNullOrEmpty())
            {
                sClassLabelInput = oProps.get_sProp("ClassLabelInput", "");
            }

            string sClassCheckbox;
            sClassCheckbox = oProps.get_sProp("WPFormatCheckboxExt", "");

            if (sClassCheckbox.bIsNullOrEmpty())
            {
                sClassCheckbox = oProps.get_sProp("ClassCheckbox", "");
            }

            string sClassInput;
            sClassInput = oProps.get_sProp("WPFormatInputExt", "");

            if (sClassInput.bIsNullOrEmpty())
            {
                sClassInput = oProps.get_sProp("ClassInput", "");
            }

            // Any exception while building the markup is logged and bDraw still returns true, so
            // output appended before the failure stays in osHTML.
            try
            {
                osHTML.bAppend("<div");
                osHTML.bAppend(" id=\"" + sElementName + "\"");
                if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
                osHTML.bAppend(">" + StringFunctions.vbCrLf());

                string sAction;
                // The form posts back to the current page; the SSL property decides whether the
                // link is built for SSL.
                sAction = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL", false));
                osHTML.bAppend("<form id=\"frm" + sElementName + "\"  method=\"post\" action=\"" + sAction + "\">");

                string sChecked = string.Empty;
                // The checkbox starts from the stored state. An unchecked box is not posted at
                // all, which bExecuteCmd must treat as a request to disable.
                bool bUseTwoFactorAuthentication = TwoFactorAuthenticationMethods.gbUseTwoFactorAuthentication(moPortalInfo);
                if (bUseTwoFactorAuthentication) sChecked = " checked=\"checked\"";

                osHTML.bAppend("<label");
                if (sClassLabel.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassLabel + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend("<input type=\"checkbox\" name=\"UseTwoFactorAuthentication\"" + sChecked);
                if (sClassCheckbox.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassCheckbox + "\"");
                osHTML.bAppend(">");
                // Element texts override the translated defaults for the checkbox label, the input
                // label and the button caption.
                string sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText");
                if (sLabelText.bIsNullOrEmpty()) sLabelText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Zwei-Faktor-Authentifizierung verwenden", moPortalInfo.sLanguage);
                osHTML.bAppend(sLabelText);
                osHTML.bAppend("</label>");

                osHTML.bAppend("<div id=\"TwoFactorAuthentication-QRCode\">");
                // The TwoFactorAuthenticationShowEmergencyCodes property, false by default,
                // decides whether emergency codes are included with the QR code.
                osHTML.bAppend(GoogleAuthenticationMethods.gsGetQRCodeHTML(moPortalInfo,
                    this.oProps.get_bProp("TwoFactorAuthenticationShowEmergencyCodes", false)
                    ));
                osHTML.bAppend("</div>");

                osHTML.bAppend("<div id=\"TwoFactorAuthentication-Check\">");
                osHTML.bAppend("<label");
                if (sClassLabelInput.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassLabelInput + "\"");
                osHTML.bAppend(" for=\"TwoFactorAuthenticationCodeCheck\">");
                sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelInputText");
                if (sLabelText.bIsNullOrEmpty()) sLabelText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Zwei-Faktor-Authentifizierungscode", moPortalInfo.sLanguage);
                osHTML.bAppend(sLabelText);
                osHTML.bAppend("</label>");
                // The field name must match the form key that bExecuteCmd reads.
                osHTML.bAppend("<input type=\"text\" id=\"TwoFactorAuthenticationCodeCheck\" name=\"TwoFactorAuthenticationCodeCheck\"");
                if (sClassInput.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassInput + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend("</div>");


                string sSend;
                sSend = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend");
                if (sSend.bIsNullOrEmpty()) sSend = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Speichern", moPortalInfo.sLanguage);
                osHTML.bAppend("<button type=\"submit\"");
                if (sClassButton.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassButton + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sSend);
                osHTML.bAppend("</button>");
                // Carries mlElementID as the portal command value sent with the post.
                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >");

                osHTML.bAppend("</form>");

                osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
            }
            catch (Exception e1)
            {
                oClientInfo.LogSysEvent("TwoFactorAuthentication - bDraw: " + e1.Message);
            }

            // OK
            return true;
        }

        /// <summary>
        /// Speichert die Einstellung für die Zwei-Faktor-Authentifizierung
        /// </summary>
        /// <returns>Hat ohne Fehler ausgeführt Wahr, andernfalls Falsch.</returns>
        public override bool bExecuteCmd()
        {
            ClientInfo oClientInfo;
            oClientInfo = moPortalInfo.oClientInfo;

            if (!bReadProps())
            {
                return false;
            }

            // Same guard as bDraw: without a login there is no account to update.
            if (!moPortalInfo.oLogInInfo.bLoggedIn)
            {
                return false;
            }

            try
            {
                string sCheckEmptyInput;
                // This message is shown alone for an empty code, and appended after the validation
                // error for a wrong one.
                sCheckEmptyInput = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie Ihren Zwei-Faktor-Authentifizierungscode ein um die Einstellung zu speichern.", moPortalInfo.sLanguage);

                bool bUseTwoFactorAuthentication;
                // An unchecked checkbox sends no UseTwoFactorAuthentication entry; only a checked
                // one posts a value.
                bUseTwoFactorAuthentication = DataTypeFunctions.gbCBool(moPortalInfo.oRequest.Form["UseTwoFactorAuthentication"]);

                string sTwoFactorAuthenticationCode;
                sTwoFactorAuthenticationCode = moPortalInfo.oRequest.Form["TwoFactorAuthenticationCodeCheck"];

                if (sTwoFactorAuthenticationCode.Length == 0)
                {
                    moPortalInfo.oClientInfo.oErrors.bAdd(sCheckEmptyInput);
                    return false;
                }

                string sError;
                sError = string.Empty;
                // The new state is saved only after the submitted code passes gbValidateInput,
                // which writes its message into sError.
                if (!GoogleAuthenticationMethods.gbValidateInput(moPortalInfo, sTwoFactorAuthenticationCode, ref sError, false))
                {
                    moPortalInfo.oClientInfo.oErrors.bAdd(sError + "<br>" + sCheckEmptyInput);
                    return false;
                }

                // Store the new Two Factor Authentication state
                int lState;
                // Example: a checked box stores TwoFactorAuthenticationState=1, and an unchecked
                // one stores 2.
                if (bUseTwoFactorAuthentication)
                {
                    // activated
                    lState = 1;
                }
                else
                {
                    // deactivated
                    lState = 2;
                }

                // The account defaults to the address ID with type 1000; a positive contact ID
                // switches it to the contact with type 1050. Example: address 17 with contact 0
                // gives CMSAccount=17 AND CMSAccountType=1000.
                int lCMSAccountType;
                lCMSAccountType = 1000;

                int lCMSAccount;
                lCMSAccount = moPortalInfo.oLogInInfo.lAddressID;
                if (moPortalInfo.oLogInInfo.lContactID > 0)
                {
                    lCMSAccountType = 1050;
                    lCMSAccount = moPortalInfo.oLogInInfo.lContactID;
                }

                string sWhere;
                sWhere = "CMSAccount=" + lCMSAccount + " AND CMSAccountType=" + lCMSAccountType.ToString();

               long lRecCnt;
                // Only the state column is written; the row is matched by the account filter built
                // above.
                lRecCnt =  DataMethods2
                    .glDBUpdate(oClientInfo, "tdCMSUsersPassword", "TwoFactorAuthenticationState=" + lState.ToString(),
                    sWhere);

                string sInfoText;
                sInfoText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "InfoText");

                // An empty InfoText element text falls back to the translated success message.
                if (sInfoText.Length == 0)
                {
                    sInfoText = Dictionary.gsTranslateUserLanguage(oClientInfo, "Die Einstellung für die Zwei-Faktor-Authentifizierung wurde erfolgreich gespeichert.", moPortalInfo.sLanguage);
                }

                Toolfunctions.gbSetInfoText(moPortalInfo, sInfoText);
            }

            catch (Exception e1)
            {
                // Exceptions are only logged, and the method then returns true. The early input
                // checks above return false after adding an error.
                oClientInfo.LogSysEvent("TwoFactorAuthentication - bExecuteCmd: " + e1.Message);
            }

            return true;
        }
    }

}
