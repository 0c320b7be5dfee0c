/*
 * Draws a clickable block that opens the current e-mail of a support case position. bDraw reads
 * the position id from the portal parameter CasePosID, then uses the ShowType property to look up
 * MailID and/or SendMailID on that position in tdSupportCasePos. If either id is zero, nothing is
 * written and true is returned. Otherwise it emits a div whose onclick passes the AJAX tools URL,
 * the position id and the mail id to a client-side function, with an optional image and label text
 * inside. bOnInsertNewElement seeds the Title and Text element texts used here.
 */
using System;
using wfFastStr = dorrador.Sys.Tools.FastString;
using wfSts = dorrador.Sys.Tools.StringFunctions;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using mto = dorrador.FrontendApp.WebPortal.Base.Toolfunctions;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{ // Anfang Namespace dorrador.FrontendApp.WebPortal.Elements.CRM
    /// <summary>
    /// aktuelle E-Mail einer Position aus dorrador anzeigen
    /// </summary>
    public class SupportCasePosEMail : WPElement
    { // Anfang Klasse SupportCasePosEMail

        /// <summary>
        /// Element zeichnen
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public override bool bDraw(wfFastStr osHTML)
        { // Anfang Function bDraw
            // A failed property read aborts drawing with false, unlike the empty-data cases below,
            // which return true.
            if (!bReadProps()) return false; // Anfang, Ende

            int lPosID = 0;
            lPosID = mto.glGetWebPortalParam(moPortalInfo, "CasePosID");
            // Without a position in the portal parameters the element renders as empty output, not
            // as an error.
            if (lPosID == 0) return true; // Nichts anzeigen

            int lShowType, lMailID = 0;
            string sTitle, sImagePath, sText, sClassMain, sClassImage, sClassText, sFunctionCall;

            // Portal-Eigenschaften ermitteln
            lShowType = oProps.get_lProp("ShowType");
            sImagePath = oProps.get_sProp("ImagePath");
            sClassMain = oProps.get_sProp("WPFormatMainExt");
            // Each class name prefers the WPFormat...Ext property and falls back to the plain
            // Class... property only when the first is null or empty.
            if (String.IsNullOrEmpty(sClassMain)) sClassMain = oProps.get_sProp("ClassMain");
            sClassImage = oProps.get_sProp("WPFormatImageExt");
            if (String.IsNullOrEmpty(sClassImage)) sClassImage = oProps.get_sProp("ClassImage");
            sClassText = oProps.get_sProp("WPFormatTextExt");
            if (String.IsNullOrEmpty(sClassText)) sClassText = oProps.get_sProp("ClassText");

            // ShowType 0 tries MailID and falls back to SendMailID, 1 uses only MailID, and 2 uses
            // only SendMailID. Any other value leaves lMailID at 0, so nothing is drawn.
            switch (lShowType)
            {
                case 0:
                    lMailID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "MailID", "tdSupportCasePos", "PosID =" + lPosID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The fallback query runs only when the position has no MailID, i.e. the
                    // lookup returned the default 0.
                    if (lMailID == 0) lMailID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "SendMailID", "tdSupportCasePos", "PosID =" + lPosID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;

                case 1:
                    lMailID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "MailID", "tdSupportCasePos", "PosID =" + lPosID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;

                case 2:
                    lMailID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "SendMailID", "tdSupportCasePos", "PosID =" + lPosID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;
            }

            // Same rule as for the position: no mail found means empty output with success.
            if (lMailID == 0) return true; // Nichts anzeigen

            // A configured relative image name is prefixed with the portal's image path, e.g.
            // "mail.png" becomes "<imagepath>/mail.png". An empty value stays empty and suppresses
            // the img tag below.
            if (!String.IsNullOrEmpty(sImagePath)) sImagePath = mto.gsGetImagePath(moPortalInfo, true) + "/" + sImagePath;

            // Javascript Datei im Header einfügen
            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");
            // The Key query value ends with a slash after the portal name and is passed unchanged
            // to the client function.
            string sURL = moPortalInfo.oClientInfo.sWebPageRoot + "/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=" + moPortalInfo.sPortalName + "/";
            // Title & Text Element-Texten auslesen
            sTitle = mto.gsGetElementText(moPortalInfo, mlElementID, "Title", false);
            sText = mto.gsGetElementText(moPortalInfo, mlElementID, "Text", false);
            // With PosID 42 and MailID 7 this yields
            // gShowSupportCasePosEMail('<root>/ie50/webportal/elementtypes/AJAXTools/AJAXTools.aspx?Key=<portal>/',42,7);
            sFunctionCall = "gShowSupportCasePosEMail('" + sURL + "'," + lPosID.ToString() + "," + lMailID.ToString() + ");";

            // Container-Div
            osHTML.bAppend("<div id=\"" + sElementName + "\" ");
            // Klasse setzen
            if (!String.IsNullOrEmpty(sClassMain)) osHTML.bAppend(" class=\"" + sClassMain + "\" ");
            // Hovertext einfügen
            if (!String.IsNullOrEmpty(sTitle)) osHTML.bAppend(" title=\"" + sTitle + "\" ");
            // The whole container is the click target, so the image and text inside it both
            // trigger the call.
            osHTML.bAppend(" onclick=\"" + sFunctionCall + "\" ");
            osHTML.bAppend(">");

            // Bild einfügen
            if (!String.IsNullOrEmpty(sImagePath))
            {
                osHTML.bAppend("<img id=\"" + sElementName + "_Img\" ");
                if (!String.IsNullOrEmpty(sClassImage)) osHTML.bAppend(" class=\"" + sClassImage + "\" ");
                osHTML.bAppend(" src=\"" + sImagePath + "\" ");
                osHTML.bAppend("/>");
            } // Ende, Bild einfügen

            // Text einfügen
            if (!String.IsNullOrEmpty(sText))
            {
                // The label uses the portal's configured tag name and is written only when the
                // element text is non-empty.
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "_Text\" ");
                if (!String.IsNullOrEmpty(sClassText)) osHTML.bAppend(" class=\"" + sClassText + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            } // Ende, Text einfügen

            // The container is closed on every path that opened it; the early returns all happen
            // before any markup is written.
            osHTML.bAppend("</div>");
            return true;
        } // Ende Function bDraw

        /// <summary>
        /// Initialisierung des Elements vornehmen
        /// </summary>
        /// <param name="oClientInfo">Mandanten-Info</param>
        /// <returns>true oder false</returns>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        { // Anfang Function bOnInsertNewElement
            // Default texts for a newly inserted element: the hover title and the visible label.
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Title", "Support E-Mail anzeigen");
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "E-Mail anzeigen");

            return true; // Alles ok, Positive Datenrückgabe
        } // Ende Function bOnInsertNewElement
    } // Ende Klasse SupportCasePosEMail
} // Ende Namespace dorrador.FrontendApp.WebPortal.Elements.CRM
