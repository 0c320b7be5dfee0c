/*
 * Builds T-SQL SELECT text from field, table, filter, grouping and ordering parts and runs it
 * through the session's DataConnection.grsQuery, so every read joins the open transaction and
 * shares its error handling. Results come as full recordsets, forward-only FastRecordsets, pages,
 * or recordsets kept in the session or global cache under a key made from the SQL and its
 * parameters. Single typed values are taken from the first row's first column, with a caller
 * default. The file also offers existence checks and counts. A failed query yields a null
 * recordset, which the single-value helpers turn into their defaults.
 */
using System;
using dorrador.Sys.Tools;
using DS = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

namespace dorrador.Sys.Data
{
    /// <summary>Reads: recordsets and single values. Every data source is the one database.</summary>
    public static class DataMethods
    {
        /// <summary>SELECT [TOP n] fields FROM from [WHERE] [GROUP BY] [ORDER BY] (T-SQL).</summary>
        private static string gsSelect(string sFields, string sFrom, string sWhere, string sGroup, string sOrder, int lTop = 0) =>
            "SELECT " + (lTop > 0 ? "TOP " + lTop + " " : "") + sFields + " FROM " + sFrom
            + (string.IsNullOrWhiteSpace(sWhere) ? "" : " WHERE " + sWhere)
            + (string.IsNullOrWhiteSpace(sGroup) ? "" : " GROUP BY " + sGroup)
            + (string.IsNullOrWhiteSpace(sOrder) ? "" : " ORDER BY " + sOrder);

        /// <summary>
        /// Appends an OFFSET/FETCH clause after trimming trailing spaces and semicolons; for
        /// example, page 3 of size 20 gives "OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY". A page or
        /// size below 1 leaves the statement unchanged.
        /// </summary>
        private static string msPage(string sSql, int lPage, int lPageSize) =>
            lPage < 1 || lPageSize < 1 ? sSql : sSql.TrimEnd().TrimEnd(';') + " OFFSET " + ((lPage - 1) * lPageSize) + " ROWS FETCH NEXT " + lPageSize + " ROWS ONLY";

        // Recordsets
        public static Recordset grsGetDBRecordset(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.grsQuery(gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), null);
        /// <summary>
        /// The PQ variants bind the values of oParams, which sWhere refers to by name, instead of
        /// writing the values into the text.
        /// </summary>
        public static Recordset grsGetDBRecordsetPQ(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere, QueryParams oParams, string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.grsQuery(gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), oParams);
        /// <summary>
        /// The Direct variants pass the caller's complete statement on unchanged.
        /// </summary>
        public static Recordset grsGetDBRecordsetDirect(ClientInfo oClientInfo, string sSql, DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.grsQuery(sSql, null);
        public static Recordset grsGetDBRecordsetDirectPQ(ClientInfo oClientInfo, string sSql, QueryParams oParams, DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.grsQuery(sSql, oParams);

        /// <summary>Page lPage (1-based) of lPageSize rows; lPage &lt; 1 returns all rows.</summary>
        public static Recordset grsGetDBRecordsetPage(ClientInfo oClientInfo, int lPage, int lPageSize, string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.grsQuery(msPage(gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), lPage, lPageSize), null);
        /// <summary>
        /// The page clause is appended to the end of the caller's whole statement.
        /// </summary>
        public static Recordset grsGetDBRecordsetPageDirect(ClientInfo oClientInfo, int lPage, int lPageSize, string sSql, DS nDataSource = default(DS)) =>
            oClientInfo.oDataConn.grsQuery(msPage(sSql, lPage, lPageSize), null);

        // Fast (forward-only) recordsets
        public static FastRecordset gfrsGetFastRecordset(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            gfrsGetFastRecordsetDirectPQ(oClientInfo, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), null);
        public static FastRecordset gfrsGetFastRecordsetPQ(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere, QueryParams oParams, string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            gfrsGetFastRecordsetDirectPQ(oClientInfo, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), oParams);
        public static FastRecordset gfrsGetFastRecordsetDirect(ClientInfo oClientInfo, string sSql, DS nDataSource = default(DS)) =>
            gfrsGetFastRecordsetDirectPQ(oClientInfo, sSql, null);
        /// <summary>
        /// The cast holds because the factory builds a FastRecordset; a failed query returns null,
        /// which the cast passes through unchanged.
        /// </summary>
        public static FastRecordset gfrsGetFastRecordsetDirectPQ(ClientInfo oClientInfo, string sSql, QueryParams oParams, DS nDataSource = default(DS)) =>
            (FastRecordset)oClientInfo.oDataConn.grsQuery(sSql, oParams, r => new FastRecordset(r));

        // Cached: per session (…Cache) or for all sessions of the database (…GlobalCache); the key is the SQL.
        private static Recordset mrsCached(ClientInfo oClientInfo, bool bGlobal, string sSql, QueryParams oParams, bool bFast)
        {
            // The "F"/"R" prefix keeps fast and normal results of the same SQL apart, so the casts
            // in the fast callers meet the right type. The parameters' key is appended so that the
            // same SQL with other values gets its own entry.
            string sKey = (bFast ? "F" : "R") + sSql + oParams?.sCacheKey();
            // Global entries are also keyed by the current database, so sessions of different
            // databases do not share results.
            string sDB = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            var oRs = (bGlobal ? oClientInfo.oGlobalMemoryCache.goGetValue(sDB, "SysData", "Recordset", sKey) : oClientInfo.oSessionCache.gvntGetValue("SysData", "Recordset", sKey)) as Recordset;
            if (oRs == null)
            {
                oRs = bFast ? oClientInfo.oDataConn.grsQuery(sSql, oParams, r => new FastRecordset(r)) : oClientInfo.oDataConn.grsQuery(sSql, oParams);
                // A failed query is not cached, so the next call tries the database again.
                if (oRs == null) return null;
                if (bGlobal) oClientInfo.oGlobalMemoryCache.gbSetValue(sDB, "SysData", "Recordset", sKey, oRs);
                else oClientInfo.oSessionCache.gbSetValue("SysData", "Recordset", sKey, oRs);
            }
            // Callers receive the result of goCopy, not the cached instance itself.
            return oRs.goCopy();
        }

        /// <summary>
        /// Session-cache variants: the result stays in this session's cache and is served from
        /// there on later calls with the same key.
        /// </summary>
        public static Recordset grsGetDBRecordsetCache(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            mrsCached(oClientInfo, false, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), null, false);
        public static Recordset grsGetDBRecordsetCachePQ(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere, QueryParams oParams, string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            mrsCached(oClientInfo, false, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), oParams, false);
        /// <summary>
        /// Global-cache variants share one entry among all sessions of the same database.
        /// </summary>
        public static Recordset grsGetDBRecordsetGlobalCache(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            mrsCached(oClientInfo, true, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), null, false);
        /// <summary>
        /// Fast cached variants pass bFast true, so the key prefix guarantees that a FastRecordset
        /// is stored and cast back.
        /// </summary>
        public static FastRecordset gfrsGetFastRecordsetCache(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            (FastRecordset)mrsCached(oClientInfo, false, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), null, true);
        public static FastRecordset gfrsGetFastRecordsetCachePQ(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere, QueryParams oParams, string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            (FastRecordset)mrsCached(oClientInfo, false, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), oParams, true);
        public static FastRecordset gfrsGetFastRecordsetGlobalCache(ClientInfo oClientInfo, string sFields, string sFrom, string sWhere = "", string sGroup = "", string sOrder = "", DS nDataSource = default(DS)) =>
            (FastRecordset)mrsCached(oClientInfo, true, gsSelect(sFields, sFrom, sWhere, sGroup, sOrder), null, true);

        // Single values: the first row's first column; NULL or no row gives the default.
        private static object mvntValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, QueryParams oParams, int lCache = 0)
        {
            // TOP 1 fetches at most one row; lCache 0 queries directly, 1 uses the session cache,
            // and 2 uses the global cache.
            string sSql = gsSelect(sField, sTable, sWhere, "", "", 1);
            var oRs = lCache == 0 ? oClientInfo.oDataConn.grsQuery(sSql, oParams) : mrsCached(oClientInfo, lCache == 2, sSql, oParams, false);
            // A query error, an empty result, or a result without columns all give null.
            if (oRs == null || oRs.EOF || oRs.Fields.Count() == 0) return null;
            object o = oRs[0].Value;
            // DBNull is turned into null, so a NULL field and a missing row both lead the callers
            // to their default.
            return o is DBNull ? null : o;
        }

        /// <summary>
        /// Returns the raw value, or vntDefault when there is no row or the field is NULL.
        /// </summary>
        public static object gvntGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, object vntDefault = null, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null) ?? vntDefault;
        /// <summary>The first value of a whole SELECT statement ("" when none).</summary>
        public static string gsGetDBValue(ClientInfo oClientInfo, string sSql)
        {
            // The statement runs as given, without TOP 1, so all its rows are fetched and only the
            // first field of the first row is read.
            var oRs = oClientInfo.oDataConn.grsQuery(sSql, null);
            return oRs == null || oRs.EOF || oRs.Fields.Count() == 0 ? "" : oRs[0].sValue;
        }
        public static string gsGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, string sDefault = "", DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null) is object o ? DataTypeFunctions.gsCStr(o) : sDefault;
        /// <summary>
        /// The pattern "is object o" matches any non-null value, so only a missing row or NULL
        /// falls back to lDefault; any stored value goes through glCInt.
        /// </summary>
        public static int glGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere = "", int lDefault = 0, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null) is object o ? DataTypeFunctions.glCInt(o) : lDefault;
        public static bool gbGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, bool bDefault = false, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null) is object o ? DataTypeFunctions.gbCBool(o) : bDefault;
        public static decimal gcGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, decimal cDefault = 0, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null) is object o ? DataTypeFunctions.gcCCur(o) : cDefault;
        public static double gdGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, double dDefault = 0, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null) is object o ? DataTypeFunctions.gdCDbl(o) : dDefault;
        /// <summary>
        /// The default DateTime, year 1, serves as the no-value result when there is no date.
        /// </summary>
        public static DateTime gdtGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, DateTime dtDefault = default(DateTime), DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null) is object o ? DataTypeFunctions.gdtCDate(o) : dtDefault;

        /// <summary>
        /// Same conversions as above, with the filter's values bound from oParams.
        /// </summary>
        public static string gsGetDBValuePQ(ClientInfo oClientInfo, string sField, string sTable, string sWhere, QueryParams oParams, string sDefault = "", DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, oParams) is object o ? DataTypeFunctions.gsCStr(o) : sDefault;
        public static int glGetDBValuePQ(ClientInfo oClientInfo, string sField, string sTable, string sWhere, QueryParams oParams, int lDefault = 0, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, oParams) is object o ? DataTypeFunctions.glCInt(o) : lDefault;
        public static bool gbGetDBValuePQ(ClientInfo oClientInfo, string sField, string sTable, string sWhere, QueryParams oParams, bool bDefault = false, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, oParams) is object o ? DataTypeFunctions.gbCBool(o) : bDefault;
        public static decimal gcGetDBValuePQ(ClientInfo oClientInfo, string sField, string sTable, string sWhere, QueryParams oParams, decimal cDefault = 0, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, oParams) is object o ? DataTypeFunctions.gcCCur(o) : cDefault;
        public static DateTime gdtGetDBValuePQ(ClientInfo oClientInfo, string sField, string sTable, string sWhere, QueryParams oParams, DateTime dtDefault = default(DateTime), DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, oParams) is object o ? DataTypeFunctions.gdtCDate(o) : dtDefault;

        /// <summary>
        /// lCache 1: the session cache holds the SELECT TOP 1 result, and later calls with the same
        /// SQL read it from there.
        /// </summary>
        public static string gsGetDBValueCache(ClientInfo oClientInfo, string sField, string sTable, string sWhere, string sDefault = "", DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null, 1) is object o ? DataTypeFunctions.gsCStr(o) : sDefault;
        public static int glGetDBValueCache(ClientInfo oClientInfo, string sField, string sTable, string sWhere, int lDefault = 0, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null, 1) is object o ? DataTypeFunctions.glCInt(o) : lDefault;
        /// <summary>
        /// lCache 2: the result is shared through the global cache among sessions of the same
        /// database.
        /// </summary>
        public static string gsGetDBValueGlobalCache(ClientInfo oClientInfo, string sField, string sTable, string sWhere, string sDefault = "", DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null, 2) is object o ? DataTypeFunctions.gsCStr(o) : sDefault;
        public static int glGetDBValueGlobalCache(ClientInfo oClientInfo, string sField, string sTable, string sWhere, int lDefault = 0, DS nDataSource = default(DS)) =>
            mvntValue(oClientInfo, sField, sTable, sWhere, null, 2) is object o ? DataTypeFunctions.glCInt(o) : lDefault;

        /// <summary>True when the query finds a row (parameter names as callers name them).</summary>
        public static bool gbDBExists(ClientInfo oClientInfo, string sField, string sTable, string sWhere = "", DS nDataSource = default(DS)) =>
            gbDBExistsPQ(oClientInfo, sField, sTable, sWhere, null);
        /// <summary>
        /// Only the presence of a row is checked; TOP 1 keeps the fetch to at most one row.
        /// </summary>
        public static bool gbDBExistsPQ(ClientInfo _oClientInfo, string _sField, string _sTable, string _sWhere, QueryParams _oParams, DS _eDataSource = default(DS))
        {
            var oRs = _oClientInfo.oDataConn.grsQuery(gsSelect(_sField, _sTable, _sWhere, "", "", 1), _oParams);
            // A failed query returns a null recordset and so counts as "not found"; the failure
            // shows only in oErrors.
            return oRs != null && !oRs.EOF;
        }

        /// <summary>COUNT(sCountExpr) of the rows, e.g. sCountExpr "DISTINCT TargetApp".</summary>
        public static int glGetDBCount(ClientInfo oClientInfo, string sTable, string sWhere = "", string sCountExpr = "*", DS nDataSource = default(DS)) =>
            DataTypeFunctions.glCInt(mvntValue(oClientInfo, "COUNT(" + sCountExpr + ")", sTable, sWhere, null));
    }
}
