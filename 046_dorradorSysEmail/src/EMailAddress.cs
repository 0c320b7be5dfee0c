/*
 * Represents one e-mail participant: an address string, a display alias and optional links to an
 * address, contact, mailing list or private mail address record. Instances are built from a
 * recordset row, from explicit values, or by parsing the "$,$"-separated text that sAddress
 * produces. The Set… methods then fill the missing parts by querying the database through
 * DataMethods. SetEMail fills the address from the IDs, SetEMailAlias fills the alias, and
 * SetAddressInfo and SetInfoFromEMail go the other way, from the address to the IDs. bSaveAddress
 * writes the result into tdMailAddresses for a given mail, and the glGet…ID methods resolve the
 * linked supplier or customer.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using dorrador.Sys;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Data;

namespace dorrador.Sys.Email
{
    public class EMailAddress
    {
        /// <summary>
        /// Raw e-mail address; the methods treat an empty value as "no address yet".
        /// </summary>
        public string sEMail;
        /// <summary>
        /// Display alias; the text "0" is treated as "no alias" by sAddress and sAliasWithEMail.
        /// </summary>
        public string sEMailAlias;
        /// <summary>
        /// Linked record IDs; 0 means not linked, and bAssigned is true as soon as any of the
        /// address, contact, mailing list or private IDs is nonzero.
        /// </summary>
        public int lAddressID;
        public int lContactID;
        public int lCustomerID;
        public int lMailingListID;
        public int lPrivateMailAddressID;
        /// <summary>
        /// Position value read from a tdMailAddresses row and written back unchanged by
        /// bSaveAddress.
        /// </summary>
        public int lOrderIndex;

        /// <summary>
        /// Every write and read through this property turns ";" into ",", so the alias never
        /// contains ";". The string constructor splits on ";" and keeps only the first entry, so a
        /// ";" in the alias would cut it off.
        /// </summary>
        internal string msEMailAlias
        {
            get
            {
                return sEMailAlias.Replace(";", ",");
            }

            set
            {
                sEMailAlias = value.Replace(";", ",");
            }
        }

        public string sAddress
        {
            get
            {
                if (sEMailAlias != "0")
                {
                    return sEMail + "$,$" + lAddressID + "$,$" + lContactID + "$,$" + lMailingListID + "$,$" + lPrivateMailAddressID + "$,$" + msEMailAlias;
                }
                else
                {
                    // With alias "0", the trailing separator is kept and the last field is empty,
                    // so the text still has six fields.
                    return sEMail + "$,$" + lAddressID + "$,$" + lContactID + "$,$" + lMailingListID + "$,$" + lPrivateMailAddressID + "$,$";
                }
            }
        }

        public string sAliasWithEMail
        {
            get
            {
                if (sEMailAlias != "0" && !string.IsNullOrEmpty(sEMailAlias))
                {
                    return msEMailAlias + " [" + sEMail + "]";
                }
                else
                {
                    return sEMail;
                }
            }
        }

        /// <summary>
        /// True when anything identifies the participant, either a nonempty address or any nonzero
        /// ID.
        /// </summary>
        public bool bValid
        {
            get
            {
                if (lAddressID != 0 || lContactID != 0 || !string.IsNullOrEmpty(sEMail) || lMailingListID != 0 || lPrivateMailAddressID != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike bValid, this ignores sEMail and is true only when at least one of the four record
        /// IDs is set. gbReAssignAddresses uses it to decide whether a lookup by address is needed.
        /// </summary>
        public bool bAssigned
        {
            get
            {
                if (lAddressID != 0 || lContactID != 0 || lMailingListID != 0 || lPrivateMailAddressID != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// mInit sets both strings to empty, so the alias properties never start from null.
        /// </summary>
        public EMailAddress()
        {
            mInit();
        }

        /// <summary>
        /// Reads the columns that bSaveAddress writes to tdMailAddresses, so a stored row loads
        /// back into an equal object. At end of file, only the strings are initialised and all IDs
        /// stay 0.
        /// </summary>
        public EMailAddress(Recordset rs)
        {
            if (rs.EOF)
                mInit();
            else
            {
                sEMail = rs.get_Fields("AddressEMail").sValue;
                // Assigned through msEMailAlias so that any ";" in the stored alias becomes ",".
                msEMailAlias = rs.get_Fields("AddressAlias").sValue;
                lAddressID = rs.get_Fields("AddressID").lValue;
                lContactID = rs.get_Fields("SalesContactID").lValue;
                lMailingListID = rs.get_Fields("MailingListID").lValue;
                lOrderIndex = rs.get_Fields("OrderIndex").lValue;
                lPrivateMailAddressID = rs.get_Fields("PrivateMailAddressID").lValue;
            }
        }

        /// <summary>
        /// Null arguments become empty strings so the alias properties can call Replace and
        /// IsNullOrEmpty safely. The IDs stay 0.
        /// </summary>
        public EMailAddress(string sMail, string sAlias)
        {
            if (sMail is null)
                sMail = string.Empty;

            if (sAlias is null)
                sAlias = string.Empty;

            sEMail = sMail;
            msEMailAlias = sAlias;
        }

        /// <summary>
        /// Runs the two-string constructor first, then sets the address and contact links; the
        /// mailing list and private IDs stay 0.
        /// </summary>
        public EMailAddress(string sMail, string sAlias, int lAddressID, int lContactID) : this(sMail, sAlias)
        {
            this.lAddressID = lAddressID;
            this.lContactID = lContactID;
        }

        /// <summary>
        /// Parses text in the sAddress format. Only the part before the first ";" is used, so a
        /// ";"-separated list yields its first entry.
        /// </summary>
        public EMailAddress(string sValue)
        {
            mInit();
            var rsMail = StringFunctions.Split(sValue, ";");
            string[] values = StringFunctions.Split(rsMail[0], "$,$");
            sEMail = values[0];
            if (values.Length > 1)
            {
                // Each ID goes through glCInt and is then cast to int.
                lAddressID = (int)DataTypeFunctions.glCInt(values[1]);
                if (values.Length > 2)
                {
                    lContactID = (int)DataTypeFunctions.glCInt(values[2]);
                    if (values.Length > 3)
                    {
                        lMailingListID = (int)DataTypeFunctions.glCInt(values[3]);
                        if (values.Length > 4)
                        {
                            lPrivateMailAddressID = (int)DataTypeFunctions.glCInt(values[4]);
                            if (values.Length > 5)
                                msEMailAlias = values[5];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Resolves the IDs for a bare address, but only when sEMail is set and no ID is set yet.
        /// The lookup order is: mailing list, then active contact, then active address, then
        /// private address. Each hit also sets the alias through SetEMailAlias.
        /// </summary>
        public void SetAddressInfo(ClientInfo oClientInfo)
        {
            try
            {
                if (!string.IsNullOrEmpty(sEMail))
                {
                    if (lAddressID == 0 && lContactID == 0 && lMailingListID == 0 && lPrivateMailAddressID == 0)
                    {
                        // The same address filter is reused for every table below; gs2Sql turns
                        // the address into an SQL literal.
                        string sWhere = "EMail=" + sEMail.gs2Sql();
                        lMailingListID = DataMethods.glGetDBValue(oClientInfo, "MailingListID", "tdMailingLists", sWhere);
                        if (lMailingListID != 0)
                        {
                            SetEMailAlias(oClientInfo);
                            // A mailing list match ends the lookup, so contacts and addresses are
                            // never checked.
                            return;
                        }

                        // gsClauseAnd adds the InActive = 0 condition, so only active contacts
                        // match. The first returned row supplies both IDs.
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "AddressID,ContactID", "tdContacts", sWhere.gsClauseAnd("InActive = 0"), "");
                        if (!rs.EOF)
                        {
                            lAddressID = rs["AddressID"].lValue;
                            lContactID = rs["ContactID"].lValue;
                            SetEMailAlias(oClientInfo);
                        }
                        else
                        {
                            lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", sWhere.gsClauseAnd("InActive = 0"));
                            if (lAddressID != 0)
                                SetEMailAlias(oClientInfo);
                        }

                        // The private table is tried only if neither the contact nor the address
                        // lookup produced an AddressID. It is also tried when a contact matched
                        // but that contact's AddressID is 0.
                        if (lAddressID == 0)
                        {
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "MailAddressID,AddressID,ContactID", "tdMailAddressesPrivate", sWhere);
                            if (!rs.EOF)
                            {
                                lPrivateMailAddressID = rs["MailAddressID"].lValue;
                                lAddressID = rs["AddressID"].lValue;
                                lContactID = rs["ContactID"].lValue;
                                SetEMailAlias(oClientInfo);
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Fehler bei SetAddressInfo:" + e.Message);
            }
        }

        /// <summary>
        /// Makes this object the sender address of a system user. All four IDs are reset, and
        /// address and alias come from UserEMail and UserDesc in tsUsers, read from the system data
        /// source.
        /// </summary>
        public void SetUserInfo(ClientInfo oClientInfo, string sUser)
        {
            lAddressID = 0;
            lContactID = 0;
            lMailingListID = 0;
            lPrivateMailAddressID = 0;
            if (string.IsNullOrEmpty(sUser))
            {
                // An empty or null user means the current session user.
                sUser = oClientInfo.oClientProperties.sCurrentUser;
            }

            string sWhere = "UserInitials=" + sUser.gs2Sql();
            sEMail = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers", sWhere, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "UserDesc", "tsUsers", sWhere, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
        }

        /// <summary>
        /// Same as the two-argument form with the current session user.
        /// </summary>
        public void SetUserInfo(ClientInfo oClientInfo)
        {
            SetUserInfo(oClientInfo, null);
        }

        /// <summary>
        /// Looks up the employee whose UserAccount equals sUser and takes that employee's address
        /// record. sUser is not defaulted here, so callers must pass a user. The one-argument
        /// overload passes the current one.
        /// </summary>
        public void SetClientInfoAddress(ClientInfo oClientInfo, string sUser)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "tdAddresses.AddressID,tdAddresses.EMail", "tdEmployees inner join tdAddresses on tdEmployees.AddressID = tdAddresses.AddressID", "UserAccount=" + sUser.gsStr2Sql());
            if (!rs.EOF)
            {
                lAddressID = rs["AddressID"].lValue;
                lContactID = 0;
                lMailingListID = 0;
                lPrivateMailAddressID = 0;
                sEMail = rs["EMail"].sValue;
                // With contact, list and private IDs cleared, SetEMailAlias takes the address
                // branch and reads the alias from tdAddresses.
                SetEMailAlias(oClientInfo);
            }
            else
            {
                // No employee row: every field is cleared, so bValid becomes false.
                lAddressID = 0;
                lContactID = 0;
                lMailingListID = 0;
                lPrivateMailAddressID = 0;
                sEMail = string.Empty;
                sEMailAlias = string.Empty;
            }
        }

        public void SetClientInfoAddress(ClientInfo oClientInfo)
        {
            SetClientInfoAddress(oClientInfo, oClientInfo.oClientProperties.sCurrentUser);
        }

        /// <summary>
        /// Applies the user's stored "DefaultFrom" setting, a comma list
        /// "AddressID,ContactID,MailingListID,PrivateMailAddressID". For example, "12,34" sets
        /// lAddressID 12 and lContactID 34 and leaves the rest 0.
        /// </summary>
        public void SetDefaultFrom(ClientInfo oClientInfo, string sUser)
        {
            if (string.IsNullOrEmpty(sUser))
            {
                sUser = oClientInfo.oClientProperties.sCurrentUser;
            }

            var sValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "PropertyName='DefaultFrom' AND UserID=" + sUser.gs2Sql());
            // A missing setting leaves the object exactly as it was.
            if (string.IsNullOrEmpty(sValue))
            {
            }

            else if (sValue == "0,0,0,0")
                SetUserInfo(oClientInfo, sUser);
            else
            {
                // Cleared so the fallback chain below can test for emptiness. The alias is kept
                // unless a lookup finds an address.
                sEMail = string.Empty;
                var rsValue = StringFunctions.Split(sValue, ",");
                // Conversions.ToInteger is used without a guard, so each part of the setting is
                // expected to be numeric.
                lAddressID = Conversions.ToInteger(rsValue[0]);
                lContactID = 0;
                lMailingListID = 0;
                lPrivateMailAddressID = 0;
                if (rsValue.Length > 1)
                {
                    lContactID = Conversions.ToInteger(rsValue[1]);
                    if (rsValue.Length > 2)
                    {
                        lMailingListID = Conversions.ToInteger(rsValue[2]);
                        if (rsValue.Length > 3)
                            lPrivateMailAddressID = Conversions.ToInteger(rsValue[3]);
                    }
                }

                // Address sources are tried in order: mailing list, contact, address, then the
                // user. Each alias is read only if its address lookup succeeded. The private mail
                // ID is parsed but not used for the lookup here.
                if (lMailingListID != 0)
                {
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdMailingLists", "MailingListID=" + lMailingListID);
                    if (!string.IsNullOrEmpty(sEMail))
                        msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "MailingListDesc", "tdMailingLists", "MailingListID=" + lMailingListID);
                }

                if (string.IsNullOrEmpty(sEMail))
                {
                    if (lContactID > 0)
                    {
                        sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdContacts", "ContactID=" + lContactID);
                        if (!string.IsNullOrEmpty(sEMail))
                            msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdContacts", "ContactID=" + lContactID);
                    }

                    if (string.IsNullOrEmpty(sEMail) && lAddressID != 0)
                    {
                        sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID);
                        if (!string.IsNullOrEmpty(sEMail))
                            msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdAddresses", "AddressID=" + lAddressID);
                    }

                    // If no linked record yields an address, the user's own address and
                    // description replace everything, and all IDs are reset.
                    if (string.IsNullOrEmpty(sEMail))
                        SetUserInfo(oClientInfo, sUser);
                }
            }
        }

        /// <summary>
        /// Like SetDefaultFrom, but the address is resolved by SetEMail, which also considers
        /// private mail addresses. The alias is not changed on that path.
        /// </summary>
        public void SetDefault(ClientInfo oClientInfo, string sUser)
        {
            if (string.IsNullOrEmpty(sUser))
            {
                sUser = oClientInfo.oClientProperties.sCurrentUser;
            }

            string sValue;
            // The user name "Shop", in any letter case, reads the shared setting stored under
            // UserID 'ALL' instead of a per-user row.
            if (string.Equals(sUser, "Shop", StringComparison.InvariantCultureIgnoreCase))
            {
                sValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "PropertyName='DefaultFrom' AND UserID='ALL'");
            }
            else
            {
                sValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "PropertyName='DefaultFrom' AND UserID=" + sUser.gs2Sql());
            }

            // An empty setting and "0,0,0,0" both fall back to the user's own mail.
            if (string.IsNullOrEmpty(sValue) || sValue == "0,0,0,0")
            {
                SetUserInfo(oClientInfo, sUser);
            }
            else
            {
                var rsValue = StringFunctions.Split(sValue, ",");
                lAddressID = Conversions.ToInteger(rsValue[0]);
                lContactID = 0;
                lMailingListID = 0;
                lPrivateMailAddressID = 0;
                if (rsValue.Length > 1)
                {
                    lContactID = Conversions.ToInteger(rsValue[1]);
                    if (rsValue.Length > 2)
                    {
                        lMailingListID = Conversions.ToInteger(rsValue[2]);
                        if (rsValue.Length > 3)
                            lPrivateMailAddressID = Conversions.ToInteger(rsValue[3]);
                    }
                }

                // SetEMail is given the same user, so private addresses are looked up with that
                // user as Owner.
                SetEMail(oClientInfo, sUser);
                if (string.IsNullOrEmpty(sEMail))
                    SetUserInfo(oClientInfo, sUser);
            }
        }

        /// <summary>
        /// Convenience wrapper: runs SetDefault on a temporary instance and returns only the
        /// resolved address.
        /// </summary>
        public static string GetDefaultEMail(ClientInfo oClientInfo, string sUser)
        {
            var oEMailAddress = new EMailAddress();
            oEMailAddress.SetDefault(oClientInfo, sUser);
            return oEMailAddress.sEMail;
        }

        /// <summary>
        /// Same as above for the current session user.
        /// </summary>
        public static string GetDefaultEMail(ClientInfo oClientInfo)
        {
            var oEMailAddress = new EMailAddress();
            oEMailAddress.SetDefault(oClientInfo);
            return oEMailAddress.sEMail;
        }

        /// <summary>
        /// An empty user makes SetDefault use the current session user.
        /// </summary>
        public void SetDefault(ClientInfo oClientInfo)
        {
            SetDefault(oClientInfo, null);
        }

        /// <summary>
        /// Returns the "$,$" serialized form of the current user's default sender, including its
        /// IDs.
        /// </summary>
        public static string GetDefaultAddress(ClientInfo oClientInfo)
        {
            var oEMailAddress = new EMailAddress();
            oEMailAddress.SetDefault(oClientInfo);
            return oEMailAddress.sAddress;
        }

        /// <summary>
        /// Same as above for an explicit user; null or empty means the current user.
        /// </summary>
        public static string GetDefaultAddress(ClientInfo oClientInfo, string sUser)
        {
            var oEMailAddress = new EMailAddress();
            oEMailAddress.SetDefault(oClientInfo, sUser);
            return oEMailAddress.sAddress;
        }

        /// <summary>
        /// The global sender address comes from the general property first, and the tsSettings row
        /// in the system data source is only read when that is empty. The value is returned as
        /// found and may be empty.
        /// </summary>
        public static string GetDefaultFromEMail(ClientInfo oClientInfo)
        {
            var sEMail = GeneralProperties.gsGetGeneralProperty(oClientInfo, "EMail_DefaultFromAddress");
            if (string.IsNullOrEmpty(sEMail))
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_DefaultFromAddress'", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return sEMail;
        }

        /// <summary>
        /// Fills the alias from the record the IDs point to. The precedence is: mailing list, then
        /// private address, then contact, then address. The global "UseAlias" setting picks the
        /// column: 0 uses the short Matchcode and 1 uses the name. Any other value leaves the alias
        /// unchanged.
        /// </summary>
        public void SetEMailAlias(ClientInfo oClientInfo)
        {
            // Private mail addresses belong to an Owner. The owner is taken from the session cache
            // entry for the mail folder user, defaulting to the current user.
            string sUser = oClientInfo.oSessionCache.gsGetValue("Mail", "Folder", "User", oClientInfo.oClientProperties.sCurrentUser);
            // Read through the cache with default "0", so without a stored setting the Matchcode
            // columns are used.
            int lAliasTyp = (int)DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "PropertyName='UseAlias' and UserID='ALL'", "0"));
            // Both settings give MailingListDesc for mailing lists.
            if (lMailingListID != 0)
            {
                switch (lAliasTyp)
                {
                    case 0:
                        {
                            msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "MailingListDesc", "tdMailingLists", "MailingListID=" + lMailingListID);
                            break;
                        }
                    case 1:
                        {
                            msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "MailingListDesc", "tdMailingLists", "MailingListID=" + lMailingListID);
                            break;
                        }
                }
            }
            else if (lPrivateMailAddressID != 0)
            {
                switch (lAliasTyp)
                {
                    case 0:
                        {
                            msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdMailAddressesPrivate", "MailAddressID=" + lPrivateMailAddressID + " AND Owner=" + sUser.gsStr2Sql());
                            break;
                        }
                    case 1:
                        {
                            msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdMailAddressesPrivate", "MailAddressID=" + lPrivateMailAddressID + " AND Owner=" + sUser.gsStr2Sql());
                            break;
                        }
                }
                // fallback for private address assigned to contacts
                if (string.IsNullOrEmpty(sEMailAlias) && lContactID != 0)
                {
                    // A shared private entry (Owner '*') for the same contact is tried only when
                    // the owner-specific lookup left the alias empty.
                    switch (lAliasTyp)
                    {
                        case 0:
                            {
                                msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdMailAddressesPrivate", "MailAddressID=" + lPrivateMailAddressID + " AND Owner='*'  AND ContactID=" + lContactID);
                                break;
                            }
                        case 1:
                            {
                                msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdMailAddressesPrivate", "MailAddressID=" + lPrivateMailAddressID + " AND Owner='*'  AND ContactID=" + lContactID);
                                break;
                            }
                    }
                }
            }
            else
            {
                // A contact takes precedence over the address. If neither is set, the query runs
                // with AddressID=0.
                if (lContactID > 0)
                {
                    switch (lAliasTyp)
                    {
                        case 0:
                            {
                                msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdContacts", "ContactID=" + lContactID);
                                break;
                            }
                        case 1:
                            {
                                msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Lastname", "tdContacts", "ContactID=" + lContactID);
                                break;
                            }
                    }
                }
                else
                {
                    switch (lAliasTyp)
                    {
                        case 0:
                            {
                                msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdAddresses", "AddressID=" + lAddressID);
                                break;
                            }
                        case 1:
                            {
                                msEMailAlias = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdAddresses", "AddressID=" + lAddressID);
                                break;
                            }
                    }
                }

                // Only the contact and address branch raises this after-event. Handlers receive
                // this object and the proposed alias and may replace it. The returned "Alias" is
                // then stored again through msEMailAlias, defaulting to empty.
                var oDyn = new DynamicObject();
                oDyn.set_Prop("EMailAddress", this);
                oDyn.set_Prop("Alias", msEMailAlias);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "SysEMailEMailAddress", "SetEMailAlias", "", oDyn);
                msEMailAlias = oDyn.get_sProp("Alias", "");
            }
        }

        /// <summary>
        /// Resolves the address with the owner taken from the session cache.
        /// </summary>
        public void SetEMail(ClientInfo oClientInfo)
        {
            SetEMail(oClientInfo, null);
        }

        /// <summary>
        /// Rebuilds sEMail from the IDs and leaves the alias untouched. The first nonempty result
        /// wins, in this order: mailing list, private address of this owner, shared private address
        /// of this contact, contact, address. If none yields a value, sEMail stays empty.
        /// </summary>
        public void SetEMail(ClientInfo oClientInfo, string sUser)
        {
            sEMail = string.Empty;
            if (lMailingListID != 0)
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdMailingLists", "MailingListID=" + lMailingListID);
            if (string.IsNullOrEmpty(sEMail))
            {
                if (lPrivateMailAddressID != 0)
                {
                    if (string.IsNullOrEmpty(sUser))
                        sUser = oClientInfo.oSessionCache.gsGetValue("Mail", "Folder", "User", oClientInfo.oClientProperties.sCurrentUser);
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdMailAddressesPrivate", "MailAddressID=" + lPrivateMailAddressID + " AND Owner=" + sUser.gsStr2Sql());
                    // Shared private entries (Owner '*') are only matched together with the
                    // contact ID.
                    if (string.IsNullOrEmpty(sEMail) && lContactID != 0)
                        sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdMailAddressesPrivate", "Owner='*' AND MailAddressID=" + lPrivateMailAddressID + " AND ContactID=" + lContactID);
                }
            }

            // Contact and address are only queried for positive IDs, while the mailing list and
            // private IDs only need to be nonzero.
            if (string.IsNullOrEmpty(sEMail))
                if (lContactID > 0)
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdContacts", "ContactID=" + lContactID);
            if (string.IsNullOrEmpty(sEMail))
                if (lAddressID > 0)
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID);
        }

        /// <summary>
        /// Copies the contact and address links from the private mail address row, with no owner
        /// filter. If no row is found, the current IDs stay.
        /// </summary>
        public void SetAddressFromPrivateMailAddressID(ClientInfo oClientInfo)
        {
            if (lPrivateMailAddressID != 0)
            {
                var oRs = DataMethods.grsGetDBRecordset(oClientInfo, "AddressID,ContactID", "tdMailAddressesPrivate", "MailAddressID=" + lPrivateMailAddressID);
                if (!oRs.EOF)
                {
                    lContactID = oRs["ContactID"].lValue;
                    lAddressID = oRs["AddressID"].lValue;
                }
            }
        }

        /// <summary>
        /// Used when a stored mail's participant carries only an address. The IDs are looked up
        /// from the address and the row is saved again. The result of bSaveAddress is ignored and
        /// true is always returned.
        /// </summary>
        public bool gbReAssignAddresses(ClientInfo oClientInfo, int lMailID, wfEnumMailAddressTyes lAddressType)
        {
            if (!bAssigned)
            {
                SetInfoFromEMail(oClientInfo);
                bSaveAddress(oClientInfo, lMailID, lAddressType);
            }

            return true;
        }

        /// <summary>
        /// Looks the address up in vwEMailAddresses and takes the first row, which is the one with
        /// the highest ContactID and then the highest AddressID. All four IDs come from that row.
        /// The alias follows the same UseAlias rule as SetEMailAlias; any other setting leaves the
        /// alias as is.
        /// </summary>
        public void SetInfoFromEMail(ClientInfo oClientInfo)
        {
            if (!string.IsNullOrEmpty(sEMail))
            {
                var oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "vwEMailAddresses", "EMailAddress=" + sEMail.gsStr2Sql(), "", "Contactid desc, Addressid desc");
                if (!oRs.EOF)
                {
                    lAddressID = oRs["AddressID"].lValue;
                    lContactID = oRs["ContactID"].lValue;
                    lMailingListID = oRs["MailingListID"].lValue;
                    lPrivateMailAddressID = oRs["PrivateMailAddressID"].lValue;
                    int lAliasTyp = (int)DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "PropertyName='UseAlias' and UserID='ALL'", "0"));
                    switch (lAliasTyp)
                    {
                        case 0:
                            {
                                msEMailAlias = oRs["EMailMatchcode"].sValue;
                                break;
                            }
                        case 1:
                            {
                                msEMailAlias = oRs["EMailName"].sValue;
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Stores this participant for the mail and type given, replacing an existing row with the
        /// same mail, type and address. It returns false only if the insert throws.
        /// </summary>
        public bool bSaveAddress(ClientInfo oClientinfo, int lMailID, wfEnumMailAddressTyes lAddressType)  // speichern der Adressen zu einer vorhandenen Mail
        {
            string sAddressEMail;
            if (string.IsNullOrEmpty(sEMail))
            {
                // A missing Reply-To is normal, so nothing is written and the call counts as a
                // success. Other types without an address are stored under a translated
                // placeholder text.
                if (lAddressType == wfEnumMailAddressTyes.wfMailAddressTyesReplyTo)
                    return true; // manchmal nicht vorhanden
                else
                    sAddressEMail = Dictionary.gsTranslate(oClientinfo, "unbekannter Absender");
            }
            else
                sAddressEMail = sEMail;

            // Address and alias are cut to 255 characters before use.
            sAddressEMail = StringFunctions.Left(sAddressEMail, 255);
            sEMailAlias = StringFunctions.Left(sEMailAlias, 255);
            string adoWhere = "MailID=@MailID AND AddressType=@AddressType AND AddressEMail=@AddressEMail";
            var qpWhere = new QueryParams("MailID", lMailID);
            qpWhere.AddParamInt("AddressType", (int)lAddressType);
            qpWhere.AddParamString("AddressEMail", sAddressEMail);
            // The delete runs before the insert, so saving the same participant twice leaves one
            // row instead of two. It is outside the try block, so its errors propagate to the
            // caller.
            DataMethods2.glDBDeletePQ(oClientinfo, "tdMailAddresses", adoWhere, qpWhere);

            string adoInsert = "INSERT tdMailAddresses (MailID,AddressType,AddressEMail,AddressAlias,AddressID,SalesContactID,MailingListID,OrderIndex,PrivateMailAddressID) Values(@MailID,@AddressType,@AddressEMail,@AddressAlias,@AddressID,@SalesContactID,@MailingListID,@OrderIndex,@PrivateMailAddressID)";
            // qpInsert is the same object as qpWhere, so MailID, AddressType and AddressEMail
            // added for the delete are reused as insert parameters. Only the remaining columns are
            // added.
            var qpInsert = qpWhere;
            // The alias goes in through msEMailAlias, so it is stored without ";".
            qpInsert.AddParamString("AddressAlias", msEMailAlias);
            qpInsert.AddParamInt("AddressID", lAddressID);
            qpInsert.AddParamInt("SalesContactID", lContactID);
            qpInsert.AddParamInt("MailingListID", lMailingListID);
            qpInsert.AddParamInt("OrderIndex", lOrderIndex);
            qpInsert.AddParamInt("PrivateMailAddressID", lPrivateMailAddressID);
            try
            {
                DataMethods2.glDBExecutePQ(oClientinfo, adoInsert, qpInsert);
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creating the contact entry is delegated to handlers of the "MailTools"/"AddContact"
        /// after-event. All arguments are packed into a DynamicObject with ReferenceType "EMail".
        /// On failure, the handler's error message is added to oClientInfo.oErrors and 0 is
        /// returned. On success, the handler's "ContactID" is returned, which defaults to 0 if it
        /// sets none.
        /// </summary>
        public static int lAddContact(ClientInfo oClientInfo, int lAddressID, int lContactType, int lContactTopic, string sContactDesc, int lContactResult, int lMailID, int lContactPartnerID, int lEventID, int lProjectID, string sContactDescText, int lSalesProject, string sDocIDs, string sUserName, DynamicObject oDynParams)
        {
            var oDyn = new DynamicObject();
            oDyn.set_Prop("AddressID", lAddressID);
            oDyn.set_Prop("ContactType", lContactType);
            oDyn.set_Prop("ContactTopic", lContactTopic);
            oDyn.set_Prop("ContactDesc", sContactDesc);
            oDyn.set_Prop("ContactResult", lContactResult);
            oDyn.set_Prop("MailID", lMailID);
            oDyn.set_Prop("ReferenceType", "EMail");
            oDyn.set_Prop("ContactPartnerID", lContactPartnerID);
            oDyn.set_Prop("CRMEventID", lEventID);
            oDyn.set_Prop("ProjectID", lProjectID);
            oDyn.set_Prop("ContactDescText", sContactDescText);
            oDyn.set_Prop("SalesProject", lSalesProject);
            oDyn.set_Prop("DocIDs", sDocIDs);
            oDyn.set_Prop("UserName", sUserName);
            oDyn.set_Prop("AdditionalParams", oDynParams);
            string sErrorMessage = string.Empty;
            if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "MailTools", "AddContact", "", oDyn, ref sErrorMessage))
            {
                oClientInfo.oErrors.bAdd(0, sErrorMessage);
                return 0;
            }

            return oDyn.get_lProp("ContactID", 0);
        }

        /// <summary>
        /// Overload that uses the current session user and no additional parameters.
        /// </summary>
        public static int lAddContact(ClientInfo oClientInfo, int lAddressID, int lContactType, int lContactTopic, string sContactDesc, int lContactResult, int lMailID, int lContactPartnerID, int lEventID, int lProjectID, string sContactDescText, int lSalesProject, string sDocIDs)
        {
            return lAddContact(oClientInfo, lAddressID, lContactType, lContactTopic, sContactDesc, lContactResult, lMailID, lContactPartnerID, lEventID, lProjectID, sContactDescText, lSalesProject, sDocIDs, oClientInfo.oClientProperties.sCurrentUser, null);
        }

        /// <summary>
        /// Instance form: uses this object's AddressID and passes its ContactID as the contact
        /// partner.
        /// </summary>
        public int lAddContact(ClientInfo oClientInfo, int lContactType,    int lContactTopic,    string sContactDesc,    int lContactResult, int lMailID, int lEventID, int lProjectID, string sContactDescText, int lSalesProject, string sDocIDs)

        {

            return lAddContact(oClientInfo, lAddressID, lContactType, lContactTopic, sContactDesc, lContactResult, lMailID, lContactID, lEventID, lProjectID, sContactDescText, lSalesProject, sDocIDs, oClientInfo.oClientProperties.sCurrentUser, null);

        }

        /// <summary>
        /// Finds a supplier for this participant and returns 0 if none is found. Lookups are tried
        /// in order: by AddressID, by the contact's address, then by the e-mail address. Each stage
        /// prefers active suppliers before accepting inactive ones, and later stages run only while
        /// the ID is still 0.
        /// </summary>
        public int glGetSupplierID(ClientInfo oClientInfo)
        {
            int lId = 0;
            if (lAddressID > 0)
            {
                lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers", "InActive=0 AND AddressID=" + lAddressID);
                if (lId == 0)
                    lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers", "AddressID=" + lAddressID);
            }

            // The contact is joined to the supplier through the contact's AddressID.
            if (lId == 0 && lContactID > 0)
            {
                lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", "s.InActive=0 AND c.ContactID=" + lContactID);
                if (lId == 0)
                    lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", "c.ContactID=" + lContactID);
            }

            // The address is compared with the EMail field and all four Communication fields,
            // first on addresses and then on contacts. Active suppliers are tried before inactive
            // ones in both cases.
            if (lId == 0 && !string.IsNullOrEmpty(sEMail))
            {
                string sEMailSql = sEMail.gs2Sql();
                lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers s INNER JOIN tdAddresses a ON a.AddressID=s.AddressID", sEMailSql + " IN (a.EMail,a.Communication1,a.Communication2,a.Communication3,a.Communication4) AND s.InActive=0");
                if (lId == 0)
                {
                    lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", sEMailSql + " IN (c.EMail,c.Communication1,c.Communication2,c.Communication3,c.Communication4) AND s.InActive=0");
                    if (lId == 0)
                    {
                        lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers s INNER JOIN tdAddresses a ON a.AddressID=s.AddressID", sEMailSql + " IN (a.EMail,a.Communication1,a.Communication2,a.Communication3,a.Communication4)");
                        if (lId == 0)
                            lId = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", sEMailSql + " IN (c.EMail,c.Communication1,c.Communication2,c.Communication3,c.Communication4)");
                    }
                }
            }

            return lId;
        }

        /// <summary>
        /// Same cascade as glGetSupplierID against tdCustomers; the table alias "s" is reused for
        /// the customer table.
        /// </summary>
        public int glGetCustomerID(ClientInfo oClientInfo)
        {
            int lId = 0;
            if (lAddressID > 0)
            {
                lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "InActive=0 AND AddressID=" + lAddressID);
                if (lId == 0)
                    lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "AddressID=" + lAddressID);
            }

            if (lId == 0 && lContactID > 0)
            {
                lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", "s.InActive=0 AND c.ContactID=" + lContactID);
                if (lId == 0)
                    lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", "c.ContactID=" + lContactID);
            }

            if (lId == 0 && !string.IsNullOrEmpty(sEMail))
            {
                string sEMailSql = sEMail.gs2Sql();
                lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers s INNER JOIN tdAddresses a ON a.AddressID=s.AddressID", sEMailSql + " IN (a.EMail,a.Communication1,a.Communication2,a.Communication3,a.Communication4) AND s.InActive=0");
                if (lId == 0)
                {
                    lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", sEMailSql + " IN (c.EMail,c.Communication1,c.Communication2,c.Communication3,c.Communication4) AND s.InActive=0");
                    if (lId == 0)
                    {
                        lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers s INNER JOIN tdAddresses a ON a.AddressID=s.AddressID", sEMailSql + " IN (a.EMail,a.Communication1,a.Communication2,a.Communication3,a.Communication4)");
                        if (lId == 0)
                            lId = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers s INNER JOIN tdContacts c ON c.AddressID=s.AddressID", sEMailSql + " IN (c.EMail,c.Communication1,c.Communication2,c.Communication3,c.Communication4)");
                    }
                }
            }

            return lId;
        }

        /// <summary>
        /// Only the strings need resetting; the integer fields already default to 0.
        /// </summary>
        private void mInit()
        {
            sEMail = string.Empty;
            sEMailAlias = string.Empty;
        }

        #region "RaiseEventFunctions"

        /// <summary>
        /// Reads the resource's user, entity name and entity ID by column position, so the column
        /// order in the select must match the indexes used below. An unknown resource leaves the
        /// object unchanged.
        /// </summary>
        public void gInitFromResource(ClientInfo oClientInfo, int lResourceID)
        {
            var rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "UserInitials,EntityName,EntityID", "tdResources", "ResourceID=" + lResourceID);
            if (!rs.EOF)
                gInitFromResource(oClientInfo, rs[0].sValue, rs[1].sValue, rs[2].lValue);
        }

        /// <summary>
        /// A user takes precedence: the user's mail from tsUsers, and the employee address as
        /// AddressID and as the address fallback. The entity's address is tried only if no address
        /// was found. Only sEMail and lAddressID are set; the alias and other IDs stay as they are.
        /// </summary>
        public void gInitFromResource(ClientInfo oClientInfo, string sUserInitials, string sEntity, int lEntityID)
        {
            if (!string.IsNullOrEmpty(sUserInitials))
            {
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers", "UserInitials=" + sUserInitials.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdEmployees", "UserAccount=" + sUserInitials.gs2Sql());
                if (string.IsNullOrEmpty(sEMail))
                    sEMail = msGetEMail(oClientInfo, lAddressID);
            }

            if (string.IsNullOrEmpty(sEMail) && !string.IsNullOrEmpty(sEntity) && lEntityID > 0)
            {
                // This overwrites lAddressID with the entity's address even if the user step had
                // already set it.
                lAddressID = Entities.glGetAddressID(oClientInfo, sEntity, lEntityID);
                sEMail = msGetEMail(oClientInfo, lAddressID);
            }
        }

        /// <summary>
        /// The COALESCE with NULLIF returns the first nonempty value of Email and Communication1 to
        /// 3, and otherwise Communication4 as stored. A non-positive ID returns an empty string
        /// without querying.
        /// </summary>
        private string msGetEMail(ClientInfo oClientInfo, int lAddressID)
        {
            if (lAddressID > 0)
                return DataMethods.gsGetDBValue(oClientInfo, "COALESCE(NULLIF(Email,''),NULLIF(Communication1,''),NULLIF(Communication2,''),NULLIF(Communication3,''),Communication4)", "tdAddresses", "AddressID=" + lAddressID);
            else
            {
                return string.Empty;
            }
        }

        #endregion



        public static bool IsValidEmail(string sEMail)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(sEMail);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }
}
