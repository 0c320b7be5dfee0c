/*
 * Wraps the element's child elements in a div that uses the element name as its id, forming one
 * container around whatever the children draw. The class comes from WPFormatMainExt, falls back to
 * ClassMain, and is left off when both are empty.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Wird aktualisiert wenn eine Artikelvariante ausgewählt wird.
    /// </summary>
    public class VariantDetailUpdatePanel : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Erzeugt den HTML-Code
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            string sClass;

            DynamicObject oProps;
            oProps = oProps = this.oProps;

            sClass = oProps.get_sProp("WPFormatMainExt", "");

            if (string.IsNullOrEmpty(sClass))
            {
                sClass = oProps.get_sProp("ClassMain", "");
            }

            osHTML.bAppend("<div id=\"" + sElementName + "\" ");
            if (!string.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\" ");
            osHTML.bAppend(">");
            // Children are drawn inside the open div, before it is closed.
            bDrawChildElements(osHTML);
            osHTML.bAppend("</div>");

            // OK
            return true;
        }
    }
}
