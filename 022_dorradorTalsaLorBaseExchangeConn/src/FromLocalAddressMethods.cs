/*
 * Pushes addresses and contacts from the database to the mail server's Contacts folder through
 * EWS, and carries out queued removals. gSyncLocalItems selects the records changed since their
 * last sync on a connection. mSave then creates or updates one server contact per record and
 * stores the item ID and sync time. gDeleteLocalPendingItems removes the server items queued by
 * mbMark and clears their links. TdExchangeRecordItems links records to server items for all three
 * paths, by entity, record and connection.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    /// <summary>
    /// Addresses and contacts from dorrador to the Contacts folder of the mail server (the counterpart of
    /// FromRemoteAddressMethods). Links are kept in TdExchangeRecordItems (EntityID 1000 addresses, 1050 contacts),
    /// removals wait in TdExchangePendingDeletes (Entity='Address') until the next sync.
    /// </summary>
    public class FromLocalAddressMethods
    {
        /// <summary>Sends new and changed addresses (all or the favourites, as the connection says) and their contacts.</summary>
        public static void gSyncLocalItems(ClientInfo oClientInfo, int lConnectionID, string sConnectionOwner, string sCompanyAddrTitle, ExchangeService oExchangeService, bool bLogInfo)
        {
            try
            {
                // The connection's AddressSyncFromDorrador value controls the whole sync. Only All
                // or Favorites continue; any other value returns without touching the error count.
                string sFrom = DataMethods.gsGetDBValue(oClientInfo, "AddressSyncFromDorrador", "TdExchangeConnections", "ExchangeConnectionID=" + lConnectionID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sFrom != "All" && sFrom != "Favorites") return;
                // A record qualifies when it is active (and flagged -1 when the setting is
                // Favorites) and was either never synced or changed at or after its last sync.
                // ChangeDate falls back to CreationDate when it is NULL.
                string sWhere = "a.InActive=0" + (sFrom == "Favorites" ? " AND a.IsFavorite=-1" : "") +
                    " AND (eri.LastSyncDate IS NULL OR ISNULL(a.ChangeDate,a.CreationDate)>=eri.LastSyncDate)";
                // The entity and connection filters sit in the LEFT JOIN's ON clause, so records
                // without a link row on this connection still come back, with a NULL LastSyncDate
                // and no SyncItemID.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "a.*,eri.ExchangeItemID AS SyncItemID", "tdAddresses a LEFT JOIN TdExchangeRecordItems eri ON a.AddressID=eri.RecordID AND eri.EntityID=" + (int)wfEnumEntities.Addresses + " AND eri.ExchangeConnectionID=" + lConnectionID, sWhere);
                while (!rs.EOF)
                {
                    mSave(oClientInfo, lConnectionID, oExchangeService, wfEnumEntities.Addresses, rs["AddressID"].lValue, rs, rs["Name1"].sValue);
                    rs.MoveNext();
                }
                // A contact needs both itself and its company to be active; for Favorites the flag
                // is taken from the company.
                sWhere = "c.InActive=0 AND a.InActive=0" + (sFrom == "Favorites" ? " AND a.IsFavorite=-1" : "") +
                    " AND (eri.LastSyncDate IS NULL OR ISNULL(c.ChangeDate,c.CreationDate)>=eri.LastSyncDate)";
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "c.*,a.Name1 AS CompanyName,eri.ExchangeItemID AS SyncItemID", "tdContacts c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID LEFT JOIN TdExchangeRecordItems eri ON c.ContactID=eri.RecordID AND eri.EntityID=" + (int)wfEnumEntities.Contacts + " AND eri.ExchangeConnectionID=" + lConnectionID, sWhere);
                while (!rs.EOF)
                {
                    mSave(oClientInfo, lConnectionID, oExchangeService, wfEnumEntities.Contacts, rs["ContactID"].lValue, rs, rs["CompanyName"].sValue);
                    rs.MoveNext();
                }
                // The error count is reset only when both loops finish. An exception on any record
                // ends the run, raises the count and is logged only when bLogInfo is set.
                ExchangeMethods.mEmptyErrorCount(oClientInfo, lConnectionID);
            }
            catch (Exception e)
            {
                ExchangeMethods.mIncreaseErrorCount(oClientInfo, lConnectionID);
                if (bLogInfo) oClientInfo.LogSysEvent("Exchange Address gSyncLocalItems: ConnectionID:" + lConnectionID + " / " + e.Message);
            }
        }

        private static void mSave(ClientInfo oClientInfo, int lConnectionID, ExchangeService oService, wfEnumEntities nEntity, int lRecordID, Recordset rs, string sCompany)
        {
            Contact oContact = null;
            string sItemID = rs["SyncItemID"].sValue;
            if (sItemID.Length > 0)
            {
                // The linked item is looked up by ID in Contacts, fetching at most one. If it is
                // no longer there, a new contact is created and linked instead.
                FindItemsResults<Item> oFound = oService.FindItems(new FolderId(WellKnownFolderName.Contacts), new SearchFilter.IsEqualTo(ItemSchema.Id, sItemID), new ItemView(1));
                if (oFound.TotalCount > 0) oContact = (Contact)oFound.Items[0];
            }
            bool bNew = oContact == null;
            if (bNew) oContact = new Contact(oService);
            bool bAddress = nEntity == wfEnumEntities.Addresses;
            oContact.CompanyName = sCompany;
            // DisplayName is the Matchcode when set, otherwise the company for addresses,
            // otherwise first and last name trimmed; an empty first name with "Smith" gives
            // "Smith".
            oContact.DisplayName = rs["Matchcode"].sValue.Length > 0 ? rs["Matchcode"].sValue : bAddress ? sCompany : (rs["FirstName"].sValue + " " + rs["LastName"].sValue).Trim();
            if (!bAddress) { oContact.GivenName = rs["FirstName"].sValue; oContact.Surname = rs["LastName"].sValue; }
            oContact.Subject = oContact.DisplayName;
            oContact.BusinessHomePage = rs["Homepage"].sValue;
            // Phone, fax, mobile and e-mail are written only when not empty, so on an update an
            // emptied database field leaves the server's earlier value in place.
            if (rs["PhoneNr"].sValue.Length > 0) oContact.PhoneNumbers[PhoneNumberKey.BusinessPhone] = rs["PhoneNr"].sValue;
            if (rs["FaxNr"].sValue.Length > 0) oContact.PhoneNumbers[PhoneNumberKey.BusinessFax] = rs["FaxNr"].sValue;
            if (rs["MobilePhone"].sValue.Length > 0) oContact.PhoneNumbers[PhoneNumberKey.MobilePhone] = rs["MobilePhone"].sValue;
            if (rs["EMail"].sValue.Length > 0) oContact.EmailAddresses[EmailAddressKey.EmailAddress1] = new EmailAddress(rs["EMail"].sValue);
            // The postal address is written when either street or city is present: in the Business
            // slot for addresses and the Home slot for contacts.
            if (rs["Street"].sValue.Length + rs["City"].sValue.Length > 0)
                oContact.PhysicalAddresses[bAddress ? PhysicalAddressKey.Business : PhysicalAddressKey.Home] = new PhysicalAddressEntry
                    { Street = rs["Street"].sValue, City = rs["City"].sValue, PostalCode = rs["PostalCode"].sValue, CountryOrRegion = rs["Country"].sValue };
            // New contacts are saved to Contacts; existing ones are overwritten whatever changed
            // on the server.
            if (bNew) oContact.Save(new FolderId(WellKnownFolderName.Contacts));
            else oContact.Update(ConflictResolutionMode.AlwaysOverwrite);
            // The link gets the server item's ID and the current time, which the next run compares
            // against the record's change date.
            ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, nEntity, lRecordID, oContact.Id.UniqueId, DateTime.Now);
        }

        /// <summary>Deletes the server items of the pending removals of this connection.</summary>
        public static void gDeleteLocalPendingItems(ClientInfo oClientInfo, int lConnectionID, ExchangeService oExchangeService, bool bLogInfo)
        {
            // Both addresses and contacts are queued under Entity 'Address' (see mbMark), so this
            // one query covers both.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PendingDeleteItemID,DeletedExchangeItemID", "TdExchangePendingDeletes", "Entity='Address' AND ExchangeConnectionID=" + lConnectionID);
            while (!rs.EOF)
            {
                // Each removal has its own try. A failure skips the queue-row delete, so that
                // entry stays queued for the next run while the rest go on.
                try
                {
                    FindItemsResults<Item> oFound = oExchangeService.FindItems(new FolderId(WellKnownFolderName.Contacts), new SearchFilter.IsEqualTo(ItemSchema.Id, rs["DeletedExchangeItemID"].sValue), new ItemView(1));
                    // When the item is no longer on the server, the link and the queue row are
                    // still cleared.
                    if (oFound.TotalCount > 0) oFound.Items[0].Delete(DeleteMode.SoftDelete);
                    // Link rows are cleared, not deleted. The NULL LastSyncDate makes the record
                    // count as never synced in gSyncLocalItems.
                    DataMethods2.glDBUpdate(oClientInfo, "TdExchangeRecordItems", "ExchangeItemID=NULL,LastSyncDate=NULL", "ExchangeConnectionID=" + lConnectionID + " AND ExchangeItemID=" + DataTools.gsStr2Sql(rs["DeletedExchangeItemID"].sValue));
                    DataMethods2.glDBDelete(oClientInfo, "TdExchangePendingDeletes", "PendingDeleteItemID=" + rs["PendingDeleteItemID"].lValue);
                }
                catch (Exception e)
                {
                    if (bLogInfo) oClientInfo.LogSysEvent("Exchange Address gDeleteLocalPendingItems: " + e.Message);
                }
                rs.MoveNext();
            }
        }

        /// <summary>
        /// All four wrappers pass the entity and direction to mbMark.
        /// </summary>
        public static bool gbMarkForDeletingAddress(ClientInfo oClientInfo, int lAddressID, string sUser) => mbMark(oClientInfo, wfEnumEntities.Addresses, lAddressID, true);
        public static bool gbUnmarkForDeletingAddress(ClientInfo oClientInfo, int lAddressID, string sUser) => mbMark(oClientInfo, wfEnumEntities.Addresses, lAddressID, false);
        public static bool gbMarkForDeletingContact(ClientInfo oClientInfo, int lContactID, string sUser) => mbMark(oClientInfo, wfEnumEntities.Contacts, lContactID, true);
        public static bool gbUnmarkForDeletingContact(ClientInfo oClientInfo, int lContactID, string sUser) => mbMark(oClientInfo, wfEnumEntities.Contacts, lContactID, false);

        /// <summary>Queues (or takes back) the removal of the record's server items on every connection.</summary>
        private static bool mbMark(ClientInfo oClientInfo, wfEnumEntities nEntity, int lRecordID, bool bMark)
        {
            // Covers every connection on which the record has a non-empty server item ID.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ExchangeItemID,ExchangeConnectionID", "TdExchangeRecordItems", "ISNULL(ExchangeItemID,'')<>'' AND EntityID=" + (int)nEntity + " AND RecordID=" + lRecordID);
            while (!rs.EOF)
            {
                string sWhere = "DeletedExchangeItemID=" + DataTools.gsStr2Sql(rs["ExchangeItemID"].sValue) + " AND Entity='Address' AND ExchangeConnectionID=" + rs["ExchangeConnectionID"].lValue;
                // Unmarking deletes the matching queue rows. Marking inserts only when no matching
                // row exists yet, so marking twice does not queue the item twice.
                if (!bMark) DataMethods2.glDBDelete(oClientInfo, "TdExchangePendingDeletes", sWhere);
                else if (!DataMethods.gbDBExists(oClientInfo, "PendingDeleteItemID", "TdExchangePendingDeletes", sWhere))
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO TdExchangePendingDeletes (PendingDeleteItemID,DeletedExchangeItemID,Entity,ExchangeConnectionID) VALUES (" +
                        RecordID.glGetNextRecordID(oClientInfo, "TdExchangePendingDeletes") + "," + DataTools.gsStr2Sql(rs["ExchangeItemID"].sValue) + ",'Address'," + rs["ExchangeConnectionID"].lValue + ")");
                rs.MoveNext();
            }
            // Returns true in every case, whatever the database calls did.
            return true;
        }
    }
}
