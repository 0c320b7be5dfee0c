/*
 * Reads and writes customer, supplier and address master data for the SOAP service by building SQL
 * fragments and mapping each recordset row onto a DataTypes object through SoapAPITools.gbInit.
 * The read paths build a select list from the shared msAddressFields constant plus attribute
 * columns found at run time by mlstGetAddressAttributes, join tdAttributeValues, and walk the rows
 * one by one. The write paths first validate the request, then open a transaction on
 * oClientInfo.oDataConn. They call private helpers that copy a template address or customer row,
 * update fields and store attribute values, then commit or roll back. Errors are reported by
 * setting ResponseCode "ERROR", ErrCode and ErrMsg on the caller's response object, which is
 * returned in every case. The helpers report failure by returning 0 or false, often after adding
 * text to oClientInfo.oErrors, which the callers copy into ErrMsg.
 */
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.TalsaLor.Base.SoapAPI.Methods;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    public partial class AddressSupplierCustomerData
    {
        /// <summary>
        /// Returns active suppliers that are the main supplier of at least one active product,
        /// without bank data. The subquery clause is ANDed onto the s.InActive=0 filter that
        /// mlstGetSuppliers always applies.
        /// </summary>
        public static List<DataTypes.Supplier> glstGetMainSuppliers(ClientInfo oClientInfo)
        {
            // The clause uses the alias s, which exists only in the FROM built by
            // mlstGetSuppliers, so this fragment works only with that loader.
            string sClause = "s.SupplierID IN (SELECT MainSupplier FROM tdProducts p WHERE p.MainSupplier Is Not NULL And p.InActive=0)";
            List<DataTypes.Supplier> lstSuppliers= mlstGetSuppliers(oClientInfo,sClause, false);
            return lstSuppliers;            
        }

        public static List<DataTypes.Supplier> glstGetSuppliers(ClientInfo oClientInfo)
        {
            // An empty clause leaves only the s.InActive=0 filter inside mlstGetSuppliers, so
            // every active supplier is returned, ordered by SupplierNumber and without bank data.
            List<DataTypes.Supplier> lstSuppliers = mlstGetSuppliers(oClientInfo, "", false);
            return lstSuppliers;
        }
        
        /// <summary>
        /// Loads a single customer into oRes.Customer. ErrCode 1 means the ID is not positive and
        /// ErrCode 2 means no tdCustomers row has that ID. The same clause string serves both the
        /// existence test and the load, so both refer to the alias c.
        /// </summary>
        public static ResponseCustomer goGetCustomer(ClientInfo oClientInfo, int lCustomerID,ResponseCustomer oRes)
        {
            if (lCustomerID <= 0)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "1";
                oRes.ErrMsg = "Es wurde kein Kunde übergeben";
                return oRes;
            }
            string sClause = "c.CustomerID=" + lCustomerID.ToString();
            // The existence test does not look at InActive, but glstGetCustomersEx adds
            // c.InActive=0. For an inactive customer the list below is therefore empty, and the
            // response comes back without a Customer and without an error code.
            if (!DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers c", sClause))
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "2";
                oRes.ErrMsg = "Der übergebene Kunde existiert nicht";
                return oRes;
            }
            // Goes through glstGetCustomers, so bank data is not loaded. Delivery addresses and
            // non-empty attribute values are loaded.
            List<DataTypes.Customer> lstCustomers = glstGetCustomers(oClientInfo, sClause);            
            if (lstCustomers.Count > 0)
                oRes.Customer = lstCustomers.First();
            return oRes;

        }

        /// <summary>
        /// A thin wrapper that never loads bank data. An empty sClause returns every active
        /// customer.
        /// </summary>
        public static List<DataTypes.Customer> glstGetCustomers(ClientInfo oClientInfo, string sClause = "")
        {           
           return glstGetCustomersEx(oClientInfo, sClause, false);           
        }
        /// <summary>
        /// Builds one SELECT over tdCustomers joined to the customer's main address and that
        /// address's attribute row, keeps active customers only, orders by CustomerNumber, and maps
        /// each row to a Customer. For every row it also loads the delivery addresses and the
        /// non-empty attribute values. When bWithSuData is true it also loads the tdBankData rows,
        /// so each customer adds one or two more queries.
        /// </summary>
        public static List<DataTypes.Customer> glstGetCustomersEx(ClientInfo oClientInfo, string sClause, bool bWithSuData) // für SubData True
        {
            // Kennzeichen filtern
            string sFields = string.Empty;
            // lstAttributes and sFields are filled together by mlstGetAddressAttributes, in the
            // same order: the names go into the list and the matching ", av.Attr_<name>" fragments
            // go into the string. That helper appends to both, so they must start empty.
            List<string> lstAttributes = new List<string>();

            // Kennzeichen ermitteln und die Felder für die Query zusammenstellen  
            mlstGetAddressAttributes(oClientInfo, ref lstAttributes, ref sFields);


            // Customer Felder
            string sSelect = string.Empty;
            {
                // The customer's creation and change dates are renamed with AS so they do not
                // clash with a.CreationDate and a.ChangeDate, which msAddressFields adds next.
                // Each pair then has distinct column names in the result.
                sSelect += "c.CustomerID, c.CustomerNumber, c.CustomerGroup, c.CurrencyUnit, c.Taxation, c.Discount, c.PriceListID, c.DiscountListID, c.InvoiceTo, c.PriceGroup, "
                + "c.CreditLimit, c.ShipmentCondition, c.PaymentConditions, c.GroupAccount, c.PriceType, c.TaxEUCountry, c.EUVATNumber, c.Division, "
                + "c.CreationDate AS 'CustomerCreationDate', c.ChangeDate AS 'CustomerChangeDate'";

                // Adressen Felder
                sSelect += ", " + msAddressFields;

                // Attribute-Felder
                if (sFields.Length > 0 && sFields.Contains("Attr_"))                                    
                    sSelect += sFields;
            }
            
            // The INNER JOIN drops customers whose AddressID has no tdAddresses row. The LEFT JOIN
            // keeps addresses that have no attribute row; their Attr_ columns come back empty and
            // add no attributes. EntityID 1000 matches the AttributeEntity filter used in
            // mlstGetAddressAttributes, so the selected Attr_ columns and the joined row belong to
            // the same entity.
            string sFrom = "tdCustomers c" +
                           " INNER JOIN tdAddresses a ON a.AddressID=c.AddressID" +
                           " LEFT JOIN tdAttributeValues av ON av.EntityID=1000 And av.RecordID=a.AddressID";

            // c.InActive=0 is always ANDed to whatever the caller passed, so inactive customers
            // never come out of this method, even if sClause asks for them.
            sClause = DataTools.gsClauseAnd(sClause, "c.InActive=0");
            List<DataTypes.Customer> lstCustomers = new List<DataTypes.Customer>();
            // The fourth argument is an empty string, and the result is ordered by
            // c.CustomerNumber, so the list order is stable for the same data.
            Recordset rsCustomers = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause, "", "c.CustomerNumber");
            while (!rsCustomers.EOF)
            {
                Customer oCustomer = new Customer();
                SoapAPITools.gbInit(oCustomer.oDyn, rsCustomers);                                

                // AddressID here is the a.AddressID column from msAddressFields.
                // glstGetDeliveryAddresses returns null only for 0, which the INNER JOIN above
                // makes unlikely, so DeliveryAddresses is normally a list, possibly empty.
                oCustomer.DeliveryAddresses = glstGetDeliveryAddresses(oClientInfo, rsCustomers["AddressID"].lValue);

                // Kennzeichen des Kunden hinzufügen (falls vorhanden)
                if(lstAttributes.Count>0)
                {
                    foreach(string sAttribute in lstAttributes)
                    {
                        // The column name is rebuilt as "Attr_" plus the attribute name, matching
                        // the fragment that mlstGetAddressAttributes added. Empty values are
                        // skipped. Example: with attributes A and B where only B has a value for
                        // this address, Attributes holds just B.
                        string sValue = rsCustomers["Attr_" + sAttribute].sValue;
                        if(sValue.Length>0)
                        {
                            oCustomer.Attributes.Add(new DataTypes.Attribute(sAttribute, sValue));
                        }
                    }
                }
                
                // Bankdaten hinzufügen                
                if(bWithSuData)
                {
                    // Bank rows are read from tdBankData by this customer's ID. There is one query
                    // per customer, and it runs only when sub data was requested, as
                    // glstGetAddresses does.
                    Recordset rsBankdata = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankData", "CustomerID=" + rsCustomers["CustomerID"].lValue.ToString());
                    while(!rsBankdata.EOF)
                    {
                        BankData oBankdata = new BankData();
                        SoapAPITools.gbInit(oBankdata.oDyn, rsBankdata);
                        oCustomer.BankDatas.Add(oBankdata);
                        rsBankdata.MoveNext();
                    }
                }

                // gProcessDelay is called once per customer row, after all of the row's data has
                // been loaded and before the row is added.
                SoapAPITools.gProcessDelay(oClientInfo);
                lstCustomers.Add(oCustomer);
                rsCustomers.MoveNext();
            }
            return lstCustomers;
        }
        /// <summary>
        /// Uses the same filter as glstGetCustomersByCondition but selects only c.CustomerID, so no
        /// attributes, delivery addresses or bank data are loaded. The join to tdAddresses is kept
        /// because the condition clause can contain a.* terms, including the a.InActive default
        /// from gsGetAddressConditionClause.
        /// </summary>
        public static List<int> glstGetCustomerIDs(ClientInfo oClientInfo, CustomerCondition oCustomerCondition)
        {                        
            string sSelect = "c.CustomerID";
            string sFrom = "tdCustomers c INNER JOIN tdAddresses a ON a.AddressID=c.AddressID";
            string sClause = gsGetCustomerConditionClause(oClientInfo, oCustomerCondition);
            sClause = DataTools.gsClauseAnd(sClause, "c.InActive=0");
            List<int> lstCustomerIDs = new List<int>();
            Recordset rsCustomers = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause, "", "c.CustomerNumber");
            while (!rsCustomers.EOF)
            {                
                SoapAPITools.gProcessDelay(oClientInfo);
                // Index 0 is the only selected column, c.CustomerID.
                lstCustomerIDs.Add(rsCustomers[0].lValue);
                rsCustomers.MoveNext();
            }
            return lstCustomerIDs;
        }

        #region Soap-Hilfsmethoden

        // Adress Feldliste
        private const string msAddressFields = "a.AddressID, a.AddressNumber, a.Matchcode, a.Name1, a.Name2, a.Street, a.Street2, a.PostalCode, a.City, a.Country, a.POBox, a.POPostalCode, a.POCity, a.Email, a.Homepage, a.Language, a.AddrTitle, a.PhoneNr, a.FaxNr, a.MapLat, a.MapLng, a.FormOfAddress, a.ContactName, a.MarketingAttribute, a.IsFavorite, a.AddressGroup, a.InActive AS InActiveAddress, a.NoNewsletters, a.NewsletterRegistrationState, a.NewsletterRegistrationDate, a.NewsletterReferenceType, a.NewsletterReferenceID, a.NewsletterRegistrationComment, a.IsPrivateAddress, a.CreationDate, a.ChangeDate";
        /// <summary>
        /// Queries the names of attributes that have a tdAttributeTargets row for entity 1000,
        /// ordered by name, and appends each name to both outputs. Both parameters are ref and are
        /// appended to, never reset, so callers pass an empty list and an empty string. Example:
        /// names Color and Size give sAttributes ", av.Attr_Color, av.Attr_Size". The leading comma
        /// lets callers concatenate it directly after their last column.
        /// </summary>
        private static void mlstGetAddressAttributes(ClientInfo oClientInfo, ref List<string> lstAttributes, ref string sAttributes)
        {
            // Die Attribute-Felder der Tabbelle tdAttributeValues brauchen eine zusätzliche Bearbeitung
            // Das erfolgt hier

            // Alle Kennzeichenfelder, die mit tdAttributeTargets verknüpft sind
            Recordset rsAFields= DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName", "AttributeEntity=1000", "", "a.AttributeName");
            while (!rsAFields.EOF)
            {
                // The ", " prefix on every fragment is what lets the callers append sFields to
                // their own select list without a separator.
                sAttributes += ", av.Attr_" + rsAFields["AttributeName"].sValue;
                lstAttributes.Add(rsAFields["AttributeName"].sValue);
                rsAFields.MoveNext();
            }
        }
        /// <summary>
        /// Turns the condition into a WHERE fragment and reuses the full customer loader, without
        /// bank data. gsGetCustomerConditionClause reads fields of oCustomerCondition directly, so
        /// the condition must not be null.
        /// </summary>
        public static List<DataTypes.Customer> glstGetCustomersByCondition(ClientInfo oClientInfo, CustomerCondition oCustomerCondition)
        {
            string sCustomerClause = gsGetCustomerConditionClause(oClientInfo, oCustomerCondition);            
            return glstGetCustomers(oClientInfo, sCustomerClause);
        }
        /// <summary>
        /// Holt die Lieferadressen einer Hauptadresse
        /// </summary>
        private static List<DataTypes.Address> glstGetDeliveryAddresses(ClientInfo oClientInfo, int lAddressID)
        {
            // An address ID of 0 returns null rather than an empty list, so callers reading
            // DeliveryAddresses must allow for null.
            if (lAddressID == 0)
                return null;

            // Only link rows with LinkType 0 are read. mlCreateDeliveryAddress writes links with
            // that same value, so addresses linked through goCreateAddress show up here.
            string sClause = "da.LinkType=0"; // 0 = Lieferadressen
            sClause = DataTools.gsClauseAnd(sClause, "da.AddressID=" + lAddressID.ToString());

            List<DataTypes.Address> lstAddresses = new List<DataTypes.Address>();
            // The join runs from the link row's DeliveryAddressID to tdAddresses, so the returned
            // objects are the linked delivery addresses, not the main address. There is no
            // InActive filter and no attribute loading on this path.
            Recordset rsAddresses = DataMethods.grsGetDBRecordset(oClientInfo, msAddressFields, "tdDeliveryAddresses da INNER JOIN tdAddresses a ON a.AddressID=da.DeliveryAddressID", sClause);
            while (!rsAddresses.EOF)
            {
                Address oAddress = new Address();                
                SoapAPITools.gbInit(oAddress.oDyn, rsAddresses);                
                lstAddresses.Add(oAddress);
                // gProcessDelay is called once per delivery address, inside the outer per-customer
                // loop.
                SoapAPITools.gProcessDelay(oClientInfo);
                rsAddresses.MoveNext();
            }
            return lstAddresses;
        }


        /// <summary>
        /// Works out whether the request refers to an existing address, first by AddressID and then
        /// by AddressNumber. If it does, the address is updated and a new customer is attached to
        /// it. Otherwise the address is validated, checked for duplicates unless bIgnoreDoubleCheck
        /// is set, and created from the template. Then it creates the customer from the template
        /// customer, reads back the generated number, stores the attributes and commits. ErrCodes:
        /// 1 no customer, 2 incomplete address, 3 duplicate with ExistingCustomers filled, 4
        /// address, 5 customer, 6 attributes, 7 exception.
        /// </summary>
        public static ResponseCustomer goCreateCustomer(ClientInfo oClientInfo, DataTypes.Customer oCustomer, bool bIgnoreDoubleCheck, ResponseCustomer oRes)
        {
            try
            {
                #region Request-Prüfung
                if (oCustomer == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Kunde übergeben";
                    return oRes;
                }                

                // Adresse-Nr / ID bereits vorhanden?
                bool bNewCustomer = true;
                // The lookup runs when either an ID or a number was sent. An AddressID of 0 finds
                // no number here, so the number fallback below handles number-only requests. When
                // the ID matches, the stored AddressNumber replaces whatever number was sent.
                if (oCustomer.AddressID != 0 || oCustomer.AddressNumber.bIsNotNullOrEmpty())
                {
                    #region Kunden identifizieren
                    //Prüfung via AddressID

                    //Wenn die ID funktioniert, dann haben wir den Kunden gefunden und müssen die Anlage nicht mehr prüfen.
                    //Falls die AddressID bei der Suche etwas unerwartetes zurückliefert, darf der Kunde nicht angelegt werden,
                    //da dadurch verschiedene Lieferadressen als einzelne Hauptadressen angelegt werden. Um dies zu unterbinden wird auch wenn die die
                    //die Adresse-Nummer übersteuert.
                    string sAddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + oCustomer.AddressID.ToString());
                    if (sAddressNumber.bIsNotNullOrEmpty())
                    {
                        bNewCustomer = false;
                        oCustomer.AddressNumber = sAddressNumber;
                    }
                    else
                    {   //Wenn über die ID nichts zurückgegeben wurde können wir versuchen über die Adresse-Nr. zu suchen
                        // Fallback by number, quoted with gs2Sql. Example: AddressID 0 and
                        // AddressNumber "A100" with a matching row gives bNewCustomer false, and
                        // AddressID is replaced by the stored ID.
                        int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "AddressNumber=" + oCustomer.AddressNumber.gs2Sql(), 0);
                        if (lAddressID != 0)
                        {
                            bNewCustomer = false;
                            oCustomer.AddressID = lAddressID;   
                        }
                    }
                    #endregion
                }

                // Pflichtfelder der Adresse überprüfen                
                if (bNewCustomer)
                {
                    // Only new addresses get the mandatory-field check and the duplicate check.
                    // mbCheckAddressData may also write a default Country or Language into
                    // oCustomer before the template copy reads them.
                    string sMsg = string.Empty;
                    if (!mbCheckAddressData(oClientInfo, oCustomer, out sMsg))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "2";
                        oRes.ErrMsg = sMsg;
                        return oRes;
                    }


                    // The customer is serialized to XML and loaded into a DynamicObject so it can
                    // be passed to DoubleCheck.gbDoubleCheck with the address master-data type.
                    // The check returns the IDs it found through sFoundAddressIDs.
                    DynamicObject oDyn = new DynamicObject();
                    oDyn.gbInit(oCustomer.sXml());
                    string sFoundAddressIDs = string.Empty;
                    if (!bIgnoreDoubleCheck)
                    {
                        bool bAdressExists = DoubleCheck.gbDoubleCheck(oClientInfo, (int)wfEnumDoubleCheckMasterData.EnumAddresses, oDyn, ref sFoundAddressIDs);
                        if (bAdressExists)
                        {
                            List<DataTypes.Customer> lstExistingCustomers = new List<Customer>();
                            if (sFoundAddressIDs.Length > 0)
                            {
                                sFoundAddressIDs = sFoundAddressIDs.Replace(";", ","); // Wenn mehrere Addressen gefunden wurden, sind diese mit ';' getrennt. Umwandeln in ',' für SQL SELECT
                                // The LEFT JOIN from tdAddresses means a matching address with no
                                // customer behind it is still listed, with empty customer fields,
                                // so the caller sees every address the duplicate check found.
                                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "c.CustomerID, c.CustomerNumber, a.AddressID, a.AddressNumber", "tdAddresses a LEFT JOIN tdCustomers c ON c.AddressID=a.AddressID", "a.AddressID IN (" + sFoundAddressIDs + ")", "", "c.CustomerNumber");
                                while (!rs.EOF)
                                {
                                    lstExistingCustomers.Add(new Customer() { CustomerID = rs["CustomerID"].lValue, CustomerNumber = rs["CustomerNumber"].sValue, AddressID = rs["AddressID"].lValue, AddressNumber = rs["AddressNumber"].sValue });
                                    rs.MoveNext();
                                }
                            }

                            // ErrCode 3 is returned whenever the duplicate check reports a match,
                            // even if it returned no IDs. In that case ExistingCustomers is an
                            // empty list.
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "3";
                            oRes.ErrMsg = "Kunde bereits vorhanden";
                            oRes.ExistingCustomers = lstExistingCustomers;
                            return oRes;
                        }
                    }                    
                }
                #endregion

                #region Kundenanlage

                // The transaction starts only after all validation, so the early returns above
                // never leave a transaction open. Every return from here on either rolls back or
                // commits.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // Adresse Anlegen/Update            
                if (bNewCustomer)
                    oCustomer.AddressID = mlCopyTemplateAddress(oClientInfo, oCustomer);
                else
                    mbUpdateAddress(oClientInfo, oCustomer);

                // For a new address, 0 means mlCopyTemplateAddress failed. For an existing
                // address, AddressID is already non-zero at this point, so this check only reacts
                // to the template copy.
                if (oCustomer.AddressID == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    // sErrText carries the text that mlCopyTemplateAddress put into oErrors, for
                    // example when no template address is configured.
                    oRes.ErrMsg = "Fehler bei der Adressanlage: " + oClientInfo.oErrors.sErrText();
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oRes;
                }

                // Kundenanlage

                oCustomer.CustomerID = mlCreateCustomer(oClientInfo, oCustomer.AddressID, oCustomer);
                // mlCreateCustomer returns 0 on any failure, after logging the exception message
                // and adding it to oErrors, so ErrMsg below includes the reason.
                if (oCustomer.CustomerID == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "5";
                    oRes.ErrMsg = "Fehler bei der Neukundenanlage:" + oClientInfo.oErrors.sErrText();
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oRes;
                }

                // The customer number is generated inside mlCreateCustomer and not passed back, so
                // it is read again inside the still-open transaction and copied onto the returned
                // customer.
                string sCustomerNumber = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + oCustomer.CustomerID.ToString());
                oCustomer.CustomerNumber = sCustomerNumber;


                // Kennzeichen speichern                            
                if (!mbSetAddressAttributeValues(oClientInfo, oCustomer))
                {
                    // Attributes are written against oCustomer.AddressID, which is set on both the
                    // new and the existing path. The message is whatever
                    // mbSetAddressAttributeValues added to oErrors, such as an unknown attribute
                    // name.
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "6";
                    oRes.ErrMsg = oClientInfo.oErrors.sErrText();
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oRes;
                }

                // Address, customer and attribute writes become visible together. Only after the
                // commit is oRes.Customer set to the request object, now holding the new IDs and
                // numbers.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                oRes.Customer = oCustomer;
                #endregion
            }
            catch(Exception ex)
            {
                // Any exception rolls back. The client gets a generic message with ErrCode 7,
                // while ex.Message goes only to the system event log as an error entry.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "7";
                oRes.ErrMsg = "Fehler bei der Neukundenanlage";
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goCreateCustomer: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }
        /// <summary>
        /// Needs a CustomerID or a CustomerNumber. If AddressID was not sent, it is found through
        /// the customer, and then the address, the customer fields and the attributes are updated
        /// in one transaction. ErrCodes: 1 no customer, 2 no identifier, 3 address, 5 customer, 4
        /// attributes, 6 exception. If no address can be found, nothing is written and the response
        /// returns the customer with no error code.
        /// </summary>
        public static ResponseCustomer goUpdateCustomer(ClientInfo oClientInfo, Customer oCustomer, ResponseCustomer oRes)
        {
            try
            {
                #region Request-Prüfung
                if (oCustomer == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Kunde übergeben";
                    return oRes;
                }

                // ErrCode 2 applies only when the ID is 0 and the number is empty. Either
                // identifier alone is enough to continue.
                if (oCustomer.CustomerID == 0 & oCustomer.CustomerNumber.Length == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Es wurde keine Kundennummer oder KundenID übergeben";
                    return oRes;
                }
                #endregion

                #region Kundenupdate


                int lAddressID = oCustomer.AddressID;

                // Wenn kein AdressID übergeben wurde versuchen wir es über die CustomerID
                if (lAddressID == 0)
                {
                    if (oCustomer.CustomerID > 0)
                    {
                        // CustomerID takes precedence over CustomerNumber when both are sent. A
                        // number is resolved through
                        // SoapAPITools.glGetAddressIDFromCustomerNumber.
                        lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + oCustomer.CustomerID.ToString());
                    }
                    else if (oCustomer.CustomerNumber.Length > 0)
                    {
                        lAddressID = SoapAPITools.glGetAddressIDFromCustomerNumber(oClientInfo, oCustomer.CustomerNumber);
                    }
                    // The resolved ID and its AddressNumber are written back onto the request.
                    // mbUpdateAddress and mbSetAddressAttributeValues then find the address by ID,
                    // and the response shows both values.
                    oCustomer.AddressID = lAddressID;
                    oCustomer.AddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString());
                }
                // A non-positive result means neither the sent AddressID nor the customer lookup
                // produced an address, so the whole update block is skipped.
                if (lAddressID > 0)
                {
                    oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                    // The order is address, then customer row, then attributes. A failure at any
                    // step rolls back the steps before it. mbUpdateAddress also rebuilds the
                    // Matchcode when the names and city are sent.
                    if (!mbUpdateAddress(oClientInfo, oCustomer))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "3";
                        oRes.ErrMsg = "Fehler beim Speichern der Adressdaten";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }                    
                    if (!mbUpdateCustomer(oClientInfo, oCustomer))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "5";
                        oRes.ErrMsg = "Fehler beim Speichern der Kundendaten";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                    // Kennzeichen speichern
                    if (!mbSetAddressAttributeValues(oClientInfo, oCustomer))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "4";
                        oRes.ErrMsg = "Fehler beim Speichern der Kennzeichenwerte";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }

                    
                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                }

                // This is reached both after a commit and when no address was found. In both cases
                // the request object is echoed back with the resolved IDs filled in.
                oRes.Customer = oCustomer;
                #endregion
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "6";
                oRes.ErrMsg = "Fehler beim Speichern der Kundendaten";
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goUpdateCustomer: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }
        /// <summary>
        /// Updates one address, found by AddressID or, if that is 0, by AddressNumber. Attribute
        /// values are not touched. ErrCodes: 1 no address, 2 no identifier, 3 save failed, 4
        /// exception. If no address matches, the empty transaction is committed and the response
        /// returns the address with AddressID 0 and no error code.
        /// </summary>
        public static ResponseAddress goUpdateAddress(ClientInfo oClientInfo, Address oAddress, ResponseAddress oRes)
        {
            try
            {

                #region Request-Prüfung
                if (oAddress == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde keine Adresse übergeben";
                    return oRes;
                }

                // ErrCode 2 applies only when both the ID and the number are missing. Either one
                // alone is accepted.
                if (oAddress.AddressID == 0 & oAddress.AddressNumber.Length == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Es wurde keine Adressnummer oder AdressID übergeben";
                    return oRes;
                }
                #endregion

                #region Adressenupdate
                int lAddressID = oAddress.AddressID;

                // Wenn kein AdressID übergeben wurde versuchen wir es über die AddressNumber
                if (lAddressID == 0)
                {
                    // The number is quoted with gsStr2Sql. The resolved ID, or 0, is stored on the
                    // request so mbUpdateAddress uses the ID clause.
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "AddressNumber=" + oAddress.AddressNumber.gsStr2Sql());
                    oAddress.AddressID = lAddressID;
                }
                // The transaction is opened whether or not an address was found, so it is always
                // either rolled back or committed below.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                if (lAddressID > 0)
                {
                    if (!mbUpdateAddress(oClientInfo, oAddress))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "3";
                        oRes.ErrMsg = "Fehler beim Speichern der Adressdaten";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                }
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                // When only the ID was sent, the number is read after the commit so the response
                // carries both identifiers.
                if(oAddress.AddressNumber.Length == 0)
                    oAddress.AddressNumber= DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString());
                oRes.Address = oAddress;
                #endregion
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "4";                
                oRes.ErrMsg = "Fehler beim Speichern der Adressdaten";
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goUpdateAddress: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }
        /// <summary>
        /// Creates a new address from the template. When a customer is also given, the new address
        /// is linked as a delivery address of that customer's main address. ErrCodes: 2 no address,
        /// 3 incomplete, 5 template copy failed, 4 customer not found, 6 exception.
        /// mbCheckAddressData may fill a default Country or Language before the copy.
        /// </summary>
        public static ResponseAddress goCreateAddress(ClientInfo oClientInfo, Customer oCustomer, Address oAddress, ResponseAddress oRes)
        {
            try
            {
                #region Request-Prüfung
                if (oAddress == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Es wurde keine Adresse übergeben";
                    return oRes;
                }
                string sMsg = string.Empty;
                if (!mbCheckAddressData(oClientInfo, oAddress, out sMsg))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "3";
                    oRes.ErrMsg = sMsg;
                    return oRes;
                }
                #endregion

                #region Adressenanlage
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                // mlCopyTemplateAddress also writes the new ID and number into oAddress. The
                // attribute call below depends on that to find the address.
                int lAddressID = mlCopyTemplateAddress(oClientInfo, oAddress);
                if (lAddressID == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "5";
                    oRes.ErrMsg = "Fehler beim Speichern der Adresse";
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oRes;
                }
                // Attribute values are stored against the AddressID that the template copy just
                // set on oAddress.
                mbSetAddressAttributeValues(oClientInfo, oAddress);
                if (oCustomer != null)
                {
                    // CustomerID is used first, then CustomerNumber. If neither is given, or
                    // neither resolves, the result is 0, which leads to ErrCode 4 and a rollback
                    // that also discards the address just created.
                    int lCustomerAddressID = 0;
                    if (oCustomer.CustomerID > 0)
                    {
                        lCustomerAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + oCustomer.CustomerID.ToString());
                    }
                    else if (oCustomer.CustomerNumber.Length > 0)
                    {
                        lCustomerAddressID = SoapAPITools.glGetAddressIDFromCustomerNumber(oClientInfo, oCustomer.CustomerNumber);                        
                    }
                    if (lCustomerAddressID == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "4";
                        oRes.ErrMsg = "Die übergebene Kundennummer existiert nicht";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                    // The link uses LinkType 0, the same type glstGetDeliveryAddresses reads, with
                    // the customer's main address as the owner.
                    mlCreateDeliveryAddress(oClientInfo, lCustomerAddressID, lAddressID);
                } 
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                oAddress.AddressID=lAddressID;

                // The number is read again from the committed row. mlCopyTemplateAddress already
                // set it on oAddress, so this returns the stored value.
                string sAddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString());
                oAddress.AddressNumber = sAddressNumber;
                oRes.Address = oAddress;
                #endregion
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "6";
                oRes.ErrMsg = "Fehler bei der Adressanlage";
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goCreateAddress: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }
        /// <summary>
        /// Rückgabewert ist die CustomerID des Vorlagekunden.
        /// Bei Misserfolg wird 0 zurückgegeben        
        /// </summary>
        public static int glGetTemplateCustomer(ClientInfo oClientInfo, string sCountryID="")
        {
            
            // A fallback chain where the first non-zero value wins. The order is: the country's
            // DefaultCustomer, the DefaultCustomer of the country's group, a TemplateCustomer from
            // tdWPShops, the current division's DivisionTemplateCustomer, and finally the general
            // property Template_WebShopCustomer, which defaults to 0. An empty sCountryID skips
            // the first two steps.
            int lCustomerID = 0;
            // Kunden aus tdCountries            
            if (sCountryID.Length > 0)
            {
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DefaultCustomer", "tdCountries", "CountryID=" + sCountryID.gsStr2Sql());
                // Example: a country with no DefaultCustomer whose group has one returns the
                // group's value, and tdWPShops, tdDivisions and the properties are not queried.
                // The tdWPShops clause only asks for a non-null TemplateCustomer; it does not pick
                // a particular shop.
                if (lCustomerID == 0)
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, "cg.DefaultCustomer", "tdCountryGroups cg INNER JOIN tdCountries c ON c.CountryGroup=cg.CountryGroupName", "c.CountryID=" + sCountryID.gsStr2Sql());
                
            }
                       
            // Kunden aus tdShops
            if(lCustomerID == 0)
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "TemplateCustomer", "tdWPShops", "TemplateCustomer Is Not NULL");            

            // Kunden aus aktueller Division
            if (lCustomerID == 0)
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DivisionTemplateCustomer", "tdDivisions", "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

            // Kunden aus tdProperties
            if (lCustomerID == 0)
                lCustomerID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Template_WebShopCustomer", 0);

            return lCustomerID;            
        }
        /// <summary>
        /// Gibt die ID der angelegten Adresse zurück.
        /// Im Fehlerfalle wird 0 zurückgegeben
        /// </summary>
        private static int mlCopyTemplateAddress(ClientInfo oClientInfo, DataTypes.Address oNewAddress)
        {
            #region Vorlageadresse kopieren            
            // Copies the configured template address. It loads the row as a recordset, overwrites
            // the ID, the number and the fields taken from oNewAddress, and inserts the modified
            // row as a new record. Columns that are not touched keep the template's values. Any
            // exception returns 0 without adding text to oErrors, so the caller's message then has
            // no detail.
            try {                
                // The template address ID comes from the SoapAPI setting TemplateAddressID. A
                // value of 0 adds a translated message to oErrors and stops before any database
                // write.
                int lTemplateAddressID = DataTypeFunctions.glCInt(SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.TemplateAddressID));
                if(lTemplateAddressID == 0)
                {
                    oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Keine Vorlageadresse ausgewählt"));
                    return 0;
                }                                  
                // Adresse Laden
                Recordset rsNewAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID = " + lTemplateAddressID.ToString());
                if (rsNewAddress.EOF)
                {
                    oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Vorlageadresse nicht ermittelbar"));
                    return 0;
                }
                // Allgemeine Daten der Vorlageadresse
                string sBaseNumber = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopAddressNumber", "*");
                string sAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sBaseNumber, "Addresses");
                // A fresh ID from RecordID replaces the template's AddressID, so the INSERT below
                // creates a new row instead of clashing with the template.
                int lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                rsNewAddress.get_Fields("AddressID").Value = lAddressID;
                rsNewAddress.get_Fields("AddressNumber").Value = sAddressNumber;                

                // The group is truncated to 10 characters and applied only if a group with that
                // name exists. Otherwise the template's group stays.
                if (oNewAddress.AddressGroup.Length>0
                    && DataMethods.gbDBExists(oClientInfo, "AddressGroupName", "tdAddressGroups", "AddressGroupName=" + oNewAddress.AddressGroup.Left(10).gs2Sql()))
                        rsNewAddress["AddressGroup"].Value = oNewAddress.AddressGroup.Left(10);

                // Matchcode generieren
                if (oNewAddress.Matchcode.Length > 0)
                    rsNewAddress.get_Fields("Matchcode").Value = oNewAddress.Matchcode.Left(100);
                else
                {
                    // When no Matchcode is sent, one is built and capped at 100 characters. A
                    // private address gets "Name1, Name2, City" and a company gets "Name1, City".
                    // Example: private, Name1 "Alpha", Name2 "Beta", City "Gamma" gives "Alpha,
                    // Beta, Gamma". IsPrivateAddress is read here whether or not it was flagged as
                    // specified.
                    if (oNewAddress.IsPrivateAddress)
                    {
                        // Private Personen
                        rsNewAddress.get_Fields("Matchcode").Value = (oNewAddress.Name1 + ", " + oNewAddress.Name2 + ", " + oNewAddress.City).Left(100);
                    }
                    else
                    {
                        // Firmen
                        rsNewAddress.get_Fields("Matchcode").Value = (oNewAddress.Name1 + ", " + oNewAddress.City).Left(100);
                    }
                }
                // Allg. Adressdaten
                if (DataMethods.gbDBExists(oClientInfo, "TitleID", "tdAddressTitles", "TitleID=" + oNewAddress.AddrTitle.gsStr2Sql()))
                    rsNewAddress.get_Fields("AddrTitle").Value = oNewAddress.AddrTitle;
                // The plain text fields are always copied and truncated to fixed lengths, so an
                // empty input replaces the template's value with an empty one. Street2 is the
                // exception: it is written only when non-empty.
                rsNewAddress.get_Fields("Name1").Value = oNewAddress.Name1.Left(50);
                rsNewAddress.get_Fields("Name2").Value = oNewAddress.Name2.Left(50);
                rsNewAddress.get_Fields("Street").Value = oNewAddress.Street.Left(50);
                if (oNewAddress.Street2.Length > 0)
                    rsNewAddress.get_Fields("Street2").Value = oNewAddress.Street2.Left(50);
                rsNewAddress.get_Fields("PostalCode").Value = oNewAddress.PostalCode.Left(20);
                rsNewAddress.get_Fields("City").Value = oNewAddress.City.Left(50);
                // Country is cut to 5 characters, the same limit mbUpdateAddress uses.
                rsNewAddress.get_Fields("Country").Value = oNewAddress.Country.Left(5);
                rsNewAddress.get_Fields("POBox").Value = oNewAddress.POBox.Left(50);
                rsNewAddress.get_Fields("POPostalCode").Value = oNewAddress.POPostalCode.Left(20);
                rsNewAddress.get_Fields("POCity").Value = oNewAddress.POCity.Left(50);
                // Language is applied only if it exists in tdUserLanguages, so an unknown or empty
                // language keeps the template's language.
                if (DataMethods.gbDBExists(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageID=" + oNewAddress.Language.gs2Sql()))
                    rsNewAddress.get_Fields("Language").Value = oNewAddress.Language;
                rsNewAddress.get_Fields("EMail").Value = oNewAddress.EMail.Left(80);
                rsNewAddress.get_Fields("Homepage").Value = oNewAddress.Homepage.Left(255);
                rsNewAddress.get_Fields("PhoneNr").Value = oNewAddress.PhoneNr.Left(30);
                rsNewAddress.get_Fields("FaxNr").Value = oNewAddress.FaxNr.Left(30);
                rsNewAddress.get_Fields("ContactName").Value = oNewAddress.ContactName.Left(100);
                // Fields with a Specified flag are written only when the flag is set. Values that
                // were not sent keep the template's values instead of defaults.
                if (oNewAddress.FormOfAddressSpecified)
                    rsNewAddress.get_Fields("FormOfAddress").Value = oNewAddress.FormOfAddress.Left(100);
                
                if (oNewAddress.MarketingAttribute.Length > 0
                    && DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdMarketingAttributes", "AttributeName=" + oNewAddress.MarketingAttribute.Left(10).gs2Sql()))
                    rsNewAddress.get_Fields("MarketingAttribute").Value = oNewAddress.MarketingAttribute.Left(10);
                if (oNewAddress.IsFavoriteSpecified)
                {
                    // Boolean flags are stored as integers through glCInt, the same conversion
                    // mbUpdateAddress uses.
                    rsNewAddress.get_Fields("IsFavorite").Value = DataTypeFunctions.glCInt(oNewAddress.IsFavorite);                    
                }
                if (oNewAddress.InActiveAddressSpecified)
                {
                    rsNewAddress.get_Fields("InActive").Value = DataTypeFunctions.glCInt(oNewAddress.InActiveAddress);
                }

                if (oNewAddress.IsPrivateAddressSpecified)
                {
                    rsNewAddress.get_Fields("IsPrivateAddress").Value = DataTypeFunctions.glCInt(oNewAddress.IsPrivateAddress);
                }

                if (oNewAddress.NoNewslettersSpecified)
                    rsNewAddress["NoNewsletters"].Value = DataTypeFunctions.glCInt(oNewAddress.NoNewsletters);
                if (oNewAddress.NewsletterRegistrationStateSpecified)
                    rsNewAddress["NewsletterRegistrationState"].Value = oNewAddress.NewsletterRegistrationState;
                if (oNewAddress.NewsletterRegistrationDateSpecified)
                    rsNewAddress["NewsletterRegistrationDate"].Value = oNewAddress.NewsletterRegistrationDate;                
                if (oNewAddress.NewsletterReferenceTypeSpecified)
                {
                    rsNewAddress["NewsletterReferenceType"].Value = oNewAddress.NewsletterReferenceType;
                    bool bReferenceExists = false;
                   // For the Template reference type, a positive ID is kept only if a matching
                   // tdDocuments row exists. Any other type, or a missing document, sets the ID to
                   // 0 on both the new row and oNewAddress.
                   if (oNewAddress.NewsletterReferenceType == wfEnumAddressExtReferenceType.Template && oNewAddress.NewsletterReferenceID > 0)
                        if (DataMethods.gbDBExists(oClientInfo, "DocumentID", "tdDocuments", "DocumentID=" + oNewAddress.NewsletterReferenceID.ToString()))
                            bReferenceExists = true;
                    if (!bReferenceExists)
                        oNewAddress.NewsletterReferenceID = 0;
                    rsNewAddress["NewsletterReferenceID"].Value = oNewAddress.NewsletterReferenceID;
                }                
                if (oNewAddress.NewsletterRegistrationCommentSpecified)
                    rsNewAddress["NewsletterRegistrationComment"].Value = oNewAddress.NewsletterRegistrationComment;

                // Erstellen-Datum, Änderungsdatum übernehmen
                rsNewAddress.get_Fields("CreationDate").Value = DateTime.Now;
                // Creation and change dates are both set to now, so the copy does not inherit the
                // template's timestamps.
                rsNewAddress.get_Fields("ChangeDate").Value = DateTime.Now;

                // The INSERT is generated from the full modified recordset, so every template
                // column, changed or not, is written to the new row.
                string sInsertStmt = rsNewAddress.gsGetInsertStmt("tdAddresses");
                DataMethods2.glDBExecute(oClientInfo, sInsertStmt);

                // AddressNumber zurückgeben
                oNewAddress.AddressNumber= sAddressNumber;
                // The ID and number are written back into the request object. goCreateAddress and
                // mbSetAddressAttributeValues read them from there.
                oNewAddress.AddressID = lAddressID;
                return lAddressID;                
            }
            catch
            {
                return 0;
            }
            #endregion
        }
        /// <summary>
        /// Gibt die ID des angelegten Kunden zurück.
        /// Im Fehlerfall wird 0 zurückgegeben
        /// </summary>
        private static int mlCreateCustomer(ClientInfo oClientInfo, int lAddressID, DataTypes.Customer oCustomer = null)
        {
            #region Kundenanlage
            // The template customer is chosen by glGetTemplateCustomer using oCustomer.Country.
            // The copied row gets a new ID, a new number, AddressID, creation data, and the fields
            // from oCustomer that were supplied. Exceptions, including the explicit throws, are
            // logged, added to oErrors and returned as 0. oCustomer is read without a null check
            // despite its default value, so callers must pass one.
            int lCustomerID = 0;
            Recordset rsNewCustomer= null;
            try
            {
                
                int lTemplateCustomerID = glGetTemplateCustomer(oClientInfo, oCustomer.Country);

                if (lTemplateCustomerID == 0)
                {
                    throw new Exception("Es existiert kein Vorlagekunde!");
                }
                
                rsNewCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString());
                if (rsNewCustomer.EOF)
                {
                    throw new Exception("Der Vorlagekunde konnte nicht ermittelt werden!");
                }

                // A fresh ID replaces the template's CustomerID before any other field is set, so
                // the INSERT creates a new row.
                lCustomerID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
                rsNewCustomer.get_Fields("CustomerID").Value = lCustomerID;

                // The number pattern comes from the general property
                // Template_WebshopCustomerNumber, default "*", and is formatted for "Customers".
                string sBaseNumber = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopCustomerNumber", "*");
                string sCustomerNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sBaseNumber, "Customers");
                rsNewCustomer.get_Fields("CustomerNumber").Value = sCustomerNumber;

                rsNewCustomer["AddressID"].Value = lAddressID;
                rsNewCustomer.get_Fields("CreationDate").Value = DateTime.Now;
                rsNewCustomer.get_Fields("CreationUser").Value = oClientInfo.oClientProperties.sCurrentUser;

                // A currency that was sent must exist in tdCurrencies, or creation fails through
                // the exception. An empty currency is set to "CHF" on both the new row and the
                // request object.
                if (oCustomer.CurrencyUnit.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oCustomer.CurrencyUnit.gs2Sql()))
                    {
                        throw new Exception("Währung ist in dorrador nicht verfügbar");
                    }
                }
                else
                {
                    oCustomer.CurrencyUnit = "CHF";
                }
                rsNewCustomer.get_Fields("CurrencyUnit").Value = oCustomer.CurrencyUnit;

                // Zero or empty values leave the template's value in place, and the same rule
                // applies to PriceListID, PriceGroup, CreditLimit, ShipmentCondition,
                // PaymentConditions and GroupAccount below. A value of 0 therefore cannot be set
                // through this method.
                if (oCustomer.Taxation != 0)
                {
                    rsNewCustomer.get_Fields("Taxation").Value = oCustomer.Taxation;
                }

                if (oCustomer.PriceListID != 0)
                {
                    rsNewCustomer.get_Fields("PriceListID").Value = oCustomer.PriceListID;
                }

                // InvoiceTo is taken only if it names an existing customer. Otherwise the
                // template's InvoiceTo stays.
                if (oCustomer.InvoiceTo != 0 &&
                    DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "CustomerID=" + oCustomer.InvoiceTo.ToString()))
                {
                    rsNewCustomer.get_Fields("InvoiceTo").Value = oCustomer.InvoiceTo;
                }                

                if (oCustomer.PriceGroup.Length > 0)
                {
                    rsNewCustomer["PriceGroup"].Value = oCustomer.PriceGroup;
                }

                // DiscountListID, Discount, PriceType and Division depend on their Specified flags
                // instead of non-zero values, so these can be set to 0 when they are sent.
                if (oCustomer.DiscountListIDSpecified)
                {
                    rsNewCustomer["DiscountListID"].Value = oCustomer.DiscountListID;
                }

                if (oCustomer.CreditLimit > 0)
                {
                    rsNewCustomer["CreditLimit"].Value = oCustomer.CreditLimit;
                }

                if (oCustomer.ShipmentCondition.Length > 0)
                {
                    rsNewCustomer["ShipmentCondition"].Value = oCustomer.ShipmentCondition;
                }

                if (oCustomer.PaymentConditionID > 0)
                {
                    rsNewCustomer["PaymentConditions"].Value = oCustomer.PaymentConditionID;
                }

                if (oCustomer.GroupAccount.Length > 0)
                {
                    rsNewCustomer["GroupAccount"].Value = oCustomer.GroupAccount;
                }
                // CustomerGroup is applied only when that group exists in tdCustomerGroups. An
                // unknown group quietly keeps the template's group.
                if(oCustomer.CustomerGroup.Length>0
                    && DataMethods.gbDBExists(oClientInfo, "CustomerGroupName", "tdCustomerGroups", "CustomerGroupName=" + oCustomer.CustomerGroup.gs2Sql()))
                {
                    rsNewCustomer["CustomerGroup"].Value = oCustomer.CustomerGroup;
                }
                if (oCustomer.DiscountSpecified)
                {
                    rsNewCustomer["Discount"].Value = oCustomer.Discount;                
                }
                if (oCustomer.PriceTypeSpecified)
                {
                    rsNewCustomer["PriceType"].Value = oCustomer.PriceType;                
                }              
                if (oCustomer.TaxEUCountry.Length > 0)
                {
                    // TaxEUCountry, EUVATNumber and TradeNumber are truncated to 3, 15 and 50
                    // characters.
                    rsNewCustomer["TaxEUCountry"].Value = oCustomer.TaxEUCountry.Left(3);                    
                }
                if (oCustomer.EUVATNumber.Length > 0)
                {
                    rsNewCustomer["EUVATNumber"].Value = oCustomer.EUVATNumber.Left(15);
                }
                if (oCustomer.TradeNumber.Length > 0)
                {
                    rsNewCustomer["TradeNumber"].Value = oCustomer.TradeNumber.Left(50);
                }
                if (oCustomer.DivisionSpecified)
                {                    
                    // A sent Division is applied only if it is positive and exists in tdDivisions.
                    if(oCustomer.Division>0 &&
                        DataMethods.gbDBExists(oClientInfo, "DivisionID", "tdDivisions", "DivisionID=" + oCustomer.Division.ToString()))
                        rsNewCustomer["Division"].Value = oCustomer.Division;                                    
                }

                // InsertStmt generieren
                string sInsertStmt = rsNewCustomer.gsGetInsertStmt("tdCustomers");
                // Exactly one affected row counts as success. Any other count throws, and the
                // catch turns that into 0.
                int lRecsAffected= DataMethods2.glDBExecute(oClientInfo, sInsertStmt);
                if (lRecsAffected != 1)
                {                    
                    throw new Exception("Fehler bei der Anlage des Kunden!");
                }

                return lCustomerID;
            }
            catch (Exception ex)
            {                
                oClientInfo.LogSysEvent(ex.Message);
                oClientInfo.oErrors.bAdd(ex.Message);
                return 0;
            }
            finally
            {
                // The finally block closes the recordset on every path, including a successful
                // return.
                if(rsNewCustomer!=null)
                {
                    rsNewCustomer.Close();
                    rsNewCustomer = null;
                }
            }
            #endregion
        }    
        /// <summary>
        /// Finds the address by AddressID or, failing that, by AddressNumber, collects only the
        /// fields that were sent into a DynamicObject, and writes them with
        /// DynamicObjectTools.gbUpdateTable. It returns true when neither identifier is present,
        /// because there is nothing to update. It returns false on update failure or on an
        /// exception, which is logged. Fields not flagged as Specified stay unchanged, unlike in
        /// the template copy.
        /// </summary>
        private static bool mbUpdateAddress(ClientInfo oClientInfo, DataTypes.Address oAddress)
        {
            #region Adressdaten (tdAddresses) updaten
            try
            {
                string sClause = string.Empty;
                string sAddressNumber = string.Empty;
                int lAddressID = 0;

                if (oAddress.AddressID > 0)
                {
                    sClause = "AddressID = " + oAddress.AddressID.ToString();
                    lAddressID = oAddress.AddressID;
                }

                else if(oAddress.AddressNumber.Length > 0)
                {
                    sClause = "AddressNumber = " + oAddress.AddressNumber.gsStr2Sql();
                    // lAddressID is needed later to check that a contact-person newsletter
                    // reference belongs to this address.
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", sClause);
                }


                if(sClause.Length > 0)
                {
                    DynamicObject oDyn = new DynamicObject();

                    // Lookup fields work three ways: not specified leaves the field unchanged,
                    // specified and empty clears it to "", and specified and non-empty sets it
                    // only if the value exists. An unknown value is skipped without error.
                    if (oAddress.AddressGroupSpecified)
                    {
                        if (oAddress.AddressGroup.bIsNotNullOrEmpty())
                        {
                            if (DataMethods.gbDBExists(oClientInfo, "AddressGroupName", "tdAddressGroups", "AddressGroupName=" + oAddress.AddressGroup.Left(10).gs2Sql()))
                                oDyn.set_Prop("AddressGroup", oAddress.AddressGroup.Left(10));
                        }
                        else
                            oDyn.set_Prop("AddressGroup", "");

                    }

                    if (oAddress.AddrTitleSpecified)
                    {
                        if (oAddress.AddrTitle.bIsNotNullOrEmpty())
                        {
                            if (DataMethods.gbDBExists(oClientInfo, "TitleID", "tdAddressTitles", "TitleID=" + oAddress.AddrTitle.gsStr2Sql()))
                                oDyn.set_Prop("AddrTitle", oAddress.AddrTitle);
                        }
                        else
                            oDyn.set_Prop("AddrTitle", "");
                    }

                    if (oAddress.Name1Specified)
                    {
                        oDyn.set_Prop("Name1", oAddress.Name1.Left(50));                        
                    }

                    if (oAddress.Name2Specified)
                    {
                        oDyn.set_Prop("Name2", oAddress.Name2.Left(50));           
                    }                    
                    // An explicit non-empty Matchcode always wins. Otherwise one is rebuilt only
                    // if the parts it needs were sent. When IsPrivateAddress was not sent, it is
                    // read from the stored row by oAddress.AddressID.
                    if(oAddress.MatchcodeSpecified && oAddress.Matchcode.Length>0)
                    {
                        oDyn.set_Prop("Matchcode", oAddress.Matchcode.Left(100));        
                    }
                    else 
                    {
                        if (!oAddress.IsPrivateAddressSpecified)
                            oAddress.IsPrivateAddress = DataMethods.gbGetDBValue(oClientInfo, "IsPrivateAddress", "tdAddresses", "AddressID = " + oAddress.AddressID.ToString());
                    
                        // Example: a private address that sends Name1, Name2 and City gets "Name1,
                        // Name2, City". If it sends only Name1 and City, the else branch gives
                        // "Name1, City". If City is not sent, the Matchcode is left alone.
                        if (oAddress.IsPrivateAddress && oAddress.Name1Specified && oAddress.Name2Specified && oAddress.CitySpecified)
                        {
                            oDyn.set_Prop("Matchcode", (oAddress.Name1 + ", " + oAddress.Name2 + ", " + oAddress.City).Left(100));
                        }
                        else if (oAddress.Name1Specified && oAddress.CitySpecified)
                            oDyn.set_Prop("Matchcode", (oAddress.Name1 + ", " + oAddress.City).Left(100));
                    }

                    // The truncation lengths match those in mlCopyTemplateAddress, so a created
                    // address and an updated one respect the same limits.
                    if (oAddress.StreetSpecified)
                    {
                        oDyn.set_Prop("Street", oAddress.Street.Left(50));                        
                    }

                    if (oAddress.Street2Specified)
                    {
                        oDyn.set_Prop("Street2", oAddress.Street2.Left(50));                        
                    }

                    if(oAddress.PostalCodeSpecified)
                    {
                        oDyn.set_Prop("PostalCode", oAddress.PostalCode.Left(20));                        
                    }

                    if (oAddress.CitySpecified)
                    {
                        oDyn.set_Prop("City", oAddress.City.Left(50));                        
                    }

                    if (oAddress.CountrySpecified)
                    {
                        oDyn.set_Prop("Country", oAddress.Country.Left(5));                        
                    }

                    if (oAddress.POBoxSpecified)
                    {
                        oDyn.set_Prop("POBox", oAddress.POBox.Left(50));                        
                    }

                    if (oAddress.POPostalCodeSpecified)
                    {
                        oDyn.set_Prop("POPostalCode", oAddress.POPostalCode.Left(20));                        
                    }

                    if (oAddress.POCitySpecified)
                    {
                        oDyn.set_Prop("POCity", oAddress.POCity.Left(50));                        
                    }

                    if (oAddress.EMailSpecified)
                    {
                        oDyn.set_Prop("EMail", oAddress.EMail.Left(80));                        
                    }

                    if (oAddress.HomepageSpecified)
                    {
                        oDyn.set_Prop("Homepage", oAddress.Homepage.Left(255));                        
                    }

                    if (oAddress.PhoneNrSpecified)
                    {
                        oDyn.set_Prop("PhoneNr", oAddress.PhoneNr.Left(30));                        
                    }

                    if (oAddress.FaxNrSpecified)
                    {
                        oDyn.set_Prop("FaxNr", oAddress.FaxNr.Left(30));                        
                    }

                    if (oAddress.FormOfAddressSpecified)
                    {
                        oDyn.set_Prop("FormOfAddress", oAddress.FormOfAddress.Left(100));                        
                    }

                    if (oAddress.ContactNameSpecified)
                    {
                        oDyn.set_Prop("ContactName", oAddress.ContactName.Left(100));                        
                    }

                    if (oAddress.LanguageSpecified)
                    {
                        if(oAddress.Language.bIsNotNullOrEmpty())
                        {
                            if(DataMethods.gbDBExists(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageID=" + oAddress.Language.gs2Sql()))
                                oDyn.set_Prop("Language", oAddress.Language);
                        }
                        else
                            oDyn.set_Prop("Language", "");
                    }

                    if (oAddress.MarketingAttributeSpecified)
                    {
                        if(oAddress.MarketingAttribute.bIsNotNullOrEmpty())
                        {
                            if(DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdMarketingAttributes", "AttributeName=" + oAddress.MarketingAttribute.Left(10).gs2Sql()))
                                oDyn.set_Prop("MarketingAttribute", oAddress.MarketingAttribute.Left(10));
                        }
                        else
                            oDyn.set_Prop("MarketingAttribute", "");
                    }

                    if (oAddress.IsFavoriteSpecified)
                    {                        
                        oDyn.set_Prop("IsFavorite", oAddress.IsFavorite.glCInt());                                                
                    }

                    if (oAddress.InActiveAddressSpecified)
                    {
                        oDyn.set_Prop("InActive", oAddress.InActiveAddress.glCInt());                        
                    }

                    if (oAddress.IsPrivateAddressSpecified)
                    {
                        oDyn.set_Prop("IsPrivateAddress", oAddress.IsPrivateAddress.glCInt());                        
                    }

                    if (oAddress.NoNewslettersSpecified)
                        oDyn.set_Prop("NoNewsletters", oAddress.NoNewsletters.glCInt());
                    if (oAddress.NewsletterRegistrationStateSpecified)
                        oDyn.set_Prop("NewsletterRegistrationState", oAddress.NewsletterRegistrationState);
                    if (oAddress.NewsletterRegistrationDateSpecified)
                        oDyn.set_Prop("NewsletterRegistrationDate", oAddress.NewsletterRegistrationDate);
                    if (oAddress.NewsletterReferenceTypeSpecified)
                    {
                        oDyn.set_Prop("NewsletterReferenceType", oAddress.NewsletterReferenceType);
                        bool bReferenceExists = false;
                        // A ContactPerson reference must be a tdSalesContacts row of this same
                        // address, and a Template reference must be an existing document. Any
                        // other case resets the ID to 0 on both the request and the update.
                        if (oAddress.NewsletterReferenceType == wfEnumAddressExtReferenceType.ContactPerson && oAddress.NewsletterReferenceID > 0)
                        {
                            if (DataMethods.gbDBExists(oClientInfo, "ContactID", "tdSalesContacts", "ContactID=" + oAddress.NewsletterReferenceID.ToString() + " AND AddressID=" + lAddressID.ToString()))
                                bReferenceExists = true;
                        }
                        else if (oAddress.NewsletterReferenceType == wfEnumAddressExtReferenceType.Template && oAddress.NewsletterReferenceID > 0)
                            if (DataMethods.gbDBExists(oClientInfo, "DocumentID", "tdDocuments", "DocumentID=" + oAddress.NewsletterReferenceID.ToString()))
                                bReferenceExists = true;
                        if (!bReferenceExists)
                            oAddress.NewsletterReferenceID = 0;
                        oDyn.set_Prop("NewsletterReferenceID", oAddress.NewsletterReferenceID);
                    }
                    if (oAddress.NewsletterRegistrationCommentSpecified)
                        oDyn.set_Prop("NewsletterRegistrationComment", oAddress.NewsletterRegistrationComment);

                                
                    // The update is issued even if no property was collected, unlike
                    // mbUpdateCustomer, which checks lPropertyCount first.
                    if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDyn, "tdAddresses", sClause))
                    {
                        return false;
                    }                    
                }

            }
            catch(Exception ex)
            {                
                oClientInfo.LogSysEvent(ex.Message);
                return false;
            }
            #endregion
            return true;
        }
        private static bool mbSetAddressAttributeValues(ClientInfo oClientInfo, DataTypes.Address oAddress)
        {
            try
            {
                // Writes each attribute in oAddress.Attributes for the address entity, resolving
                // AddressID by number when it is 0. It stops at the first unknown name or failed
                // write and returns false. Values written before that stay in the caller's open
                // transaction, which the callers then roll back. An empty list returns true
                // without writing.
                int lAddressID = oAddress.AddressID;
                if (lAddressID == 0)
                {
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "AddressNumber = " + oAddress.AddressNumber.gsStr2Sql());
                }

                // Kennzeichen prüfen und updaten
                if (oAddress.Attributes.Count > 0)
                {                    
                    foreach (dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute oAttribute in oAddress.Attributes)
                    {
                        string sAName = oAttribute.AttributeName;
                        string sAValue = oAttribute.AttributeValue;
                        // Each value is first passed through gsCheckAttributeValue2 for its
                        // attribute name, and the returned value is what gets stored.
                        sAValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, sAName,sAValue);

                        if (SoapAPITools.gbAttributeExists(oClientInfo, sAName))
                        {
                            if (!dorrador.TalsaLor.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, (int)wfEnumEntity.EnumAddress, lAddressID, sAName, sAValue))
                            {                                
                                return false;
                            }
                        }
                        else
                        {
                            // An unknown attribute name is reported through oErrors.
                            // goCreateCustomer and goCreateSupplier copy that text into ErrMsg.
                            oClientInfo.oErrors.bAdd("Kennzeichen " + sAName + " existiert nicht");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions add a prefixed message to oErrors and log the raw message. Both paths
                // return false.
                oClientInfo.oErrors.bAdd("Fehler beim Speichern der Kennzeichen:  " + ex.Message);
                oClientInfo.LogSysEvent(ex.Message);
                return false;
            }
            return true;
        }
        private static bool mbUpdateCustomer(ClientInfo oClientInfo, Customer oCustomer)
        {
            try
            {
                // Finds the row by CustomerID or else by CustomerNumber, and writes the resolved
                // ID back onto the request. Only non-empty or non-zero fields, or fields flagged
                // as Specified, are collected. If nothing was collected no update runs and true is
                // returned, as it is when neither identifier is present.
                string sClause = string.Empty;
                int lCustomerID;

                if (oCustomer.CustomerID > 0)
                {
                    sClause = "CustomerID = " + oCustomer.CustomerID.ToString();
                    lCustomerID = oCustomer.CustomerID;
                }
                else if (oCustomer.CustomerNumber.Length > 0)
                {
                    sClause = "CustomerNumber = " + oCustomer.CustomerNumber.gsStr2Sql();
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", sClause);
                    oCustomer.CustomerID = lCustomerID;
                }

                if (sClause.Length > 0)
                {
                    DynamicObject oDyn = new DynamicObject();

                    if (oCustomer.CurrencyUnit.Length > 0)
                    {
                        oDyn.set_Prop("CurrencyUnit", oCustomer.CurrencyUnit);
                    }

                    if (oCustomer.Taxation != 0)
                    {
                        oDyn.set_Prop("Taxation", oCustomer.Taxation);
                    }

                    if (oCustomer.PriceListID != 0)
                    {
                        oDyn.set_Prop("PriceListID", oCustomer.PriceListID);
                    }

                    // On update InvoiceTo depends on its Specified flag and is not checked against
                    // tdCustomers, unlike on creation, so 0 can be sent here.
                    if (oCustomer.InvoiceToSpecified)
                    {
                        oDyn.set_Prop("InvoiceTo", oCustomer.InvoiceTo);
                    }

                    if (oCustomer.PriceGroup.Length > 0)
                    {
                        oDyn.set_Prop("PriceGroup", oCustomer.PriceGroup);
                    }

                    if (oCustomer.DiscountListIDSpecified)
                    {
                        oDyn.set_Prop("DiscountListID", oCustomer.DiscountListID);
                    }

                    if (oCustomer.CreditLimit > 0)
                    {
                        oDyn.set_Prop("CreditLimit", oCustomer.CreditLimit);
                    }

                    if (oCustomer.ShipmentCondition.Length > 0)
                    {
                        oDyn.set_Prop("ShipmentCondition", oCustomer.ShipmentCondition);
                    }

                    if (oCustomer.PaymentConditionID > 0)
                    {
                        oDyn.set_Prop("PaymentConditions", oCustomer.PaymentConditionID);
                    }

                    if (oCustomer.GroupAccount.Length > 0)
                    {
                        oDyn.set_Prop("GroupAccount", oCustomer.GroupAccount);
                    }
                    // CustomerGroup is set only if the group exists. An unknown group leaves the
                    // stored one unchanged without an error.
                    if (oCustomer.CustomerGroup.Length > 0
                        && DataMethods.gbDBExists(oClientInfo, "CustomerGroupName", "tdCustomerGroups", "CustomerGroupName=" + oCustomer.CustomerGroup.gs2Sql()))
                    {
                        oDyn.set_Prop("CustomerGroup", oCustomer.CustomerGroup);
                    }
                    if (oCustomer.DiscountSpecified)
                    {
                        oDyn.set_Prop("Discount", oCustomer.Discount);
                    }
                    if (oCustomer.PriceTypeSpecified)
                    {
                        oDyn.set_Prop("PriceType", oCustomer.PriceType);
                    }
                    if (oCustomer.TaxEUCountry.Length > 0)
                    {
                        oDyn.set_Prop("TaxEUCountry", oCustomer.TaxEUCountry.Left(3));
                    }
                    if (oCustomer.EUVATNumber.Length > 0)
                    {
                        oDyn.set_Prop("EUVATNumber", oCustomer.EUVATNumber.Left(15));
                    }
                    if (oCustomer.DivisionSpecified)
                    {
                        // Division 0 is accepted as a value. A positive Division must exist in
                        // tdDivisions. Any other sent value is ignored.
                        if (oCustomer.Division == 0 || 
                            (oCustomer.Division > 0 && DataMethods.gbDBExists(oClientInfo, "DivisionID", "tdDivisions", "DivisionID=" + oCustomer.Division.ToString())))
                            oDyn.set_Prop("Division", oCustomer.Division);
                    }


                    // Skipping the update when there are no properties lets a request that changes
                    // only address data succeed without touching tdCustomers.
                    if (oDyn.lPropertyCount > 0)
                    {
                        if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDyn, "tdCustomers", sClause))
                        {
                            return false;
                        }
                    }

                }
            }
            catch(Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                return false;
            }
            return true;
        }
        private static int mlCreateDeliveryAddress(ClientInfo oClientInfo, int lMainAddressID, int lDeliveryAddressID)
        {
            // Inserts one link row from the main address to the delivery address with LinkType 0,
            // the type glstGetDeliveryAddresses reads. A non-positive delivery ID writes nothing.
            // The delivery ID that was passed in is returned either way.
            if (lDeliveryAddressID > 0)
            {
                string sInsertStmt = "INSERT INTO tdDeliveryAddresses (AddressID, DeliveryAddressID, LinkType) VALUES ($1$, $2$, $3$)";
                sInsertStmt = sInsertStmt.Replace("$1$", lMainAddressID.ToString());
                sInsertStmt = sInsertStmt.Replace("$2$", lDeliveryAddressID.ToString());
                sInsertStmt = sInsertStmt.Replace("$3$", "0");
                DataMethods2.glDBExecute(oClientInfo, sInsertStmt);
            }
            return lDeliveryAddressID;
        }
        private static bool mbCheckAddressData(ClientInfo oClientInfo, DataTypes.Address oAddress, out string sMsg)
        {
            // Checks Name1, Street, PostalCode and City in that order. The first one missing
            // returns false with "Adresse unvollständig: " plus the reason. The checks form one
            // else-if chain, so at most one branch runs. An empty Country is defaulted and the
            // language steps are skipped. Language is defaulted or validated only when a Country
            // was sent and exists.
            bool bIsOk = true;
            sMsg = "Adresse unvollständig: ";

            if (oAddress.Name1.Length == 0)
            {
                bIsOk = false;
                sMsg += "Kein Name angegeben";
            }
            else if (oAddress.Street.Length == 0)
            {
                bIsOk = false;
                sMsg += "Keine Strasse angegeben";
            }
            else if(oAddress.PostalCode.Length==0)
            {
                bIsOk = false;
                sMsg += "Keine PLZ angegeben";
            }
            else if(oAddress.City.Length == 0)
            {
                bIsOk = false;
                sMsg += "Kein Ort angegeben";
            }
            // Schweiz muss die Default Einstellung sein, wenn kein Land angegeben wurde.
            else if (oAddress.Country=="")
            {
                // The default country is looked up by the description 'Schweiz', and its CountryID
                // is written into the request object.
                oAddress.Country = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "CountryDesc='Schweiz'");
            }
            else if(!DataMethods.gbDBExists(oClientInfo, "CountryID", "tdCountries", "CountryID=" + oAddress.Country.gs2Sql()))
            {
                // An unknown country code fails with a message that is appended to the prefix.
                sMsg += "Land ist in dorrador nicht verfügbar";
                bIsOk = false;
            }
            // Deutsch muss die Default Einstellung sein, wenn keine Sprache angegeben wurde.
            else if (oAddress.Language == "")
            {
                // The default language is looked up by the description 'Deutsch' and written into
                // the request.
                oAddress.Language = DataMethods.gsGetDBValue(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageDesc='Deutsch'");
            }
            else if (!DataMethods.gbDBExists(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageID=" + oAddress.Language.gs2Sql()))
            {
                sMsg += "Sprache ist in dorrador nicht verfügbar";
                bIsOk = false;
            }            
            return bIsOk;
        }
        private static List<DataTypes.Supplier> mlstGetSuppliers(ClientInfo oClientInfo, string sClauseAdd, bool bWithSubData)
        {
            // The supplier counterpart of glstGetCustomersEx. It uses the same address columns and
            // attribute columns, always adds the s.InActive=0 filter, orders by SupplierNumber,
            // and loads tdBankDataS rows when bWithSubData is set.
            string sFields = string.Empty;
            List<string> lstAttributes = new List<string>();

            // Kennzeichen ermitteln und die Felder für die Query zusammenstellen
            mlstGetAddressAttributes(oClientInfo, ref lstAttributes, ref sFields);

            // Lieferanten Felder
            string sSelect = string.Empty;
            // IsMainSupplier is computed in SQL: -1 when any active product names this supplier as
            // MainSupplier, otherwise 0.
            sSelect += "s.SupplierID, s.SupplierNumber, sg.SupplierGroupName, sg.SupplierGroupDesc, "
                + "(CASE WHEN EXISTS(SELECT MainSupplier FROM tdProducts p WHERE p.MainSupplier=s.SupplierID AND p.InActive=0) THEN -1 ELSE 0 END) AS IsMainSupplier, "
                + "s.PriceType,s.CurrencyUnit,s.Taxation,s.InvoiceFrom,s.ShipmentCondition,s.PaymentConditions,s.GroupAccount,s.TaxEUCountry,s.EUVATNumber";

            // Adressen Felder
            sSelect += ", " + msAddressFields;

            // Attribute-Felder
            if (sFields.Length > 0 && sFields.Contains("Attr_"))
                sSelect += sFields;

            // The group join is a LEFT JOIN, so suppliers without a group are still returned, with
            // empty group name and description.
            string sFrom = "tdSuppliers s" +
                           " INNER JOIN tdAddresses a ON a.AddressID=s.AddressID" +
                           " LEFT JOIN tdAttributeValues av ON av.EntityID=1000 and av.RecordID=a.AddressID" +
                           " LEFT JOIN tdSupplierGroups sg ON sg.SupplierGroupName=s.SupplierGroup";

            // The active filter is always applied. The caller's fragment is ANDed on only when it
            // is non-empty.
            string sClause = "s.InActive=0";
            if (sClauseAdd.Length > 0)
                sClause = DataTools.gsClauseAnd(sClause, sClauseAdd);

            List<DataTypes.Supplier> lstSuppliers = new List<DataTypes.Supplier>();
            Recordset rsSuppliers = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause, "", "s.SupplierNumber");
            while (!rsSuppliers.EOF)
            {
                DataTypes.Supplier oSupplier = new DataTypes.Supplier();
                SoapAPITools.gbInit(oSupplier.oDyn, rsSuppliers);

                // Kennzeichen des Lieferanten hinzufügen (falls vorhanden)
                if (lstAttributes.Count > 0)
                {
                    foreach (string sAttribute in lstAttributes)
                    {
                        string sValue = rsSuppliers["Attr_" + sAttribute].sValue;
                        if (sValue.Length > 0)
                        {
                            oSupplier.Attributes.Add(new DataTypes.Attribute(sAttribute, sValue));
                        }
                    }
                }

                // Bankdaten hinzufügen
                if (bWithSubData)
                {
                    // Bank rows come from tdBankDataS by SupplierID, the table mlInsertBankData
                    // writes to.
                    Recordset rsBankdata = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankDataS", "SupplierID=" + rsSuppliers["SupplierID"].lValue.ToString());
                    while (!rsBankdata.EOF)
                    {
                        BankData oBankdata = new BankData();
                        SoapAPITools.gbInit(oBankdata.oDyn, rsBankdata);
                        oSupplier.BankDatas.Add(oBankdata);
                        rsBankdata.MoveNext();
                    }
                }

                // gProcessDelay is called once per supplier after its attributes and bank data are
                // loaded.
                SoapAPITools.gProcessDelay(oClientInfo);
                lstSuppliers.Add(oSupplier);
                rsSuppliers.MoveNext();
            }
            return lstSuppliers;
        }

        #endregion

        #region Simple Klassen        
        public static List<DataTypes.AddressGroup> glstGetAddressGroups(ClientInfo oClientInfo)
        {            
            // Returns every address group with no filter, ordered by name. Rows are mapped with
            // oDyn.gbInit directly rather than SoapAPITools.gbInit.
            List<DataTypes.AddressGroup> lstGroups = new List<DataTypes.AddressGroup>();
            String sClause = string.Empty;
            Recordset rsGroups = DataMethods.grsGetDBRecordset(oClientInfo, "AddressGroupName, AddressGroupDesc, AddressGroupTree", "tdAddressGroups", sClause, "", "AddressGroupName");
            while (!rsGroups.EOF)
            {
                DataTypes.AddressGroup oGroup = new DataTypes.AddressGroup();
                oGroup.oDyn.gbInit(rsGroups);              
                SoapAPITools.gProcessDelay(oClientInfo);
                lstGroups.Add(oGroup);
                rsGroups.MoveNext();
            }

            return lstGroups;
        }
        public static List<DataTypes.MarketingGroup> glstGetMarketingGroups(ClientInfo oClientInfo)
        {
            // Returns every marketing group with no filter, ordered by name, one object per row.
            List<DataTypes.MarketingGroup> lstGroups = new List<DataTypes.MarketingGroup>();
            String sClause = string.Empty;
            Recordset rsGroups = DataMethods.grsGetDBRecordset(oClientInfo, "MarketingGroupName, MarketingGroupDesc, MarketingGroupTree", "tdMarketingGroups", sClause, "", "MarketingGroupName");
            while (!rsGroups.EOF)
            {
                DataTypes.MarketingGroup oGroup = new DataTypes.MarketingGroup();
                oGroup.oDyn.gbInit(rsGroups);
                SoapAPITools.gProcessDelay(oClientInfo);
                lstGroups.Add(oGroup);
                rsGroups.MoveNext();
            }
            return lstGroups;
        }
        public static List<MarketingGroupMember> glstGetMarketingGroupMembers(ClientInfo oClientInfo, MarketingGroupMemberCondition oMarketingGroupMemberCondition)
        {
            // A null condition, or one with neither filter set, returns all member rows.
            // MarketingGroup and a positive, specified AddressID are ANDed when given. Results are
            // ordered by MarketingGroup.
            List<MarketingGroupMember> lstMarketingGroupMember = new List<MarketingGroupMember>();
            string sClause= string.Empty;
            if (oMarketingGroupMemberCondition != null)
            {
                if (oMarketingGroupMemberCondition.MarketingGroup.Length > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "MarketingGroup=" + oMarketingGroupMemberCondition.MarketingGroup.gs2Sql());
                    
                // AddressID is used only when it is both flagged as specified and positive, so a
                // default 0 never filters.
                if (oMarketingGroupMemberCondition.AddressIDSpecified && oMarketingGroupMemberCondition.AddressID > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "AddressID=" + oMarketingGroupMemberCondition.AddressID.ToString());                    

            }
            Recordset rsMarketingGroupMember = DataMethods.grsGetDBRecordset(oClientInfo, "MarketingGroup, AddressID", "tdMarketingGroupMembers", sClause, "", "MarketingGroup");
            while (!rsMarketingGroupMember.EOF)
            {
                DataTypes.MarketingGroupMember oMarketingGroup = new DataTypes.MarketingGroupMember();                
                oMarketingGroup.oDyn.gbInit(rsMarketingGroupMember);
                SoapAPITools.gProcessDelay(oClientInfo);
                lstMarketingGroupMember.Add(oMarketingGroup);
                rsMarketingGroupMember.MoveNext();
            }
            return lstMarketingGroupMember;
        }
        #endregion

    }
}
