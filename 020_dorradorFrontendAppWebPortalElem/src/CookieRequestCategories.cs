/*
 * Renders a cookie-consent form with one checkbox per cookie category and handles its post to
 * store the chosen categories. bDraw reads the element properties and emits a post form whose
 * action URL carries wfCookiePolicy set to Details, so the submit comes back into bExecuteCmd on
 * the Details branch. Each checkbox is pre-checked when the current policy is Details and the
 * stored details string contains that category's digit, with "0" standing for the "all" box.
 * bExecuteCmd turns the posted checkboxes into a dash-joined digit list, such as "1-3-0", and
 * passes it to Toolfunctions.gbSaveCookiePolicy; for any other policy value it saves just the
 * policy number.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
	/// <summary>
	/// Portal element that draws the category selection form and, as a command, saves what the user
	/// selected.
	/// </summary>
	public class CookieRequestCategories : WPElement
    {
        
        #region "Standardmethoden"
        
        /// <summary>
        /// Builds the whole form into osHTML and returns false only when the element properties
        /// cannot be read.
        /// </summary>
        public  override bool bDraw(FastString osHTML)
        {


            // Properties must be loaded first because every format, flag and label below comes
            // from oProps.
            if (!this.bReadProps())
                return false;


            string sTextFormat;
            string sRadiobuttonFormat;
            string sButtonFormat;
            string sFormFormat;
            string sCategoriesFormat;
            string sMainFormat;

            string sTextAllCategories;
            string sTextCategory1;
            string sTextCategory2;
            string sTextCategory3;
            string sTextCategory4;
            string sTextCategory5;
            string sTexttSave;

            bool bWithoutPageReload = oProps.get_bProp("WithoutPageReload");
            string sCookieBannerContainerName = oProps.get_sProp("CookieBannerContainerName");
            

            // Each CSS class value prefers the "...Ext" property and falls back to the matching
            // "Class..." property only when the first one is null or empty.
            sTextFormat = oProps.get_sProp("WPFormatTextExt");
            if (String.IsNullOrEmpty(sTextFormat))
                sTextFormat = oProps.get_sProp("ClassText");

            sRadiobuttonFormat = oProps.get_sProp("WPFormatCheckboxExt");
            if (String.IsNullOrEmpty(sRadiobuttonFormat))
                sRadiobuttonFormat = oProps.get_sProp("ClassCheckbox");

            sButtonFormat = oProps.get_sProp("WPFormatButtonExt");
            if (String.IsNullOrEmpty(sButtonFormat))
                sButtonFormat = oProps.get_sProp("ClassButton");

            sFormFormat = oProps.get_sProp("WPFormatFormExt");
            if (String.IsNullOrEmpty(sFormFormat))
                sFormFormat = oProps.get_sProp("ClassForm");

            sCategoriesFormat= oProps.get_sProp("WPFormatCategoriesExt");
            if (String.IsNullOrEmpty(sCategoriesFormat))
                sCategoriesFormat = oProps.get_sProp("ClassCategories");

            sMainFormat = oProps.get_sProp("WPFormatMainExt");
            if (String.IsNullOrEmpty(sMainFormat))
                sMainFormat = oProps.get_sProp("ClassMain");


            // Labels come from the element's short texts; a null, empty or whitespace-only text
            // falls back to a German default passed through the dictionary translation for the
            // portal language.
            sTextAllCategories = this.gsGetShortText("AllCategories");
            if (String.IsNullOrWhiteSpace(sTextAllCategories))
                sTextAllCategories = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Alle", moPortalInfo.sLanguage);

            sTextCategory1 = this.gsGetShortText("Category1");
            if (String.IsNullOrWhiteSpace(sTextCategory1))
                sTextCategory1 = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Kategorie 1", moPortalInfo.sLanguage);
            
            sTextCategory2 = this.gsGetShortText("Category2");
            if (String.IsNullOrWhiteSpace(sTextCategory2))
                sTextCategory2 = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Kategorie 2", moPortalInfo.sLanguage);
            
            sTextCategory3 = this.gsGetShortText("Category3");
            if (String.IsNullOrWhiteSpace(sTextCategory3))
                sTextCategory3 = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Kategorie 3", moPortalInfo.sLanguage);
            
            sTextCategory4 = this.gsGetShortText("Category4");
            if (String.IsNullOrWhiteSpace(sTextCategory4))
                sTextCategory4 = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Kategorie 4", moPortalInfo.sLanguage);
            
            sTextCategory5 = this.gsGetShortText("Category5");
            if (String.IsNullOrWhiteSpace(sTextCategory5))
                sTextCategory5 = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Kategorie 5", moPortalInfo.sLanguage);


            // The save button caption is the element text "CmdSave", with a translated "Speichern"
            // as the fallback when it is empty.
            sTexttSave = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSave", false);
            if (Extensions.bIsNullOrEmpty(sTexttSave))
                sTexttSave = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Speichern", moPortalInfo.sLanguage);
            


            // The outer div's id is the element name, which is also the prefix of every checkbox
            // id below, so the script for the "all" box can find them.
            osHTML.bAppend("<div id=\"" + this.sElementName + "\" ");
            if (!String.IsNullOrWhiteSpace(sMainFormat))
                osHTML.bAppend(" class=\"" + sMainFormat + "\" ");
            osHTML.bAppend(">");


            // Posting to the current page with wfCookiePolicy set to the Details value and this
            // element's ID routes the submit to bExecuteCmd, which then takes its Details branch
            // and reads the checkbox fields by name.
            string sActionURL= Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false, "wfCookiePolicy=" + (Int32)wfCookiePolicy.Details, this.lElementID);
            osHTML.bAppend("<form method=\"post\"  " + (String.IsNullOrEmpty(sFormFormat) ? "" : " class=\"" + sFormFormat + "\" ") +  " action=\"" + sActionURL + "\">");

            //"Alle"
            bool bShowAllCategories = oProps.get_bProp("ShowAllCategories");
            // The "all" checkbox is optional and is drawn only when the ShowAllCategories property
            // is set.
            if (bShowAllCategories)
            {
                // Registers the script include before the onclick handler that calls
                // gSetAllCookieCategories is written.
                moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");

                osHTML.bAppend("<div class=\"" + sCategoriesFormat + "\">");
                
                osHTML.bAppend("<input type=\"checkbox\" id=\"" + this.sElementName + "_allcategories\" name=\"AllCategories\" ");
                if (!String.IsNullOrWhiteSpace(sRadiobuttonFormat))
                    osHTML.bAppend(" class=\""+ sRadiobuttonFormat + "\" ");
                
                // The handler gets the id of the "all" box and the element name, which is the
                // shared prefix of the category checkbox ids.
                osHTML.bAppend(" onclick=\"gSetAllCookieCategories('" + this.sElementName + "_allcategories','" + this.sElementName + "');\" ");

                // The check is a substring test on the stored details, so with details "1-3-0" the
                // "all" box, category 1 and category 3 start checked.
                if (moPortalInfo.lCookiePolicy == wfCookiePolicy.Details && moPortalInfo.sCookiePolicyDetails.Contains("0"))
                {
                    osHTML.bAppend(" checked");
                }
                osHTML.bAppend(">");
                
                osHTML.bAppend("<label for=\"" + this.sElementName + "_allcategories\" ");
                if (!String.IsNullOrWhiteSpace(sTextFormat))
                    osHTML.bAppend(" class=\"" + sTextFormat + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sTextAllCategories);
                osHTML.bAppend("</label>");

                osHTML.bAppend("</div>");       //Categories
            }

            // Category 1 is drawn unconditionally; categories 2 to 5 each depend on their own Show
            // property.
            osHTML.bAppend("<div class=\"" + sCategoriesFormat + "\">");
            osHTML.bAppend("<input type=\"checkbox\" id=\"" + this.sElementName + "_category1\" name=\"Category1\" ");
            if (!String.IsNullOrWhiteSpace(sRadiobuttonFormat))
                osHTML.bAppend(" class=\"" + sRadiobuttonFormat + "\" ");
			
			// Only a Details policy pre-checks boxes; with any other policy value every box starts
			// unchecked.
			if (moPortalInfo.lCookiePolicy == wfCookiePolicy.Details && moPortalInfo.sCookiePolicyDetails.Contains("1"))
			{
                osHTML.bAppend(" checked");
			}
			
			osHTML.bAppend(">");
            
            osHTML.bAppend("<label for=\"" + this.sElementName + "_category1\" ");
            if (!String.IsNullOrWhiteSpace(sTextFormat))
                osHTML.bAppend(" class=\"" + sTextFormat + "\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(sTextCategory1);
            osHTML.bAppend("</label>");
            osHTML.bAppend("</div>");

            

            // Category 2 is shown only when ShowCategory2 is set; the same pattern repeats for
            // categories 3, 4 and 5.
            bool bShowCategory2 = oProps.get_bProp("ShowCategory2");
            if (bShowCategory2)
            {
                osHTML.bAppend("<div class=\"" + sCategoriesFormat + "\">");
                osHTML.bAppend("<input type=\"checkbox\" id=\"" + this.sElementName + "_category2\" name=\"Category2\" ");
                if (!String.IsNullOrWhiteSpace(sRadiobuttonFormat))
                    osHTML.bAppend(" class=\"" + sRadiobuttonFormat + "\" ");
				
				if (moPortalInfo.lCookiePolicy == wfCookiePolicy.Details && moPortalInfo.sCookiePolicyDetails.Contains("2"))
				{
                    osHTML.bAppend(" checked");
				}
				
				osHTML.bAppend(">");
                
                osHTML.bAppend("<label for=\"" + this.sElementName + "_category2\" ");
                if (!String.IsNullOrWhiteSpace(sTextFormat))
                    osHTML.bAppend(" class=\"" + sTextFormat + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sTextCategory2);
                osHTML.bAppend("</label>");
                osHTML.bAppend("</div>");
            }

            bool bShowCategory3 = oProps.get_bProp("ShowCategory3");
            if (bShowCategory3)
            {
                osHTML.bAppend("<div class=\"" + sCategoriesFormat + "\">");
                osHTML.bAppend("<input type=\"checkbox\" id=\"" + this.sElementName + "_category3\" name=\"Category3\" ");
                if (!String.IsNullOrWhiteSpace(sRadiobuttonFormat))
                    osHTML.bAppend(" class=\"" + sRadiobuttonFormat + "\" ");
				
				if (moPortalInfo.lCookiePolicy == wfCookiePolicy.Details && moPortalInfo.sCookiePolicyDetails.Contains("3"))
				{
                    osHTML.bAppend(" checked");
				}
				
				osHTML.bAppend(">");
                
                osHTML.bAppend("<label for=\"" + this.sElementName + "_category3\" ");
                if (!String.IsNullOrWhiteSpace(sTextFormat))
                    osHTML.bAppend(" class=\"" + sTextFormat + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sTextCategory3);
                osHTML.bAppend("</label>");
                osHTML.bAppend("</div>");
            }

            bool bShowCategory4 = oProps.get_bProp("ShowCategory4");
            if (bShowCategory4)
            {
                osHTML.bAppend("<div class=\"" + sCategoriesFormat + "\">");
                osHTML.bAppend("<input type=\"checkbox\" id=\"" + this.sElementName + "_category4\" name=\"Category4\" ");
                if (!String.IsNullOrWhiteSpace(sRadiobuttonFormat))
                    osHTML.bAppend(" class=\"" + sRadiobuttonFormat + "\" ");
				
				if (moPortalInfo.lCookiePolicy == wfCookiePolicy.Details && moPortalInfo.sCookiePolicyDetails.Contains("4"))
				{
                    osHTML.bAppend(" checked");
				}
				
				osHTML.bAppend(">");
                
                osHTML.bAppend("<label for=\"" + this.sElementName + "_category4\" ");
                if (!String.IsNullOrWhiteSpace(sTextFormat))
                    osHTML.bAppend(" class=\"" + sTextFormat + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sTextCategory4);
                osHTML.bAppend("</label>");
                osHTML.bAppend("</div>");
            }


            bool bShowCategory5 = oProps.get_bProp("ShowCategory5");
            if (bShowCategory5)
            {
                osHTML.bAppend("<div class=\"" + sCategoriesFormat + "\">");
                osHTML.bAppend("<input type=\"checkbox\" id=\"" + this.sElementName + "_category5\" name=\"Category5\" ");
                if (!String.IsNullOrWhiteSpace(sRadiobuttonFormat))
                    osHTML.bAppend(" class=\"" + sRadiobuttonFormat + "\" ");
				
				if (moPortalInfo.lCookiePolicy == wfCookiePolicy.Details && moPortalInfo.sCookiePolicyDetails.Contains("5"))
				{
                    osHTML.bAppend(" checked");
				}
				
				osHTML.bAppend(">");
                
                osHTML.bAppend("<label for=\"" + this.sElementName + "_category5\" ");
                if (!String.IsNullOrWhiteSpace(sTextFormat))
                    osHTML.bAppend(" class=\"" + sTextFormat + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sTextCategory5);
                osHTML.bAppend("</label>");
                osHTML.bAppend("</div>");
            }


            // The submit button id includes the element ID, so two instances of this element on
            // one page get different ids.
            string sSubmitID = "frm_submit_" + this.lElementID.ToString();


            //Buttons
            osHTML.bAppend("<input type=\"submit\" ");
            if (!String.IsNullOrEmpty(sButtonFormat)) osHTML.bAppend(" class=\"" + sButtonFormat + "\" ");
            osHTML.bAppend(" value=\"" + sTexttSave + "\" ");
            osHTML.bAppend(" id=\"" + sSubmitID + "\" ");
            osHTML.bAppend(">");

            // Closes the form before the outer div, keeping the nesting opened above.
            osHTML.bAppend("</form>");

            osHTML.bAppend("</div>");   //Main

            return true;
        }
		
		/// <summary>
		/// Handles the form post, rebuilding the category list from the request and saving it
		/// together with the policy; returns the save result, or true when cookies are not in use.
		/// </summary>
		public override bool bExecuteCmd()
        {
        
            if (!moPortalInfo.bUseCookies) 
                return true;          //Die cookies werden hier nur geändert, nicht angelegt. Falls keine Cookies verwendet werden dürfen, brauchen wir das auch nicht tun

                    
            // Local copy of the element properties; the Details branch below reads only the
            // request form and portal parameters.
            DynamicObject oProps = this.oProps;

            // The policy number comes from the portal parameter set in the form's action URL.
            if(Toolfunctions.glGetWebPortalParam(moPortalInfo, "wfCookiePolicy") == (int)(wfCookiePolicy.Details))
            {			
                string sCategories = "";
                
                // An unchecked checkbox is not sent at all, and a checked one without a value
                // attribute sends "on", so a missing field or any other value counts as not
                // selected.
                if (Extensions.bIsNotNullOrEmpty(moPortalInfo.oRequest.Form["Category1"]) && moPortalInfo.oRequest.Form["Category1"] =="on") 
                {
                    sCategories = "1";
                }

                if(Extensions.bIsNotNullOrEmpty(moPortalInfo.oRequest.Form["Category2"]) && moPortalInfo.oRequest.Form["Category2"] =="on") 
                {
                    // A dash is added only between entries, so categories 2 and 4 alone give "2-4"
                    // and category 1 alone gives "1".
                    if (Extensions.bIsNotNullOrEmpty(sCategories))
                    {
                        sCategories = sCategories + "-2";
                    }
                    else 
                        sCategories = "2";
                }
                
                if(Extensions.bIsNotNullOrEmpty(moPortalInfo.oRequest.Form["Category3"]) && moPortalInfo.oRequest.Form["Category3"] =="on") 
                {
                    if (Extensions.bIsNotNullOrEmpty(sCategories))
                    {
                        sCategories = sCategories + "-3";
                    }
                    else 
                        sCategories = "3";
                }

                if(Extensions.bIsNotNullOrEmpty(moPortalInfo.oRequest.Form["Category4"]) && moPortalInfo.oRequest.Form["Category4"] =="on") 
                {
                    if (Extensions.bIsNotNullOrEmpty(sCategories))
                    {
                        sCategories = sCategories + "-4";
                    }
                    else 
                        sCategories = "4";
                }

                if(Extensions.bIsNotNullOrEmpty(moPortalInfo.oRequest.Form["Category5"]) && moPortalInfo.oRequest.Form["Category5"] =="on") 
                {
                    if (Extensions.bIsNotNullOrEmpty(sCategories))
                    {
                        sCategories = sCategories + "-5";
                    }
                    else 
                        sCategories = "5";
                }

                // "0" is appended only after at least one numbered category; with 1 and 3 checked
                // plus "all" the result is "1-3-0", while "all" with nothing else leaves the list
                // empty.
                if(Extensions.bIsNotNullOrEmpty(moPortalInfo.oRequest.Form["AllCategories"]) && moPortalInfo.oRequest.Form["AllCategories"] =="on") 
                {
                    if (Extensions.bIsNotNullOrEmpty(sCategories))
                    {
                        sCategories = sCategories + "-0";
                    }
                }
                    

                // Saves the Details policy together with the dash-joined list, which bDraw later
                // searches digit by digit to pre-check the boxes.
                return Toolfunctions.gbSaveCookiePolicy(  moPortalInfo, DataTypeFunctions.glCInt((Int32) wfCookiePolicy.Details) ,sCategories);
                    
            }
            else 
            {
                // For any other policy value no category list is built; the parameter string is
                // converted with glCInt and saved on its own.
                string sWFCookiePolicy= Toolfunctions.gsGetWebPortalParam(moPortalInfo, "wfCookiePolicy");
            
                return Toolfunctions.gbSaveCookiePolicy(  moPortalInfo, DataTypeFunctions.glCInt(sWFCookiePolicy));
            }


        }
        #endregion
        
    }
}
