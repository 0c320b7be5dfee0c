/*
 * Draws a cookie consent banner with decline and accept buttons, plus a details button when
 * ShowDetails is set, and applies the visitor's choice when it comes back as a command. Each
 * button carries a policy state: 1 for decline, 2 for accept and 3 for details. By default the
 * state travels in a page link as wfCookiePolicy. With WithoutPageReload set, it is passed instead
 * to a client-side gSaveCookieResponse call aimed at the AJAXTools page. bExecuteCmd reads
 * wfCookiePolicy from the web portal params. State 3 only redirects to the details page, and any
 * other state is saved with gbSaveCookiePolicy.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /**
	<summary>This class is used be the CMS to display a Cookie request element on the website.
    
    Properties for  this Class
    @ClassAccept            string   //Class to set to the accept button
    @ClassDecline           string   //Class to set to the decline button
    @ClassDetails           string   //Class to set to the details button

    @TargetPageID           integer  //TargetPage for the details button.

    </summary>
	<example></example>
	<revision version="1.0">Created.</revision>
    <revision version="3.0.5">Doc Blocks Updated 20.01.2020</revision>
	<returns cls="" type="">-</returns>
	**/
    public class CookieRequest : WPElement
    {

        public override bool bDraw(FastString osHTML)
        {
            if (!this.bReadProps()) { return false; }

            // Each class prefers the WPFormat...Ext property and falls back to the Class...
            // property when that is null or empty.
            string sClassAccept = oProps.sProp("WPFormatAcceptExt");
            if (String.IsNullOrEmpty(sClassAccept)) sClassAccept = oProps.sProp("ClassAccept");

            string sClassDecline = oProps.sProp("WPFormatDeclineExt");
            if (String.IsNullOrEmpty(sClassDecline)) sClassDecline = oProps.sProp("ClassDecline");

            string sClassDetails = oProps.sProp("WPFormatDetailsExt");
            if (String.IsNullOrEmpty(sClassDetails)) sClassDetails = oProps.sProp("ClassDetails");

            string sClassContainer = oProps.sProp("WPFormatContainerExt");
            if (String.IsNullOrEmpty(sClassContainer)) sClassContainer = oProps.sProp("ClassContainer");

            // Captions come from the element's short texts. A blank or whitespace-only caption
            // falls back to the dictionary translation of a fixed word into the portal language.
            string sTextAccept = this.gsGetShortText("Accept");
            if (string.IsNullOrWhiteSpace(sTextAccept)) sTextAccept = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Akzeptieren", moPortalInfo.sLanguage);

            string sTextDecline = this.gsGetShortText("Decline");
            if (string.IsNullOrWhiteSpace(sTextDecline)) sTextDecline = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Ablehnen", moPortalInfo.sLanguage);

            string sTextDetails = this.gsGetShortText("Details");
            if (string.IsNullOrWhiteSpace(sTextDetails)) sTextDetails = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Details", moPortalInfo.sLanguage);

            int lTargetPageID = oProps.lProp("TargetPageID");
            bool bWithoutPageReload = oProps.bProp("WithoutPageReload");
            // The banner name is passed as the third argument of every gSaveCookieResponse call.
            string sInternalCookieBannerName = oProps.sProp("CookieBannerContainerName");

            osHTML.bAppend("<div id=\"" + this.sElementName + "\" ");
            if (!string.IsNullOrWhiteSpace(sClassContainer))
                osHTML.bAppend(" class=\"" + sClassContainer + "\" ");
            osHTML.bAppend(">");

            // The AJAXTools URL is built from the web page root and ends with the portal name
            // followed by "/". The script receives it as its first argument.
            string asScriptPath = this.moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=" + moPortalInfo.sPortalName + "/";
            // The decline link reloads the current page with wfCookiePolicy=1 and this element's
            // ID.
            string sLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false, "wfCookiePolicy=1",this.lElementID);
            osHTML.bAppend("<button id=\"" + this.sElementName + "_decline\" ");
            if (!string.IsNullOrWhiteSpace(sClassDecline))
                osHTML.bAppend(" class=\"" + sClassDecline + "\" ");
            if (bWithoutPageReload)
            {
                //put script include to prevent error on webportal settings check of script includes
                moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");
                // Because the decline button is always drawn, the script include above is
                // registered whenever WithoutPageReload is set, and it serves the accept and
                // details buttons too.
                osHTML.bAppend(" onclick=\"gSaveCookieResponse('" + asScriptPath + "',1,'" + sInternalCookieBannerName + "');\" ");
            }
            else
                osHTML.bAppend(" onclick=\"window.location.href='" + sLink + "'\" ");
            osHTML.bAppend(">");
            osHTML.bAppend("<" + this.moPortalInfo.sLabelTag + ">");
            osHTML.bAppend(sTextDecline);
            osHTML.bAppend("</" + this.moPortalInfo.sLabelTag + ">");
            osHTML.bAppend("</button>");

            // Collects the current query string so the accept link keeps the visitor's parameters.
            // The decline and details links do not get it.
            string sQueryString = string.Empty;
            foreach (string sKey in this.moPortalInfo.oRequest.QueryString.AllKeys)
            {
                // Keys are compared in lower case, so "PageID" or "KEY" are skipped as well.
                if (sKey.ToLower() == "key") continue;
                if (sKey.ToLower() == "pageid") continue;
                if (sKey.ToLower() == "webportalcmd") continue;
                if (sKey.ToLower() == "wpparams") continue;
                // The key and value are URI-escaped and then HTML-encoded for the attribute. For
                // example, x with the value "a b" adds "&x=a%20b". A missing value becomes an
                // empty string.
                sQueryString = sQueryString + "&" + StringFunctions.gsEncodeStringHTML(Uri.EscapeDataString(sKey) + "=" + Uri.EscapeDataString(this.moPortalInfo.oRequest.QueryString[sKey] ?? string.Empty));
            }

            // The accept link reloads the current page with wfCookiePolicy=2, followed by the
            // collected parameters.
            sLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false, "wfCookiePolicy=2",this.lElementID);
            sLink += sQueryString;

            osHTML.bAppend("<button id=\"" + this.sElementName + "_accept\" ");
            if (!string.IsNullOrWhiteSpace(sClassAccept))
                osHTML.bAppend(" class=\"" + sClassAccept + "\" ");
            if (bWithoutPageReload)
                osHTML.bAppend(" onclick=\"gSaveCookieResponse('" + asScriptPath + "',2,'" + sInternalCookieBannerName + "');\" ");
            else
            {
                osHTML.bAppend(" onclick=\"window.location.href='" + sLink + "'\" ");
            }
            osHTML.bAppend(">");
            osHTML.bAppend("<" + this.moPortalInfo.sLabelTag + ">");
            osHTML.bAppend(sTextAccept);
            osHTML.bAppend("</" + this.moPortalInfo.sLabelTag + ">");
            osHTML.bAppend("</button>");

            bool bShowDetail = oProps.bProp("ShowDetails");
            if (bShowDetail == true)
            {
                // The details link points to TargetPageID with wfCookiePolicy=3. It is built
                // before the zero check below.
                sLink = Links.gsGetPageLink(this.moPortalInfo, lTargetPageID, 0, false, "wfCookiePolicy=3",this.lElementID);
                osHTML.bAppend("<button id=\"" + this.sElementName + "_details\" ");
                if (!string.IsNullOrWhiteSpace(sClassDetails))
                    osHTML.bAppend(" class=\"" + sClassDetails + "\" ");
                if (lTargetPageID == 0) lTargetPageID = moPage.lCurrentPageID;
                if (bWithoutPageReload)
                    osHTML.bAppend(" onclick=\"gSaveCookieResponse('" + asScriptPath + "',3,'" + sInternalCookieBannerName + "');\" ");
                else
                {
                    osHTML.bAppend(" onclick=\"window.location.href='" + sLink + "'\" ");
                }
                osHTML.bAppend(">");
                osHTML.bAppend("<" + this.moPortalInfo.sLabelTag + ">");
                osHTML.bAppend(sTextDetails);
                osHTML.bAppend("</" + this.moPortalInfo.sLabelTag + ">");
                osHTML.bAppend("</button>");

            }

            osHTML.bAppend("</div>");

            return true;
        }

        /**
        <summary>This is used to save the cookie response or to redirect to the details page.</summary>
        <description>This is used to save the cookie response or to redirect to the details page.</description>
        <remarks></remarks>
        <revision version="1.0">Created.</revision>
        <returns type="bool">Returns true if successfull else false.</returns>
        **/
        public override bool bExecuteCmd()
        {
            // if do not use cookies -> do not execute and return true
            if (moPortalInfo.bUseCookies == false) return true;

            // When cookies are in use, the props must load before the details page can be read.
            if (this.bReadProps() == false) { return false; }
            DynamicObject props = this.oProps;

            // 3 = open detail
            if (Toolfunctions.glGetWebPortalParam(moPortalInfo, "wfCookiePolicy") == 3)
            {
                // State 3 redirects only when TargetPageID is positive and saves no policy. In
                // both cases it returns true.
                int lPageID = props.lProp("TargetPageID");
                if (lPageID > 0)
                {
                    moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, lPageID);
                }
                return true;
            }

            // close cookie banner
            string sCookieState = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "wfCookiePolicy");
            // Any other state, such as 1 or 2 from the buttons, is parsed as an integer and saved,
            // and the result of the save is returned.
            return Toolfunctions.gbSaveCookiePolicy(moPortalInfo, DataTypeFunctions.glCInt(sCookieState));
        }
    }
}
