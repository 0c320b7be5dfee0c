/*
 * Renders a button for a CRM event and, when the element runs its command, mails an event
 * invitation with a generated ICS attachment to the logged-in visitor. bDraw and bExecuteCmd both
 * read the event from the "CRMEventID" portal parameter. Each quietly does nothing when that
 * parameter is 0. bDraw points the button at a link to the current page, built by
 * Links.gsGetPageLink with this element's ID. bExecuteCmd loads the tdCRMEvents row and resolves
 * the recipient and the mail text, subject and sender. It then builds the ICS document, saves the
 * mail with direct sending switched on, deletes the ICS document and sets an optional redirect.
 */
using dorrador.TalsaLor.Base.MailTools;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using System;
using System.Web;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    /// <summary>
    /// FormAction == "CRM-Event-ICS-Eintrag Verschicken\Button"
    /// </summary>
    public class SendICSMail : WPElement
    {
        #region overrides

        #region public override bool bDraw(FastString osHTML)
        //************************************************************************************
        // 
        //************************************************************************************
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            // A failed property read is the only case that returns false; every other exit returns
            // true, even when nothing is drawn.
            if (!bReadProps())
                return false;

            int lCRMEventID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CRMEventID");

            // Without an event ID no markup is written, but true is returned so rendering of the
            // page goes on.
            if (lCRMEventID == 0) return true;

            string sClassName = Toolfunctions.gsGetClassName(this.oProps, "Button");
            string sName = this.gsGetShortText("Button");
            // An empty element text falls back to the default label translated into the user's
            // language.
            if (string.IsNullOrWhiteSpace(sName))
                sName = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Einladung schicken", this.moPortalInfo.sLanguage);

            // The link leads back to the current page, with this element's ID passed as the last
            // argument.
            string sInvitationLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false, string.Empty, lElementID);

            osHTML.bAppend("<BUTTON ");
            osHTML.bAppend("id=\"" + this.sElementName + "\" ");
            if (!string.IsNullOrWhiteSpace(sClassName))
                osHTML.bAppend(" class=\"" + sClassName + "\" ");
            // The button has no form and navigates only through this onclick handler; the link is
            // placed inside single quotes within the double-quoted attribute.
            osHTML.bAppend(" onclick=\"window.location.href='" + sInvitationLink + "'\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(sName);
            osHTML.bAppend("</BUTTON>");

            return true;
        }
        #endregion

        #region public override bool bExecuteCmd()
        //************************************************************************************
        public override bool bExecuteCmd()
        {
            if (!this.bReadProps())
                return false;

            int lCRMEventID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CRMEventID");

            // Same guard as in bDraw: no event ID means no mail and a true result.
            if (lCRMEventID == 0) return true;       

            // Daten aus dem Event holen
            Recordset ors = DataMethods.grsGetDBRecordset(
                this.moPortalInfo.oClientInfo,
                "*",
                "tdCRMEvents",
                "CRMEventID=" + lCRMEventID.ToString(),
                "",
                "",
                PublicEnums.wfEnumDataSources.wfDataSourceClient);
            
            // An unknown event ID ends the command without sending anything.
            if (ors.EOF)
                return true;

            // ICS-Mail (Absender) ermitteln
            string sOrganizer = this.oProps.get_sProp("Organizer", "");
            // The Organizer property is required; it is handed to the ICS builder below, separate
            // from the mail sender.
            if (string.IsNullOrWhiteSpace(sOrganizer)) return true;
            
            // EMail Empfänger => angemeldeter Kontakt / Adresse
            string sEMail = string.Empty;
            // The recipient is the logged-in contact's EMail when a contact ID is set; otherwise,
            // or when that value is blank, the EMail of the logged-in address is used.
            if (this.moPortalInfo.oLogInInfo.lContactID > 0)
                sEMail = DataMethods.gsGetDBValue(
                    this.moPortalInfo.oClientInfo,
                    "EMail",
                    "tdContacts",
                    "ContactID=" + this.moPortalInfo.oLogInInfo.lContactID.ToString(),
                    "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (string.IsNullOrWhiteSpace(sEMail))
                sEMail = DataMethods.gsGetDBValue(
                    this.moPortalInfo.oClientInfo,
                    "EMail",
                    "tdAddresses",
                    "AddressID=" + this.moPortalInfo.oLogInInfo.lAddressID.ToString(),
                    "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // With no recipient address found, nothing is created or sent.
            if (string.IsNullOrWhiteSpace(sEMail))
                return true;

            // Text und Betreff aus Mailtemplate holen
            int lMailTemplateID = this.oProps.get_lProp("MailTemplateID", 0);
            string sMailMsg = string.Empty;
            string sMailAttachements = string.Empty;
            string sMailSubject = string.Empty;
            string sMailFrom = string.Empty;

            // With a template, the body, subject, extra attachments and sender come from it.
            // Without one, only a translated body naming the event is set, and the subject and
            // sender stay empty.
            if (lMailTemplateID > 0)
            {
                // gsGetTemplateText returns the body and fills sMailSubject and sMailAttachements
                // through its ref parameters.
                sMailMsg = MailTools.gsGetTemplateText(
                    this.moPortalInfo.oClientInfo,
                    lMailTemplateID,
                    null,
                    ref sMailSubject,
                    ref sMailAttachements);
                sMailFrom = DataMethods.gsGetDBValue(
                    this.moPortalInfo.oClientInfo,
                    "MailTemplateFrom",
                    "tdMailTemplates",
                    "MailTemplateID=" + lMailTemplateID.ToString(),
                    "",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Platzhalter ersetzen
                string sValue = string.Empty;
                // Each column of the event row replaces its "$ColumnName$" placeholder in body and
                // subject. For example, a CRMEventName value of "Fair" turns "$CRMEventName$" into
                // "Fair". The placeholder uses the column name exactly as the recordset reports
                // it.
                foreach (Field oField in ors.Fields)
                {
                    sValue = ors[oField.Name].sValue;
                    // The lower-case comparison picks out the two date columns whatever their
                    // casing; their values are written as day.month.year hours:minutes instead of
                    // the raw string value.
                    if (oField.Name.ToLower() == "crmeventdate" ||
                        oField.Name.ToLower() == "crmeventdateto")
                        sValue = ors[oField.Name].dtValue.ToString("dd.MM.yyyy HH:mm");
                    sMailMsg = sMailMsg.Replace("$" + oField.Name + "$", sValue);
                    sMailSubject = sMailSubject.Replace("$" + oField.Name + "$", sValue);
                }

            } else sMailMsg = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Einladung zur Veranstaltung " + ors["CRMEventName"].sValue, this.moPortalInfo.sLanguage);

            // Absender prüfen
            if (sMailFrom.bIsNullOrEmpty())
                sMailFrom = EMailAddress.GetDefaultFromEMail(this.moPortalInfo.oClientInfo);

            // ICS-Datei erzeugen und speichern mit allen wichtigen Event-Daten
            int lDocumentID = Toolfunctions.glGetCRMEventICSDocument(this.moPortalInfo, lCRMEventID, sEMail, sOrganizer, sMailFrom);
            // Attachments are a comma-separated ID list: template attachments "12" plus ICS
            // document 57 give "12,57", and no template attachments give just "57".
            if (!string.IsNullOrWhiteSpace(sMailAttachements))
                sMailAttachements += ",";
            sMailAttachements += lDocumentID.ToString();

            
            // Mail anlegen
            int lMailID = 0;
            int lMailStateID = 0;
            // The mail is saved with bSendDirectly set to true. The ICS goes in through the
            // attachment list, not the lDocumentID argument, which is 0. lMailID and lMailStateID
            // are filled by reference.
            MailTools.gbSaveMail(
                this.moPortalInfo.oClientInfo,
                ref lMailID,
                ref lMailStateID,
                sMailFrom,              // sMailFrom
                sEMail,                 // sMailTo
                string.Empty,                    // sMailCC
                string.Empty,                    // sMailBCC
                sMailSubject,                    // sMailBetreff
                sMailMsg,                        // sMailMsg
                0,                          // lDocumentID
                true,                       // bSendDirectly
                string.Empty,                    // NewValue
                string.Empty,                    // Extended
                string.Empty,                    // Mail Options
                string.Empty,                    // HTML Body 
                sMailAttachements);              // Attachements
            
            // Temp-Datei löschen
            DocDocumentsT.gbDeleteSysDocument(this.moPortalInfo.oClientInfo, lDocumentID);

            // Weiter zur Danksagungsseite
            int lTargetPageID = this.oProps.get_lProp("TargetPageID", 0);
            // Without a TargetPageID property, no redirect link is set.
            if (lTargetPageID > 0)               
                this.moPortalInfo.sRedirectLink = Links.gsGetPageLink(this.moPortalInfo, lTargetPageID);
            
            // Every exit after the property read returns true, whether or not a mail was sent.
            return true;
        }
        #endregion

        #region public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        //************************************************************************************
        // Anlegen der Standard-Elementkompomenten
        //************************************************************************************
        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            // Button-Element
            EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "Button", "Einladung schicken", false);
            
            // Stores the default "Button" text when the element is first created; bDraw uses a
            // translated default only if this text is later cleared.
            return true;
        }
        #endregion

        #endregion

    }
}
