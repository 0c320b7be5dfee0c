/*
 * Writes an iframe whose id and name are both the element name, with frameborder 0. Class, width,
 * height and src are taken from the element's properties, and each attribute is left out when its
 * value is empty. WPFormatExt is preferred for the class, and Class is used only when it is empty.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class IFrame : WPElement
    {

        #region Methods 
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                // Nothing is written when the properties cannot be read.
                return false;
            }

            string sClass, sLink, sWidth, sHeight;

            DynamicObject oProps = base.oProps;
            // Style
            sClass = oProps.get_sProp("WPFormatExt", "");

            if (sClass.bIsNullOrEmpty())
            {
                sClass = oProps.get_sProp("Class", "");
            }

            // Link
            sLink = oProps.get_sProp("Link", "");

            // Maße
            sWidth = oProps.get_sProp("Width", "");
            sHeight = oProps.get_sProp("Height", "");

            // Erzeuge IFrame
            osHTML.bAppend("<iframe");

            osHTML.bAppend(" id=\"" + sElementName + "\"");
            osHTML.bAppend(" name=\"" + sElementName + "\"");

            osHTML.bAppend(" frameborder=\"0\" ");

            if (sClass.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" class=\"" + sClass + "\"");
            }

            if (sWidth.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" width=\"" + sWidth + "\" ");
            }

            if (sHeight.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" height=\"" + sHeight + "\" ");
            }

            if (sLink.bIsNotNullOrEmpty())
            {
                // Every "$ClientID$" token in the link is replaced by the current client's ID. For
                // example, "page?c=$ClientID$" becomes "page?c=" followed by that ID.
                sLink = StringFunctions.Replace(sLink, "$ClientID$", moPortalInfo.oClientInfo.sClientID, true);

                osHTML.bAppend(" src=\"" + sLink + "\" ");
            }

            osHTML.bAppend("></iframe>" + StringFunctions.vbCrLf());

            return true;
        }
        #endregion

    }
}
