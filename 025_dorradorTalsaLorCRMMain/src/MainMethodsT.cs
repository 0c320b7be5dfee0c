/*
 * Saves a CRM main-data dialog, passed in as XML, to the address, contact and sales-contact tables
 * inside one database transaction. The two shorter gbSaveMainData overloads fill in false for the
 * missing flags and pass everything to the seven-argument version. That version reads the
 * DlgParams node and raises the "SaveMainData" and "SaveMainData2" before events. Depending on
 * sType it then updates tdAddresses, updates tdContacts, and inserts or updates tdSalesContacts,
 * logging old/new differences to the change journal. Finally it raises the matching after events
 * and commits. Once the transaction has begun, each validation error or event veto adds a
 * translated error, rolls back and returns false.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

using dorrador.TalsaLor.Base.Updates.General;
using dorrador.TalsaLor.CRM.Sales;

using dorrador.Sys.Workflow;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.CRM.Main
{
    /// <summary>
    /// Hauptdaten (CRM)
    /// </summary>
    public class MainMethodsT
    {
        /// <summary>
        /// Hauptdaten speichen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sType"></param>
        /// <param name="sXmlData"></param>
        /// <returns></returns>
        public static bool gbSaveMainData(ClientInfo oClientInfo, string sType, string sXmlData)
        {
            // Shortest entry point: all three dirty flags are false, so address and contact rows
            // get no ChangeDate/ChangeUser stamp. bFromCRMMain is also false, so only the basic
            // address columns are written.
            return gbSaveMainData(oClientInfo, sType, sXmlData, false, false, false);
        }

        /// <summary>
        /// Hauptdaten speichen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sType"></param>
        /// <param name="sXmlData"></param>
        /// <param name="bDirtyAddress"></param>
        /// <param name="bDirtyContact"></param>
        /// <param name="bDirtySalesContact"></param>
        /// <returns></returns>
        public static bool gbSaveMainData(ClientInfo oClientInfo, string sType, string sXmlData, bool bDirtyAddress, bool bDirtyContact, bool bDirtySalesContact)
        {
            // Passes bFromCRMMain=false, so the division, access, group, source, representative,
            // marketing, private/mobile phone and title columns of tdAddresses keep their stored
            // values.
            return gbSaveMainData(oClientInfo, sType, sXmlData, bDirtyAddress, bDirtyContact, bDirtySalesContact, false);
        }

        /// <summary>
        /// Hauptdaten speichen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sType"></param>
        /// <param name="sXmlData"></param>
        /// <param name="bDirtyAddress"></param>
        /// <param name="bDirtyContact"></param>
        /// <param name="bDirtySalesContact"></param>
        /// <param name="bFromCRMMain"></param>
        /// <returns></returns>
        public static bool gbSaveMainData(ClientInfo oClientInfo, string sType, string sXmlData, bool bDirtyAddress, bool bDirtyContact, bool bDirtySalesContact, bool bFromCRMMain)
        {
            // Worker method for all overloads. sType selects the blocks below: "All" runs address,
            // contact and sales-contact saving, "Lead" runs address and contact, and "Contact"
            // runs the contact block only. Any other value saves nothing but still raises the
            // events and commits.
            XmlDocument oParams;
            XmlNode oRoot;
            int lngAddressID, lngContactID, lngSalesContactID;
            // These locals mirror dialog controls by name. Each one is read from a child node of
            // DlgParams and defaults to "" when the node is missing.
            string sMatchcode, sName1, sName2, sStreet, sStreet2, sCountry, sPostalCode, sCity, sPhoneNr, sFaxNr, sEMail, sHomepage, sPhoneNrPrivate, sMobilePhone, sMarketingAttribute, sContactDate, sContactType, sContactTopic, sContactDesc, sContactDescText, sSalesProject, sContactResult, sResultComment, sResultComment2;
            string sDivisionNr, sAccessFlag, sAddressGroup, sAdressSource, sRepresentativeID, sAddrTitle, sAddrContactTitle, sPosition, sFirstName, sLastName, sContactAddrTitle;
            string sSQL = "";
            int lngCount, lngRetVal;

            try
            {
                // Parameter einlesen...
                lngAddressID = 0;
                lngContactID = 0;
                lngSalesContactID = 0;
                oParams = new XmlDocument();
                // loadXML reports failure by returning false, and parseError.reason is appended to
                // the message. No transaction is open yet, so there is nothing to roll back.
                if (!oParams.loadXML(sXmlData))
                {
                    oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe:") + " " + oParams.parseError.reason);
                    return false;
                }
                // "//DlgParams" searches the whole document and takes the first match at any
                // depth. Every later field lookup is relative to this node.
                oRoot = oParams.documentElement.selectSingleNode("//DlgParams");
                // Any exception in these reads, such as a missing node or text that glCInt
                // rejects, is swallowed and leaves the ID at 0. ContactID 0 is allowed and later
                // means the contact is not saved.
                try { lngAddressID = DataTypeFunctions.glCInt(oRoot.selectSingleNode("txtAddressID").text); } catch { }
                try { lngContactID = DataTypeFunctions.glCInt(oRoot.selectSingleNode("txtContactID").text); } catch { }
                // AddressID is required for every sType, including "Contact". It is part of the
                // event key and goes into new sales-contact rows.
                if (lngAddressID == 0)
                {
                    oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe: AdressID konnte nicht ermittelt werden"));
                    return false;
                }

                // Transaktion starten...
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // Spezielle Ereignisse
                string sErrorMessage = "";
                // The key string is "AddressID;ContactID"; for example, 42 and 0 give "42;0". A
                // handler vetoes by returning false, and its sErrorMessage becomes the reported
                // error.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "CRM", "SaveMainData", lngAddressID.ToString() + ";" + lngContactID.ToString(), oRoot, ref sErrorMessage))
                {
                    oClientInfo.oErrors.bAdd(0, sErrorMessage);
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // oDataEx carries the IDs, the raw parameter node and sType to the SaveMainData2
                // events. The same object gets SalesContactID before the after event, so handlers
                // see the ID assigned during this save.
                DynamicObject oDataEx = new DynamicObject();
                oDataEx.set_Prop("AddressID", lngAddressID);
                oDataEx.set_Prop("ContactID", lngContactID);
                oDataEx.set_Prop("Params", oRoot);
                oDataEx.set_Prop("Type", sType);
                // sErrorMessage is reused from the first event. It is only read when a handler
                // returns false.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "CRM", "SaveMainData2", "", oDataEx, ref sErrorMessage))
                {
                    oClientInfo.oErrors.bAdd(0, sErrorMessage);
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // Address block. The old row (recOldAddress) is read first so the change journal
                // can compare it with the row after the update.
                if (sType == "All" || sType == "Lead") // Wenn Leadscout, dann nur Adressdaten
                {
                    // alte Daten holen
                    Recordset recOldAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lngAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // neue Daten setzen und speichern
                    sMatchcode = ""; try { sMatchcode = oRoot.selectSingleNode("txtMatchcode").text; } catch { }
                    // Because the read defaults to "", a missing txtMatchcode node fails this
                    // check the same way an empty one does.
                    if (sMatchcode.bIsNullOrEmpty())
                    {
                        oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Kurzbezeichnung für die Adresse an!"));
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return false;
                    }
                    // A missing node yields "", which is written as an empty value rather than
                    // keeping the stored column value.
                    sName1 = ""; try { sName1 = oRoot.selectSingleNode("txtName1").text; } catch { }
                    sName2 = ""; try { sName2 = oRoot.selectSingleNode("txtName2").text; } catch { }
                    sStreet = ""; try { sStreet = oRoot.selectSingleNode("txtStreet").text; } catch { }
                    sStreet2 = ""; try { sStreet2 = oRoot.selectSingleNode("txtStreet2").text; } catch { }
                    sCountry = ""; try { sCountry = oRoot.selectSingleNode("cboCountry").text; } catch { }
                    sPostalCode = ""; try { sPostalCode = oRoot.selectSingleNode("txtPostalCode").text; } catch { }
                    sCity = ""; try { sCity = oRoot.selectSingleNode("txtCity").text; } catch { }
                    sPhoneNr = ""; try { sPhoneNr = oRoot.selectSingleNode("txtPhoneNr").text; } catch { }
                    sFaxNr = ""; try { sFaxNr = oRoot.selectSingleNode("txtFaxNr").text; } catch { }
                    sEMail = ""; try { sEMail = oRoot.selectSingleNode("txtEMail").text; } catch { }
                    sHomepage = ""; try { sHomepage = oRoot.selectSingleNode("txtHomepage").text; } catch { }
                    // Builds a comma-joined "Column=value" list with no SET keyword. glDBUpdate
                    // receives it together with the separate AddressID condition.
                    sSQL = "Matchcode=" + DataTools.gsStr2Sql(sMatchcode);
                    sSQL += ",Name1=" + DataTools.gsStr2Sql(sName1);
                    sSQL += ",Name2=" + DataTools.gsStr2Sql(sName2);
                    sSQL += ",Street=" + DataTools.gsStr2Sql(sStreet);
                    sSQL += ",Street2=" + DataTools.gsStr2Sql(sStreet2);
                    sSQL += ",Country=" + DataTools.gsStr2Sql(sCountry);
                    sSQL += ",PostalCode=" + DataTools.gsStr2Sql(sPostalCode);
                    sSQL += ",City=" + DataTools.gsStr2Sql(sCity);
                    sSQL += ",PhoneNr=" + DataTools.gsStr2Sql(sPhoneNr);
                    sSQL += ",FaxNr=" + DataTools.gsStr2Sql(sFaxNr);
                    sSQL += ",EMail=" + DataTools.gsStr2Sql(sEMail);
                    sSQL += ",Homepage=" + DataTools.gsStr2Sql(sHomepage);

                    // These columns are only written when bFromCRMMain is true. Otherwise they are
                    // absent from the list and stay as stored.
                    if (bFromCRMMain) // Kunde & Interessent
                    {
                        sDivisionNr = ""; try { sDivisionNr = oRoot.selectSingleNode("cboDivisionNr").text; } catch { }
                        sSQL += ",DivisionNr=" + DataTools.gsStr2Sql(sDivisionNr);
                        sAccessFlag = ""; try { sAccessFlag = oRoot.selectSingleNode("cboAccessFlag").text; } catch { }
                        sSQL += ",AccessFlag=" + DataTools.gsStr2Sql(sAccessFlag);
                        sAddressGroup = ""; try { sAddressGroup = oRoot.selectSingleNode("cboAddressGroup").text; } catch { }
                        sSQL += ",AddressGroup=" + DataTools.gsStr2Sql(sAddressGroup);
                        sAdressSource = ""; try { sAdressSource = oRoot.selectSingleNode("cboAdressSource").text; } catch { }
                        sSQL += ",AdressSource=" + DataTools.gsStr2Sql(sAdressSource);
                        sRepresentativeID = ""; try { sRepresentativeID = oRoot.selectSingleNode("cboAddrRepresentativeID").text; } catch { }
                        sSQL += ",AddrRepresentativeID=" + DataTools.gsStr2Sql(sRepresentativeID);
                        sMarketingAttribute = ""; try { sMarketingAttribute = oRoot.selectSingleNode("cboMarketingAttribute").text; } catch { }
                        sSQL += ",MarketingAttribute=" + DataTools.gsStr2Sql(sMarketingAttribute);
                        sPhoneNrPrivate = ""; try { sPhoneNrPrivate = oRoot.selectSingleNode("txtPhoneNrPrivate").text; } catch { }
                        sSQL += ",PhoneNrPrivate=" + DataTools.gsStr2Sql(sPhoneNrPrivate);
                        sMobilePhone = ""; try { sMobilePhone = oRoot.selectSingleNode("txtMobilePhone").text; } catch { }
                        sSQL += ",MobilePhone=" + DataTools.gsStr2Sql(sMobilePhone);
                        string sIsPrivateAddress = ""; try { sIsPrivateAddress = oRoot.selectSingleNode("chkIsPrivateAddress").text; } catch { }
                        // The checkbox text goes through gbCBool and then glCInt, so the column
                        // gets an unquoted number rather than a quoted string.
                        sSQL += ",IsPrivateAddress=" + DataTypeFunctions.glCInt(DataTypeFunctions.gbCBool(sIsPrivateAddress)).ToString();
                        sAddrTitle = ""; try { sAddrTitle = oRoot.selectSingleNode("cboAddrTitle").text; } catch { }
                        sSQL += ",AddrTitle=" + DataTools.gsStr2Sql(sAddrTitle);
                        sAddrContactTitle = ""; try { sAddrContactTitle = oRoot.selectSingleNode("cboAddrContactTitle").text; } catch { }
                        sSQL += ",AddrContactTitle=" + DataTools.gsStr2Sql(sAddrContactTitle);
                    }
                    
                    // Without the dirty flag the update still runs, but ChangeDate and ChangeUser
                    // keep their previous values.
                    if (bDirtyAddress) // erst NACH dem Raisen der Events als geändert markieren
                    {
                        sSQL += ", ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now);
                        sSQL += ", ChangeUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    }

                    // The affected-row count is not used here. Whether anything changed only shows
                    // in the journal comparison below.
                    DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sSQL, "AddressID=" + lngAddressID.ToString());

                    // neue Daten holen und Unterschiede im Änderungsjournal protokollieren...
                    Recordset recNewAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lngAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The journal entry needs both snapshots. If AddressID matches no row, both
                    // are EOF and nothing is logged.
                    if (!recNewAddress.EOF && !recOldAddress.EOF)
                        ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Addresses", System.Convert.ToString(lngAddressID), "", recOldAddress, recNewAddress);

                    // Adressgruppe oder Land geändert?
                    if (bDirtyAddress)
                    {
                        // Raised only when the address is dirty and both rows exist. The old and
                        // new group, country and postal code are passed side by side so handlers
                        // can compare them. The return value is not checked, so this workflow
                        // event cannot abort the save.
                        if (!recNewAddress.EOF && !recOldAddress.EOF)
                        {
                            DynamicObject objData = new DynamicObject();
                            objData.set_Prop("EntityName", "Addresses");
                            objData.set_Prop("RecordID", lngAddressID);
                            objData.set_Prop("AddressGroup", recNewAddress.get_Item("AddressGroup").sValue);
                            objData.set_Prop("Country", recNewAddress.get_Item("Country").sValue);
                            objData.set_Prop("PostalCode", recNewAddress.get_Item("PostalCode").sValue);
                            objData.set_Prop("AddressGroupOld", recOldAddress.get_Item("AddressGroup").sValue);
                            objData.set_Prop("CountryOld", recOldAddress.get_Item("Country").sValue);
                            objData.set_Prop("PostalCodeOld", recOldAddress.get_Item("PostalCode").sValue);

                            WorkflowEvents.gbRaiseWorkflowEvent(oClientInfo, 550, objData);
                        }
                    }
                }

                // Contact block. Missing nodes here still become "" through the same try/catch
                // reads used for the address.
                if (sType == "Contact" || sType == "All" || sType == "Lead") // Wenn Leadscout, dann nur Kundenhaupt- und Kontaktdaten speichern
                {
                    // (nicht vorhandener, oder null-)DataNode in XML bedeutet: 
                    // Verhalten muss wie aufrufender Dialog oder Default oder Filter o.ä. okay ist
                    if (lngContactID == 0)
                    {
                        // An empty statement: ContactID 0 skips tdContacts entirely, and no error
                        // is raised.
                        ; // Kontakt wird NICHT gespeichert!
                    }
                    else
                    {
                        // alte Daten holen
                        Recordset recOldContact = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lngContactID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // neue Daten setzen und speichern
                        sPosition = ""; try { sPosition = oRoot.selectSingleNode("cboPosition").text; } catch { }
                        // sSQL is reassigned, starting a new SET list for tdContacts. The address
                        // list is no longer needed at this point.
                        sSQL = "Position=" + DataTools.gsStr2Sql(sPosition);
                        sFirstName = ""; try { sFirstName = oRoot.selectSingleNode("txtFirstName").text; } catch { }
                        sSQL += ",FirstName=" + DataTools.gsStr2Sql(sFirstName);
                        sLastName = ""; try { sLastName = oRoot.selectSingleNode("txtLastName").text; } catch { }
                        sSQL += ",LastName=" + DataTools.gsStr2Sql(sLastName);
                        // The contact's e-mail, phone, fax and mobile come from txtContact* nodes,
                        // separate from the address nodes. They are written to same-named columns
                        // in tdContacts.
                        string sContactEMail = ""; try { sContactEMail = oRoot.selectSingleNode("txtContactEMail").text; } catch { }
                        sSQL += ",EMail=" + DataTools.gsStr2Sql(sContactEMail);
                        string sContactPhoneNr = ""; try { sContactPhoneNr = oRoot.selectSingleNode("txtContactPhoneNr").text; } catch { }
                        sSQL += ",PhoneNr=" + DataTools.gsStr2Sql(sContactPhoneNr);
                        string sContactFaxNr = ""; try { sContactFaxNr = oRoot.selectSingleNode("txtContactFaxNr").text; } catch { }
                        sSQL += ",FaxNr=" + DataTools.gsStr2Sql(sContactFaxNr);
                        string sContactMobilePhone = ""; try { sContactMobilePhone = oRoot.selectSingleNode("txtContactMobilePhone").text; } catch { }
                        sSQL += ",MobilePhone=" + DataTools.gsStr2Sql(sContactMobilePhone);
                        sContactAddrTitle = ""; try { sContactAddrTitle = oRoot.selectSingleNode("cboContactAddrTitle").text; } catch { }
                        sSQL += ",AddrTitle=" + DataTools.gsStr2Sql(sContactAddrTitle);
                        if (bDirtyContact) // erst NACH dem Raisen der Events als geändert markieren
                        {
                            sSQL += ", ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now);
                            sSQL += ", ChangeUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                        }

                        // The update is keyed by ContactID alone. The journal comparison follows
                        // the same before/after pattern as the address block.
                        DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sSQL, "ContactID=" + lngContactID.ToString());

                        // neue Daten holen und Unterschiede im Änderungsjournal protokollieren...
                        Recordset recNewContact = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lngContactID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // Logged only when both the old and the new contact rows were found.
                        if (!recNewContact.EOF && !recOldContact.EOF)
                            ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Contacts", System.Convert.ToString(lngContactID), "", recOldContact, recNewContact);
                    }
                }

                // The sales-contact (conversation) block runs for "All" only.
                if (sType == "All")  // Wenn Leadscout, dann nicht Gesprächsdaten speichern
                {
                    // The four free-text fields decide whether this block does anything. If all
                    // are empty, no sales-contact row is inserted or updated, even when
                    // txtSalesContactID is given.
                    sContactDesc = ""; try { sContactDesc = oRoot.selectSingleNode("txtContactDesc").text; } catch { }
                    sContactDescText = ""; try { sContactDescText = oRoot.selectSingleNode("txtContactDescText").text; } catch { }
                    sResultComment = ""; try { sResultComment = oRoot.selectSingleNode("txtResultComment").text; } catch { }
                    sResultComment2 = ""; try { sResultComment2 = oRoot.selectSingleNode("txtResultComment2").text; } catch { }

                    // Reset and re-read. 0 (missing or unparsable) selects the insert path below,
                    // and any other value selects the edit path.
                    lngSalesContactID = 0; 
                    try { lngSalesContactID = DataTypeFunctions.glCInt(oRoot.selectSingleNode("txtSalesContactID").text); } catch (Exception) { }

                    // Gesprächsdaten dürfen nur ändern, wenn auch der Betreff etc. vorhanden ist. Die Häkchen lediglich für Protokollierung zu benutzen ist ein No-Go
                    if (sContactDesc.bIsNotNullOrEmpty() || sContactDescText.bIsNotNullOrEmpty() || sResultComment.bIsNotNullOrEmpty() || sResultComment2.bIsNotNullOrEmpty())
                    {
                        // Once any text is present, the subject is mandatory. For example, a
                        // filled txtResultComment with an empty txtContactDesc aborts and rolls
                        // back.
                        if (sContactDesc.bIsNullOrEmpty())
                        {
                            oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Betreff für den Kontakt an!"));
                            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                            return false;
                        }
                        // Gesprächsdaten erstmals speichern??
                        if (lngSalesContactID == 0)
                        {
                            // A new key is drawn from glGetNextRecordID for tdSalesContacts. It
                            // fills the table's ContactID column, while the contact person's ID
                            // goes into ContactPartner.
                            lngSalesContactID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesContacts");

                            // Values are appended in exactly the column order of the INSERT built
                            // below. They start with the new key and then AddressID.
                            sSQL = lngSalesContactID.ToString() + "," + lngAddressID.ToString() ;

                            // An invalid or missing date falls back to today's short date string.
                            sContactDate = ""; try { sContactDate = oRoot.selectSingleNode("txtContactDate").text; } catch { }
                            if (!DataTypeFunctions.gbDate(sContactDate))
                                sContactDate = System.DateTime.Now.ToShortDateString();
                            string sContactDateTime = ""; try { sContactDateTime = oRoot.selectSingleNode("txtContactDateTime").text; } catch { }
                            // The time text is parsed and re-rendered as a short time. If it
                            // renders as "00:00", only the date is kept; otherwise, for example, "
                            // 14:30" is appended. The check is a text comparison, so it depends on
                            // the current culture's short-time format.
                            sContactDateTime = DataTypeFunctions.gdtTime(sContactDateTime).ToShortTimeString();
                            if (sContactDateTime != "00:00")
                                sContactDate += " " + sContactDateTime;
                            sSQL += "," + DataTools.gsDateTime2Sql(sContactDate);

                            // Contact type, topic and result are all mandatory. A missing one
                            // aborts and rolls back, even though the new key has already been
                            // drawn.
                            sContactType = ""; try { sContactType = oRoot.selectSingleNode("cboContactType").text; } catch { }
                            if (sContactType.bIsNullOrEmpty())
                            {
                                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Kontaktart an!"));
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return false;
                            }
                            sSQL += "," + DataTools.gsStr2Sql(sContactType);
                            sContactTopic = ""; try { sContactTopic = oRoot.selectSingleNode("cboContactTopic").text; } catch { }
                            if (sContactTopic.bIsNullOrEmpty())
                            {
                                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Kontaktthema an!"));
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return false;
                            }
                            sSQL += "," + DataTools.gsStr2Sql(sContactTopic);
                            sSQL += "," + DataTools.gsStr2Sql(sContactDesc);
                            sSQL += "," + DataTools.gsStr2Sql(sContactDescText);
                            // The UserName column receives the current user.
                            sSQL += "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                            sRepresentativeID = ""; try { sRepresentativeID = oRoot.selectSingleNode("txtRepresentativeID").text; } catch { }
                            sSQL += "," + DataTools.gsStr2Sql(sRepresentativeID);
                            sSalesProject = ""; try { sSalesProject = oRoot.selectSingleNode("txtSalesProject").text; } catch { }
                            sSQL += "," + DataTools.gsStr2Sql(sSalesProject);
                            // ContactPartner receives lngContactID, which is 0 when no contact was
                            // given.
                            sSQL += "," + lngContactID.ToString();
                            sContactResult = ""; try { sContactResult = oRoot.selectSingleNode("cboContactResult").text; } catch { }
                            if (sContactResult.bIsNullOrEmpty())
                            {
                                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Kontaktergebnis an!"));
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return false;
                            }
                            sSQL += "," + DataTools.gsStr2Sql(sContactResult);
                            sSQL += "," + DataTools.gsStr2Sql(sResultComment);
                            sSQL += "," + DataTools.gsStr2Sql(sResultComment2);
                            // An empty txtProjectID inserts SQL NULL. Otherwise the value goes
                            // through glCInt and is written as an unquoted number.
                            string sProjectID = ""; try { sProjectID = oRoot.selectSingleNode("txtProjectID").text; } catch { }
                            if (sProjectID.bIsNullOrEmpty())
                                sSQL += ", NULL";
                            else
                                sSQL += "," + DataTypeFunctions.glCInt(sProjectID).ToString();
                            // CreationDate and CreationUser are formatted with the gs2Sql
                            // extension helpers rather than DataTools.
                            sSQL += "," + System.DateTime.Now.gs2Sql(true);
                            sSQL += "," + oClientInfo.oClientProperties.sCurrentUser.gs2Sql();

                            // The list has 17 columns and the value list built above has 17
                            // entries in the same order. Adding a column means appending a value
                            // in the matching position.
                            sSQL = "INSERT INTO tdSalesContacts(" +
                                "ContactID,AddressID,ContactDate,ContactType,ContactTopic,ContactDesc,ContactDescText,UserName, " +
                                "RepresentativeID,SalesProject,ContactPartner,ContactResult,ResultComment,ResultComment2,ProjectID,CreationDate,CreationUser" +
                                ") VALUES(" + sSQL + ")";

                            // glDBExecute returns the affected-row count.
                            lngCount = DataMethods2.glDBExecute(oClientInfo, sSQL); 

                            // A task is created only when exactly one row was inserted. lngRetVal
                            // is not read afterwards.
                            if (lngCount == 1) // Neuer Kontakt ... bei Änderung ggfs. Wf starten
                                lngRetVal = SalesContact.glCreateBasicTaskFromSalesContact(oClientInfo, lngSalesContactID);
                        }
                        else // Gesprächsdaten editieren
                        {
                            // The edit path reads nodes with gsGetXMLSubNodeText using a default
                            // of "" instead of try/catch. Date and time are handled as on the
                            // insert path.
                            sContactDate = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactDate", "");
                            if (!DataTypeFunctions.gbDate(sContactDate))
                                sContactDate = System.DateTime.Now.ToShortDateString();
                            string sContactDateTime = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtContactDateTime", "");
                            sContactDateTime = DataTypeFunctions.gdtTime(sContactDateTime).ToShortTimeString();
                            if (sContactDateTime != "00:00")
                                sContactDate += " " + sContactDateTime;
                            // The SET list starts with a leading space. The same list is later
                            // turned into a WHERE clause for change detection.
                            sSQL = " ContactDate=" + DataTools.gsDateTime2Sql(sContactDate);

                            sContactType = XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboContactType", "");
                            if (sContactType.bIsNullOrEmpty())
                            {
                                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Kontaktart an!"));
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return false;
                            }
                            sSQL += ",ContactType=" + DataTools.gsStr2Sql(sContactType);
                            sContactTopic = XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboContactTopic", "");
                            if (sContactTopic.bIsNullOrEmpty())
                            {
                                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Kontaktthema an!"));
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return false;
                            }
                           sSQL += ",ContactTopic=" + DataTools.gsStr2Sql(sContactTopic);
                            sSQL += ",ContactDesc=" + DataTools.gsStr2Sql(sContactDesc);
                            // The new ContactDescText is kept aside and the stored value is
                            // fetched. The column is not part of the SET list; it is written
                            // separately through gbUpdateMemo and only when it differs.
                            string sContactDescTextNewOld = sContactDescText;
                            string sContactDescTextOld = DataMethods.gsGetDBValue(oClientInfo, "ContactDescText", "tdSalesContacts", "ContactID=" + lngSalesContactID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sRepresentativeID = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtRepresentativeID", "");
                            sSQL += ",RepresentativeID=" + DataTools.gsStr2Sql(sRepresentativeID);
                            // SalesProject and ProjectID are updated only when their node exists
                            // at this absolute path. Otherwise they keep their stored values,
                            // unlike the other fields, which always overwrite.
                            XmlNode oSalesProjectNode = oParams.documentElement.selectSingleNode("//Call/Params/DlgParams/txtSalesProject");
                            if (oSalesProjectNode != null) {
                                sSalesProject = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtSalesProject", "");
                                sSQL += ",SalesProject=" + DataTools.gsStr2Sql(sSalesProject);
                            }
                            XmlNode oProjectIDNode = oParams.documentElement.selectSingleNode("//Call/Params/DlgParams/txtProjectID");
                            if (oProjectIDNode != null) {
                                sSalesProject = XmlFunctions.gsGetXMLSubNodeText(oRoot, "txtProjectID", "");
                                sSQL += ",ProjectID=" + DataTools.gsStr2Sql(sSalesProject); 
                            }
                            sSQL += ",ContactPartner=" + lngContactID.ToString();
                            sContactResult = XmlFunctions.gsGetXMLSubNodeText(oRoot, "cboContactResult", "");
                            if (sContactResult.bIsNullOrEmpty())
                            {
                                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Kontaktergebnis an!"));
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return false;
                            }
                            sSQL += ",ContactResult=" + DataTools.gsStr2Sql(sContactResult);
                            // The stored ContactResult, with 0 if not found, is read before the
                            // update. It decides below whether a follow-up task is created.
                            int tlngTempContactResult = DataMethods.glGetDBValue(oClientInfo, "ContactResult", "tdSalesContacts", "ContactID=" + lngSalesContactID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                            // Change detection: the SET list becomes a WHERE clause by turning
                            // commas into " AND ", adding the key condition and rewriting "=NULL"
                            // as " IS NULL ". If a row still matches all values, nothing but
                            // possibly the memo changed.
                            string sWhere = StringFunctions.Replace(sSQL, ",", " AND ");
                            sWhere = sWhere.gsClauseAnd("ContactID=" + lngSalesContactID.ToString());
                            sWhere = StringFunctions.Replace(sWhere, "=NULL", " IS NULL ");

                            // ChangeDate and ChangeUser are stamped when the memo text differs or
                            // when no row matched the current values.
                            if (sContactDescTextNewOld != sContactDescTextOld || !DataMethods.gbDBExists(oClientInfo, "ContactID", "tdSalesContacts", sWhere, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                            {
                                sSQL += ",ChangeDate=" + System.DateTime.Now.gs2Sql(true);
                                sSQL += ",ChangeUser=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql();
                            }

                            // The row count from this update feeds the task decision below.
                            lngCount = DataMethods2.glDBUpdate(oClientInfo, "tdSalesContacts", sSQL, "ContactID=" + lngSalesContactID.ToString());
                            
                            // The memo is written after the main update, only when the new text
                            // differs from the stored one.
                            if (sContactDescTextNewOld != sContactDescTextOld)
                            {
                                DataMethods2.gbUpdateMemo(oClientInfo, "tdSalesContacts", "ContactDescText", sContactDescTextNewOld, "ContactID=" + lngSalesContactID.ToString());
                            }


                            // The stored result is compared as text. For example, stored 3 and new
                            // "3" create no task, while new "5" creates one, provided exactly one
                            // row was updated.
                            if (lngCount == 1 && tlngTempContactResult.ToString() != sContactResult) // Kontakt geändert, wiedervorlage
                                lngRetVal = SalesContact.glCreateBasicTaskFromSalesContact(oClientInfo, lngSalesContactID);
                        }
                    }
                }

                // The after-event uses the same "AddressID;ContactID" key. A veto here rolls back
                // every write above, including a new sales-contact insert.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "CRM", "SaveMainData", lngAddressID.ToString() + ";" + lngContactID.ToString(), oRoot, ref sErrorMessage))
                {
                    oClientInfo.oErrors.bAdd(0, sErrorMessage);
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }
                // SalesContactID is 0 when sType is not "All" or the sales-contact block was
                // skipped.
                oDataEx.set_Prop("SalesContactID", lngSalesContactID);
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "CRM", "SaveMainData2", "", oDataEx, ref sErrorMessage))
                {
                    oClientInfo.oErrors.bAdd(0, sErrorMessage);
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // Transaktion beenden...
                bool blnRetVal = oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                // The client value is set whether or not the commit succeeded.
                ClientValues.gbSetClientValue(oClientInfo, "SalesContactID", lngSalesContactID); // hoffentlich wird nicht mehr auf die ClientValues zugegriffen und dann alt und potenziell falsch.
                return blnRetVal;
            }
            catch (Exception)
            {
                // An exception can occur before the transaction starts, so rollback is attempted
                // only while one is open. The exception itself is discarded, and a generic
                // translated message is added instead.
                if (oClientInfo.oDataConn.get_gbInTrans(oClientInfo)) oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Es ist ein interner Fehler beim Speichern aufgetreten"));
                return false;
            }
        }
    }
}
