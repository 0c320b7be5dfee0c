/*
 * Authenticates web-portal visitors and manages their portal passwords. gbLogin tries up to three
 * routes in a fixed order (system user name, business number, e-mail address), and each later
 * route runs only while the shared oLogInInfo on the PortalInfo is still not logged in. Every
 * successful login fills that same oLogInInfo with the address, contact and role IDs, stamps the
 * current tdWPLog row, and raises the WebPortal "Login" after-event. Passwords live in
 * tdCMSUsersPassword as salted SHA-256 Base64 hashes keyed by account ID and account type. Legacy
 * "<wfXML>" entries are rewritten to that hash format the first time they are read. Failed
 * attempts drive a per-account counter that can set a LockedUntil time.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.TalsaLor.Base.MailTools;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Base
{
    /// <summary>
    /// Static helpers only; all login state is kept in the caller's PortalInfo.oLogInInfo, so the
    /// methods here mutate that object rather than returning session data.
    /// </summary>
    public class LogInFunctions
    {
        private const string wfEmptyPWD = "<EMPTY PWD>";

        #region "Member Variables"
        /// <summary>
        /// Key for encoding passwords
        /// </summary>
        internal const string wfKeyPassword = "Kennwortverschluesselung";
        
        /// <summary>
        /// Prefixed to every password before hashing in msGetPWDHash; changing it makes every
        /// stored hash stop matching.
        /// </summary>
        private const string wfSaltPassword = "15M69";
        #endregion

        #region "Login-Methoden"
        /// <summary>
        /// Performs a login for the given portal info.
        /// </summary>
        public static bool gbLogin(PortalInfo oPortalInfo, string sLogin, string sPWD, LogInParams oLoginParams)
        {
            // Throwaway locals for the ref parameters, so this overload discards the error code
            // and the lock expiry that the full overload reports.
            int lTemp=0;
            DateTime dtTemp = DateTime.Now;
            return gbLogin(oPortalInfo, sLogin, sPWD, oLoginParams, ref lTemp, ref dtTemp);
        }
        

        /// <summary>
        /// Performs a login for the given portal info.
        /// </summary>
        public static bool gbLogin(PortalInfo oPortalInfo, string sLogin, string sPWD, LogInParams oLoginParams, ref int lErrorCode,
            ref DateTime dtLockedUntil)
        {
            string sUserInitials = "";
            FastRecordset oFRS;
            bool bTemp;
            int lAddressID, lUserID, lContactID, lEmployeeID, lSupplierID, lCustomerID, lRepresentativeID;
            
            // Zero means "not found" for every ID below; the lookups return 0 as their default, so
            // a route that matches nothing leaves these at 0.
            lAddressID = 0;
            lUserID = 0;
            lEmployeeID = 0;
            lRepresentativeID = 0;
            lCustomerID = 0;
            lSupplierID = 0;
            lContactID = 0;

            // Logging out first raises the Logoff event for any previous session and clears
            // bLoggedIn, which the route checks further down depend on.
            if (oPortalInfo.oLogInInfo.bLoggedIn)
                LogInFunctions.gbLogout(oPortalInfo);

            // Both login and password must be present; otherwise nothing is looked up and
            // lErrorCode stays unchanged.
            if (Extensions.bIsNullOrEmpty(sLogin) || Extensions.bIsNullOrEmpty(sPWD))
                return false;

            // Route 1: the login is a user name in the system database's tsUsers table; the user's
            // initials are the key for every later step of this route.
            if (oLoginParams.bAcceptUserName)
            {
                sUserInitials = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "UserInitials",
                    "tsUsers",
                    "InActive=0 AND UserName=" + DataTools.gsStr2Sql(sLogin), "",
                    PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                // A user counts only if tsUserDatabases grants access to the database currently
                // selected for this client; without that row the initials are cleared and route 1
                // is skipped.
                if (Extensions.bIsNotNullOrEmpty(sUserInitials))
                {
                    // Pruefe, ob der User-Access-Test mit dieser Datenbank existiert
                    bTemp = DataMethods.gbDBExists(oPortalInfo.oClientInfo, "DatabaseName",
                        "tsUserDatabases",
                        "UserID=" + DataTools.gsStr2Sql(sUserInitials) +
                        " AND DatabaseName=" + DataTools.gsStr2Sql(
                            oPortalInfo.oClientInfo.oClientProperties.get_sCurrentDatabase(false)), PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                    if (!bTemp)
                        sUserInitials = "";
                }

                if (Extensions.bIsNotNullOrEmpty(sUserInitials))
                {
                    // Password is verified by UserPwd, not by the portal hash table, and a
                    // mismatch returns false at once without trying the number or e-mail routes.
                    if (!UserPwd.gbCheckUserPwd(oPortalInfo.oClientInfo, sUserInitials, sPWD))
                        return false;

                    // The employee is found through UserAccount matching the initials; address and
                    // representative are then derived from that employee.
                    lUserID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "EmployeeID", "tdEmployees",
                        "IsDisabled=0 AND UserAccount=" +
                        DataTools.gsStr2Sql(sUserInitials), 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (lUserID != 0)
                    {
                        lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdEmployees",
                            "IsDisabled=0 AND EmployeeID=" + lUserID,
                            0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        // A representative is linked only by sharing the employee's address, so
                        // with no address (0) this normally yields 0.
                        lRepresentativeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "RepresentativeID",
                            "tdRepresentatives",
                            "InActive=0 AND AddressID=" +
                            lAddressID, 0,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    }
                    // The session is marked logged in once the password check passes, even when no
                    // enabled employee was found and all IDs stay 0.
                    oPortalInfo.oLogInInfo.bLoggedIn = true;
                    oPortalInfo.oLogInInfo.lAddressID = lAddressID;
                    oPortalInfo.oLogInInfo.lEmployeeID = lUserID;
                    oPortalInfo.oLogInInfo.lRepresentativeID = lRepresentativeID;
                }
            }

            // Route 2: the login is treated as a number and matched in a fixed order (employee,
            // representative, customer, supplier, address); bContact stops the search at the first
            // table that matches, and that record's AddressID is taken.
            if (!oPortalInfo.oLogInInfo.bLoggedIn && oLoginParams.bAcceptNumber)
            {
                bool bContact = false;
                lUserID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "EmployeeID", "tdEmployees",
                    "IsDisabled=0 AND EmployeeNumber=" +
                    DataTools.gsStr2Sql(sLogin), 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Employee match: lUserID keeps the employee ID and later becomes lEmployeeID; the
                // other role IDs stay 0.
                if (lUserID != 0)
                {
                    bContact = true;
                    lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdEmployees",
                        "IsDisabled=0 AND EmployeeID=" + lUserID, 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                if (!bContact)
                {
                    lRepresentativeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "RepresentativeID",
                        "tdRepresentatives",
                        "InActive=0 AND RepresentativeNumber=" +
                        DataTools.gsStr2Sql(sLogin), 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // Representative match: only lRepresentativeID and the address are set for
                    // this session.
                    if (lRepresentativeID != 0)
                    {
                        bContact = true;
                        lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID",
                            "tdRepresentatives",
                            "InActive=0 AND RepresentativeID=" +
                            lRepresentativeID, 0,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                }

                if (!bContact)
                {
                    lCustomerID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CustomerID",
                        "tdCustomers",
                        "InActive=0 AND CustomerNumber=" +
                        DataTools.gsStr2Sql(sLogin), 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // Customer match: this is the only case in route 2 where lCustomerID ends up
                    // non-zero.
                    if (lCustomerID != 0)
                    {
                        bContact = true;
                        lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID",
                            "tdCustomers",
                            "InActive=0 AND CustomerID=" +
                            lCustomerID, 0,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                }


                if (!bContact)
                {
                    lSupplierID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "SupplierID",
                        "tdSuppliers",
                        "InActive=0 AND SupplierNumber=" +
                        DataTools.gsStr2Sql(sLogin), 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    
                    // Supplier match: only lSupplierID and the address are set.
                    if (lSupplierID != 0)
                    {
                        bContact = true;
                        lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID",
                            "tdSuppliers",
                            "InActive=0 AND SupplierID=" +
                            lSupplierID, 0,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                }

                // Last fallback: the login is an address number, with no role ID at all.
                if (!bContact)
                {
                    lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID",
                        "tdAddresses",
                        "InActive=0 AND AddressNumber=" +
                        DataTools.gsStr2Sql(sLogin), 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (lAddressID != 0)
                    {
                        bContact = true;
                    }
                }

                // The address must be flagged CMSEntry and must have a portal account of address
                // type in tdCMSUsers; failing either clears lAddressID so the block below is
                // skipped and the login fails.
                if (lAddressID != 0)
                {
                    bTemp = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "CMSEntry", "tdAddresses",
                        "AddressID=" + lAddressID, false,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (bTemp)
                        bTemp = mbExistsPortalUser(oPortalInfo, lAddressID, false);

                    if (!bTemp)
                        lAddressID = 0;
                }

                if (lAddressID != 0)
                {
                    // An active lock aborts before the password is even checked, with lErrorCode 1
                    // and dtLockedUntil filled by gbCheckTempLog.
                    if (oLoginParams.bCheckMaxLogins)
                    {
                        if (!LogInFunctions.gbCheckTempLog(oPortalInfo, lAddressID, false, ref dtLockedUntil))
                        {
                            lErrorCode = 1;
                            return false;
                        }
                    }

                    // Wrong password: the failure counter is bumped, and lErrorCode becomes 1 only
                    // when this attempt reached the maximum and set a lock.
                    if (!LogInFunctions.gbCheckPWD(oPortalInfo, lAddressID, false, sPWD))
                    {
                        if (oLoginParams.bCheckMaxLogins)
                        {
                            if (!mbIncreaseLockCounter(oPortalInfo, lAddressID, false, oLoginParams.lCheckMaxLoginsTimeSpan,
                                oLoginParams.lMaxLoginsLockDuration, oLoginParams.lNrMaxLoginTries, ref dtLockedUntil))
                                lErrorCode = 1;
                        }

                        return false;
                    }

                    // A correct password clears the failure counter and lock so earlier misses do
                    // not count toward the next lock.
                    if (oLoginParams.bCheckMaxLogins)
                        LogInFunctions.mbResetLockCounter(oPortalInfo, lAddressID, false);

                    // Unlike route 1, every role ID is written here, including the 0s of roles
                    // that did not match.
                    oPortalInfo.oLogInInfo.bLoggedIn = true;
                    oPortalInfo.oLogInInfo.lAddressID = lAddressID;
                    oPortalInfo.oLogInInfo.lCustomerID = lCustomerID;
                    oPortalInfo.oLogInInfo.lEmployeeID = lUserID;
                    oPortalInfo.oLogInInfo.lRepresentativeID = lRepresentativeID;
                    oPortalInfo.oLogInInfo.lSupplierID = lSupplierID;
                }
            }

            // Route 3: the login is an e-mail address. Contacts are tried first, then addresses;
            // both the contact and its address must be active and carry CMSEntry -1.
            if (!oPortalInfo.oLogInInfo.bLoggedIn && oLoginParams.bAcceptEMail)
            {
                bool bFound = false;
                lContactID = 0;
                // Column 0 is the address ID and column 1 the contact ID; several contacts may
                // share the same e-mail, so each row is tried in turn.
                oFRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "a.AddressID, c.ContactID", 
                    "tdContacts c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID " ,
                    "c.InActive=0 AND c.CMSEntry=-1 " +
                    " AND a.InActive=0 AND a.CMSEntry=-1 " +
                    " AND c.EMail=" + DataTools.gsStr2Sql(sLogin), "", "",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                while (!oFRS.EOF)
                {
                    // Only contacts with a portal account of contact type are considered; other
                    // rows are skipped without touching any counter.
                    if (LogInFunctions.mbExistsPortalUser(oPortalInfo, oFRS[1].lValue, true))
                    {
                        if (oLoginParams.bCheckMaxLogins)
                        {
                            // A lock on any candidate contact ends the whole login immediately,
                            // even if a later row would have matched.
                            if (!LogInFunctions.gbCheckTempLog(oPortalInfo, oFRS[1].lValue, true, ref dtLockedUntil))
                            {
                                lErrorCode = 1;
                                return false;
                            }
                        }

                        // First contact whose password matches wins; its lock counter is reset and
                        // the loop stops, so later rows are never checked.
                        if (LogInFunctions.gbCheckPWD(oPortalInfo, oFRS[1].lValue, true, sPWD))
                        {
                            lAddressID = oFRS[0].lValue;
                            lContactID = oFRS[1].lValue;
                            bFound = true;
                            if (oLoginParams.bCheckMaxLogins)
                                LogInFunctions.mbResetLockCounter(oPortalInfo, oFRS[1].lValue, true);

                            break;
                        }
                        else
                        {
                            // A wrong password counts against this contact only; the loop then
                            // moves on, so one wrong password can raise the counters of several
                            // contacts sharing the e-mail.
                            if (oLoginParams.bCheckMaxLogins)
                            {
                                if (!mbIncreaseLockCounter(oPortalInfo, oFRS[1].lValue, true, oLoginParams.lCheckMaxLoginsTimeSpan,
                                    oLoginParams.lMaxLoginsLockDuration, oLoginParams.lNrMaxLoginTries, ref dtLockedUntil))
                                    lErrorCode = 1;
                            }
                        }
                    }
                    oFRS.MoveNext();
                }

                // The address-level search runs only if no contact matched, using the address's
                // own e-mail and an address-type portal account.
                if (!bFound)
                {
                    oFRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "a.AddressID", "tdAddresses a",
                        "a.InActive=0 AND a.CMSEntry=-1 " +
                        " AND a.EMail=" + DataTools.gsStr2Sql(sLogin), "", "",
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    while (!oFRS.EOF)
                    {
                        if (LogInFunctions.mbExistsPortalUser(oPortalInfo, oFRS[0].lValue, false))
                        {
                            if (oLoginParams.bCheckMaxLogins)
                            {
                                // As with contacts, a locked address ends the login with
                                // lErrorCode 1.
                                if (!LogInFunctions.gbCheckTempLog(oPortalInfo, oFRS[0].lValue, false, ref dtLockedUntil))
                                {
                                    lErrorCode = 1;
                                    return false;
                                }
                            }

                            if (LogInFunctions.gbCheckPWD(oPortalInfo, oFRS[0].lValue, false, sPWD))
                            {
                                lAddressID = oFRS[0].lValue;
                                bFound = true;
                                if (oLoginParams.bCheckMaxLogins)
                                    LogInFunctions.mbResetLockCounter(oPortalInfo, oFRS[0].lValue, false);

                                break;

                            }
                            else
                            {
                                // In this loop the result of mbIncreaseLockCounter is not checked,
                                // so lErrorCode is not set here even when a lock is imposed.
                                if (oLoginParams.bCheckMaxLogins)
                                    LogInFunctions.mbIncreaseLockCounter(oPortalInfo, oFRS[0].lValue, false, oLoginParams.lCheckMaxLoginsTimeSpan,
                                        oLoginParams.lMaxLoginsLockDuration, oLoginParams.lNrMaxLoginTries, ref dtLockedUntil);
                            }
                        }

                        oFRS.MoveNext();
                    }
                }

                // The candidate result is put into a DynamicObject so the "EMailLogin"
                // before-event handlers can inspect and overwrite it; the password is passed along
                // too.
                DynamicObject oLogin = new DynamicObject();
                oLogin.set_Prop("PortalInfo", oPortalInfo);
                oLogin.set_Prop("Found", bFound);
                oLogin.set_Prop("AddressID", lAddressID);
                oLogin.set_Prop("ContactID", lContactID);
                oLogin.set_Prop("Login", sLogin);
                oLogin.set_Prop("Pwd", sPWD);

                SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", 
                    "EMailLogin", "", oLogin);

                // The values read back are whatever the handlers left, so a handler can turn a
                // failed match into a login or the reverse.
                bFound = oLogin.get_bProp("Found", false);
                lAddressID = oLogin.get_lProp("AddressID", 0);
                lContactID = oLogin.get_lProp("ContactID", 0);

                // On success the role IDs are looked up from the address rather than from the
                // matched record, because route 3 only knows the address and contact.
                if (bFound)
                {
                    oPortalInfo.oLogInInfo.bLoggedIn = true;
                    oPortalInfo.oLogInInfo.lAddressID = lAddressID;
                    oPortalInfo.oLogInInfo.lContactID = lContactID;

                    // Customer lookup prefers the division of the current shop; for example, a
                    // shop with DivisionNr 2 picks the customer in division 2 for this address and
                    // falls back to any active customer only if none exists there.
                    int sCurrentShopID = mlGetCurrentShopID(oPortalInfo);
                    int lDivisionNr = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "DivisionNr", "tdWPShops",
                        "ShopID=" + sCurrentShopID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));

                    oPortalInfo.oLogInInfo.lCustomerID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CustomerID",
                        "tdCustomers", "Division=" + lDivisionNr + " AND InActive=0 AND AddressID=" + lAddressID, 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (oPortalInfo.oLogInInfo.lCustomerID == 0)
                    {
                        oPortalInfo.oLogInInfo.lCustomerID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CustomerID",
                            "tdCustomers", "InActive=0 AND AddressID=" + lAddressID, 0,
                            PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }

                    oPortalInfo.oLogInInfo.lEmployeeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "EmployeeID",
                        "tdEmployees", "IsDisabled=0 AND AddressID=" + lAddressID, 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    oPortalInfo.oLogInInfo.lRepresentativeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "RepresentativeID",
                        "tdRepresentatives", "InActive=0 AND AddressID=" + lAddressID, 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    oPortalInfo.oLogInInfo.lSupplierID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "SupplierID",
                        "tdSuppliers", "InActive=0 AND AddressID=" + lAddressID, 0,
                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                // The after-event fires whether or not the e-mail login succeeded, with the same
                // object the before-event handlers edited.
                SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal",
                    "EMailLogin", "", oLogin);

            }


            // Prospect ID is filled only when the session has none yet, using the address ID of
            // this login; a non-zero value already in the session is kept.
            if (oPortalInfo.oLogInInfo.bLoggedIn && oPortalInfo.oLogInInfo.lAddressID > 0 && oPortalInfo.oLogInInfo.lProspectID == 0)
            {
                oPortalInfo.oLogInInfo.lProspectID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ProspectID",
                  "tdProspects", "InActive=0 AND AddressID=" + lAddressID, 0,
                  PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            // Read back from the session so the log update uses the values of whichever route
            // succeeded, including route 1's.
            lAddressID = oPortalInfo.oLogInInfo.lAddressID;
            lContactID = oPortalInfo.oLogInInfo.lContactID;
            //Log-Table updaten
            if (oPortalInfo.lLogID != 0 && lAddressID != 0)
            {
                // The log row's existing address decides the contact update: for example, if LogID
                // row already holds address 42 and this login is address 42 with contact 0, only
                // AddressID is written and the stored ContactID is left as it was; a different
                // address or any non-zero contact writes ContactID too.
                int lAddressIDOld = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdWPLog",
                    "LogID=" + oPortalInfo.lLogID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                string sUpdValues = "AddressID=" + lAddressID;
                if (lAddressIDOld != lAddressID || lContactID != 0)
                    sUpdValues += ",ContactID=" + oPortalInfo.oLogInInfo.lContactID;

                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", sUpdValues, "LogID=" + oPortalInfo.lLogID);
            }

            // The Login after-event is raised only for a successful login; the return value is the
            // session flag, not a per-route result.
            if (oPortalInfo.oLogInInfo.bLoggedIn)
            {
                DynamicObject ev = new DynamicObject();
                ev.set_Prop("PortalInfo", oPortalInfo);

                SysEvents.gbRaiseAfterEventObject(
                    oPortalInfo.oClientInfo, "WebPortal",
                    "Login", "", ev);

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the shop whose division governs the customer lookup: first the
        /// "Shop_CurrentShopID" portal parameter, then the portal's FallbackShopID, then a ShopID
        /// from tdWPShops; 0 remains if all three are empty.
        /// </summary>
        private static int mlGetCurrentShopID(PortalInfo oPortalInfo)
        {
            int sCurrentShopID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "Shop_CurrentShopID");
            if (sCurrentShopID == 0)
            {
                sCurrentShopID = DataMethods.glGetDBValuePQ(oPortalInfo.oClientInfo, "FallbackShopID",
                    "tdWPPortals", "PortalID=@PortalID",
                    new QueryParams("PortalID", oPortalInfo.lPortalID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sCurrentShopID == 0)
                {
                    // The ORDER BY clause is passed inside the table argument, so the value is
                    // read from tdWPShops sorted by ShopID ascending.
                    sCurrentShopID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShopID", "tdWPShops ORDER BY ShopID",
                        "", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }
            return sCurrentShopID;
        }

        /// <summary>
        /// Performs a Login for a user with a SysHash from the URL directly
        /// </summary>
        public static bool gbLoginBySysHash(PortalInfo oPortalInfo, int lAddressID, int lContactID, string sSysHash)
        {
            // Logs out any prior session so its Logoff event fires before the new identity is set.
            if (oPortalInfo.oLogInInfo.bLoggedIn)
                LogInFunctions.gbLogout(oPortalInfo);

            // The && binds tighter than ||, so this rejects when both IDs are 0 or when the hash
            // is missing; a single non-zero ID is enough.
            if (lAddressID == 0 && lContactID == 0 || string.IsNullOrEmpty(sSysHash))
                return false;

            
            bool bHashFound = false;
            // A contact ID takes precedence; the hash is compared only against that contact's
            // stored PortalURLLoginHash, and the address ID is not checked in that case.
            if (lContactID > 0)
            {
                string sExisitingHash = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "PortalURLLoginHash", "tdContacts",
                    "ContactID=" + lContactID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Exact, case-sensitive string comparison; any difference rejects the login before
                // the session is touched.
                if (sSysHash != sExisitingHash)
                    return false;

                bHashFound = true;
            }
            else if (lAddressID > 0)
            {
                string sExisitingHash = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "PortalURLLoginHash", "tdAddresses",
                    "AddressID=" + lAddressID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sSysHash != sExisitingHash)
                    return false;

                bHashFound = true;
            }

            // Reached when neither ID is positive, for example both negative, so no stored hash
            // was compared.
            if (!bHashFound)
                return false;


            // These extra SysHash fields record that this session came from a hash link, and for
            // which portal, address and contact.
            oPortalInfo.oLogInInfo.bLoggedIn = true;
            oPortalInfo.oLogInInfo.bLoggedInBySysHash = true;
            oPortalInfo.oLogInInfo.lSysHashLoggedInPortalID = oPortalInfo.lPortalID;
            oPortalInfo.oLogInInfo.lSysHashLoggedInAddressID = lAddressID;
            oPortalInfo.oLogInInfo.lSysHashLoggedInContactID = lContactID;

            oPortalInfo.oLogInInfo.lAddressID = lAddressID;
            oPortalInfo.oLogInInfo.lContactID = lContactID;

            // Role IDs are looked up from the passed address ID, not from the contact, so a
            // contact-only call with address 0 finds roles only for address 0.
            oPortalInfo.oLogInInfo.lCustomerID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CustomerID",
                "tdCustomers", "InActive=0 AND AddressID=" + lAddressID, 0,
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oPortalInfo.oLogInInfo.lEmployeeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "EmployeeID",
                "tdEmployees", "IsDisabled=0 AND AddressID=" + lAddressID, 0,
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oPortalInfo.oLogInInfo.lRepresentativeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "RepresentativeID",
                "tdRepresentatives", "InActive=0 AND AddressID=" + lAddressID, 0,
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oPortalInfo.oLogInInfo.lSupplierID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "SupplierID",
                "tdSuppliers", "InActive=0 AND AddressID=" + lAddressID, 0,
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oPortalInfo.oLogInInfo.lProspectID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ProspectID",
              "tdProspects", "InActive=0 AND AddressID=" + lAddressID, 0,
              PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Same log-row stamping rule as in gbLogin: ContactID is written when the address
            // changed or a contact is set.
            if (oPortalInfo.lLogID != 0 && lAddressID != 0)
            {
                int lAddressIDOld = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdWPLog",
                    "LogID=" + oPortalInfo.lLogID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                string sUpdValues = "AddressID=" + lAddressID;
                if (lAddressIDOld != lAddressID || lContactID != 0)
                    sUpdValues += ",ContactID=" + oPortalInfo.oLogInInfo.lContactID;

                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", sUpdValues, "LogID=" + oPortalInfo.lLogID);
            }

            DynamicObject ev = new DynamicObject();
            ev.set_Prop("PortalInfo", oPortalInfo);

            SysEvents.gbRaiseAfterEventObject(
                oPortalInfo.oClientInfo, "WebPortal",
                "Login", "", ev);

            return true;
        }

        /// <summary>
        /// Perform a Login with facebook.
        /// </summary>
        public static bool gbLoginWithFacebook(PortalInfo oPortalInfo, string sEMail, ref int lCountOfFoundEMails)
        {
            // Logs in by e-mail alone, with no password check, and reports through
            // lCountOfFoundEMails how many rows matched so the caller can detect ambiguous or
            // unknown e-mails.
            FastRecordset oFRS;
            bool bFound = false;
            int lContactID = 0;
            int lAddressID = 0;

            lCountOfFoundEMails = 0;

            oFRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "a.AddressID, c.ContactID",
                    "tdContacts c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID ",
                    "c.InActive=0 AND c.CMSEntry=-1 " +
                    " AND a.InActive=0 AND a.CMSEntry=-1 " +
                    " AND c.EMail=" + DataTools.gsStr2Sql(sEMail), "", "",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Unlike gbLogin, only the first matching contact row is used; RecordCount still
            // reports how many contacts carry that e-mail.
            if (!oFRS.EOF)
            {
                lAddressID = oFRS[0].lValue;
                lContactID = oFRS[1].lValue;
                bFound = true;
                lCountOfFoundEMails = oFRS.RecordCount;
            }

            if (!bFound)
            {

                // Addresses are searched only when no contact matched, with the same active and
                // CMSEntry -1 filters.
                oFRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "a.AddressID", "tdAddresses a",
                    "a.InActive=0 AND a.CMSEntry=-1 " +
                    " AND a.EMail=" + DataTools.gsStr2Sql(sEMail), "", "",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (!oFRS.EOF)
                {
                    lAddressID = oFRS[0].lValue;
                    bFound = true;
                    lCountOfFoundEMails = oFRS.RecordCount;
                }
            }

            // With no login match, the count is taken over all addresses and contacts with this
            // e-mail, ignoring InActive and CMSEntry, so a positive count with a false result
            // means the e-mail exists but is not enabled for the portal.
            if (!bFound)
                lCountOfFoundEMails = (int)DataMethods.glGetDBCount(oPortalInfo.oClientInfo, "tdAddresses a LEFT JOIN tdContacts c ON c.AddressID=a.AddressID",
                        "a.Email=" + sEMail.gs2Sql() + " OR c.EMail=" + sEMail.gs2Sql(), "*", PublicEnums.wfEnumDataSources.wfDataSourceClient);


            // Role IDs are derived from the address; the customer is any active one with no
            // shop-division preference.
            if (bFound)
            {
                oPortalInfo.oLogInInfo.bLoggedIn = true;
                oPortalInfo.oLogInInfo.lAddressID = lAddressID;
                oPortalInfo.oLogInInfo.lContactID = lContactID;
                oPortalInfo.oLogInInfo.lCustomerID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CustomerID",
                    "tdCustomers", "InActive=0 AND AddressID=" + lAddressID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                oPortalInfo.oLogInInfo.lEmployeeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "EmployeeID",
                    "tdEmployees", "IsDisabled=0 AND AddressID=" + lAddressID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                oPortalInfo.oLogInInfo.lRepresentativeID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "RepresentativeID",
                    "tdRepresentatives", "InActive=0 AND AddressID=" + lAddressID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                oPortalInfo.oLogInInfo.lSupplierID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "SupplierID",
                    "tdSuppliers", "InActive=0 AND AddressID=" + lAddressID, 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            // The result depends on the session flag, which this method does not reset first.
            if (oPortalInfo.oLogInInfo.bLoggedIn)
            {
                if (oPortalInfo.lLogID != 0 && lAddressID != 0)
                {
                    int lAddressIDOld = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdWPLog",
                        "LogID=" + oPortalInfo.lLogID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    string sUpdValues = "AddressID=" + lAddressID;
                    if (lAddressIDOld != lAddressID || lContactID != 0)
                        sUpdValues += ",ContactID=" + oPortalInfo.oLogInInfo.lContactID;

                    DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", sUpdValues, "LogID=" + oPortalInfo.lLogID);
                }

                DynamicObject ev = new DynamicObject();
                ev.set_Prop("PortalInfo", oPortalInfo);

                SysEvents.gbRaiseAfterEventObject(
                    oPortalInfo.oClientInfo, "WebPortal",
                    "Login", "", ev);


                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Raises the Logoff before-event only for a session that is logged in; the method always
        /// returns true.
        /// </summary>
        public static bool gbLogout(PortalInfo oPortalInfo)
        {
            if (oPortalInfo.oLogInInfo.bLoggedIn)
            {
                DynamicObject ev = new DynamicObject();
                ev.set_Prop("PortalInfo", oPortalInfo);

                SysEvents.gbRaiseBeforeEventObject(
                    oPortalInfo.oClientInfo, "WebPortal",
                    "Logoff", "", ev);
            }

            // Only the flag is cleared; address, contact, role and SysHash IDs keep their values
            // in oLogInInfo.
            oPortalInfo.oLogInInfo.bLoggedIn = false;

            return true;
        }

        /// <summary>
        /// Sets a new password for an ID (AddressID or ContactID)
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        /// <param name="sPWD">new password</param>
        /// <returns>success</returns>
        public static bool gbSetPWD(PortalInfo oPortalInfo, int lID, bool bContact, string sPWD, bool bPasswortCreatedBySystem)
        {
            // Maps the contact/address flag onto the CMS account type stored with the password;
            // the hash and the table row both depend on this type.
            int lType;
            if (bContact)
                lType = (int)Portal.wfEnumPublicPortalCMSType.Contacts;
            else
                lType = (int)Portal.wfEnumPublicPortalCMSType.Addresses;

            // The change date is always updated on this path (bKeepDate false).
            return LogInFunctions.gbSetPWD(oPortalInfo.oClientInfo, lType, lID, sPWD, false, bPasswortCreatedBySystem);
        }
        /// <summary>
        /// Sets a new password for an ID (AddressID or ContactID)
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        /// <param name="sPWD">new password</param>
        /// <returns>success</returns>
        public static bool gbSetPWD(PortalInfo oPortalInfo, int lID, bool bContact, string sPWD)
        {
            // Treats the password as user-chosen, so IsPasswordSetByUser is not touched.
            return LogInFunctions.gbSetPWD(oPortalInfo, lID, bContact, sPWD, false);
        }
        /// <summary>
        /// Sets a new password for an ID (AddressID or ContactID)
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        /// <param name="sPWD">new password</param>
        /// <returns>success</returns>
        public static bool gbSetPWD(ClientInfo oClientInfo, int lAccoutType, int lID, string sPWD)
        {
            // Updates the change date and does not mark the password as system-created.
            return LogInFunctions.gbSetPWD(oClientInfo, lAccoutType, lID, sPWD, false);
        }
        /// <summary>
        /// Sets a new password for an ID (AddressID or ContactID)
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        /// <param name="sPWD">new password</param>
        /// <param name="bKeepDate">don't update changedate of login</param>
        /// <returns>success</returns>
        public static bool gbSetPWD(ClientInfo oClientInfo, int lAccoutType, int lID, string sPWD, bool bKeepDate)
        {
            // Forwards with bPasswortCreatedBySystem false.
            return LogInFunctions.gbSetPWD(oClientInfo, lAccoutType, lID, sPWD, bKeepDate, false);
        }
        /// <summary>
        /// Sets a new password for an ID (AddressID or ContactID)
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        /// <param name="sPWD">new password</param>
        /// <param name="bKeepDate">don't update changedate of login</param>
        /// <param name="bPasswortCreatedBySystem">IsPasswordSetByUser = false</param>
        /// <returns>success</returns>
        public static bool gbSetPWD(ClientInfo oClientInfo, int lAccoutType, int lID, string sPWD, bool bKeepDate, bool bPasswortCreatedBySystem)
        {
            // One password row per account ID and account type; an address and a contact with the
            // same numeric ID have separate rows.
            string sWhere = "CMSAccount=" + lID + " AND CMSAccountType=" + lAccoutType;
            string sSql;

            // Only the salted hash is stored; the plain password is not written to the table.
            string sPWDHash = LogInFunctions.msGetPWDHash(oClientInfo, sPWD, lID, lAccoutType);

            // An existing row is updated in place, so failed-login and lock columns on it are left
            // as they are.
            if (DataMethods.gbDBExists(oClientInfo, "CMSAccount", "tdCMSUsersPassword", sWhere, PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                sSql = "Password=" + DataTools.gsStr2Sql(sPWDHash);
                // bKeepDate true is used when a legacy value is rewritten, so the password age
                // shown by glGetPasswordAge does not reset.
                if (!bKeepDate)
                    sSql += ", ChangeDate=" + DateTime.Now.gs2Sql(true);

                DataMethods2.glDBUpdate(oClientInfo, "tdCMSUsersPassword", sSql, sWhere);
            }
            else
            {
                // New rows always get the current time as ChangeDate, whatever bKeepDate says.
                sSql = "INSERT INTO tdCMSUsersPassword(CMSAccount,CMSAccountType,Password,ChangeDate) " +
                    "VALUES(" + lID + ", " + lAccoutType + ", " + DataTools.gsStr2Sql(sPWDHash) + ", " + DateTime.Now.gs2Sql(true) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSql);
            }

            // Marks system-generated passwords; this method never sets the flag back to 1, so a
            // later user-chosen password leaves an existing 0 in place.
            if (bPasswortCreatedBySystem)
                DataMethods2.glDBUpdate(oClientInfo, "tdCMSUsersPassword", "IsPasswordSetByUser=0", sWhere);

            // Returns true whatever the update or insert reported.
            return true;
        }
        /// <summary>
        /// Checks the given ID and Password. If ID (AddressID or ContactID) does not have yet a password, the login will fail.
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        /// <param name="sPwd">given password</param>
        public static bool gbCheckPWD(PortalInfo oPortalInfo, int lID, bool bContact, string sPwd)
        {
            // Hashes the given password with the same ID and type as the stored one; if no
            // password row exists the stored value is empty, and since a SHA-256 Base64 hash is
            // always 44 characters, the comparison fails.
            string sHash = LogInFunctions.msGetPWDHash(oPortalInfo, sPwd, lID, bContact);
            // Reading the stored hash may first convert a legacy "<wfXML>" entry, so the first
            // check after that migration already compares against the new format.
            if (sHash == msGetHash(oPortalInfo, lID, bContact))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Checks if AddressID or ContactID has a password.
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        public static bool gbHasPWD(PortalInfo oPortalInfo, int lID, bool bContact)
        {
            // True for any non-empty stored value, including a legacy "<wfXML>" one, which the
            // read converts to a hash on the way.
            if (LogInFunctions.msGetHash(oPortalInfo, lID, bContact).bIsNotNullOrEmpty())
                return true;
            else
                return false;
        }

        /// <summary>
        /// This methods returns the JSON CMS password hash string in database for a given ID
        /// The format of the returned hash can vary depending on the sensitive password security settings!
        /// </summary>
        public static string gsGetCMSPasswordHash(ClientInfo oClientInfo, int lID, bool bContact)
        {
            // Returns the stored value after any legacy conversion, so the result is the hash of
            // the current format rather than the raw database content.
            return msGetHash(oClientInfo, lID, bContact);
        }


        /// <summary>
        /// Reads the Hash of the Password from the database.
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        private static string msGetHash(PortalInfo oPortalInfo, int lID, bool bContact)
        {
            return msGetHash(oPortalInfo.oClientInfo, lID, bContact);
        }
        /// <summary>
        /// Reads the Hash of the Password from the database.
        /// </summary>
        /// <param name="oPortalInfo">PortalInfo</param>
        /// <param name="lID">AddressID or ContactID</param>
        /// <param name="bContact">true-->ContactID, false-->AddressID</param>
        private static string msGetHash(ClientInfo oClientInfo, int lID, bool bContact)
        {
            string sHash;
            // Selects the single row for this ID and the account type implied by bContact.
            string sWhere = "CMSAccount=" + lID;
            if (bContact)
                sWhere = sWhere + " AND CMSAccountType=" + (int)Portal.wfEnumPublicPortalCMSType.Contacts;
            else
                sWhere = sWhere + " AND CMSAccountType=" + (int)Portal.wfEnumPublicPortalCMSType.Addresses;

            sHash = DataMethods.gsGetDBValue(oClientInfo, "Password", "tdCMSUsersPassword",
                 sWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // A value starting with "<wfXML>" is a legacy encrypted password; plain hashes never
            // start this way because Base64 output contains no "<".
            if (StringFunctions.Left(sHash, 7) == "<wfXML>")
            {
                // Decrypts with wfKeyPassword to the clear password, which is then re-stored as a
                // hash with the change date kept.
                sHash = XmlFunctions.gsXMLDecrypt(sHash, LogInFunctions.wfKeyPassword);
                if (bContact)
                    gbSetPWD(oClientInfo, (int)Portal.wfEnumPublicPortalCMSType.Contacts, lID, sHash, true);
                else
                    gbSetPWD(oClientInfo, (int)Portal.wfEnumPublicPortalCMSType.Addresses, lID, sHash, true);

                // Recomputes the hash locally rather than re-reading the row, so the caller gets
                // the new-format value in the same call.
                sHash = LogInFunctions.msGetPWDHash(oClientInfo, sHash, lID, bContact ?
                    (int)Portal.wfEnumPublicPortalCMSType.Contacts : (int)Portal.wfEnumPublicPortalCMSType.Addresses);
            }

            return sHash;
        }

        /// <summary>
        /// Converts a password in a <wfXML> structure to the new Hash format.
        /// </summary>
        public static bool gbConvertPwdToHash(ClientInfo oClientInfo, int lID, int lAccountType)
        {
            // Migration without a return value: a row already in hash format or missing is left
            // unchanged.
            string sWhere = "CMSAccount=" + lID + " AND CMSAccountType=" + lAccountType;

            string sHash = DataMethods.gsGetDBValue(oClientInfo, "Password", "tdCMSUsersPassword",
                 sWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (StringFunctions.Left(sHash, 7) == "<wfXML>")
            {
                sHash = XmlFunctions.gsXMLDecrypt(sHash, LogInFunctions.wfKeyPassword);
                gbSetPWD(oClientInfo, lAccountType, lID, sHash, true);
            }

            // Always true, whether or not a conversion took place.
            return true;
        }
        
        /// <summary>
        /// An account counts as a portal user when tdCMSUsers holds a row for this ID and the
        /// matching account type; password and lock state are not considered.
        /// </summary>
        private static bool mbExistsPortalUser(PortalInfo oPortalInfo, int lID, bool bContact)
        {
            string sWhere = "CMSAccount=" + lID;
            if (bContact)
                sWhere = sWhere + " AND CMSAccountType=" + (int)Portal.wfEnumPublicPortalCMSType.Contacts;
            else
                sWhere = sWhere + " AND CMSAccountType=" + (int)Portal.wfEnumPublicPortalCMSType.Addresses;

            return DataMethods.gbDBExists(oPortalInfo.oClientInfo, "CMSAccount", "tdCMSUsers", sWhere, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }


        /// <summary>
        /// Sets the session from the given IDs without any credential or existence check; employee,
        /// representative, supplier and prospect IDs are not updated here.
        /// </summary>
        public static bool gbDirectLogin(PortalInfo oPortalInfo, int lAddressID, int lContactID, int lCustomerID)
        {
            if (oPortalInfo.oLogInInfo.bLoggedIn)
                LogInFunctions.gbLogout(oPortalInfo);

            oPortalInfo.oLogInInfo.bLoggedIn = true;
            oPortalInfo.oLogInInfo.lAddressID = lAddressID;
            oPortalInfo.oLogInInfo.lContactID = lContactID;
            oPortalInfo.oLogInInfo.lCustomerID = lCustomerID;

            // Unlike the other login methods, the log row is stamped only when it has no address
            // yet, so an earlier identity on the same log entry is never overwritten.
            if (oPortalInfo.lLogID != 0 && lAddressID != 0)
            {
                int lAddressIDOld = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdWPLog",
                    "LogID=" + oPortalInfo.lLogID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (lAddressIDOld == 0)
                {
                    string sUpdValues = "AddressID=" + lAddressID;
                    if (lContactID != 0)
                        sUpdValues += ",ContactID=" + lContactID;

                    DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", sUpdValues, "LogID=" + oPortalInfo.lLogID);
                }
            }

            DynamicObject ev = new DynamicObject();
            ev.set_Prop("PortalInfo", oPortalInfo);

            SysEvents.gbRaiseAfterEventObject(
                oPortalInfo.oClientInfo, "WebPortal",
                "Login", "", ev);

            return true;

        }

        /// <summary>
        /// Returns the password age in days for the logged-in account, -1 when not logged in, and
        /// 10000 when no valid change date is stored.
        /// </summary>
        public static int glGetPasswordAge(PortalInfo oPortalInfo)
        {
            if (oPortalInfo.oLogInInfo.bLoggedIn)
            {
                string sWhere;
                
                // A session contact takes precedence over the address, matching how passwords are
                // stored per account type.
                if (oPortalInfo.oLogInInfo.lContactID != 0)
                    sWhere = "CMSAccountType=" + (int)Portal.wfEnumPublicPortalCMSType.Contacts +
                        " AND CMSAccount=" + oPortalInfo.oLogInInfo.lContactID;
                else
                    sWhere = "CMSAccountType=" + (int)Portal.wfEnumPublicPortalCMSType.Addresses +
                        " AND CMSAccount=" + oPortalInfo.oLogInInfo.lAddressID;


                // DateTime(0) is the default for a missing row or empty ChangeDate, which gbDate
                // is expected to reject so the 10000 value is returned.
                DateTime dtChangeDate = DataMethods.gdtGetDBValue(oPortalInfo.oClientInfo, "ChangeDate", "tdCMSUsersPassword",
                   sWhere, new DateTime(0),  PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (!DataTypeFunctions.gbDate(dtChangeDate))
                    return 10000;

                // For example, a ChangeDate 30.4 days ago gives TotalDays 30.4, converted to an
                // int by glCInt.
                int lAgeInDays = DataTypeFunctions.glCInt((DateTime.Now - dtChangeDate).TotalDays);
                return lAgeInDays;
                
            
            }
            else
            {
                return -1;
            }
        }


        /// <summary>
        /// Adapter that converts the contact flag into the account type used in the salted string.
        /// </summary>
        private static string msGetPWDHash(PortalInfo oPortalInfo, string sPWD, int lID, bool bContact)
        {

            int lPasswortType = (int)Portal.wfEnumPublicPortalCMSType.Addresses;
            if (bContact)
                lPasswortType = (int)Portal.wfEnumPublicPortalCMSType.Contacts;

            return msGetPWDHash(oPortalInfo.oClientInfo, sPWD, lID, lPasswortType);
        }

        /// <summary>
        /// Builds the salted string from the salt constant, the password, the account type and the
        /// ID, separated by the letters A, B and C; for password abc, type t and ID 17 it is the
        /// salt followed by "AabcBtC17", so the same password yields different hashes for different
        /// accounts.
        /// </summary>
        private static string msGetPWDHash(ClientInfo oClientInfo, string sPWD, int lID, int lType)
        {
            string sSaltedPWD = wfSaltPassword + "A" + sPWD + "B" + lType + "C" + lID;
            // SHA-256 over the UTF-8 bytes produces 32 bytes, which Base64 turns into a
            // 44-character string.
            HashAlgorithm hash = new SHA256Managed();
            byte[] bPwdData = Encoding.UTF8.GetBytes(sSaltedPWD);
            byte[] bHash = hash.ComputeHash(bPwdData);
            string sPwdHash = Convert.ToBase64String(bHash);
            return sPwdHash;
        }

        /// <summary>
        /// Records one failed attempt and decides whether the account is now locked; returns false
        /// when the lock was set, true otherwise.
        /// </summary>
        private static bool mbIncreaseLockCounter(PortalInfo oPortalInfo, int lID, bool bContact, int lLockTimeSpanCheck, int lLockDuration, int lMaxTries, ref DateTime dtLockedUntil)
        {
            string sWhere;

            int lType;
            if (bContact)
                lType = (int)Portal.wfEnumPublicPortalCMSType.Contacts;
            else
                lType = (int)Portal.wfEnumPublicPortalCMSType.Addresses;

            sWhere = "CMSAccount=" + lID + " AND CMSAccountType=" + lType;
            string sUpd;

            // A missing or empty LastFailedAttempt comes back as DateTime(0), which falls in the
            // reset branch below unless the time span is 0.
            DateTime dtPrevFailedAttempt = DataMethods.gdtGetDBValue(oPortalInfo.oClientInfo, "LastFailedAttempt", "tdCMSUsersPassword",
                sWhere, new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Failures within the window accumulate; for example with a 15-minute window, a
            // previous failure 10 minutes ago raises FailedLogins from 2 to 3, while one 20
            // minutes ago restarts it at 1. A window of 0 means failures always accumulate.
            if (dtPrevFailedAttempt.AddMinutes(lLockTimeSpanCheck) > DateTime.Now || lLockTimeSpanCheck == 0)
            {
                sUpd = "FailedLogins = ISNULL(FailedLogins,0) + 1, LastFailedAttempt = " + DateTime.Now.gs2Sql(true);
            }
            else
            {
                sUpd = "FailedLogins = 1, LastFailedAttempt = " + DateTime.Now.gs2Sql(true);
            }

            // Updates an existing password row only; an account without a row gets no counter and
            // no lock.
            DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdCMSUsersPassword", sUpd, sWhere);

            // Re-read after the update so the count reflects what the database holds now.
            int lFailedLogins = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "FailedLogins", "tdCMSUsersPassword",
                sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // For example with lMaxTries 3 and lLockDuration 30, the third counted failure sets
            // LockedUntil to now plus 30 minutes and hands that time back through dtLockedUntil.
            if (lFailedLogins >= lMaxTries)
            {
                dtLockedUntil = DateTime.Now.AddMinutes(lLockDuration);
                sUpd = "LockedUntil = " + dtLockedUntil.gs2Sql(true);
                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdCMSUsersPassword", sUpd, sWhere);
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Adapter that converts the contact flag to the account type before clearing the counters.
        /// </summary>
        private static bool mbResetLockCounter(PortalInfo oPortalInfo, int lID, bool bContact)
        {
            int lType;
            if (bContact)
                lType = (int)Portal.wfEnumPublicPortalCMSType.Contacts;
            else
                lType = (int)Portal.wfEnumPublicPortalCMSType.Addresses;

            LogInFunctions.gbResetLockCounter(oPortalInfo.oClientInfo, lID, lType);

            return true;
        }

        public static bool gbResetLockCounter(ClientInfo oClientInfo, int lID, int lType)
        {
            string sWhere = "CMSAccount=" + lID + " AND CMSAccountType=" + lType;
            // Clears all three lock columns, so both an active lock and the failure history are
            // removed.
            string sUpd = "FailedLogins = 0, LastFailedAttempt = NULL, LockedUntil = NULL";
            // True only when exactly one row was updated; an account without a password row gives
            // false.
            return DataMethods2.glDBUpdate(oClientInfo, "tdCMSUsersPassword", sUpd, sWhere) == 1 ? true : false;
        }

        /// <summary>
        /// Returns false while LockedUntil lies in the future, and always passes the stored time
        /// back through dtLockedUntil, DateTime(0) when there is none.
        /// </summary>
        public static bool gbCheckTempLog(PortalInfo oPortalInfo, int lID, bool bContact, ref DateTime dtLockedUntil)
        {
            int lType;
            if (bContact)
                lType = (int)Portal.wfEnumPublicPortalCMSType.Contacts;
            else
                lType = (int)Portal.wfEnumPublicPortalCMSType.Addresses;

            dtLockedUntil = DataMethods.gdtGetDBValue(oPortalInfo.oClientInfo, "LockedUntil", "tdCMSUsersPassword",
                "CMSAccount=" + lID + " AND CMSAccountType=" + lType, new DateTime(0),
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (dtLockedUntil > DateTime.Now)
                return false;
            else
                return true;
        }


        /// <summary>
        /// Sends the password mail for an address or contact: the template text goes through the
        /// "PasswortReminderMail" before-event, placeholders are filled, and the mail is saved
        /// through MailTools together with optional contact-record fields from the template.
        /// </summary>
        public static bool gbSendPWDMail(ClientInfo oClientInfo, PortalInfo oPortalInfo, int lMailTemplate, int lID, bool bContact, string sPWD, string sLogin)
        {            
            FastString oSB = new FastString();

            string sMailSubject = "", sFrom = "";

            EMailAddress aclMailAdress = new EMailAddress();
            // A template ID of 0 falls back to the general property
            // "WebportalMailTemplatePwdMail".
            if (lMailTemplate == 0)
                lMailTemplate = GeneralProperties.glGetGeneralProperty(oClientInfo, "WebportalMailTemplatePwdMail", null, 0, 0);
            
            // For a contact the address is looked up from tdContacts; the login defaults to the
            // stored e-mail of the contact or address when none is given.
            if (bContact)
            {
                aclMailAdress.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdContacts",
                    "ContactID=" + lID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                aclMailAdress.lContactID = lID;

                if (Extensions.bIsNullOrEmpty(sLogin))
                    sLogin = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdContacts",
                      "ContactID=" + lID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else
            {
                aclMailAdress.lAddressID = lID;
                aclMailAdress.lContactID = 0;
                if (Extensions.bIsNullOrEmpty(sLogin))
                    sLogin = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses",
                       "AddressID=" + lID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }


            // Resolves the recipient's e-mail and alias from the IDs set above before the template
            // text is built.
            aclMailAdress.SetEMail(oClientInfo);
            aclMailAdress.SetEMailAlias(oClientInfo);


            DynamicObject oDynamicParams = new DynamicObject();

            string sParamSignatureNeeded = "";
            oDynamicParams.set_Prop("AddressID", aclMailAdress.lAddressID);
            oDynamicParams.set_Prop("ContactID", aclMailAdress.lContactID);
            oDynamicParams.set_Prop("Pwd", sPWD);
            oDynamicParams.set_Prop("MailTemplateID", lMailTemplate);
            // The body is fetched with the template ID as it was before the event, while
            // recipients, sender and contact fields below use the ID the handlers may have
            // changed.
            oDynamicParams.set_Prop("MailBody", MailTools.gsGetTemplateText(oClientInfo, lMailTemplate, aclMailAdress, ref sMailSubject, ref sParamSignatureNeeded));
            oDynamicParams.set_Prop("MailSubject", sMailSubject);

            oDynamicParams.set_Prop("PortalInfo", oPortalInfo);

            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal",
                "PasswortReminderMail", "", oDynamicParams);

            // Handlers may replace template ID, subject and body through the DynamicObject.
            lMailTemplate = oDynamicParams.get_lProp("MailTemplateID", 0);
            sMailSubject = oDynamicParams.get_sProp("MailSubject", "");
            oSB.bAppend(oDynamicParams.get_sProp("MailBody", ""));

            Collection objTo = new Collection();
            Collection objCC = new Collection();
            Collection objBCC = new Collection();
            string sAdresses = "";
            string sCCs = "";
            string sBCCs = "";
            

            // sAdresses is still empty here, so the recipient's own address always comes first in
            // the To list.
            if (Extensions.bIsNullOrEmpty(sAdresses))
                sAdresses = aclMailAdress.sAddress;

            // Extra recipients configured on the template are appended, separated by ";".
            MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplate, ref objTo, ref objCC, ref objBCC);

            foreach (EMailAddress aclTo in objTo)
            {
                if (Extensions.bIsNotNullOrEmpty(sAdresses))
                    sAdresses += ";";

                sAdresses += aclTo.sAddress;
            }

            foreach (EMailAddress aclCC in objCC)
            {
                if (Extensions.bIsNotNullOrEmpty(sCCs))
                    sCCs += ";";

                sCCs += aclCC.sAddress;
            }

            foreach (EMailAddress aclBCC in objBCC)
            {
                if (Extensions.bIsNotNullOrEmpty(sBCCs))
                    sBCCs += ";";

                sBCCs += aclBCC.sAddress;
            }



            sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", 
                "MailTemplateID=" + lMailTemplate, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Without a configured sender on the template, a fixed default sender is used.
            if (Extensions.bIsNullOrEmpty(sFrom))
                sFrom = "info@portal.example";

            if (Extensions.bIsNullOrEmpty(sMailSubject))
                sMailSubject = Dictionary.gsTranslate(oClientInfo, "Kennwortversand");

            // An empty body after the event falls back to a translated one-line text containing
            // the $Password$ placeholder, which the replacements below fill in.
            if (Extensions.bIsNullOrEmpty(oSB.sString))
                oSB.bAppend(Dictionary.gsTranslate(oClientInfo, "Ihr Kennwort lautet: $Password$"));

            string sMailStr = oSB.sString;

            // Placeholders are replaced case-insensitively; the login fills both the user and
            // e-mail placeholders.
            sMailStr = StringFunctions.ReplaceCaseInsensitive(sMailStr, "$Login_PWDMailUser$", sLogin);
            sMailStr = StringFunctions.ReplaceCaseInsensitive(sMailStr, "$Login_PWDMailPWD$", sPWD);
            sMailStr = StringFunctions.ReplaceCaseInsensitive(sMailStr, "$Login_PWDMailEMail$", sLogin);
            sMailStr = StringFunctions.ReplaceCaseInsensitive(sMailStr, "$Password$", sPWD);
            
            oSB.bClear();
            oSB.bAppend(sMailStr);


            string sSubject = "";
            string sContent = "";
            string sTopic = "";
            string sResult = "";
            // When the template has CreateContact set, its description, type, result and topic are
            // handed to gbSaveMail; otherwise these stay empty.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, 
                    "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType", "tdMailTemplates", 
                    "MailTemplateID=" + lMailTemplate, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rs.EOF)
            {
                if (rs["CreateContact"].bValue)
                {
                    sContent = rs["ContactDesc"].sValue;
                    sSubject = rs["ContactType"].sValue;
                    sResult = rs["ContactResult"].sValue;
                    sTopic = rs["ContactTopic"].sValue;
                }
            }



            int lMessageOptionsID = 0;
            int lMessageID = 0;

            // The result of saving the mail is returned; message IDs produced by the save are
            // discarded.
            bool bResult = MailTools.gbSaveMail(oClientInfo, ref lMessageOptionsID, ref lMessageID, sFrom, sAdresses, sCCs, sBCCs, sMailSubject, oSB.sString, 0, true, sContent, sSubject, sTopic, sResult);

            return bResult;
        }
        #endregion
    }
}
