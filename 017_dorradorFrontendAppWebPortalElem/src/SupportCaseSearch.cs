/*
 * Renders a text search form for support cases and stores the submitted search for later use.
 * bDraw writes a POST form to the current page with an optional description label, a text input, a
 * submit button and a hidden command field holding the element id. The input is prefilled with the
 * last stored search from the portal parameter SupportCaseClause_SearchClause, or else with the
 * element's SearchValue text. bExecuteCmd reads the posted txtText and runs it through the XSS
 * filter. It then stores the text and the IgnoreWordOrder flag in portal parameters, writes a
 * search log entry and optionally switches to a configured target page.
 */
using System;
using wfFastStr = dorrador.Sys.Tools.FastString;
using wfSts = dorrador.Sys.Tools.StringFunctions;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using mto = dorrador.FrontendApp.WebPortal.Base.Toolfunctions;
using wp = dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{ // Anfang Namespace dorrador.FrontendApp.WebPortal.Elements.CRM
    /// <summary>
    /// Zur Suche von Supportfällen
    /// </summary>
    public class SupportCaseSearch : wp.WPElement
    { // Anfang Klasse SupportCaseSearch

        /// <summary>
        /// Element zeichnen
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public override bool bDraw(wfFastStr osHTML)
        { // Anfang Function bDraw

            if (!bReadProps()) return false; // Anfang, Ende

            string sText, sClassButton, sClassText, sClassInput, sSearchValue, sPage;

            DynamicObject oProps = base.oProps;
            // Each class name prefers the WPFormat...Ext property and falls back to the Class...
            // property when the first is empty.
            sClassButton = oProps.get_sProp("WPFormatButtonExt");
            if (sClassButton.bIsNullOrEmpty()) sClassButton = oProps.get_sProp("ClassButton");
            sClassText = oProps.get_sProp("WPFormatTextExt");
            if (sClassText.bIsNullOrEmpty()) sClassText = oProps.get_sProp("ClassText");
            sClassInput = oProps.get_sProp("WPFormatInputExt");
            if (sClassInput.bIsNullOrEmpty()) sClassInput = oProps.get_sProp("ClassInput");

            sPage = wp.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);

            osHTML.bAppend( "<form method=\"post\" action=\"" + sPage + "\" ");
            osHTML.bAppend(" id=\"" + sElementName + "\" ");
            osHTML.bAppend(" >");

            // Beschreibungstext
            sText = mto.gsGetElementText(moPortalInfo, mlElementID, "Desc");
            // The description label is written only when the Desc element text is non-empty, using
            // the portal's label tag.
            if (sText.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "Desc\"");
                if (sClassText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // The value stored by bExecuteCmd wins, so after a search the field shows what was
            // searched. The SearchValue element text only fills a field that has no stored search.
            sSearchValue = mto.gsGetWebPortalParam(moPortalInfo, "SupportCaseClause_SearchClause");
            if (sSearchValue.bIsNullOrEmpty()) sSearchValue = mto.gsGetElementText(moPortalInfo, mlElementID, "SearchValue");
            
            osHTML.bAppend( "<input type=\"text\" name=\"txtText\"");
            if (sClassInput.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassInput + "\"");
            if (sSearchValue.bIsNotNullOrEmpty())
            {
                // Double quotes become &quot; so the value cannot end the attribute early; e.g. a
                // "b becomes a &quot;b.
                sSearchValue = StringFunctions.Replace(sSearchValue, "\"", "&quot;");
                osHTML.bAppend(" value=\"" + sSearchValue + "\" ");
            }
            osHTML.bAppend( ">" );

            
            sText = mto.gsGetElementText(moPortalInfo, mlElementID, "Text");
            // The submit caption is the element text Text, which bOnInsertNewElement defaults to
            // "Suchen".
            osHTML.bAppend( "<input type=\"submit\" value=\"" + sText + "\"" );
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sClassButton.bIsNotNullOrEmpty()) osHTML.bAppend( " class=\"" + sClassButton + "\"" );
            osHTML.bAppend( ">" );

            // The hidden field carries this element's id and marks it as the command target of the
            // post.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");

            osHTML.bAppend( "</form>" ); 

            return true; // Alles ok, Positive Datenrückgabe
        } // Ende Function bDraw

        /// <summary>
        /// Ausführungsbefehl für Elementtypen
        /// </summary>
        /// <returns></returns>
        public override bool bExecuteCmd()
        { // Anfang Function bEucecuteCmd
            if (!bReadProps()) return false; // Anfang, Ende

            // The value is read from the posted form field named txtText that bDraw writes, and it
            // is cleaned in place by reference before being stored or logged.
            string sValue = moPortalInfo.oRequest.Form["txtText"]; // textsuche aus Formparameter auslesen
            wfSts.gbRemoveXSS(ref sValue);
            mto.gbSetWebPortalParam(moPortalInfo, "SupportCaseClause_SearchClause", sValue);

            // The boolean property is stored as the string "-1" for true and "0" for false in a
            // separate portal parameter beside the search text.
            string sIgnoreWordOrder = oProps.get_bProp("IgnoreWordOrder") ? "-1" : "0";
            mto.gbSetWebPortalParam(moPortalInfo, "SupportCaseClause_SearchClauseWordOrder", sIgnoreWordOrder);

            mto.gbCreateSearchLog(moPortalInfo, sValue, wp.wfEnumPortalSearchType.SupportCase);
            // Only a non-zero TargetPage replaces moPortalInfo.lTargetPage; with 0 the existing
            // target is left unchanged.
            if (base.oProps.get_lProp("TargetPage", 0) != 0) moPortalInfo.lTargetPage = base.oProps.get_lProp("TargetPage", 0);

            return true;
        } // Ende Function bExecuteCmd


        /// <summary>
        /// Initialisierung des Elements vornehmen
        /// </summary>
        /// <param name="oClientInfo">Mandanten-Info</param>
        /// <returns>true oder false</returns>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        { // Anfang Function bOnInsertNewElement
            // Default caption for the submit button drawn in bDraw.
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Suchen");

            return true; // Alles ok, Positive Datenrückgabe
        } // Ende Function bOnInsertNewElement
    } // Ende Klasse SupportCaseSearch
} // Ende Namespace dorrador.FrontendApp.WebPortal.Elements.CRM
