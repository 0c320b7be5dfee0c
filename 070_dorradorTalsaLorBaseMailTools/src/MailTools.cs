/*
 * Builds, stores and sends e-mails for the applications, and reads mail templates from
 * tdMailTemplates. gbSaveMail, its parameter-object overload and gbSendMailTemplate all pass their
 * input to mbSaveMail. mbSaveMail checks the recipients, saves the mail into the sender's outgoing
 * folder, optionally sends it through an EmailClient, and can then create CRM contacts that refer
 * to the saved mail ID. gbSendMailTemplate first fills the template text through gsGetTemplateText
 * and adds the template's fixed recipients through gbGetTemplateAdresses. The web-service sender
 * is a separate path that returns false so the caller can fall back to its own delivery.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.MailTools
{
    /// <summary>
    /// Mailvorlagen (tdMailTemplates) und das Speichern/Versenden von Mails aus den Anwendungen:
    /// eine Mail wird im Postausgang des Absenders gespeichert und auf Wunsch gleich per SMTP versandt.
    /// </summary>
    public static class MailTools
    {
        /// <summary>Standard-Absender des Mandanten.</summary>
        public static string sGetDefaultEMail(ClientInfo oClientInfo) => EMailAddress.GetDefaultFromEMail(oClientInfo);

        /// <summary>
        /// Text der Vorlage; mit oAddress sind die Platzhalter von Adresse/Kontakt ersetzt.
        /// sSubject erhält den Betreff, sDocumentIDs die Dokumente der Vorlage (durch Komma getrennt).
        /// </summary>
        public static string gsGetTemplateText(ClientInfo oClientInfo, int lTemplateID, EMailAddress oAddress, ref string sSubject, ref string sDocumentIDs)
        {
            // When no template row exists, the method returns an empty text and leaves sSubject
            // and sDocumentIDs as the caller passed them.
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "MailTemplateSubject,MailTemplateText,MailTemplateDocuments", "tdMailTemplates", "MailTemplateID=@ID", new QueryParams("ID", lTemplateID), "", "");
            if (rs.EOF) return string.Empty;
            sSubject = rs["MailTemplateSubject"].sValue;
            sDocumentIDs = rs["MailTemplateDocuments"].sValue;
            string sText = rs["MailTemplateText"].sValue;
            // Without an address the address and contact placeholders stay in subject and text, so
            // the caller can still replace them itself.
            if (oAddress != null)
            {
                sSubject = PlaceHolders.gsReplacePlaceholders(oClientInfo, oAddress.lAddressID, oAddress.lContactID, sSubject);
                sText = PlaceHolders.gsReplacePlaceholders(oClientInfo, oAddress.lAddressID, oAddress.lContactID, sText);
            }
            return sText;
        }

        /// <summary>Feste Empfänger der Vorlage (tdMailTemplateAddressListPos) als neue Listen von EMailAddress.</summary>
        public static bool gbGetTemplateAdresses(ClientInfo oClientInfo, int lTemplateID, ref Collection colTo, ref Collection colCC, ref Collection colBCC)
        {
            // The EMail instance is only used to load the template's recipients. If that throws,
            // the exception is logged and false is returned, and the caller's collections are left
            // unchanged.
            var oMail = new EMail();
            try
            {
                oMail.gAddTemplateAdresses(oClientInfo, lTemplateID);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString());
                return false;
            }
            // The caller's collections are replaced by the mail's collections rather than added
            // to.
            colTo = oMail.colTo;
            colCC = oMail.colCC;
            colBCC = oMail.colBCC;
            return true;
        }

        /// <summary>
        /// Speichert eine HTML-Mail im Postausgang des Absenders (lMailID) und versendet sie bei bSend.
        /// Mit sContactDesc wird je Empfänger-Adresse (oder für lAddressID) ein CRM-Kontakt angelegt (lContactID).
        /// Anhänge: lDocumentID und die Dokument-IDs in sDocumentIDs.
        /// </summary>
        public static bool gbSaveMail(ClientInfo oClientInfo, ref int lMailID, ref int lContactID, string sFrom, string sTo, string sCC, string sBCC, string sSubject, string sBody, int lDocumentID, bool bSend,
            string sContactDesc = "", string sContactType = "", string sContactTopic = "", string sContactResult = "", string sDocumentIDs = "",
            wfEnumImportance lPriority = wfEnumImportance.Normal, int lContactPartnerID = 0, int lAddressID = 0)
        {
            // The single document ID is placed in front of the list. For example, 12 and "5,7"
            // give "12,5,7", while 0 and "" give "".
            string sDocIDs = string.Join(",", new[] { lDocumentID > 0 ? lDocumentID.ToString() : "", sDocumentIDs ?? "" }.Where(s => s != ""));
            // The contact type, topic and result arrive as strings and are turned into numbers
            // with glCInt before they are passed on.
            return mbSaveMail(oClientInfo, ref lMailID, ref lContactID, sFrom, sTo, sCC, sBCC, sSubject, sBody, wfEnumBodyFormat.HTML, sDocIDs, bSend, lPriority,
                sContactDesc, DataTypeFunctions.glCInt(sContactType), DataTypeFunctions.glCInt(sContactTopic), DataTypeFunctions.glCInt(sContactResult), lContactPartnerID, lAddressID);
        }

        public static bool gbSaveMail(ClientInfo oClientInfo, SaveMailParams oParams)
        {
            // This overload has no CC, BCC, attachments or contact, and it throws away the mail ID
            // it gets back.
            int lMailID = 0, lContactID = 0;
            // lContentType is cast directly to wfEnumBodyFormat, so its number must match that
            // enum.
            return mbSaveMail(oClientInfo, ref lMailID, ref lContactID, oParams.sFrom, oParams.sTo, "", "", oParams.sSubject, oParams.sContent, (wfEnumBodyFormat)oParams.lContentType, "", oParams.bSend,
                wfEnumImportance.Normal, "", 0, 0, 0, 0, 0);
        }

        private static bool mbSaveMail(ClientInfo oClientInfo, ref int lMailID, ref int lContactID, string sFrom, string sTo, string sCC, string sBCC, string sSubject, string sBody, wfEnumBodyFormat lFormat,
            string sDocIDs, bool bSend, wfEnumImportance lPriority, string sContactDesc, int lContactType, int lContactTopic, int lContactResult, int lContactPartnerID, int lAddressID)
        {
            try
            {
                // An empty sender is replaced by the client's default sender. That address also
                // selects the outgoing folder and the SMTP setup below.
                if (string.IsNullOrEmpty(sFrom)) sFrom = sGetDefaultEMail(oClientInfo);
                // At least one of To, CC or BCC must be non-empty. Otherwise a translated error is
                // recorded and nothing is saved.
                if (string.IsNullOrEmpty(sTo) && string.IsNullOrEmpty(sCC) && string.IsNullOrEmpty(sBCC))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde kein Empfänger angegeben."));
                    return false;
                }
                var oMail = new EMail();
                // The mail is filed in the current user's outgoing folder for this sender; the
                // folder ID also decides which client class sends it.
                oMail.lFolderID = FolderFunctions.glCreateOutgoingFolder(oClientInfo, oClientInfo.oClientProperties.sCurrentUser, sFrom);
                oMail.oFrom = new EMailAddress(sFrom, "");
                mAddAddresses(oMail.colTo, sTo);
                mAddAddresses(oMail.colCC, sCC);
                mAddAddresses(oMail.colBCC, sBCC);
                oMail.sSubject = sSubject;
                oMail.lPriority = lPriority;
                oMail.dtDate = DateTime.Now;
                // Any body format other than HTML is stored as text/plain.
                oMail.colMailBody.Add(new EMailContent(lFormat == wfEnumBodyFormat.HTML ? "text/html" : "text/plain", sBody));
                // Document IDs may be separated by commas or semicolons. Entries that glCInt does
                // not turn into a positive number are skipped, so "12,,x;7" attaches 12 and 7.
                foreach (string s in sDocIDs.Split(',', ';').Where(s => DataTypeFunctions.glCInt(s) > 0))
                    oMail.colAttachments.Add(new EMailContent(oClientInfo, DataTypeFunctions.glCInt(s), 0));
                // The mail is saved before it is sent. Any error-type entry in oErrors, including
                // one recorded before this call, makes the method return false. lMailID is only
                // set after this check passes.
                if (!oMail.gbSaveInfo(oClientInfo) || oClientInfo.oErrors.lCount(dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError) > 0) return false;
                lMailID = oMail.lMailID;

                // If sending fails, the saved mail remains in the outgoing folder and lMailID
                // already holds its ID, even though false is returned.
                if (bSend)
                {
                    // The folder setting decides whether the Rebex-based client or the plain
                    // client does the sending.
                    EmailClient oClient = FolderFunctions.gbUseRebex(oClientInfo, oMail.lFolderID) ? new EmailClientRebex() : new EmailClient();
                    oClient.gbSetUpClient(oClientInfo, sFrom);
                    oClient.sFrom = sFrom;
                    oClient.sTo = sTo ?? "";
                    oClient.sCC = sCC ?? "";
                    oClient.sBCC = sBCC ?? "";
                    oClient.sSubject = sSubject;
                    oClient.sBody = sBody;
                    oClient.lMailFormat = lFormat;
                    oClient.lImportance = lPriority;
                    oClient.lMailID = lMailID;
                    if (sDocIDs != "") oClient.bAddDocuments(oClientInfo, sDocIDs);
                    if (!oClient.bSend(oClientInfo)) return false;
                }

                // Contacts are created only after the save (and the send, if requested) has
                // succeeded. With lAddressID one contact is created for that address. Otherwise
                // each To address is looked up and only the matched ones get a contact. When
                // several are created, lContactID holds the last one.
                if (!string.IsNullOrEmpty(sContactDesc))
                {
                    if (lAddressID > 0)
                        lContactID = new EMailAddress(sTo, "", lAddressID, lContactPartnerID).lAddContact(oClientInfo, lContactType, lContactTopic, sContactDesc, lContactResult, lMailID, 0, 0, "", 0, sDocIDs);
                    else
                        foreach (EMailAddress oAddress in oMail.colTo)
                        {
                            oAddress.SetAddressInfo(oClientInfo);
                            if (oAddress.lAddressID > 0)
                                lContactID = oAddress.lAddContact(oClientInfo, lContactType, lContactTopic, sContactDesc, lContactResult, lMailID, 0, 0, "", 0, sDocIDs);
                        }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged in full and also recorded as a message in oErrors, so the
                // caller sees the failure there.
                oClientInfo.LogSysEvent(ex.ToString());
                oClientInfo.oErrors.bAdd(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Splits a semicolon list, trims each entry and drops empty ones; "a@x; ;b@y" adds two
        /// addresses, and a null list adds none.
        /// </summary>
        private static void mAddAddresses(Collection colAddresses, string sAddresses)
        {
            foreach (string s in (sAddresses ?? "").Split(';').Select(s => s.Trim()).Where(s => s != ""))
                colAddresses.Add(new EMailAddress(s, ""));
        }

        /// <summary>
        /// Versendet die Vorlage an sToEMail: Platzhalter (asPlaceHolders → asPlaceHolderContents) und die der Adresse
        /// werden ersetzt, feste Empfänger und Dokumente der Vorlage kommen hinzu; Absender ist MailTemplateFrom, sonst sDefaultFrom.
        /// Ist in der Vorlage CreateContact gesetzt, wird ein CRM-Kontakt angelegt.
        /// </summary>
        public static bool gbSendMailTemplate(ClientInfo oClientInfo, SendMailTemplateParams oParams)
        {
            // This first read supplies only the sender and contact settings. A missing template
            // returns false before any mail is built.
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "MailTemplateFrom,CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType", "tdMailTemplates", "MailTemplateID=@ID", new QueryParams("ID", oParams.lTemplateID), "", "");
            if (rs.EOF) return false;
            string sSubject = "", sDocIDs = "";
            // gsGetTemplateText reads the same template again and replaces the address and contact
            // placeholders using lAddressID and lContactID.
            string sText = gsGetTemplateText(oClientInfo, oParams.lTemplateID, new EMailAddress(oParams.sToEMail, "", oParams.lAddressID, oParams.lContactID), ref sSubject, ref sDocIDs);
            // Caller placeholders are applied after the address placeholders, pairing names and
            // contents by index, first in the text and then in the subject. Translation
            // placeholders are resolved last.
            for (int i = 0; oParams.asPlaceHolders != null && i < oParams.asPlaceHolders.Length; i++)
            {
                sText = sText.Replace(oParams.asPlaceHolders[i], oParams.asPlaceHolderContents[i] ?? "");
                sSubject = sSubject.Replace(oParams.asPlaceHolders[i], oParams.asPlaceHolderContents[i] ?? "");
            }
            sText = Dictionary.gsTranslatePlaceholders(oClientInfo, sText, oParams.sForceLanguage ?? "");
            sSubject = Dictionary.gsTranslatePlaceholders(oClientInfo, sSubject, oParams.sForceLanguage ?? "");

            Collection colTo = new Collection(), colCC = new Collection(), colBCC = new Collection();
            gbGetTemplateAdresses(oClientInfo, oParams.lTemplateID, ref colTo, ref colCC, ref colBCC);
            // The explicit recipient comes first, then the template's fixed To addresses, and
            // empty entries are dropped; "k@x" plus a template address "o@y" gives "k@x;o@y".
            string sTo = string.Join(";", new[] { oParams.sToEMail ?? "" }.Concat(colTo.Cast<EMailAddress>().Select(o => o.sAddress)).Where(s => s != ""));
            string sCC = string.Join(";", colCC.Cast<EMailAddress>().Select(o => o.sAddress));
            string sBCC = string.Join(";", colBCC.Cast<EMailAddress>().Select(o => o.sAddress));
            // The template's sender wins over sDefaultFrom. If both are empty, mbSaveMail falls
            // back to the client default.
            string sFrom = rs["MailTemplateFrom"].sValue;
            if (string.IsNullOrEmpty(sFrom)) sFrom = oParams.sDefaultFrom;

            // Without CreateContact the contact description is passed as empty, and mbSaveMail
            // then creates no contact.
            bool bContact = rs["CreateContact"].bValue;
            int lMailID = 0, lContactID = 0;
            // Template mails are always sent, not only saved. The caller's contact ID is passed as
            // the contact partner.
            return mbSaveMail(oClientInfo, ref lMailID, ref lContactID, sFrom, sTo, sCC, sBCC, sSubject, sText, wfEnumBodyFormat.HTML, sDocIDs ?? "", true, wfEnumImportance.Normal,
                bContact ? rs["ContactDesc"].sValue : "", DataTypeFunctions.glCInt(rs["ContactType"].sValue), DataTypeFunctions.glCInt(rs["ContactTopic"].sValue), DataTypeFunctions.glCInt(rs["ContactResult"].sValue),
                oParams.lContactID, oParams.lAddressID);
        }

        /// <summary>
        /// This overload sets no forced language, so translation placeholders use an empty language
        /// value.
        /// </summary>
        public static bool gbSendMailTemplate(ClientInfo oClientInfo, int lTemplateID, int lAddressID, int lContactID, string sDefaultFrom, string sToEMail, string[] asPlaceHolders, string[] asPlaceHolderContents)
        {
            return gbSendMailTemplate(oClientInfo, new SendMailTemplateParams { lTemplateID = lTemplateID, lAddressID = lAddressID, lContactID = lContactID, sDefaultFrom = sDefaultFrom, sToEMail = sToEMail, asPlaceHolders = asPlaceHolders, asPlaceHolderContents = asPlaceHolderContents });
        }

        /// <summary>HTML- und Klartext einer Mail; fehlt der Klartext, wird er aus dem HTML gewonnen.</summary>
        public static bool gbGetContentBody(EMail oEMail, ref string sHtmlBody, ref string sPlainBody, ref bool bIsHtml)
        {
            try
            {
                sHtmlBody = oEMail.sContentBody("text/html") ?? "";
                sPlainBody = oEMail.sContentBody("text/plain") ?? "";
                // The mail counts as HTML exactly when it has a non-empty text/html part.
                bIsHtml = sHtmlBody != "";
                // Plain text is derived from the HTML only when the mail has no plain part of its
                // own.
                if (sPlainBody == "" && bIsHtml) sPlainBody = StringFunctions.gsConvertHTML2Plain(sHtmlBody);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Mailtext als HTML (bHTML: Text kodiert, Zeilenumbrüche als &lt;br&gt;) oder als Klartext aus HTML.</summary>
        public static string gsConvertMailText(string sText, bool bHTML)
        {
            if (string.IsNullOrEmpty(sText)) return string.Empty;
            // CRLF is first folded to LF so that each line break becomes exactly one <br>. For
            // example, "a<b\r\nc" becomes "a&lt;b<br>c".
            return bHTML ? WebUtility.HtmlEncode(sText).Replace("\r\n", "\n").Replace("\n", "<br>") : StringFunctions.gsConvertHTML2Plain(sText);
        }

        /// <summary>
        /// Versand über den zentralen Mail-Webservice (Adresse in der Einstellung MailWebServiceURL). Ohne Adresse oder
        /// bei Fehler false, damit der Aufrufer selbst per SMTP sendet.
        /// </summary>
        public static bool gbSendMailDorradorWebService(ClientInfo oClientInfo, wfEnumBodyFormat lFormat, string sFrom, string sTo, string sCC, string sBCC, string sSubject, string sBody, int lMailType = 0)
        {
            // Without the MailWebServiceURL setting no request is made and false is returned.
            string sUrl = dorrador.Sys.Main.Settings.gsGetSetting(oClientInfo, "MailWebServiceURL", "");
            if (string.IsNullOrEmpty(sUrl)) return false;
            try
            {
                using (var oWeb = new WebClient { Encoding = Encoding.UTF8 })
                {
                    var oValues = new NameValueCollection { { "From", sFrom }, { "To", sTo }, { "CC", sCC }, { "BCC", sBCC }, { "Subject", sSubject }, { "Body", sBody },
                        { "IsHTML", lFormat == wfEnumBodyFormat.HTML ? "1" : "0" }, { "MailType", lMailType.ToString() } };
                    // The fields are posted as form values, and only a response whose trimmed body
                    // is exactly "OK" counts as success.
                    return Encoding.UTF8.GetString(oWeb.UploadValues(sUrl, oValues)).Trim() == "OK";
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged and do not go into oErrors, so the caller can quietly
                // fall back to SMTP.
                oClientInfo.LogSysEvent("Mail-Webservice: " + ex.Message);
                return false;
            }
        }
    }
}
