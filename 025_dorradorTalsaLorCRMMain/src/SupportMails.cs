/*
 * Turns mail stored in support-enabled folders into support cases. After a mail event, OnAfter
 * checks the folder's SupportFolder flag and whether the mail is already on a case position.
 * mbCheckSupportMail then looks for an existing case number inside the subject. A match appends
 * the mail as a new position through mbInsertSupportCasePos; otherwise gbInsertSupportCase
 * resolves the sender to an address and contact and creates a new case. Both paths share one
 * settings object from GetSupportCaseGeneralProperties, where folder-specific values override
 * global ones. Both also link attachments, may send template replies, write tasks and raise events
 * for other subscribers.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Email;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using dorrador.TalsaLor.Base.MailTools;using dorrador.Sys.Document;

namespace dorrador.TalsaLor.CRM.Main
{
    /// <summary>
    /// Implements ISysEvents2; of its three handlers only OnAfter does any work.
    /// </summary>
    public class SupportMails : ISysEvents2
    {
        public void OnAfter(
            ClientInfo oClientInfo, String sPublisher, String sEventName,
            String sParams, Object oParam, ref Boolean bError, ref String sMsg)
        {
            // oParam must be an EMail; the direct cast throws for any other type, and the
            // publisher, event name and sParams are not checked.
            EMail oMail = (EMail)oParam;

            // Supporterstellung für diesen Ordner aktiviert?
            if (DataMethods.glGetDBValue(oClientInfo, "SupportFolder", "tdMailFolders", "MailFolderID=" + oMail.lFolderID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster) == 0)
            {
                // A folder whose SupportFolder value is 0, or which has no row at all (default 0),
                // is ignored.
                return;
            }

            // A mail already referenced by any position's MailID is skipped, so a repeated event
            // for the same mail does not add it twice.
            if (DataMethods.gbDBExists(oClientInfo, "MailID", "tdSupportCasePos", "MailID=" + oMail.lMailID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceMaster) == false)
            {
                // The Boolean result is not used here; failures surface only through logging and
                // the error list inside the called methods.
                mbCheckSupportMail(oClientInfo, oMail);
            }
        }

        public void OnBefore(
            ClientInfo oClientInfo, String sPublisher, String sEventName,
            String sParams, Object oParam, ref Boolean bCancel, ref String sMsg)
        {            
        }

        public void OnInfo(
            ClientInfo oClientInfo, String sPublisher, String sEventName,
            String sParams, Object oParam, ref String sMsg)
        {
        }

        /// <summary>
        /// Mail einem bestehenden Supportfall zuordnen, sonst einen neuen Supportfall anlegen.
        /// </summary>
        private Boolean mbCheckSupportMail(ClientInfo oClientInfo, EMail oEMail)
        {
            Boolean bSuccess = false;
            // Every case number, newest CaseID first, so when several numbers occur in one subject
            // the most recent case is tried first.
            dorrador.Sys.Data.FastRecordset frs = DataMethods.gfrsGetFastRecordset(
                oClientInfo,
                "CaseNumber",
                "tdSupportCases",
                "CaseID is not null", "",
                "CaseID DESC",
                PublicEnums.wfEnumDataSources.wfDataSourceMaster);

            // Falsche Zeichen entfernen
            String sCheckSubject = StringFunctions.gsRemoveXSS(StringFunctions.gsCleanupControlsChars(oEMail.sSubject));
            // Loaded once and handed to whichever path runs below.
            DynamicObject oGeneralProperties = moGetSupportCaseGeneralProperties(oClientInfo, oEMail.lFolderID);

            while (!frs.EOF)
            {
                // Plain substring test: case number 1042 matches subject 'Re: 1042 printer', but a
                // shorter number such as 104 would match that subject too, and the newest-first
                // order decides which is tried first.
                if (StringFunctions.InStr(1, sCheckSubject, frs.get_Item(0).sValue, false) > 0)
                {
                    // If attaching fails, the loop goes on with older case numbers that also occur
                    // in the subject.
                    if (mbInsertSupportCasePos(oClientInfo, frs.get_Item(0).sValue, oEMail, oGeneralProperties))
                    {
                        bSuccess = true;
                        break;
                    }
                }
                frs.MoveNext();
            }
            // No case number was found in the subject, or none of the matching cases could take
            // the mail, so a new case is created instead.
            if (!bSuccess)
            {
                bSuccess = gbInsertSupportCase(oClientInfo, oEMail, oGeneralProperties);
            }            
            return bSuccess;
        }

        /// <summary>
        /// Lesen des Mail-Textes als Klartext
        /// </summary>
        private String msGetPlainBody(ClientInfo oClientInfo, EMail oEMail)
        {
            String sMailHtmlBody = String.Empty;
            String sMailPlainBody = String.Empty;
            Boolean bIsHtmlText = false;

            // On failure the event is logged and the caller gets an empty text, so the position or
            // case is still created with an empty comment.
            if (MailTools.gbGetContentBody(oEMail, ref sMailHtmlBody, ref sMailPlainBody, ref bIsHtmlText) == false)
            {
                oClientInfo.LogSysEvent("Fehler beim Ermitteln des Mailtextes mit gbGetContentBody!");
                return String.Empty;
            }
            else
            {
                sMailHtmlBody = String.Empty;                
                // Only the plain-text part is returned; the HTML part is discarded.
                return sMailPlainBody;
            }
        }

        /// <summary>
        /// Appends the mail as a position to the case whose CaseNumber equals sCaseNumber, then
        /// links attachments, may send a template reply, sets the answer state and a task for
        /// incoming mail, and raises an after-event. Returns false only when the case cannot be
        /// loaded, the position cannot be initialised, or the answer-state save fails.
        /// </summary>
        public Boolean mbInsertSupportCasePos(ClientInfo oClientInfo, String sCaseNumber, EMail oEMail, DynamicObject oProperties)
        {
            // Text der Mail
            String sMailText = msGetPlainBody(oClientInfo, oEMail);

            // Fall bestimmen
            Int32 lCaseID = DataMethods.glGetDBValue(
                oClientInfo,
                "CaseID",
                "tdSupportCases",
                "CaseNumber=" + DataTools.gsStr2Sql(sCaseNumber),
                0,
                PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            // lCaseID is 0 when no case carries that number, because 0 is the lookup default.
            SupportCase oSupportCase = new SupportCase();

            // Vorhandenen Fall für neue Position laden
            if (oSupportCase.gbLoad(oClientInfo, lCaseID, true) == false)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Supportfalls!"));
                return false;
            }       

            // Eine Anlageposition anhaengen
            SupportCasePos oSupportCasePos = new SupportCasePos();
            if (oSupportCasePos.gbNew(oClientInfo, oSupportCase, "Creation") == false)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Anlageposition konnte nicht erstellt werden!"));
                return false;
            }

            // AnswerPosType wins; when it is 0 or missing, the PosType used for new cases is
            // taken.
            Int32 lPosType = oProperties.get_lProp("AnswerPosType", 0);
            if (lPosType == 0) lPosType = oProperties.get_lProp("PosType", 0);
            oSupportCasePos.oMembers.set_Prop("PosType", lPosType);
            oSupportCasePos.oMembers.set_Prop("PosComment", sMailText);
            oSupportCasePos.oMembers.set_Prop("BySupportMail", -1);
            // Mail from an outgoing folder, or from an IMAP subfolder reported as outgoing, is
            // stored as SendMailID with its send date; any other mail as MailID with its received
            // date. This choice later decides whether the answer state and task are applied.
            if (oEMail.sFolderTypeName == "mfOutgoing" || (oEMail.sFolderTypeName == "mfIMAPSub" && FolderFunctionsImap.gbIsOutgoingFolder(oClientInfo, oEMail.lFolderID)))
            {
                oSupportCasePos.oMembers.set_Prop("SendMailID", oEMail.lMailID);
                oSupportCasePos.oMembers.set_Prop("PosDate", oEMail.dtDate);
                oSupportCasePos.oMembers.set_Prop("PosDueDate", oEMail.dtDate);
            }
            else
            {
                oSupportCasePos.oMembers.set_Prop("MailID", oEMail.lMailID);
                oSupportCasePos.oMembers.set_Prop("PosDate", oEMail.dtReceivedDate);
                oSupportCasePos.oMembers.set_Prop("PosDueDate", oEMail.dtReceivedDate);
            }
            
            // An empty cleaned subject gives the translated default description instead.
            String sMailSubject = StringFunctions.gsRemoveXSS(StringFunctions.gsCleanupControlsChars(oEMail.sSubject));
            if (!String.IsNullOrEmpty(sMailSubject))
                oSupportCasePos.oMembers.set_Prop("PosDesc", StringFunctions.gsCleanupControlsChars(sMailSubject));
            else
                oSupportCasePos.oMembers.set_Prop("PosDesc", Dictionary.gsTranslate(oClientInfo, "Neuer Supportfalleintrag"));

            // A failure here is only logged with the collected error text; the method goes on to
            // attachments and events and still returns true.
            if (SupportCasePosFunctions.gbCreatePosition(oClientInfo, oSupportCasePos) == false)
                oClientInfo.LogSysEvent("E-Mail konnte nicht als Position angehangen werden: " + oClientInfo.oErrors.sErrText());

            mbAddCaseAttachments(oClientInfo, oEMail, oSupportCase);

            // Vorlagenmail senden falls die Mail mit der Adresse des Kunden übereinstimmt
            int lTemplateID = oProperties.get_lProp("AnswerAssignedTemplateID", 0);
            // The template is only considered when AnswerAssignedTemplateID names an existing row
            // in tdMailTemplates.
            if (lTemplateID != 0 && DataMethods.gbDBExists(oClientInfo, "1", "tdMailTemplates", "MailTemplateID=" + lTemplateID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceMaster))
            {
                // Looks for an outgoing-mail position on this case dated within the last five
                // minutes. If one exists, no template is sent: a mail at 10:04 after a reply at
                // 10:00 gets none, one at 10:06 may.
                String sWhere = "CaseID=" + lCaseID.ToString() + " AND SendMailID IS NOT NULL AND PosDate>=" + DataTools.gsDateTime2Sql((DateTime.Now.AddMinutes(-5)));
                bool bSent = DataMethods.gbDBExists(oClientInfo, "PosID", "tdSupportCasePos", sWhere, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if (!bSent)
                {
                    string sMail = null;
                    // The address compared is the case contact's EMail, or, when there is no
                    // contact or it has no EMail, the EMail of the case's address.
                    int lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSupportCases", "CaseID=" + lCaseID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                    if (lContactID != 0) sMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdContacts", "ContactID=" + lContactID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                    if (string.IsNullOrEmpty(sMail))
                    {
                        int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSupportCases", "CaseID=" + lCaseID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                        sMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                    }

                    // Sent only when the sender equals that address, ignoring case under the
                    // current culture; a sender not tied to the case gets no template.
                    if (String.Equals(sMail, oEMail.sFrom, StringComparison.CurrentCultureIgnoreCase))
                    {
                        SupportCaseTools.gbSendTemplateEMail(oClientInfo, lTemplateID, lCaseID, oEMail.sFrom);
                    }
                }
            }

            // MailID is set only on the incoming branch above, so outgoing mail skips the answer
            // state and the task.
            if (oSupportCasePos.oMembers.get_lProp("MailID", 0) > 0)
            {
                // Antwortstatus setzen
                Boolean bInit = oSupportCase.gbSetAnswerProperties(oClientInfo, oProperties);
                // The case is saved only when gbSetAnswerProperties returns true; a failed save
                // returns false after the position has already been created.
                if (bInit)
                {
                    if (oSupportCase.gbSave(oClientInfo, true) == false) return false;
                }

                // Aufgabe schreiben
                mAddTask(oClientInfo, oEMail, oProperties.get_sProp("AnswerSupportTaskUser", ""), oSupportCase.oMembers.get_lProp("CaseID", 0));
            }

            // Subscribers to the after-event receive the case, the new position, the mail and the
            // settings under these keys.
            DynamicObject oResp = new DynamicObject();
            oResp.set_Prop("Case", oSupportCase);
            oResp.set_Prop("Pos", oSupportCasePos);
            oResp.set_Prop("Mail", oEMail);
            oResp.set_Prop("Properties", oProperties);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupportMails", "InsertSupportCasePos", "", oResp);

            return true;
        }

        /// <summary>
        /// Dateianhänge mit dem Servicefall verlinken
        /// </summary>
        private Boolean mbAddCaseAttachments(ClientInfo oClientInfo, EMail oEMail, SupportCase oCase)
        {
            // Anlagen dem Supportfall hinzufügen
            foreach (EMailContent content in oEMail.colAttachments)
            {
                // Supportfall mit der Anlage die in der Mail enthalten ist verknüpfen linken
                DocDocumentsT.gbAddDocumentRef(oClientInfo, content.lDocID, oCase.oMembers.get_lProp("CaseID", 0), 10);

                // Umwandlungsoption testen
                DocDocumentsT.gbConvert2Doc(oClientInfo, content.lDocID);
            }            
            // Always returns true; results of the document calls are not checked, and both callers
            // ignore this value.
            return true;
        }

        /// <summary>
        /// Supportfall anlegen
        /// </summary>
        public bool gbInsertSupportCase(ClientInfo oClientInfo, EMail oEMail, DynamicObject oProperties)
        {
            int lContactID = 0;
            string sMailText = string.Empty;
            string sMailSubject = string.Empty;
            int lAddressID = 0;

            // The before-event lets subscribers preset AddressID and ContactID on oCasePrep; a
            // nonzero AddressID skips the whole sender lookup below.
            var oCasePrep = new DynamicObject();
            oCasePrep.set_Prop("Properties", oProperties);
            oCasePrep.set_Prop("SourceMail", oEMail);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SupportMails", "InsertSupportCase", "", oCasePrep);
            lAddressID = oCasePrep.get_lProp("AddressID", 0);
            lContactID = oCasePrep.get_lProp("ContactID", 0);
           
            // Debitor anhand der Senderadresse ermitteln
            if (lAddressID == 0 && !string.IsNullOrEmpty(oEMail.sFrom))
            {
                // First pass: only active contacts on an active address, matched by the exact
                // sender EMail.
                lContactID = DataMethods.glGetDBValue(oClientInfo, "c.ContactID", "tdContacts c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID", "c.InActive=0 AND a.InActive=0 AND c.EMail=" + DataTools.gsStr2Sql(oEMail.sFrom), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if (lContactID == 0)
                {
                    // In privaten Kontakten suchen
                    FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ap.ContactID,ap.AddressID", "tdMailAddressesPrivate ap INNER JOIN tdAddresses a ON a.AddressID=ap.AddressID INNER JOIN tdContacts c ON c.ContactID=ap.ContactID", "a.InActive=0 AND c.InActive=0 AND ap.EMail=" + DataTools.gsStr2Sql(oEMail.sFrom), "", "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                    // A private mail address yields both contact and address, so the address found
                    // here survives the checks below.
                    if (!frs.EOF)
                    {
                        // Wenn es passende private Kontakt- und Adressdaten gibt, dann diese bevorzugen
                        lContactID = frs.get_Item(0).lValue;
                        lAddressID = frs.get_Item(1).lValue;
                    }
                    frs.Close();
                }
                // A contact found without an address takes its own AddressID; failing that, an
                // active address with the sender EMail is tried.
                if (lContactID != 0 && lAddressID == 0)
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdContacts", "InActive=0 AND ContactID=" + lContactID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if (lAddressID == 0)
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "InActive=0 AND EMail=" + DataTools.gsStr2Sql(oEMail.sFrom), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
               
                // Second pass repeats the lookups without the InActive filters. Its ContactID
                // replaces the first pass's value even when that was nonzero, while AddressID is
                // kept unless it is still 0 or the private-address query runs and finds a row.
                lContactID = DataMethods.glGetDBValue(oClientInfo, "c.ContactID", "tdContacts c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID", "c.EMail=" + DataTools.gsStr2Sql(oEMail.sFrom), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if (lContactID == 0)
                {
                    // In privaten Kontakten suchen
                    FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ap.ContactID,ap.AddressID", "tdMailAddressesPrivate ap INNER JOIN tdAddresses a ON a.AddressID=ap.AddressID INNER JOIN tdContacts c ON c.ContactID=ap.ContactID", "ap.EMail=" + DataTools.gsStr2Sql(oEMail.sFrom), "", "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                    if (!frs.EOF)
                    {
                        // Wenn es passende private Kontakt- und Adressdaten gibt, dann diese bevorzugen
                        lContactID = frs.get_Item(0).lValue;
                        lAddressID = frs.get_Item(1).lValue;
                    }
                    frs.Close();
                }
                if (lContactID != 0 && lAddressID == 0)
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdContacts", "ContactID=" + lContactID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if (lAddressID == 0)
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "EMail=" + DataTools.gsStr2Sql(oEMail.sFrom), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            }

            // Marks that the case falls back to the configured default address; it later selects
            // the unknown-sender reply template and its recipient.
            Boolean bHasUnknownAddress = false;
            // Wenn keine Adresse hinzugefügt werden konnte den Standardkunden nehmen
            if (lAddressID == 0)
            {
                lAddressID = oProperties.get_lProp("AddressID", 0);
                bHasUnknownAddress = true;
            }

            // Ohne Adresse kann kein Fall angelegt werden
            if (lAddressID == 0)
            {
                // Without a resolved or default address no case is created; the log text points to
                // the settings dialog.
                oClientInfo.LogSysEvent("Servicefall konnte nicht erstellt werden. Kein Benutzer im Konfigurationsdialog ausgewählt!");
                return false;
            }

            SupportCase oSupportCase = new SupportCase();
            if (oSupportCase.gbNew(oClientInfo) == false)
            {
                oClientInfo.LogSysEvent("Fehler beim Initialisieren des Supportfalles!");
                return false;
            }

            sMailSubject = StringFunctions.gsRemoveXSS(StringFunctions.gsCleanupControlsChars(oEMail.sSubject));
            if (!String.IsNullOrEmpty(sMailSubject)) oSupportCase.oMembers.set_Prop("CaseDesc", StringFunctions.gsCleanupControlsChars(sMailSubject));
            else oSupportCase.oMembers.set_Prop("CaseDesc", Dictionary.gsTranslate(oClientInfo, "Neuer Supportfall"));

            if (SupportCaseFunctions.gbSetAddress(oClientInfo, oSupportCase, lAddressID) == false)
            {
                oClientInfo.LogSysEvent("Fehler beim Setzen der Adresse!");
                return false;
            }

            sMailText = msGetPlainBody(oClientInfo, oEMail);
            // Control characters are stripped again, with the extra flag set, before the text
            // becomes the support question and position comment.
            sMailText = StringFunctions.gsCleanupControlsChars(sMailText, true);

            // Abteilung, Status, Priorität und Debitor vorbelegen
            SupportCaseFunctions.gbChangeDepartment(oClientInfo, oSupportCase,  oProperties.get_lProp("SupportDepartment", 0));
            SupportCaseFunctions.gbChangeStatus(oClientInfo, oSupportCase, oProperties.get_lProp("AutoSupportCaseState", 0));
            oSupportCase.oMembers.set_Prop("CasePriority", oProperties.get_lProp("AutoSupportPriority", 0));
            oSupportCase.oMembers.set_Prop("Category1", oProperties.get_sProp("AutoSupportCategories1", ""));
            oSupportCase.oMembers.set_Prop("SupportSource", oProperties.get_lProp("AutoSupportCaseSource", 0));
            oSupportCase.oMembers.set_Prop("ContactID", lContactID);
            oSupportCase.oMembers.set_Prop("SupportQuestion", sMailText);
            oSupportCase.oMembers.set_Prop("HandlingUser", null);
            // CaseState is read straight from the global AutoSupportCaseState row, so a
            // folder-specific value in oProperties, which gbChangeStatus used above, does not
            // reach this member.
            oSupportCase.oMembers.set_Prop("CaseState", DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName=" + DataTools.gsStr2Sql("AutoSupportCaseState"), 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster));

            // Eine Anlageposition anhaengen
            SupportCasePos oSupportCasePos = new SupportCasePos();
            if (oSupportCasePos.gbNew(oClientInfo, oSupportCase, "Creation") == false)
            {
                oClientInfo.LogSysEvent("Anlageposition konnte nicht erstellt werden!");
                return false;
            }

            // The creation position takes PosType rather than AnswerPosType and the case
            // description. Unlike appended positions, it always records MailID with the received
            // date.
            oSupportCasePos.oMembers.set_Prop("PosType", oProperties.get_lProp("PosType", 0));
            oSupportCasePos.oMembers.set_Prop("PosDesc", oSupportCase.oMembers.get_sProp("CaseDesc", ""));
            oSupportCasePos.oMembers.set_Prop("PosComment", sMailText);
            oSupportCasePos.oMembers.set_Prop("BySupportMail", -1);
            oSupportCasePos.oMembers.set_Prop("MailID", oEMail.lMailID);
            oSupportCasePos.oMembers.set_Prop("PosDate", oEMail.dtReceivedDate);
            oSupportCasePos.oMembers.set_Prop("PosDueDate", oEMail.dtReceivedDate);

            // Added to the case's position collection before the save; it is not passed to
            // gbCreatePosition as in mbInsertSupportCasePos.
            oSupportCase.oPositions.bAdd(oSupportCasePos);

            // Nummer bestimmen und ggf. überbelegt ändern
            String sMsg = "";
            // '*' or an empty number is replaced by a newly formatted SupportCases number.
            if (oSupportCase.oMembers.get_sProp("CaseNumber", "") == "*" || String.IsNullOrEmpty(oSupportCase.oMembers.get_sProp("CaseNumber", "")))
                oSupportCase.oMembers.set_Prop("CaseNumber", BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "SupportCases"));

            // If that number is already taken, it is reset to '*' before the save.
            if (!Entities.gbCheckUniqueField(oClientInfo, "SupportCases", oSupportCase.oMembers.get_sProp("CaseID", ""), "CaseNumber", oSupportCase.oMembers.get_sProp("CaseNumber", ""), ref sMsg))
            {
                // Wenn die Id schon belegt ist, dann  belegen lassen
                oSupportCase.oMembers.set_Prop("CaseNumber", "*");
            }

            // neuen Fall speichern
            if (oSupportCase.gbSave(oClientInfo) == false)
            {
                oClientInfo.LogSysEvent("Der Supportfall konnte nicht gespeichert werden!" + Environment.NewLine + oClientInfo.oErrors.sErrText());
                return false;
            }
            
            // Attachments are linked only after a successful save, using the case's CaseID.
            mbAddCaseAttachments(oClientInfo, oEMail, oSupportCase);

            // Kein separates Benachrichtigungsmail
            oCasePrep = new DynamicObject();
            // The after-event carries the new CaseID; a subscriber can set NoMail to true to
            // suppress the reply.
            oCasePrep.set_Prop("CaseID", oSupportCase.oMembers.get_lProp("CaseID", 0));
            oCasePrep.set_Prop("Properties", oProperties);
            oCasePrep.set_Prop("SourceMail", oEMail);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupportMails", "InsertSupportCase", "", oCasePrep);
            bool bNoMail = oCasePrep.get_bProp("NoMail", false);

            // Wenn ContactID und AddressID und Betreff gleich sind, und der letzte Fall innerhalb
            // von 10 Minuten erstellt wurde, dann keine Mail senden.
            if (!bNoMail)
            {
                // Counts distinct cases with the same ContactID, AddressID and CaseDesc that were
                // created in the last ten minutes and already have a SendMailID position. A count
                // above one suppresses the reply: 2 matching cases suppress it, 1 does not.
                string sSql = "SELECT COUNT(CaseID) FROM ";
                sSql += "(SELECT c.CaseID FROM tdSupportCases c INNER JOIN tdSupportCasePos cp ON cp.CaseID=c.CaseID AND cp.SendMailID IS NOT NULL WHERE ";
                sSql += "c.ContactID=@ContactID AND c.AddressID=@AddressID AND c.CaseDesc=@CaseDesc AND c.CreationDate>@CreationDate";
                sSql += " GROUP BY c.CaseID) AS t";
                var querParams = new QueryParams("ContactID", oSupportCase.oMembers.get_lProp("ContactID", 0));
                querParams.AddParamInt("AddressID", oSupportCase.oMembers.get_lProp("AddressID", 0));
                querParams.AddParamString("CaseDesc", oSupportCase.oMembers.get_sProp("CaseDesc", ""));
                querParams.AddParamDateTime("CreationDate", DateTime.Now.AddMinutes(-10));
                var frs = DataMethods.gfrsGetFastRecordsetDirectPQ(oClientInfo, sSql, querParams);
                bNoMail = !frs.EOF && frs.get_Item(0).lValue > 1;
            }
            if (!bNoMail)
            {
                // Rückantwort senden
                int lMailTemplateID;
                string sEmail = "";
                // Unknown sender: AnswerNewUnknownTemplateID, addressed to the mail's sender. A
                // known address uses AnswerNewTemplateID and passes an empty recipient.
                if (bHasUnknownAddress)
                {
                    lMailTemplateID = oProperties.get_lProp("AnswerNewUnknownTemplateID", 0);
                    sEmail = oEMail.sFrom;                    
                }
                else
                {
                    lMailTemplateID = oProperties.get_lProp("AnswerNewTemplateID", 0);
                }
                // Sent only when the chosen template ID exists in tdMailTemplates.
                if (lMailTemplateID != 0 && DataMethods.gbDBExists(oClientInfo, "1", "tdMailTemplates", "MailTemplateID=" + lMailTemplateID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceMaster))
                {
                    SupportCaseTools.gbSendTemplateEMail(oClientInfo, lMailTemplateID, oSupportCase.oMembers.get_lProp("CaseID", 0), sEmail);
                }
            }

            // Aufgabe schreiben
            mAddTask(oClientInfo, oEMail, oProperties.get_sProp("SupportTaskUser", ""), oSupportCase.oMembers.get_lProp("CaseID", 0));

            // Returns true once the case is saved, whatever happened with the reply or the task.
            return true;
        }

        /// <summary>
        /// Writes one tsTasks row for sTaskUser, using the cleaned subject as description and text;
        /// nothing happens when sTaskUser is empty.
        /// </summary>
        private void mAddTask(ClientInfo oClientInfo, EMail oEMail, string sTaskUser, int lCaseID)
        {
            if (!string.IsNullOrEmpty(sTaskUser))
            {
                string sMailSubject = StringFunctions.gsRemoveXSS(StringFunctions.gsCleanupControlsChars(oEMail.sSubject));
                string sTaskDesc = Dictionary.gsTranslate(oClientInfo, "Neue SupportMail:") + " " + sMailSubject;
                // The creator is the AdminUser property from tsSecBaseData, or 'Shop' when that is
                // empty.
                string sCreatorName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tsSecBaseData", "PropertyName='AdminUser'", "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                string sTime = "00:00:00", sTimeEnd = "00:00:00";
                int lTaskID = RecordID.glGetNextRecordID(oClientInfo, "tsTasks");
                if (sCreatorName.Length == 0) sCreatorName = "Shop";
                String strSQLQuery = "INSERT INTO tsTasks(TaskID,TaskDesc,UserName,CreatorName,TaskDate,CreationDate,TaskCycle,TaskText,TaskType, TaskState, TaskCommand, TaskDueDate, TaskTimeFrom,TaskTimeTo,Importance,PercentComplete)" +
                @"VALUES(" + lTaskID.ToString() + "," + DataTools.gsStr2Sql(sTaskDesc) + "," + DataTools.gsStr2Sql(sTaskUser) + "," + DataTools.gsStr2Sql(sCreatorName) + "," +
                    DataTools.gsDate2Sql(DateTime.Today) + "," + DateTime.Now.gs2Sql(true) + "," + (0).ToString() + "," + DataTools.gsStr2Sql(sTaskDesc) + "";
                // With a case, TaskType, TaskState and TaskCommand become 2, 0 and
                // 'SupportCases;<id>', e.g. 'SupportCases;57' for case 57; without a case all
                // three are 0.
                if (lCaseID != 0)
                    strSQLQuery += ",2,0,'SupportCases;" + lCaseID.ToString() + "'";
                else
                    strSQLQuery += ",0,0,0";
                // The due date is today, both times are midnight, and Importance and
                // PercentComplete are 0.
                strSQLQuery += "," + DataTools.gsDate2Sql(DateTime.Today) + "," + DataTools.gsStr2Sql(sTime) + "," + DataTools.gsStr2Sql(sTimeEnd) + "," + (0).ToString() + "," + (0).ToString() + ")";
                // The execute result is not checked.
                DataMethods2.glDBExecute(oClientInfo, strSQLQuery);
            }
        }

        public DynamicObject moGetSupportCaseGeneralProperties(ClientInfo oClientInfo, int lFolderID)
        {
            return GetSupportCaseGeneralProperties(oClientInfo, lFolderID);
        }

        /// <summary>
        /// Builds the settings object. Every row of tdSupportCaseGeneralProperties first becomes a
        /// property; then, for a nonzero folder, rows ending in _FOLDER_&lt;id&gt; with a non-empty
        /// value overwrite the base name. For folder 7, PosType_FOLDER_7 = 3 replaces PosType.
        /// </summary>
        public static DynamicObject GetSupportCaseGeneralProperties(ClientInfo oClientInfo, int lFolderID)
        {
            var oRetVal = new DynamicObject();
            FastRecordset frs = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, "SELECT PropertyName,PropertyValue FROM tdSupportCaseGeneralProperties");
            while (!frs.EOF)
            {
                // Base values are stored as the raw field Value, while the folder overrides below
                // are stored as strings.
                oRetVal.set_Prop((frs.get_Fields(0)).sValue, frs.get_Fields(1).Value);
                frs.MoveNext();
            }
            frs.Close();
            // Folder 0 gets only the global settings.
            if (lFolderID != 0)
            {
                String sPropName = string.Empty;
                frs = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, "SELECT PropertyName,PropertyValue FROM tdSupportCaseGeneralProperties WHERE PropertyName LIKE " + DataTools.gsStr2Sql("%_FOLDER_" + lFolderID.ToString()));
                while (!frs.EOF)
                {
                    if (!string.IsNullOrEmpty(frs.get_Item(1).sValue))
                    {
                        // Stripping the suffix turns e.g. PosType_FOLDER_7 back into PosType, so
                        // it overwrites the global entry.
                        sPropName = StringFunctions.Replace(frs.get_Fields(0).sValue, "_FOLDER_" + lFolderID.ToString(), string.Empty, true);
                        oRetVal.set_Prop(sPropName, frs.get_Item(1).sValue);
                    }
                    frs.MoveNext();
                }
                frs.Close();
            }
            return oRetVal;
        }

        /// <summary>
        /// Returns ResponseMailText_FOLDER_&lt;id&gt;, falling back to the global ResponseMailText
        /// when the folder is 0 or its value is empty; the result is empty if neither exists.
        /// </summary>
        public static string gsGetSubjectGeneralProperty(ClientInfo oClientInfo, int lFolderID)
        {
            string sRetVal = string.Empty;
            if (lFolderID != 0)
            {
                sRetVal = DataMethods.gsGetDBValuePQ(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName=@PropertyName", new QueryParams("PropertyName", "ResponseMailText_FOLDER_" + lFolderID.ToString()), "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            }
            if (string.IsNullOrEmpty(sRetVal))
            {
                sRetVal = DataMethods.gsGetDBValuePQ(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName=@PropertyName", new QueryParams("PropertyName", "ResponseMailText"), "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            }
            return sRetVal;
        }
    }
}
