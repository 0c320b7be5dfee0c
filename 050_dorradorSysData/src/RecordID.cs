using dorrador.Sys.Tools;
using DS = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

namespace dorrador.Sys.Data
{
    /// <summary>Keys of new rows, counted per table in tsRecordIDs (TableName, LastID).</summary>
    public static class RecordID
    {
        /// <summary>The next key of sTable (0 on an error). A table met for the first time starts after
        /// the highest value of its primary key. Runs outside the open transaction, so a key is never
        /// handed out twice.</summary>
        public static int glGetNextRecordID(ClientInfo oClientInfo, string sTable, DS nDataSource = default(DS))
        {
            var oParams = new QueryParams().AddParamString("TableName", sTable);
            var oConn = oClientInfo.oDataConn;
            int lID = DataTypeFunctions.glCInt(oConn.gRun("UPDATE tsRecordIDs SET LastID=LastID+1 WHERE TableName=@TableName RETURNING LastID", oParams, c => c.ExecuteScalar(), null, true));
            if (lID > 0) return lID;
            string sKey = DataTypeFunctions.gsCStr(oConn.gRun("SELECT a.attname FROM pg_index i JOIN pg_attribute a ON a.attrelid=i.indrelid AND a.attnum=ANY(i.indkey) WHERE i.indisprimary AND i.indrelid=to_regclass(@TableName)", oParams, c => c.ExecuteScalar(), null, true));
            string sStart = sKey.Length > 0 ? "(SELECT COALESCE(MAX(" + sKey + "),0)+1 FROM " + sTable + ")" : "1";
            return DataTypeFunctions.glCInt(oConn.gRun("INSERT INTO tsRecordIDs (TableName, LastID) VALUES (@TableName, " + sStart + ") ON CONFLICT (TableName) DO UPDATE SET LastID=tsRecordIDs.LastID+1 RETURNING LastID", oParams, c => c.ExecuteScalar(), null, true));
        }
    }
}
