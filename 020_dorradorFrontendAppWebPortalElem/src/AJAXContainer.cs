/*
 * Wraps the element's child elements in a div named after the element and tagged with a new GUID.
 * It first registers two header script includes from /web, then draws the children inside the div.
 * After the children, still inside the div, an inline script passes four values to
 * gInitAJAXContainer: the AJAXTools update URL, the element name, that GUID and the current page
 * ID.
 */
using dorrador.Sys.Tools;
using System;


namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    public class AJAXContainer : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");
            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalLoadingFunctions.js");


            // A new GUID is made on every draw; the same value goes into the data attribute and
            // into the script call, which ties the two to this one rendering.
            string Guid = System.Guid.NewGuid().ToString();

            osHTML.bAppend("<div id=\"" + base.sElementName + "\" ");
            osHTML.bAppend("data-mf-ajax-container-guid=\"" + Guid + "\" ");
            osHTML.bAppend(">");

            bDrawChildElements(osHTML);


            // The Key parameter is the portal name followed by '/', and the client ID is appended
            // as a second query parameter.
            string sUpdateUrl = moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=" + moPortalInfo.sPortalName + "/";
            sUpdateUrl += "&ClientID=" + moPortalInfo.oClientInfo.sClientID;


            osHTML.bAppend("<script type=\"text/javascript\">");
            osHTML.bAppend("gInitAJAXContainer('" + sUpdateUrl + "','" + base.sElementName + "','" + Guid + "'," + moPage.lCurrentPageID.ToString() + ");");

            osHTML.bAppend("</script>");

            osHTML.bAppend("</div>");


            return true;
        }
    }
}
