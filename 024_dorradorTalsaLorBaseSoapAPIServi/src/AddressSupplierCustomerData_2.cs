/*
 * Reads and writes contact persons in tdContacts and serves two small lookup lists.
 * glstGetContacts mirrors the address lister: gsGetContactConditionClause builds the filter,
 * mlstGetContactAttributes adds attribute columns for entity 1050, and each row becomes a Contact.
 * goPutContact creates or updates a contact inside one transaction. It validates and truncates
 * fields, derives Matchcode and, through msGetContactField, the salutation texts from the title's
 * templates, and numbers new contacts with msCreateNewContactNumber before it writes the row and
 * the attributes. Validation failures are thrown as ProcessException with a code, which becomes
 * SetError on the response plus a rollback.
 */
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    public partial class AddressSupplierCustomerData
    {
        public static List<Contact> glstGetContacts(ClientInfo oClientInfo, ContactCondition oContactCondition)
        {
            // Loads the contacts that match the condition, ordered by FirstName, each with its
            // non-empty attribute values. On an exception the partial list is returned and the
            // message is only logged.
            List<Contact> lstContacts = new List<Contact>();
            try
            {
                string sClause = gsGetContactConditionClause(oClientInfo, oContactCondition);

                #region Kennzeichen suchen
                // Kennzeichen prüfen
                string sFields = string.Empty;

                List<string> lstAttributes = new List<string>();

                // Kennzeichen ermitteln und die Felder für die Query zusammenstellen                
                mlstGetContactAttributes(oClientInfo, ref lstAttributes, ref sFields);
                #endregion

                // The select list names contact columns explicitly. The Attr_ fragments are
                // appended only when at least one attribute applies to contacts.
                string sSelect = "c.ContactID, c.AddressID, c.FirstName, c.LastName, c.Language, c.AddrTitle, c.ContactName, c.FormOfAddress, c.PhoneNr, c.MobilePhone, c.EMail,c.Position, c.ContactTitle, c.InActive, c.NoNewsletters, c.NewsletterRegistrationState, c.NewsletterRegistrationDate, c.NewsletterReferenceType, c.NewsletterReferenceID, c.NewsletterRegistrationComment";
                if (sFields.Length > 0 && sFields.Contains("Attr_"))
                    sSelect += sFields;

                // The INNER JOIN to tdAddresses makes the condition's a.AddressID and
                // a.AddressNumber terms valid and drops contacts whose address row is missing. The
                // attribute join uses entity 1050, matching mlstGetContactAttributes, and is keyed
                // by ContactID.
                string sFrom = "tdContacts AS c INNER JOIN tdAddresses a ON a.AddressID=c.AddressID LEFT JOIN tdAttributeValues av ON av.EntityID=1050 AND av.RecordID=c.ContactID";

                Recordset rsContacts = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause, "", "c.FirstName");

                while (!rsContacts.EOF)
                {
                    Contact oContact = new Contact();
                    SoapAPITools.gbInit(oContact.oDyn, rsContacts);

                    // Kennzeichen zuordnen                        
                    if (lstAttributes.Count > 0)
                    {
                        foreach (string sAttribute in lstAttributes)
                        {
                            // The column name matches a fragment added by
                            // mlstGetContactAttributes. Empty values are skipped, so only
                            // attributes that are set appear on the contact.
                            string sValue = rsContacts["Attr_" + sAttribute].sValue;
                            if (sValue.Length > 0)
                            {
                                oContact.Attributes.Add(new DataTypes.Attribute(sAttribute, sValue));
                            }
                        }
                    }


                    SoapAPITools.gProcessDelay(oClientInfo);
                    lstContacts.Add(oContact);
                    rsContacts.MoveNext();
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("SoapAPI - glstGetContacts, Exception: " + ex.Message);
            }
            return lstContacts;
        }

        public static string gsGetContactConditionClause(ClientInfo oClientInfo, ContactCondition oContactCondition)
        {
            // A null condition gives an empty clause, so all contacts are returned, including
            // inactive ones. With a condition, each supplied criterion is ANDed, and the state
            // filter defaults to active only.
            string sFilterClause = string.Empty;
            // Wenn keine Suchbedingung mitgegeben wurde, dann alle übermitteln    

            if (oContactCondition == null)
                return sFilterClause;

            // Ansprechpartner bzw. Adresse
            if (oContactCondition.ContactIDSpecified && oContactCondition.ContactID > 0)
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.ContactID=" + oContactCondition.ContactID.ToString());

            // AddressID filters through the joined address alias a, so this builder only works
            // with queries that join tdAddresses as a.
            if (oContactCondition.AddressIDSpecified && oContactCondition.AddressID > 0)
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.AddressID=" + oContactCondition.AddressID.ToString());


            if (oContactCondition.AddressNumber.Length > 0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.AddressNumber=" + oContactCondition.AddressNumber.gsStr2Sql());
            }

            // SuchText
            // Text: Vorname und Nachname eines Ansp.-Partners
            if (oContactCondition.FirstName.Length > 0)
            {
                // A '*' becomes '%' with LIKE; otherwise the name must match exactly. Example:
                // "An*" gives c.FirstName LIKE 'An%'. LastName follows the same rule.
                String sText = oContactCondition.FirstName;
                if (sText.Contains("*"))
                {
                    sText = sText.Replace("*", "%");

                    sFilterClause = sFilterClause.gsClauseAnd("c.FirstName LIKE " + sText.gs2Sql());
                }
                else
                    sFilterClause = sFilterClause.gsClauseAnd("c.FirstName=" + sText.gs2Sql());
            }

            // Nachname
            if (oContactCondition.LastName.Length > 0)
            {
                String sText = oContactCondition.LastName;
                if (sText.Contains("*"))
                {
                    sText = sText.Replace("*", "%");
                    sFilterClause = sFilterClause.gsClauseAnd("c.LastName LIKE " + sText.gs2Sql());
                }
                else
                    sFilterClause = sFilterClause.gsClauseAnd("c.LastName=" + sText.gs2Sql());
            }

            // EMail, PhoneNr and Position always match exactly.
            if (oContactCondition.EMail.Length > 0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.EMail=" + oContactCondition.EMail.gsStr2Sql());
            }

            if (oContactCondition.PhoneNr.Length > 0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.PhoneNr=" + oContactCondition.PhoneNr.gsStr2Sql());
            }

            if (oContactCondition.Position.Length > 0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.Position=" + oContactCondition.Position.gsStr2Sql());
            }

            // Applied only when DateFrom is valid, flagged as specified, and at least one field is
            // chosen. The chosen contact date fields are ORed and the group is ANDed.
            if (DataTypeFunctions.gbDate(oContactCondition.DateFrom) && oContactCondition.DateFromSpecified && oContactCondition.DateFromFields.Count > 0)
            {
                string sDateFromClause = string.Empty;
                foreach (wfEnumContactConditionDateFromFields oDateField in oContactCondition.DateFromFields)
                {
                    switch (oDateField)
                    {
                        case wfEnumContactConditionDateFromFields.CreationDate:
                            sDateFromClause = sDateFromClause.gsClauseOr("c.CreationDate>=" + ((DateTime)oContactCondition.DateFrom).gs2Sql(true));
                            break;
                        case wfEnumContactConditionDateFromFields.ChangeDate:
                            sDateFromClause = sDateFromClause.gsClauseOr("c.ChangeDate>=" + ((DateTime)oContactCondition.DateFrom).gs2Sql(true));
                            break;
                    }
                }
                if (sDateFromClause.bIsNotNullOrEmpty())
                    sFilterClause = sFilterClause.gsClauseAnd("(" + sDateFromClause + ")");
            }

            // Filter: Ansprechpartnerzustand
            if (oContactCondition.ContactStateFilterSpecified)
            {
                // All adds nothing, ActiveOnly adds c.InActive=0 and InActiveOnly adds
                // c.InActive=-1. When no filter is specified, active only is used.
                switch (oContactCondition.ContactStateFilter)
                {
                    case wfEnumContactStateFilter.All:
                        break;
                    case wfEnumContactStateFilter.ActiveOnly:
                        sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.InActive=0");
                        break;
                    case wfEnumContactStateFilter.InActiveOnly:
                        sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.InActive=-1");
                        break;
                }
            }
            else
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.InActive=0");

            return sFilterClause;
        }

        /// <summary>
        /// The contact version of mlstGetAddressAttributes. It uses entity 1050, appends ",
        /// av.Attr_&lt;name&gt;" and the name in the same order, and does not reset its ref
        /// arguments.
        /// </summary>
        private static void mlstGetContactAttributes(ClientInfo oClientInfo, ref List<string> lstAttributes, ref string sAttributes)
        {
            // Die Attribute-Felder der Tabbelle tdAttributeValues brauchen eine zusätzliche Bearbeitung
            // Das erfolgt hier
            Recordset rsAFields = DataMethods.grsGetDBRecordset(oClientInfo,
                "a.AttributeName",
                "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName",
                "AttributeEntity=1050",
                "",
                "a.AttributeName"
                );
            while (!rsAFields.EOF)
            {
                sAttributes += ", av.Attr_" + rsAFields["AttributeName"].sValue;
                lstAttributes.Add(rsAFields["AttributeName"].sValue);
                rsAFields.MoveNext();
            }
        }
        /// <summary>
        /// Creates a contact when ContactID is 0 and updates it otherwise, all in one transaction.
        /// ErrCodes: 1 for unexpected exceptions, 2 to 9 for validation, 10 insert, 11 update, 12
        /// and 13 attributes. On any error the response gets SetError, ContactID is reset to 0 and
        /// the transaction is rolled back. On success the contact with its ID is returned.
        /// </summary>
        public static ResponseContact goPutContact(ClientInfo oClientInfo, Contact oContact, ResponseContact oResponse)
        {
            try
            {
                // The transaction begins before validation, so every validation failure has to
                // pass through a catch, which rolls it back. Only the success path commits.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                bool bNewContact = false;
                // A null contact raises a plain Exception, so it ends in the generic catch with
                // code "1". That catch checks for null before touching oContact.
                if (oContact == null)
                    throw new Exception("Ungültige Ansprechpartnerdaten");

                // Import muss aktualisieren, wenn die ContactID mitgegeben wird, ansonsten muss er anlegen
                if (oContact.ContactID > 0)
                {
                    // ContactID above 0 means update, and the contact must exist (code 2).
                    // Otherwise it is a create, which needs an AddressID that exists (codes 3 and
                    // 4).
                    if (!DataMethods.gbDBExists(oClientInfo, "ContactID", "tdContacts", "ContactID=" + oContact.ContactID.ToString()))
                        throw new ProcessException("Ansprechpartner existiert nicht", "2");
                }
                // Ohne ID uns genügen Vorname und Nachname als Angaben
                else
                {
                    bNewContact = true;
                    if (oContact.AddressID == 0)
                        throw new ProcessException("Adresse ist ein Pflichtfeld", "3");

                    if (!DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", "AddressID=" + oContact.AddressID.ToString()))
                        throw new ProcessException("Adresse existiert nicht", "4");

                    // New contacts without a language get the LanguageID whose description is
                    // 'Deutsch'.
                    if (oContact.Language.bIsNullOrEmpty())
                        oContact.Language = DataMethods.gsGetDBValue(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageDesc='Deutsch'");
                }


                // On create, first and last name are required. On update they are checked only
                // when flagged as specified, so an update can leave them out but cannot clear
                // them. The same rule covers LastName below.
                if ((bNewContact && oContact.FirstName.bIsNullOrEmpty()) || (!bNewContact && oContact.FirstNameSpecified && oContact.FirstName.bIsNullOrEmpty()))
                    throw new ProcessException("Vorname ist ein Pflichtfeld", "5");
                if ((bNewContact && oContact.LastName.bIsNullOrEmpty()) || (!bNewContact && oContact.LastNameSpecified && oContact.LastName.bIsNullOrEmpty()))
                    throw new ProcessException("Nachname ist ein Pflichtfeld", "6");


                // Language is checked only when flagged as specified. An unknown language fails
                // with code 7.
                if (oContact.LanguageSpecified)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageID=" + oContact.Language.gs2Sql()))
                        throw new ProcessException("Sprache ist in dorrador nicht verfügbar", "7");
                }

                // AddrTitle and ContactTitle are checked whenever they are non-empty. An unknown
                // value fails with code 8 or 9.
                if (oContact.AddrTitle.bIsNotNullOrEmpty() && !DataMethods.gbDBExists(oClientInfo, "TitleID", "tdAddressTitles", "TitleID=" + oContact.AddrTitle.gsStr2Sql()))
                    throw new ProcessException("Anrede existiert nicht", "8");

                if (oContact.ContactTitle.bIsNotNullOrEmpty() && !DataMethods.gbDBExists(oClientInfo, "ContactTitleName", "tdContactTitles", "ContactTitleName=" + oContact.ContactTitle.gsStr2Sql()))
                    throw new ProcessException("Titel existiert nicht", "9");

                // Only fields that were sent are truncated: names to 50, salutation texts to 100,
                // phone numbers to 30, EMail to 80, Position to 10.
                if (oContact.FirstNameSpecified)
                    oContact.FirstName = oContact.FirstName.Left(50);
                if (oContact.LastNameSpecified)
                    oContact.LastName = oContact.LastName.Left(50);
                if (oContact.FormOfAddressSpecified)
                    oContact.FormOfAddress = oContact.FormOfAddress.Left(100);
                if (oContact.ContactNameSpecified)
                    oContact.ContactName = oContact.ContactName.Left(100);
                if (oContact.PhoneNrSpecified)
                    oContact.PhoneNr = oContact.PhoneNr.Left(30);
                if (oContact.MobilePhoneSpecified)
                    oContact.MobilePhone = oContact.MobilePhone.Left(30);
                if (oContact.EMailSpecified)
                    oContact.EMail = oContact.EMail.Left(80);
                if (oContact.PositionSpecified)
                    oContact.Position = oContact.Position.Left(10);


                // Matchcode is set to "LastName, FirstName" only when both names were sent.
                // Example: LastName "Beta" and FirstName "Alpha" give "Beta, Alpha". When a title
                // was also sent, empty salutation fields are filled by msGetContactField, which
                // reads the title and names from oContact.oDyn.
                if (oContact.FirstNameSpecified && oContact.LastNameSpecified)
                {
                    oContact.oDyn.set_Prop("Matchcode", (oContact.LastName + ", " + oContact.FirstName));

                    if (oContact.AddrTitleSpecified)
                    {
                        if (oContact.FormOfAddress.bIsNullOrEmpty())
                        {
                            oContact.FormOfAddress = msGetContactField(oClientInfo, "FormOfAddress", oContact.oDyn);
                        }

                        if (oContact.ContactName.bIsNullOrEmpty())
                        {
                            oContact.ContactName = msGetContactField(oClientInfo, "ContactName", oContact.oDyn);
                        }
                    }
                }                

                if (bNewContact)
                {
                    // A new contact gets a fresh ID, a number derived from its address, and
                    // creation stamps. An update only gets change stamps.
                    oContact.ContactID = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                    oContact.oDyn.set_Prop("ContactNumber", msCreateNewContactNumber(oClientInfo, oContact.AddressID));
                    oContact.oDyn.set_Prop("CreationDate", DateTime.Now);
                    oContact.oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                }
                else
                {
                    oContact.oDyn.set_Prop("ChangeDate", DateTime.Now);
                    oContact.oDyn.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);
                }


                string sFields = "";
                string sValues = "";
                if (bNewContact)
                {
                    // The clause 1=2 returns no rows, only tdContacts' column layout.
                    // gbBuildInsertExpression uses that layout to build the field and value lists
                    // from oContact.oDyn.
                    Recordset rsTarget = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "1=2");
                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oContact.oDyn, rsTarget, "", ref sFields, ref sValues);
                    rsTarget.Close();

                    string sInsertStmt = "INSERT INTO tdContacts (" + sFields + ") VALUES (" + sValues + ")";

                    // Datensätze einfügen 
                    int lRecsAffected = DataMethods2.glDBExecute(oClientInfo, sInsertStmt);

                    // Exactly one inserted row counts as success. Otherwise ContactID is reset so
                    // the response does not show an ID that was never saved.
                    if (lRecsAffected != 1)
                    {
                        oContact.ContactID = 0;
                        throw new ProcessException("Fehler bei der Anlage des Ansprechpartners", "10");
                    }
                }
                else
                {                   
                    // Bestehenden Ansprechpartner aktualisieren

                        string sBadFields = "ContactID,AddressID";

                        // ContactID and AddressID are excluded from the update expression, so this
                        // method never moves a contact to another address. The UPDATE runs only
                        // when some field changed, and it must affect exactly one row.
                        Recordset rsTarget = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + oContact.ContactID.ToString());
                        SoapAPITools.gbBuildUpdateExpression(oClientInfo, oContact.oDyn, rsTarget, sBadFields, ref sFields);
                        rsTarget.Close();

                        if(!string.IsNullOrEmpty(sFields))
                        {
                            int lRecsAffected = DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sFields, "ContactID=" + oContact.ContactID.ToString());
                            if (lRecsAffected != 1)
                            {
                                oContact.ContactID = 0;
                                throw new ProcessException("Fehler bei der Aktualisierung des Ansprechpartners", "11");
                            }
                        }
                }


                // Kennzeichenfelder 

                if (oContact.Attributes.Count > 0)
                {

                    // Attributes are stored against ContactID for the contact entity, after
                    // normalization by gsCheckAttributeValue2. An unknown name fails with 13 and a
                    // failed write with 12, and both roll back the contact row as well.
                    foreach (dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute oAttribute in oContact.Attributes)
                    {
                        string sAName = oAttribute.AttributeName;
                        string sAValue = oAttribute.AttributeValue;
                        sAValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, sAName, sAValue);

                        if (SoapAPITools.gbAttributeExists(oClientInfo, sAName))
                        {
                            if (!dorrador.TalsaLor.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, (int)wfEnumEntity.EnumContact, oContact.ContactID, sAName, sAValue))
                            {
                                throw new ProcessException("Fehler beim Speichern der Kennzeichen von dem Ansprechpartner", "12");
                            }
                        }
                        else
                        {                            
                            throw new ProcessException("Kennzeichen " + sAName + " existiert nicht", "13");
                        }
                    }
                }
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                oResponse.Contact = oContact;


            }
            catch(ProcessException ex)
            {
                // ProcessException carries its own error code into SetError. It is raised only
                // after the null check, so oContact is not null here.
                oClientInfo.LogSysEvent("SoapAPI - goPutContact, Exception: " + ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
                oContact.ContactID = 0;
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("SoapAPI - goPutContact, Exception: " + ex.Message);
                oResponse.SetError("1", ex.Message);                
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                if (oContact != null)
                    oContact.ContactID = 0;
            }
            return oResponse;
        }

        /// <summary>
        /// Builds "&lt;AddressNumber&gt;.&lt;n&gt;", where n is one more than the highest numeric
        /// suffix among the address's existing contacts. The first contact gets ".1". Example:
        /// A100.1 and A100.3 give A100.4. lTest is reset before each conversion, so a suffix that
        /// fails to convert counts as 0 instead of reusing the previous value.
        /// </summary>
        private static string msCreateNewContactNumber(ClientInfo oClientInfo, int lAddressID)
        {
            Recordset rsContacts;
            string sAddressNumber;
            int lNextFree = 0;
            int lTest = 0;

            sAddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString());

            rsContacts = DataMethods.grsGetDBRecordset(oClientInfo, "ContactNumber", "tdContacts", "AddressID=" + lAddressID.ToString());
            if (rsContacts.EOF)
                return sAddressNumber + ".1";

            while (!rsContacts.EOF)
            {
                try
                {
                    lTest = 0;
                    // The address-number prefix plus the dot is removed, and the rest is converted
                    // with glCInt. The surrounding try/catch keeps one unusual number from
                    // stopping the scan.
                    lTest = DataTypeFunctions.glCInt(StringFunctions.Replace(rsContacts["ContactNumber"].sValue, sAddressNumber + ".", "", true));
                }
                catch { }
                if (lTest > lNextFree)
                    lNextFree = lTest;
                rsContacts.MoveNext();
            }
            return sAddressNumber + "." + (lNextFree + 1).ToString();

        }

        /// <summary>
        /// Reads the title's StdFormOfAddress or StdContactName template and fills in the
        /// placeholders for last name, first name, title and contact title. Any other sField, or a
        /// missing template, returns "". The contact title code is replaced by its description.
        /// </summary>
        private static string msGetContactField(ClientInfo oClientInfo, string sField, DynamicObject oDyn)
        {
            // Adressanrede
            string sValue = "";

            if (sField == "FormOfAddress")
                sValue = DataMethods.gsGetDBValue(oClientInfo, "StdFormOfAddress", "tdAddressTitles", "TitleID=" + oDyn.get_sProp("AddrTitle", "").gsStr2Sql());
            else if (sField == "ContactName")
                sValue = DataMethods.gsGetDBValue(oClientInfo, "StdContactName", "tdAddressTitles", "TitleID=" + oDyn.get_sProp("AddrTitle", "").gsStr2Sql());

            if (sValue.bIsNullOrEmpty())
                return "";

            sValue = StringFunctions.Replace(sValue, "$ContactLastName$", oDyn.get_sProp("LastName", ""), true);
            sValue = StringFunctions.Replace(sValue, "$ContactFirstName$", oDyn.get_sProp("FirstName", ""), true);
            sValue = StringFunctions.Replace(sValue, "$ContactAddrTitle$", oDyn.get_sProp("AddrTitle", ""), true);

            string sAnspTitle = oDyn.get_sProp("ContactTitle", "");
            if (sAnspTitle.bIsNotNullOrEmpty())
                sAnspTitle = DataMethods.gsGetDBValue(oClientInfo, "ContactTitleDesc", "tdContactTitles", "ContactTitleName=" + sAnspTitle.gsStr2Sql());

            sValue = StringFunctions.Replace(sValue, "$ContactTitle$", sAnspTitle, true);

            // ev. Leerzeichen rausnehmen
            sValue = StringFunctions.Replace(sValue, "   ", " ", true);
            sValue = StringFunctions.Replace(sValue, "  ", " ", true);

            // In Maske darf nur 100 Zeichen stehen
            sValue = sValue.Left(100);
            return sValue;

        }
      
        public static List<DataTypes.MarketingAttribute> glstGetMarketingAttributes(ClientInfo oClientInfo)
        {
            // Returns all marketing attributes, inactive ones included along with their InActive
            // flag, ordered by description.
            List<DataTypes.MarketingAttribute> lstGroups = new List<DataTypes.MarketingAttribute>();
            String sClause = string.Empty;
            Recordset rsReasons = DataMethods.grsGetDBRecordset(oClientInfo, "AttributeName, AttributeDesc, InActive", "tdMarketingAttributes", sClause, "", "AttributeDesc");
            while (!rsReasons.EOF)
            {
                DataTypes.MarketingAttribute oReason = new DataTypes.MarketingAttribute();
                oReason.oDyn.gbInit(rsReasons);
                SoapAPITools.gProcessDelay(oClientInfo);
                lstGroups.Add(oReason);
                rsReasons.MoveNext();
            }
            return lstGroups;
        }

        public static List<DataTypes.ContactTitle> glstGetContactTitles(ClientInfo oClientInfo)
        {
            // Returns all contact titles with name and description, ordered by description.
            List<DataTypes.ContactTitle> lstTitles = new List<DataTypes.ContactTitle>();
            String sClause = string.Empty;
            Recordset rsTitles = DataMethods.grsGetDBRecordset(oClientInfo, "ContactTitleName, ContactTitleDesc", "tdContactTitles", sClause, "", "ContactTitleDesc");
            while (!rsTitles.EOF)
            {
                DataTypes.ContactTitle oTitle = new DataTypes.ContactTitle();
                oTitle.oDyn.gbInit(rsTitles);
                SoapAPITools.gProcessDelay(oClientInfo);
                lstTitles.Add(oTitle);
                rsTitles.MoveNext();
            }
            return lstTitles;
        }
    }
}
