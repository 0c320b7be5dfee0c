/*
 * Builds SQL select-list text and item parameter names for portal data sources from their
 * definitions in tdWPDataSourceFields and tdWPDataSources. Field expressions may contain portal
 * parameters, which are substituted before the list is returned.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Base
{
    public class DataSourceFunctions
    {
        /// <summary>
        /// Passes an empty field filter so that every field of the data source is included.
        /// </summary>
        public static string gsGetDataSourceSQLFields(PortalInfo oPortalInfo, string sDataSource)
        {
            return DataSourceFunctions.gsGetDataSourceSQLFields(oPortalInfo, sDataSource, string.Empty);
        }        
        /// <summary>
        /// When sDataSourceFields is given, it is placed into the IN list exactly as written, so
        /// the caller supplies it already formatted as SQL list items.
        /// </summary>
        public static string gsGetDataSourceSQLFields(PortalInfo oPortalInfo, string sDataSource, string sDataSourceFields)
        {
            FastRecordset oFRS;
            FastString oFS = new FastString();
            bool bFirst = true;
            string sSQLField;
            string sValue;

            string sFilter = "DataSourceName=" + DataTools.gsStr2Sql(sDataSource);
            if (!string.IsNullOrEmpty(sDataSourceFields))
                sFilter = sFilter.gsClauseAnd("FieldName IN (" + sDataSourceFields + ")");

            oFRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "SQLField,Fieldname", "tdWPDataSourceFields", sFilter);
            // A data source name or field filter that matches no rows yields an empty select list.
            if (oFRS.EOF)
                return "";

             while (!oFRS.EOF)
            {
                if (bFirst)
                    bFirst = false;
                else
                    oFS.bAppend(",");
                sSQLField = oFRS[0].sValue;              
                // Placeholder markers become a typed constant aliased to the field name; for
                // example, $INT$ for field Qty gives "0 AS Qty". Any other text is used as an SQL
                // expression after parameter substitution.
                if (sSQLField == "$STR$")
                    oFS.bAppend("'' AS " + oFRS[1].sValue);                    
                else if (sSQLField == "$INT$")
                    oFS.bAppend("0 AS " + oFRS[1].sValue);                        
                else if (sSQLField == "$NUM$")
                    oFS.bAppend("0.0 AS " + oFRS[1].sValue);                        
                else if (sSQLField == "$DATE$")
                    oFS.bAppend("GetDate() AS " + oFRS[1].sValue);                        
                else
                {
                    sValue = oFRS[0].sValue;
                    sValue = Toolfunctions.gsReplaceWPParams(oPortalInfo, sValue);
                    oFS.bAppend(sValue);
                }
                oFRS.MoveNext();
            }
            return oFS.sString;
        }

        /// <summary>
        /// Takes the text after the "=" in the data source's ItemClause and strips dollar signs,
        /// "WPParam" and commas. For example, "ItemID=$WPParam,ItemID$" yields "ItemID". A clause
        /// without exactly one "=" gives an empty string.
        /// </summary>
        public static string gsGetItemParamName(PortalInfo oPortalInfo, string sDataSource)
        {
            string R = "";

            if (sDataSource.bIsNullOrEmpty())
                return "";

            string sValue = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "ItemClause", "tdWPDataSources", "DataSourceName=" + DataTools.gsStr2Sql(sDataSource));
            string[] sValues = StringFunctions.Split(sValue, "=");
            if (sValues.Length == 2)
            {
                R = sValues[1];

                R = R.Replace("$", "", true);
                R = R.Replace("WPParam", "", false);
                R = R.Replace(",", "", true);
                R = StringFunctions.Trim(R);
            }
            return R;
        }
    }
}
