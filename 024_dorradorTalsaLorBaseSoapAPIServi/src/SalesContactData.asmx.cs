/*
 * Serves the SOAP API's sales-contact and sales-opportunity operations against the client
 * database. It reads contacts through a filter together with their attribute values, creates or
 * updates one contact and its attributes in a single transaction, lists the contact type, topic
 * and result lookup tables, and lists, reads, deletes, creates or updates opportunities. Contact
 * reads build their WHERE clause with gsGetSalesContactConditionClause and widen the column list
 * with one attribute column per name found by mlstGetSalesContactAttributes for entity 7400.
 * Writes go through the DynamicObject each data type carries in oDyn, from which insert and update
 * expressions are built against the table's columns. The put and delete methods report failures
 * through the response object's error code and message, and the put methods roll back their
 * transaction.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using Main = dorrador.Sys.Main;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Holds only static methods and keeps no state between calls. Each call receives a ClientInfo,
    /// which supplies the data connection and its transaction calls, the current user and division,
    /// the error list and the event log.
    /// </summary>
    public class SalesContactData
    {
        /// <summary>
        /// Returns the contacts that match the condition, newest ContactDate first. Each contact
        /// carries the non-empty attribute values of its row. If any exception occurs, the method
        /// logs it and returns null instead of a partial list, so callers must tell null (failure)
        /// apart from an empty list (no match).
        /// </summary>
        public static List<DataTypes.SalesContact> glstGetSalesContacts(ClientInfo oClientInfo, DataTypes.SalesContactCondition oSalesContactCondition)
        {
            List<DataTypes.SalesContact> lstOut = new List<DataTypes.SalesContact>();
            try
            {
                // A null condition gives an empty clause, so every contact whose address row
                // exists is returned.
                string sCondition = gsGetSalesContactConditionClause(oClientInfo, oSalesContactCondition);

                // Attribute holen
                string sAttributes = String.Empty;
                List<string> lstAttributes = new List<string>();
                // Both outputs are filled in the same alphabetical order. lstAttributes holds the
                // plain names used later to read values back. sAttributes holds ready-made ",
                // av.Attr_Name" fragments for the select list.
                mlstGetSalesContactAttributes(oClientInfo, ref lstAttributes, ref sAttributes);

                string sSQLFields = "sc.ContactID, sc.AddressID, sc.ContactPartner, sc.ContactDate, sc.ContactDesc, sc.ContactDescText, sc.ContactType, sc.ContactTopic, sc.ContactResult";
                // The fragments are appended only when at least one attribute was found. For
                // example, names Color and Size extend the field list with ", av.Attr_Color,
                // av.Attr_Size", and the leading comma comes from the fragments themselves.
                if (sAttributes.Length > 0 && sAttributes.Contains("Attr_"))
                {
                    sSQLFields += sAttributes;
                }

                // The INNER JOIN to tdAddresses is what lets the condition filter on a.AddressID
                // and a.AddressNumber, and it drops contacts without a matching address. The LEFT
                // JOIN to tdAttributeValues, keyed by entity 7400 and the contact ID, keeps
                // contacts that have no attribute-value row.
                string sSQLTabels = "tdSalesContacts sc INNER JOIN tdAddresses a ON a.AddressID=sc.AddressID LEFT JOIN tdAttributeValues av ON av.EntityID=7400 AND av.RecordID=sc.ContactID";

                // The sort on sc.ContactDate DESC gives the newest-first order promised to
                // callers.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sSQLFields, sSQLTabels, sCondition, "", "sc.ContactDate DESC", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    // Properties mit Standardwerte der Tabelle hinzufuegen
                    DataTypes.SalesContact sc = new DataTypes.SalesContact();
                    // Fills the contact's dynamic properties from the columns of the current row,
                    // which include the attribute columns when present.
                    SoapAPITools.gbInit(sc.oDyn, rs);

                    // Benutzerkennzeichen hinzufuegen
                    if (lstAttributes.Count > 0)
                    {
                        foreach (string sAttributeName in lstAttributes)
                        {
                            // The column name is rebuilt with the same "Attr_" prefix that
                            // mlstGetSalesContactAttributes used for the select list, so the two
                            // must stay in step. Empty values are skipped, so Attributes lists
                            // only the attributes that are set.
                            string sAttributeValue = rs[$"Attr_{sAttributeName}"].sValue;
                            if (sAttributeValue.Length > 0)
                            {
                                sc.Attributes.Add(new DataTypes.Attribute(sAttributeName, sAttributeValue));
                            }
                        }
                    }

                    // Called once per row read, as in every list method of this class.
                    SoapAPITools.gProcessDelay(oClientInfo);
                    lstOut.Add(sc);
                    rs.MoveNext();
                }
                rs.Close();
            }
            catch (Exception ex)
            {
                // The exception message goes only to the event log, and the caller sees just the
                // null result.
                oClientInfo.LogSysEvent($"SoapAPI - glstGetSalesContacts, Exception: {ex.Message}");
                return null;
            }
            return lstOut;
        }

        /// <summary>
        /// Builds the WHERE text with the aliases sc and a, so it fits only a query that joins
        /// tdSalesContacts as sc and tdAddresses as a, as glstGetSalesContacts does. Each supplied
        /// filter is combined with AND. ID filters need their Specified flag and a value above 0.
        /// Numeric lookup filters apply only when above 0. For example, ContactID 5 (specified)
        /// plus ContactType 2 yields the conditions sc.ContactID=5 and sc.ContactType=2 joined by
        /// AND.
        /// </summary>
        public static string gsGetSalesContactConditionClause(ClientInfo oClientInfo, DataTypes.SalesContactCondition oSalesContactCondition)
        {
            string sCondition = string.Empty;

            if (oSalesContactCondition == null)
                return sCondition;

            if (oSalesContactCondition.ContactIDSpecified && oSalesContactCondition.ContactID > 0)
                sCondition = sCondition.gsClauseAnd($"sc.ContactID={oSalesContactCondition.ContactID}");

            if (oSalesContactCondition.AddressIDSpecified && oSalesContactCondition.AddressID > 0)
                sCondition = sCondition.gsClauseAnd($"a.AddressID={oSalesContactCondition.AddressID}");

            // AddressNumber and ContactDesc are read through .Length, so the condition object must
            // supply them as non-null strings. The address number is a text value and is quoted
            // through gsStr2Sql, unlike the numeric IDs above, which are inserted directly.
            if (oSalesContactCondition.AddressNumber.Length > 0)
                sCondition = sCondition.gsClauseAnd($"a.AddressNumber={oSalesContactCondition.AddressNumber.gsStr2Sql()}");

            if (oSalesContactCondition.ContactPartnerSpecified && oSalesContactCondition.ContactPartner > 0)
                sCondition = sCondition.gsClauseAnd($"sc.ContactPartner={oSalesContactCondition.ContactPartner}");

            if (oSalesContactCondition.ContactDesc.Length > 0)
            {
                string sDesc = oSalesContactCondition.ContactDesc;
                // A '*' in the description acts as a wildcard. It is turned into SQL '%' and
                // compared with LIKE, so "Visit*" becomes LIKE on "Visit%". Without '*' the match
                // is exact.
                if (sDesc.Contains("*"))
                {
                    sDesc = sDesc.Replace("*", "%");
                    sCondition = sCondition.gsClauseAnd($"sc.ContactDesc LIKE {sDesc.gs2Sql()}");
                }
                else
                {
                    sCondition = sCondition.gsClauseAnd($"sc.ContactDesc={sDesc.gs2Sql()}");
                }
            }

            // Type, topic and result have no Specified flag here, so 0 is the value that means no
            // filter on that field.
            if (oSalesContactCondition.ContactType > 0)
                sCondition = sCondition.gsClauseAnd($"sc.ContactType={oSalesContactCondition.ContactType}");

            if (oSalesContactCondition.ContactTopic > 0)
                sCondition = sCondition.gsClauseAnd($"sc.ContactTopic={oSalesContactCondition.ContactTopic}");

            if (oSalesContactCondition.ContactResult > 0)
                sCondition = sCondition.gsClauseAnd($"sc.ContactResult={oSalesContactCondition.ContactResult}");

            // The date filter applies only when DateFrom is a valid date, is flagged as specified,
            // and at least one date field is chosen. The chosen fields are combined with OR, so a
            // contact matches if any of them is on or after DateFrom. The OR group is wrapped in
            // parentheses before being ANDed, so it does not mix with the other conditions. For
            // example, ContactDate and ChangeDate give (sc.ContactDate>=X OR sc.ChangeDate>=X).
            if (DataTypeFunctions.gbDate(oSalesContactCondition.DateFrom) && oSalesContactCondition.DateFromSpecified && oSalesContactCondition.DateFromFields.Count > 0)
            {
                string sDateFrom = string.Empty;
                foreach (DataTypes.wfEnumSalesContactConditionDateFromFields dateFromField in oSalesContactCondition.DateFromFields)
                {
                    switch (dateFromField)
                    {
                        case DataTypes.wfEnumSalesContactConditionDateFromFields.ContactDate:
                            sDateFrom = sDateFrom.gsClauseOr($"sc.ContactDate>={oSalesContactCondition.DateFrom.gs2Sql(true)}");
                            break;
                        case DataTypes.wfEnumSalesContactConditionDateFromFields.CreationDate:
                            sDateFrom = sDateFrom.gsClauseOr($"sc.CreationDate>={oSalesContactCondition.DateFrom.gs2Sql(true)}");
                            break;
                        case DataTypes.wfEnumSalesContactConditionDateFromFields.ChangeDate:
                            sDateFrom = sDateFrom.gsClauseOr($"sc.ChangeDate>={oSalesContactCondition.DateFrom.gs2Sql(true)}");
                            break;
                    }
                }

                // If none of the listed fields matched a switch case, sDateFrom stays empty and no
                // date condition is added.
                if (sDateFrom.bIsNotNullOrEmpty())
                    sCondition = sCondition.gsClauseAnd($"({sDateFrom})");
            }
            return sCondition;
        }

        /// <summary>
        /// Reads, in alphabetical order, the attribute names targeted at entity 7400, the same
        /// entity used in the contact query's attribute join. It appends to both ref parameters and
        /// never resets them, so the caller passes them in empty.
        /// </summary>
        private static void mlstGetSalesContactAttributes(ClientInfo oClientInfo, ref List<string> lstAttributes, ref string sAttributes)
        {
            // Attribute holen
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName", "AttributeEntity=7400", "", "a.AttributeName", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                // Each fragment begins with a comma so it can be appended directly to the end of
                // the fixed field list.
                sAttributes += $", av.Attr_{rs["AttributeName"].sValue}";
                lstAttributes.Add(rs["AttributeName"].sValue);
                rs.MoveNext();
            }
        }

        /// <summary>
        /// Creates a contact when ContactID is 0 or less and otherwise updates the existing one.
        /// All work runs inside one transaction, and every rule violation throws so that the catch
        /// blocks can roll back. ProcessException supplies its own error code (2 to 16 here), and
        /// any other exception is reported as code "1". On failure ContactID is set back to 0. On
        /// success the response holds the same object, carrying its assigned ID.
        /// </summary>
        public static DataTypes.ResponseSalesContact goPutSalesContact(ClientInfo oClientInfo, DataTypes.SalesContact oSalesContact, DataTypes.ResponseSalesContact oResponse)
        {
            try
            {
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                bool bNewSalesContact = false;
                if (oSalesContact == null)
                    throw new Exception("Ungültige Kontaktdaten");

                // Update path: the contact must already exist (code 2).
                if (oSalesContact.ContactID > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "ContactID", "tdSalesContacts", $"ContactID={oSalesContact.ContactID}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        throw new ProcessException("Kontakt existiert nicht", "2");

                    // Adresse abrufen
                    if (oSalesContact.AddressID == 0 && oSalesContact.ContactPartner > 0)
                        oSalesContact.AddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesContacts", $"ContactID={oSalesContact.ContactID}", 0);
                }
                else
                {
                    // Kontakt bzw. Datensatz wird neu angelegt, d.h Standardeigenschaften müssen gesetzt sein

                    bNewSalesContact = true;

                    // Create path: an AddressID is required (code 3) and must exist in tdAddresses
                    // (code 4). A ContactDate that was not sent defaults to the current time.
                    if (oSalesContact.AddressID == 0)
                        throw new ProcessException("Adresse ist ein Pflichtfeld", "3");

                    if (!DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", $"AddressID={oSalesContact.AddressID}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        throw new ProcessException("Adresse existiert nicht", "4");

                    if (!oSalesContact.ContactDateSpecified)
                        oSalesContact.ContactDate = DateTime.Now;
                }

                // Standardeigenschaften pruefen

                if ((bNewSalesContact && oSalesContact.ContactDesc.bIsNullOrEmpty()) || (!bNewSalesContact && oSalesContact.ContactDescSpecified && oSalesContact.ContactDesc.bIsNullOrEmpty()))
                    throw new ProcessException("Betreff ist ein Pflichtfeld", "5");

                // Required-field rules, which also apply to the description check just above. On
                // create, description, type, topic and result must all be non-empty or non-zero.
                // On update a field is checked only when its Specified flag is sent, so omitted
                // fields keep their stored values but an explicit empty or 0 is rejected. For
                // example, an update with ContactTypeSpecified set and ContactType 0 fails with
                // code 6.
                if ((bNewSalesContact && oSalesContact.ContactType == 0) || (!bNewSalesContact && oSalesContact.ContactTypeSpecified && oSalesContact.ContactType == 0))
                    throw new ProcessException("Kontaktart ist ein Pflichtfeld", "6");

                if ((bNewSalesContact && oSalesContact.ContactTopic == 0) || (!bNewSalesContact && oSalesContact.ContactTopicSpecified && oSalesContact.ContactTopic == 0))
                    throw new ProcessException("Kontaktthema ist ein Pflichtfeld", "7");

                if ((bNewSalesContact && oSalesContact.ContactResult == 0) || (!bNewSalesContact && oSalesContact.ContactResultSpecified && oSalesContact.ContactResult == 0))
                    throw new ProcessException("Kontaktergebnis ist ein Pflichtfeld", "8");

                // Reference checks run only for values above 0. The partner must be a tdContacts
                // row under this contact's AddressID, not merely any existing contact person.
                if (oSalesContact.ContactPartner > 0 && !DataMethods.gbDBExists(oClientInfo, "ContactID", "tdContacts", $"AddressID={oSalesContact.AddressID} AND ContactID={oSalesContact.ContactPartner}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    throw new ProcessException("Ansprechpartner existiert nicht", "9");

                // Type, topic and result must each exist in their lookup table, the same tables
                // listed by the glstGet methods below (codes 10 to 12).
                if (oSalesContact.ContactType > 0 && !DataMethods.gbDBExists(oClientInfo, "TypeID", "tdSalesContactTypes", $"TypeID={oSalesContact.ContactType}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    throw new ProcessException("Kontaktart existiert nicht", "10");

                if (oSalesContact.ContactTopic > 0 && !DataMethods.gbDBExists(oClientInfo, "TopicID", "tdSalesContactTopics", $"TopicID={oSalesContact.ContactTopic}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    throw new ProcessException("Kontaktthema existiert nicht", "11");

                if (oSalesContact.ContactResult > 0 && !DataMethods.gbDBExists(oClientInfo, "ResultID", "tdSalesContactResults", $"ResultID={oSalesContact.ContactResult}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    throw new ProcessException("Kontaktergebnis existiert nicht", "12");

                // Cuts the description to 100 characters, but only when the Specified flag is set.
                if (oSalesContact.ContactDescSpecified)
                    oSalesContact.ContactDesc = oSalesContact.ContactDesc.Left(100);

                // Datensatz in datenbank anlegen

                if (bNewSalesContact)
                {
                    // Neue Kontaktnummer generieren
                    oSalesContact.ContactID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesContacts");

                    // Bearbeiter und Anlagedatum dem DynamicObject hinzufuegen
                    oSalesContact.oDyn.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
                    // Audit stamps are written into oDyn because the insert and update statements
                    // below are built from oDyn, not from the typed properties.
                    oSalesContact.oDyn.set_Prop("CreationDate", DateTime.Now);
                    oSalesContact.oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                }
                else
                {
                    // Updates stamp only the change date and user, so the creation stamps stay as
                    // stored.
                    oSalesContact.oDyn.set_Prop("ChangeDate", DateTime.Now);
                    oSalesContact.oDyn.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);
                }

                string sValues = "";
                string sFields = "";

                if (bNewSalesContact)
                {
                    // The condition 1=2 matches no row, so this recordset provides only the
                    // table's column layout for building the insert expression.
                    Recordset rsTdAddresses = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesContacts", "1=2");
                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oSalesContact.oDyn, rsTdAddresses, "", ref sFields, ref sValues);
                    rsTdAddresses.Close();

                    string sSQL = $"INSERT INTO tdSalesContacts ({sFields}) VALUES ({sValues})";

                    // Exactly one inserted row is expected, and any other count aborts with code
                    // 13.
                    if (DataMethods2.glDBExecute(oClientInfo, sSQL) != 1)
                    {
                        oSalesContact.ContactID = 0;
                        throw new ProcessException("Fehler bei der Anlage des Kontaktes", "13");
                    }
                }
                else
                {
                    // Bestimmte Spalten, welche nicht aktualisiert werden duerfen, ausfiltern
                    string sExclusionColumns = "ContactID,AddressID";

                    // ContactID and AddressID are excluded from the update, so an update can never
                    // move a contact to another record or address. An empty sValues means there
                    // was nothing to change, so no statement runs and no error is raised.
                    Recordset rsTdSalesContacts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesContacts", $"ContactID={oSalesContact.ContactID}");
                    SoapAPITools.gbBuildUpdateExpression(oClientInfo, oSalesContact.oDyn, rsTdSalesContacts, sExclusionColumns, ref sValues);
                    rsTdSalesContacts.Close();

                    if (!string.IsNullOrEmpty(sValues))
                    {
                        // Exactly one updated row is expected, and any other count aborts with
                        // code 14.
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdSalesContacts", sValues, $"ContactID={oSalesContact.ContactID}") != 1)
                        {
                            oSalesContact.ContactID = 0;
                            throw new ProcessException("Fehler bei der Aktualisierung des Kontaktes", "14");
                        }
                    }
                }

                // Attribute verarbeiten
                if (oSalesContact.Attributes.Count > 0)
                {
                    // Attributes are saved after the contact row because they are keyed by
                    // ContactID, which a new contact only has after the ID was drawn. Each value
                    // passes through gsCheckAttributeValue2 before it is stored. An unknown
                    // attribute name aborts the whole put with code 16, and the rollback also
                    // removes the contact row written above.
                    foreach (DataTypes.Attribute oAttribute in oSalesContact.Attributes)
                    {
                        string sAttributeName = oAttribute.AttributeName;
                        string sAttributeValue = oAttribute.AttributeValue;

                        // Kontrolle des Attributewertes
                        sAttributeValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, sAttributeName, sAttributeValue);

                        if (SoapAPITools.gbAttributeExists(oClientInfo, sAttributeName))
                        {
                            // Stored under entity 7400, the same entity the read query joins on,
                            // so saved values come back from glstGetSalesContacts.
                            if (!TalsaLor.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, 7400, oSalesContact.ContactID, sAttributeName, sAttributeValue))
                            {
                                throw new ProcessException("Fehler beim Speichern der Kennzeichen von dem Kontakt", "15");
                            }
                        }
                        else
                        {
                            // Wenn ein Kennzeichen nicht existiert, Fehler anzeigen
                            throw new ProcessException($"Kennzeichen {sAttributeName} existiert nicht", "16");
                        }
                    }
                }

                // The commit comes only after every attribute was saved, so a contact is never
                // kept without its attributes.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                oResponse.SalesContact = oSalesContact;
            }
            catch (ProcessException ex)
            {
                // ContactID is reset so the caller does not receive the ID of a record that the
                // rollback removes.
                oClientInfo.LogSysEvent($"SoapAPI - goPutContact, Exception: {ex.Message}");
                oResponse.SetError(ex.sErrorCode, ex.Message);

                oSalesContact.ContactID = 0;
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent($"SoapAPI - goPutContact, Exception: {ex.Message}");
                // Any exception other than ProcessException is reported with the generic code "1"
                // and its raw message.
                oResponse.SetError("1", ex.Message);

                // Datenbanktransaktion abbrechen
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oSalesContact.ContactID = 0;
            }
            return oResponse;
        }

        /// <summary>
        /// Lists every contact type ordered by TypeID. There is no condition, so inactive types are
        /// returned too, with their Inactive value for the caller to filter.
        /// </summary>
        public static List<DataTypes.SalesContactType> glstGetSalesContactTypes(ClientInfo oClientInfo)
        {
            List<DataTypes.SalesContactType> tempList = new List<DataTypes.SalesContactType>();
            Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "TypeID, TypeDesc, Inactive", "tdSalesContactTypes", "", "", "TypeID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rsTemp.EOF)
            {
                // Properties mit Standardwerte der Tabelle hinzufuegen
                DataTypes.SalesContactType sc = new DataTypes.SalesContactType();
                // Each row fills a new object's dynamic properties from the three selected
                // columns.
                sc.oDyn.gbInit(rsTemp);

                SoapAPITools.gProcessDelay(oClientInfo);

                tempList.Add(sc);
                rsTemp.MoveNext();
            }
            return tempList;
        }

        /// <summary>
        /// Lists every contact topic ordered by TopicID, inactive ones included. It follows the
        /// same pattern as the type list.
        /// </summary>
        public static List<DataTypes.SalesContactTopic> glstGetSalesContactTopics(ClientInfo oClientInfo)
        {
            List<DataTypes.SalesContactTopic> tempList = new List<DataTypes.SalesContactTopic>();
            Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "TopicID, TopicDesc, Inactive", "tdSalesContactTopics", "", "", "TopicID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rsTemp.EOF)
            {
                // Properties mit Standardwerte der Tabelle hinzufuegen
                DataTypes.SalesContactTopic sc = new DataTypes.SalesContactTopic();
                sc.oDyn.gbInit(rsTemp);

                SoapAPITools.gProcessDelay(oClientInfo);

                tempList.Add(sc);
                rsTemp.MoveNext();
            }
            return tempList;
        }

        /// <summary>
        /// Lists every contact result ordered by ResultID, inactive ones included.
        /// </summary>
        public static List<DataTypes.SalesContactResult> glstGetSalesContactResults(ClientInfo oClientInfo)
        {
            List<DataTypes.SalesContactResult> tempList = new List<DataTypes.SalesContactResult>();
            Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "ResultID, ResultDesc, Inactive", "tdSalesContactResults", "", "", "ResultID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rsTemp.EOF)
            {
                // Properties mit Standardwerte der Tabelle hinzufuegen
                DataTypes.SalesContactResult sc = new DataTypes.SalesContactResult();
                sc.oDyn.gbInit(rsTemp);

                SoapAPITools.gProcessDelay(oClientInfo);

                tempList.Add(sc);
                rsTemp.MoveNext();
            }
            return tempList;
        }

        /// <summary>
        /// Lists every opportunity with no filter, ordered by OpportunityID.
        /// </summary>
        public static List<DataTypes.SalesOpportunity> glstGetSalesOpportunities(ClientInfo oClientInfo)
        {
            List<DataTypes.SalesOpportunity> tempList = new List<DataTypes.SalesOpportunity>();
            // This column list is the same as in goGetSalesOpportunity, so both should change
            // together.
            Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "[OpportunityID], [OpportunityDesc], [OpportunityDescText], [OrderSum], [CurrUnit], [OpportunityRating], [CreationDate], [OpportunityDate], [OrderID], [DivisionNr], [OrderSumInternal], [Completed], [AddressID], [RepresentativeID], [CustomerID], [SalesPhaseID], [SalesContactID], [ReferenceAddressID], [AccessFlag], [CreationUser], [ChangeDate], [ChangeUser], [LossReason], [CRMProjectID], [ProjectID], [EntryDate], [LossReasonText]", "tdSalesOpportunities", "", "", "OpportunityID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rsTemp.EOF)
            {
                // Properties mit Standardwerte der Tabelle hinzufuegen
                DataTypes.SalesOpportunity sc = new DataTypes.SalesOpportunity();
                sc.oDyn.gbInit(rsTemp);

                SoapAPITools.gProcessDelay(oClientInfo);

                tempList.Add(sc);
                rsTemp.MoveNext();
            }
            return tempList;
        }

        /// <summary>
        /// Reads one opportunity by ID into a new object, using the same columns as the list
        /// method. The integer ID goes straight into the condition.
        /// </summary>
        public static DataTypes.SalesOpportunity goGetSalesOpportunity(ClientInfo oClientInfo, int lOpportunityID)
        {
            string sCondition = $"OpportunityID={lOpportunityID}";
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "[OpportunityID], [OpportunityDesc], [OpportunityDescText], [OrderSum], [CurrUnit], [OpportunityRating], [CreationDate], [OpportunityDate], [OrderID], [DivisionNr], [OrderSumInternal], [Completed], [AddressID], [RepresentativeID], [CustomerID], [SalesPhaseID], [SalesContactID], [ReferenceAddressID], [AccessFlag], [CreationUser], [ChangeDate], [ChangeUser], [LossReason], [CRMProjectID], [ProjectID], [EntryDate], [LossReasonText]", "tdSalesOpportunities", sCondition, "", "OpportunityID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            DataTypes.SalesOpportunity oSalesOpportunity = new DataTypes.SalesOpportunity();
            oSalesOpportunity.oDyn.gbInit(rs);
            return oSalesOpportunity;
        }

        /// <summary>
        /// Deletes an opportunity after checking that the ID is above 0 and that its row exists.
        /// The deletion itself is handed to Main.EntitiesT.gbDeleteEntity under the entity name
        /// "SalesOpportunities", which fills sErrText with the reason when it refuses. Errors are
        /// returned in the response and logged, and no transaction is opened here.
        /// </summary>
        public static DataTypes.ResponseDeleteOpportunity goDeleteSalesOpportunity(ClientInfo oClientInfo, int lSalesOpportunityID)
        {
            DataTypes.ResponseDeleteOpportunity oResponse = new DataTypes.ResponseDeleteOpportunity();
            try
            {
                // Pruefen ob Parameter gesetzt sind

                if (lSalesOpportunityID > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "OpportunityID", "tdSalesOpportunities", $"OpportunityID={lSalesOpportunityID}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(Main.Dictionary.gsTranslate(oClientInfo, "Auftragschance existiert nicht", "3"));
                    }
                }
                else
                {
                    throw new ProcessException(Main.Dictionary.gsTranslate(oClientInfo, "Es wurde keine OpportunityID übergeben", "2"));
                }

                string sErrText = string.Empty;
                if (!Main.EntitiesT.gbDeleteEntity(oClientInfo, "SalesOpportunities", lSalesOpportunityID, ref sErrText))
                {
                    // The reason from gbDeleteEntity is embedded in the message text before
                    // translation.
                    throw new ProcessException(Main.Dictionary.gsTranslate(oClientInfo, $"Auftragschance kann nicht gelöscht werden: {sErrText}", "4"));
                }
            }
            catch (ProcessException ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            return oResponse;
        }

        /// <summary>
        /// Creates or updates an opportunity in one transaction. A null input returns code 1. A
        /// create missing required fields returns code 2. A failed write returns code 5, with the
        /// text collected in oClientInfo.oErrors. Any unexpected exception returns code 7. The
        /// response fields are set directly rather than through SetError.
        /// </summary>
        public static DataTypes.ResponseSalesOpportunity goPutSalesOpportunity(ClientInfo oClientInfo, DataTypes.SalesOpportunity oSalesOpportunity)
        {
            DataTypes.ResponseSalesOpportunity oResponse = new DataTypes.ResponseSalesOpportunity();
            try
            {
                if (oSalesOpportunity == null)
                {
                    oResponse.ResponseCode = "ERROR";
                    oResponse.ErrCode = "1";
                    oResponse.ErrMsg = Main.Dictionary.gsTranslate(oClientInfo, "Es wurde keine Auftragschance übergeben");
                    return oResponse;
                }

                string sMsg = string.Empty;
                // Without an OpportunityID the call is a create, so the required fields are
                // checked. Updates may send only the fields they change.
                if (!oSalesOpportunity.OpportunityIDSpecified)
                {
                    if (!mbCheckSalesOpportunityData(oClientInfo, oSalesOpportunity, ref sMsg))
                    {
                        oResponse.ResponseCode = "ERROR";
                        oResponse.ErrCode = "2";
                        oResponse.ErrMsg = sMsg;
                        return oResponse;
                    }
                }

                // The transaction starts only after validation, so the early returns above need no
                // rollback.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                // mlPutSalesOpportunity catches its own errors and returns 0 instead of throwing,
                // so the return value is the only signal of failure.
                oSalesOpportunity.OpportunityID = mlPutSalesOpportunity(oClientInfo, oSalesOpportunity);

                if (oSalesOpportunity.OpportunityID == 0)
                {
                    oResponse.ResponseCode = "ERROR";
                    oResponse.ErrCode = "5";
                    // The message comes from oClientInfo.oErrors, where mlPutSalesOpportunity
                    // records the exception text before it returns 0.
                    oResponse.ErrMsg = Main.Dictionary.gsTranslate(oClientInfo, $"Fehler bei der Auftragschancen Anlage:{oClientInfo.oErrors.sErrText()}");
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oResponse;
                }

                oResponse.SalesOpportunity = oSalesOpportunity;

                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                return oResponse;
            }
            catch (Exception ex)
            {
                oResponse.ResponseCode = "ERROR";
                oResponse.ErrCode = "7";
                oResponse.ErrMsg = Main.Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler bei der Preislistenanlage");
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent($"SoapAPI - goCreatePriceList: {ex.Message}", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return oResponse;
            }
        }

        /// <summary>
        /// Collects every missing-field message instead of stopping at the first. sMsg is always
        /// reset to the prefix, even when the result is true. For example, if both description and
        /// rating are missing, the result is false and the message is the prefix followed by both
        /// sentences.
        /// </summary>
        private static bool mbCheckSalesOpportunityData(ClientInfo oClientInfo, DataTypes.SalesOpportunity oSalesOpportunity, ref string sMsg)
        {
            bool bOut = true;
            sMsg = Main.Dictionary.gsTranslate(oClientInfo, "Auftragschance unvollständig: ");

            if (!oSalesOpportunity.OpportunityDescSpecified)
            {
                bOut = false;
                sMsg += Main.Dictionary.gsTranslate(oClientInfo, "Keine Auftragschancen Bezeichnung angegeben. ");
            }

            if (!oSalesOpportunity.OpportunityRatingSpecified)
            {
                bOut = false;
                sMsg += Main.Dictionary.gsTranslate(oClientInfo, "Keine Chancenbewertung angegeben. ");
            }

            return bOut;
        }

        /// <summary>
        /// Returns the ID of the written opportunity, or 0 after logging and recording the error in
        /// oClientInfo.oErrors. A specified OpportunityID must exist and leads to an update.
        /// Otherwise a new ID is drawn from RecordID. Only fields with their Specified flag set are
        /// copied into oDyn, so an update leaves the other columns as stored.
        /// </summary>
        private static int mlPutSalesOpportunity(ClientInfo oClientInfo, DataTypes.SalesOpportunity oSalesOpportunity = null)
        {
            string sFields = "";
            string sValues = "";
            string sUpdate = "";
            int iOpportunityID = 0;

            bool bDoUpdate = false;
            DynamicObject oDyn = new DynamicObject();

            try
            {
                if (oSalesOpportunity.OpportunityIDSpecified)
                {
                    //Prüfen ob die gefundene OpportunityID in der Datenbank vorhanden ist
                    if (DataMethods.gbDBExists(oClientInfo, "OpportunityID", "tdSalesOpportunities", $"OpportunityID={oSalesOpportunity.OpportunityID}"))
                    {
                        bDoUpdate = true;
                    }
                    else
                        throw new Exception(Main.Dictionary.gsTranslate(oClientInfo, "Die hinterlegte Auftragschancen ID wurde nicht gefunden"));
                }
                else
                {
                    //Es wird die nächste freie ID gesucht
                    iOpportunityID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesOpportunities");
                }

                // oDyn starts from the object's XML form. The set_Prop calls below then set the
                // stamps and the specified fields explicitly.
                oDyn.gbInit(oSalesOpportunity.sXml());

                // Change stamps are set on both create and update.
                oDyn.set_Prop("ChangeDate", DateTime.Now);
                oDyn.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);
                // On create, description and rating are set without checking their flags because
                // the caller has already required them. DivisionNr defaults to the client's
                // division here, but a specified DivisionNr further below overrides it because it
                // is set later.
                if (!bDoUpdate)
                {
                    oDyn.set_Prop("OpportunityRating", oSalesOpportunity.OpportunityRating);
                    oDyn.set_Prop("OpportunityDesc", oSalesOpportunity.OpportunityDesc);
                    oDyn.set_Prop("OpportunityID", iOpportunityID);
                    oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                    oDyn.set_Prop("CreationDate", DateTime.Now);
                    oDyn.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
                }
                else
                {
                    // On update, description and rating are changed only when sent.
                    if (oSalesOpportunity.OpportunityDescSpecified)
                    {
                        oDyn.set_Prop("OpportunityDesc", oSalesOpportunity.OpportunityDesc);
                    }
                    if (oSalesOpportunity.OpportunityRatingSpecified)
                    {
                        oDyn.set_Prop("OpportunityRating", oSalesOpportunity.OpportunityRating);
                    }
                }
                if (oSalesOpportunity.OpportunityDescTextSpecified)
                {
                    oDyn.set_Prop("OpportunityDescText", oSalesOpportunity.OpportunityDescText);
                }
                if (oSalesOpportunity.OrderSumSpecified)
                {
                    oDyn.set_Prop("OrderSum", oSalesOpportunity.OrderSum);
                }
                // A sent currency must exist in tdCurrencies. When none is sent, the internal
                // currency of the client's current period is assigned to the object's CurrUnit.
                if (oSalesOpportunity.CurrUnitSpecified)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies", $"CurrUnit={oSalesOpportunity.CurrUnit.gs2Sql()}"))
                    {
                        throw new Exception(Main.Dictionary.gsTranslate(oClientInfo, "Die hinterlegte Währung ist in der dorrador nicht verfügbar"));
                    }
                }
                else
                {
                    oSalesOpportunity.CurrUnit = Main.Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
                }
                if (oSalesOpportunity.EntryDateSpecified)
                {
                    oDyn.set_Prop("EntryDate", oSalesOpportunity.EntryDate);
                }
                if (oSalesOpportunity.OpportunityDateSpecified)
                {
                    oDyn.set_Prop("OpportunityDate", oSalesOpportunity.OpportunityDate);
                }
                if (oSalesOpportunity.OrderIDSpecified)
                {
                    oDyn.set_Prop("OrderID", oSalesOpportunity.OrderID);
                }
                if (oSalesOpportunity.DivisionNrSpecified)
                {
                    oDyn.set_Prop("DivisionNr", oSalesOpportunity.DivisionNr);
                }
                if (oSalesOpportunity.OrderSumInternalSpecified)
                {
                    oDyn.set_Prop("OrderSumInternal", oSalesOpportunity.OrderSumInternal);
                }
                if (oSalesOpportunity.CompletedSpecified)
                {
                    oDyn.set_Prop("Completed", oSalesOpportunity.Completed);
                }
                if (oSalesOpportunity.AddressIDSpecified)
                {
                    oDyn.set_Prop("AddressID", oSalesOpportunity.AddressID);
                }
                if (oSalesOpportunity.RepresentativeIDSpecified)
                {
                    oDyn.set_Prop("RepresentativeID", oSalesOpportunity.RepresentativeID);
                }
                if (oSalesOpportunity.CustomerIDSpecified)
                {
                    oDyn.set_Prop("CustomerID", oSalesOpportunity.CustomerID);
                }
                if (oSalesOpportunity.AddressIDSpecified)
                {
                    oDyn.set_Prop("AddressID", oSalesOpportunity.AddressID);
                }
                if (oSalesOpportunity.SalesPhaseIDSpecified)
                {
                    oDyn.set_Prop("SalesPhaseID", oSalesOpportunity.SalesPhaseID);
                }
                if (oSalesOpportunity.SalesContactIDSpecified)
                {
                    oDyn.set_Prop("SalesContactID", oSalesOpportunity.SalesContactID);
                }
                if (oSalesOpportunity.ReferenceAddressIDSpecified)
                {
                    oDyn.set_Prop("ReferenceAddressID", oSalesOpportunity.ReferenceAddressID);
                }
                if (oSalesOpportunity.AccessFlagSpecified)
                {
                    oDyn.set_Prop("AccessFlag", oSalesOpportunity.AccessFlag);
                }
                if (oSalesOpportunity.LossReasonSpecified)
                {
                    oDyn.set_Prop("LossReason", oSalesOpportunity.LossReason);
                }
                if (oSalesOpportunity.CRMProjectIDSpecified)
                {
                    oDyn.set_Prop("CRMProjectID", oSalesOpportunity.CRMProjectID);
                }
                if (oSalesOpportunity.ProjectIDSpecified)
                {
                    oDyn.set_Prop("ProjectID", oSalesOpportunity.ProjectID);
                }
                if (oSalesOpportunity.LossReasonTextSpecified)
                {
                    oDyn.set_Prop("LossReasonText", oSalesOpportunity.LossReasonText);
                }

                // The condition 1=2 returns no row, so this recordset only supplies the
                // tdSalesOpportunities columns for building the expression.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOpportunities", $"1=2");
                if (bDoUpdate)
                {
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, rs, "LossReasonText", ref sUpdate);
                    rs.Close();
                    if (!string.IsNullOrEmpty(sUpdate))
                    {
                        // Exactly one updated row is expected, and on success the existing ID is
                        // returned.
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdSalesOpportunities", sUpdate, $"OpportunityID={oSalesOpportunity.OpportunityID}") != 1)
                        {
                            throw new ProcessException("Fehler bei der Aktualisierung der Auftragschance", "14");
                        }
                        return oSalesOpportunity.OpportunityID;
                    }
                }
                // Create path: the insert includes the new OpportunityID that was set in oDyn
                // above.
                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDyn, rs, "", ref sFields, ref sValues);
                rs.Close();

                string sSql = $"INSERT INTO tdSalesOpportunities ({sFields}) VALUES ({sValues})";

                // Exactly one inserted row is expected.
                if (DataMethods2.glDBExecute(oClientInfo, sSql) != 1)
                {
                    throw new Exception(Main.Dictionary.gsTranslate(oClientInfo, $"Fehler bei der Anlage der Auftragschance"));
                }

                return iOpportunityID;
            }
            catch (Exception ex)
            {
                // Every failure, including ProcessException, ends here. The message is logged and
                // added to oErrors so that goPutSalesOpportunity can report it and roll back.
                oClientInfo.LogSysEvent(ex.Message);
                oClientInfo.oErrors.bAdd(ex.Message);
                return 0;
            }
        }
    }
}
