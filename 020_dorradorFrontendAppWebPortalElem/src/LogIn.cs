/*
 * Renders a portal login/logoff form and handles what that form posts back, with an optional
 * two-factor step between the password check and the final login. bDraw picks one of three form
 * variants from the login state and the per-portal web portal parameter
 * "TwoFactorAuthentication_<PortalID>_Required". Each variant posts back to the current page with
 * txtWebPortalCmd set to the element ID. bExecuteCmd branches on txtCmd: "logoff" logs out;
 * "TwoFactorAuthentication" (only while that parameter is set) checks the code and logs in
 * directly with stored IDs; any other post runs the password login and then the group,
 * representative, permission and two-factor checks. Results reach the next bDraw through
 * session-cache "Result" entries, and moPortalInfo.lTargetPage is turned into a redirect by
 * bRedirectToPage.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
  /// <summary>
  /// Portal element built on WPElement; it uses the inherited moPortalInfo, oProps, sElementName
  /// and mlElementID, and every public method calls bReadProps first so that oProps is filled
  /// before any property is read.
  /// </summary>
  public class LogIn:WPElement
  {
    /// <summary>
    /// Appends the element's markup to osHTML and returns true, or returns false without writing
    /// anything when bReadProps fails. The markup is always one outer div holding an optional
    /// header, an optional user name, one form and an optional error label, in that order.
    /// </summary>
    public override bool bDraw(FastString osHTML)
    {
        string sClassMain, sClassTexts,sClassInput, sClassButton, sClassErr, sClassWelcome, sClassHead;
        string sClassStayLoggedIn, sClassStayLoggedInChk;
        bool bLoggedIn = moPortalInfo.oLogInInfo.bLoggedIn;

        // This flag is set to -1 by bExecuteCmd after a password login that needs a second factor,
        // and reset to 0 once the code is accepted. Until then, every draw of this element shows
        // the code entry instead of the username and password fields.
        bool bTwoFactorAuthenticationIsActive = DataTypeFunctions.gbCBool(Toolfunctions.glGetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_Required"));
        if (!bReadProps())
            return false;

        DynamicObject oProp = oProps;
        // Every CSS class here uses the same lookup: the "WPFormat...Ext" property wins, and the
        // plain "Class..." property is read only when the former is null or empty. For example, an
        // empty WPFormatMainExt and a ClassMain of "box" give sClassMain "box"; when both are
        // empty, no class attribute is written later.
        sClassMain = oProp.get_sProp("WPFormatMainExt");
        if (sClassMain.bIsNullOrEmpty())
            sClassMain = oProp.get_sProp("ClassMain");
        sClassTexts = oProp.get_sProp("WPFormatTextsExt");
        if (sClassTexts.bIsNullOrEmpty())
            sClassTexts = oProp.get_sProp("ClassTexts");
        sClassButton = oProp.get_sProp("WPFormatButtonExt");
        if (sClassButton.bIsNullOrEmpty())
            sClassButton = oProp.get_sProp("ClassButton");
        sClassInput = oProp.get_sProp("WPFormatInputExt");
        if (sClassInput.bIsNullOrEmpty())
            sClassInput = oProp.get_sProp("ClassInput");
        sClassErr = oProp.get_sProp("WPFormatErrExt");
        if (sClassErr.bIsNullOrEmpty())
            sClassErr = oProp.get_sProp("ClassErr");
        sClassWelcome = oProp.get_sProp("WPFormatWelcomeExt");
        if (sClassWelcome.bIsNullOrEmpty())
            sClassWelcome = oProp.get_sProp("ClassWelcome");
        sClassHead = oProp.get_sProp("WPFormatHeadExt");
        if (sClassHead.bIsNullOrEmpty())
            sClassHead = oProp.get_sProp("ClassHead");
        sClassStayLoggedIn = oProp.get_sProp("WPFormatStayLoggedInExt");
        if (sClassStayLoggedIn.bIsNullOrEmpty())
            sClassStayLoggedIn = oProp.get_sProp("ClassStayLoggedIn");
        sClassStayLoggedInChk = oProp.get_sProp("WPFormatStayLoggedInChkExt");
        if (sClassStayLoggedInChk.bIsNullOrEmpty())
            sClassStayLoggedInChk = oProp.get_sProp("ClassStayLoggedInChk");



        // Layout switches read with false as the default: the checkbox row, hiding the user name,
        // dropping the br tags, and turning off autocomplete.
        bool bDrawStayLoggedInCHK=oProp.get_bProp("DrawStayLoggedInCHK",false);


        bool bNoUserName=oProp.get_bProp("NoUserName",false);
        bool bNoBRTags = oProp.get_bProp("NoBrTags", false);
        bool bAutocompleteOff=oProp.get_bProp("AutocompleteOff",false);
        
        // When neither the Ext nor the plain property gives a welcome or head class, those labels
        // take the text class. This way they are styled like the description texts by default.
        if (sClassWelcome.bIsNullOrEmpty())
            sClassWelcome = sClassTexts;
        if (sClassHead.bIsNullOrEmpty())
            sClassHead = sClassTexts;

            // The outer div's id is the element name. Inner ids are built by appending suffixes
            // such as "Header", "UserName", "DescLogin" and "ErrText", so two elements with the
            // same name on one page would produce duplicate ids.
            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sClassMain.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClassMain + "\"");
            osHTML.bAppend(">");

            string sText;
            string sPlaceholderLogin, sPlaceholderPWD, sPlaceholder2FA;

            // The header text key follows the login state. If the element has no text for the
            // chosen key, the header label is left out entirely rather than falling back to a
            // default.
            if (bLoggedIn)
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "HeadLogoff");
            else
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "HeadLogin");

            // Placeholders for all three inputs are fetched up front, though only one form variant
            // is drawn. Each placeholder is written as an attribute only when it is non-empty.
            sPlaceholderLogin = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "PlaceholderLogin");
            sPlaceholderPWD = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "PlaceholderPWD");
            sPlaceholder2FA = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Placeholder2FA");

            if (sText.bIsNotNullOrEmpty())
            {
                // moPortalInfo.sLabelTag supplies the tag name for every label in this element, so
                // the opening and closing tags are always built from the same value.
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "Header\"");
                if (sClassHead.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassHead + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // The user description is shown only when logged in and NoUserName is off. It is also
            // skipped when gsGetUserDesc returns an empty string.
            if (bLoggedIn && !bNoUserName)
            {
                sText = Toolfunctions.gsGetUserDesc(moPortalInfo);
                if (sText.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    osHTML.bAppend(" id=\"" + sElementName + "UserName\"");
                    if (sClassTexts.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sClassWelcome + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sText);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
                }
            }

            string sActionTarget;
            // The form posts back to the current page, so the same element on the same page
            // receives the command. The SSL property of the element is handed to the link builder.
            sActionTarget = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL"));

            // With AutocompleteOff, the attribute is written on the form here and again on the
            // login input in the plain login variant.
            osHTML.bAppend("<form method=\"post\" action=\"" + sActionTarget + "\" ");

            if(bAutocompleteOff)
                osHTML.bAppend(" autocomplete=\"off\" ");

            osHTML.bAppend(">");

            // Exactly one branch is drawn: a logoff button when logged in, the code entry while
            // two-factor is pending, otherwise the username and password fields. The plain login
            // variant writes no txtCmd, which is why bExecuteCmd treats it as the default branch.
            if (bLoggedIn)
            {
                //Abmelden
                osHTML.bAppend("<input type=\"hidden\" name=\"txtCmd\" value=\"logoff\" >");

                // The button caption falls back to a dictionary translation in the portal language
                // when the element has no CmdLogoff text. The 2FA and login buttons below use the
                // same pattern.
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdLogoff");
                if (sText.bIsNullOrEmpty())
                    sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Abmelden", moPortalInfo.sLanguage);
                osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
                if (sClassButton.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassButton + "\"");
                osHTML.bAppend(">");

                // The element ID in txtWebPortalCmd routes the post back to this element's
                // bExecuteCmd; all three variants write it.
                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
            }
            else if (bTwoFactorAuthenticationIsActive)
            {
                // The hidden txtCmd value inside this block must match the literal that
                // bExecuteCmd checks to enter its two-factor branch.
                osHTML.bAppend("<div id=\"TwoFactorAuthentication\">");

                osHTML.bAppend("<input type=\"hidden\" name=\"txtCmd\" value=\"TwoFactorAuthentication\" >");

                // The QR code is shown only when the element enforces two-factor for all users and
                // the stored state is NotSelected. After the first accepted code in that same
                // situation, bExecuteCmd writes Activated, so the QR code no longer appears.
                if (oProps.get_bProp("TwoFactorAuthenticationForAllUsers", false) &&
                    TwoFactorAuthenticationMethods.glGetTwoFactorAuthenticationState(moPortalInfo) == TwoFactorAuthenticationMethods.wfEnumTwoFactorAuthenticationState.NotSelected)
                {
                    osHTML.bAppend("<div id=\"TwoFactorAuthentication-QRCode\">");
                    // The emergency-code flag of the element is passed to gsGetQRCodeHTML, and the
                    // returned HTML is appended as is inside its own div.
                    osHTML.bAppend(GoogleAuthenticationMethods.gsGetQRCodeHTML(moPortalInfo, oProps.get_bProp("TwoFactorAuthenticationShowEmergencyCodes", false)));
                    osHTML.bAppend("</div>");
                }

                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DescTwoFactorAuthentication");
                if (sText.bIsNullOrEmpty())
                    sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Zwei-Faktor-Authentifizierungscode", moPortalInfo.sLanguage);
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "DescTwoFactorAuthentication\"");
                if (sClassTexts.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassTexts + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");

                // The input name txtTwoFactorAuthenticationCode is the form field that bExecuteCmd
                // reads and validates.
                osHTML.bAppend("<input type=\"text\" name=\"txtTwoFactorAuthenticationCode\"");
                if (sClassInput.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassInput + "\"");
                if (!string.IsNullOrEmpty(sPlaceholder2FA))
                    osHTML.bAppend(" placeholder=\"" + sPlaceholder2FA + "\" ");
                osHTML.bAppend(">");

                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdTwoFactorAuthentication");
                if (sText.bIsNullOrEmpty())
                    sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bestätigen", moPortalInfo.sLanguage);
                // A button element is used here with a fixed id, while the logoff and login
                // variants use input submits with the caption in the value attribute.
                osHTML.bAppend("<button type=\"submit\" id=\"cmdTwoFactorAuthentication\"");
                if (sClassButton.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassButton + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</button>");

                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
                osHTML.bAppend("</div>");
            }
            else
            {
                // Field names txtLogin, txtPWD and chkStayLoggedIn are the form keys bExecuteCmd
                // reads, so renaming them here breaks the login.
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DescLogin");
                if (sText.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                        osHTML.bAppend(" id=\"" + sElementName + "DescLogin\"");
                        if(sClassTexts.bIsNotNullOrEmpty())
                            osHTML.bAppend(" class=\"" + sClassTexts + "\"");
                        osHTML.bAppend(">");
                        osHTML.bAppend(sText);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
                }
                osHTML.bAppend("<input type=\"text\" name=\"txtLogin\"");
                if (sClassInput.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassInput + "\"");
                if (!string.IsNullOrEmpty(sPlaceholderLogin))
                    osHTML.bAppend(" placeholder=\"" + sPlaceholderLogin + "\" ");
                
                if(bAutocompleteOff)
                    osHTML.bAppend(" autocomplete=\"off\" ");

                
                osHTML.bAppend(">");

                // DescLoginAfter and DescPwdAfter are appended as they are, with no wrapping
                // label, directly after their input.
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DescLoginAfter");
                if (sText.bIsNotNullOrEmpty())
                    osHTML.bAppend(sText);

                // NoBrTags drops the line breaks after each field group, leaving the layout to the
                // CSS classes.
                if(!bNoBRTags)
                    osHTML.bAppend("<br>");

                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DescPwd");
                if (sText.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    osHTML.bAppend(" id=\"" + sElementName + "DescPwd\"");
                    if (sClassTexts.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sClassTexts + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sText);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
                }
                osHTML.bAppend("<input type=\"password\" name=\"txtPWD\"");
                if (sClassInput.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassInput + "\"");
                if (!string.IsNullOrEmpty(sPlaceholderPWD))
                    osHTML.bAppend(" placeholder=\"" + sPlaceholderPWD + "\" ");
                osHTML.bAppend(">");

                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DescPwdAfter");
                if (sText.bIsNotNullOrEmpty())
                    osHTML.bAppend(sText);
                if (!bNoBRTags)
                    osHTML.bAppend("<br>");


                // The checkbox row is drawn only with DrawStayLoggedInCHK. Its fallback caption
                // uses gsTranslateUserLanguage without passing moPortalInfo.sLanguage, unlike the
                // button captions.
                if(bDrawStayLoggedInCHK)
                {
                    sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DescStayLoggedIn");
                    if((string.IsNullOrEmpty(sText)))
                        sText = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,"Angemeldet bleiben");

                    osHTML.bAppend("<input type=\"checkbox\" name=\"chkStayLoggedIn\" ");

                    if (!string.IsNullOrEmpty(sClassStayLoggedInChk))
                            osHTML.bAppend(" class=\"" + sClassStayLoggedInChk + "\" ");
                    osHTML.bAppend(">");

                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    if (!string.IsNullOrEmpty(sClassStayLoggedIn))
                        osHTML.bAppend(" class=\"" + sClassStayLoggedIn + "\" ");
                    osHTML.bAppend(">");


                    osHTML.bAppend(sText);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");

                    if (!bNoBRTags)
                        osHTML.bAppend("<br>");

                }

                //Anmelden
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdLogin");
                if (sText.bIsNullOrEmpty())
                    sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Anmelden", moPortalInfo.sLanguage);
                osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
                if (sClassButton.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassButton + "\"");
                osHTML.bAppend(">");

                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
            }

            osHTML.bAppend("</form>");

            // The error label comes after the form. The "ElementLogin" result "-1" is checked
            // first, so when both entries are set, only the generic ErrText is shown.
            if (moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ElementLogin",  "Result", "") == "-1")
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ErrText");
                if (sText.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    osHTML.bAppend(" id=\"" + sElementName + "ErrText\"");
                    if (sClassErr.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sClassErr + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sText);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
                }
            }
            else if (moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ElementLocked",  "Result", "").StartsWith("-1"))
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "UserLockedErrText");
                String[] sPassedDateTime = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ElementLocked",  "Result", "").Split('_');
                String sReleaseDateTime = "";
                if (sPassedDateTime.Length == 2)
                {
                    sReleaseDateTime = sPassedDateTime[1];
                    sText = sText.Replace("$1$", sReleaseDateTime);
                }
                if (sText.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    osHTML.bAppend(" id=\"" + sElementName + "ErrText\"");
                    if (sClassErr.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sClassErr + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sText);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
                }
            }
            osHTML.bAppend("</div>");
            return true;
          }
    /// <summary>
    /// Sets the redirect link only when redirecting is enabled and the page ID is positive; a
    /// target page of 0 therefore means no redirect. It always returns true, so every path of
    /// bExecuteCmd that ends here reports success, including failed logins.
    /// </summary>
    private bool bRedirectToPage(bool bRedirect, int lPageID)
    {
        if (bRedirect && lPageID > 0)
            moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, lPageID);
        return true;
    }

    /// <summary>
    /// Handles the posted form and returns false only when bReadProps fails or the two-factor code
    /// is rejected. Failed password logins still return true; their outcome is carried by the
    /// session Result entry and the error target page.
    /// </summary>
    public override bool bExecuteCmd()
    {
        string sLogin, sPWD;
        Boolean bStayLoggedIn;

        // The LogInParams are filled from element properties, all defaulting to false or 0, and
        // passed unchanged to gbLogin.
        LogInParams uLoginParams = new LogInParams();

        int lTargetPageSuccess;
        bool bLoginWasSuccessful = false;

        if (!bReadProps())
                return false;

        bool bRedirect = oProps.get_bProp("RedirectToTargetPage", false);
        lTargetPageSuccess = oProps.get_lProp("TargetPageSuccess", 0);
            
        uLoginParams.bUserLogin = oProps.get_bProp("UserLogin", false);
        uLoginParams.bAcceptEMail = oProps.get_bProp("AcceptEMail", false);
        uLoginParams.bAcceptNumber = oProps.get_bProp("AcceptNumber", false);
        uLoginParams.bAcceptUserName = oProps.get_bProp("AcceptUserName", false);
        uLoginParams.bCheckMaxLogins = oProps.get_bProp("ActivateMaxLogins", false);
        uLoginParams.lCheckMaxLoginsTimeSpan = oProps.get_lProp("MaxLoginTimeSpan", 0);
        uLoginParams.lNrMaxLoginTries = oProps.get_lProp("MaxLoginTries", 0);
        uLoginParams.lMaxLoginsLockDuration = oProps.get_lProp("MaxLoginLockDuration", 0);

        int lLoginCookieExpireDays = oProps.get_lProp("LoginCookieExpireDays", 0);

        // These form values are read before the command is known, so on logoff and 2FA posts they
        // may be missing. gbCBool turns the checkbox value into a bool.
        sLogin = moPortalInfo.oRequest.Form["txtLogin"];
        sPWD = moPortalInfo.oRequest.Form["txtPWD"];
        bStayLoggedIn = DataTypeFunctions.gbCBool(moPortalInfo.oRequest.Form["chkStayLoggedIn"]);

        int lPwdExipreDays = oProps.get_lProp("PwdExipreDays",0);
        
        // The target page on logoff changes only when gbLogout succeeds and TargetPageLogoff is
        // non-zero. The login cookie is overwritten with empty values and -1 days whether or not
        // logout succeeded.
        if (moPortalInfo.oRequest.Form["txtCmd"] == "logoff")
        {
            if(LogInFunctions.gbLogout(moPortalInfo))
            {
                if (oProps.get_lProp("TargetPageLogoff",0)!=0)
                    moPortalInfo.lTargetPage=oProps.get_lProp("TargetPageLogoff",0);
            } 
            Toolfunctions.gbSaveLoginParamsCookie(moPortalInfo,"","",0,-1);
                
            return bRedirectToPage(bRedirect, moPortalInfo.lTargetPage);
        }
            else if (moPortalInfo.oRequest.Form["txtCmd"] == "TwoFactorAuthentication" &&
            DataTypeFunctions.gbCBool(Toolfunctions.glGetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_Required")))
            {           
            string sTwoFactorAuthenticationCode = moPortalInfo.oRequest.Form["txtTwoFactorAuthenticationCode"];

            string sErr2FA = String.Empty;

            // A rejected code adds the message to the client errors and returns false before any
            // target page is set. A message returned alongside success is shown as info text
            // instead.
            if(!GoogleAuthenticationMethods.gbValidateInput(moPortalInfo, sTwoFactorAuthenticationCode, ref sErr2FA, true))
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(sErr2FA);
                return false;
            }

            if (sErr2FA.Length > 0)
                Toolfunctions.gbSetInfoText(moPortalInfo, sErr2FA);

            // The address, contact and customer IDs saved during the password step are used to log
            // in directly, without asking for the password again.
            int lAddressID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_AddressID"));
            int lContactID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_ContactID"));
            int lCustomerID = DataTypeFunctions.glCInt(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_CustomerID"));

            if (LogInFunctions.gbDirectLogin(moPortalInfo, lAddressID, lContactID, lCustomerID))
            {
                // A non-zero "LoginSucessPage" parameter overrides TargetPageSuccess and is then
                // reset to 0, so it applies to one login only. The password branch repeats this
                // step.
                int lLoginSuccessPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "LoginSucessPage");
                if (lLoginSuccessPage != 0)
                {
                    lTargetPageSuccess = lLoginSuccessPage;
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "LoginSucessPage", 0);
                }

                moPortalInfo.lTargetPage = lTargetPageSuccess;

                // The language change runs after the login, because mbChangeLanguage reads the
                // contact and address IDs from oLogInInfo.
                if (oProps.get_bProp("ChangeLanguage", false))
                    mbChangeLanguage();

                bLoginWasSuccessful = true;

                if (oProps.get_bProp("TwoFactorAuthenticationForAllUsers", false) &&
                    TwoFactorAuthenticationMethods.glGetTwoFactorAuthenticationState(moPortalInfo) == TwoFactorAuthenticationMethods.wfEnumTwoFactorAuthenticationState.NotSelected)
                {
                    // The update is keyed by the contact ID with account type 1050 when a contact
                    // is logged in, otherwise by the address ID with 1000. Once the row holds
                    // Activated, mbIsTwoFactorAuthenticationActive no longer forces the all-users
                    // rule for this account.
                    int lAccountType = 1000;
                    int lAccountID = moPortalInfo.oLogInInfo.lAddressID;
                    if (moPortalInfo.oLogInInfo.lContactID > 0)
                    {
                        lAccountType = 1050;
                        lAccountID = moPortalInfo.oLogInInfo.lContactID;
                    }
                    DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdCMSUsersPassword",
                                            "TwoFactorAuthenticationState=" + ((int)TwoFactorAuthenticationMethods.wfEnumTwoFactorAuthenticationState.Activated).ToString(),
                                            "CMSAccount=" + lAccountID.ToString() +
                                            " AND CMSAccountType=" + lAccountType.ToString());
                }

                // All four pending parameters are cleared only after a successful direct login. On
                // failure they stay set, so the next draw shows the code entry again.
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_Required", 0);
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_AddressID", 0);
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_CustomerID", 0);
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_ContactID", 0);
            }
            else
            {
                // A failed direct login sets the generic error result read by bDraw and sends the
                // user to TargetPageError.
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLogin",  "Result", "-1");

                moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageError", 0);
            }

            // Password age check. PwdExipreTargetPage replaces the target page only when it is
            // non-zero and the age is strictly greater than the limit: with PwdExipreDays 90, an
            // age of 91 redirects and an age of 90 does not.
            if (bLoginWasSuccessful && lPwdExipreDays > 0)
            {
                int lAge = LogInFunctions.glGetPasswordAge(moPortalInfo);
                if (lAge > lPwdExipreDays)
                {
                    if (oProps.get_lProp("PwdExipreTargetPage", 0) != 0)
                        moPortalInfo.lTargetPage = oProps.get_lProp("PwdExipreTargetPage", 0);
                }
            }

            return bRedirectToPage(bRedirect, moPortalInfo.lTargetPage);
        }
        else
        {
            // iError and dReleaseTime are passed by reference so gbLogin can report them. An
            // iError of 1 selects the lock message with a release time; any other failure gets the
            // generic error.
            int iError = 0;
            DateTime dReleaseTime = DateTime.Now;
            if (LogInFunctions.gbLogin(moPortalInfo,sLogin,sPWD,uLoginParams, ref iError, ref dReleaseTime))
            {
                int lLoginSuccessPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "LoginSucessPage");
                if (lLoginSuccessPage != 0)
                {
                    lTargetPageSuccess = lLoginSuccessPage;
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "LoginSucessPage", 0);
                }
                moPortalInfo.lTargetPage = lTargetPageSuccess;

                if (oProps.get_bProp("ChangeLanguage", false))
                    mbChangeLanguage();
                     
                bLoginWasSuccessful = true;
            } 
            else
            {
                if (iError == 1)
                {
                    // The release time is formatted into the lock entry that bDraw splits on '_'.
                    // The format contains no underscore, so the split yields exactly two parts.
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLocked",  "Result", "-1" + "_" + dReleaseTime.ToString("dd.MM.yyyy hh.mm.ss"));
                }
                else 
                {
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLogin",  "Result", "-1");
                }
                moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageError", 0);
            }

            if (bLoginWasSuccessful && lPwdExipreDays > 0)
            {
                int lAge = LogInFunctions.glGetPasswordAge(moPortalInfo);
                if (lAge > lPwdExipreDays)
                {
                    if (oProps.get_lProp("PwdExipreTargetPage", 0) != 0)
                        moPortalInfo.lTargetPage = oProps.get_lProp("PwdExipreTargetPage", 0);
                }
            }


            //Logins, die in bestimmten Kundengruppen geschehen, kicken
            String sInactiveCustomerGroups = oProps.get_sProp("InactiveCustomerGroups", "");
            // Skipped when the login has no customer ID, so such logins pass both customer-group
            // checks. The code treats an InStr result above 0 as found.
            if (bLoginWasSuccessful && sInactiveCustomerGroups.Length > 0 && moPortalInfo.oLogInInfo.lCustomerID !=0)
            {
                String sCustomerGroup = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + moPortalInfo.oLogInInfo.lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (StringFunctions.InStr(-1, ";" + sInactiveCustomerGroups + ";", ";" + sCustomerGroup + ";", true) > 0)
                {
                    //Fehler
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLogin",  "Result", "-1");
                    moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageError", 0);
                    LogInFunctions.gbLogout(moPortalInfo);
                    bLoginWasSuccessful = false;
                }
            }
            // For the allowed list, an InStr result below 1 means the customer group is not
            // listed, and the login is rejected.
            String sAllowedCustomerGroups = oProps.get_sProp("AllowedCustomerGroups", "");
            if (bLoginWasSuccessful && sAllowedCustomerGroups.Length > 0 && moPortalInfo.oLogInInfo.lCustomerID != 0)
            {
                String sCustomerGroup = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + moPortalInfo.oLogInInfo.lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (StringFunctions.InStr(-1, ";" + sAllowedCustomerGroups + ";", ";" + sCustomerGroup + ";", true) < 1)
                {
                    //Fehler
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLogin",  "Result", "-1");
                    moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageError", 0);
                    LogInFunctions.gbLogout(moPortalInfo);
                    bLoginWasSuccessful = false;
                }
            }
            //Logins, die in bestimmten Vertretergruppen geschehen, kicken
            String sInactiveRepresentativeGroups = oProps.get_sProp("InactiveRepresentativeGroups", "");
            // The representative checks mirror the customer checks, using tdRepresentatives and
            // lRepresentativeID; logins without a representative ID skip them.
            if (bLoginWasSuccessful && sInactiveRepresentativeGroups.Length > 0 && moPortalInfo.oLogInInfo.lRepresentativeID != 0)
            {
                String sRepresentativeGroup = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "RepresentativeGroup", "tdRepresentatives", "RepresentativeID=" + moPortalInfo.oLogInInfo.lRepresentativeID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (StringFunctions.InStr(-1, ";" + sInactiveRepresentativeGroups + ";", ";" + sRepresentativeGroup + ";", true) > 0)
                {
                    //Fehler
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLogin",  "Result", "-1");
                    moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageError", 0);
                    LogInFunctions.gbLogout(moPortalInfo);
                    bLoginWasSuccessful = false;
                }
            }
            String sAllowedRepresentativeGroups = oProps.get_sProp("AllowedRepresentativeGroups", "");
            if (bLoginWasSuccessful && sAllowedRepresentativeGroups.Length > 0 && moPortalInfo.oLogInInfo.lRepresentativeID != 0)
            {
                String sRepresentativeGroup = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "RepresentativeGroup", "tdRepresentatives", "RepresentativeID=" + moPortalInfo.oLogInInfo.lRepresentativeID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (StringFunctions.InStr(-1, ";" + sAllowedRepresentativeGroups + ";", ";" + sRepresentativeGroup + ";", true) < 1)
                {
                    //Fehler
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLogin",  "Result", "-1");
                    moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageError", 0);
                    LogInFunctions.gbLogout(moPortalInfo);
                    bLoginWasSuccessful = false;
                }
            }

            // OnlyAllowRepresentatives rejects any login whose representative ID is not positive.
            if (bLoginWasSuccessful && oProps.get_bProp("OnlyAllowRepresentatives", false))
            {
                if (!(moPortalInfo.oLogInInfo.lRepresentativeID > 0))
                {
                    //Fehler
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ElementLogin",  "Result", "-1");
                    moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageError", 0);
                    LogInFunctions.gbLogout(moPortalInfo);
                    bLoginWasSuccessful = false;
                }
            }

            // The user's permission groups are wrapped in semicolons before the search. For
            // example, "3;12" becomes ";3;12;", and group 2 searched as ";2;" is not found, so the
            // user is logged out and sent to PermissionFailedTargetPage. This rejection sets no
            // session error result.
            int lPermissionGroup = oProps.get_lProp("PermissionGroup", 0);
            if (bLoginWasSuccessful && lPermissionGroup !=0)
            {
                String sPermissions = ";" + lPermissionGroup.ToString() + ";";
                String sUserPermissions = ";" + moPortalInfo.oLogInInfo.sPermissionGroups + ";";

                if (StringFunctions.InStr(-1, sUserPermissions, sPermissions, true) < 1)
                {
                    moPortalInfo.lTargetPage = oProps.get_lProp("PermissionFailedTargetPage", 0);
                    LogInFunctions.gbLogout(moPortalInfo);
                    bLoginWasSuccessful = false;
                }
            }

            // When a second factor is needed, the IDs and the -1 flag are stored and the user is
            // logged out again. The user stays logged out until the two-factor branch logs them in
            // directly with these IDs.
            if (bLoginWasSuccessful && moPortalInfo.oLogInInfo.bLoggedIn)
            {
                if (mbIsTwoFactorAuthenticationActive(moPortalInfo))
                {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_Required", -1);
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_AddressID", moPortalInfo.oLogInInfo.lAddressID.ToString());
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_CustomerID", moPortalInfo.oLogInInfo.lCustomerID.ToString());
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "TwoFactorAuthentication_" + moPortalInfo.lPortalID.ToString() + "_ContactID", moPortalInfo.oLogInInfo.lContactID.ToString());

                    // TwoFactorAuthenticationTargetPage should show this element, since only its
                    // 2FA variant posts the code back.
                    moPortalInfo.lTargetPage = oProps.get_lProp("TwoFactorAuthenticationTargetPage", 0);

                    LogInFunctions.gbLogout(moPortalInfo);
                    bLoginWasSuccessful = false;
                }
            }

            // The stay-logged-in cookie is saved only if the user is still logged in after all
            // checks. Rejected logins and logins waiting for two-factor get no cookie. The cookie
            // is saved with the login, the password, the element ID and LoginCookieExpireDays.
            if (moPortalInfo.oLogInInfo.bLoggedIn)
            {
                if (bStayLoggedIn)
                {
                    Toolfunctions.gbSaveLoginParamsCookie(moPortalInfo, sLogin, sPWD, mlElementID, lLoginCookieExpireDays);
                }
            }

            // The after-event fires on every password-branch post, successful or not, with the
            // portal info and this element as arguments. It fires before the redirect link is set
            // from lTargetPage.
            DynamicObject oArgs = new DynamicObject();
            oArgs.set_Prop("PortalInfo", moPortalInfo);
            oArgs.set_Prop("Element", this);
            SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "LoginElement", "", oArgs);            

            return bRedirectToPage(bRedirect, moPortalInfo.lTargetPage);
        }
    } 
    
    /// <summary>
    /// Gives a new element a default ErrText through a translatable element text. Without it, bDraw
    /// would show no message after a failed login, because it omits empty texts.
    /// </summary>
    public override bool bOnInsertNewElement(ClientInfo oClientInfo)
    {
        EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ErrText", "Fehler bei der Anmeldung");
        return true;
    }
    
    /// <summary>
    /// The contact's language is used first, falling back to the address language; the method
    /// returns early when both are empty. The language changes only when it differs from the
    /// current one and AllowedLanguages is empty or contains it. The result is applied to the
    /// portal and also saved as the "SetLanguage" parameter.
    /// </summary>
    private void mbChangeLanguage()
    {
        int lContactID;
        int lAddressID;
        string sContactLang;
        bool bChangeLang = false;

        lContactID = moPortalInfo.oLogInInfo.lContactID;
        lAddressID = moPortalInfo.oLogInInfo.lAddressID;
        sContactLang = "";

        if (lContactID != 0)
            sContactLang = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "Language", "tdContacts", "ContactID=" + lContactID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (sContactLang.bIsNullOrEmpty())
            sContactLang = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "Language", "tdAddresses", "AddressID=" + lAddressID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

        if (sContactLang.bIsNullOrEmpty())
            return;

        if (sContactLang != moPortalInfo.sLanguage)
        {
            string sAllowedLanguages = oProps.get_sProp("AllowedLanguages", "");
            // Semicolon wrapping matches whole entries: an AllowedLanguages of "de;en" becomes
            // ";de;en;", and "en" is searched as ";en;".
            if (sAllowedLanguages.bIsNullOrEmpty())
                bChangeLang = true;
            else if (StringFunctions.InStr(-1, ";" + sAllowedLanguages + ";", ";" + sContactLang + ";", false) != 0)
                bChangeLang = true;

        }
        if (bChangeLang)
        {
            moPortalInfo.SetLanguage(sContactLang);

            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SetLanguage", sContactLang);
        }
    }

    /// <summary>
    /// True when gbUseTwoFactorAuthentication reports two-factor for the user, or when the element
    /// enforces it for all users and the stored state is anything other than Activated. The checks
    /// use moPortalInfo rather than the oPortalInfo argument.
    /// </summary>
    private bool mbIsTwoFactorAuthenticationActive(PortalInfo oPortalInfo)
    {
        return TwoFactorAuthenticationMethods.gbUseTwoFactorAuthentication(moPortalInfo) ||
             (oProps.get_bProp("TwoFactorAuthenticationForAllUsers", false) &&
                TwoFactorAuthenticationMethods.glGetTwoFactorAuthenticationState(moPortalInfo) != TwoFactorAuthenticationMethods.wfEnumTwoFactorAuthenticationState.Activated);
    }
}}
