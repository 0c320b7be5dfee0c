/*
 * Lets a logged-in portal user link a support case to a product or an order. bDraw renders a
 * multipart POST form back to the current page containing the child elements and a submit button,
 * plus a hidden command field holding this element's id. Before drawing the children it copies
 * this element's cached dynamic values into the shared session key and clears the shared current
 * record. bExecuteCmd reads the case id and, depending on the EntityRef property, a product or
 * order id from the portal parameters. It then updates that column on tdSupportCases and redirects
 * to the success page.
 */
using System;
using System.Collections.Generic;
using wfFastStr = dorrador.Sys.Tools.FastString;
using wfSts = dorrador.Sys.Tools.StringFunctions;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using static dorrador.Sys.Data.PublicEnums;
using l = dorrador.FrontendApp.WebPortal.Base.Links;
using dorrador.FrontendApp.WebPortal.Base;
using pr = dorrador.FrontendApp.WebPortal.Base.Toolfunctions;


namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    /// <summary>
    /// Supportfall mit einem Produkt oder einer Billingposition verknüpfen
    /// </summary>
    public class SupportCaseReferences : WPElement
    {
        /// <summary>
        /// Element zeichnen
        /// </summary>
        /// <param name="osHTML">Ausgabebuffer</param>
        /// <returns>true bei Erfolg</returns>
        public override bool bDraw(wfFastStr osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            // Class names for the container, the form and the button come from the property
            // helper. Each is written only when it is not blank.
            string sForm = pr.gsGetClassName(oProps, "Form");
            string sContainer = pr.gsGetClassName(oProps, "Container");
            string sButton = pr.gsGetClassName(oProps, "Button");

            int lTargetPageSuccess = oProps.get_lProp("TargetPageSuccess", 0);
            string sPostURL = l.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);

            // The per-element cache entry keyed with this element's id is published under the
            // generic CurrentDynValues key, and CurrentRecord is reset. This happens before
            // bDrawChildElements, so anything the children read from these keys reflects this
            // element.
            var oCurrentValues = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString());
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oCurrentValues);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);


            osHTML.bAppend("<div id=\"" + sElementName + "\" ");
            // Klasse setzen
            if (!String.IsNullOrWhiteSpace(sContainer))
            {
                osHTML.bAppend(" class=\"" + sContainer + "\" ");
            }
            osHTML.bAppend(">");

            // The form posts back to the current page; the multipart encoding applies to whatever
            // fields the child elements contribute.
            osHTML.bAppend("<form " + "id=\"" + sElementName + "_form\" enctype=\"multipart/form-data\" ");
            // Klasse setzen
            if (!String.IsNullOrWhiteSpace(sForm))
            {
                osHTML.bAppend(" class=\"" + sForm + "\" ");
            }
            osHTML.bAppend(" METHOD=\"POST\" ACTION=\"" + sPostURL + "\" >");

            // Alle Childelemente zeichnen
            bDrawChildElements(osHTML);

            // Button caption order: the element's short text, then the ButtonText property, then
            // the translated default "Hinzufügen".
            string sButtonText = this.gsGetShortText("ButtonText");
            if (string.IsNullOrWhiteSpace(sButtonText)) sButtonText = this.oProps.get_sProp("ButtonText");
            if (sButtonText.bIsNullOrEmpty())
                sButtonText = Dictionary.gsTranslate(this.moPortalInfo.oClientInfo, "Hinzufügen", this.moPortalInfo.sLanguage);
            
            osHTML.bAppend("<button " + "id=\"" + sElementName + "_Button\" ");
            osHTML.bAppend(" type=\"submit\" ");
            if (!String.IsNullOrWhiteSpace(sButton))
            {
                osHTML.bAppend(" class=\"" + sButton + "\" ");
            }
            osHTML.bAppend(">");
            osHTML.bAppend(sButtonText);
            osHTML.bAppend("</button>");

            // The hidden txtWebPortalCmd carries this element's id and marks it as the command
            // target of the post.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");

            osHTML.bAppend("</form>");

            // Container Div Schließen
            osHTML.bAppend("</div>");

            return true;
        }

        public override bool bExecuteCmd()
        {
            // Props auslesen
            if (!bReadProps())
            {
                return false;
            }

            string sClause = "CaseID=";
            string sEntityClause = string.Empty;
            int lEntityID = 0;

            // Anonymous users get a translated error, and true is returned without an update or a
            // redirect.
            if (!this.moPortalInfo.oLogInInfo.bLoggedIn)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Sie müssen am Portal angemeldet sein, um Kommentare erfassen zu können.", moPortalInfo.sLanguage));
                return true;
            }

            // EntityRef 1 links a product and 2 links an order, each id read from the matching
            // portal parameter. Any other value leaves lEntityID at 0, so no update happens but
            // the redirect still does.
            switch (this.oProps.get_lProp("EntityRef", 0))
            {
                case 1:
                    sEntityClause = "ProductID = ";
                    lEntityID = pr.glGetWebPortalParam(moPortalInfo, "ProductID");
                    break;
                case 2:
                    sEntityClause = "OrderID = ";
                    lEntityID = pr.glGetWebPortalParam(moPortalInfo, "OrderID");
                    break;
            }

            int lTargetPageSuccess = oProps.get_lProp("TargetPageSuccess", 0);

            // A success page of 0 means staying on the current page.
            if (lTargetPageSuccess == 0)
            {
                // aktuelle Seite aufrufen
                lTargetPageSuccess = this.moPage.lCurrentPageID;
            }

            int lCaseID = pr.glGetWebPortalParam(moPortalInfo, "CaseID");
            // Without a case id a translated error is added, and true is returned before any
            // update or redirect.
            if (lCaseID == 0)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Es konnte keine Supportfall-ID ermittelt werden.", moPortalInfo.sLanguage));
                return true;
            }

            if (lEntityID != 0)
            {
                // Example: EntityRef 1, ProductID 15, CaseID 3 sets "ProductID = " plus 15 via
                // gs2Sql on the rows matching "CaseID=" plus 3 via gs2Sql.
                sEntityClause += lEntityID.gs2Sql();
                sClause += lCaseID.gs2Sql();
                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSupportCases", sEntityClause, sClause);
            }


            // The redirect is set on every path that got past the login and case checks, whether
            // or not an entity was linked.
            this.moPortalInfo.sRedirectLink = l.gsGetPageLink(this.moPortalInfo, lTargetPageSuccess);



            return true;
        }


        /// <summary>
        /// Initialisierung des Elements vornehmen
        /// </summary>
        /// <param name="oClientInfo">Mandanten-Info</param>
        /// <returns>true oder false</returns>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Standard Texte anlegen
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, base.lElementID, "ButtonText", "Hinzufügen");

            return true;
        }
    }
}
