/*
 * Builds one shipment address, either a sales order recipient or a sender, into private fields,
 * then hands it out as a Shipcloud or DPD address object. InitAddress runs one joined query whose
 * SQL takes the order's separate shipping address when it has a name and the order's own address
 * otherwise. It then splits house number from street and fills the state from attribute mapping.
 * InitAddressSender fills the same fields from an address row or from general properties. One init
 * method must run before oGetShipcloudAddress or oGetDPDAddress, which cut these fields to each
 * carrier's lengths.
 */
using dorrador.TalsaLor.Sales.Shipment.DPDShipmentService;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Sales.OrderTools;
using dorrador.Sys.Tools;
using System;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipmentAddress
    {
        private string sOrderID { get; set; } = "";
        private string sOrderNumber { get; set; } = "";
        private int lAddressID { get; set; } = 0;
        private int lCustomerID { get; set; } = 0;
        private string sCustomerNumber { get; set; } = "";
        private string sName1 { get; set; } = "";
        private string sName2 { get; set; } = "";
        private string sStreet1 { get; set; } = "";
        private string sStreet2 { get; set; } = "";
        /// <summary>
        /// Both are derived from sStreet1 by the street-number helpers, after sStreet1 has its
        /// final value.
        /// </summary>
        private string sStreet1WithoutNumber { get; set; } = "";
        private string sHouseNumber { get; set; } = "";
        private string sPostalCode { get; set; } = "";
        private string sCity { get; set; } = "";
        private string sState { get; set; } = "";
        private string sCountryISO2 { get; set; } = "";
        private string sCountryISO3 { get; set; } = "";
        /// <summary>
        /// Sent to DPD as contact: the overflow of a long street, Street2, or a contact name,
        /// depending on the flags.
        /// </summary>
        private string sContact { get; set; } = "";
        private string sPhone { get; set; } = "";
        private string sMobile { get; set; } = "";
        private string sContactName { get; set; } = "";
        /// <summary>
        /// Unlike the other strings this has no initializer and stays null until an init method
        /// sets it.
        /// </summary>
        private string sCompany { get; set; }
        private string sEmail { get; set; } = "";
        /// <summary>
        /// Decides between person names and company name when carrier addresses are built.
        /// </summary>
        private bool bIsPrivateAddress { get; set; } = false;
        /// <summary>
        /// True when the order has no separate shipping address (the SQL yields 1 then); this
        /// triggers the attribute lookup for the state.
        /// </summary>
        private bool bIsOrderAddress { get; set; } = false;

        /// <summary>
        /// Die entsprechende Adresse aus der Datenbank mit dem übergebenen Key holen und Daten der Addresse mappen.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="OrderID"></param>
        public void InitAddress(ClientInfo oClientInfo, string OrderID)
        {
            // The overloads pass 0 for the flags they lack, so both contact-street modes stay off.
            InitAddress(oClientInfo, OrderID, 0, 0);
        }

        public void InitAddress(ClientInfo oClientInfo, string OrderID, int lUseContactStreet)
        {
            InitAddress(oClientInfo, OrderID, lUseContactStreet, 0);
        }

        /// <summary>
        /// Any exception, such as a missing row or a CustomerID that int.Parse rejects, is logged
        /// via bWriteCarrierErrorLog and swallowed. The fields set before it keep their new values
        /// and the rest keep their previous ones.
        /// </summary>
        public void InitAddress(ClientInfo oClientInfo, string OrderID, int lUseContactStreet = 0, int lUseContactStreet2 = 0)
        {
            try
            {
                sOrderID = OrderID;
                string Fields = msGetFields();
                string Tables = msGetTables();
                string Clause = msGetClause(sOrderID);
                // Values are read from the recordset's current record.
                Recordset oRS = DataMethods.grsGetDBRecordsetCache(oClientInfo,
                                                                    Fields,
                                                                    Tables,
                                                                    Clause,
                                                                    "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                sOrderNumber = oRS.Fields["OrderNumber"].ToString();
                lAddressID = oRS["AddressID"].lValue;
                bIsOrderAddress = oRS["IsOrderAddress"].bValue;
                sCustomerNumber = oRS.Fields["CustomerNumber"].ToString();
                bIsPrivateAddress = oRS["IsPrivateAddress"].bValue;
                sName1 = oRS.Fields["Name1"].ToString();
                sName2 = oRS.Fields["Name2"].ToString();
                sContactName = oRS.Fields["ContactName"].ToString();
                
                // CompanyName is SAName1 when a shipping address exists, the order's Name1 for a
                // non-private customer address, and empty otherwise.
                sCompany = oRS.Fields["CompanyName"].ToString();

                // With neither a second name nor a company, the names come from the customer's
                // address row, swapped: AddressName2 goes into sName1 and AddressName1 into
                // sName2.
                if (sName2.bIsNullOrEmpty() && sCompany.bIsNullOrEmpty() )
                {
                    sName1 = oRS["AddressName2"].sValue;
                    sName2 = oRS["AddressName1"].sValue;
                }


                sStreet1 = oRS.Fields["Street1"].ToString();
                sStreet2 = oRS.Fields["Street2"].ToString();
                
                sPostalCode = oRS.Fields["PostalCode"].ToString();
                sCity = oRS.Fields["City"].ToString();
                sState = oRS.Fields["StateCode"].ToString();
                sCountryISO2 = oRS.Fields["CountryISO2"].ToString();
                sCountryISO3 = oRS.Fields["CountryISO3"].ToString();

                // Four cases set sContact, and the first match wins. With lUseContactStreet2 set
                // and Street2 present, Street2 (up to 35 characters) becomes the contact whatever
                // Street1's length. With lUseContactStreet set and a 40-character Street1,
                // sStreet1 keeps characters 1 to 35 and sContact gets the last 5.
                if (lUseContactStreet2 != 0 && oRS.Fields["Street2"].ToString().Length > 0)
                {
                    sStreet1 = oRS.Fields["Street1"].ToString().gsLeft(35);
                    sContact = oRS.Fields["Street2"].ToString().gsLeft(35);
                }
                else if (lUseContactStreet != 0 && oRS.Fields["Street1"].ToString().Length > 35)
                {
                    sStreet1 = oRS.Fields["Street1"].ToString().gsLeft(35);
                    sContact = oRS.Fields["Street1"].ToString().Substring(35);
                }
                else if (lUseContactStreet != 0 && oRS.Fields["Street1"].ToString().Length < 36 && oRS.Fields["Street2"].ToString().Length > 0)
                {
                    sStreet1 = oRS.Fields["Street1"].ToString();
                    sContact = oRS.Fields["Street2"].ToString().gsLeft(35);
                }
                else
                {
                    // Without either flag, the contact name is kept only when it differs from
                    // "Name1 Name2", so a person's name is not repeated as contact.
                    if ((sName1 + ' ' + sName2).Trim() != oRS.Fields["ContactName"].ToString().Trim())
                    {
                        sContact = oRS.Fields["ContactName"].ToString();
                    }
                    else
                    {
                        sContact = "";
                    }

                }
                // Phone is the first non-null of contact phone, contact mobile, customer phone,
                // customer mobile and prospect phone, as the COALESCE in msGetFields orders them.
                sPhone = oRS.Fields["Phone"].ToString();
                sEmail = oRS.Fields["Email"].ToString();
                // Throws when CustomerID is empty or not a whole number; the catch then ends
                // initialisation here, before the street split.
                lCustomerID = int.Parse(oRS.Fields["CustomerID"].ToString());

                // Runs after sStreet1 may have been cut to 35 characters, so the split sees the
                // shortened street.
                sHouseNumber = msGetStreetNumber(oClientInfo, sStreet1);
                sStreet1WithoutNumber = msGetStreetWithoutNumber(oClientInfo, sStreet1);
                // Only orders without a separate shipping address get the attribute lookup.
                if (bIsOrderAddress)
                {
                    mMapAddressAttributes(oClientInfo);
                }
            }
            catch (Exception e)
            {
                Tools.bWriteCarrierErrorLog(oClientInfo, OrderID, e.Message.ToString(), "ERROR", "");
            }
        }

        /// <summary>
        /// Walks every mapping row with a non-empty attribute name. For the "State" field it reads
        /// column Attr_ plus the attribute name from the address's attribute values, but only while
        /// sState is still empty. The first mapping row that yields a value therefore wins.
        /// lAddressID must already be set.
        /// </summary>
        private void mMapAddressAttributes(ClientInfo oClientInfo)
        {
            Recordset oRSMapping = DataMethods.grsGetDBRecordset(oClientInfo, "ShipcloudFieldName,ShipcloudAttributeName", "tdShipmentCarrierShipcloudAttrMapping", "ShipcloudAttributeName <> ''", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!oRSMapping.EOF)
            {
                string sFieldName = oRSMapping["ShipcloudFieldName"].sValue;
                string sAttributName = oRSMapping["ShipcloudAttributeName"].sValue;

                if (sFieldName == "State" && sState.bIsNullOrEmpty())
                {
                    sState = DataMethods.gsGetDBValue(oClientInfo,
                                                      "Attr_" + sAttributName,
                                                      "tdAttributeValues",
                                                      "EntityID = 1000 AND RecordID=" + lAddressID.ToString(),
                                                      "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                oRSMapping.MoveNext();
            }

            oRSMapping.Close();

        }

        /// <summary>
        /// A positive lSenderAddressID reads that tdAddresses row. Otherwise the current division's
        /// general properties are used. sName1 and sName2 are set only in the first case.
        /// </summary>
        public void InitAddressSender(ClientInfo oClientInfo, int lSenderAddressID = 0, int lUseContactStreet = 0)
        {
            if (lSenderAddressID > 0)
            {
                Recordset rs = DataMethods.grsGetDBRecordsetCache(oClientInfo, "*", "tdAddresses", "AddressID=" + lSenderAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                sStreet1 = rs["Street"].sValue;
                // The split is the reverse of InitAddress: the first 35 characters become the
                // contact and the remainder the street. For example, a 50-character street gives a
                // 35-character contact and a 15-character street.
                if (lUseContactStreet != 0 && rs.Fields["Street"].ToString().Length > 35)
                {
                    sContact = rs.Fields["Street"].ToString().gsLeft(35);
                    sStreet1 = rs.Fields["Street"].ToString().Substring(35);
                }
                else
                {
                    sContact = rs.Fields["ContactName"].ToString();

                }
                sCountryISO2 = rs["Country"].sValue;
                sPostalCode = rs["PostalCode"].sValue;
                sCity = rs["City"].sValue;
                sPhone = rs["PhoneNr"].sValue;
                sMobile = rs["MobilePhone"].sValue;
                sStreet1WithoutNumber = msGetStreetWithoutNumber(oClientInfo, sStreet1);
                sHouseNumber = msGetStreetNumber(oClientInfo, sStreet1);
                sName1 = rs["Name1"].sValue;
                sName2 = rs["Name2"].sValue;
                // sCompany repeats Name1 for the carriers' company fields.
                sCompany =rs["Name1"].sValue;
            }
            else
            {

                DynamicObject oProps = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
                if (oProps.get_sProp("Street", "") == "")
                {
                    // Division 0 is the fallback when the division's properties carry no street.
                    oProps = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, 0);
                }
                sStreet1 = oProps.get_sProp("Street", "");
                if (lUseContactStreet != 0 && sStreet1.Length > 35)
                {
                    sContact = sStreet1.ToString().gsLeft(35);
                    sStreet1 = sStreet1.Substring(35);
                }


                sCountryISO2 = oProps.get_sProp("Country", "");
                sPostalCode = oProps.get_sProp("PostalCode", "");
                sCity = oProps.get_sProp("City", "");
                sPhone = oProps.get_sProp("PhoneNr", "");
                sMobile = oProps.get_sProp("MobilePhone", "");
                sStreet1WithoutNumber = msGetStreetWithoutNumber(oClientInfo, sStreet1);
                sHouseNumber = msGetStreetNumber(oClientInfo, sStreet1);
                // DatabaseDesc serves as sender company; the name fields keep whatever they held
                // before.
                sCompany = oProps.get_sProp("DatabaseDesc", "");
            }
        }


        /// <summary>
        /// Collects the house number. It starts at the first character IsNumeric accepts, takes
        /// every following non-space character, and returns at the first space after that. For
        /// example, "Hauptstr. 12a Hof" gives "12a" and "Am Markt" gives an empty string.
        /// </summary>
        private string msGetStreetNumber(ClientInfo oClientInfo, string sStreet)
        {
            string sResult = "";
            bool bStartHouseNumber = false;
            foreach (char sBuchstabe in sStreet)
            {
                if (DataTypeFunctions.IsNumeric(sBuchstabe) || (bStartHouseNumber == true && sBuchstabe.ToString() != " "))
                {
                    sResult = sResult + sBuchstabe.ToString();
                    bStartHouseNumber = true;
                }

                if (bStartHouseNumber == true && sBuchstabe.ToString() == " ") { return sResult; }
            }

            return sResult;
        }

        /// <summary>
        /// Removes every occurrence of the house number from the street and trims, so "Hauptstr.
        /// 12a" becomes "Hauptstr.". A street without a number comes back unchanged.
        /// </summary>
        private string msGetStreetWithoutNumber(ClientInfo oClientInfo, string sStreet)
        {
            string sResult = "";
            string sNR = "";
            sNR = msGetStreetNumber(oClientInfo, sStreet);
            if (DataTypeFunctions.IsNull(sNR) || sNR.ToString() == "")
            {
                return sStreet;
            }
            else
            {
                sResult = sStreet.Replace(sNR, "").Trim();
                return sResult;
            }
        }


        /// <summary>
        /// Without an employee, the stored names are used as they are.
        /// </summary>
        public ShipcloudAddress oGetShipcloudAddress(ClientInfo oClientInfo)
        {
            return oGetShipcloudAddress(oClientInfo, 0);
        }

        /// <summary>
        /// A non-zero lEmployeeID replaces sName1 and sName2 with the employee's address names,
        /// swapped (Name2 first), and these values stay in the fields for later calls. Returns null
        /// when street, postal code and city are all empty.
        /// </summary>
        public ShipcloudAddress oGetShipcloudAddress(ClientInfo oClientInfo, int lEmployeeID)
        {
            // The email is passed on only when check.bMatches accepts sEmail.
            RegEx check = new RegEx(@"[\w\p{L}!#$%&'*+/=?^_`{|}~-]+(\.[\w\p{L}!#$%&'*+/=?^_`{|}~-]+)*@[\w][\w\p{L}\-]*(\.[\w\p{L}\-]+)*(\.[a-z]{2,16})");

            ShipcloudAddress oShipAdd = new ShipcloudAddress();
            //EmployeeID wurde übergeben -> Absendeadresse

            if (lEmployeeID != 0)
            {
                string sEmployeeName1 = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdEmployees LEFT JOIN tdAddresses ON tdEmployees.AddressID=tdAddresses.AddressID", "EmployeeID=" + lEmployeeID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string sEmployeeName2 = DataMethods.gsGetDBValue(oClientInfo, "Name2", "tdEmployees LEFT JOIN tdAddresses ON tdEmployees.AddressID=tdAddresses.AddressID", "EmployeeID=" + lEmployeeID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sName1 = sEmployeeName2;
                sName2 = sEmployeeName1;
            }

            // Shipcloud names are cut to 25 characters. For a private address a long Name1 is
            // split: 30 characters give a 25-character first name and a 5-character last name.
            // Otherwise Name1 and Name2 become first and last name. Non-private addresses send the
            // company, with Name2 as last name, in both branches.
            if (sName1.Length > 25)
            {
                if (bIsPrivateAddress)
                {
                    oShipAdd.sFirstName = sName1.gsLeft(25);
                    oShipAdd.sLastName = sName1.Substring(25);
                }
                else
                {
                    oShipAdd.sCompany = sCompany;
                    oShipAdd.sLastName = sName2.gsLeft(25);
                }
            }
            else
            {
                if (bIsPrivateAddress)
                {
                    oShipAdd.sFirstName = sName1.gsLeft(25);
                    oShipAdd.sLastName = sName2.gsLeft(25);
                }
                else
                {
                    oShipAdd.sCompany = sCompany;
                    oShipAdd.sLastName = sName2.gsLeft(25);
                }
            }

            oShipAdd.sCity = sCity;
            oShipAdd.sState = sState;
            oShipAdd.sCountry = sCountryISO2;
            oShipAdd.sPostalCode = sPostalCode;
            // Shipcloud receives street and house number separately, as split by the init methods.
            oShipAdd.sStreet = sStreet1WithoutNumber;
            oShipAdd.sStreetNo = sHouseNumber;
            // Falls back to the mobile number when no phone is set; InitAddress does not set
            // sMobile, so only sender data carries one there.
            oShipAdd.sPhone = sPhone.bIsNullOrEmpty() ? sMobile : sPhone;
            // Keeps only the first entry of a semicolon-separated list within the first 100
            // characters, so two addresses joined by ';' give only the first.
            if (check.bMatches(sEmail)) { oShipAdd.sEmail = sEmail.gsLeft(100).Split(new char[] { ';' })[0]; }
            else { oShipAdd.sEmail = null; }

            // An address with no street, postal code or city counts as absent and is returned as
            // null.
            if (oShipAdd.sStreet.bIsNullOrEmpty() && oShipAdd.sPostalCode.bIsNullOrEmpty() && oShipAdd.sCity.bIsNullOrEmpty())
            {
                oShipAdd = null;
            }

            return oShipAdd;
        }

        /// <summary>
        /// Builds the DPD address with these limits: 35 characters for names, contact and street, 2
        /// for state and country, 9 for zip, 50 for city, 17 for customer number and 30 for phones.
        /// Unlike Shipcloud, street is the full sStreet1 including the house number, and
        /// customerNumber is the numeric lCustomerID.
        /// </summary>
        public addressWithType oGetDPDAddress(ClientInfo oClientInfo, int lUseName2 = 0)
        {
            RegEx check = new RegEx(@"[\w\p{L}!#$%&'*+/=?^_`{|}~-]+(\.[\w\p{L}!#$%&'*+/=?^_`{|}~-]+)*@[\w][\w\p{L}\-]*(\.[\w\p{L}\-]+)*(\.[a-z]{2,16})");
            addressWithType DPDAdr = new addressWithType();

            // For company addresses with lUseName2 set, name2 is sName2. Otherwise a company
            // longer than 35 characters continues in name2; the else below rewrites only name1, so
            // the overflow set here survives. A shorter company leaves name2 unset.
            if (sCompany.bIsNotNullOrEmpty() && !bIsPrivateAddress)
            {
                if (sCompany.Length > 35 && lUseName2 == 0)
                {
                    DPDAdr.name1 = sCompany.gsLeft(35);
                    DPDAdr.name2 = sCompany.Substring(35);
                }
                if (lUseName2 != 0)
                {
                    DPDAdr.name1 = sCompany.gsLeft(35);
                    DPDAdr.name2 = sName2.gsLeft(35);
                }
                else
                {
                    DPDAdr.name1 = sCompany.gsLeft(35);
                }

            }
            else
            {
                // For private or company-less addresses with lUseName2 at 0, a Name1 longer than
                // 35 characters is split across name1 and name2: 40 characters give 35 and 5.
                // Otherwise name1 and name2 are Name1 and Name2 cut to 35.
                if (sName1.Length > 35 && lUseName2 == 0)
                {
                    DPDAdr.name1 = sName1.gsLeft(35);
                    DPDAdr.name2 = sName1.Substring(35);
                }
                else
                {
                    DPDAdr.name1 = sName1.gsLeft(35);
                    DPDAdr.name2 = sName2.gsLeft(35);
                }
            }

            DPDAdr.contact = sContact.gsLeft(35);
            DPDAdr.street = sStreet1.gsLeft(35);
            // An empty state leaves the DPD state field unset.
            if (sState.Length > 0)
            {
                DPDAdr.state = sState.gsLeft(2);
            }

            DPDAdr.country = sCountryISO2.gsLeft(2);
            DPDAdr.zipCode = sPostalCode.gsLeft(9);
            DPDAdr.city = sCity.gsLeft(50);
            DPDAdr.customerNumber = lCustomerID.ToString().gsLeft(17);
            DPDAdr.phone = sPhone.gsLeft(30);
            DPDAdr.mobile = sMobile.gsLeft(30);
            // Same email rule as for Shipcloud.
            if (check.bMatches(sEmail)) { DPDAdr.email = sEmail.gsLeft(100).Split(new char[] { ';' })[0]; }
            else { DPDAdr.email = null; }

            return DPDAdr;
        }


        /// <summary>
        /// A non-numeric sOrderID fails TryParse and yields OrderID = 0; only the parsed integer
        /// enters the SQL text.
        /// </summary>
        private string msGetClause(string sOrderID)
        {
            int lOrderID;
            int.TryParse(sOrderID, out lOrderID);
            string sClause = "tdSalesOrders.OrderID = " + lOrderID.ToString();

            return sClause;
        }

        /// <summary>
        /// Joins the order with its separate shipping address, contact, customer address
        /// (tdAddresses) and prospect address (a2). The country joined is SACountry when the
        /// shipping address has a name, otherwise the order's own country, matching the CASE tests
        /// in msGetFields.
        /// </summary>
        private string msGetTables()
        {
            FastString sTable = new FastString();

            sTable.bAppend("tdSalesOrders WITH(NOLOCK)");
            sTable.bAppend(" LEFT JOIN tdSalesOrderAddresses ON tdSalesOrders.OrderID = tdSalesOrderAddresses.OrderID");
            sTable.bAppend(" LEFT JOIN tdContacts ON tdContacts.ContactID = tdSalesOrders.ContactID");
            sTable.bAppend(" LEFT JOIN(tdCustomers INNER JOIN tdAddresses ON tdAddresses.AddressID = tdCustomers.AddressID) ON tdCustomers.CustomerID = tdSalesOrders.CustomerID");
            sTable.bAppend(" LEFT JOIN(tdProspects INNER JOIN tdAddresses a2 ON a2.AddressID = tdProspects.AddressID) ON tdProspects.ProspectID = tdSalesOrders.ProspectID");
            sTable.bAppend(" LEFT JOIN tdCountries ON tdCountries.CountryID =");
            sTable.bAppend(" (SELECT CASE WHEN SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)  THEN SACountry ELSE tdSalesOrders.Country END)");

            return sTable.sString;
        }

        /// <summary>
        /// Each address column repeats one test: if the order's shipping address has SAName1 or
        /// SAName2, the SA column is used, otherwise the order's own column. IsOrderAddress is 0 in
        /// the first case and 1 in the second. The aliases are the names InitAddress reads.
        /// </summary>
        private string msGetFields()
        {
            FastString sField = new FastString();

            sField.bAppend("tdSalesOrders.OrderNumber,");
            sField.bAppend("tdSalesOrders.AddressID,");
            sField.bAppend("tdSalesOrders.CustomerID,");
            sField.bAppend("tdSalesOrders.CustomerNumber,");
            sField.bAppend("CASE WHEN ((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL))\t\tTHEN 0 ELSE 1 END as IsOrderAddress, ");

            // Email prefers the contact, then the customer address, then the prospect address, and
            // falls back to an empty string.
            sField.bAppend("COALESCE(tdContacts.Email, tdAddresses.Email,a2.Email, '') as Email,");
            sField.bAppend("COALESCE(tdContacts.PhoneNr,tdContacts.MobilePhone, tdAddresses.PhoneNr,tdAddresses.MobilePhone, a2.PhoneNr) AS Phone,");

            sField.bAppend("CASE WHEN ((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL))\t\tTHEN ISNULL(tdSalesOrderAddresses.SAName1,'') WHEN (tdAddresses.IsPrivateAddress = 0) THEN ISNULL(tdSalesOrders.Name1, '') ELSE '' END as CompanyName, ");

            // For a non-private customer without a shipping address, Name1 and Name2 prefer the
            // contact's first and last name over the order's names, while CompanyName takes the
            // order's Name1.
            sField.bAppend("CASE WHEN((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)) THEN ISNULL(tdSalesOrderAddresses.SAName1, '') WHEN (tdAddresses.IsPrivateAddress = 0) THEN COALESCE(tdContacts.FirstName,tdSalesOrders.Name1, '') ELSE ISNULL(tdSalesOrders.Name1, '') END AS Name1,");
            sField.bAppend("CASE WHEN((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)) THEN ISNULL(tdSalesOrderAddresses.SAName2, '') WHEN (tdAddresses.IsPrivateAddress = 0) THEN COALESCE(tdContacts.LastName,tdSalesOrders.Name2, '') ELSE ISNULL(tdSalesOrders.Name2, '') END AS Name2,");

            sField.bAppend("tdAddresses.Name1 AS AddressName1,");
            sField.bAppend("tdAddresses.Name2 AS AddressName2,");

            sField.bAppend("CASE WHEN((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)) THEN ISNULL(tdSalesOrderAddresses.SAStreet, '') ELSE ISNULL(tdSalesOrders.Street, '') END AS Street1,");
            sField.bAppend("CASE WHEN((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)) THEN ISNULL(tdSalesOrderAddresses.SAStreet2, '') ELSE ISNULL(tdSalesOrders.Street2, '') END AS Street2,");
            sField.bAppend("CASE WHEN((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)) THEN ISNULL(tdSalesOrderAddresses.SAPostalCode, '') ELSE ISNULL(tdSalesOrders.PostalCode, '') END AS PostalCode, ");
            // StateCode is always empty here, so sState can only come from the attribute mapping.
            sField.bAppend("'' as StateCode,"); //StateCode gibt es im Standard nicht
            sField.bAppend("CASE WHEN((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)) THEN ISNULL(tdSalesOrderAddresses.SACity, '') ELSE ISNULL(tdSalesOrders.City, '') END AS City,");

            sField.bAppend("CASE WHEN((tdSalesOrderAddresses.SAName1 <> '' AND tdSalesOrderAddresses.SAName1 IS NOT NULL) OR(tdSalesOrderAddresses.SAName2 <> '' AND tdSalesOrderAddresses.SAName2 IS NOT NULL)) THEN ISNULL(tdSalesOrderAddresses.SAContactName, '') ELSE ISNULL(tdSalesOrders.ContactName, '') END AS ContactName, ");

            sField.bAppend("ISNULL(tdCountries.CountryISO3, '') AS CountryISO3,");
            sField.bAppend("ISNULL(tdCountries.IntraCountry, '') AS CountryISO2,");
            sField.bAppend("tdAddresses.IsPrivateAddress");

            return sField.sString;
        }
    }
}
