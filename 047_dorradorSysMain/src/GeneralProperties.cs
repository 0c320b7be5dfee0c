/*
 * Reads and writes configuration values stored in the client database. Ordinary properties live in
 * tdGeneralProperties, keyed by name, division number and fiscal year, with 0 as the default for
 * both. Long texts live in tdGeneralPropertiesMemo, keyed by name only, and system constants are
 * read from tsSysConstants in the master source. The typed and cached getters all go through
 * gvntGetGeneralProperty and convert its result. Cached values are always looked up with fiscal
 * year 0, and the writers and gbClearGeneralProperty touch only the database, not the caches.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    public class GeneralProperties
    {
        /// <summary>
        /// Updates the row with the same name, division and fiscal year if one exists, otherwise
        /// inserts a new row. The value is converted with Convert.ToString and quoted. Returns true
        /// only if exactly one row was affected.
        /// </summary>
        public static bool gbSetGeneralProperty(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, object vntValue, int lDivisionNr = 0, int lFiscalyear = 0)
        {

            string sQuery = "PropertyName=" + sProperty.gsStr2Sql() + " AND DivisionNr=" + lDivisionNr + " AND FiscalYear=" + lFiscalyear;
            string sValue = Convert.ToString(vntValue).gsStr2Sql();

            if (DataMethods.gbDBExists(oClientInfo, "PropertyName", "tdGeneralProperties", sQuery, wfEnumDataSources.wfDataSourceClient))
            {
                if (DataMethods2.glDBUpdate(oClientInfo, "tdGeneralProperties", "PropertyValue=" + sValue, sQuery) == 1)
                    return true;
            }
            else
            {
                string sMsg = "INSERT INTO tdGeneralProperties(PropertyName,FiscalYear,DivisionNr,PropertyValue)VALUES(" + sProperty.gsStr2Sql() + "," + lFiscalyear + "," + lDivisionNr + "," + sValue + ")";
                if (DataMethods2.glDBExecute(oClientInfo, sMsg) == 1)
                    return true;
            }
            return false;
        }

        public static object gvntGetGeneralProperty(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, object vntDefault = null, int lDivisionNr = 0, int lFiscalyear = 0)
        {

            object vntReturn;
            string sQuery = "PropertyName=" + sProperty.gsStr2Sql() + " AND DivisionNr=" + lDivisionNr + " AND FiscalYear=" + lFiscalyear;
            // vntDefault is handed to the lookup, and a DBNull result is also replaced by it.
            vntReturn = DataMethods.gvntGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", sQuery, vntDefault, wfEnumDataSources.wfDataSourceClient);
            if (DataTypeFunctions.IsDBNull(vntReturn))
                vntReturn = vntDefault;
            return vntReturn;
        }

        public static string gsGetGeneralProperty(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, object vntDefault = null, int lDivisionNr = 0, int lFiscalyear = 0)
        {

            return DataTypeFunctions.gsCStr(gvntGetGeneralProperty(oClientInfo, sProperty, vntDefault, lDivisionNr, lFiscalyear));
        }

        public static int glGetGeneralProperty(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, object vntDefault = null, int lDivisionNr = 0, int lFiscalyear = 0)
        {

            return DataTypeFunctions.glCInt(gvntGetGeneralProperty(oClientInfo, sProperty, vntDefault, lDivisionNr, lFiscalyear));
        }

        public static bool gbGetGeneralProperty(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, bool bDefault = false, int lDivisionNr = 0, int lFiscalyear = 0)
        {
            // bDefault is boxed and passed as the default, and the result is converted with
            // gbCBool.
            return DataTypeFunctions.gbCBool(gvntGetGeneralProperty(oClientInfo, sProperty, bDefault, lDivisionNr, lFiscalyear));
        }

        public static string gsGetGeneralPropertyDefault(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, string sDefault, int lDivisionNr)
        {
            string sVal;
            // The division's own value wins. If it is empty, the division 0 value is used, and
            // sDefault applies only when that is empty too. Both lookups use fiscal year 0.
            sVal = gsGetGeneralProperty(oClientInfo, sProperty, "", lDivisionNr); // Mandant
            if (sVal.bIsNullOrEmpty())
                sVal = gsGetGeneralProperty(oClientInfo, sProperty, sDefault); // System
            return sVal;
        }

        /// <summary>System-wide value (division 0), cached for the session.</summary>
        public static string gsGetGeneralPropertyCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty) => gsGetGeneralPropertyCache(oClientInfo, sProperty, 0);

        public static string gsGetGeneralPropertyCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, int lDivisionNr)
        {
            string sVal;
            // The cache key combines property and division, so "Currency" for division 3 gives
            // "Currency$Div$3". The sentinel default tells a missing entry apart from a cached
            // empty string, so empty values are cached too instead of being queried on every call.
            sVal = oClientInfo.oSessionCache.gsGetValue("SysMain", "GeneralProperty", sProperty + "$Div$" + lDivisionNr, "$Main$GP$Empty$");
            if (sVal == "$Main$GP$Empty$")
            {
                sVal = gsGetGeneralProperty(oClientInfo, sProperty, "", lDivisionNr);
                oClientInfo.oSessionCache.gbSetValue("SysMain", "GeneralProperty", sProperty + "$Div$" + lDivisionNr, sVal);
            }
            return sVal;
        }

        /// <summary>
        /// Integer value for division 0, read through the session cache.
        /// </summary>
        public static int glGetGeneralPropertyCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty) => glGetGeneralPropertyCache(oClientInfo, sProperty, 0);

        public static int glGetGeneralPropertyCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, int lDivisionNr)
        {
            return DataTypeFunctions.glCInt(gsGetGeneralPropertyCache(oClientInfo, sProperty, lDivisionNr));
        }

        public static bool gbGetGeneralPropertyCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, int lDivisionNr)
        {
            return DataTypeFunctions.gbCBool(gsGetGeneralPropertyCache(oClientInfo, sProperty, lDivisionNr));
        }

        /// <summary>System value (division 0).</summary>
        public static bool gbGetGeneralPropertyCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty) => gbGetGeneralPropertyCache(oClientInfo, sProperty, 0);

        /// <summary>
        /// globales Cache (Hashtable) von generellen Eintrag gs;
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sProperty"></param>
        /// <param name="lDivisionNr"></param>
        /// <returns></returns>
        public static string gsGetGeneralPropertyGlobalCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, int lDivisionNr)
        {
            string sVal;
            // When the global cache is switched off, the session cache is used instead, so callers
            // get the same lookup rules either way.
            if (oClientInfo.oGlobalMemoryCache.bUseCache())
            {
                // The global key puts the current database name in front of the same property and
                // division key, so different databases keep separate entries. The same sentinel
                // marks a miss.
                sVal = oClientInfo.oGlobalMemoryCache.gsGetValue(oClientInfo.oClientProperties.get_sCurrentDatabase(false), "SysMain", "GeneralProperty", sProperty + "$Div$" + lDivisionNr, "$Main$GP$Empty$");
                if (sVal == "$Main$GP$Empty$")
                {
                    sVal = gsGetGeneralProperty(oClientInfo, sProperty, "", lDivisionNr);
                    oClientInfo.oGlobalMemoryCache.gbSetValue(oClientInfo.oClientProperties.get_sCurrentDatabase(false), "SysMain", "GeneralProperty", sProperty + "$Div$" + lDivisionNr, sVal);
                }
            }
            else
            {
                sVal = gsGetGeneralPropertyCache(oClientInfo, sProperty, lDivisionNr);
            }

            return sVal;
        }

        /// <summary>
        /// globales Cache (Hashtable) von generellen Eintrag gs;
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sProperty"></param>
        /// <param name="lDivisionNr"></param>
        /// <returns></returns>
        public static int glGetGeneralPropertyGlobalCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, int lDivisionNr)
        {
            return DataTypeFunctions.glCInt(gsGetGeneralPropertyGlobalCache(oClientInfo, sProperty, lDivisionNr));
        }

        /// <summary>
        /// globales Cache (Hashtable) von generellen Eintrag gs;
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sProperty"></param>
        /// <param name="lDivisionNr"></param>
        /// <returns></returns>
        public static bool gbGetGeneralPropertyGlobalCache(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, int lDivisionNr)
        {
            return DataTypeFunctions.gbCBool(gsGetGeneralPropertyGlobalCache(oClientInfo, sProperty, lDivisionNr));
        }

        public static object gvntGetSysConstant(dorrador.Sys.Data.ClientInfo oClientInfo, string sConstant, object vntDefault = null)
        {


            object vntReturn;
            string sQuery = "ConstantName=" + sConstant.gsStr2Sql();
            // The value comes from the master source and is returned as the lookup yields it, with
            // vntDefault handed to the lookup.
            vntReturn = DataMethods.gvntGetDBValue(oClientInfo, "ConstantValue", "tsSysConstants", sQuery, vntDefault, wfEnumDataSources.wfDataSourceMaster);
            return vntReturn;
        }

        /// <summary>
        /// speicher einen memoString für eine Generelle Eigenschaft
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sProperty"></param>
        /// <param name="sValue"></param>
        /// <returns></returns>
        public static bool gbSetGeneralPropertyMemo(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, string sValue)
        {

            // Memo properties are keyed by name only, with no division or fiscal year.
            string sQuery = "PropertyName=" + sProperty.gsStr2Sql();
            sValue = sValue.gsStr2Sql();

            if (DataMethods.gbDBExists(oClientInfo, "PropertyName", "tdGeneralPropertiesMemo", sQuery, wfEnumDataSources.wfDataSourceClient))
            {
                // Follows the same update-or-insert pattern as gbSetGeneralProperty and returns
                // true only when exactly one row was written.
                if (DataMethods2.glDBUpdate(oClientInfo, "tdGeneralPropertiesMemo", "PropertyMemo=" + sValue, sQuery) == 1)
                    return true;
            }
            else
            {
                string sSql = "INSERT INTO tdGeneralPropertiesMemo(PropertyName,PropertyMemo)VALUES(" + sProperty.gsStr2Sql() + "," + sValue + ")";
                if (DataMethods2.glDBExecute(oClientInfo, sSql) == 1)
                    return true;
            }
            return false;
        }

        public static string gsGetGeneralPropertyMemo(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, string sDefault = "")
        {


            string sQuery = "PropertyName=" + sProperty.gsStr2Sql();
            string sReturn = DataMethods.gsGetDBValue(oClientInfo, "PropertyMemo", "tdGeneralPropertiesMemo", sQuery, sDefault, wfEnumDataSources.wfDataSourceClient);
            // Both a missing row and an empty memo yield sDefault.
            if (sReturn.bIsNullOrEmpty())
                sReturn = sDefault;
            return sReturn;
        }

        public static bool gbClearGeneralProperty(dorrador.Sys.Data.ClientInfo oClientInfo, string sProperty, int lDivisionNr = 0, int lFiscalyear = 0)
        {

            string sQuery = "PropertyName=" + sProperty.gsStr2Sql() + " AND DivisionNr=" + lDivisionNr + " AND FiscalYear=" + lFiscalyear;

            // The delete runs only when a matching row exists. The method returns true whether or
            // not anything was removed.
            if (DataMethods.gbDBExists(oClientInfo, "PropertyName", "tdGeneralProperties", sQuery, wfEnumDataSources.wfDataSourceClient))
                DataMethods2.glDBDelete(oClientInfo, "tdGeneralProperties", sQuery);

            return true;
        }

    }
}
