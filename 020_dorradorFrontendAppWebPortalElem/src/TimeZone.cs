/*
 * Renders a label showing the server's local time zone and current time by filling the element's
 * Text template. DisplayType picks which TimeZoneInfo.Local name replaces $1, and the current time
 * in HH:mm replaces $2. A newly inserted element gets the default text $1, so it shows only the
 * zone.
 */
using System;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Zeigt die aktuelle Zeitzone an
    /// </summary>
    public class TimeZone : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Erzeugt den HTML-Code
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            // The WPFormatTimeZoneExt property takes precedence; ClassTimeZone is used only when
            // it is empty.
            string sClass = oProps.get_sProp("WPFormatTimeZoneExt", "");

            if (String.IsNullOrEmpty(sClass))
            {
                sClass = oProps.get_sProp("ClassTimeZone", "");
            }

            int lDisplayType;
            string sTimeZone = String.Empty;

            lDisplayType = oProps.get_lProp("DisplayType", 0);

            // DisplayType values outside 0 to 3 leave sTimeZone empty, so $1 is replaced by
            // nothing.
            switch (lDisplayType)
            {
                case 0:
                    sTimeZone = TimeZoneInfo.Local.DisplayName;
                    break;

                case 1:
                    sTimeZone = TimeZoneInfo.Local.StandardName;
                    break;

                case 2:
                    sTimeZone = TimeZoneInfo.Local.DaylightName;
                    break;

                case 3:
                    sTimeZone = TimeZoneInfo.Local.Id;
                    break;
            }

            string sText = gsGetShortText("Text");
            // Example: Text "Zone $1, $2" with DisplayType 3 renders the zone Id followed by a
            // time such as 14:05 taken from the server clock.
            sText = sText.Replace("$1", sTimeZone).Replace("$2", System.DateTime.Now.ToString("HH:mm"));

            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            osHTML.bAppend(" id=\"" + sElementName + "\" ");

            if (!String.IsNullOrEmpty(sClass))
            {
                osHTML.bAppend(" class=\"" + sClass + "\" ");
            }

            osHTML.bAppend(">");
            osHTML.bAppend(sText);
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");

            return true;
        }

        /// <summary>
        /// Wird ausgeführt wenn die Elemnet mittel Drag and Drop erzeugt wird
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Sets Text in the current editing language to $1, so a fresh element shows just the
            // time zone name.
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementText(oClientInfo, lElementID, "Text", "$1", oClientInfo.oClientProperties.sCurrentLanguage, false);
            return true;
        }
    }
}
