/*
 * Runs a business search in the background. gbStartMainSearch reloads the client info, starts a
 * thread on _mRunSearch and returns at once. The worker clears the user's rows in
 * tsTempSearchResults, then walks tsBusinessSearch in SearchIndex order and, for each entity the
 * user selected and may use, copies matching rows into that table. Two client values carry shared
 * state: BusinessSearch_LastSearchText doubles as a cancel signal, since a newer text makes
 * mbStopSearch end an older run, and BusinessSearch_Running is -1 during a run and 0 afterwards.
 * gsGetBusinessSearchEntities builds the stored entity list.
 */
using dorrador.Sys.Data;
using System;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.AspGeneral
{
    public class BusinessSearch
    {
        /// <summary>
        /// Returns false only if reloading the client info or starting the thread throws; the
        /// search's own failures show up only in the system event log.
        /// </summary>
        public static bool gbStartMainSearch(ClientInfo oClientInfo, DynamicObject oProps)
        {
            try
            {
                ClientInfo oNewClientInfo = ClientLogin.goGetClientInfo(oClientInfo.sClientID, oClientInfo.sAppName);
                oNewClientInfo.sAppName = oClientInfo.sAppName;

                // Both values travel to the thread as one array and are unpacked in the same order
                // in _mRunSearch.
                object[] oData = new object[] {oNewClientInfo, oProps};
                var oThread = new System.Threading.Thread(_mRunSearch);
                oThread.Start(oData);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private static void _mRunSearch(object args)
        {
            ClientInfo oClientInfo = null;
            DynamicObject oProps = null;

            // Malformed arguments end the thread quietly, before any client value is touched.
            try
            {
                object[] oData = new object[2];
                oData = (object[]) args;
                oClientInfo = (ClientInfo) oData.GetValue(0);
                oProps = (DynamicObject) oData.GetValue(1);
            }
            catch
            {
                return;
            }

            try
            {
                string sSearchText, sBusinessSearchEntities, sCurrentUser,  sLastSearch, sEntityName;
                int iEntityID;
                bool bHasAddInModule, bStopSearch;
                Recordset oRs, oRs2;
                int iSearchID;
                string sQuery;

                sSearchText = ClientValues.gsGetClientValue(oClientInfo, "BusinessSearch_SearchText");
                sBusinessSearchEntities = User.gsGetUserPreference(oClientInfo, "BusinessSearch_Entities");
                sCurrentUser = oClientInfo.oClientProperties.sCurrentUser;

                sLastSearch = ClientValues.gsGetClientValue(oClientInfo, "BusinessSearch_LastSearchText");
                // Repeating the previous text redoes nothing and leaves the earlier results in
                // place; the finally block still runs on this return.
                if (sLastSearch == sSearchText)
                    return;

                // Only this user's earlier results are removed; other users' rows in the shared
                // table stay.
                DataMethods2.glDBDelete(oClientInfo, "tsTempSearchResults", "UserInitials=" + Extensions.gs2Sql(sCurrentUser));

                ClientValues.gbSetClientValue(oClientInfo, "BusinessSearch_Running", -1);
                // Storing the new text here is what lets an older thread, still running, see
                // through mbStopSearch that it has been replaced.
                ClientValues.gbSetClientValue(oClientInfo, "BusinessSearch_LastSearchText", sSearchText);

                // ChatBot entries never take part in the search.
                oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsBusinessSearch", "EntityName<>'ChatBot'",
                    "", "SearchIndex", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                while (!oRs.EOF)
                {
                    // Checked before each entity and again before each result row, so a replaced
                    // run stops within one row.
                    bStopSearch = mbStopSearch(oClientInfo, sSearchText);
                    if (bStopSearch)
                    {
                        ClientValues.gbSetClientValue(oClientInfo, "BusinessSearch_Running", 0);
                        return;
                    }

                    // Three gates in turn: the entity name must occur in the user's preference
                    // string, its add-in module must be available, and the user's edition must
                    // allow it; each check runs only if the earlier ones passed.
                    bHasAddInModule = StringFunctions.InStr(1, sBusinessSearchEntities, oRs.get_Item("EntityName").sValue, true) > 0;
                    if (bHasAddInModule) bHasAddInModule = AddInModules.gbModuleAvailable(oClientInfo, oRs.get_Item("PartnerID").sValue, oRs.get_Item("ModuleID").sValue);
                    if (bHasAddInModule) bHasAddInModule = Editions.gbCheckUserEditions(oClientInfo, oRs.get_Item("Edition").sValue);

                    if (bHasAddInModule)
                    {
                        sEntityName = oRs.get_Item("EntityName").sValue;
                        // Looked up once per entity and written into every result row for it.
                        iEntityID = DataMethods.glGetDBValue(oClientInfo, "EntityID", "tsEntities", "EntityName=" + Extensions.gs2Sql(sEntityName), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                        oRs2 = Entities.grsGetBusinessSearch(oClientInfo, sEntityName, sSearchText);
                        if (oRs2 != null)
                        {
                            while (!oRs2.EOF)
                            {
                                bStopSearch = mbStopSearch(oClientInfo, sSearchText);
                                if (bStopSearch)
                                {
                                    ClientValues.gbSetClientValue(oClientInfo, "BusinessSearch_Running", 0);
                                    return;
                                }

                                // Every row gets a fresh SearchID; RecordID is fixed at 0, and
                                // result columns 1 to 3 fill RecordID2, Desc1 and Desc2, cut to
                                // 100, 255 and 255 characters.
                                iSearchID = RecordID.glGetNextRecordID(oClientInfo, "tsTempSearchResults");
                                sQuery = "INSERT INTO tsTempSearchResults(SearchID, UserInitials, EntityID, RecordID, RecordID2, Desc1, Desc2) VALUES ( " + iSearchID.ToString() + ", " + Extensions.gs2Sql(sCurrentUser) + ", " + iEntityID.ToString() + ", 0," + Extensions.gs2Sql(StringFunctions.Left(oRs2.get_Item(1).sValue, 100)) + ", " + Extensions.gs2Sql(StringFunctions.Left(oRs2.get_Item(2).sValue, 255)) + ", " + Extensions.gs2Sql(StringFunctions.Left(oRs2.get_Item(3).sValue, 255)) + ")";

                                DataMethods2.glDBExecute(oClientInfo, sQuery);

                                oRs2.MoveNext();
                            }

                            oRs2.Close();
                        }
                    }

                    oRs.MoveNext();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, since an exception escaping a thread
                // would end the process.
                oClientInfo.LogSysEvent("BusinessSearch RunSearch: " + ex.Message + " / " + ex.StackTrace);
            }
            finally
            {
                // Runs on every exit, including the early returns, so BusinessSearch_Running
                // always ends at 0.
                ClientValues.gbSetClientValue(oClientInfo, "BusinessSearch_Running", 0);
            }
        }

        /// <summary>
        /// True once a different search text has been stored since this run began.
        /// </summary>
        private static bool mbStopSearch(ClientInfo oClientInfo, string sSearchText)
        {
            string sLastSearch;
            sLastSearch = ClientValues.gsGetClientValue(oClientInfo, "BusinessSearch_LastSearchText");
            if (sLastSearch != sSearchText)
                return true;
            else
                return false;
        }

        /// <summary>
        /// When the preference is empty or holds "empty", the list is rebuilt from rows with
        /// IsDefault=-1; default rows Contacts then Projects give "Contacts;Projects". The result
        /// is saved back as the preference either way.
        /// </summary>
        public static string gsGetBusinessSearchEntities(ClientInfo oClientInfo)
        { 
            string sEntities = User.gsGetUserPreference(oClientInfo, "BusinessSearch_Entities");

            if (sEntities.bIsNullOrEmpty() || sEntities == "empty")
            {
                sEntities = "";
                
                Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "EntityName", "tsBusinessSearch", "IsDefault=-1", "", "SearchIndex", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                while (!oRs.EOF)
                {
                    // The separator goes only between names, so the list never starts with a
                    // semicolon.
                    if (sEntities.bIsNotNullOrEmpty())
                        sEntities = sEntities + ";";

                    sEntities = sEntities + oRs.get_Item(0).sValue;

                    oRs.MoveNext();
                }
            }

            User.gbSetUserPreference(oClientInfo, "BusinessSearch_Entities", sEntities);

            return sEntities;
        }

    }
}
