/*
 * Creates a complete address from one dialog XML post: an address row and, depending on which
 * fields are filled, a prospect, a customer copied from a template customer, and up to two
 * contacts. glCreateAddress raises a before-event and validates the DlgParams node against several
 * table definition files. It then opens a transaction and inserts each record as a bare row, fills
 * in the remaining columns with a follow-up update, and writes a change-log entry from the reread
 * row. The predicates mbProspect, mbCustomer and mbContact decide which optional records are
 * created, and glCopyTemplateCustomer supplies the customer row. Results travel back through the
 * shared DynamicObject oParams, which the after-event and workflow events receive, and through the
 * returned ID, where 0 means failure. glCloneAddress separately copies one existing address row
 * under a new ID.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Base.Updates;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;
using dorrador.TalsaLor.Base.Updates.General;
using dorrador.Sys.Workflow;
using dorrador.TalsaLor.CRM.Sales;
using dorrador.Sys.Permissions;
using dorrador.Sys.Document;

namespace dorrador.TalsaLor.CRM.Main
{
    /// <summary>
    /// Static helpers only; the class holds no state, so each call works solely from its arguments
    /// and the database.
    /// </summary>
    public class FastAddresses
    {

        /// <summary>
        /// Returns the new AddressID, or 0 on a validation, uniqueness, event or database failure,
        /// with the translated reason in sMessage for most of these. oXmlData must contain a
        /// DlgParams element whose children are named after dialog controls (txt..., cbo...,
        /// chk...).
        /// </summary>
        public static int glCreateAddress(ClientInfo oClientInfo, XmlDocument oXmlData, ref string sMessage)
        {
            int lAddressID;
            int lProspectID;
            string sAddressNumber;
            string sMatchcode;
            string sCustomerNumber;
            int lCustomer;
            string sProspectNumber;
            string sProspectGroup;
            string sCustomerGroup;
            string sCurrency;

            // Output buffers for gbBuildInsertExpression; the same three strings are passed by ref
            // to every validation call below, and sMsgParams feeds the error text when one of them
            // fails.
            string sFields = "";
            string sValues = "";
            string sMsgParams = "";

            // oParams is the one object handed to the before-event, the after-event and workflow
            // event 500; IDs created along the way (AddressID, ProspectID, Customer, ContactID1,
            // ContactID2) are stored on it so those handlers can see them.
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("Params", oXmlData);

            // A before-event handler can veto creation; the method then returns whatever AddressID
            // the handler left in oParams, 0 if none, without touching the database.
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "FastAddresses", "CreateAddress", string.Empty, oParams, ref sMessage))
                return oParams.get_lProp("AddressID",0);

            // A handler may preassign the ID; 0 here means a new one is drawn from RecordID inside
            // the transaction.
            lAddressID = oParams.get_lProp("AddressID",0);
            // Handlers have already received oXmlData at this point, even when it is null.
            if (oXmlData is null)
            {
                // A null document fails with a translated parameter error; every text shown to the
                // user goes through Dictionary.gsTranslate.
                sMessage = Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe");
                return 0;
            }

            // The XPath //DlgParams finds the first DlgParams element anywhere in the document;
            // every field below is read as the text of a child of this node.
            XmlNode oRoot = oXmlData.documentElement.selectSingleNode("//DlgParams");

            // The address number is mandatory; an empty control stops the call here, before any
            // formatting.
            sAddressNumber = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtAddressNumber");
            if (sAddressNumber.bIsNullOrEmpty())
            {
                sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Adressnummer an");
                return 0;
            }
            // The raw number is passed through the Addresses number format, and an empty result
            // means it could not be formatted. The formatted value, not the typed one, is what
            // gets stored and checked for uniqueness.
            sAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sAddressNumber, "Addresses");
            if (sAddressNumber.bIsNullOrEmpty())
            {
                sMessage = Dictionary.gsTranslate(oClientInfo, "Die Adressnummer kann nicht korrekt formatiert werden");
                return 0;
            }
            // sSongData keeps the formatted address number as the prefix for the contact numbers
            // built below; for a formatted number A100 the contacts get A100.1 and A100.2.
            string sSongData = sAddressNumber;

            // The matchcode is mandatory too and is stored as typed, with no formatting step.
            sMatchcode = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtMatchcode");
            if (sMatchcode.bIsNullOrEmpty())
            {
                sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Kurzbezeichnung an");
                return 0;
            }

            // Checks the whole DlgParams XML against the address table definition. Only the
            // pass/fail result and sMsgParams matter here, because the insert is written by hand
            // later. These checks run before the transaction opens, so a rejected form leaves the
            // database untouched.
            if (!TableDefFunctions.gbBuildInsertExpression(oClientInfo, oRoot.xml, oClientInfo.sAppPath + @"\ie50\Base\Addresses\tableaddresses.xml", ref sFields, ref sValues, ref sMsgParams))
            {
                sMessage = BaseUpdateData.gsGetUpdateErrorMessage(oClientInfo, "tdAddresses", sMsgParams);
                return 0;
            }
            // Prospect and customer definitions are checked only when the form carries data for
            // them, using the same predicates that later decide whether each record is created.
            if (mbProspect(oClientInfo, oRoot))
            {
                string sNewXML = oRoot.xml;
                // Renames the division element in a copy of the XML before checking it against the
                // prospect definition, e.g. <cboDivisionNr>5</cboDivisionNr> becomes
                // <cboDivision>5</cboDivision>; oRoot itself stays unchanged.
                sNewXML = dorrador.Sys.Tools.StringFunctions.Replace(sNewXML, "DivisionNr>", "Division>");
                if (!TableDefFunctions.gbBuildInsertExpression(oClientInfo, sNewXML, oClientInfo.sAppPath + @"\ie50\Base\Addresses\tableprospects.xml", ref sFields, ref sValues, ref sMsgParams))
                {
                    sMessage = BaseUpdateData.gsGetUpdateErrorMessage(oClientInfo, "tdProspects", sMsgParams);
                    return 0;
                }
            }

            if (mbCustomer(oClientInfo, oRoot))
            {
                string sNewXML = oRoot.xml;
                // Same division rename as for prospects, applied to a fresh copy and checked
                // against the customer definition.
                sNewXML = dorrador.Sys.Tools.StringFunctions.Replace(sNewXML, "DivisionNr>", "Division>");
                if (!TableDefFunctions.gbBuildInsertExpression(oClientInfo, sNewXML, oClientInfo.sAppPath + @"\ie50\Base\Addresses\tablecustomers.xml", ref sFields, ref sValues, ref sMsgParams))
                {
                    sMessage = BaseUpdateData.gsGetUpdateErrorMessage(oClientInfo, "tdCustomers", sMsgParams);
                    return 0;
                }
            }


            // Both contact definitions are checked on every call, whether or not mbContact would
            // create that contact later.
            if (!TableDefFunctions.gbBuildInsertExpression(oClientInfo, oRoot.xml, oClientInfo.sAppPath + "/ie50/crm/base/fastaddresses/tableFastAddressesContact1.xml", ref sFields, ref sValues, ref sMsgParams))
            {
                // Every '1' character in sMsgParams is removed before the tdContacts message is
                // built, and the translated block heading placed in front of the message tells
                // which contact block failed.
                sMsgParams = sMsgParams.Replace("1", string.Empty);
                sMessage = Dictionary.gsTranslate(oClientInfo, "Block 1.Ansprechpartner") + Environment.NewLine;
                sMessage = sMessage + BaseUpdateData.gsGetUpdateErrorMessage(oClientInfo, "tdContacts", sMsgParams);
                return 0;
            }

            if (!TableDefFunctions.gbBuildInsertExpression(oClientInfo, oRoot.xml, oClientInfo.sAppPath + "/ie50/crm/base/fastaddresses/tableFastAddressesContact2.xml", ref sFields, ref sValues, ref sMsgParams))
            {
                // Same handling for the second contact block, removing every '2' character from
                // sMsgParams.
                sMsgParams = sMsgParams.Replace("2", string.Empty);
                sMessage = Dictionary.gsTranslate(oClientInfo, "Block 2.Ansprechpartner") + Environment.NewLine; ;
                sMessage = sMessage + BaseUpdateData.gsGetUpdateErrorMessage(oClientInfo, "tdContacts", sMsgParams);
                return 0;
            }

            // From here to the commit, the writes share one transaction. Validation exits in the
            // address, prospect and customer steps roll back before returning, and the catch block
            // rolls back on any exception.
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            try
            {

                // Uniqueness of the formatted number is checked inside the transaction, right
                // before the insert.
                if (DataMethods.gbDBExists(oClientInfo, "AddressNumber", "tdAddresses", "AddressNumber=" + DataTools.gsStr2Sql(sAddressNumber)))
                {
                    sMessage = Dictionary.gsTranslate(oClientInfo, "Das Feld 'Adressnummer' muss eindeutig sein, bitte wählen Sie einen anderen Wert.");
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return 0;
                }
                // A fresh ID is drawn only here and is written back to oParams so the after-event
                // and workflow handlers see the real ID.
                if (lAddressID == 0)
                {
                    lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                    oParams.set_Prop("AddressID", lAddressID);
                }
                // The row is inserted with only its key, number and matchcode; all other columns
                // are set by the UPDATE built next.
                string sSQL = " INSERT INTO tdAddresses(AddressID,AddressNumber,Matchcode)  VALUES(" + lAddressID.ToString() + ", " + DataTools.gsStr2Sql(sAddressNumber) + "," + DataTools.gsStr2Sql(sMatchcode) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSQL);

                // The division text is converted once with glCInt and reused for the prospect
                // Division and the customer Division.
                int lDivisionNr = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboDivisionNr"));

                // SET list for the address update. Text fields are written unconditionally, so an
                // empty control stores whatever gsStr2Sql makes of an empty string rather than
                // being skipped.
                sSQL = "Name1=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtName1"));
                sSQL = sSQL + ",Name2=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtName2"));
                sSQL = sSQL + ",Street=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtStreet"));
                sSQL = sSQL + ",Street2=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtStreet2"));
                sSQL = sSQL + ",Country=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboCountry"));
                sSQL = sSQL + ",PostalCode=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtPostalCode"));
                sSQL = sSQL + ",City=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCity"));
                sSQL = sSQL + ",PhoneNr=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtPhoneNr"));
                sSQL = sSQL + ",FaxNr=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFaxNr"));
                sSQL = sSQL + ",MobilePhone=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtMobilePhone"));
                sSQL = sSQL + ",PhoneNrPrivate=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtPhoneNrPrivate"));
                sSQL = sSQL + ",EMail=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtEMail"));
                sSQL = sSQL + ",Homepage=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtHomepage"));
                sSQL = sSQL + ",AddressGroup=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddressGroup"));
                sSQL = sSQL + ",AdressSource=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAdressSource"));
                sSQL = sSQL + ",MarketingAttribute=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboMarketingAttribute"));
                sSQL = sSQL + ",AccessFlag=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAccessFlag"));
                sSQL = sSQL + ",Language=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboLanguage"));
                // The creation stamp uses the local clock and the current user of this ClientInfo.
                sSQL = sSQL + ",CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now);
                sSQL = sSQL + ",CreationUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                sSQL = sSQL + ",DivisionNr=" + lDivisionNr.ToString();
                sSQL = sSQL + ",AddrRepresentativeID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddrRepresentativeID")).ToString();
                // The checkbox text is turned into a bool and then into an int, so the column gets
                // a number rather than the raw text.
                sSQL = sSQL + ",IsPrivateAddress=" + DataTypeFunctions.glCInt(DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLSubNodeText(oRoot, "chkIsPrivateAddress"))).ToString();
                // These three columns are set only when the control has text, so an empty control
                // leaves the column as the insert left it.
                if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFormOfAddress").Length > 0)
                    sSQL = sSQL + ",FormOfAddress=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFormOfAddress"));
                if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddrTitle").Length > 0)
                    sSQL = sSQL + ",AddrTitle=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddrTitle"));
                if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddrContactTitle").Length > 0)
                    sSQL = sSQL + ",AddrContactTitle=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddrContactTitle"));
                // The WHERE clause targets the row inserted above by its AddressID.
                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sSQL, "AddressID=" + lAddressID.ToString());

                // The row is read back in full so the change log records the stored values; the
                // log entry is skipped if the row is not found.
                Recordset rsChange = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID.ToString());
                if (rsChange.EOF == false) ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Addresses", Convert.ToString(lAddressID), "", rsChange);

                // A prospect is created when any of prospect number, group or source is filled;
                // number and group are then mandatory.
                if (mbProspect(oClientInfo, oRoot))
                {
                    //Neuen Interessenten anlegen
                    sProspectNumber = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtProspectNumber");
                    if (sProspectNumber.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Interessentennummer an");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }
                    // Formatted with the Prospects number format; an empty result rolls back and
                    // stops.
                    sProspectNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sProspectNumber, "Prospects");
                    if (sProspectNumber.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Die Interessentennummer kann nicht korrekt formatiert werden");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }
                    // Checked after formatting, so two inputs that format to the same number are
                    // caught.
                    if (DataMethods.gbDBExists(oClientInfo, "ProspectNumber", "tdProspects", "ProspectNumber=" + DataTools.gsStr2Sql(sProspectNumber)))
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Das Feld 'Interessentennummer' muss eindeutig sein, bitte wählen Sie einen anderen Wert.");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }

                    sProspectGroup = XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboProspectGroup");
                    if (sProspectGroup.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Interessentengruppe an");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }

                    // Prospect rows follow the same insert-then-update pattern as the address and
                    // are linked to it by AddressID.
                    lProspectID = RecordID.glGetNextRecordID(oClientInfo, "tdProspects");
                    sSQL = " INSERT INTO tdProspects(ProspectID,AddressID,ProspectNumber,ProspectGroup)  VALUES(" + lProspectID.ToString() + "," + lAddressID.ToString() + ", " + DataTools.gsStr2Sql(sProspectNumber) + "," + DataTools.gsStr2Sql(sProspectGroup) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                    // ProspectID goes onto oParams for the after-event and workflow handlers.
                    oParams.set_Prop("ProspectID", lProspectID);

                    sSQL = "ProspectSource=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboProspectSource"));
                    // The prospect representative comes only from txtRepresentative, converted
                    // with glCInt.
                    sSQL = sSQL + ",Representative=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtRepresentative")).ToString();
                    sSQL = sSQL + ",Division=" + lDivisionNr.ToString();
                    sSQL = sSQL + ",CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now);
                    sSQL = sSQL + ",CreationUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    DataMethods2.glDBUpdate(oClientInfo, "tdProspects", sSQL, "ProspectID=" + lProspectID.ToString());

                    rsChange = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProspects", "ProspectID=" + lProspectID.ToString());
                    if (rsChange.EOF == false) ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Prospects", Convert.ToString(lProspectID), "", rsChange);
                }

                // A customer is created when any control checked by mbCustomer is filled; number,
                // group and currency are then mandatory. Unlike the prospect, the row is not
                // inserted bare but copied from a template customer, and the form values then
                // overwrite it.
                if (mbCustomer(oClientInfo, oRoot))
                {
                    //Neuen Kunden anlegen
                    sCustomerNumber = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCustomerNumber");
                    if (sCustomerNumber.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Kundennummer an");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }
                    // Customer numbers use the Customers number format and are checked for
                    // uniqueness only after formatting.
                    sCustomerNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sCustomerNumber, "Customers");
                    if (sCustomerNumber.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Die Kundennummer kann nicht korrekt formatiert werden");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }
                    if (DataMethods.gbDBExists(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerNumber=" + DataTools.gsStr2Sql(sCustomerNumber)))
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Das Feld 'Kundennummer' muss eindeutig sein, bitte wählen Sie einen anderen Wert.");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }

                    sCustomerGroup = XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboCustomerGroup");
                    if (sCustomerGroup.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Kundengruppe an");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }

                    // Currency is required only for customers; the prospect block has no such
                    // field.
                    sCurrency = XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboCurrencyUnit");
                    if (sCurrency.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Währung an");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }

                    // glCopyTemplateCustomer reports its failure reason through
                    // oClientInfo.oErrors, so the message is taken from there.
                    lCustomer = glCopyTemplateCustomer(oClientInfo, lAddressID);
                    if (lCustomer == 0)
                    {
                        sMessage = oClientInfo.oErrors.sErrText();
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }
                    oParams.set_Prop("Customer", lCustomer);

                    // Each part of the SET list starts with a comma and the list is trimmed once
                    // at the end, so any subset of optional fields can be present.
                    sSQL = "";
                    // Number, group and currency were validated as nonempty above, so these three
                    // always go into the update, and this number replaces the one the template
                    // copy received.
                    if (sCustomerNumber.bIsNotNullOrEmpty())
                        sSQL = sSQL + ",CustomerNumber=" + DataTools.gsStr2Sql(sCustomerNumber);
                    if (sCustomerGroup.bIsNotNullOrEmpty())
                        sSQL = sSQL + ",CustomerGroup=" + DataTools.gsStr2Sql(sCustomerGroup);
                    if (sCurrency.bIsNotNullOrEmpty())
                        sSQL = sSQL + ",CurrencyUnit=" + DataTools.gsStr2Sql(sCurrency);
                    // Optional fields are written only when filled, so anything left empty keeps
                    // the value copied from the template customer.
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboRevenueCode").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",RevenueCode=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboRevenueCode"));
                    // Representative is taken from the first filled control among
                    // txtRepresentativeCustomer, txtRepresentative and cboRepresentative; if none
                    // is filled, the template's value stays.
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtRepresentativeCustomer").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",Representative=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtRepresentativeCustomer")).ToString();
                    else if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtRepresentative").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",Representative=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtRepresentative")).ToString();
                    else if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboRepresentative").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",Representative=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboRepresentative")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCostCenter").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",CostCenter=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCostCenter")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCostObjective").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",CostObjective=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCostObjective")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtPriceListID").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",PriceListID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtPriceListID")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboDiscountListID").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",DiscountListID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboDiscountListID")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboReminderCondition").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",ReminderCondition=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboReminderCondition")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboPaymentConditions").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",PaymentConditions=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboPaymentConditions")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtTourID").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",TourID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtTourID")).ToString();
                    if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboSalesDistrictID").bIsNotNullOrEmpty())
                        sSQL = sSQL + ",SalesDistrictID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboSalesDistrictID")).ToString();
                    // A division of 0 counts as not set and leaves the template's Division.
                    if (lDivisionNr != 0)
                        sSQL = sSQL + ",Division=" + lDivisionNr.ToString();
                    sSQL = sSQL + ",CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now);
                    sSQL = sSQL + ",CreationUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    // Mid from position 2 drops the leading comma. CreationDate and CreationUser
                    // are always appended, so the list is never empty at this point.
                    sSQL = StringFunctions.Mid(sSQL, 2);
                    // Updates the copied row by the CustomerID that glCopyTemplateCustomer
                    // returned.
                    DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", sSQL, "CustomerID=" + lCustomer.ToString());

                    rsChange = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lCustomer.ToString());
                    if (rsChange.EOF == false) ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Customers", Convert.ToString(lCustomer), "", rsChange);

                    /* Aufruf Workflow Preis zum Kunden ermitteln */
                    rsChange = DataMethods.grsGetDBRecordset(oClientInfo, "c.CustomerGroup, a.Country, a.PostalCode",
                        "tdCustomers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID", "c.CustomerID=" + lCustomer.ToString());
                    // Group, country and postal code are read back through a join on the address,
                    // so the workflow gets the stored values. Event 400 is raised only if the
                    // customer row is found.
                    if (rsChange.EOF == false)
                    {
                        DynamicObject oWFParams = new DynamicObject();
                        oWFParams.set_Prop("EntityName", "Customers");
                        oWFParams.set_Prop("RecordID", lCustomer);
                        oWFParams.set_Prop("CustomerGroup", rsChange.get_Item("CustomerGroup").sValue);
                        oWFParams.set_Prop("Country", rsChange.get_Item("Country").sValue);
                        oWFParams.set_Prop("PostalCode", rsChange.get_Item("PostalCode").sValue);

                        // Event 400 gets its own DynamicObject, separate from oParams.
                        WorkflowEvents.gbRaiseWorkflowEvent(oClientInfo, 400, oWFParams);
                    }
                }

                // A contact block is created when its first name, last name or matchcode is
                // filled; its matchcode is then required.
                if (mbContact(oClientInfo, oRoot, 1))
                {
                    //Neuen Ansprechpartner 1 anlegen
                    sMatchcode = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactMatchcode1");
                    if (sMatchcode.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie die 1.Ansprechpartner-Kurzbezeichnung an");
                        return 0;
                    }

                    // Contact IDs come from the tdContacts sequence, and the contact number is the
                    // address number plus the block suffix.
                    int lContact1 = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                    sSQL = " INSERT INTO tdContacts(ContactID,AddressID,ContactNumber,Matchcode)  VALUES(" + lContact1.ToString() + "," + lAddressID.ToString() + ", " + DataTools.gsStr2Sql(sSongData + ".1") + "," + DataTools.gsStr2Sql(sMatchcode) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                    oParams.set_Prop("ContactID1", lContact1);

                    // Contact fields are written unconditionally; access flag and language are
                    // read from the same controls as the address ones.
                    sSQL = "AddrTitle=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddrTitle1"));
                    sSQL = sSQL + ",ContactTitle=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboContactTitle1"));
                    sSQL = sSQL + ",FirstName=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFirstName1"));
                    sSQL = sSQL + ",LastName=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtLastName1"));
                    sSQL = sSQL + ",ContactGroup=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboContactGroup1"));
                    sSQL = sSQL + ",Department=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboDepartment1"));
                    sSQL = sSQL + ",Position=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboPosition1"));
                    // MainContact stores the checkbox text as converted by glCInt.
                    sSQL = sSQL + ",MainContact=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "chkMainContact1")).ToString();
                    sSQL = sSQL + ",FormOfAddress=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFormOfAddress1"));
                    sSQL = sSQL + ",ContactName=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactName1"));
                    sSQL = sSQL + ",Secretary=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtSecretary1"));
                    sSQL = sSQL + ",EMail=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactEMail1"));
                    sSQL = sSQL + ",PhoneNr=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactPhoneNr1"));
                    sSQL = sSQL + ",MobilePhone=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactMobilePhone1"));
                    sSQL = sSQL + ",FaxNr=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactFaxNr1"));
                    sSQL = sSQL + ",AccessFlag=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAccessFlag"));
                    sSQL = sSQL + ",Language=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboLanguage"));
                    DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sSQL, "ContactID=" + lContact1.ToString());

                    rsChange = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lContact1.ToString());
                    if (rsChange.EOF == false) ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Contacts", Convert.ToString(lContact1), "", rsChange);
                }

                // The second contact mirrors the first, using the controls ending in 2 and the
                // suffix .2.
                if (mbContact(oClientInfo, oRoot, 2))
                {
                    //Neuen Ansprechpartner 2 anlegen
                    sMatchcode = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactMatchcode2");
                    if (sMatchcode.bIsNullOrEmpty())
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie die 2.Ansprechpartner-Kurzbezeichnung an");
                        return 0;
                    }

                    int lContact2 = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                    sSQL = " INSERT INTO tdContacts(ContactID,AddressID,ContactNumber,Matchcode)  VALUES(" + lContact2.ToString() + "," + lAddressID.ToString() + ", " + DataTools.gsStr2Sql(sSongData + ".2") + "," + DataTools.gsStr2Sql(sMatchcode) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                    oParams.set_Prop("ContactID2", lContact2);

                    sSQL = "AddrTitle=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddrTitle2"));
                    sSQL = sSQL + ",ContactTitle=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboContactTitle2"));
                    sSQL = sSQL + ",FirstName=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFirstName2"));
                    sSQL = sSQL + ",LastName=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtLastName2"));
                    sSQL = sSQL + ",ContactGroup=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboContactGroup2"));
                    sSQL = sSQL + ",Department=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboDepartment2"));
                    sSQL = sSQL + ",Position=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboPosition2"));
                    sSQL = sSQL + ",MainContact=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oRoot, "chkMainContact2")).ToString();
                    sSQL = sSQL + ",FormOfAddress=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFormOfAddress2"));
                    sSQL = sSQL + ",ContactName=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactName2"));
                    sSQL = sSQL + ",Secretary=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtSecretary2"));
                    sSQL = sSQL + ",EMail=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactEMail2"));
                    sSQL = sSQL + ",PhoneNr=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactPhoneNr2"));
                    sSQL = sSQL + ",MobilePhone=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactMobilePhone2"));
                    sSQL = sSQL + ",FaxNr=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactFaxNr2"));
                    sSQL = sSQL + ",AccessFlag=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAccessFlag"));
                    sSQL = sSQL + ",Language=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboLanguage"));
                    DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sSQL, "ContactID=" + lContact2.ToString());

                    rsChange = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lContact2.ToString());
                    if (rsChange.EOF == false) ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Contacts", Convert.ToString(lContact2), "", rsChange);
                }

                // Params is set again and the record identity is added, so the after-event sees
                // entity Addresses and the new AddressID; group, country and postal code are added
                // only when filled.
                oParams.set_Prop("Params", oXmlData);
                oParams.set_Prop("EntityName", "Addresses");
                oParams.set_Prop("RecordID", lAddressID);
                if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddressGroup") != "")
                {
                    oParams.set_Prop("AddressGroup", XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboAddressGroup"));
                }
                if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboCountry") != "")
                {
                    oParams.set_Prop("Country", XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboCountry"));
                }
                if (XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtPostalCode") != "")
                {
                    oParams.set_Prop("PostalCode", XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtPostalCode"));
                }
                // An after-event handler can still cancel; a false result rolls back every record
                // created above and returns 0.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "FastAddresses", "CreateAddress", string.Empty, oParams, ref sMessage))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return 0;
                }

                // The commit happens only after the after-event succeeds, and workflow event 500
                // is then raised with the same oParams.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                // Event WorkflowKlasse -> BO Workflow
                WorkflowEvents.gbRaiseWorkflowEvent(oClientInfo, 500, oParams);

            }
            catch (Exception)
            {
                // Any exception inside the try rolls back the transaction and makes the result 0.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                lAddressID = 0;
            }
            // On success this is the ID from oParams or the one drawn inside the transaction.
            return lAddressID;

        }

        /// <summary>
        /// True when any of the three prospect controls has text; the same test drives both
        /// validation and creation.
        /// </summary>
        private static bool mbProspect(ClientInfo oClientInfo, XmlNode oRoot)
        {
            if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtProspectNumber")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboProspectGroup")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboProspectSource")) return true;
            return false;
        }

        /// <summary>
        /// True as soon as one of the listed customer controls is non-empty; the checks stop at the
        /// first hit.
        /// </summary>
        private static bool mbCustomer(ClientInfo oClientInfo, XmlNode oRoot)
        {
            if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCustomerNumber")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboCustomerGroup")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboRevenueCode")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCostCenter")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtCostObjective")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboPriceListID")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboDiscountListID")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboReminderCondition")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboPaymentConditions")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboTourID")) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboSalesDistrictID")) return true;
            return false;
        }

        /// <summary>
        /// lContact picks the block: 1 looks at txtFirstName1, txtLastName1 and
        /// txtContactMatchcode1, and 2 at the same names ending in 2.
        /// </summary>
        private static bool mbContact(ClientInfo oClientInfo, XmlNode oRoot, int lContact)
        {
            if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtFirstName" + lContact.ToString())) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtLastName" + lContact.ToString())) return true;
            else if ("" != XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactMatchcode" + lContact.ToString())) return true;
            return false;
        }

        /// <summary>
        /// Creates a tdCustomers row for lAddressID by copying a template customer and returns its
        /// new CustomerID, or 0 with a translated message added to oClientInfo.oErrors. It opens no
        /// transaction of its own, so in glCreateAddress it runs within the caller's.
        /// </summary>
        public static int glCopyTemplateCustomer(ClientInfo oClientInfo, int lAddressID)
        {
            int lTemplateCustomer;
            int lCustomer;
            string sCustomerNumber;
            string sSQL;

            // Vorlagekunde aus den mandantenspezifischen Einstellungen holen (falls vorhanden/hinterlegt)
            // Bzw. falls da kein Kunde drin steht aus dem Mandanten ermitteln
            lTemplateCustomer = DataMethods.glGetDBValue(oClientInfo, "DivisionTemplateCustomer", "tdDivisions", "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            // Country is read from the address row; when called from glCreateAddress, that row
            // already holds the form's country because the address update ran first.
            string sCountry = DataMethods.gsGetDBValue(oClientInfo, "Country", "tdAddresses", "AddressID=" + lAddressID.ToString());
            // Fallback order: the division template, then the country's DefaultCustomer, then the
            // DefaultCustomer of the country's group, then the general property
            // Template_WebShopCustomer; a 0 at each step moves on to the next. The two country
            // steps are skipped when the address has no country.
            if (lTemplateCustomer == 0 && sCountry.bIsNotNullOrEmpty())
            {
                lTemplateCustomer = DataMethods.glGetDBValue(oClientInfo, "DefaultCustomer", "tdCountries", "CountryID=" + DataTools.gsStr2Sql(sCountry));
                // The country group is matched by name: tdCountries.CountryGroup joins to
                // tdCountryGroups.CountryGroupName.
                if (lTemplateCustomer == 0) lTemplateCustomer = DataMethods.glGetDBValue(oClientInfo, "cg.DefaultCustomer", "tdCountryGroups cg    INNER JOIN tdCountries c ON c.CountryGroup=cg.CountryGroupName", "c.CountryID=" + DataTools.gsStr2Sql(sCountry));
            }
            if (lTemplateCustomer == 0 )
            {
                // With a default of 0, a missing property also counts as not set.
                lTemplateCustomer = GeneralProperties.glGetGeneralProperty(oClientInfo, "Template_WebShopCustomer", 0);
            }
            if (lTemplateCustomer == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Kein Vorlagekunde angelegt"));
                return 0;
            }

            // The whole template row is loaded; its columns become the new customer's values,
            // apart from those overwritten below.
            Recordset rsTemplate = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID = " + lTemplateCustomer);
            // A configured template ID that matches no row fails with its own message.
            if (rsTemplate.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Vorlagekunde nicht ermittelbar"));
                return 0;
            }


            // Kunden-Datensatz neu erzeugen
            lCustomer = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
            // '*' is passed to the Customers number format; if that yields nothing, the translated
            // word Neu is used as the number.
            sCustomerNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Customers");
            if (sCustomerNumber.bIsNullOrEmpty()) sCustomerNumber = Dictionary.gsTranslate(oClientInfo, "Neu");

            // Key, link, number and creation fields are replaced, and the ERP ID, change stamps,
            // last activity and payment behavior are cleared, so none of those template values
            // carry over.
            rsTemplate.get_Fields("AddressID").Value = lAddressID;
            rsTemplate.get_Fields("CustomerID").Value = lCustomer;
            rsTemplate.get_Fields("CustomerNumber").Value = sCustomerNumber;
            rsTemplate.get_Fields("CustomerERPID").Value = DBNull.Value;
            rsTemplate.get_Fields("CreationDate").Value = DateTime.Now;
            rsTemplate.get_Fields("ChangeDate").Value = DBNull.Value;
            rsTemplate.get_Fields("CreationUser").Value = oClientInfo.oClientProperties.sCurrentUser;
            rsTemplate.get_Fields("ChangeUser").Value = DBNull.Value;
            rsTemplate.get_Fields("LastActivity").Value = DBNull.Value;
            rsTemplate.get_Fields("Paymentbehavior").Value = DBNull.Value;

            // The modified recordset row serves only as the source for an INSERT statement built
            // from its fields.
            sSQL = DataTools.gsGetInsertStmt(rsTemplate, "tdCustomers");
            DataMethods2.glDBExecute(oClientInfo, sSQL);

            return lCustomer;

        }
        /// <summary>
        /// Copies one tdAddresses row under a new AddressID with fresh creation stamps and returns
        /// the new ID. It returns 0 if the source is missing, the insert expression cannot be
        /// built, or the insert does not affect exactly one row. Only the address row is copied; no
        /// events, change log or transaction are involved.
        /// </summary>
        public static int glCloneAddress(ClientInfo oClientInfo, int lAddressID)
        {
            int lNewAddressID;
            string sAddressNumber;
            string sFields = string.Empty;
            string sValues = string.Empty;

            DynamicObject oParams = new DynamicObject();

            // The source row is loaded into oParams, one property per column.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID.ToString());
            if (rs.EOF) return 0;
            DynamicObjectTools.gbInit(oParams, rs);

            // The condition 1=2 returns no rows and supplies only the column layout to build the
            // insert against.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "1=2");
            // The listed columns are excluded from the copied fields because they get new values
            // below.
            if (!DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oParams, rs, "AddressID,CreationDate,CreationUser,ChangeDate,ChangeUser", ref sFields, ref sValues))
                return 0;

            lNewAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
            sAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses");

            // The new ID, current time and current user are put in front of the copied columns and
            // values, keeping both lists in the same order.
            sFields = "AddressID, CreationDate, CreationUser, " + sFields;
            sValues = lNewAddressID.ToString() + "," + DateTime.Now.gs2Sql() + ", " + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + ", " + sValues;
            // The glDBExecute result must equal 1, read as the number of rows inserted, for the
            // clone to count as created.
            if (DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAddresses (" + sFields + ") VALUES (" + sValues + ")") != 1)
                return 0;

            return lNewAddressID;
        }
    }
}
