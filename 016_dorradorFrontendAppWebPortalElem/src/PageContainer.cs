/*
 * Embeds another page's elements in a div named after this element, with a class that prefers
 * WPFormatExt over Class.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class PageContainer : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            string sClass;
            int lIncludeSelect;

            // get the prop
            DynamicObject oProps = base.oProps;

            sClass = oProps.get_sProp("WPFormatExt", "");

            if (sClass.bIsNullOrEmpty())
            {
                sClass = oProps.get_sProp("Class", "");
            }

            lIncludeSelect = oProps.get_lProp("PageID", 0);

            osHTML.bAppend("<div");

            osHTML.bAppend(" id=\"" + sElementName + "\"");

            if (sClass.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" class=\"" + sClass + "\"");
            }

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            // With PageID 0 the div stays empty. It also stays empty when the page cannot be
            // initialised, and true is returned either way.
            if (lIncludeSelect != 0)
            {
                WPPage oSubPage = new WPPage();
                if (oSubPage.bInit(moPortalInfo, lIncludeSelect))
                {
                    // The sub-page gets the outer page's current ID, so elements inside it compare
                    // against the page actually shown, e.g. for active-link classes.
                    oSubPage.lCurrentPageID = moPage.lCurrentPageID;
                    oSubPage.bDrawElements(osHTML);
                }
            }
            osHTML.bAppend("</div>" + StringFunctions.vbCrLf());

            return true;
        }
    }
}
