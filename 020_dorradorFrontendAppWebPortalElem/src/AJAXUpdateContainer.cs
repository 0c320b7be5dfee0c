/*
 * Renders a div for the element that carries its element ID and, when they are set, the
 * ElementIDMultiFilter and ElementTypeIDMultiFilter properties as data attributes. The children
 * are drawn inline on the server unless LoadAfterDocumentReady is set and moPortalInfo.lRobotKey
 * is zero. In that case an optional placeholder element is drawn instead, and a DOMContentLoaded
 * handler calls gDrawAJAXUpdateContainer with the AJAXTools URL, element ID, page ID and element
 * name.
 */
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    public class AJAXUpdateContainer : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {

            if (!bReadProps())
            {
                return false;
            }


            osHTML.bAppend("<div id=\"" + base.sElementName + "\" ");

            // The filter value gets ';' at both ends, so every entry is delimited on both sides,
            // e.g. '5;7' becomes ';5;7;'; an empty property adds no attribute.
            if (oProps.sProp("ElementIDMultiFilter", "").Length > 0)
                osHTML.bAppend("data-mf-ajax-update-elementids=\";" + oProps.sProp("ElementIDMultiFilter", "") + ";\" ");

            if (oProps.sProp("ElementTypeIDMultiFilter", "").Length > 0)
                osHTML.bAppend("data-mf-ajax-update-elementtypes=\";" + oProps.sProp("ElementTypeIDMultiFilter", "") + ";\" ");

            osHTML.bAppend("data-mf-ajax-update-container-elementid=\"" + base.lElementID.ToString() + "\" ");
            
            osHTML.bAppend(">");

            // Deferred loading applies only when the property is set and lRobotKey is zero;
            // otherwise the full child content is written into the page now.
            if (oProps.bProp("LoadAfterDocumentReady") == false || moPortalInfo.lRobotKey != 0)
            {

                bDrawChildElements(osHTML);
            }
            else
            {

                moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");
                moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalLoadingFunctions.js");



                int lLoadAfterDocumentReadyElementID = oProps.lProp("LoadAfterDocumentReadyElementID", 0);

                // The placeholder element is drawn only when its ID is positive and
                // gbElementIsAllowed accepts it for this portal.
                if (lLoadAfterDocumentReadyElementID > 0 && dorrador.FrontendApp.WebPortal.Base.WPElement.gbElementIsAllowed(moPortalInfo, lLoadAfterDocumentReadyElementID))
                {
                    bDrawElement(osHTML, lLoadAfterDocumentReadyElementID);
                }


                string sUpdateUrl = moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=" + moPortalInfo.sPortalName + "/";
                sUpdateUrl += "&ClientID=" + moPortalInfo.oClientInfo.sClientID;

                osHTML.bAppend("<script type=\"text/javascript\">");

                osHTML.bAppend("document.addEventListener(\"DOMContentLoaded\", function(event) { ");
                // The element ID goes in as a number and the element name as a quoted string,
                // after the URL and page ID.
                osHTML.bAppend("gDrawAJAXUpdateContainer('" + sUpdateUrl + "'," + base.lElementID.ToString() + "," + moPage.lCurrentPageID.ToString() + ",'" + base.sElementName + "');");
                osHTML.bAppend("});");

                osHTML.bAppend("</script>");
            }

            
            osHTML.bAppend("</div>");

            return true;
        }

    }
}
