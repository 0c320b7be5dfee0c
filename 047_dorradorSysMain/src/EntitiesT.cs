/*
 * Deletes entity records through the event system and then clears group-tree values that pointed
 * at the removed record. Entity metadata (table, index field, group-tree field) comes from the
 * master data source, and record data from the client source. gbDeleteEntity runs the general
 * before event, the entity-specific before event and the after event inside one transaction. No
 * delete statement is issued here, so removing the row is left to the event handlers. After the
 * commit, mbDeleteGroupTree sets the group field to Null in every row whose tree value starts with
 * the deleted record's value.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;


namespace dorrador.Sys.Main
{

    public class EntitiesT
    {
        public static bool gbDeleteEntity(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, int lIndex, ref string sMsg)
        {
            // Numeric indexes are passed to the string overload as text, so 42 becomes "42".
            return gbDeleteEntity(oClientInfo, sEntity, Convert.ToString(lIndex), ref sMsg);
        }

        public static bool gbDeleteEntity(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, string sIndex, ref string sMsg)
        {
            string sTable = "";
            string sDBIndexField = "";
            string sGroupField = "";
            string sGroupValue = "";
            string sError = "";

            // An empty entity name fails before any database access, with the translated message
            // in sMsg and false as the result.
            if (sEntity.bIsNullOrEmpty())
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "gbDeleteEntity: Entity nicht angegeben");
                return false;
            }

            try
            {
                sGroupField = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ISNULL(grouptreefield,'')", "tsentities", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", wfEnumDataSources.wfDataSourceMaster);
                sDBIndexField = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ISNULL(DBIndexField,'')", "tsentities", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", wfEnumDataSources.wfDataSourceMaster);
                sTable = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ISNULL(DBTableName,'')", "tsentities", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", wfEnumDataSources.wfDataSourceMaster);

                if (sGroupField.bIsNullOrEmpty())
                {
                    // Without a configured group-tree field, the name is derived by dropping the
                    // last character of the entity name and appending "Tree", so "Articles" gives
                    // "ArticleTree".
                    sGroupField = sEntity.Substring(0, sEntity.Length - 1) + "Tree";
                }

                // The record's tree value is read only when the group field is registered as a
                // subtree field. It must be read now, before the events run, because after a
                // successful delete the row can no longer be queried.
                if (dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, "*", "tsEntityTrees", "subtreefield=" + sGroupField.gs2Sql(), wfEnumDataSources.wfDataSourceMaster))
                    sGroupValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ISNULL(" + sGroupField + ",'')", sTable, sDBIndexField + "=" + DataTools.gsStr2Sql(sIndex), "", wfEnumDataSources.wfDataSourceClient);

                // From here on, every failure path rolls back, so a failure in any of the three
                // events ends with a rollback of this transaction.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // BeforeEvent
                // Für das Löschen von Entities kann auch ein global bevorstehendes Löschen
                // entdeckt werden. Das Objekt, das hierbei returniert wird kann die Struktur
                // 'Entity/Index' oder 'Entity/IndexField' haben.
                DynamicObject poObj = new DynamicObject();
                poObj["Entity"] = sEntity;
                poObj["Index"] = sIndex;

                // The general event receives entity and index as a DynamicObject, so handlers of
                // GeneralDeleteEvent see every entity type. A false result copies its error into
                // sMsg.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "EntityDelete", "GeneralDeleteEvent", "", poObj, ref sError))
                {
                    sMsg = sError;
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // spezielle Entity Delete Events
                if (!SysEvents.gbRaiseBeforeEvent(oClientInfo, "EntityDelete", sEntity, sIndex, ref sError))
                {
                    sMsg = sError;
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // AfterEvent
                if (!SysEvents.gbRaiseAfterEvent(oClientInfo, "EntityDelete", sEntity, sIndex, ref sError))
                {
                    sMsg = sError;
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // The commit result becomes the method's result. The group-tree cleanup below runs
                // after the commit and does not change that result.
                bool result = oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                if (!sGroupValue.bIsNullOrEmpty())
                {
                    // Cleanup happens only if the record no longer exists after the events. If it
                    // is still there, its tree values stay untouched.
                    if (!dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, "*", sTable, sDBIndexField + "=" + DataTools.gsStr2Sql(sIndex), wfEnumDataSources.wfDataSourceClient))
                    {
                        string sMsgDefault = "";
                        // bGroupIsTreeValue is true because sGroupValue already holds the tree
                        // value, not an index. The cleanup's message and return value are
                        // discarded.
                        mbDeleteGroupTree(oClientInfo, sEntity, sGroupValue, ref sMsgDefault, "", true);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any exception rolls back the transaction, puts its message into sMsg and is
                // thrown again to the caller.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                sMsg = ex.Message;

                throw ex;
            }
        }


        /// <summary>
        /// Entity löschen mit Info Event, siehe auch gsReadyToDelete, spart Schreibarbeit in der Definition des ZubehörModells
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sEntity"></param>
        /// <param name="vntIndex"></param>
        /// <returns>Dann gibt es als Rückgabe den Message String, sonst NULL</returns>
        public static string gsDeleteEntityInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntIndex)
        {
            // Uses the same empty-entity check as gbDeleteEntity, but returns the translated
            // message instead of a flag.
            if (sEntity.bIsNullOrEmpty())
            {
                return Dictionary.gsTranslate(oClientInfo, "gbDeleteEntity: Entity nicht angegeben");
            }

            // Convert.ToString turns a null index into an empty string. The info event's answer is
            // returned unchanged.
            return SysEvents.gsRaiseInfoEvent(oClientInfo, "EntityDelete", sEntity, Convert.ToString(vntIndex));
        }


        /// <summary>
        /// Sets the group-tree field to Null for all rows whose tree value begins with a given
        /// value. sGroup is either that tree value (bGroupIsTreeValue true) or the index of a
        /// record whose tree value is looked up first. Returns false when the entity is unknown or
        /// no tree value is found.
        /// </summary>
        private static bool mbDeleteGroupTree(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, string sGroup, ref string sErrorMsg, string sAdditionalClause, bool bGroupIsTreeValue)
        {
            try
            {
                string sQuery, sValue;

                //' Wert des Gruppenfeldes der betreffenden Entität holen.
                Recordset oRs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsEntities", "EntityName=" + sEntity.gs2Sql(), "", "", wfEnumDataSources.wfDataSourceMaster);
                // An entity without a tsEntities row has nothing to clean up.
                if (oRs.EOF) return false;

                string sGroupValue;
                string sTable = oRs["DBTableName"].sValue;
                string sIndexField = oRs["DBIndexField"].sValue;
                string sDefaultClause;
                bool bStringIndex;
                sGroupValue = oRs["GroupTreeField"].sValue;

                //' Sämtliche Gruppenfelder im betreffenden Subtree löschen.
                sDefaultClause = oRs["DBDefaultClause"].sValue;
                // Placeholders in the default clause are replaced by the current database, user,
                // division number and language before the clause joins the query.
                sDefaultClause = dorrador.Sys.Tools.StringFunctions.Replace(sDefaultClause, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
                sDefaultClause = dorrador.Sys.Tools.StringFunctions.Replace(sDefaultClause, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
                sDefaultClause = dorrador.Sys.Tools.StringFunctions.Replace(sDefaultClause, "$Division$", oClientInfo.oClientProperties.lDivisionNr, true);
                sDefaultClause = dorrador.Sys.Tools.StringFunctions.Replace(sDefaultClause, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);




                // Uses the same derived-name rule as gbDeleteEntity when GroupTreeField is empty.
                if (sGroupValue.bIsNullOrEmpty()) sGroupValue = dorrador.Sys.Tools.StringFunctions.Left(sEntity, dorrador.Sys.Tools.StringFunctions.Len(sEntity) - 1) + "Tree"; 

                if (!bGroupIsTreeValue)
                {
                    // DBIndexFieldType 0 marks a string index, which is quoted. Any other type is
                    // compared as an integer, so sGroup "17" gives IndexField = 17.
                    bStringIndex = oRs["DBIndexFieldType"].lValue == 0;

                    if (bStringIndex)
                        sQuery = sIndexField + " = " + sGroup.gsStr2Sql();
                    else
                        sQuery = sIndexField + " = " + DataTypeFunctions.glCInt(sGroup);
                    sQuery = DataTools.gsClauseAnd(sQuery, sDefaultClause);
                    sQuery = DataTools.gsClauseAnd(sQuery, sAdditionalClause, sAdditionalClause.bIsNotNullOrEmpty());
                    sValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sGroupValue, sTable, sQuery, "", wfEnumDataSources.wfDataSourceClient);
                }
                else
                    sValue = sGroup;

                if (sValue.bIsNotNullOrEmpty())
                {
                    // The like pattern matches the value itself and every descendant: for tree
                    // value "0102", rows holding "0102" or "010203" are set to Null.
                    sQuery = sGroupValue + " like " + (sValue + "%").gs2Sql();
                    sQuery = DataTools.gsClauseAnd(sQuery, sDefaultClause);
                    sQuery = DataTools.gsClauseAnd(sQuery, sAdditionalClause, sAdditionalClause.bIsNotNullOrEmpty());
                    dorrador.Sys.Data.DataMethods2.glDBUpdate(oClientInfo, sTable, sGroupValue + " = Null", sQuery);
                    // True only reports that the update was issued; the number of changed rows is
                    // not checked.
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Errors are logged under the name gbDeleteGroupTree and then thrown again.
                oClientInfo.LogSysEvent("Error in gbDeleteGroupTree: " + ex.Message);
                throw ex;
            }

        }


    }
}
