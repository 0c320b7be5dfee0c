/*
 * Adds a Facebook login button and turns the Facebook login state into a portal login or logout.
 * bDraw writes the button plus script that loads the Facebook JS SDK, reads the login status and,
 * once the user is connected, fetches profile fields with FB.api and redirects to the success page
 * with Type=FBLogin and those fields in the query string; if the portal user is logged in but
 * Facebook is not connected, it redirects with Type=FBLogout instead. bExecuteCmd handles both
 * redirects: it logs in by e-mail, creating an address and CMS user first when none exists, and
 * picks the target page from element properties. The client value FBLoginFailed, set on failure
 * and cleared on success or logout, stops the automatic status check so a failed login is not
 * retried on every page load.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using System;
using System.Collections.Generic;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
	#region "Facebook"

	/// <summary>
	/// Portal element combining the Facebook login button, its client script and the server-side
	/// login handling.
	/// </summary>
	public class FBLogin : WPElement
    {

        #region "Standardmethoden"

        /// <summary>
        /// Writes the login button and its script into osHTML; without an App ID it draws nothing,
        /// or an edit-mode hint.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!this.bReadProps()) return false;

            string sAppID, sButtonSize;
            int lSuccessPage;

            DynamicObject oProps = this.oProps;
            // A SuccessPage of 0 falls back to the current page, so the redirect links always
            // target a real page.
            lSuccessPage = oProps.get_lProp("SuccessPage");
            if (lSuccessPage == 0) lSuccessPage = this.moPage.lCurrentPageID;
            sButtonSize = oProps.get_sProp("ButtonSize");
            sAppID = oProps.get_sProp("AppID");

            // Returning true with no output keeps the page rendering when the element is not yet
            // configured.
            if (string.IsNullOrEmpty(sAppID))
            {
                if (this.moPortalInfo.bInEditMode)
                    osHTML.bAppend("Facebook-Login: Bitte geben Sie eine App-ID an");

                return true;
            }
            // Set by a failed login in bExecuteCmd and read here to suppress the automatic status
            // check below.
            bool bLoginFailed = DataTypeFunctions.gbCBool(ClientValues.glGetClientValue(moPortalInfo.oClientInfo, "FBLoginFailed"));

            // HTML-Fragment für den Facebook-Login (zuzgl. JS-Code)

            osHTML.bAppend("<fb:login-button scope='public_profile,email'");
            // checkLoginState, defined later in the same script, runs after the user interacts
            // with the button.
            osHTML.bAppend(" onlogin='checkLoginState();' ");
            osHTML.bAppend(" auto_logout_link='true' ");
            osHTML.bAppend(" size='" + sButtonSize + "' ");
            osHTML.bAppend(" ></fb:login-button>");

            // fbAsyncInit is called by the SDK once it has loaded, so FB.init and the first status
            // check cannot run before the SDK exists.
            osHTML.bAppend("<script>");
            osHTML.bAppend("window.fbAsyncInit = function() {");
            // FB sdk initialisieren.
            // Dafür wird die Facebook-App ID gebraucht, die für die frontendApp festgelegt wurde und es soll ein cookie fuer den Server gespeichert werden.
            osHTML.bAppend(" FB.init({ ");
            osHTML.bAppend(" appId : '" + sAppID + "', ");
            osHTML.bAppend(" cookie : true, ");
            osHTML.bAppend(" xfbml : true, ");
            osHTML.bAppend("version: 'v2.1' ");
            osHTML.bAppend("});");

            // The automatic check runs only for a portal user who is not logged in and has no
            // recorded failure; otherwise a connected Facebook session would redirect to
            // Type=FBLogin again on every load.
            if (!moPortalInfo.oLogInInfo.bLoggedIn && !bLoginFailed)
            {
                osHTML.bAppend(" FB.getLoginStatus(function(response) { ");
                osHTML.bAppend(" statusChangeCallback(response); ");
                osHTML.bAppend(" }); ");
            }


            osHTML.bAppend(" };");

            // Standard SDK loader: it inserts the sdk.js script tag before the first script
            // element, and does nothing if an element with id facebook-jssdk already exists.
            osHTML.bAppend(" (function(d, s, id) { ");
            osHTML.bAppend(" var js, fjs = d.getElementsByTagName(s)[0]; ");
            osHTML.bAppend(" if (d.getElementById(id)) return; ");
            osHTML.bAppend(" js = d.createElement(s); js.id = id; ");
            osHTML.bAppend(" js.src = '//connect.facebook.net/de_DE/sdk.js'; ");
            osHTML.bAppend(" fjs.parentNode.insertBefore(js, fjs); ");
            osHTML.bAppend(" }(document, 'script', 'facebook-jssdk')); ");

            // Die angemeldeten Facebook-Nutzer werden als angemeldet auf der Website betrachtet. 
            //Nicht angemeldete Nutzer von Facebook werden bei der frontendApp abgemeldet
            osHTML.bAppend(" function statusChangeCallback(response) { ");
            osHTML.bAppend(" if (response.status === 'connected') { ");
            osHTML.bAppend(" wfDoFacebookLogin(); ");
            osHTML.bAppend(" } ");
            // The logout branch is emitted only for a portal user who is logged in, so an
            // anonymous visitor without a Facebook session is not redirected.
            if (moPortalInfo.oLogInInfo.bLoggedIn)
            {
                osHTML.bAppend(" else { ");
                osHTML.bAppend(" wfDoFacebookLogout(); ");
                osHTML.bAppend(" } ");
            }
            osHTML.bAppend(" } ");

            osHTML.bAppend(" function checkLoginState() { ");
            osHTML.bAppend(" FB.getLoginStatus(function(response) { ");
            osHTML.bAppend(" statusChangeCallback(response); ");
            osHTML.bAppend(" }); ");
            osHTML.bAppend(" } ");

            osHTML.bAppend(" function wfDoFacebookLogin() { ");
            // The profile fields from FB.api are appended to the link as email, firstname,
            // lastname, gender and name, the query keys bExecuteCmd reads back.
            osHTML.bAppend(" FB.api('/me?fields=email,first_name,last_name,gender,name', function(response) { ");
            // The link carries Type=FBLogin and this element's ID, so the reload reaches this
            // element's bExecuteCmd.
            string sReloadPageLink = Links.gsGetPageLink(this.moPortalInfo, lSuccessPage, 0, false, "Type=FBLogin", this.lElementID);
            osHTML.bAppend(" var _url='" + sReloadPageLink + "'; ");
            osHTML.bAppend(" _url = _url + '&email=' + response.email; ");
            osHTML.bAppend(" _url = _url + '&firstname=' + response.first_name; ");
            osHTML.bAppend(" _url = _url + '&lastname=' + response.last_name; ");
            osHTML.bAppend(" _url = _url + '&gender=' + response.gender; ");
            osHTML.bAppend(" _url = _url + '&name=' + response.name; ");
            osHTML.bAppend(" window.location=_url; ");
            osHTML.bAppend(" }); ");
            osHTML.bAppend(" } ");


            osHTML.bAppend(" function wfDoFacebookLogout() { ");
            // Logout uses the same success page, marked with Type=FBLogout.
            string sLogoutReloadPageLink = Links.gsGetPageLink(this.moPortalInfo, lSuccessPage, 0, false, "Type=FBLogout", this.lElementID);
            osHTML.bAppend(" var _url='" + sLogoutReloadPageLink + "'; ");
            osHTML.bAppend(" window.location=_url; ");
            osHTML.bAppend(" } ");

            osHTML.bAppend("</script>");

            return true;
        }

        /// <summary>
        /// Handles the reload started by the client script, based on the Type parameter; it always
        /// returns true once properties are read, and reports failures through the error page, the
        /// FBLoginFailed value and an error message.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!this.bReadProps()) return false;

            string sType = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "Type");


            // FB.login()
            // einloggen bei fa mit symail und alternativ mit fb
            if (sType == "FBLogin")
            {
                // Profile data arrives in the query string built by wfDoFacebookLogin.
                string sEMail = this.moPortalInfo.oRequest.QueryString["email"];
                string sFirstName = this.moPortalInfo.oRequest.QueryString["firstname"];
                string sLastName = this.moPortalInfo.oRequest.QueryString["lastname"];
                string sGender = this.moPortalInfo.oRequest.QueryString["gender"];
                string sName = this.moPortalInfo.oRequest.QueryString["name"];
                int lAddressID = 0;
                bool bSuccess;
                bool bNewAddressCreated = false;

                // Logs in by e-mail only; lAddressID is filled by reference and decides the
                // routing below.
                bSuccess = LogInFunctions.gbLoginWithFacebook(moPortalInfo, sEMail, ref lAddressID);
                // A new address is created only when login failed and no address was reported at
                // all.
                if (!bSuccess && lAddressID == 0)
                {
                    // Neue Adresse anlegen
                    string sAddressGroup = this.oProps.get_sProp("AddressGroup");
                    string sAdressSource = this.oProps.get_sProp("AdressSource");
                    string sMarketingAttribute = this.oProps.get_sProp("MarketingAttribute");

                    // On a failed insert it sends the user to ErrorPage, records the failure so
                    // bDraw stops the automatic check, and stops here.
                    if (!mbCreateAddress(this.moPortalInfo, sFirstName, sLastName, sEMail, sAddressGroup, sAdressSource, sMarketingAttribute))
                    {
                        moPortalInfo.lTargetPage = this.oProps.get_lProp("ErrorPage");
                        ClientValues.gbSetClientValue(moPortalInfo.oClientInfo, "FBLoginFailed", -1);
                        moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Beim Erstellen der Adresse ist ein Fehler aufgetreten. Das Anmelden mit Hilfe von Facebook ist leider nicht möglich.", this.moPortalInfo.sLanguage));

                        return true;
                    }

                    // Remembered so a successful login can be routed to SuccessPageNewAddress.
                    bNewAddressCreated = true;

                    // Versuchen, einzuloggen (sollte jetzt gehen)
                    bSuccess = LogInFunctions.gbLoginWithFacebook(moPortalInfo, sEMail, ref lAddressID);
                }

                // Routing: lAddressID 1 goes to SuccessPage, or to SuccessPageNewAddress when the
                // address was just created; a value above 1 goes to SuccessPageMultyFound; any
                // other value leaves the target page unchanged.
                if (bSuccess)
                {
                    // nach dem Login weiterleiten

                    // Gefunden / alles gut
                    if (lAddressID == 1)
                    {
                        //gefunden, aber neue Adresse wurde angelegt --> Stern-Seite anzeigen
                        if (bNewAddressCreated)
                            moPortalInfo.lTargetPage = this.oProps.get_lProp("SuccessPageNewAddress");
                        else
                            //Weiterleitung bei gefunden
                            moPortalInfo.lTargetPage = this.oProps.get_lProp("SuccessPage");
                    }
                    else if (lAddressID > 1)
                        moPortalInfo.lTargetPage = this.oProps.get_lProp("SuccessPageMultyFound"); //Weiterleitung bei gefunden Multi

                    // Clearing the flag re-enables the automatic status check in bDraw.
                    ClientValues.gbClearClientValue(moPortalInfo.oClientInfo, "FBLoginFailed");

                    return true;
                }

                // nicht gefunden
                if (!bSuccess && lAddressID > 0)
                {
                    moPortalInfo.lTargetPage = this.oProps.get_lProp("ErrorPage");
                    ClientValues.gbSetClientValue(moPortalInfo.oClientInfo, "FBLoginFailed", -1);
                    moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Anmelden mit Hilfe von Facebook ist leider nicht möglich.", this.moPortalInfo.sLanguage));
                }
            }
            else if (sType == "FBLogout")
            {
                // Facebook hat schon auf dem Client ausgeloggt.
                if (moPortalInfo.oLogInInfo.bLoggedIn)
                    LogInFunctions.gbLogout(moPortalInfo);

                moPortalInfo.lTargetPage = this.oProps.get_lProp("SuccessPageLogout");

                ClientValues.gbClearClientValue(moPortalInfo.oClientInfo, "FBLoginFailed");
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Inserts a tdAddresses row from the Facebook profile and a linked tdCMSUsers row; returns
        /// false only when the address insert affects no rows.
        /// </summary>
        private static bool mbCreateAddress(PortalInfo oPortalInfo, string sFistName, string sLastName, string sEMail, string sAddressGroup, string sAdressSource, string sMarketingAttribute)
        {
            int lAddressID;
            string sNewAddressNumber;
            // The address number template comes from a general property; an empty value falls back
            // to "*" before gsFormatBaseNumberNew formats it.
            sNewAddressNumber = dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(oPortalInfo.oClientInfo, "Template_WebshopAddressNumber", null, 0, 0);

            if (sNewAddressNumber.bIsNullOrEmpty())
                sNewAddressNumber = "*";

            lAddressID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdAddresses");
            sNewAddressNumber = dorrador.Sys.Main.BaseNumberFormat.gsFormatBaseNumberNew(oPortalInfo.oClientInfo, sNewAddressNumber, "Addresses");

            // The field list and the value list are built in the same order and must stay aligned,
            // including the optional columns added below.
            string sSSQLFields = "AddressID, AddressNumber,CreationDate, CreationUser, EMail,NoNewsletters, CMSEntry, Name1, Name2,Matchcode";
            string sSSQLValues = lAddressID.ToString();

            // Name1 gets the last name, Name2 the first name, and Matchcode "Last, First"; strings
            // and the timestamp go through gs2Sql.
            sSSQLValues += "," + sNewAddressNumber.gs2Sql() +
                "," + DateTime.Now.gs2Sql(true) +
                "," + oPortalInfo.oClientInfo.oClientProperties.sCurrentUser.gs2Sql() +
                "," + sEMail.gs2Sql() +
                "," + 0.ToString() +
                "," + (-1).ToString() +
                "," + sLastName.gs2Sql() +
                "," + sFistName.gs2Sql() +
                "," + (sLastName + ", " + sFistName).gs2Sql();

            // Optional columns are added only when their property is non-empty, extending both
            // lists together.
            if (!string.IsNullOrEmpty(sAddressGroup))
            {
                sSSQLFields += ",AddressGroup";
                sSSQLValues += "," + sAddressGroup.gs2Sql();
            }
            if (!string.IsNullOrEmpty(sAdressSource))
            {
                sSSQLFields += ",AdressSource";
                sSSQLValues += "," + sAdressSource.gs2Sql();
            }
            if (!string.IsNullOrEmpty(sMarketingAttribute))
            {
                sSSQLFields += ",MarketingAttribute";
                sSSQLValues += "," + sMarketingAttribute.gs2Sql();
            }
            
            if (dorrador.Sys.Data.DataMethods2.glDBExecute(oPortalInfo.oClientInfo, "INSERT INTO tdAddresses (" + sSSQLFields + ") VALUES (" + sSSQLValues + ")") == 0)
                return false;

            // The CMS user row is keyed by the new address ID.
            dorrador.Sys.Data.DataMethods2.glDBExecute(oPortalInfo.oClientInfo, "INSERT INTO tdCMSUsers (CMSAccount,CMSAccountType) VALUES (" + lAddressID.ToString() + ",1000)");

            return true;
        }

        
    }

    #endregion

}
