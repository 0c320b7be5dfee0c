/*
 * Renders a button that shows a hidden overlay with a dimmed background, an optional embedded
 * message element and a row of buttons. Showing and hiding happen only in the browser through
 * inline onclick handlers; only the optional execute button leaves the page, navigating to a link
 * built with ExecuteElementID. Every generated id is prefixed with sElementName, so the handlers
 * find the overlay by "<name>_MainContainer". bOnInsertNewElement stores default button texts
 * under the same keys that bDraw reads through gsGetShortText.
 */
using dorrador.TalsaLor.Base.General;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Modalbox für Bestätigungsdialoge, Aufruf einer Aktion, etc.
    /// </summary>
    public class ModalBox : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            // Element zeichnen


            #region Member lesen
            if (!bReadProps()) return false;

            // Each class name is read through gsGetClassName with its own key; an empty or
            // whitespace result means the matching class attribute is omitted below.
            string sMainContainerClassName = Toolfunctions.gsGetClassName(oProps, "MainContainer");
            string sButtonContainerClassName = Toolfunctions.gsGetClassName(oProps, "ButtonContainer");
            string sMessageBoxContainerClassName = Toolfunctions.gsGetClassName(oProps, "MessageBoxContainer");
            string sBackgroundDivClassName = Toolfunctions.gsGetClassName(oProps, "BackgroundDiv");
            string sMainButtonClassName = Toolfunctions.gsGetClassName(oProps, "MainButton");
            string sButtonClassName = Toolfunctions.gsGetClassName(oProps, "Button");

            //Parameter
            int lExecuteElementID = oProps.get_lProp("ExecuteElementID", 0);
            // Zero or below means no message element is drawn inside the box.
            int lMessageElementID = oProps.get_lProp("MessageElementID", 0);
            // Zero means the execute link targets the current page, as filled in further down.
            int lTargetPageID = oProps.get_lProp("TargetPageID", 0);
            string sAddParam = oProps.get_sProp("AddParam", "");

            //Hauptbutton
            string sMainButtonText = gsGetShortText("MainButton");

            //Button "Ausführen"
            string sExecuteButtonText = gsGetShortText("ExecuteButton");

            //Button "Schließen"
            string sCloseButtonText = gsGetShortText("CloseButton");
            #endregion


            #region Hauptbutton
            osHTML.bAppend("<BUTTON ");
            osHTML.bAppend($" id=\"{sElementName}_MainButton\" ");
            if (!string.IsNullOrWhiteSpace(sMainButtonClassName)) osHTML.bAppend($" class=\"{sMainButtonClassName}\" ");
            // The main button only switches the container's inline display to block; no request is
            // sent.
            osHTML.bAppend($" onclick=\"document.getElementById('{sElementName}_MainContainer').style.display = 'block';\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(sMainButtonText);
            osHTML.bAppend("</button>");
            #endregion


            #region Hauptcontainer
            // The container starts with display none, so the box stays invisible until the main
            // button is pressed.
            osHTML.bAppend("<div style='display: none;' ");
            osHTML.bAppend(@" style=""width: 100vw; position: absolute; height: 100vh; top: 0; left: 0;"" ");
            osHTML.bAppend($" id=\"{sElementName}_MainContainer\" ");
            if (!string.IsNullOrWhiteSpace(sMainContainerClassName)) osHTML.bAppend($" class=\"{sMainContainerClassName}\" ");
            osHTML.bAppend(">");

            osHTML.bAppend("<div ");
            osHTML.bAppend($" id=\"{sElementName}_BackgroundDiv\" ");

            // Fixed positioning at 0.6 opacity lets this div cover the whole viewport behind the
            // message box.
            osHTML.bAppend(@" style=""width: 100%; height: 100%; background-color: silver; opacity: 0.6; position: fixed; top: 0; left: 0;"" ");

            if (!string.IsNullOrWhiteSpace(sBackgroundDivClassName)) osHTML.bAppend($" class=\"{sBackgroundDivClassName}\" ");
            osHTML.bAppend("></div>");

            osHTML.bAppend("<div ");
            osHTML.bAppend($" id=\"{sElementName}_MessageBoxContainer\" ");

            // Width 60vw with right set to 50% minus 30vw centres the box: on a 100vw wide
            // container, right is 20vw and the left gap is also 20vw.
            osHTML.bAppend(@" style=""background-color: #009ee0; position: absolute; padding: 20px; top: 20%; right: CALC(50% - 30vw); width: 60vw;"" ");

            if (!string.IsNullOrWhiteSpace(sMessageBoxContainerClassName)) osHTML.bAppend($" class=\"{sMessageBoxContainerClassName}\" ");
            osHTML.bAppend(">");
            // The message element is rendered in place through bDrawElement, inside the message
            // box and before the buttons.
            if (lMessageElementID > 0) bDrawElement(osHTML, lMessageElementID);


            #region Container für die Buttons
            osHTML.bAppend("<div ");
            osHTML.bAppend($" id=\"{sElementName}_ButtonContainer\" ");
            if (!string.IsNullOrWhiteSpace(sButtonContainerClassName)) osHTML.bAppend($" class=\"{sButtonContainerClassName}\" ");
            osHTML.bAppend(">");


            // Without an execute element, only the close button is shown.
            if (lExecuteElementID > 0)
            {
                // AddParam names a portal parameter whose current value is appended as name=value,
                // e.g. "OrderID" holding 17 becomes "OrderID=17".
                if (!string.IsNullOrWhiteSpace(sAddParam)) sAddParam = $"{sAddParam}={Toolfunctions.gsGetWebPortalParam(moPortalInfo, sAddParam)}";
                if (lTargetPageID == 0) lTargetPageID = moPage.lCurrentPageID;
                // The execute element ID is passed as the last argument of the page link, after
                // the additional parameter string.
                string sExecuteButtonPageLink = Links.gsGetPageLink(moPortalInfo, lTargetPageID, 0, false, sAddParam, lExecuteElementID);

                osHTML.bAppend("<button ");
                osHTML.bAppend($" id=\"{sElementName}_ExecuteButton\" ");
                if (!string.IsNullOrWhiteSpace(sButtonClassName)) osHTML.bAppend($" class=\"{sButtonClassName}\" ");
                // The button navigates by setting window.location.href, so the overlay disappears
                // with the page load.
                osHTML.bAppend($" onclick=\"window.location.href='{sExecuteButtonPageLink}'\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sExecuteButtonText);
                osHTML.bAppend("</button>");

            }


            osHTML.bAppend("<button ");
            osHTML.bAppend($" id=\"{sElementName}_CloseButton\" ");
            if (!string.IsNullOrWhiteSpace(sButtonClassName)) osHTML.bAppend($" class=\"{sButtonClassName}\" ");
            // Closing only hides the container again through its inline style; nothing is sent to
            // the server.
            osHTML.bAppend($" onclick=\"document.getElementById('{sElementName}_MainContainer').style.display = 'none';\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(sCloseButtonText);
            osHTML.bAppend("</button>");




            osHTML.bAppend("</div>"); //"</div" sElementName _ButtonContainer
            #endregion


            osHTML.bAppend("</div>"); //"</div" sElementName _MessageBoxContainer
            osHTML.bAppend("</div>"); //"</div" sElementName _MainContainer
            #endregion

            //---
            return true;


        }

        /// <summary>
        /// Stores German default texts for the three buttons when the element is created; bDraw
        /// reads them back with the keys MainButton, ExecuteButton and CloseButton.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "MainButton", "Aktion ausführen");
            EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "ExecuteButton", "Ja/ Ok");
            EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "CloseButton", "Nein/ Schließen");
            return true;
        }
    }
}
