using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>Aktueller Datensatz eines Formulars aus einer Portal-Datenquelle (tdWPDataSources).</summary>
    public static class FormTools
    {
        /// <summary>Liest den Datensatz der Datenquelle (Felder, Tabellen, Standard- und Item-Klausel, dazu die benannte Klausel und sWhere;
        /// sTables ersetzt die Tabellen) und legt ihn als aktuellen Formulardatensatz ab; true, wenn einer gefunden wurde.</summary>
        public static bool gbGetDataSourceRecord(PortalInfo oPortalInfo, string sDataSource, int lElementID, string sClauseName = "", string sWhere = "", string sTables = "")
        {
            var oCI = oPortalInfo.oClientInfo;
            var rsDS = DataMethods.grsGetDBRecordset(oCI, "DBTables, DefaultClause, ItemClause", "tdWPDataSources", "DataSourceName=" + DataTools.gsStr2Sql(sDataSource), "", "");
            if (rsDS.EOF) return false;
            string sClause = DataTools.gsClauseAnd(rsDS["DefaultClause"].sValue, rsDS["ItemClause"].sValue);
            if (!string.IsNullOrEmpty(sClauseName))
                sClause = DataTools.gsClauseAnd(sClause, DataMethods.gsGetDBValue(oCI, "SQLClause", "tdWPDataSourceClauses", "ClauseName=" + DataTools.gsStr2Sql(sClauseName), ""));
            sClause = Toolfunctions.gsReplaceWPParams(oPortalInfo, DataTools.gsClauseAnd(sClause, sWhere));
            string sFields = DataSourceFunctions.gsGetDataSourceSQLFields(oPortalInfo, sDataSource);
            var rs = DataMethods.grsGetDBRecordset(oCI, string.IsNullOrEmpty(sFields) ? "*" : sFields, string.IsNullOrEmpty(sTables) ? rsDS["DBTables"].sValue : sTables, sClause, "", "");
            oCI.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", rs);
            oCI.oSessionCache.gbSetValue("WebPortal", "FormRecord", lElementID.ToString(), rs);
            return !rs.EOF;
        }

        /// <summary>Der zuletzt mit gbGetDataSourceRecord gelesene Datensatz (null, wenn keiner).</summary>
        public static Recordset grsGetCurrentFormRecord(PortalInfo oPortalInfo) => (Recordset)oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentRecord", null);
    }
}
