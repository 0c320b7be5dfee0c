/*
 * Sends user and hosting requests to a partner through BusinessLinks.gbSendPartnerMethod, using a
 * partner ID read from the tsSettings entry SaaSPartnerID. The public methods build an XML payload
 * and call one named partner method: CheckUserName, CreateUser, TransferUserData or UpdateHosting.
 * The private msGetXML helpers assemble those payloads as text from client database rows. When a
 * second ClientInfo is given, they also read tdHosting and related rows through it. Every path
 * first looks up the partner ID and stops with a logged event if it is 0; a failed send passes
 * back the partner's answer prefixed with ERROR.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ASPRegistration
{
    public class Hosting
    {
        /// <summary>
        /// Asks the partner whether sUserName can be used. On success sResponse gets the partner's
        /// raw answer; on failure it gets "ERROR: " plus that answer. The return value only tells
        /// whether the send worked, not what the partner answered. A missing partner ID returns
        /// false with its own error text and never contacts the partner.
        /// </summary>
        public static bool bCheckUserName(ClientInfo oClientInfo, string sUserName, ref string sResponse)
        {
            int lPartnerID;
            string sXML;
            string sResponseBase = "";
            bool bHosting = true; // if using as basis: false!

            // A result of 0 is taken as a missing setting; 0 is also the fallback value passed to
            // the lookup.
            lPartnerID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSPartnerID"),
                                                  0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lPartnerID == 0)
            {
                sResponse = "ERROR: Entry 'SaaSPartnerID' in tsSettings does not exists!";
                oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
                return false;
            }
            sXML = msGetXMLUserName(sUserName, bHosting);
            // Both branches log the response, but only the failing branch adds the sent XML to the
            // log.
            if (Sys.Main.BusinessLinks.gbSendPartnerMethod(oClientInfo, lPartnerID, "CheckUserName", sXML, 0, 0, ref sResponseBase))
            {
                sResponse = sResponseBase;
                oClientInfo.LogSysEvent("bCheckUserNameResp:" + sResponse);
                return true;
            }
            else
            {
                sResponse = "ERROR: " + sResponseBase;
                oClientInfo.LogSysEvent("bCheckUserNameResp:" + sResponse + " XML:" + sXML);
                return false;
            }
        }

        /// <summary>
        /// Reduces the check to yes or no: true only when the partner's answer is exactly "OK". A
        /// failed send yields "ERROR: ..." and any other partner text also gives false, so callers
        /// can't tell a rejected name from a failed call.
        /// </summary>
        public static bool bCheckUserName(ClientInfo oClientInfo, string sUserName)
        {
            string sResponse = "";
            Hosting.bCheckUserName(oClientInfo, sUserName, ref sResponse);
            if (sResponse == "OK")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Forwards sXML, built by the caller, unchanged as the CreateUser request and returns the
        /// partner's answer as is on success. A missing partner ID returns "ERROR" alone, while a
        /// failed send returns "ERROR:" plus the partner text, so the two failure shapes differ.
        /// </summary>
        public static string sCreateUser(ClientInfo oClientInfo, string sXML)
        {
            int lPartnerID;
            string sResponse = "";

            lPartnerID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSPartnerID"),
                                                  0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lPartnerID == 0)
            {
                oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
                return "ERROR";
            }
            if (Sys.Main.BusinessLinks.gbSendPartnerMethod(oClientInfo, lPartnerID, "CreateUser", sXML, 0, 0, ref sResponse))
            {
                return sResponse;
            }
            else
            {
                oClientInfo.LogSysEvent("CreateUser:" + sXML);
                return "ERROR:" + sResponse;
            }
        }

        /// <summary>
        /// Builds the CheckUserName payload, writing bHosting with bool.ToString so it appears as
        /// True or False. For example, user name abc gives
        /// &lt;Params&gt;&lt;UserData&gt;&lt;UserName&gt;abc&lt;/UserName&gt;&lt;/UserData&gt;&lt;Options&gt;&lt;Hosting&gt;True&lt;/Hosting&gt;&lt;/Options&gt;&lt;/Params&gt;.
        /// </summary>
        private static string msGetXMLUserName(string sUserName, bool bHosting)
        {
            string sXML;

            sXML = "<Params><UserData><UserName>" + sUserName + "</UserName></UserData><Options><Hosting>" + bHosting.ToString() +
                   "</Hosting></Options></Params>";

            return sXML;
        }

        /// <summary>
        /// Sends the user's rows to the partner as TransferUserData. The partner ID and the user
        /// rows come from oClientInfo, but the send goes through oClientHosting. sResponse is
        /// written only after the partner ID check, so an early false leaves it as the caller
        /// passed it.
        /// </summary>
        public static bool bCreateUserData(ClientInfo oClientInfo, ClientInfo oClientHosting, string sUserName, ref string sResponse)
        {
            int lPartnerID;
            string sXML;
            string sResponseBase = "";

            lPartnerID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSPartnerID"),
                                                  0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lPartnerID == 0)
            {
                oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
                return false;
            }
            sXML = msGetXMLUserData(oClientInfo, oClientHosting, sUserName);
            if (Sys.Main.BusinessLinks.gbSendPartnerMethod(oClientHosting, lPartnerID, "TransferUserData", sXML, 0, 0, ref sResponseBase))
            {
                sResponse = sResponseBase;
                return true;
            }
            else
            {
                sResponse = "ERROR:" + sResponseBase;
                oClientInfo.LogSysEvent("TransferUserData:" + sXML);
                return false;
            }
        }

        /// <summary>
        /// Serialises the tsUsers row for sUserName, plus the tsUserDatabases and tsUserEditions
        /// rows whose UserName column holds that user's initials rather than the user name. Each
        /// table becomes its own element built by gsRecord2Xml. A tdHosting element is added only
        /// when oClientHosting is given and a row with the stored HostingID exists.
        /// </summary>
        private static string msGetXMLUserData(ClientInfo oClientInfo, ClientInfo oClientHosting, string sUserName)
        {
            string sXML;
            Recordset rs;
            string sUserInitials;
            int lHostingID;

            // HostingID is a property stored in tdGeneralProperties at FiscalYear 0 and DivisionNr
            // 0; a missing entry gives the fallback 0.
            lHostingID = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties",
                                                  "FiscalYear=0 AND DivisionNr=0 AND PropertyName='HostingID'", 0,
                                                  PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The initials, not the name, key the next two tables; an unknown user gives the empty
            // fallback, so those queries then match on empty initials.
            sUserInitials = DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tsUsers", "UserName=" + DataTools.gsStr2Sql(sUserName), "",
                                                     PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sXML = "<DlgParams>" + StringFunctions.vbCrLf() + "<tsUsers>" + StringFunctions.vbCrLf();
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsUsers", "UserName=" + DataTools.gsStr2Sql(sUserName), "", "",
                                               PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sXML = sXML + DataTools.gsRecord2Xml(rs, true);
            // Each recordset is closed before rs is reused for the next table.
            rs.Close();
            sXML = sXML + "</tsUsers>" + StringFunctions.vbCrLf();

            sXML = sXML + "<DlgParams>" + StringFunctions.vbCrLf() + "<tsUserDatabases>" + StringFunctions.vbCrLf();
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsUserDatabases", "UserName=" + DataTools.gsStr2Sql(sUserInitials), "", "",
                                               PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sXML = sXML + DataTools.gsRecord2Xml(rs, true);
            rs.Close();
            sXML = sXML + "</tsUserDatabases>" + StringFunctions.vbCrLf();

            sXML = sXML + "<DlgParams>" + StringFunctions.vbCrLf() + "<tsUserEditions>" + StringFunctions.vbCrLf();
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsUserEditions", "UserName=" + DataTools.gsStr2Sql(sUserInitials), "", "",
                                               PublicEnums.wfEnumDataSources.wfDataSourceClient); 
            sXML = sXML + DataTools.gsRecord2Xml(rs, true);
            rs.Close();
            sXML = sXML + "</tsUserEditions>" + StringFunctions.vbCrLf();

            if (oClientHosting != null)
            {
                if (DataMethods.gbDBExists(oClientInfo, "HostingID", "tdHosting", "HostingID=" + lHostingID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<DlgParams>" + StringFunctions.vbCrLf() + "<tdHosting>" + StringFunctions.vbCrLf();
                    // This row is read through oClientHosting, so it comes from that client's data
                    // source, not from oClientInfo.
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdHosting", "HostingID=" + lHostingID.ToString(), "",
                                                       "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdHosting>" + StringFunctions.vbCrLf();
                }
            }

            sXML = sXML + "</DlgParams>" + StringFunctions.vbCrLf();

            return sXML;
        }

        /// <summary>
        /// Same as the overload below, for callers that don't need the partner's answer text.
        /// </summary>
        public static bool bUpdateHostingData(ClientInfo oClientInfo, ClientInfo oClientHosting, string sMethod)
        {
            string sResponse = "";
            return Hosting.bUpdateHostingData(oClientInfo, oClientHosting, sMethod, ref sResponse);

        }

        /// <summary>
        /// Sends one UpdateHosting request whose payload carries sMethod inside Method/MethodName,
        /// followed by the hosting and package data. Like bCreateUserData, it reads the partner ID
        /// from oClientInfo but sends through oClientHosting. An early false from a missing partner
        /// ID leaves sResponse unchanged.
        /// </summary>
        public static bool bUpdateHostingData(ClientInfo oClientInfo, ClientInfo oClientHosting, string sMethod, ref string sResponse)
        {
            int lPartnerID;
            string sXML;
            string sResponseBase = "";

            lPartnerID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("SaaSPartnerID"),
                                                  0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lPartnerID == 0)
            {
                oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
                return false;
            }
            // Payload order is the Method element, then msGetXMLHostingData's tables, then
            // PackageData, all inside one DlgParams element. Both helpers run their queries here,
            // before anything is sent.
            sXML = "<DlgParams>" + StringFunctions.vbCrLf() +
                   "<Method>" + StringFunctions.vbCrLf() +
                   "<MethodName>" + sMethod + "</MethodName>" + StringFunctions.vbCrLf() + "</Method>" + StringFunctions.vbCrLf() +
                   Hosting.msGetXMLHostingData(oClientInfo, oClientHosting) +
                   Hosting.msGetXMLPackageData(oClientInfo) +
                   "</DlgParams>" + StringFunctions.vbCrLf();
            if (Sys.Main.BusinessLinks.gbSendPartnerMethod(oClientHosting, lPartnerID, "UpdateHosting", sXML, 0, 0, ref sResponseBase))
            {
                sResponse = sResponseBase;
                return true;
            }
            else
            {
                sResponse = "ERROR:" + sResponseBase;
                oClientInfo.LogSysEvent("UpdateHosting:" + sXML);
                return false;
            }
        }


        /// <summary>
        /// Returns every general property of FiscalYear 0 and DivisionNr 0 as one element. When
        /// oClientHosting is given, it then follows a chain of IDs in that client's data. HostingID
        /// leads to the tdHosting row's LeadID, and LeadID to the lead's AddressID. AddressID then
        /// selects the address, contacts, customers, leads and prospects sharing it, plus business
        /// links whose InternalLeadID is the lead. Each table element appears only if a matching
        /// row exists.
        /// </summary>
        private static string msGetXMLHostingData(ClientInfo oClientInfo, ClientInfo oClientHosting)
        {
            string sXML;
            Recordset rs;
            int lHostingID;

            lHostingID = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties",
                                                  "FiscalYear=0 AND DivisionNr=0 AND PropertyName='HostingID'", 0,
                                                  PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sXML = "<tdGeneralProperties>" + StringFunctions.vbCrLf();
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "PropertyName,PropertyValue", "tdGeneralProperties",
                                               "FiscalYear=0 AND DivisionNr=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Unlike the other sections, this one uses gsRecordset2Xml over the PropertyName and
            // PropertyValue pairs.
            sXML = sXML + DataTools.gsRecordset2Xml(rs, true);
            rs.Close();
            sXML = sXML + "</tdGeneralProperties>" + StringFunctions.vbCrLf();

            if (oClientHosting != null)
            {
                if (DataMethods.gbDBExists(oClientHosting, "HostingID", "tdHosting", "HostingID=" + lHostingID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<tdHosting>" + StringFunctions.vbCrLf();
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdHosting", "HostingID=" + lHostingID.ToString(), "", "",
                                                       PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdHosting>" + StringFunctions.vbCrLf();
                }

                // A missing hosting row or lead makes these lookups return the fallback 0, so
                // later sections are then added only if rows with ID 0 exist.
                int lLeadID = DataMethods.glGetDBValue(oClientHosting, "LeadID", "tdHosting", "HostingID=" + lHostingID.ToString(),
                                                       0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                int lAddressID = DataMethods.glGetDBValue(oClientHosting, "AddressID", "tdLeads", "LeadID=" + lLeadID.ToString(),
                                                          0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (DataMethods.gbDBExists(oClientHosting, "AddressID", "tdAddresses", "AddressID=" + lAddressID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<tdAddresses>" + StringFunctions.vbCrLf();
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdAddresses", "AddressID=" + lAddressID.ToString(), "","",
                                                       PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdAddresses>" + StringFunctions.vbCrLf();
                }
                if (DataMethods.gbDBExists(oClientHosting, "ContactID", "tdContacts", "AddressID=" + lAddressID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<tdContacts>" + StringFunctions.vbCrLf();
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdContacts", "AddressID=" + lAddressID.ToString(), "", "",
                                                       PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdContacts>" + StringFunctions.vbCrLf();
                }

                if (DataMethods.gbDBExists(oClientHosting, "CustomerID", "tdCustomers", "AddressID=" + lAddressID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<tdCustomers>" + StringFunctions.vbCrLf();
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdCustomers", "AddressID=" + lAddressID.ToString(), "", "",
                                                       PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdCustomers>" + StringFunctions.vbCrLf();
                }

                if (DataMethods.gbDBExists(oClientHosting, "LeadID", "tdLeads", "AddressID=" + lAddressID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<tdLeads>" + StringFunctions.vbCrLf();
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdLeads", "AddressID=" + lAddressID.ToString(), "", "",
                                                       PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdLeads>" + StringFunctions.vbCrLf();
                }

                // This section is keyed by the lead ID rather than the address ID, so it can
                // appear even when no address was found for the lead.
                if (DataMethods.gbDBExists(oClientHosting, "InternalLeadID", "tdLeadBusinessLinks", "InternalLeadID=" + lLeadID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<tdLeadBusinessLinks>" + StringFunctions.vbCrLf();
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdLeadBusinessLinks", "InternalLeadID=" + lLeadID.ToString(), "", "",
                                                       PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdLeadBusinessLinks>" + StringFunctions.vbCrLf();
                }

                if (DataMethods.gbDBExists(oClientHosting, "ProspectID", "tdProspects", "AddressID=" + lAddressID.ToString(),
                                           PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sXML = sXML + "<tdProspects>" + StringFunctions.vbCrLf();
                    rs = DataMethods.grsGetDBRecordset(oClientHosting, "*", "tdProspects", "AddressID=" + lAddressID.ToString(), "", "",
                                                       PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    sXML = sXML + DataTools.gsRecord2Xml(rs, true);
                    rs.Close();
                    sXML = sXML + "</tdProspects>" + StringFunctions.vbCrLf();
                }
            }

            return sXML;
        }

        /// <summary>
        /// Reads PackageID and the four user-count columns for the client's current database from
        /// tsDatabases, one lookup per column. It wraps them in a PackageData element together with
        /// the name from gsGetPackageName. A database missing from tsDatabases yields 0 for every
        /// value, for example &lt;PackageID&gt;0&lt;/PackageID&gt; through
        /// &lt;UserCount10&gt;0&lt;/UserCount10&gt;.
        /// </summary>
        private static string msGetXMLPackageData(ClientInfo oClientInfo)
        {
            string sXML;
            int lHostingID = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties",
                                                      "FiscalYear=0 AND DivisionNr=0 AND PropertyName='HostingID'", 0,
                                                      PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lPackageID, lUserCount1, lUserCount3, lUserCount5, lUserCount10;
            string sUserName = oClientInfo.oClientProperties.sCurrentUser;
            // get_sCurrentDatabase(false) supplies the name used as the DatabaseName key for all
            // five lookups below.
            string sDBName = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            lPackageID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDBName),
                                                  0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            lUserCount1 = DataMethods.glGetDBValue(oClientInfo, "UserCount1", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDBName),
                                                   0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            lUserCount3 = DataMethods.glGetDBValue(oClientInfo, "UserCount3", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDBName),
                                                   0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            lUserCount5 = DataMethods.glGetDBValue(oClientInfo, "UserCount5", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDBName),
                                                   0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            lUserCount10 = DataMethods.glGetDBValue(oClientInfo, "UserCount10", "tsDatabases", "DatabaseName=" + DataTools.gsStr2Sql(sDBName),
                                                    0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sXML = "<PackageData><PackageID>" + lPackageID.ToString() + "</PackageID>" +
                   "<PackageName>" + ToolFunctions.gsGetPackageName(lPackageID) + "</PackageName>" +
                   "<UserCount1>" + lUserCount1.ToString() + "</UserCount1>" +
                   "<UserCount3>" + lUserCount3.ToString() + "</UserCount3>" +
                   "<UserCount5>" + lUserCount5.ToString() + "</UserCount5>" +
                   "<UserCount10>" + lUserCount10.ToString() + "</UserCount10></PackageData>";

            return sXML;
        }
    }
}
