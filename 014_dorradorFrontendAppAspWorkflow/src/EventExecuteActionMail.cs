/*
 * Turns one workflow rule's mail action into a saved e-mail. OnAfter receives the workflow data
 * and loads the triggering record's address, contact, representative and project IDs. It then
 * builds To, Cc and Bcc from the action's XML settings, the mail template and an optional
 * attribute value. Subject and body come from the template or the XML, and
 * msReplaceTextPlaceholders fills $...$ tokens from the order, customer, project and current user.
 * Order documents can be generated or collected as attachments, a SaveMail before-event may still
 * change recipients and subject, and each successful save is recorded in
 * tdWorkflowRuleProcessings.
 */
namespace dorrador.FrontendApp.AspWorkflow
{
    using System;
    using dorrador.TalsaLor.Base.MailTools;
    using dorrador.Sys.Data;
    using dorrador.Sys.Email;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Xml;
    using PublicEnums = dorrador.Sys.Data.PublicEnums;
    using dorrador.FrontendApp.Print;

    /// <summary>
    /// Implements ISysEvents2; only OnAfter has a body, the other two members are empty.
    /// </summary>
    public class EventExecuteActionMail : ISysEvents2
    {
        /// <summary>
        /// Runs the whole mail action for one firing of a workflow rule. sPublisher, sEventName and
        /// sParams are not read, and bError and sMsg are never set; a missing sender is reported
        /// only through LogSysEvent.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // oParam must be a DynamicObject or null: the direct cast throws for any other type,
            // while null ends the action before any query runs.
            DynamicObject oWorkflowData = (DynamicObject)oParam;

            if (oWorkflowData == null) return;

            // Entity selects which table the IDs below come from. EntityRecordID is that table's
            // key (order, customer or address ID), and RuleID goes into event data, the log text
            // and the processing row.
            string sEntity = oWorkflowData.get_sProp("Entity", "");
            int lEntityID = oWorkflowData.get_lProp("EntityID", 0);
            int lRuleID = oWorkflowData.get_lProp("RuleID", 0);
            int lEntityRecordID = oWorkflowData.get_lProp("EntityRecordID", 0);

            // XmlRootParam holds the action's settings; every option below (recipients, template,
            // texts, attachments, priority) is read as sub-node text from this node.
            XmlNode oRootNode = (XmlNode)oWorkflowData.get_oProp("XmlRootParam", null);

            // These IDs stay 0 unless the entity branch below fills them, and
            // msGetActionDynamicRecipient treats 0 or less as no such party.
            int lAddressID = 0;
            int lContactID = 0;
            int lRepresentativeID = 0;
            int lRepresentativeID2 = 0;
            int lDeliveryAddressID = 0;
            int lInvoiceAddressID = 0;
            int lInvoiceCustomerID = 0;
            int lProjectID = 0;

            FastRecordset rs = new FastRecordset();
            // Only these four entity names load IDs; any other entity leaves them all at 0, so
            // only address-ID, template and attribute recipients can apply. Columns are read by
            // position, so each column list must keep the order of the rs[index] reads below it.
            switch (sEntity)
            {
                case "SalesOrders":
                    rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "AddressID,ContactID,RepresentativeID,DeliveryAddressID,ProjectID,InvoiceTo", "tdSalesOrders", "OrderID=@OrderID", new dorrador.Sys.Data.QueryParams("OrderID", lEntityRecordID));
                    if (!rs.EOF) {
                        lAddressID = rs[0].lValue;
                        lContactID = rs[1].lValue;
                        lRepresentativeID = rs[2].lValue;
                        lDeliveryAddressID = rs[3].lValue;
                        lProjectID = rs[4].lValue;
                        lInvoiceCustomerID = rs[5].lValue;
                        // InvoiceTo holds a customer ID. When it is set, that customer's AddressID
                        // becomes the invoice address used by the OrderInvoice role, and the
                        // customer ID is also passed on to gbSaveMail.
                        if (lInvoiceCustomerID > 0) {
                            lInvoiceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lInvoiceCustomerID.ToString());
                        }
                    }
                    break;

                case "PurchaseOrders":
                    rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "AddressID,ContactID,RepresentativeID,ProjectID", "tdPurchaseOrders", "OrderID=@OrderID", new dorrador.Sys.Data.QueryParams("OrderID", lEntityRecordID));
                    if (!rs.EOF) {
                        lAddressID = rs[0].lValue;
                        lContactID = rs[1].lValue;
                        lRepresentativeID = rs[2].lValue;
                        lProjectID = rs[3].lValue;
                    }
                    break;

                case "Customers":
                    // Customers join their address to read the address-level representative into
                    // lRepresentativeID2. It is kept apart from the customer's own Representative,
                    // so the AddrRepresentative and Representative roles can resolve to different
                    // people.
                    rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "a.AddressID,c.Representative,a.AddrRepresentativeID", "tdCustomers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID", "CustomerID=@CustomerID", new dorrador.Sys.Data.QueryParams("CustomerID", lEntityRecordID));
                    if (!rs.EOF) {
                        lAddressID = rs[0].lValue;
                        lRepresentativeID = rs[1].lValue;
                        lRepresentativeID2 = rs[2].lValue;
                    }
                    break;

                case "Addresses":
                    // For Addresses the record ID is the AddressID itself; contact, delivery,
                    // invoice and project IDs stay 0.
                    rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "a.AddressID,a.AddrRepresentativeID", "tdAddresses a", "AddressID=@AddressID", new dorrador.Sys.Data.QueryParams("AddressID", lEntityRecordID));
                    if (!rs.EOF) {
                        lAddressID = rs[0].lValue;
                        lRepresentativeID2 = rs[1].lValue;
                    }
                    break;
            }

            string sMailTo = "";
            string sMailCc = "";
            string sMailBcc = "";
            string sMailSubject = "";
            string sMailText = "";

            // Set from the first non-empty To value and later handed to gsGetTemplateText;
            // recipients added after that point don't change it.
            EMailAddress oEmailAddress = null;

            // OnlyWithTo is applied twice. The To role returns empty when the resolved party has
            // no e-mail, and the mail is not saved at all when To ends up empty.
            bool bOnlyWithTo = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "OnlyWithTo", ""));

            // To, Cc and Bcc are each built from a role recipient (such as Customer or
            // Representative) followed by a fixed address ID, joined with semicolons. Cc and Bcc
            // pass false for the no-e-mail flag.
            string sDynamicRecipient = msGetActionDynamicRecipient(oClientInfo, XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailToRecipient", ""), lAddressID, lContactID, lRepresentativeID, lRepresentativeID2, lDeliveryAddressID, lInvoiceAddressID, lEntityRecordID, sEntity, lRuleID, bOnlyWithTo);
            sMailTo = msAppendEMail(sMailTo, sDynamicRecipient);
            if (sMailTo.bIsNotNullOrEmpty())
                oEmailAddress = new EMailAddress(sMailTo);

            // If the role recipient left To empty, the address-ID recipient alone becomes
            // oEmailAddress; otherwise oEmailAddress keeps the role recipient.
            string sAddressIDRecipient = msGetActionAddressIDRecipient(oClientInfo, DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailToAddressID", "")));
            sMailTo = msAppendEMail(sMailTo, sAddressIDRecipient);
            if (oEmailAddress == null && sMailTo.bIsNotNullOrEmpty())
                oEmailAddress = new EMailAddress(sMailTo);

            sDynamicRecipient = msGetActionDynamicRecipient(oClientInfo, XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailCcRecipient", ""), lAddressID, lContactID, lRepresentativeID, lRepresentativeID2, lDeliveryAddressID, lInvoiceAddressID, lEntityRecordID, sEntity, lRuleID, false);
            sMailCc = msAppendEMail(sMailCc, sDynamicRecipient);

            sAddressIDRecipient = msGetActionAddressIDRecipient(oClientInfo, DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailCcAddressID", "")));
            sMailCc = msAppendEMail(sMailCc, sAddressIDRecipient);

            sDynamicRecipient = msGetActionDynamicRecipient(oClientInfo, XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailBccRecipient", ""), lAddressID, lContactID, lRepresentativeID, lRepresentativeID2, lDeliveryAddressID, lInvoiceAddressID, lEntityRecordID, sEntity, lRuleID, false);
            sMailBcc = msAppendEMail(sMailBcc, sDynamicRecipient);

            sAddressIDRecipient = msGetActionAddressIDRecipient(oClientInfo, DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailBccAddressID", "")));
            sMailBcc = msAppendEMail(sMailBcc, sAddressIDRecipient);

            // A template ID of 0 or less skips loading template text and subject, so both stay
            // empty unless MailText or MailSubject is set in the XML.
            int lMailTemplateID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailTemplateID", ""));
            string sMailTemplateText = "";
            Collection oAddresses;
            Collection oCCAddresses;
            Collection oBCCAddresses;
            if (lMailTemplateID > 0)
            {
                string sDummy = "";
                // Fills sMailSubject by reference from the template; the second ref output is
                // discarded.
                sMailTemplateText = MailTools.gsGetTemplateText(oClientInfo, lMailTemplateID, oEmailAddress, ref sMailSubject, ref sDummy);
            }
            // A non-empty MailText replaces the template body entirely rather than merging with
            // it, and placeholders are then replaced in whichever text was kept.
            if (XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailText", "").Length > 0)
                sMailTemplateText = XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailText", "");
            sMailTemplateText = msReplaceTextPlaceholders(oClientInfo, sMailTemplateText, sEntity, lEntityRecordID);

            // The subject follows the same rule: an XML value wins over the template subject, and
            // placeholders are replaced afterwards.
            if (XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailSubject", "").Length > 0)
                sMailSubject = XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailSubject", "");
            sMailSubject = msReplaceTextPlaceholders(oClientInfo, sMailSubject, sEntity, lEntityRecordID);

            oAddresses = new Collection();
            oCCAddresses = new Collection();
            oBCCAddresses = new Collection();

            //Default-Adressen aus dem Template auslesen:
            MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oAddresses, ref oCCAddresses, ref oBCCAddresses);

            // Addresses from the template are appended after the XML-configured ones.
            // msAppendEMail does no duplicate check, so an address configured in both places
            // appears twice.
            foreach (EMailAddress weEMailObject in oAddresses)
                sMailTo = msAppendEMail(sMailTo, weEMailObject.sAddress);
            foreach (EMailAddress weEMailObject in oCCAddresses)
                sMailCc = msAppendEMail(sMailCc, weEMailObject.sAddress);
            foreach (EMailAddress weEMailObject in oBCCAddresses)
                sMailBcc = msAppendEMail(sMailBcc, weEMailObject.sAddress);

            // The sender is the template's MailTemplateFrom. With no template or an empty value,
            // it falls back to the current user's UserEmail from the client data source.
            string sMailTemplateFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates",
                "MailTemplateID=" + lMailTemplateID.ToString());

            if (sMailTemplateFrom.bIsNullOrEmpty())
                sMailTemplateFrom = DataMethods.gsGetDBValue(oClientInfo, "UserEmail", "tsUsers",
                    "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(),
                    "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Without a sender no mail is created: only the log entry is written, none of the
            // steps below run, and no processing row is recorded.
            if (sMailTemplateFrom.bIsNullOrEmpty()) {
                oClientInfo.LogSysEvent("Worflow " + lRuleID.ToString() + ": EMail-Sender missing");
            } else {
                // MailToAsp adds a support case's e-mail to To, using the entity record ID as
                // CaseID whatever sEntity is.
                bool bMailToSupportCase = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailToAsp", ""));
                if (bMailToSupportCase)
                {
                    // ISNULL takes the contact's EMail and falls back to the address's when it is
                    // NULL. The LEFT JOINs keep the case row when no contact or address is linked.
                    string sCaseEmail = "";
                    // Erst die Kontakt-Adresse abholen, wenn es eine gibt und nicht leer ist
                    sCaseEmail = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(c.EMail,a.EMail)", "tdSupportCases AS sc LEFT JOIN tdContacts AS c ON sc.ContactID = c.ContactID LEFT JOIN tdAddresses AS a ON sc.AddressID = a.AddressID", "sc.CaseID =" + lEntityRecordID.ToString());

                    if (sCaseEmail.bIsNotNullOrEmpty())
                    {
                        sMailTo = msAppendEMail(sMailTo, sCaseEmail);
                    }
                }

                // MailByAttribute names a custom attribute whose value is an e-mail. It is read
                // from column Attr_<name> of tdAttributeValues, for sales and purchase orders
                // only.
                string sMailToAttribute = XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailByAttribute", "");
                if (!string.IsNullOrEmpty(sMailToAttribute))
                {
                    string sMailToAttributeEmail = "";
                    try {
                        // The name is spliced into a column name, so only letters, digits and
                        // underscore pass this check; any other name leaves sMailToAttributeEmail
                        // empty. An exception from the lookup is swallowed with the same result.
                        if (System.Text.RegularExpressions.Regex.IsMatch(sMailToAttribute, "^[A-Za-z0-9_]+$"))
                        {
                            switch (sEntity)
                            {
                                case "SalesOrders":
                                    sMailToAttributeEmail = DataMethods.gsGetDBValue(oClientInfo, "Attr_" + sMailToAttribute, "tdAttributeValues", "EntityID=3000 AND RecordID =" + lEntityRecordID.ToString());
                                    break;
                                case "PurchaseOrders":
                                    sMailToAttributeEmail = DataMethods.gsGetDBValue(oClientInfo, "Attr_" + sMailToAttribute, "tdAttributeValues", "EntityID=4000 AND RecordID =" + lEntityRecordID.ToString());
                                    break;
                            }
                        }
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(sMailToAttributeEmail))
                    {
                        // MailByAttributeTo picks the target list: 0 adds the address to To, 1 to
                        // Cc and 2 to Bcc, and any other value drops it.
                        int lMailToAttributeTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailByAttributeTo", ""));
                        if (lMailToAttributeTo == 0)
                        {
                            sMailTo = msAppendEMail(sMailTo, sMailToAttributeEmail);
                        }
                        else if (lMailToAttributeTo == 1)
                        {
                            sMailCc = msAppendEMail(sMailCc, sMailToAttributeEmail);
                        }
                        else if (lMailToAttributeTo == 2)
                        {
                            sMailBcc = msAppendEMail(sMailBcc, sMailToAttributeEmail);
                        }
                    }
                }

                string sContactDesc = "";
                string sContactType = "";
                string sContactResult = "";
                string sContactTopic = "";

                // Contact-record fields are taken from the template only when its CreateContact
                // flag is set; otherwise gbSaveMail gets empty strings for them.
                Recordset rsMailTemplate = DataMethods.grsGetDBRecordset(oClientInfo, "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType", "tdMailTemplates", "MailTemplateID=" + lMailTemplateID.ToString());
                if (!rsMailTemplate.EOF)
                {
                    if (rsMailTemplate["CreateContact"].bValue)
                    {
                        sContactDesc = rsMailTemplate["ContactDesc"].sValue;
                        sContactType = rsMailTemplate["ContactType"].sValue;
                        sContactResult = rsMailTemplate["ContactResult"].sValue;
                        sContactTopic = rsMailTemplate["ContactTopic"].sValue;
                    }
                }

                string sDocumentIDs = "";
                // AppendOrder generates new order documents from print forms and/or smart reports
                // and collects their IDs as attachments.
                if (DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "AppendOrder", "")) == PublicEnums.wfEnum.yes)
                {
                    int lDocumentID = 0;
                    int lOrderDocumentID = 0;
                    string sOrderDocumentFormID = StringFunctions.Trim(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "PrintForm", ""));
                    string sOrderDocumentReportID = StringFunctions.Trim(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "SmartReport", ""));

                    // Both general properties are passed unchanged to every glCreateOrderDocument
                    // call below.
                    string sPermissionGroup = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderMailDocumentPermissionGroup");
                    string sOrderMailDocumentGroup = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderMailDocumentGroup");

                    // Print forms are processed when a form list is given, or when no report list
                    // is given. With both empty, Split yields one empty entry that is not skipped,
                    // so one document is created using whatever glCInt returns for an empty string
                    // as the form ID.
                    if (sOrderDocumentFormID.bIsNotNullOrEmpty() || sOrderDocumentReportID.bIsNullOrEmpty())
                    {
                        // Form IDs are separated by semicolons, so "3;7" creates two documents,
                        // one per form. When a list was given, entries that convert to 0 or less
                        // are skipped.
                        foreach (string sOrderDocumentFormIDTemp in sOrderDocumentFormID.Split(';'))
                        {
                            lOrderDocumentID = DataTypeFunctions.glCInt(sOrderDocumentFormIDTemp);
                            if (sOrderDocumentFormID.bIsNotNullOrEmpty() && lOrderDocumentID <= 0) continue;
                            switch (sEntity)
                            {
                                case "SalesOrders":
                                    lDocumentID = ToolFunctions.glCreateOrderDocument(oClientInfo, lEntityRecordID, lOrderDocumentID,
                                        ToolFunctions.wfEnumOrderType.wfSalesOrder, true, "", "", sPermissionGroup, true, sOrderMailDocumentGroup);
                                    break;

                                case "PurchaseOrders":
                                    lDocumentID = ToolFunctions.glCreateOrderDocument(oClientInfo, lEntityRecordID, lOrderDocumentID,
                                        ToolFunctions.wfEnumOrderType.wfOrderTypePurchase, true, "", "", sPermissionGroup, true, sOrderMailDocumentGroup);
                                    break;

                            }
                            // Document IDs are comma-joined in creation order, so 41 then 42 gives
                            // "41,42"; a result of 0 is left out.
                            if (lDocumentID != 0)
                            {
                                if (string.IsNullOrEmpty(sDocumentIDs))
                                {
                                    sDocumentIDs = lDocumentID.ToString();
                                }
                                else
                                {
                                    sDocumentIDs += "," + lDocumentID.ToString();
                                }
                            }
                        }
                    }
                    // Smart reports pass 0 as the form ID and the report ID as the last argument.
                    // The same skip and joining rules apply, and report document IDs follow any
                    // form document IDs.
                    if (sOrderDocumentReportID.bIsNotNullOrEmpty())
                    {
                        foreach (string sOrderDocumentReportIDTemp in sOrderDocumentReportID.Split(';'))
                        {
                            lOrderDocumentID = DataTypeFunctions.glCInt(sOrderDocumentReportIDTemp);
                            if (sOrderDocumentReportID.bIsNotNullOrEmpty() && lOrderDocumentID <= 0) continue;
                            switch (sEntity)
                            {
                                case "SalesOrders":
                                    lDocumentID = ToolFunctions.glCreateOrderDocument(oClientInfo, lEntityRecordID, 0,
                                        ToolFunctions.wfEnumOrderType.wfSalesOrder, true, "", "", sPermissionGroup, true, sOrderMailDocumentGroup, lOrderDocumentID);
                                    break;

                                case "PurchaseOrders":
                                    lDocumentID = ToolFunctions.glCreateOrderDocument(oClientInfo, lEntityRecordID, 0,
                                        ToolFunctions.wfEnumOrderType.wfOrderTypePurchase, true, "", "", sPermissionGroup, true, sOrderMailDocumentGroup, lOrderDocumentID);
                                    break;

                            }
                            if (lDocumentID != 0)
                            {
                                if (string.IsNullOrEmpty(sDocumentIDs))
                                {
                                    sDocumentIDs = lDocumentID.ToString();
                                }
                                else
                                {
                                    sDocumentIDs += "," + lDocumentID.ToString();
                                }
                            }
                        }
                    }
                }

                // Dokumente im Anhang suchen be  bedarf
                if (DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRootNode, "AppendOrderDocuments", "")) == PublicEnums.wfEnum.yes)
                {
                    // AppendOrderDocuments adds documents already linked to the order in
                    // tdDocumentReferences. sDocumentFilterGroup stays empty when no group
                    // selection is set, so every linked document qualifies.
                    string sDocumentFilterGroup = "";
                    string sFilterForDocGrp = XmlFunctions.gsGetXMLSubNodeText(oRootNode, "FilterAppendOrderDocumentGroupsSelection", "");
                    if (sFilterForDocGrp != "")
                    {
                        // Dokumentengruppen sind ausgewählt
                        string[] aFilterForDocGrp = sFilterForDocGrp.Split(';');
                        string sFilterForDocGrpTemp = "";
                        // Each group name is turned into a SQL literal by gs2Sql and comma-joined,
                        // so two selected groups give a two-item IN list.
                        foreach (string sTemp in aFilterForDocGrp)
                        {
                            if (sFilterForDocGrpTemp != "")
                                sFilterForDocGrpTemp += ",";
                            sFilterForDocGrpTemp += sTemp.gs2Sql();
                        }
                        if (sFilterForDocGrpTemp.Length > 0)
                            sDocumentFilterGroup = " AND DocumentID IN (SELECT DocumentID FROM tdDocuments WHERE DocumentGroup IN (" + sFilterForDocGrpTemp + "))";
                    }

                    Recordset oRsDocuments = new Recordset();
                    switch (sEntity)
                    {
                        case "SalesOrders":
                            // Linked document IDs are appended after any generated ones with the
                            // same comma rule, and the recordset is closed once it has been read.
                            oRsDocuments = DataMethods.grsGetDBRecordset(oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=" + lEntityRecordID.ToString() + " AND TypeID=8 " + sDocumentFilterGroup + "");
                            while (!oRsDocuments.EOF)
                            {
                                if (string.IsNullOrEmpty(sDocumentIDs))
                                {
                                    sDocumentIDs = oRsDocuments["DocumentID"].sValue;
                                }
                                else
                                {
                                    sDocumentIDs += "," + oRsDocuments["DocumentID"].sValue;
                                }
                                oRsDocuments.MoveNext();
                            }
                            oRsDocuments.Close();
                            break;

                        case "PurchaseOrders":
                            // Same loop for purchase orders; only the TypeID in the filter
                            // differs.
                            oRsDocuments = DataMethods.grsGetDBRecordset(oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=" + lEntityRecordID.ToString() + " AND TypeID=12 " + sDocumentFilterGroup + "");
                            while (!oRsDocuments.EOF)
                            {
                                if (string.IsNullOrEmpty(sDocumentIDs))
                                {
                                    sDocumentIDs = oRsDocuments["DocumentID"].sValue;
                                }
                                else
                                {
                                    sDocumentIDs += "," + oRsDocuments["DocumentID"].sValue;
                                }
                                oRsDocuments.MoveNext();
                            }
                            oRsDocuments.Close();
                            break;
                    }
                }

                // An empty MailPriority gives importance value 1. A non-empty value that
                // Enum.TryParse can't read leaves 0, because TryParse sets the out value to its
                // default on failure; numeric strings are accepted as well as names.
                wfEnumImportance lMailPriority = 0;
                string sMailPriority = XmlFunctions.gsGetXMLSubNodeText(oRootNode, "MailPriority", "");
                if (sMailPriority.bIsNotNullOrEmpty())
                {
                    Enum.TryParse<wfEnumImportance>(sMailPriority, out lMailPriority);
                }
                else
                {
                    lMailPriority = (wfEnumImportance)1;
                }

                bool bAutoSent = true;
                int lReturnMailID = 0;
                int lReturnLogID = 0;

                // Handlers of the SaveMail before-event receive all eight properties, but only To,
                // CC, BCC and Subject are read back. Edits to DocumentIDs or the IDs have no
                // effect on the saved mail.
                DynamicObject oEventData = new DynamicObject();
                oEventData.set_Prop("RuleID", lRuleID);
                oEventData.set_Prop("EntityID", lEntityID);
                oEventData.set_Prop("EntityRecordID", lEntityRecordID);
                oEventData.set_Prop("To", sMailTo);
                oEventData.set_Prop("CC", sMailCc);
                oEventData.set_Prop("BCC", sMailBcc);
                oEventData.set_Prop("Subject", sMailSubject);
                oEventData.set_Prop("DocumentIDs", sDocumentIDs);

                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WorkflowActionMail", "SaveMail", "", oEventData);

                sMailTo = oEventData.get_sProp("To", "");
                sMailCc = oEventData.get_sProp("CC", "");
                sMailBcc = oEventData.get_sProp("BCC", "");
                sMailSubject = oEventData.get_sProp("Subject", "");

                bool weSuccess = false;
                // The mail is saved when To is non-empty, or when OnlyWithTo is off even though To
                // is empty.
                if (sMailTo.bIsNotNullOrEmpty() || !bOnlyWithTo)
                {
                    weSuccess = MailTools.gbSaveMail(oClientInfo, ref lReturnMailID, ref lReturnLogID, sMailTemplateFrom, sMailTo, sMailCc, sMailBcc, sMailSubject, sMailTemplateText
                        , 0, bAutoSent, sContactDesc, sContactType, sContactTopic, sContactResult, sDocumentIDs, lMailPriority, 0, lInvoiceCustomerID);
                }
                if (weSuccess)
                {
                    // Only a successful save records the rule, entity, record and current time
                    // under a new ProcessingID; a skipped or failed save leaves nothing in this
                    // table.
                    int lProcessingID = RecordID.glGetNextRecordID(oClientInfo, "tdWorkflowRuleProcessings");
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdWorkflowRuleProcessings " +
                        " (ProcessingID,RuleID,ProcessingDate,\tEntityID, RecordID ) " +
                        " VALUES (" + lProcessingID + ","
                        + lRuleID + ","
                        + DataTools.gsDateTime2Sql(System.DateTime.Now) + ","
                        + lEntityID + ","
                        + lEntityRecordID + ")");
                }
            }
        }

        /// <summary>
        /// Replaces $...$ tokens in any text and is used for both body and subject. Entity-specific
        /// values come first, then $EntityDesc$ and $CurrentUser$, and last an after-event that may
        /// rewrite the already replaced text. Tokens without matching data stay in the text
        /// unchanged.
        /// </summary>
        private static string msReplaceTextPlaceholders(dorrador.Sys.Data.ClientInfo oClientInfo, string sSubject, string sEntity, int lEntityRecordId)
        {
            Recordset rs = new Recordset();
            switch (sEntity)
            {
                case "SalesOrders":
                    // The order query fetches every column the shared order block below needs,
                    // where rs is read again. SalesOrders fills $CustomerNumber$ and
                    // PurchaseOrders fills $SupplierNumber$.
                    rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "CustomerNumber,Matchcode,OrderNumber,OrderSumGross,OrderSum,CurrUnit,RepresentativeID,TaxSum,ReferenceText,ProjectID", "tdSalesOrders", "OrderID=@OrderID", new dorrador.Sys.Data.QueryParams("OrderID", lEntityRecordId));
                    if (!rs.EOF) sSubject = sSubject.Replace("$CustomerNumber$", rs["CustomerNumber"].sValue);
                    break;

                case "PurchaseOrders":
                    rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "SupplierNumber,Matchcode,OrderNumber,OrderSumGross,OrderSum,CurrUnit,RepresentativeID,TaxSum,ReferenceText,ProjectID", "tdPurchaseOrders", "OrderID=@OrderID", new dorrador.Sys.Data.QueryParams("OrderID", lEntityRecordId));
                    if (!rs.EOF) sSubject = sSubject.Replace("$SupplierNumber$", rs["SupplierNumber"].sValue);
                    break;

                case "Customers":
                    rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=@CustomerID", new dorrador.Sys.Data.QueryParams("CustomerID", lEntityRecordId));
                    if (!rs.EOF) sSubject = sSubject.Replace("$CustomerNumber$", rs["CustomerNumber"].sValue);
                    break;
            }

            // Only for orders: the Customers query lacks these columns, so this block must stay
            // gated by entity name.
            if (sEntity == "SalesOrders" || sEntity == "PurchaseOrders")
            {
                if (!rs.EOF)
                {
                    sSubject = sSubject.Replace("$OrderMatchcode$", rs["Matchcode"].sValue);
                    sSubject = sSubject.Replace("$OrderNumber$", rs["OrderNumber"].sValue);
                    sSubject = sSubject.Replace("$ReferenceText$", rs["ReferenceText"].sValue);
                    // Amounts are formatted with the order's currency unit through gsCurrFormat,
                    // and only when the token is present.
                    if (sSubject.Contains("$OrderSumGross$"))
                        sSubject = sSubject.Replace("$OrderSumGross$", dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo, rs["OrderSumGross"].cValue, rs["CurrUnit"].sValue));
                    if (sSubject.Contains("$OrderSum$"))
                        sSubject = sSubject.Replace("$OrderSum$", dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo, rs["OrderSum"].cValue, rs["CurrUnit"].sValue));
                    if (sSubject.Contains("$Representative$"))
                    {
                        // With no representative set, $Representative$ is left in the text.
                        if (rs["RepresentativeID"].lValue > 0)
                            sSubject = sSubject.Replace("$Representative$", DataMethods.gsGetDBValue(oClientInfo, "a.Matchcode", "tdRepresentatives r INNER JOIN tdAddresses a on r.AddressID=a.AddressID", "RepresentativeID=" + rs["RepresentativeID"].lValue.ToString()));
                    }
                    sSubject = sSubject.Replace("$CurrUnit$", rs["CurrUnit"].sValue);
                    // The net amount is derived as gross minus tax, so OrderSumGross 119 and
                    // TaxSum 19 give a formatted 100; OrderSum is not used for it.
                    sSubject = sSubject.Replace("$OrderSumNet$", dorrador.Sys.Main.Currencies.gsCurrFormat(oClientInfo, rs["OrderSumGross"].cValue - rs["TaxSum"].cValue, rs["CurrUnit"].sValue));
                    int lProjectID = rs["ProjectID"].lValue;
                    // Project tokens are filled only when the order has a project; otherwise they
                    // stay in the text.
                    if (lProjectID != 0)
                    {
                        mChangeProjectPlaceholders(oClientInfo, ref sSubject, lProjectID);
                    }
                }
            }

            if (sEntity.bIsNotNullOrEmpty())
            {
                // Any non-empty entity name gets $EntityDesc$ from Entities.gsGetEntityDesc,
                // including entities not handled above.
                string sEntityDesc = Entities.gsGetEntityDesc(oClientInfo, sEntity, lEntityRecordId, 15);
                sSubject = sSubject.Replace("$EntityDesc$", sEntityDesc);
            }

            // $CurrentUser$ becomes the UserName for the logged-in user's initials; the lookup
            // runs even when the token is absent.
            sSubject = sSubject.Replace("$CurrentUser$", DataMethods.gsGetDBValue(oClientInfo, "UserName", "tsDatabaseUsers",
                    "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql()));

            DynamicObject oEventData = new DynamicObject();
            oEventData.set_Prop("Text", sSubject);
            oEventData.set_Prop("Entity", sEntity);
            oEventData.set_Prop("EntityRecordID", lEntityRecordId);

            // After-event handlers get Text, Entity and EntityRecordID and may rewrite Text.
            // Whatever Text holds afterwards is returned, and an empty string if a handler removed
            // it.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "WorkflowActionMail", "ReplaceTextPlaceholders", "", oEventData);

            sSubject = oEventData.get_sProp("Text", "");

            return sSubject;
        }

        /// <summary>
        /// Joins addresses with semicolons and no leading separator: ("", "A") gives "A", ("A",
        /// "B") gives "A;B", and an empty new address leaves the list as it was. No duplicate check
        /// is made.
        /// </summary>
        private static string msAppendEMail(string sEMails, string sNewEMail)
        {
            if (sNewEMail.Length > 0)
            {
                if (sEMails.bIsNotNullOrEmpty()) sEMails += ";";
                sEMails += sNewEMail;
            }
            return sEMails;
        }

        /// <summary>
        /// Resolves a fixed address ID from the XML into its mail address, with no contact; an ID
        /// of 0 or less returns empty.
        /// </summary>
        private static string msGetActionAddressIDRecipient(ClientInfo oClientInfo, int lAddressID)
        {
            if (lAddressID > 0)
            {
                EMailAddress oEmailAddress = new EMailAddress();
                oEmailAddress.lAddressID = lAddressID;
                oEmailAddress.lContactID = 0;
                // SetEMail is called before SetEMailAlias and sAddress is read after both, in the
                // same order as in msGetActionDynamicRecipient.
                oEmailAddress.SetEMail(oClientInfo);
                oEmailAddress.SetEMailAlias(oClientInfo);

                return oEmailAddress.sAddress;
            }

            return "";
        }

        /// <summary>
        /// Maps a role name from the XML to one address and returns its mail address, or empty for
        /// an unknown role or a needed ID of 0 or less. A GetActionDynamicRecipient before-event
        /// can bypass the mapping by setting Return to true; its Result is then returned as is,
        /// even for an empty or unknown role.
        /// </summary>
        private static string msGetActionDynamicRecipient(ClientInfo oClientInfo, string sMailRecipient, int lAddressID, int lContactID,
                      int lRepresentativeID, int lRepresentativeID2, int lDeliveryAddressID, int lInvoiceAddressID,
                      int lEntityRecordID, string sEntity, int lRuleID, bool bNoEMailAddress)
        {
            EMailAddress oEmailAddress = null;
            string sReturn = "";

            DynamicObject oEventData = new DynamicObject();
            oEventData.set_Prop("RuleID", lRuleID);
            oEventData.set_Prop("EntityRecordID", lEntityRecordID);
            oEventData.set_Prop("Entity", sEntity);

            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WorkflowActionMail", "GetActionDynamicRecipient", "", oEventData);

            if (oEventData.get_bProp("Return", false))
            {
                return oEventData.get_sProp("Result", "");
            }

            // Customer, address and supplier roles all use the record's main address together with
            // its contact; for the Customers and Addresses entities that contact is 0.
            switch (sMailRecipient)
            {
                case "OrderCustomer":
                case "Customer":
                case "Address":
                    if (lAddressID > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID = lAddressID;
                        oEmailAddress.lContactID = lContactID;
                    }
                    break;

                case "OrderSupplier":
                    if (lAddressID > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID = lAddressID;
                        oEmailAddress.lContactID = lContactID;
                    }
                    break;

                // Delivery and invoice roles prefer their own address without a contact and fall
                // back to the main address with its contact, so an order with no delivery address
                // mails the order address.
                case "OrderDelivery":
                    if (lDeliveryAddressID > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID = lDeliveryAddressID;
                    }
                    else if (lAddressID > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID = lAddressID;
                        oEmailAddress.lContactID = lContactID;
                    }
                    break;

                case "OrderInvoice":
                    if (lInvoiceAddressID > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID = lInvoiceAddressID;
                    }
                    else if (lAddressID > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID = lAddressID;
                        oEmailAddress.lContactID = lContactID;
                    }
                    break;

                // The representative ID is turned into the representative's AddressID with an
                // extra lookup.
                case "OrderRepresentative":
                case "Representative":
                    if (lRepresentativeID > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID =
                            DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdRepresentatives",
                            "RepresentativeID=" + lRepresentativeID.ToString());
                    }
                    break;

                // Resolves the employee whose UserAccount matches the order's UserName, for sales
                // or purchase orders. Other entities, or a record ID of 0, give no recipient.
                case "OrderUserName":
                    int lDefaultMailTo = 0;
                    bool bOrder = true;
                    if (sEntity == "SalesOrders" && lEntityRecordID > 0) bOrder = true; else bOrder = false;
                    if (bOrder) lDefaultMailTo = DataMethods.glGetDBValue(oClientInfo, "e.AddressID", "tdSalesOrders so INNER JOIN tdEmployees e on so.UserName=e.UserAccount", "OrderID=" + lEntityRecordID.ToString());
                    if (sEntity == "PurchaseOrders" && lEntityRecordID > 0) lDefaultMailTo = DataMethods.glGetDBValue(oClientInfo, "e.AddressID", "tdPurchaseOrders po INNER JOIN tdEmployees e on po.UserName=e.UserAccount", "OrderID=" + lEntityRecordID.ToString());
                    if (lDefaultMailTo > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID = lDefaultMailTo;
                    }
                    break;
                // Only sales orders resolve this role, through the order's EmployeeID; for any
                // other entity it yields nothing.
                case "OrderEmployees":
                    bool bSalesOrder = true;
                    if (sEntity == "SalesOrders" && lEntityRecordID > 0) bSalesOrder = true; else bSalesOrder = false;
                    if (bSalesOrder)
                    {
                        int lDefaultMailTo2 = 0;
                        lDefaultMailTo2 = DataMethods.glGetDBValue(oClientInfo, "e.AddressID", "tdSalesOrders so INNER JOIN tdEmployees e on so.EmployeeID=e.EmployeeID", "OrderID=" + lEntityRecordID.ToString());
                        if (lDefaultMailTo2 > 0)
                        {
                            oEmailAddress = new EMailAddress();
                            oEmailAddress.lAddressID = lDefaultMailTo2;
                        }
                    }
                    break;

                // Uses the address-level representative, which is set only for the Customers and
                // Addresses entities.
                case "AddrRepresentative":
                    if (lRepresentativeID2 > 0)
                    {
                        oEmailAddress = new EMailAddress();
                        oEmailAddress.lAddressID =
                            DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdRepresentatives",
                            "RepresentativeID=" + lRepresentativeID2.ToString());
                    }
                    break;
            }

            if (oEmailAddress != null)
            {
                oEmailAddress.SetEMail(oClientInfo);
                oEmailAddress.SetEMailAlias(oClientInfo);
                // With bNoEMailAddress set and no e-mail on the resolved address, empty is
                // returned instead of sAddress; this is how OnlyWithTo keeps To empty.
                if (oEmailAddress.sEMail.bIsNullOrEmpty() & bNoEMailAddress) return "";

                sReturn = oEmailAddress.sAddress;
            }
            return sReturn;
        }

        /// <summary>
        /// Replaces each project placeholder both by its field name and by its description, so
        /// $ProjectDesc$ and $Projekt-Bezeichnung$ both become the project's matchcode. When no
        /// project row is found, every matched placeholder is replaced with an empty string; empty
        /// text returns at once.
        /// </summary>
        private static void mChangeProjectPlaceholders(ClientInfo oClientInfo, ref string sText, int lProjectID)
        {
            if (sText.bIsNullOrEmpty()) return;
            Recordset rs = mrsGetProjectData(oClientInfo, lProjectID);
            string sValue;
            System.Collections.Generic.Dictionary<string, string> mapPlaceholders = moGetProjectPlaceholders(oClientInfo);
            foreach (string sPlaceholderID in mapPlaceholders.Keys)
            {
                sValue = "";
                if (!rs.EOF)
                    sValue = rs[sPlaceholderID].sValue;
                if (StringFunctions.InStr(0, sText, sPlaceholderID, false) > 0)
                    sText = StringFunctions.Replace(sText, "$" + sPlaceholderID + "$", sValue, false);
                string sOldPlaceholderID = mapPlaceholders[sPlaceholderID];
                if (StringFunctions.InStr(0, sText, sOldPlaceholderID, false) > 0)
                    sText = StringFunctions.Replace(sText, "$" + sOldPlaceholderID + "$", sValue, false);
            }
        }

        /// <summary>
        /// Builds one project row with columns aliased to placeholder names. The joins to users and
        /// project states are LEFT joins, so a project without a manager or state still returns a
        /// row, with those columns NULL.
        /// </summary>
        private static Recordset mrsGetProjectData(ClientInfo oClientInfo, int lProjectID)
        {
            string sTables = "\t  tdProjects p " +
                "LEFT JOIN tsDatabaseUsers du ON p.ProjectManager = du.UserInitials " +
                "LEFT JOIN tdProjectStates ps ON p.ProjectState = ps.ProjectStateName";
            // ProjectState is the translated text for "completed" when IsCompleted is -1 and for
            // "open" otherwise; both texts are quoted as SQL literals by gs2Sql.
            string sColumns = "  p.ProjectNumber, p.Matchcode, p.Matchcode AS ProjectDesc, ps.ProjectStateDesc AS ProjectPhase, " +
                "CASE p.IsCompleted WHEN -1 THEN " + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Abgeschlossen").gs2Sql() +
                " ELSE " + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Offen").gs2Sql() + " END AS ProjectState, " +
                "p.StartDate AS ProjectStartDate, p.EndDate AS ProjectEndDate, du.UserName AS ProjectManager";

            return DataMethods.grsGetDBRecordset(oClientInfo, sColumns, sTables, "ProjectID = " + lProjectID.ToString());
        }

        /// <summary>
        /// Builds a map from placeholder field name to its description, and the description serves
        /// as an alternative placeholder name. ProjectDesc is added first, then tsPlaceholders rows
        /// for tdProjects without a PartnerID, read from the system data source. ContainsKey keeps
        /// the first entry for each field, since Dictionary.Add would throw on a duplicate key.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> moGetProjectPlaceholders(ClientInfo oClientInfo)
        {
            System.Collections.Generic.Dictionary<string, string> mapPlaceholders = new System.Collections.Generic.Dictionary<string, string>();

            // Default zufügen:
            mapPlaceholders.Add("ProjectDesc", "Projekt-Bezeichnung");

            // Aktuelle Platzhalter zufügen:
            string sColumns = "PlaceholderDesc, PlaceholderField";
            string sWhere = "PlaceholderTable = 'tdProjects' AND PartnerID IS NULL";
            Recordset rsPlaceholders = DataMethods.grsGetDBRecordset(oClientInfo, sColumns, "tsPlaceholders", sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            while (!rsPlaceholders.EOF)
            {
                if (!mapPlaceholders.ContainsKey(rsPlaceholders[1].sValue))
                    mapPlaceholders.Add(rsPlaceholders[1].sValue, rsPlaceholders[0].sValue);
                rsPlaceholders.MoveNext();
            }
            return mapPlaceholders;
        }

        #region Unused Events
        /// <summary>
        /// Has no body, so before-events reaching this handler leave bCancel and sMsg untouched.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        /// <summary>
        /// Also empty; info events have no effect here.
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
        #endregion
    }
}
