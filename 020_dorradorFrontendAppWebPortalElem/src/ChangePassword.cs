/*
 * Renders and processes a password change form for a portal element. bDraw builds the form. In
 * normal mode it asks for the old password of the logged-in contact or address. In link mode it
 * resolves the account from a reset token held in the session page parameters and stores that
 * account in web portal params. bExecuteCmd reads the posted fields, validates them and writes the
 * new password, recording each failure as a session cache result. The next bDraw shows those
 * results as error labels and then clears them. In link mode the ResetPasswordCMSAccount and
 * ResetPasswordAccountType params carry the account from drawing to the command.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /**
	<summary>This class is used be the CMS to display a ChangePassword element on the website. It draws the formular to change the password of the logged in account (or of the account found by a password reset link) and stores the new password. (see dorrador.FrontendApp.WebPortal.Base.WPElement for more details)</summary>
	<example></example>
	<revision version="1.0">Created.</revision>
	<returns cls="" type="">-</returns>
	**/
    public class ChangePassword : WPElement
    {
        /// <summary>
        /// Draws either the link error message or the full form, followed by any results left in
        /// the session by bExecuteCmd. It returns false only when the props cannot be read.
        /// </summary>
        override public bool bDraw(FastString osHTML)
        {
            string sFormatButton; //Classname for button HTML element
            string sFormatInput; //Classname for input HTML element
            string sFormatText; //Classname for test HTML element
            string sFormatErrText; //Classname for error text HTML element
            string sFormatMain; //Classname for main div HTML element
            string sLink;
            bool bByLink;
            string sOldPass;
            string sNewPass;
            string sRepeatPass;
            string sButtonText;
            string sPlaceholderOldPass;
            string sPlaceholderNewPass;
            string sPlaceholderRepeatPass;
            // Both stay 0 unless the token lookup or the web portal params supply an account. An
            // lAccount of 0 is what triggers the link error below.
            int lAccount = 0;
            int lType = 0;

            // Props must be loaded before any oProps read. On failure nothing is drawn.
            if (!this.bReadProps()) return false;

            // Each class name prefers the WPFormat...Ext property and falls back to the Class...
            // property when that is null or empty. For example, an empty WPFormatButtonExt and a
            // ClassButton of "btn" give "btn". An empty result leaves the class attribute out
            // entirely.
            sFormatButton = oProps.sProp("WPFormatButtonExt");
            if (String.IsNullOrEmpty(sFormatButton)) sFormatButton = oProps.sProp("ClassButton");

            sFormatInput = oProps.sProp("WPFormatInputExt");
            if (String.IsNullOrEmpty(sFormatInput)) sFormatInput = oProps.sProp("ClassInput");

            sFormatText = oProps.sProp("WPFormatTextExt");
            if (String.IsNullOrEmpty(sFormatText)) sFormatText = oProps.sProp("ClassText");

            sFormatErrText = oProps.sProp("WPFormatErrTextExt");
            if (String.IsNullOrEmpty(sFormatErrText)) sFormatErrText = oProps.sProp("ClassErrText");

            sFormatMain = oProps.sProp("WPFormatMainExt");
            if (String.IsNullOrEmpty(sFormatMain)) sFormatMain = oProps.sProp("ClassMain");

            bByLink = oProps.bProp("ChangePasswordByLink");

            // The form posts back to the current page, over SSL when the SSL prop is set.
            sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, base.oProps.bProp("SSL"));
            // These are per-element texts. An empty label text suppresses only its label, and the
            // matching input is still drawn.
            sOldPass = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "OldPassword");
            sNewPass = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "NewPassword");
            sRepeatPass = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "NewRepeatPassword");
            sButtonText = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "ButtonText");

            sPlaceholderOldPass = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "OldPasswordPlaceholder");
            sPlaceholderNewPass = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "NewPasswordPlaceholder");
            sPlaceholderRepeatPass = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "NewRepeatPasswordPlaceholder");

            if (bByLink)
            {
                // Reads the token from the session's page parameters and defaults to an empty
                // string when it is absent.
                string sPasswordToken = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "PageParams", "PasswordToken", "");

                //if empty, the contact / address may be already logged in
                this.mGetCMSAccount(moPortalInfo.oClientInfo, sPasswordToken, ref lAccount, ref lType); //returns from a database search (PasswordToken = sPasswordToken and (PasswordResetTokenValidTo is null or PasswordResetTokenValidTo >= gsDateTime2Sql(Now())))

                // A lookup that finds no row leaves lAccount and lType at 0. With no token at all,
                // the account stored in web portal params by an earlier draw is used instead, so a
                // reload without the token can still show the form.
                if (string.IsNullOrEmpty(sPasswordToken)) //ssPasswordToken can be empty if the user is already logged in
                {
                    lAccount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ResetPasswordCMSAccount");
                    lType = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ResetPasswordAccountType");
                }

                //show error text if user is not logged in and link not valid anymore
                if (DataTypeFunctions.gbCBool(moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ElementChangePasswordByLinkSuccessfull", "Result", "0")) == false && lAccount == 0)
                {
                    // Reached only when no account was resolved and the session does not report a
                    // successful by-link change. Only the ErrTextLinkNotFound text is drawn inside
                    // the main div, the form is skipped, and the session results are left as they
                    // are.
                    osHTML.bAppend("<div");
                    osHTML.bAppend(" id=\"" + sElementName + "\"");
                    if (sFormatMain.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatMain + "\"");
                    osHTML.bAppend(">" + StringFunctions.vbCrLf());

                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    osHTML.bAppend(" id=\"" + sElementName + "ErrText\"");
                    if (sFormatErrText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatErrText + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, this.lElementID, "ErrTextLinkNotFound"));
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());

                    osHTML.bAppend("</div>");

                    return true;
                }

                //set account to webportal param
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ResetPasswordCMSAccount", lAccount);
                // bExecuteCmd reads these two params to know whose password to set in link mode.
                // They are rewritten on every link-mode draw that passes the check above.
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ResetPasswordAccountType", lType);
            }

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sFormatMain.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatMain + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            // The form posts back to the page link built above.
            osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\">" + StringFunctions.vbCrLf());

            //Old password only if not via email link
            if (!bByLink)
            {
                // The old-password label and input are drawn only in normal mode. In link mode
                // bExecuteCmd skips the old-password check.
                if (!String.IsNullOrEmpty(sOldPass))
                {
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    osHTML.bAppend(" id=\"" + sElementName + "DescOldPassword\"");
                    if (sFormatText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatText + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sOldPass);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
                }

                // The input names must match the Form keys read in bExecuteCmd.
                osHTML.bAppend("<input type=\"password\" name=\"txtOldPassword\"");
                if (sFormatInput.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatInput + "\"");
                if (sPlaceholderOldPass.bIsNotNullOrEmpty()) osHTML.bAppend(" placeholder=\"" + sPlaceholderOldPass + "\"");
                osHTML.bAppend(">" + StringFunctions.vbCrLf());
                osHTML.bAppend("<br>");
            }
            //--

            //New password
            if (!String.IsNullOrEmpty(sNewPass))
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "DescNewPassword\"");
                if (sFormatText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sNewPass);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            }

            // The input is drawn even when the label text is empty.
            osHTML.bAppend("<input type=\"password\" name=\"txtNewPassword\"");
            if (sFormatInput.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatInput + "\"");
            if (sPlaceholderNewPass.bIsNotNullOrEmpty()) osHTML.bAppend(" placeholder=\"" + sPlaceholderNewPass + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            osHTML.bAppend("<br>");

            //New repeat password
            if (!String.IsNullOrEmpty(sRepeatPass))
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "DescNewRepeatPassword\"");
                if (sFormatText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sRepeatPass);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            }

            // Posted as txtNewRepeatPassword and compared with txtNewPassword in bExecuteCmd.
            osHTML.bAppend("<input type=\"password\" name=\"txtNewRepeatPassword\"");
            if (sFormatInput.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatInput + "\"");
            if (sPlaceholderRepeatPass.bIsNotNullOrEmpty()) osHTML.bAppend(" placeholder=\"" + sPlaceholderRepeatPass + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            osHTML.bAppend("<br>");

            //button
            if (string.IsNullOrEmpty(sButtonText)) sButtonText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Ändern", moPortalInfo.sLanguage);
            // When no ButtonText is set, the caption falls back to the dictionary translation of a
            // fixed default word into the portal language, assigned just above.
            osHTML.bAppend("<input type=\"submit\" value=\"" + sButtonText + "\"");
            if (sFormatButton.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatButton + "\"");
            osHTML.bAppend(">");
            // The hidden field posts this element's ID as txtWebPortalCmd together with the
            // password fields.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >" + StringFunctions.vbCrLf());

            osHTML.bAppend("</form>" + StringFunctions.vbCrLf());

            //Result after evaluating the new password
            string sResult = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ElementChangePasswordEmpty", "Result", "");
            // bExecuteCmd stores "-1" under ElementChangePasswordEmpty when a required field was
            // empty. That value shows ErrTextEmptyField.
            if (sResult == "-1")
            {
                sResult = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "ErrTextEmptyField");
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "ErrText\"");
                if (sFormatErrText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatErrText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sResult);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            }

            sResult = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ElementChangePassword", "Result", "");
            // ElementChangePassword holds "-1" both for a wrong old password and for a mismatched
            // repeat. Both cases therefore show ErrTextNotCorrect.
            if (sResult == "-1")
            {
                sResult = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "ErrTextNotCorrect");
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "ErrText\"");
                if (sFormatErrText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatErrText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sResult);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            }

            sResult = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ElementChangePasswordSecurity", "Result", "");
            // Unlike the two results above, this value is the error text itself from the
            // complexity check, and it is appended as stored.
            if (!string.IsNullOrEmpty(sResult))
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "ErrText\"");
                if (sFormatErrText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatErrText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sResult);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            }

            // Clearing the results after rendering makes each message appear on one draw only.
            // Clearing the by-link success flag means a later draw with no resolved account shows
            // the link error again.
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "ElementChangePassword", "Result");
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "ElementChangePasswordEmpty", "Result");
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "ElementChangePasswordSecurity", "Result");
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "ElementChangePasswordByLinkSuccessfull", "Result");
            //--

            osHTML.bAppend("</div>" + StringFunctions.vbCrLf());

            return true;
        }

        /// <summary>
        /// Runs when a new element is created and seeds default texts for ErrTextEmptyField and
        /// ErrTextNotCorrect, which bDraw shows.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "ErrTextEmptyField", "Es müssen alle Felder gefüllt werden");
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "ErrTextNotCorrect", "Die eingegebenen Passwörter stimmen nicht");

            return true;
        }

        /// <summary>
        /// Handles the posted form. It returns true after recording a validation result or saving
        /// the password. It returns false when the props fail, when a normal-mode user is not
        /// logged in, or when the complexity check fails.
        /// </summary>
        public override bool bExecuteCmd()
        {
            string sOldPassword;
            string sNewPassword;
            string sNewRepeatPassword;
            int lTargetPage;
            string sInfoText;
            LogInInfo oLogInInfo = new LogInInfo(moPortalInfo.oClientInfo);
            bool bPasswordOK = false;
            string sErrText = "";

            if (!this.bReadProps()) return false;

            sOldPassword = moPortalInfo.oRequest.Form["txtOldPassword"];
            sNewPassword = moPortalInfo.oRequest.Form["txtNewPassword"];
            sNewRepeatPassword = moPortalInfo.oRequest.Form["txtNewRepeatPassword"];
            lTargetPage = oProps.lProp("TargetPageSuccess");
            bool bByLink = oProps.bProp("ChangePasswordByLink");

            // The new and repeat passwords must both be non-empty, and the old password too unless
            // in link mode. For example, link mode with only the two new fields filled passes,
            // while normal mode without an old password falls through to the empty-fields result
            // at the end.
            if ((bByLink || !string.IsNullOrEmpty(sOldPassword)) && !string.IsNullOrEmpty(sNewPassword) && !string.IsNullOrEmpty(sNewRepeatPassword))
            {
                if (!bByLink)
                {
                    // Normal mode needs a session login. Without one, nothing is recorded for
                    // bDraw.
                    if (!oLogInInfo.bLoggedIn) return false;

                    //OldPassword is correct?
                    if (oLogInInfo.lContactID > 0)
                        bPasswordOK = LogInFunctions.gbCheckPWD(moPortalInfo, oLogInInfo.lContactID, true, sOldPassword);
                    else
                        bPasswordOK = LogInFunctions.gbCheckPWD(moPortalInfo, oLogInInfo.lAddressID, false, sOldPassword);

                    // A wrong old password is recorded for bDraw before the new passwords are
                    // compared.
                    if (!bPasswordOK)
                    {
                        moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementChangePassword", "Result", "-1");
                        return true;
                    }
                }

                //Both new passwords identical?
                if (sNewPassword != sNewRepeatPassword)
                {
                    // The string comparison is ordinal and case-sensitive, so "Abc" and "abc"
                    // count as different.
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementChangePassword", "Result", "-1");
                    return true;
                }

                // password-complexity-check
                if (oProps.bProp("CheckPwdSecurity"))
                {
                    // Runs only when CheckPwdSecurity is set. The check fills sErrText, which is
                    // stored for bDraw to show as-is.
                    if (!Tools.gbCheckPasswordSecurity(moPortalInfo.oClientInfo, sNewPassword, ref sErrText))
                    {
                        moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementChangePasswordSecurity", "Result", sErrText);
                        return false;
                    }
                }

                //store new password
                int lCMSAccount = 0;
                // These values select the row that both the password write and the database
                // updates below target.
                int lAccountType = 0;

                if (!bByLink)
                {
                    // A logged-in contact takes priority over an address, matching the
                    // old-password check above. Contacts are written under account type 1050 and
                    // addresses under 1000.
                    if (oLogInInfo.lContactID > 0)
                    {
                        lCMSAccount = oLogInInfo.lContactID;
                        lAccountType = 1050;
                    }
                    else
                    {
                        lCMSAccount = oLogInInfo.lAddressID;
                        lAccountType = 1000;
                    }
                }
                else
                {
                    // Link mode relies on the account that bDraw resolved and stored in these
                    // params.
                    lCMSAccount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ResetPasswordCMSAccount");
                    lAccountType = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ResetPasswordAccountType");
                }

                // Sets the password, then marks the same account and type row in
                // tdCMSUsersPassword with IsPasswordSetByUser=-1. Neither result is checked.
                LogInFunctions.gbSetPWD(moPortalInfo.oClientInfo, lAccountType, lCMSAccount, sNewPassword);
                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdCMSUsersPassword", "IsPasswordSetByUser=-1", "CMSAccount=" + lCMSAccount + " AND CMSAccountType=" + lAccountType);

                if (bByLink)
                {
                    //clear password reset token
                    DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdCMSUsersPassword", "PasswordResetToken=NULL, PasswordResetTokenValidTo=NULL", "CMSAccount=" + lCMSAccount + " AND CMSAccountType= " + lAccountType);

                    //clear webportal params
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ResetPasswordCMSAccount", 0);
                    // Zeroing the params, together with clearing the token row, ends the reset, so
                    // a later token lookup finds no row. The success flag set next lets the
                    // following draw show the form instead of the link error.
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ResetPasswordAccountType", 0);

                    //Message that the password change by link was successfull
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementChangePasswordByLinkSuccessfull", "Result", "-1");
                }

                //Show success message
                moPortalInfo.lTargetPage = lTargetPage;
                // On success the TargetPageSuccess page is handed to the portal, and an info text
                // is shown only when InfoText is configured.
                sInfoText = Toolfunctions.gsGetElementText(moPortalInfo, this.lElementID, "InfoText");
                if (sInfoText.bIsNotNullOrEmpty()) Toolfunctions.gbSetInfoText(moPortalInfo, sInfoText);

                return true;
            }

            //Empty Fields!
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementChangePasswordEmpty", "Result", "-1");

            // Any missing required field ends here and returns true, so bDraw shows
            // ErrTextEmptyField.
            return true;
        }

        /// <summary>
        /// Finds the account whose PasswordResetToken matches and whose expiry is either null or
        /// not before now, reading through the cache data source and taking the first row. When no
        /// row matches, the ref values keep what the caller passed in, which is 0 from bDraw.
        /// </summary>
        private void mGetCMSAccount(ClientInfo oClientInfo, string sPasswordToken, ref int lCMSAccount, ref int lAccountType)
        {
            // gs2Sql formats the token as an SQL value, and the current time is formatted the same
            // way for the expiry comparison.
            string sFilter = "PasswordResetToken = " + sPasswordToken.gs2Sql() + " AND (PasswordResetTokenValidTo IS NULL OR PasswordResetTokenValidTo >= " + DataTools.gsDateTime2Sql(DateTime.Now) + ")";
            Recordset rsData = DataMethods.grsGetDBRecordset(oClientInfo, "CMSAccount,CMSAccountType", "tdCMSUsersPassword", sFilter, "", "", PublicEnums.wfEnumDataSources.wfDataSourceCache);
            if (rsData.EOF == false)
            {
                lCMSAccount = rsData["CMSAccount"].lValue;
                lAccountType = rsData["CMSAccountType"].lValue;
            }
        }
    }
}
