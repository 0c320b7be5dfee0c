using NpgsqlTypes;
using DS = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

namespace dorrador.Sys.Data
{
    /// <summary>Writes; each returns the rows affected (0 on an error, which goes to oErrors).</summary>
    public static class DataMethods2
    {
        public static int glDBExecute(ClientInfo oClientInfo, string sSql, DS nDataSource = default(DS)) => oClientInfo.oDataConn.glExecute(sSql, null);
        /// <summary>bInTrans false: outside the open transaction.</summary>
        public static int glDBExecute(ClientInfo oClientInfo, string sSql, DS nDataSource, bool bInTrans) => oClientInfo.oDataConn.glExecute(sSql, null, !bInTrans);
        public static int glDBExecutePQ(ClientInfo oClientInfo, string sSql, QueryParams oParams, DS nDataSource = default(DS)) => oClientInfo.oDataConn.glExecute(sSql, oParams);

        /// <summary>Runs outside the open transaction (e.g. a log entry that must survive a rollback).</summary>
        public static int glDBExecuteNoTrans(ClientInfo oClientInfo, string sSql, DS nDataSource = default(DS)) => oClientInfo.oDataConn.glExecute(sSql, null, true);
        public static int glDBExecuteNoTransPQ(ClientInfo oClientInfo, string sSql, QueryParams oParams, DS nDataSource = default(DS)) => oClientInfo.oDataConn.glExecute(sSql, oParams, true);

        /// <summary>UPDATE sTable SET sSet [WHERE sWhere].</summary>
        public static int glDBUpdate(ClientInfo oClientInfo, string sTable, string sSet, string sWhere, DS nDataSource = default(DS)) => glDBUpdatePQ(oClientInfo, sTable, sSet, sWhere, null);
        public static int glDBUpdatePQ(ClientInfo oClientInfo, string sTable, string sSet, string sWhere, QueryParams oParams, DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.glExecute("UPDATE " + sTable + " SET " + sSet + msWhere(sWhere), oParams);
        /// <summary>Parameters of the SET part and of the WHERE part apart.</summary>
        public static int glDBUpdatePQ(ClientInfo oClientInfo, string sTable, string sSet, string sWhere, QueryParams oSetParams, QueryParams oWhereParams, DS nDataSource = default(DS)) =>
            glDBUpdatePQ(oClientInfo, sTable, sSet, sWhere, new QueryParams().gAddAll(oSetParams).gAddAll(oWhereParams));
        /// <summary>UPDATE sTable SET sSet FROM sFrom WHERE sWhere.</summary>
        public static int glDBUpdate(ClientInfo oClientInfo, string sTable, string sSet, string sFrom, string sWhere, DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.glExecute("UPDATE " + sTable + " SET " + sSet + " FROM " + sFrom + msWhere(sWhere), null);

        /// <summary>DELETE FROM sTable [WHERE sWhere].</summary>
        public static int glDBDelete(ClientInfo oClientInfo, string sTable, string sWhere, DS nDataSource = default(DS)) => glDBDeletePQ(oClientInfo, sTable, sWhere, null);
        public static int glDBDeletePQ(ClientInfo oClientInfo, string sTable, string sWhere, QueryParams oParams, DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.glExecute("DELETE FROM " + sTable + msWhere(sWhere), oParams);

        /// <summary>Writes a long text into one field of the matching rows (as a parameter); false when none matched.</summary>
        public static bool gbUpdateMemo(ClientInfo oClientInfo, string sTable, string sField, string sText, string sWhere, DS nDataSource = default(DS)) =>
            gbUpdateMemoPQ(oClientInfo, sTable, sField, sText, sWhere, null);
        public static bool gbUpdateMemoPQ(ClientInfo oClientInfo, string sTable, string sField, string sText, string sWhere, QueryParams oParams = null, DS nDataSource = default(DS)) =>
            mbUpdateValue(oClientInfo, sTable, sField, sText, NpgsqlDbType.Text, sWhere, oParams);

        /// <summary>Writes bytes into one field of the matching rows.</summary>
        public static bool gbUpdateBinary(ClientInfo oClientInfo, string sTable, string sField, byte[] abyValue, string sWhere, DS nDataSource = default(DS)) =>
            mbUpdateValue(oClientInfo, sTable, sField, abyValue, NpgsqlDbType.Bytea, sWhere, null);

        private static bool mbUpdateValue(ClientInfo oClientInfo, string sTable, string sField, object vntValue, NpgsqlDbType nType, string sWhere, QueryParams oParams)
        {
            var oPar = new Npgsql.NpgsqlParameter("wfMemoValue", nType) { Value = vntValue ?? (object)System.DBNull.Value };
            return oClientInfo.oDataConn.gRun("UPDATE " + sTable + " SET " + sField + "=@wfMemoValue" + msWhere(sWhere), oParams,
                c => { c.Parameters.Add(oPar); return c.ExecuteNonQuery(); }, 0) > 0;
        }

        private static string msWhere(string sWhere) => string.IsNullOrWhiteSpace(sWhere) ? "" : " WHERE " + sWhere;
    }
}
