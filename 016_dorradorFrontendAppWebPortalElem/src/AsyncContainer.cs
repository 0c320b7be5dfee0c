/*
 * Writes a div container that first holds an optional placeholder element and then an inline
 * script call, gLoadAsyncContainerContent, which is given the AJAX tools URL, this element's id,
 * the current page id, the container name and the placeholder name. The loading-functions script
 * is registered as a header include so that the call can be resolved on the page.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class AsyncContainer : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            int lElementID;
            string sPlaceholderElementName;
            string sFormatClass;
            string sLoadUrl;

            if (!(bReadProps())) return false;

            sFormatClass = Toolfunctions.gsGetClassName(oProps, "Container");

            lElementID = oProps.lProp("PlaceholderElementID", 0);
            // A placeholder id that is not allowed for the current portal is reset to 0, so
            // neither its name is looked up nor the element drawn.
            if (!gbElementIsAllowed(moPortalInfo, lElementID)) lElementID = 0;

            sPlaceholderElementName = string.Empty;
            // The placeholder's element name is read from the cached element table; it stays empty
            // when there is no placeholder and is then left out of the div attributes.
            if (lElementID > 0)
                sPlaceholderElementName = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lElementID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceCache);


            osHTML.bAppend("<div ");
            osHTML.bAppend("id=\"" + sElementName + "\" ");
            if (!String.IsNullOrEmpty(sFormatClass))
                osHTML.bAppend(" class=\"" + sFormatClass + "\" ");
            if (!String.IsNullOrEmpty(sPlaceholderElementName))
                osHTML.bAppend(" placeholderElementName=\"" + sPlaceholderElementName + "\" ");
            osHTML.bAppend(">");
            if (lElementID > 0)
                bDrawElement(osHTML, lElementID);

            osHTML.bAppend("</div>");

            // The URL is built from the web root, the AJAX tools page with the portal name as Key,
            // and the client id appended as a further query parameter.
            sLoadUrl = moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=" + moPortalInfo.sPortalName + "/";
            sLoadUrl = sLoadUrl + "&ClientID=" + moPortalInfo.oClientInfo.sClientID;

            osHTML.bAppend("<script type=\"text/javascript\">");
            // The placeholder name is passed even when empty, so the script always receives five
            // arguments.
            osHTML.bAppend("gLoadAsyncContainerContent('" + sLoadUrl + "'," + base.lElementID.ToString() + "," + moPage.lCurrentPageID.ToString() + ",'" + sElementName + "','" + sPlaceholderElementName + "');");
            osHTML.bAppend("</script>");

            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalLoadingFunctions.js");

            return true;
        }
    }
}
