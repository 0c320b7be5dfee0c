/*
 * Mirrors the Contacts folder of an Exchange mailbox into the local address and contact tables
 * over EWS. gSyncRemoteItems reads the stored sync state for a connection and fetches changes in
 * batches of 10. It loads properties for new and updated items, sends deletions to
 * gbDeleteRemoteAddressInLocal and sends the other items to gsSaveRemoteAddressToLocal2. The save
 * path sorts each contact into one of three kinds, fills a DynamicObject through one of the mFill
 * helpers, and writes tdAddresses and tdContacts rows plus change-log entries. It records failures
 * on oClientInfo.oErrors instead of throwing, and the sync loop checks those errors before it
 * stores the next sync state.
 */
using System;
using System.Net;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using Microsoft.Exchange.WebServices.Data;
using dorrador.TalsaLor.Base.Updates.General;
using System.Collections.Generic;
using ExchangeMethods = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods;
using ExchangeService = Microsoft.Exchange.WebServices.Data.ExchangeService;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    /// <summary>
    /// Has only static methods and no fields, so the state shared between calls lives in the
    /// database rows keyed by ExchangeConnectionID.
    /// </summary>
    public class FromRemoteAddressMethods
    {

        /// <summary>
        /// Result of sorting a contact in the save path; it picks which fill helper runs and
        /// whether a tdContacts row is written alongside the tdAddresses row.
        /// </summary>
        private enum wfEnumContactType
        {
            /// <summary>
            /// Contact without a company name: a single address row, filled from the home data.
            /// </summary>
            PrivateAddress,
            /// <summary>
            /// Contact whose company name is set and whose display name is empty or equal to it:
            /// one company address row, filled from the business data.
            /// </summary>
            CompanyAddress,
            /// <summary>
            /// Company address row plus a person row in tdContacts linked to it by AddressID; also
            /// chosen whenever a local contact is already mapped.
            /// </summary>
            CompanyAddressWithContact
        }


        /// <summary>
        /// Runs one sync pass for a connection and never throws: exceptions are caught, counted
        /// with mIncreaseErrorCount and logged only when bLogInfo is true. oEWSVersion decides only
        /// whether the item body text is requested.
        /// </summary>
        public static void gSyncRemoteItems(ClientInfo oClientInfo, int lConnectionID, string sConnectionOwner, string sCompanyAddrTitle, ExchangeService oExchangeService, bool bLogInfo, Microsoft.Exchange.WebServices.Data.ExchangeVersion oEWSVersion)
        {
            // Shared by the fast-forward loop and the change loop; it is reset before the second
            // one starts.
            bool loopMore = false;

            try
            {
                // A null state asks SyncFolderItems for the folder from its beginning.
                string sSyncState = null;
                //#21049
                int iChanges = 0;

                // Returns the empty default when the connection row has no stored state, which is
                // how a connection that never synced is detected.
                sSyncState = DataMethods.gsGetDBValue(oClientInfo, "SyncState", "TdExchangeConnections", "ExchangeConnectionID=" + lConnectionID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (Extensions.bIsNullOrEmpty(sSyncState))
                {
                    //#20741 wenn es noch kein SyncState gibt
                    //wurde der erste Sync durchgeführt
                    bool bTransferPreviousItems = DataMethods.gbGetDBValue(oClientInfo, "TransferPreviousItems", "TdExchangeConnections", "ExchangeConnectionID=" + lConnectionID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // When earlier items are not to be transferred, this loop pages through every
                    // existing contact only to move the state forward and throws the items away.
                    // The change loop then sees only later edits. Example: 35 existing contacts
                    // take four calls (10, 10, 10, 5) before the state is stored.
                    if (bTransferPreviousItems == false)
                    {
                        do
                        {
                            // Call SyncFolderItems method to track changes.
                            ChangeCollection<ItemChange> oItemChanges = oExchangeService.SyncFolderItems(Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Contacts, PropertySet.IdOnly, null, 10, Microsoft.Exchange.WebServices.Data.SyncFolderItemsScope.NormalItems, sSyncState);
                            sSyncState = oItemChanges.SyncState;
                            loopMore = oItemChanges.MoreChangesAvailable;
                        }
                        while (loopMore);
                        // Stored once after all pages are read; an exception during paging stores
                        // nothing, so the next run repeats the fast-forward.
                        DataMethods2.glDBUpdate(oClientInfo, "TdExchangeConnections", "SyncState=" + DataTools.gsStr2Sql(sSyncState), "ExchangeConnectionID=" + lConnectionID);
                    }
                }

                //#21049 loop für changes
                loopMore = false;
                // Each pass handles one batch of at most 10 changes and stores the new state
                // before the next pass asks for more.
                do
                {
                    // Read again on every pass so that the state saved at the end of the previous
                    // pass drives this call.
                    sSyncState = DataMethods.gsGetDBValue(oClientInfo, "SyncState", "TdExchangeConnections", "ExchangeConnectionID=" + lConnectionID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Call SyncFolderItems method to track changes.
                    ChangeCollection<ItemChange> oItemChanges = oExchangeService.SyncFolderItems(Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Contacts, PropertySet.IdOnly, null, 10, Microsoft.Exchange.WebServices.Data.SyncFolderItemsScope.NormalItems, sSyncState);
                    // An empty batch skips processing but still reaches the state update and
                    // counts as a successful pass.
                    if (oItemChanges.Count > 0)
                    {
                        // Items collected here get their properties in a single batched call,
                        // because IdOnly returns items carrying little more than their ID.
                        List<Item> oItemsToLoadProperties = new List<Item>();
                        // Holds IDs of deletions that have a pending-delete row for this
                        // connection; the second pass skips them.
                        HashSet<string> changedItems = new HashSet<string>();

                        foreach (ItemChange oItemChange in oItemChanges)
                        {
                            // Deletes never join the property load. The lookup compares the ID
                            // with a case-sensitive collation and only considers rows with Entity
                            // 'Address' for this connection.
                            if (oItemChange.ChangeType == ChangeType.Delete)
                            {
                                if (DataMethods.gbDBExists(oClientInfo, "PendingDeleteItemID", "TdExchangePendingDeletes", "DeletedExchangeItemID=" + DataTools.gsStr2Sql(oItemChange.ItemId.UniqueId) + "  COLLATE Latin1_General_CS_AS  AND Entity='Address' AND ExchangeConnectionID=" + lConnectionID, PublicEnums.wfEnumDataSources.wfDataSourceClient) == true)
                                {
                                    changedItems.Add(oItemChange.ItemId.UniqueId);
                                }
                                continue;
                            }

                            // Changes without an item object are left out of the property load.
                            if (oItemChange.Item is not null)
                            {
                                oItemsToLoadProperties.Add(oItemChange.Item);
                            }
                        }

                        if (oItemsToLoadProperties.Count > 0)
                        {
                            // First-class properties plus Birthday, which
                            // mFillContactOnAddressWithContact reads through TryGetProperty.
                            PropertySet oExtendedPropertySet = new PropertySet(Microsoft.Exchange.WebServices.Data.BasePropertySet.FirstClassProperties, new[] { ContactSchema.Birthday });
                            // The listed versions (2007 SP1 up to 2010 SP2) do not get TextBody
                            // added, because the EWS schema defines it from Exchange 2013 on;
                            // every other version requests it as well.
                            switch (oEWSVersion)
                            {
                                case ExchangeVersion.Exchange2007_SP1:
                                case ExchangeVersion.Exchange2010:
                                case ExchangeVersion.Exchange2010_SP1:
                                case ExchangeVersion.Exchange2010_SP2:
                                    break;
                                default:
                                    oExtendedPropertySet.Add(ItemSchema.TextBody);
                                    break;

                            }
                            // The list holds references to the same Item objects that oItemChanges
                            // exposes, so the loaded properties are visible in the second loop
                            // below.
                            oExchangeService.LoadPropertiesForItems(oItemsToLoadProperties, oExtendedPropertySet);
                        }

                        // Second pass applies the changes in the order the server returned them.
                        foreach (ItemChange oItemChange in oItemChanges)
                        {
                            // Only deletions that matched a pending-delete row are in this set, so
                            // the local record is not deactivated for them.
                            if (changedItems.Contains(oItemChange.ItemId.UniqueId))
                            {
                                //#21110
                                //Item wurde ggf zwei Mal geändert
                                //es macht Chaos, wenn die Items hintereinander abgeholt und geschrieben werden
                                continue;
                            }
                            if (oItemChange.ChangeType == ChangeType.Delete)
                            {
                                // Deactivates the local contact or address mapped to this Exchange
                                // ID.
                                gbDeleteRemoteAddressInLocal(oClientInfo, lConnectionID, oItemChange.ItemId.UniqueId, sConnectionOwner);
                            }
                            else if (oItemChange.Item is not null)
                            {
                                // The cast expects a Contact; any other item type throws, lands in
                                // the outer catch and leaves this batch's state unsaved.
                                gsSaveRemoteAddressToLocal2(oClientInfo, lConnectionID, (Contact)oItemChange.Item, sConnectionOwner, sCompanyAddrTitle);
                            }
                        }
                    }

                    // Errors recorded by the save path end the loop without storing the new state,
                    // so the same batch is fetched again on the next run.
                    if (oClientInfo.oErrors.sErrText().Length == 0)
                    {
                        // Saves the state returned for this batch; the next pass reads it back at
                        // the top of the loop.
                        DataMethods2.glDBUpdate(oClientInfo, "TdExchangeConnections", "SyncState=" + DataTools.gsStr2Sql(oItemChanges.SyncState), "ExchangeConnectionID=" + lConnectionID);
                        // Counts successful passes, not item changes; an empty batch also counts.
                        iChanges++;
                    }
                    else
                    {
                        // The accumulated error text is logged only when bLogInfo is set, but the
                        // error count is raised either way.
                        if (bLogInfo) oClientInfo.LogSysEvent("SyncRemoteItems: " + oClientInfo.oErrors.sErrText());
                        ExchangeMethods.mIncreaseErrorCount(oClientInfo, lConnectionID);
                        break;
                    }
                    // Keeps looping while the server reports further changes after this batch.
                    loopMore = oItemChanges.MoreChangesAvailable;

                } while (loopMore); //end of while bloop
                // One successful pass is enough to clear the connection's error count.
                if (iChanges > 0)
                {
                    ExchangeMethods.mEmptyErrorCount(oClientInfo, lConnectionID);
                }
            }
            catch (Exception ex)
            {
                // EWS reports HTTP failures wrapped in another exception, so the inner
                // WebException is checked for a 401 response.
                WebException oWebException = ex.InnerException as WebException;
                if (oWebException is not null)
                {
                    HttpWebResponse oWebResponse = oWebException.Response as HttpWebResponse;
                    if (oWebResponse is not null)
                    {
                        if ((HttpStatusCode)(oWebResponse.StatusCode) == HttpStatusCode.Unauthorized)
                        {
                            // A per-connection value of 0 means not set, and the general property
                            // is used instead, with a default of -1.
                            int iSetInactivOption = DataMethods.glGetDBValue(oClientInfo, "SetInaktivOption", "tdExchangeConnections", "ExchangeConnectionID=" + lConnectionID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (iSetInactivOption == 0)
                            {
                                iSetInactivOption = GeneralProperties.glGetGeneralProperty(oClientInfo, "SetInaktivOption", -1);
                            }

                            // Only -1 deactivates the connection. Example: connection value 0 and
                            // no general property give -1, so the connection is set inactive.
                            if (iSetInactivOption == -1)
                            {
                                ExchangeMethods.mSetInActive(oClientInfo, lConnectionID);
                            }
                        }
                    }
                }
                // Every exception, including a 401, raises the error count.
                ExchangeMethods.mIncreaseErrorCount(oClientInfo, lConnectionID);
                if (bLogInfo) oClientInfo.LogSysEvent("gSyncRemoteItems Conn:" + lConnectionID + " Address:" + ex.Message + " StackTrace:" + ex.StackTrace);
            }
        }


        /// <summary>
        /// Finds the local IDs mapped to this Exchange contact, then delegates. Both stay 0 when no
        /// mapping exists, which sends the save path to the insert branch.
        /// </summary>
        public static String gsSaveRemoteAddressToLocal2(ClientInfo oClientInfo, int lConnectionID, Contact oExchangeContact, string sConnectionOwner, string sCompanyAddrTitle2)
        {


            int lAddressID = 0;
            int lContactID = 0;
            // Joins mapping rows with EntityID 1000 on AddressID and EntityID 1050 on ContactID
            // for this connection. An address mapping counts only for view rows with ContactID 0.
            // Sorting by ContactID DESC puts a row with a contact first.
            Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "AddressID,Contactid",

                                "VwExchangeAddresses ea " + StringFunctions.vbCrLf() +
                                "LEFT JOIN TdExchangeRecordItems eriAddress ON ea.AddressID=eriAddress.RecordID AND eriAddress.EntityID=1000  AND eriAddress.ExchangeConnectionID IN (" + lConnectionID + ") " + StringFunctions.vbCrLf() +
                                "LEFT JOIN TdExchangeRecordItems eriContact ON ea.ContactID=eriContact.RecordID AND eriContact.EntityID=1050  AND eriContact.ExchangeConnectionID IN (" + lConnectionID + ")" + StringFunctions.vbCrLf()
                                ,

                                "(eriAddress.ExchangeItemID=" + DataTools.gsStr2Sql(oExchangeContact.Id.UniqueId) + "  COLLATE Latin1_General_CS_AS  AND ContactID=0)" +
                                " OR eriContact.ExchangeItemID=" + DataTools.gsStr2Sql(oExchangeContact.Id.UniqueId) + "  COLLATE Latin1_General_CS_AS "
                                , "", "ContactID DESC,AddressID DESC", PublicEnums.wfEnumDataSources.wfDataSourceClient
                               );
            // Only the first row is used.
            if (oRS.EOF == false)
            {
                lAddressID = oRS["AddressID"].lValue;
                lContactID = oRS["ContactID"].lValue;
            }

            return gsSaveRemoteAddressToLocal2(oClientInfo, lConnectionID, lAddressID, lContactID, oExchangeContact, sConnectionOwner, sCompanyAddrTitle2);
        }

        /// <summary>
        /// Writes one Exchange contact into tdAddresses and, for the company-with-contact kind,
        /// tdContacts, and returns "AddressID;ContactID", e.g. "512;0". On an exception it records
        /// the error on oErrors and returns whatever IDs were reached.
        /// </summary>
        public static String gsSaveRemoteAddressToLocal2(ClientInfo oClientInfo, int lConnectionID, int lAddressID, int lContactID, Contact oExchangeContact, string sConnectionOwner, string sCompanyAddrTitle)
        {
            try
            {
                FromRemoteAddressMethods.wfEnumContactType eContactType = FromRemoteAddressMethods.wfEnumContactType.PrivateAddress;
                // Taken before any write and passed to gUpdateExchangeItem as the sync time of
                // this item.
                DateTime dChangeTime = DateTime.Now;

                // Collects the tdAddresses column values; which columns get set depends on the
                // contact kind.
                DynamicObject oDyn = new DynamicObject();
                // Turns a null company name into empty text so the Length checks below cannot
                // fail.
                if (oExchangeContact.CompanyName == null)
                    oExchangeContact.CompanyName = "";
                // Sorting example: an existing mapped contact always gives
                // CompanyAddressWithContact. Otherwise company "Muster AG" with display name "Anna
                // Muster" gives CompanyAddressWithContact, the same company with an empty or equal
                // display name gives CompanyAddress, and no company gives PrivateAddress.
                if (lContactID > 0)
                {
                    eContactType = FromRemoteAddressMethods.wfEnumContactType.CompanyAddressWithContact;
                }
                else if (oExchangeContact.CompanyName.Length > 0)
                {
                    if (oExchangeContact.DisplayName != null && oExchangeContact.DisplayName.Length > 0
                        && oExchangeContact.DisplayName != oExchangeContact.CompanyName)
                    {
                        //Wir haben einen Kontakt mit einem Company-Namen und einem DisplayName
                        //und dieser DisplayName ist nicht gleich dem CompanyName
                        //in dem Fall wird dieser Exchange-Datensatz als CompanyAddress mit Contact eingelesen
                        eContactType = FromRemoteAddressMethods.wfEnumContactType.CompanyAddressWithContact;

                        //lAddressID darf hier in keinem Fall übergeben werden, da sonst nach dieser Feststellung eine Firmenadresse geschrieben wird.
                        //darum lAddressID beim update-Exchange-Entity hier wieder auf null setzen
                        if (lAddressID > 0)
                        {
                            // lAddressID itself is kept, so further down the found address is
                            // treated as an existing company address.
                            DataMethods2.glDBUpdate(oClientInfo, "TdExchangeRecordItems", "ExchangeItemID=NULL,LastSyncDate=NULL", "ExchangeConnectionID=" + lConnectionID + " AND EntityID=1000 and RecordID=" + lAddressID);
                        }
                    }
                    else
                        eContactType = FromRemoteAddressMethods.wfEnumContactType.CompanyAddress;
                }
                else
                {
                    eContactType = FromRemoteAddressMethods.wfEnumContactType.PrivateAddress;
                }

                // bInsert marks that a new tdAddresses row was copied from the template in this
                // call.
                bool bInsert = false;
                // Set when the company address already exists; it stops the city from being
                // appended to that address's Matchcode.
                bool bExistingCompanyAddressFound = false;
                if (eContactType == FromRemoteAddressMethods.wfEnumContactType.CompanyAddressWithContact)
                {
                    // Looks for an active address whose Name1 equals the company name, with 0 when
                    // none is found.
                    if (lAddressID == 0 && oExchangeContact.CompanyName.Length > 0)
                        lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "inactive=0 AND Name1=" + (DataTools.gsStr2Sql(oExchangeContact.CompanyName)),
                                                         0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lAddressID > 0)
                    {
                        //bereits vorhandene Firmenadresse gefunden
                        bExistingCompanyAddressFound = true;
                    }

                }

                // No address to reuse: copy the template address, whose ID is a general property
                // with default 0, and set number, source connection and creation data from
                // Exchange.
                if (lAddressID == 0)
                {
                    bInsert = true;
                    //#24238
                    int lTemplateAddressID = GeneralProperties.glGetGeneralProperty(oClientInfo, "ExchangeTemplateIDNewAddress", 0);
                    lAddressID = glCopyAddress(oClientInfo, lTemplateAddressID);

                    oDyn.set_Prop("AddressNumber", BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses"));
                    oDyn.set_Prop("ImportedFromExchangeConnectionID", lConnectionID);
                    oDyn.set_Prop("CreationDate", oExchangeContact.DateTimeCreated);
                    oDyn.set_Prop("CreationUser", sConnectionOwner);
                }
                // Existing records are skipped when the local change time (ChangeDate, else
                // CreationDate) is not older than the Exchange LastModifiedTime. The writes below
                // stamp ChangeDate with that same time, so syncing an unchanged Exchange version
                // again stops here.
                if (bInsert == false)
                {
                    // The contact is checked first. If it is older, the address check below still
                    // runs, and a newer or equal address also ends the call.
                    if (lContactID > 0)
                    {
                        DateTime dContactTime = DataMethods.gdtGetDBValue(oClientInfo, "isNull(ChangeDate,CreationDate)", "tdContacts", "ContactID=" + lContactID, new DateTime(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (dContactTime >= oExchangeContact.LastModifiedTime)
                        {
                            return (lAddressID) + ";" + (lContactID);
                        }
                    }
                    if (lAddressID > 0)
                    {

                        DateTime dAddressTime = DataMethods.gdtGetDBValue(oClientInfo, "isNull(ChangeDate,CreationDate)", "tdAddresses", "AddressID=" + lAddressID, new DateTime(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (dAddressTime >= oExchangeContact.LastModifiedTime)
                        {
                            return (lAddressID) + ";" + (lContactID);
                        }
                    }
                }
                // Exactly one fill helper runs, chosen by the contact kind.
                if (eContactType == FromRemoteAddressMethods.wfEnumContactType.PrivateAddress)
                    mFillAddressOnPrivateAddresses(oClientInfo, oExchangeContact, oDyn);
                if (eContactType == FromRemoteAddressMethods.wfEnumContactType.CompanyAddress)
                    mFillAddressOnCompanyAddress(oClientInfo, oExchangeContact, oDyn, sCompanyAddrTitle);
                if (eContactType == FromRemoteAddressMethods.wfEnumContactType.CompanyAddressWithContact)
                    mFillAddressOnAddressWithContact(oClientInfo, oExchangeContact, oDyn, bExistingCompanyAddressFound, sCompanyAddrTitle);
                // Falls back to a fixed placeholder text when the fill left Matchcode empty.
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("Matchcode", "")))
                    oDyn.set_Prop("Matchcode", "Kurzbezeichnung ist nicht verfügbar");



                // The current row is the baseline for the update expression and the before image
                // for the change log.
                Recordset oRSAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID);
                string sExpOnlySet = "";
                // AddressID is excluded in both cases; updates also exclude AddressNumber so an
                // existing number is kept.
                if (bInsert == true)
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, oRSAddress, "AddressID", ref sExpOnlySet);
                else
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, oRSAddress, "AddressID,AddressNumber", ref sExpOnlySet);
                // Rewinds the baseline recordset, which is used again below as the before image.
                oRSAddress.MoveFirst();
                // An empty expression means nothing is written: no update, no mapping, no
                // favourite flag and no change-log entry.
                if (Extensions.bIsNotNullOrEmpty(sExpOnlySet))
                {
                    // Updates take the Exchange modification time as ChangeDate, which the
                    // early-exit check above relies on.
                    if (bInsert == false)
                        sExpOnlySet = sExpOnlySet + ",ChangeDate=" + DataTools.gsDateTime2Sql(oExchangeContact.LastModifiedTime) + ",ChangeUser=" + DataTools.gsStr2Sql(sConnectionOwner);
                    DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sExpOnlySet, "AddressID=" + lAddressID);
                    // Only the first two kinds map the Exchange item to the address; the
                    // company-with-contact kind maps it to the contact row instead.
                    if (eContactType == FromRemoteAddressMethods.wfEnumContactType.PrivateAddress || eContactType == FromRemoteAddressMethods.wfEnumContactType.CompanyAddress)
                        ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Addresses, lAddressID,
                                                   oExchangeContact.Id.UniqueId, dChangeTime);

                    // May flag the address as favourite, depending on the connection setting.
                    gSetAddressAsFavorite(oClientInfo, lConnectionID, lAddressID);
                    //#27907
                    Recordset oRSAd = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID);
                    // RowVersion is removed from both images before the change log compares them.
                    if (oRSAd.EOF == false)
                    {
                        //#30227
                        oRSAd.Fields.Remove("RowVersion");
                        oRSAddress.Fields.Remove("RowVersion");

                        ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Addresses", lAddressID.ToString(), "", oRSAddress, oRSAd);

                        // Looks for the newest change-log entry from the last 30 seconds for this
                        // address with UserName 'Shop' and reassigns it to the connection owner.
                        int iChangeLog = DataMethods.glGetDBValue(oClientInfo, "MAX(LogID)", "tsChangeLog", "EntityID=" + ((int)wfEnumEntities.Addresses).ToString() + " AND RecordID=" + lAddressID + " AND ChangeDate>=DATEADD(s,-30,getdate()) AND UserName='Shop'",
                                                      0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (iChangeLog > 0)
                            DataMethods2.glDBUpdate(oClientInfo, "tsChangeLog", "UserName=" + DataTools.gsStr2Sql(sConnectionOwner), "LogID=" + iChangeLog);
                    }

                }

                // Second record for this kind: the person data goes into tdContacts.
                if (eContactType == FromRemoteAddressMethods.wfEnumContactType.CompanyAddressWithContact)
                {
                    DynamicObject oDynCont = new DynamicObject();
                    // The contact row has its own Matchcode placeholder fallback, independent of
                    // the address one.
                    mFillContactOnAddressWithContact(oClientInfo, oExchangeContact, oDynCont);
                    if (Extensions.bIsNullOrEmpty(oDynCont.get_sProp("Matchcode", "")))
                        oDynCont.set_Prop("Matchcode", "Kurzbezeichnung ist nicht verfügbar");


                    // A mapped contact is updated; otherwise a new contact row is inserted under
                    // lAddressID.
                    if (lContactID > 0)
                    {
                        // Update

                        //#30227

                        sExpOnlySet = "";

                        Recordset oRScont = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lContactID);
                        // Both the key and the contact number are kept out of the SET expression.
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDynCont, oRScont, "ContactID,ContactNumber", ref sExpOnlySet);

                        // Rewinds oRScont, which is used again as the before image for the change
                        // log.
                        oRScont.MoveFirst();

                        if (Extensions.bIsNotNullOrEmpty(sExpOnlySet))
                        {
                            // As for addresses, ChangeDate takes the Exchange modification time so
                            // an unchanged item is skipped on the next sync.
                            sExpOnlySet = sExpOnlySet + ",ChangeDate=" + DataTools.gsDateTime2Sql(oExchangeContact.LastModifiedTime) + ",ChangeUser=" + DataTools.gsStr2Sql(sConnectionOwner);
                            DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sExpOnlySet, "ContactID=" + lContactID);

                            // The Exchange item is mapped to the contact row only when something
                            // was written.
                            ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Contacts, lContactID, oExchangeContact.Id.UniqueId, dChangeTime);
                        }



                        //#30440
                        Recordset oRScontact = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lContactID);
                        // The change log runs whenever the row exists, even when nothing was
                        // updated above.
                        if (oRScontact.EOF == false)
                        {
                            //#30227
                            ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Contacts", lContactID.ToString(), "", oRScont, oRScontact);

                            // Same 30-second 'Shop' reassignment as for addresses, but for the
                            // contact entity.
                            int iChangeLog = DataMethods.glGetDBValue(oClientInfo, "MAX(LogID)", "tsChangeLog", "EntityID=" + ((int)wfEnumEntities.Contacts).ToString() + " AND RecordID=" + lContactID + " AND ChangeDate>=DATEADD(s,-30,getdate()) AND UserName='Shop'",
                                                      0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (iChangeLog > 0)
                                DataMethods2.glDBUpdate(oClientInfo, "tsChangeLog", "UserName=" + DataTools.gsStr2Sql(sConnectionOwner), "LogID=" + iChangeLog);
                        }
                    }
                    else
                    {
                        // Insert
                        oDynCont.set_Prop("AddressID", lAddressID);
                        // The contact number is the address number plus a running index. Example:
                        // address "10045" with two contact rows of any state gives "10045.3".
                        string sAddrNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID,
                                                       "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        int iContNumber = DataMethods.glGetDBCount(oClientInfo, "tdContacts", "AddressID=" + lAddressID, "ContactID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        iContNumber = iContNumber + 1;
                        oDynCont.set_Prop("ContactNumber", sAddrNumber + "." + iContNumber);
                        oDynCont.set_Prop("CreationDate", oExchangeContact.DateTimeCreated);
                        oDynCont.set_Prop("CreationUser", sConnectionOwner);
                        string sColumns = "";
                        sExpOnlySet = "";
                        // The "1=2" filter returns no rows; the recordset only supplies the column
                        // layout for the insert expression.
                        Recordset oRSIns = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "1=2");
                        // The new ID is reserved before the insert expression is built, because it
                        // is part of the inserted values.
                        lContactID = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                        oDynCont.set_Prop("ContactID", lContactID);
                        DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDynCont, oRSIns, "", ref sColumns, ref sExpOnlySet);
                        oRSIns.Close();
                        // Nothing is inserted when the expression yields no columns.
                        if (Extensions.bIsNotNullOrEmpty(sColumns))
                        {
                            string sSql = "INSERT INTO tdContacts(" + sColumns + ")VALUES (" + sExpOnlySet + ")";
                            DataMethods2.glDBExecute(oClientInfo, sSql);

                            // Maps the Exchange item to the new contact row.
                            ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Contacts, lContactID, oExchangeContact.Id.UniqueId, dChangeTime);

                            Recordset contactAdd = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lContactID);
                            if (contactAdd.EOF == false)
                            {
                                ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Contacts", lContactID.ToString(), "", contactAdd);
                                // Reassigns every change-log row of this contact record to the
                                // connection owner.
                                DataMethods2.glDBUpdate(oClientInfo, "tsChangeLog", "UserName=" + DataTools.gsStr2Sql(sConnectionOwner), "EntityID=" + ((int)wfEnumEntities.Contacts).ToString() + " AND RecordID=" + lContactID);

                            }

                        }


                    }
                }
            }
            catch (Exception ex)
            {
                // Records the failure on oErrors, which makes gSyncRemoteItems stop without
                // storing the batch's sync state.
                oClientInfo.oErrors.bAdd("Exchange Save Address: " + ex.Message);
                oClientInfo.LogSysEvent("Exchange Save Address: " + ex.Message);
            }
            // Returns the IDs that were last assigned, including a newly created address or
            // contact ID.
            return (lAddressID) + ";" + (lContactID);
        }



        /// <summary>
        /// Fills a private address: Matchcode from Subject, else DisplayName; Name1 from the name
        /// parts; home phone as PhoneNr and business phone as PhoneNr2; home postal address; and
        /// finally Matchcode gets ", City" appended.
        /// </summary>
        private static void mFillAddressOnPrivateAddresses(ClientInfo oClientInfo, Contact oExchangeContact, DynamicObject oDyn)
        {
            if (oExchangeContact.Subject != null)
                oDyn.set_Prop("Matchcode", oExchangeContact.Subject);
            else
                oDyn.set_Prop("Matchcode", oExchangeContact.DisplayName);
            if (oExchangeContact.CompleteName != null)
            {
                // Title is taken whenever a CompleteName exists, even if it is null.
                oDyn.set_Prop("AddrTitle", oExchangeContact.CompleteName.Title);
                // GivenName plus Surname, trimmed; with no given name the full name is used, and
                // with neither Name1 is not set.
                if (oExchangeContact.CompleteName.GivenName != null)
                {
                    if (oExchangeContact.CompleteName.Surname != null)
                        oDyn.set_Prop("Name1", (oExchangeContact.CompleteName.GivenName + " " + oExchangeContact.CompleteName.Surname).Trim());
                    else
                        oDyn.set_Prop("Name1", oExchangeContact.CompleteName.GivenName);
                }
                else if (oExchangeContact.CompleteName.FullName != null)
                    oDyn.set_Prop("Name1", oExchangeContact.CompleteName.FullName);
            }
            // The department and position lookups can insert new rows into their tables.
            oDyn.set_Prop("Department", gsGetDepartmentName(oClientInfo, oExchangeContact.Department));
            oDyn.set_Prop("Position", gsGetPositionName(oClientInfo, oExchangeContact.JobTitle));
            oDyn.set_Prop("PhoneNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.HomePhone));
            oDyn.set_Prop("PhoneNr2", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.BusinessPhone));
            oDyn.set_Prop("FaxNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.HomeFax));
            oDyn.set_Prop("MobilePhone", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.MobilePhone));
            oDyn.set_Prop("Email", sGetEMail(oExchangeContact, EmailAddressKey.EmailAddress1));
            oDyn.set_Prop("Homepage", oExchangeContact.BusinessHomePage);
            // A failure to read the body is only logged; MemoText is then left unset.
            try
            {
                oDyn.set_Prop("MemoText", ExchangeMethods.msGetBodyText(oExchangeContact));
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("Exchange MemoText 1 " + ex.Message + " " + ex.StackTrace);
            }
            // Without a home address the location fields are set to empty text, so a removed
            // address also clears the local values.
            if (oExchangeContact.PhysicalAddresses.Contains(PhysicalAddressKey.Home))
            {
                PhysicalAddressEntry oPhysicalAddressEntry = oExchangeContact.PhysicalAddresses[PhysicalAddressKey.Home];
                oDyn.set_Prop("Street", oPhysicalAddressEntry.Street);
                oDyn.set_Prop("City", oPhysicalAddressEntry.City);
                oDyn.set_Prop("PostalCode", oPhysicalAddressEntry.PostalCode);
                oDyn.set_Prop("Country", sGetCountryID(oClientInfo, oPhysicalAddressEntry.CountryOrRegion));
            }
            else
            {
                oDyn.set_Prop("Street", "");
                oDyn.set_Prop("City", "");
                oDyn.set_Prop("PostalCode", "");
                oDyn.set_Prop("Country", "");
            }
            // Example: Matchcode "Meier Hans" and City "Bern" become "Meier Hans, Bern".
            if (oDyn.get_sProp("Matchcode", "").Length > 0 && oDyn.get_sProp("City", "").Length > 0)
                oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("City", ""));
        }


        /// <summary>
        /// Fills a company-only address from the business data, with the configured company title.
        /// The company name becomes Matchcode and Name1.
        /// </summary>
        private static void mFillAddressOnCompanyAddress(ClientInfo oClientInfo, Contact oExchangeContact, DynamicObject oDyn, string sCompanyAddrTitle)
        {
            oDyn.set_Prop("AddrTitle", sCompanyAddrTitle);
            if (oExchangeContact.CompanyName.Length > 0)
            {
                //#29596
                {
                    oDyn.set_Prop("Matchcode", oExchangeContact.CompanyName);
                    oDyn.set_Prop("Name1", oExchangeContact.CompanyName);
                }

            }
            // Business phone goes to PhoneNr and the second business phone to PhoneNr2.
            oDyn.set_Prop("PhoneNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.BusinessPhone));
            oDyn.set_Prop("PhoneNr2", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.BusinessPhone2));
            oDyn.set_Prop("FaxNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.BusinessFax));
            oDyn.set_Prop("MobilePhone", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.MobilePhone));
            oDyn.set_Prop("Email", sGetEMail(oExchangeContact, EmailAddressKey.EmailAddress1));
            oDyn.set_Prop("Homepage", oExchangeContact.BusinessHomePage);
            try
            {
                oDyn.set_Prop("MemoText", ExchangeMethods.msGetBodyText(oExchangeContact));
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("Exchange MemoText 2  " + ex.Message + " " + ex.StackTrace);
            }
            // Only the business postal address is used; without one the location fields are
            // cleared.
            if (oExchangeContact.PhysicalAddresses.Contains(Microsoft.Exchange.WebServices.Data.PhysicalAddressKey.Business))
            {
                PhysicalAddressEntry oPhysicalAddressEntry = oExchangeContact.PhysicalAddresses[PhysicalAddressKey.Business];
                oDyn.set_Prop("Street", oPhysicalAddressEntry.Street);
                oDyn.set_Prop("City", oPhysicalAddressEntry.City);
                oDyn.set_Prop("PostalCode", oPhysicalAddressEntry.PostalCode);
                oDyn.set_Prop("Country", sGetCountryID(oClientInfo, oPhysicalAddressEntry.CountryOrRegion));
            }
            else
            {
                oDyn.set_Prop("Street", "");
                oDyn.set_Prop("City", "");
                oDyn.set_Prop("PostalCode", "");
                oDyn.set_Prop("Country", "");
            }
            // Appends ", City" to Matchcode, as for private addresses.
            if (oDyn.get_sProp("Matchcode", "").Length > 0 && oDyn.get_sProp("City", "").Length > 0)
                oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("City", ""));
        }


        /// <summary>
        /// Fills the company address that a contact row hangs under. Unlike the other helpers, it
        /// sets no location fields when there is no business address.
        /// </summary>
        private static void mFillAddressOnAddressWithContact(ClientInfo oClientInfo, Contact oExchangeContact, DynamicObject oDyn, bool bExistingCompanyAddressFound, string sCompanyAddrTitle)
        {
            oDyn.set_Prop("AddrTitle", sCompanyAddrTitle);
            if (oExchangeContact.CompanyName.Length > 0)
            {
                //#29596
                {
                    oDyn.set_Prop("Matchcode", oExchangeContact.CompanyName);
                    oDyn.set_Prop("Name1", oExchangeContact.CompanyName);
                }
            }
            if (oExchangeContact.PhysicalAddresses.Contains(PhysicalAddressKey.Business))
            {
                PhysicalAddressEntry oPhysicalAddressEntry = oExchangeContact.PhysicalAddresses[PhysicalAddressKey.Business];
                oDyn.set_Prop("Street", oPhysicalAddressEntry.Street);
                oDyn.set_Prop("City", oPhysicalAddressEntry.City);
                oDyn.set_Prop("PostalCode", oPhysicalAddressEntry.PostalCode);
                oDyn.set_Prop("Country", sGetCountryID(oClientInfo, oPhysicalAddressEntry.CountryOrRegion));
                // For an existing company address the Matchcode is set to the plain company name,
                // without a city.
                if (bExistingCompanyAddressFound == false)
                {
                    if (oDyn.get_sProp("Matchcode", "").Length > 0 && oDyn.get_sProp("City", "").Length > 0)
                        oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("City", ""));
                }
            }
            //Die Homepage wird lieber bei der Adresse geführt
            if (oExchangeContact.BusinessHomePage != null && oExchangeContact.BusinessHomePage.Length > 0)
                oDyn.set_Prop("Homepage", oExchangeContact.BusinessHomePage);
            // Second business phone and business fax go to the address; the main business phone
            // goes to the contact row.
            oDyn.set_Prop("PhoneNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.BusinessPhone2));
            oDyn.set_Prop("FaxNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.BusinessFax));
        }


        /// <summary>
        /// Fills the person row in tdContacts with names, birthday, department, position, phones,
        /// e-mails, home address and the other address.
        /// </summary>
        private static void mFillContactOnAddressWithContact(ClientInfo oClientInfo, Contact oExchangeContact, DynamicObject oDyn)
        {
            // Title is only read when CompleteName exists.
            if (oExchangeContact.CompleteName != null)
                oDyn.set_Prop("AddrTitle", oExchangeContact.CompleteName.Title);
            // Matchcode is the display name, else "Surname GivenName".
            if (oExchangeContact.DisplayName != null && oExchangeContact.DisplayName.Length > 0)
                oDyn.set_Prop("Matchcode", oExchangeContact.DisplayName);
            oDyn.set_Prop("LastName", oExchangeContact.Surname);
            oDyn.set_Prop("FirstName", oExchangeContact.GivenName);
            if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("Matchcode", "")))
                oDyn.set_Prop("Matchcode", oExchangeContact.Surname + " " + oExchangeContact.GivenName);
            // TryGetProperty leaves the default DateTime when Birthday is missing, so that default
            // is written as empty text.
            DateTime dtBirthDay;
            oExchangeContact.TryGetProperty<DateTime>(Microsoft.Exchange.WebServices.Data.ContactSchema.Birthday, out dtBirthDay);
            if (dtBirthDay != new DateTime())
                oDyn.set_Prop("BirthDate", dtBirthDay);
            else
                oDyn.set_Prop("BirthDate", "");
            oDyn.set_Prop("Department", gsGetDepartmentName(oClientInfo, oExchangeContact.Department));
            oDyn.set_Prop("Position", gsGetPositionName(oClientInfo, oExchangeContact.JobTitle));
            // Business, home, second home, mobile, home fax and other fax numbers each map to
            // their own column; a missing key gives empty text.
            oDyn.set_Prop("PhoneNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.BusinessPhone));
            oDyn.set_Prop("PhoneNrPrivate", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.HomePhone));
            oDyn.set_Prop("MobilePhonePrivate", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.HomePhone2));
            oDyn.set_Prop("MobilePhone", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.MobilePhone));
            oDyn.set_Prop("FaxNrPrivate", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.HomeFax));
            oDyn.set_Prop("FaxNr", sGetPhoneNumber(oExchangeContact, PhoneNumberKey.OtherFax));
            oDyn.set_Prop("Email", sGetEMail(oExchangeContact, EmailAddressKey.EmailAddress1));
            oDyn.set_Prop("EMailPrivate", sGetEMail(oExchangeContact, EmailAddressKey.EmailAddress2));
            oDyn.set_Prop("Homepage", oExchangeContact.BusinessHomePage);
            // The home address fills the person's own location fields and is cleared when missing.
            if (oExchangeContact.PhysicalAddresses.Contains(PhysicalAddressKey.Home))
            {
                PhysicalAddressEntry oPhysicalAddressEntry = oExchangeContact.PhysicalAddresses[PhysicalAddressKey.Home];
                oDyn.set_Prop("Street", oPhysicalAddressEntry.Street);
                oDyn.set_Prop("City", oPhysicalAddressEntry.City);
                oDyn.set_Prop("PostalCode", oPhysicalAddressEntry.PostalCode);
                oDyn.set_Prop("Country", sGetCountryID(oClientInfo, oPhysicalAddressEntry.CountryOrRegion));
            }
            else
            {
                oDyn.set_Prop("Street", "");
                oDyn.set_Prop("City", "");
                oDyn.set_Prop("PostalCode", "");
                oDyn.set_Prop("Country", "");
            }
            // The other postal address fills the Company* fields; CompanyState is always set to
            // empty text.
            if (oExchangeContact.PhysicalAddresses.Contains(PhysicalAddressKey.Other))
            {
                PhysicalAddressEntry oPhysicalAddressEntry = oExchangeContact.PhysicalAddresses[PhysicalAddressKey.Other];
                oDyn.set_Prop("CompanyStreet", oPhysicalAddressEntry.Street);
                oDyn.set_Prop("CompanyCity", oPhysicalAddressEntry.City);
                oDyn.set_Prop("CompanyPostalCode", oPhysicalAddressEntry.PostalCode);
                oDyn.set_Prop("CompanyState", "");
                oDyn.set_Prop("CompanyCountry", sGetCountryID(oClientInfo, oPhysicalAddressEntry.CountryOrRegion));
            }
            else
            {
                oDyn.set_Prop("CompanyStreet", "");
                oDyn.set_Prop("CompanyCity", "");
                oDyn.set_Prop("CompanyPostalCode", "");
                oDyn.set_Prop("CompanyState", "");
                oDyn.set_Prop("CompanyCountry", "");
            }
        }


        /// <summary>
        /// Runs after each address write that produced an update expression.
        /// </summary>
        private static void gSetAddressAsFavorite(ClientInfo oClientInfo, int lConnectionID, int lAddressID)
        {
            string sAddressSyncFromDorrador = DataMethods.gsGetDBValue(oClientInfo, "AddressSyncFromDorrador", "TdExchangeConnections", "ExchangeConnectionID=" + lConnectionID,
                ""
                , PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The address is marked as favourite only when the connection's
            // AddressSyncFromDorrador setting is "Favorites". Any other value leaves the flag
            // unchanged.
            switch (sAddressSyncFromDorrador)
            {
                case "Favorites":
                    // Sets IsFavorite to -1, the same flag value this file uses for Inactive.
                    DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "IsFavorite=-1", "AddressID=" + lAddressID);
                    break;
            }
        }


        /// <summary>
        /// Maps a department description to a short department name and creates the entry when it
        /// is missing. Descriptions are cut to 50 characters. Null or empty input, and any
        /// exception, give empty text.
        /// </summary>
        public static string gsGetDepartmentName(ClientInfo oClientInfo, string sDepartmentDesc)
        {
            try
            {
                string sResult;
                if (sDepartmentDesc != null && sDepartmentDesc.Length > 0)
                {
                    if (sDepartmentDesc.Length > 50)
                        sDepartmentDesc = sDepartmentDesc.Substring(0, 50);
                    // An existing entry with exactly this description is reused as is.
                    sResult = DataMethods.gsGetDBValue(oClientInfo, "ContactDepartmentName", "tdContactDepartments",
                        "ContactDepartmentDesc=" + DataTools.gsStr2Sql(sDepartmentDesc), ""
                        , PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (Extensions.bIsNullOrEmpty(sResult))
                    {
                        // Descriptions of up to 8 characters become their own name. Longer ones
                        // use their first 8 characters plus a two-digit suffix.
                        if (sDepartmentDesc.Length > 8)
                        {
                            sResult = sDepartmentDesc.Substring(0, 8);
                            // The LIKE pattern [0-9][0-9] matches the prefix plus two digits.
                            // Example: "Customer Service" has prefix "Customer"; with "Customer03"
                            // as the highest match the result is "Customer04", with no match it is
                            // "Customer01".
                            sResult = DataMethods.gsGetDBValue(oClientInfo, "MAX(ContactDepartmentName)", "tdContactDepartments",
                                "ContactDepartmentName LIKE " + DataTools.gsStr2Sql(sResult + "[0-9][0-9]"), ""
                                , PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (Extensions.bIsNullOrEmpty(sResult))
                                sResult = sDepartmentDesc.Substring(0, 8) + "01";
                            else if (sResult.Length == 10)
                                sResult = sResult.Substring(0, 8) + (DataTypeFunctions.glCInt(sResult.Substring(8, 2)) + 1).ToString("00");
                            else
                                sResult = sDepartmentDesc.Substring(0, 8) + "01";
                        }
                        else
                        {
                            // Example: "Sales" has 5 characters and is stored as its own name.
                            sResult = sDepartmentDesc;
                        }
                        // The new entry is stored with the description it came from, so the next
                        // lookup finds it directly.
                        DataMethods2.glDBExecute(oClientInfo,
                            "INSERT INTO tdContactDepartments (ContactDepartmentName,ContactDepartmentDesc) " +
                            " VALUEs (" + DataTools.gsStr2Sql(sResult) + "," + DataTools.gsStr2Sql(sDepartmentDesc) + ")");
                    }
                }
                else
                    sResult = "";
                return sResult;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Same lookup and creation as gsGetDepartmentName, on tdContactPositions. Example:
        /// "Project Manager" with highest match "Project 07" gives "Project 08".
        /// </summary>
        public static string gsGetPositionName(ClientInfo oClientInfo, string sPositionDesc)
        {
            try
            {
                string sResult;
                if (sPositionDesc != null && sPositionDesc.Length > 0)
                {
                    if (sPositionDesc.Length > 50)
                        sPositionDesc = sPositionDesc.Substring(0, 50);
                    sResult = DataMethods.gsGetDBValue(oClientInfo, "ContactPositionName", "tdContactPositions",
                        "ContactPositionDesc=" + DataTools.gsStr2Sql(sPositionDesc), ""
                        , PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (Extensions.bIsNullOrEmpty(sResult))
                    {
                        // Only descriptions longer than 8 characters get a numbered name.
                        if (sPositionDesc.Length > 8)
                        {
                            sResult = sPositionDesc.Substring(0, 8);
                            sResult = DataMethods.gsGetDBValue(oClientInfo, "MAX(ContactPositionName)", "tdContactPositions",
                                "ContactPositionName LIKE " + DataTools.gsStr2Sql(sResult + "[0-9][0-9]"), ""
                                , PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (Extensions.bIsNullOrEmpty(sResult))
                                sResult = sPositionDesc.Substring(0, 8) + "01";
                            else if (sResult.Length == 10)
                                sResult = sResult.Substring(0, 8) + (DataTypeFunctions.glCInt(sResult.Substring(8, 2)) + 1).ToString("00");
                            else
                                sResult = sPositionDesc.Substring(0, 8) + "01";
                        }
                        else
                        {
                            sResult = sPositionDesc;
                        }
                        // Stores the new position name with its description for later lookups.
                        DataMethods2.glDBExecute(oClientInfo,
                            "INSERT INTO tdContactPositions (ContactPositionName,ContactPositionDesc) " +
                            " VALUEs (" + DataTools.gsStr2Sql(sResult) + "," + DataTools.gsStr2Sql(sPositionDesc) + ")");
                    }
                }
                else
                    sResult = "";
                return sResult;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Converts RTF text to plain text. Placeholder tokens are first replaced with escape
        /// sequences, then the text is parsed by a RichTextBox. If anything throws, the input is
        /// returned with the replacements already applied.
        /// </summary>
        private static string gsGetPlainTextFromRTF(string sRTFText)
        {
            string sResult = "";
            try
            {
                if (Extensions.bIsNullOrEmpty(sRTFText))
                    sResult = "";
                else
                {
                    sRTFText = sRTFText.Replace("{APO}", "\'");
                    sRTFText = sRTFText.Replace("{TAB}", "   ");
                    // "\\n" in C# is a backslash followed by n, not a newline character.
                    sRTFText = sRTFText.Replace("{NL}", "\\n");
                    sRTFText = sRTFText.Replace("{CRLF}", "\\n");
                    // This literal is four backslash characters.
                    sRTFText = sRTFText.Replace("{DBS}", "\\\\\\\\");
                    // Parsing depends on System.Windows.Forms; the control is disposed after
                    // reading Text.
                    using (System.Windows.Forms.RichTextBox foo = new System.Windows.Forms.RichTextBox())
                    {
                        foo.Rtf = sRTFText;
                        sResult = foo.Text;
                    }
                    // Strips any "owidctlpar" text left over after parsing.
                    sResult = sResult.Replace("owidctlpar", "");
                }
            }
            catch
            {
                sResult = sRTFText;
            }
            return sResult;
        }

        /// <summary>
        /// Looks up a country ID by its description and falls back to "CH" when the lookup returns
        /// empty.
        /// </summary>
        private static string sGetCountryID(ClientInfo oClientInfo, string sCountryOrRegion)
        {
            string sCountryID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "CountryDesc=" + DataTools.gsStr2Sql(sCountryOrRegion)
                                                        , ""
                                                        , PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (Extensions.bIsNullOrEmpty(sCountryID))
                sCountryID = "CH";
            return sCountryID;
        }


        /// <summary>
        /// Empty text when the contact has no number under this key.
        /// </summary>
        private static string sGetPhoneNumber(Contact oExchangeContact, PhoneNumberKey oPhoneNumberKey)
        {
            if (oExchangeContact.PhoneNumbers.Contains(oPhoneNumberKey))
                return oExchangeContact.PhoneNumbers[oPhoneNumberKey];
            else
                return "";
        }


        /// <summary>
        /// Returns the address of the entry, or empty text when the key is missing.
        /// </summary>
        private static string sGetEMail(Contact oExchangeContact, EmailAddressKey oEmailAddressKey)
        {
            if (oExchangeContact.EmailAddresses.Contains(oEmailAddressKey))
                return oExchangeContact.EmailAddresses[oEmailAddressKey].Address;
            else
                return "";
        }

        /// <summary>
        /// Deactivates the local records mapped to a deleted Exchange item and always returns true.
        /// A mapped contact is deactivated on its own. Otherwise an address mapped without a
        /// contact is deactivated together with all of its active contacts. Each change gets a
        /// change-log entry.
        /// </summary>
        public static bool gbDeleteRemoteAddressInLocal(ClientInfo oClientInfo, int lConnectionID, string sItemID, string sConnectionOwner)
        {
            int iId = 0;
            int iIdColT = 0;
            // Looks up a contact whose EntityID 1050 mapping has this Exchange ID, compared
            // case-sensitively.
            iIdColT = DataMethods.glGetDBValue(oClientInfo, "Contactid",
                                "vwExchangeAddresses ea " + StringFunctions.vbCrLf() +
                                "LEFT JOIN tdExchangeRecordItems eriContact ON ea.ContactID=eriContact.RecordID AND eriContact.EntityID=1050  AND eriContact.ExchangeConnectionID IN (" + lConnectionID + ")" + StringFunctions.vbCrLf()
                                ,
                                "ContactID>0 AND eriContact.ExchangeItemID=" + DataTools.gsStr2Sql(sItemID) + "  COLLATE Latin1_General_CS_AS ", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient
                               );

            // The address mapping is only searched when no contact matched.
            if (iIdColT == 0)
            {
                //Wenn die Addresse einen Contact hat, brauche ich das Adressbuch hier nicht bearbeiten
                iId = DataMethods.glGetDBValue(oClientInfo, "AddressID",
                                "vwExchangeAddresses ea " + StringFunctions.vbCrLf() +
                                "LEFT JOIN TdExchangeRecordItems eriAddress ON ea.AddressID=eriAddress.RecordID AND eriAddress.EntityID=1000  AND eriAddress.ExchangeConnectionID IN (" +
                                    lConnectionID + ") " + StringFunctions.vbCrLf()
                                ,
                                "ContactID=0 AND eriAddress.ExchangeItemID=" + DataTools.gsStr2Sql(sItemID) + "  COLLATE Latin1_General_CS_AS ", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient
                               );
            }
            if (iIdColT > 0)
            {
                // Only the contact is deactivated; its company address stays active.
                DataMethods2.glDBUpdate(oClientInfo, "tdContacts", "Inactive=-1" +
                                        ",ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now) + ",ChangeUser=" + DataTools.gsStr2Sql(sConnectionOwner), "Inactive=0 AND ContactID=" + iIdColT);

                ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Contacts", iIdColT.ToString(), "", "Inactive", "0", "-1");
            }
            else if (iId > 0)
            {
                // Read before the update so the list still holds the contacts that were active,
                // for the change-log loop below.
                Recordset rsCont = DataMethods.grsGetDBRecordset(oClientInfo, "ContactID", "tdContacts", "Inactive=0 AND AddressID=" + iId);

                DataMethods2.glDBUpdate(oClientInfo, "tdContacts", "Inactive=-1" +
                                        ",ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now) + ",ChangeUser=" + DataTools.gsStr2Sql(sConnectionOwner), "Inactive=0 AND AddressID=" + iId);

                // One change-log entry per contact deactivated above.
                while(rsCont.EOF == false)
                {
                    ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Contacts", rsCont["ContactID"].sValue, "", "Inactive", "0", "-1");
                    rsCont.MoveNext();
                }

				//#32682 Firmenadresse wird nicht gelöscht vom wfConnectionService
                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "Inactive=-1" +
                                        ",ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now) + ",ChangeUser=" + DataTools.gsStr2Sql(sConnectionOwner), "Inactive=0 AND AddressID=" + iId);

                // The address itself gets a change-log entry after its contacts.
                ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Addresses", iId.ToString(), "", "Inactive", "0", "-1");
			}
            return true;
        }


        /// <summary>
        /// Creates a new address row by copying the template row inside a transaction, and returns
        /// the new ID, or 0 when the commit fails. Exceptions are logged, rolled back and rethrown.
        /// </summary>
        public static int glCopyAddress(ClientInfo oClientInfo, int lTemplateAddressID)
        {
            try
            {

                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                //Adresse kopieren
                Recordset oRSOrig = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID = " + lTemplateAddressID);
                // A missing template gives an empty new record, so the copy starts from a blank
                // row.
                if (oRSOrig.EOF)
                    oRSOrig.AddNew();

                string sExpOnlySet;
                int lNextAddressID;

                //#26160
                lNextAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                // The new ID must be set before the insert statement is generated from the
                // recordset.
                oRSOrig.get_Fields("AddressID").Value = lNextAddressID;
                sExpOnlySet = DataTools.gsGetInsertStmt(oRSOrig, "tdAddresses");

                DataMethods2.glDBExecute(oClientInfo, sExpOnlySet);
                oRSOrig = null;
                // Clears the ERP ID and change data and sets creation data to now and the current
                // user; the save path then sets CreationDate and CreationUser again through its
                // update expression.
                sExpOnlySet = "AddressERPID = NULL " +
                    ", CreationDate=" + DataTools.gsDateTime2Sql(DateTime.Now) +
                    ", CreationUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) +
                    ", ChangeDate=NULL, ChangeUser=NULL";
                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sExpOnlySet, "AddressID=" + lNextAddressID);

                // Both statements commit together; a failed commit returns 0, which the caller
                // stores as the address ID.
                if (oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                    return lNextAddressID;
                else
                    return 0;
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in glCopyAddress: " + e.Message);
                // Rolls back the partly written copy before the exception is passed on to the
                // caller.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw e;
            }
        }
    }
}
