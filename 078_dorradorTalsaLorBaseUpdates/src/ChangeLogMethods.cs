using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.Updates.General
{
    /// <summary>
    /// Change log (tsChangeLog): one row per changed field of a record; the entity name is
    /// resolved through tsEntities. Old/new values are kept only for entities set to log values.
    /// </summary>
    public static class ChangeLogMethods
    {
        private const int mlTypeNew = 1, mlTypeChange = 2, mlTypeDelete = 3;

        /// <summary>True when the entity keeps old and new values in its change log (tsChangeLogEntities.WithValues).</summary>
        public static bool gbChangeLogWithValues(ClientInfo oClientInfo, int lEntityID) =>
            DataMethods.gbGetDBValuePQ(oClientInfo, "WithValues", "tsChangeLogEntities", "EntityID=@Entity", new QueryParams().AddParamInt("Entity", lEntityID));

        /// <summary>Logs a new record with each filled field of rs.</summary>
        public static bool gbWriteChangeLogNew(ClientInfo oClientInfo, string sEntity, string sRecordID, string sSubEntity, Recordset rs)
        {
            int lEntityID = mlGetEntityID(oClientInfo, sEntity);
            bool bValues = gbChangeLogWithValues(oClientInfo, lEntityID);
            foreach (Field oField in rs.Fields)
                if (oField.sValue.Length > 0)
                    mWrite(oClientInfo, lEntityID, sRecordID, sSubEntity, oField.Name, "", bValues ? oField.sValue : "", mlTypeNew, oClientInfo.oClientProperties.sCurrentUser);
            return true;
        }

        /// <summary>Logs the deletion of a record (or of its sub entity).</summary>
        public static bool gbWriteChangeLogDelete(ClientInfo oClientInfo, string sEntity, string sRecordID, string sSubEntity)
        {
            mWrite(oClientInfo, mlGetEntityID(oClientInfo, sEntity), sRecordID, sSubEntity, "", "", "", mlTypeDelete, oClientInfo.oClientProperties.sCurrentUser);
            return true;
        }

        /// <summary>Logs one changed field with its old and new value.</summary>
        public static bool gbWriteChangeLogChange(ClientInfo oClientInfo, string sEntity, string sRecordID, string sSubEntity, string sField, string sOldValue, string sNewValue)
        {
            int lEntityID = mlGetEntityID(oClientInfo, sEntity);
            bool bValues = gbChangeLogWithValues(oClientInfo, lEntityID);
            mWrite(oClientInfo, lEntityID, sRecordID, sSubEntity, sField, bValues ? sOldValue : "", bValues ? sNewValue : "", mlTypeChange, oClientInfo.oClientProperties.sCurrentUser);
            return true;
        }

        /// <summary>Logs every field whose value differs between the old and the new row.</summary>
        public static bool gbWriteChangeLogChange(ClientInfo oClientInfo, string sEntity, string sRecordID, string sSubEntity, Recordset rsOld, Recordset rsNew)
        {
            string sCols = null;
            return gbWriteChangeLogChange(oClientInfo, sEntity, sRecordID, sSubEntity, rsOld, rsNew, oClientInfo.oClientProperties.sCurrentUser, ref sCols);
        }

        /// <summary>As above for user sUser; sCols gets the changed column names, comma-separated.</summary>
        public static bool gbWriteChangeLogChange(ClientInfo oClientInfo, string sEntity, string sRecordID, string sSubEntity, Recordset rsOld, Recordset rsNew, string sUser, ref string sCols)
        {
            int lEntityID = mlGetEntityID(oClientInfo, sEntity);
            bool bValues = gbChangeLogWithValues(oClientInfo, lEntityID);
            foreach (Field oField in rsNew.Fields)
            {
                if (!rsOld.Fields.get_bItemExists(oField.Name)) continue;
                string sOld = rsOld[oField.Name].sValue;
                if (sOld == oField.sValue) continue;
                mWrite(oClientInfo, lEntityID, sRecordID, sSubEntity, oField.Name, bValues ? sOld : "", bValues ? oField.sValue : "", mlTypeChange, sUser);
                sCols = string.IsNullOrEmpty(sCols) ? oField.Name : sCols + "," + oField.Name;
            }
            return true;
        }

        private static int mlGetEntityID(ClientInfo oClientInfo, string sEntity) =>
            DataMethods.glGetDBValuePQ(oClientInfo, "EntityID", "tsEntities", "EntityName=@Name", new QueryParams().AddParamString("Name", sEntity));

        private static void mWrite(ClientInfo oClientInfo, int lEntityID, string sRecordID, string sSubEntity, string sField, string sOld, string sNew, int lType, string sUser)
        {
            var oParams = new QueryParams().AddParamInt("LogID", RecordID.glGetNextRecordID(oClientInfo, "tsChangeLog")).AddParamInt("Entity", lEntityID)
                .AddParamInt("Rec", DataTypeFunctions.glCInt(sRecordID)).AddParamString("Sub", sSubEntity ?? "").AddParamString("Field", sField)
                .AddParamString("Old", sOld).AddParamString("New", sNew).AddParamInt("Type", lType).AddParamDateTime("Date", DateTime.Now).AddParamString("User", sUser);
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsChangeLog (LogID, EntityID, RecordID, SubEntity, FieldName, OldValue, NewValue, ChangeType, ChangeDate, UserName) " +
                "VALUES (@LogID, @Entity, @Rec, @Sub, @Field, @Old, @New, @Type, @Date, @User)", oParams);
        }
    }
}
