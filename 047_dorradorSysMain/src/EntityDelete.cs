/*
 * Handles entity-delete events by running the rules stored in tsEntityDelete for the entity named
 * in sEventName. A rule can run an action unconditionally, choose between a true and a false
 * action through an existence query, or stop with a message. All actions run inside one
 * transaction, which is committed after the last rule or rolled back on an abort. OnBefore runs
 * the same rules as OnAfter, and OnInfo does nothing.
 */
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;



namespace dorrador.Sys.Main
{
    public class EntityDelete : ISysEvents
    {
        public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
            // Starts as an error so every early return reports failure; only a successful commit
            // clears it.
            bError = true;

            if (sPublisher != "EntityDelete")
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "gbEntityDelete: Fehlerhafter Publisher") + " " + sPublisher;
                return;
            }

            if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "gbEntityDelete: Fehler beim Öffnen der Transaktion");
                return;
            }

            // Single quotes in the parameter are doubled before it replaces $1 in SQL text, so
            // O'Neil becomes O''Neil. A null parameter stays null.
            string sSqlParams = sParams == null ? sParams : sParams.Replace("'", "''");

            // Rules are applied in DeleteIndex order.
            Recordset oRs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsEntityDelete", "EntityName=" + DataTools.gsStr2Sql(sEventName), "", "DeleteIndex", wfEnumDataSources.wfDataSourceMaster);

            while (!oRs.EOF)
            {
                // Rules belonging to a module that is not available are skipped.
                if (AddInModules.gbModuleAvailable(oClientInfo, oRs["PartnerID"].sValue, oRs["ModuleID"].sValue))
                {
                    string sQuery = oRs.get_Fields("ExistsQuery").sValue;
                    string sTrueAction = oRs.get_Fields("TrueAction").sValue;
                    string sFalseAction = oRs.get_Fields("FalseAction").sValue;
                    bool bExists;
                    wfEnumDataSources eDataSource = (wfEnumDataSources)oRs.get_Fields("DataSource").lValue;

                    if (sQuery.bIsNullOrEmpty())
                    {
                        if (sTrueAction.bIsNotNullOrEmpty())
                            dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, StringFunctions.Replace(sTrueAction, "$1", sSqlParams, true), eDataSource);
                    }
                    else
                    {
                        sQuery = StringFunctions.Replace(sQuery, "$1", sSqlParams, true);
                        // The configured query is wrapped so it always returns one row with 1 or
                        // 0, which is then read as a boolean.
                        sQuery = "IF EXISTS(" + sQuery + ") SELECT 1 ELSE SELECT 0";

                        Recordset oRsAtt = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery, eDataSource);
                        bExists = oRsAtt.get_Fields(0).bValue;
                        // When nothing exists, the false action takes the true action's place, so
                        // the code below handles both outcomes.
                        if (!bExists)
                            sTrueAction = sFalseAction;

                        // EXIT with a MessageText rolls back and returns with bError still true.
                        // EXIT without a MessageText only clears sMsg and continues with the next
                        // rule.
                        if (sTrueAction == "EXIT")
                        {
                            sMsg = "";
                            if (!((DataTypeFunctions.IsDBNull(oRs.get_Fields("MessageText").Value))))
                            {
                                sMsg = Dictionary.gsTranslate(oClientInfo, oRs.get_Fields("MessageText").sValue);

                                // unter Fehlermeldung abbrechen
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return;
                            }
                        }
                        else if (sTrueAction.bIsNotNullOrEmpty())
                            dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, StringFunctions.Replace(sTrueAction, "$1", sSqlParams, true), eDataSource);
                    }
                }

                oRs.MoveNext();
            }
            oRs.Close();

            // bError becomes false only if the commit succeeds.
            if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "gbEntityDelete: Fehler beim Abschließen der Transaktion");
                return;
            }
            else
                bError = false;
        }

        public void OnBefore(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
            // The before stage runs exactly the same rules as the after stage.
            OnAfter(oClientInfo, sPublisher, sEventName, sParams, ref bError, ref sMsg);
        }

        public void OnInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {
        }
    }
}
