/*
 * Translates interface terms, database field descriptions and image paths into a language by
 * looking them up in dictionary tables, and falls back to the original text when no translation
 * exists. gsTranslate checks a global memory cache first, then tsDictionary or tsDictionaryLong,
 * and inserts unknown terms and raises an InsertTerm event. gsTranslateUserLanguage searches
 * tdUserDictionary first and falls back to gsTranslate with new entries suppressed. The session
 * cache keeps the NoInternalTranslation, InternalLanguage and DictionaryLog settings after their
 * first read, and holds the FoundTranslation flag from the most recent gsTranslate lookup. The
 * array, placeholder and cached helpers all route through these two lookups.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Static helpers only; all state lives in the ClientInfo caches and the dictionary tables.
    /// </summary>
    public class Dictionary
    {
        /// <summary>
        /// Empty language is resolved later to the client's current language; category "*" is the
        /// generic category.
        /// </summary>
        public static string gsTranslate(ClientInfo oClientInfo, string sTerm)
        {
            return Dictionary.gsTranslate(oClientInfo, sTerm, "", "*");
        }

        public static string gsTranslate(ClientInfo oClientInfo, string sTerm, string sLanguage)
        {
            return Dictionary.gsTranslate(oClientInfo, sTerm, sLanguage, "*");
        }

        /// <summary>
        /// Passes bNoNewEntry false, so unknown terms are added to the dictionary.
        /// </summary>
        public static string gsTranslate(ClientInfo oClientInfo, string sTerm, string sLanguage, string sCategory)
        {
            return Dictionary.gsTranslate(oClientInfo, sTerm, sLanguage, sCategory, false);
        }

        /// <summary>
        /// Resolves a term through the global cache, then the dictionary table, and finally the
        /// generic "*" category. When bNoNewEntry is false, unknown terms are inserted with no
        /// translation. The result is never empty for a non-empty, non-numeric term, because every
        /// branch returns either the term itself or a non-empty translation.
        /// </summary>
        public static string gsTranslate(ClientInfo oClientInfo, string sTerm, string sLanguage, string sCategory, bool bNoNewEntry)
        {
            string sOut, sSQL;
            bool bLongTerm = false;
            string sFilter = "";
            bool bLog;
            int iNoInternalTranslation = 0;
            bool bFoundTranslation = false;
            string sReturn = "";

            // The term is normalised before any lookup, so cache keys and database rows use the
            // trimmed form with &nbsp; turned into spaces.
            sTerm = StringFunctions.Replace(sTerm, "&nbsp;", " ", true);
            sTerm = StringFunctions.Trim(sTerm);

            // Empty input returns "", and numeric input is returned unchanged without touching the
            // caches or the database.
            if (sTerm.bIsNullOrEmpty())
                return "";
            else if (DataTypeFunctions.IsNumeric(sTerm))
            {
                return sTerm;
            }

            if (sCategory.bIsNullOrEmpty())
                sCategory = "*";

            // The language falls back to the client's current language and then to "D".
            if (sLanguage.bIsNullOrEmpty())
                sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;

            if (sLanguage.bIsNullOrEmpty())
                sLanguage = "D";

            // The setting is read from the general properties only when a current database is set.
            // Otherwise it stays 0 and is not cached, so the next call tries again.
            if (oClientInfo.oSessionCache.gbExistsValue("Main", "Dictionary", "NoInternalTranslation"))
            {
                iNoInternalTranslation = oClientInfo.oSessionCache.glGetValue("Main", "Dictionary", "NoInternalTranslation", 0);
            }
            else
                // Caution!!
                // For configuration DB Dictionary access and DataMethods.gsGetDBvalue are forbidden here
                if (oClientInfo.oClientProperties.sCurrentDatabase.bIsNotNullOrEmpty())
                {
                    iNoInternalTranslation = GeneralProperties.glGetGeneralProperty(oClientInfo, "NoInternalTranslation");
                    oClientInfo.oSessionCache.gbSetValue("Main", "Dictionary", "NoInternalTranslation", iNoInternalTranslation);
                }

            // A value of -1 returns the term untranslated for the "D" language only; other
            // languages are still looked up.
            if (iNoInternalTranslation == -1)
            {
                if (sLanguage == "D" || sLanguage == "" || sLanguage == "d")
                {
                    // Do not translate
                    return sTerm;
                }
            }

            // Terms over 200 characters go to tsDictionaryLong, matched on Left(sTerm, 300), and
            // skip the global cache. For example, a 250-character term is long, and Left(sTerm,
            // 300) still returns all 250 characters.
            if (StringFunctions.Len(sTerm) > 200)
                bLongTerm = true;

            // is it in the global cache?
            bool bUseGlobalCache = !bLongTerm;
            // For example, term "Save", language "E" and category "*" give the key "Save_E_*".
            string sGlobalCacheKey = sTerm + "_" + sLanguage + "_" + sCategory;
            if (bUseGlobalCache)
            {
                // A hit returns at once, sets FoundTranslation to true and skips the logging step.
                // Stored values are never empty, so any cached entry counts as a hit.
                sOut = oClientInfo.oGlobalMemoryCache.gsGetValue("wfGlobal", "Main", "Dictionary", sGlobalCacheKey, "");
                if (sOut.bIsNotNullOrEmpty())
                {
                    oClientInfo.oSessionCache.gbSetValue("Dictionary", "Translate", "FoundTranslation", true);
                    return sOut;
                }
            }

            // DictionaryLog is read once per session from the client values and then served from
            // the session cache.
            if (oClientInfo.oSessionCache.gbExistsValue("Main", "Cache", "DictionaryLog"))
                bLog = DataTypeFunctions.gbCBool(oClientInfo.oSessionCache.glGetValue("Main", "Cache", "DictionaryLog", 0));
            else
            {
                bLog = DataTypeFunctions.gbCBool(ClientValues.glGetClientValue(oClientInfo, "DictionaryLog"));
                oClientInfo.oSessionCache.gbSetValue("Main", "Cache", "DictionaryLog", bLog);
            }

            // "$&$" is passed as the default, so a missing row can be told apart from a row whose
            // TranslatedTerm is empty.
            if (bLongTerm)
            {
                sFilter = "LanguageID=" + DataTools.gsStr2Sql(sLanguage) + " AND OriginalTermShort="
                     + DataTools.gsStr2Sql(StringFunctions.Left(sTerm, 300)) + " AND TermCategory=" + DataTools.gsStr2Sql(sCategory);
                sOut = DataMethods.gsGetDBValue(oClientInfo, "TranslatedTerm", "tsDictionaryLong", sFilter, "$&$", Constants.cDatamainConn);
            }
            else
            {
                sFilter = "LanguageID=" + DataTools.gsStr2Sql(sLanguage) + " AND OriginalTerm=" + DataTools.gsStr2Sql(sTerm) + " AND TermCategory=" + DataTools.gsStr2Sql(sCategory);
                sOut = DataMethods.gsGetDBValue(oClientInfo, "TranslatedTerm", "tsDictionary", sFilter, "$&$", Constants.cDatamainConn);
            }

            // "$&$" means no row was found. The term is added unless bNoNewEntry is set, and the
            // untranslated term is returned.
            if (sOut == "$&$")
            {
                // Add term to dictionary
                if (!bNoNewEntry)
                {
                    // A long term is inserted in two steps: first a row keyed by the shortened
                    // term, then the full text written into the OriginalTerm memo through the same
                    // sFilter. Exceptions from either step are swallowed, so the caller still gets
                    // the term back.
                    if (bLongTerm)
                    {
                        sSQL = "INSERT INTO tsDictionaryLong(LanguageID,OriginalTermShort,TermCategory) VALUES (" + DataTools.gsStr2Sql(sLanguage)
                             + "," + DataTools.gsStr2Sql(StringFunctions.Left(sTerm, 300)) + "," + DataTools.gsStr2Sql(sCategory) + ")";

                        try
                        {
                            DataMethods2.glDBExecute(oClientInfo, sSQL, Constants.cDatamainConn);
                            DataMethods2.gbUpdateMemo(oClientInfo, "tsDictionaryLong", "OriginalTerm", sTerm, sFilter, Constants.cDatamainConn);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    else
                    {
                        sSQL = "INSERT INTO tsDictionary(LanguageID,OriginalTerm,TermCategory) VALUES (" + DataTools.gsStr2Sql(sLanguage)
                             + "," + DataTools.gsStr2Sql(sTerm) + "," + DataTools.gsStr2Sql(sCategory) + ")";
                        try
                        {
                            DataMethods2.glDBExecute(oClientInfo, sSQL, Constants.cDatamainConn);
                        }
                        catch (System.Exception)
                        {
                        }
                    }

                    // Global is true here and false in the user-dictionary insert, which lets
                    // event handlers tell the two dictionaries apart.
                    DynamicObject om = new DynamicObject();
                    om.set_Prop("Language", sLanguage);
                    om.set_Prop("Term", sTerm);
                    om.set_Prop("Category", sCategory);
                    om.set_Prop("LongTerm", bLongTerm);
                    om.set_Prop("Global", true);
                    om.set_Prop("Log", bLog);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "Dictionary", "InsertTerm", "", om);
                }

                sReturn = sTerm;
            }
            else if (sOut.bIsNullOrEmpty())
                sReturn = sTerm;
            else
            {
                // Caution: Translations may never contain "'"s ... this would cause the system to hang!!!
                if (StringFunctions.InStr(-1, sOut, "'", true) != 0)
                {
                    // An apostrophe in the translation is encoded as &#39; only when the source
                    // term has none. If the source already contains an apostrophe, the translation
                    // is returned as is.
                    if (StringFunctions.InStr(-1, sTerm, "'", true) == 0)
                    {
                        // In source one ' = Several '
                        sOut = StringFunctions.Replace(sOut, "'", "&#39;", true);
                    }
                }
                sReturn = sOut;
                bFoundTranslation = true;
            }

            // FoundTranslation is stored before the category fallback. On the fallback, a non-"*"
            // category that found nothing is retried with "*" and no new entry, and that recursive
            // call overwrites the flag and caches its own "*" key.
            oClientInfo.oSessionCache.gbSetValue("Dictionary", "Translate", "FoundTranslation", bFoundTranslation);

            // Category fallback, no translation for this category, try generic category *
            if (sCategory != "*" && !bFoundTranslation)
                sReturn = Dictionary.gsTranslate(oClientInfo, sTerm, sLanguage, "*", true);

            // The LogState update filters on language and term only, so rows for every category of
            // that term are marked.
            if (bLog)
            {
                if (bLongTerm)
                    DataMethods2.glDBUpdate(oClientInfo, "tsDictionaryLong", "LogState=-1", " LanguageID = " + DataTools.gsStr2Sql(sLanguage) +
                         " AND OriginalTermShort=" + DataTools.gsStr2Sql(StringFunctions.Left(sTerm, 300)), Constants.cDatamainConn);
                else
                    DataMethods2.glDBUpdate(oClientInfo, "tsDictionary", "LogState=-1", "LanguageID = " + DataTools.gsStr2Sql(sLanguage) +
                         " AND OriginalTerm=" + DataTools.gsStr2Sql(sTerm), Constants.cDatamainConn);
            }

            // Untranslated results are cached too, so the next identical call skips the database.
            // Nothing in this class removes the entry.
            if (bUseGlobalCache)
            {
                oClientInfo.oGlobalMemoryCache.gbSetValue("wfGlobal", "Main", "Dictionary", sGlobalCacheKey, sReturn);
            }

            return sReturn;
        }

        /// <summary>
        /// Turns every &amp;#39; in the result back into an apostrophe, including any the
        /// translation already contained.
        /// </summary>
        public static string gsTranslateKeepApos(ClientInfo oClientInfo, string sTerm)
        {
            string sReturn = Dictionary.gsTranslate(oClientInfo, sTerm);
            sReturn = StringFunctions.Replace(sReturn, "&#39;", "'", true);
            return sReturn;
        }

        /// <summary>
        /// Uses the client's current language and the generic category.
        /// </summary>
        public static bool gbTranslateArray(ClientInfo oClientInfo, ref string[] asTerms)
        {
            return Dictionary.gbTranslateArray(oClientInfo, ref asTerms, "");
        }

        public static bool gbTranslateArray(ClientInfo oClientInfo, ref string[] asTerms, string sLanguage)
        {
            return Dictionary.gbTranslateArray(oClientInfo, ref asTerms, sLanguage, "*");
        }

        /// <summary>
        /// Translates the entries in place. Entries that are blank after normalisation are left
        /// untouched, and the others are replaced by their translations. The method returns false
        /// on the first empty result; entries before it stay translated.
        /// </summary>
        public static bool gbTranslateArray(ClientInfo oClientInfo, ref string[] asTerms, string sLanguage, string sCategory)
        {
            int i;
            string sOut, s;
            int iUBound = BasicFunctions.UBound(asTerms);
            for (i = 0; i <= iUBound; i++)
            {
                s = asTerms[i];
                s = StringFunctions.Replace(s, "&nbsp;", " ", true);
                s = StringFunctions.Trim(s);
                if (s.bIsNotNullOrEmpty())
                {
                    sOut = Dictionary.gsTranslate(oClientInfo, s, sLanguage, sCategory);
                    if (sOut.bIsNullOrEmpty())
                        // Das Dictionary konnte nicht in der DB erstellt werden
                        return false;
                    else
                        asTerms[i] = sOut;

                }
            }

            return true;
        }

        /// <summary>
        /// Rewrites &amp;#39; as a backslash-escaped apostrophe in each entry. The array contents
        /// change even without ref, and the method always returns true.
        /// </summary>
        public static bool gbTransformAlerts(ClientInfo oClientInfo, string[] asTerms)
        {
            int i;
            int iUBound = BasicFunctions.UBound(asTerms);
            for (i = 0; i <= iUBound; i++)
                asTerms[i] = StringFunctions.Replace(asTerms[i], "&#39;", "\\'", true);

            return true;
        }

        /// <summary>
        /// Table name "*" selects only the generic description.
        /// </summary>
        public static string gsGetDBFieldDescription(ClientInfo oClientInfo, string sFieldName)
        {
            return Dictionary.gsGetDBFieldDescription(oClientInfo, sFieldName, "");
        }

        public static string gsGetDBFieldDescription(ClientInfo oClientInfo, string sFieldName, string sLanguage)
        {
            return Dictionary.gsGetDBFieldDescription(oClientInfo, sFieldName, sLanguage, "*");
        }

        public static string gsGetDBFieldDescription(ClientInfo oClientInfo, string sFieldName, string sLanguage, string sTableName)
        {
            return Dictionary.gsGetDBFieldDescription(oClientInfo, sFieldName, sLanguage, sTableName, false);
        }

        /// <summary>
        /// Searches four places in order: the system source with the table name, the system source
        /// with '*', the main connection with the table name, and the main connection with '*'. For
        /// table "*", the two table-specific lookups are skipped. If no row is found anywhere, a
        /// row is inserted on the main connection and the field name is returned. Insert errors are
        /// not caught here, so they reach the caller.
        /// </summary>
        public static string gsGetDBFieldDescription(ClientInfo oClientInfo, string sFieldName, string sLanguage, string sTableName, bool bWithTableDesc)
        {
            string sOut, sSQL;
            string sReturn = "";

            // Trim is used only for this emptiness check; the untrimmed field name is used in the
            // lookups.
            if (StringFunctions.Trim(sFieldName).bIsNullOrEmpty())
                return sReturn;

            if (sLanguage.bIsNullOrEmpty())
                sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;

            sOut = "$&$";
            if (sTableName != "*")
                sOut = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tsDictionaryDBFields", "LanguageID=" + DataTools.gsStr2Sql(sLanguage) + " AND FieldName=" + DataTools.gsStr2Sql(sFieldName) + " AND TableName=" + DataTools.gsStr2Sql(sTableName), "$&$", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (sOut == "$&$")
                sOut = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tsDictionaryDBFields", "LanguageID=" + DataTools.gsStr2Sql(sLanguage) + " AND FieldName=" + DataTools.gsStr2Sql(sFieldName) + " AND TableName='*'", "$&$", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (sOut == "$&$" && sTableName != "*")
                sOut = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tsDictionaryDBFields", "LanguageID=" + DataTools.gsStr2Sql(sLanguage) + " AND FieldName=" + DataTools.gsStr2Sql(sFieldName) + " AND TableName=" + DataTools.gsStr2Sql(sTableName), "$&$", Constants.cDatamainConn);

            if (sOut == "$&$")
                sOut = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tsDictionaryDBFields", "LanguageID=" + DataTools.gsStr2Sql(sLanguage) + " AND FieldName=" + DataTools.gsStr2Sql(sFieldName) + " AND TableName='*'", "$&$", Constants.cDatamainConn);

            if (sOut == "$&$")
            {
                sSQL = "INSERT INTO tsDictionaryDBFields(LanguageID,FieldName,TableName) VALUES (" + DataTools.gsStr2Sql(sLanguage) + "," + DataTools.gsStr2Sql(sFieldName)
                     + "," + DataTools.gsStr2Sql(sTableName) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSQL, Constants.cDatamainConn);
                sReturn = sFieldName;
            }
            else if (sOut.bIsNullOrEmpty())
                sReturn = sFieldName;
            else
                sReturn = sOut;

            // Prefixes the description with the translated ItemDescription of the lowest-numbered
            // tsEntities row for that table. For example, "Customer" and "Name" give
            // "Customer-Name". If no entity description is found, there is no prefix.
            if (bWithTableDesc && sTableName.bIsNotNullOrEmpty())
            {
                string sTableDesc;
                sTableDesc = DataMethods.gsGetDBValue(oClientInfo, "ItemDescription", "tsEntities", "EntityID>0 AND DBTableName=" + sTableName.gs2Sql() + " ORDER BY EntityID", "");
                if (sTableDesc.bIsNotNullOrEmpty())
                {
                    sTableDesc = Dictionary.gsTranslate(oClientInfo, sTableDesc);
                    sReturn = sTableDesc + "-" + sReturn;
                }
            }


            return sReturn;
        }

        /// <summary>
        /// An empty language becomes the current language, and an empty category becomes "*".
        /// </summary>
        public static string gsTranslateUserLanguage(ClientInfo oClientInfo, string sTerm)
        {
            return Dictionary.gsTranslateUserLanguage(oClientInfo, sTerm, "");
        }

        public static string gsTranslateUserLanguage(ClientInfo oClientInfo, string sTerm, string sLanguage)
        {
            return Dictionary.gsTranslateUserLanguage(oClientInfo, sTerm, sLanguage, "");
        }

        /// <summary>
        /// Looks up the customer-maintained tdUserDictionary with parameterised queries, first for
        /// the requested category and then for "*". If neither has a row, the method takes the
        /// setup translation from gsTranslate and records it as a new user entry.
        /// </summary>
        public static string gsTranslateUserLanguage(ClientInfo oClientInfo, string sTerm, string sLanguage, string sCategory)
        {
            string sOut, sSQL;
            bool bLog;
            int iNoInternalTranslation;
            string sInternalLanguage;
            string sOriginalLongTerm = "";
            string sReturn = "";

            sTerm = StringFunctions.Replace(sTerm, "&nbsp;", " ", true);
            sTerm = StringFunctions.Trim(sTerm);

            if (sTerm.bIsNullOrEmpty())
                return sReturn;
            else if (DataTypeFunctions.IsNumeric(sTerm))
            {
                return sTerm;
            }

            string sOrgTerm = sTerm;

            // The database column holds only 255 characters, so the lookup key is cut to 255. The
            // full text goes into OriginalTermLong, and sOrgTerm keeps it for the fallback and the
            // early return.
            if (StringFunctions.Len(sTerm) > 255)
            {
                // Lange Zeilen erkennen (Datenbank kann nuer 255 Zeichen speicher)
                sOriginalLongTerm = sTerm;
                sTerm = StringFunctions.Left(sTerm, 255);
            }

            if (sLanguage.bIsNullOrEmpty())
                sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;

            // Leave language?
            if (oClientInfo.oSessionCache.gbExistsValue("Main", "Dictionary", "NoInternalTranslation"))
                iNoInternalTranslation = oClientInfo.oSessionCache.glGetValue("Main", "Dictionary", "NoInternalTranslation", 0);
            else
            {
                iNoInternalTranslation = GeneralProperties.glGetGeneralProperty(oClientInfo, "NoInternalTranslation");
                oClientInfo.oSessionCache.gbSetValue("Main", "Dictionary", "NoInternalTranslation", iNoInternalTranslation);
            }

            // With -1, terms requested in the configured internal language are returned unchanged.
            // This check does not depend on a current database being set.
            if (iNoInternalTranslation == -1)
            {
                if (oClientInfo.oSessionCache.gbExistsValue("Main", "Dictionary", "InternalLanguage"))
                    sInternalLanguage = oClientInfo.oSessionCache.gsGetValue("Main", "Dictionary", "InternalLanguage", "");
                else
                {
                    sInternalLanguage = GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage");
                    oClientInfo.oSessionCache.gbSetValue("Main", "Dictionary", "InternalLanguage", sInternalLanguage);
                }

                if (sInternalLanguage == sLanguage)
                {
                    // Do not translate
                    return sOrgTerm;
                }
            }

            if (sCategory.bIsNullOrEmpty())
                sCategory = "*";

            if (oClientInfo.oSessionCache.gbExistsValue("Main", "Cache", "DictionaryLog"))
                bLog = DataTypeFunctions.gbCBool(oClientInfo.oSessionCache.glGetValue("Main", "Cache", "DictionaryLog", 0));
            else
            {
                bLog = DataTypeFunctions.gbCBool(ClientValues.glGetClientValue(oClientInfo, "DictionaryLog"));
                oClientInfo.oSessionCache.gbSetValue("Main", "Cache", "DictionaryLog", bLog);
            }

            // Get matching translation
            QueryParams qp = new QueryParams();
            qp.AddParamString("Language", sLanguage);
            qp.AddParamString("Term", sTerm);
            qp.AddParamString("Category", sCategory);

            string sfilter = "LanguageID=@Language AND OriginalTerm=@Term AND TermCategory=@Category";
            // The lookup reads from the system data source, with "$&$" marking a missing row.
            sOut = DataMethods.gsGetDBValuePQ(oClientInfo, "TranslatedTerm", "tdUserDictionary", sfilter, qp, "$&$", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (sOut == "$&$" && sCategory != "*")
            {               
                qp = new QueryParams();
                qp.AddParamString("Language", sLanguage);
                qp.AddParamString("Term", sTerm);
                qp.AddParamString("Category", "*");

                sOut = DataMethods.gsGetDBValuePQ(oClientInfo, "TranslatedTerm", "tdUserDictionary", sfilter, qp, "$&$", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }

            // The setup translation is fetched without adding setup entries. When it equals the
            // original, TranslatedTerm is stored empty, so later calls land in the empty branch
            // and consult gsTranslate again. The row is stored under the requested category, even
            // when the "*" lookup was also tried.
            if (sOut == "$&$")
            {
                // Get setup entry
                sOut = Dictionary.gsTranslate(oClientInfo, sOrgTerm, sLanguage, "*", true);
                sReturn = sOut;

                // Return only different original language entries.
                if (sOut == sOrgTerm)
                    sOut = "";

                // Add user translation
                sSQL = "INSERT INTO tdUserDictionary(LanguageID,OriginalTerm,TranslatedTerm,TermCategory,OriginalTermLong) VALUES (" + DataTools.gsStr2Sql(sLanguage)
                     + "," + DataTools.gsStr2Sql(sTerm) + "," + DataTools.gsStr2Sql(sOut) + "," + DataTools.gsStr2Sql(sCategory) + "," + DataTools.gsStr2Sql(sOriginalLongTerm) + ")";
                try
                {
                    // No connection is passed, unlike the setup-dictionary inserts; insert errors
                    // are swallowed.
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
                catch (System.Exception)
                {
                }

                // LongTerm is true only when the term was cut to 255 characters. Term carries the
                // full original text.
                DynamicObject om = new DynamicObject();
                om.set_Prop("Language", sLanguage);
                om.set_Prop("Term", sOrgTerm);
                om.set_Prop("Category", sCategory);
                om.set_Prop("LongTerm", sOriginalLongTerm.bIsNotNullOrEmpty());
                om.set_Prop("Global", false);
                om.set_Prop("Log", bLog);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "Dictionary", "InsertTerm", "", om);
            }
            else if (sOut.bIsNullOrEmpty())
                sReturn = Dictionary.gsTranslate(oClientInfo, sOrgTerm, sLanguage, "*", true);
            else
                sReturn = sOut;

            // Unlike gsTranslate, the LogState update here also filters on category.
            if (bLog)
            {
                qp = new QueryParams();
                qp.AddParamString("Language", sLanguage);
                qp.AddParamString("Term", sTerm);
                qp.AddParamString("Category", sCategory);
                
                sfilter = "LanguageID = @Language AND OriginalTerm=@Term AND TermCategory=@Category";
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdUserDictionary", "LogState=-1", sfilter, qp);
            }

            return sReturn;
        }

        /// <summary>
        /// An empty category is turned into "*" inside gsTranslateUserLanguage.
        /// </summary>
        public static bool gbTranslateUserLanguageArray(ClientInfo oClientInfo, ref string[] asTerms, string sLanguage)
        {
            return Dictionary.gbTranslateUserLanguageArray(oClientInfo, ref asTerms, sLanguage, "");
        }

        /// <summary>
        /// Works like gbTranslateArray but only trims each entry; &amp;nbsp; replacement happens
        /// inside gsTranslateUserLanguage.
        /// </summary>
        public static bool gbTranslateUserLanguageArray(ClientInfo oClientInfo, ref string[] asTerms, string sLanguage, string sCategory)
        {
            int i;
            string sOut, s;
            int iUBound = BasicFunctions.UBound(asTerms);
            for (i = 0; i <= iUBound; i++)
            {
                s = asTerms[i];
                s = StringFunctions.Trim(s);
                if (s.bIsNotNullOrEmpty())
                {
                    sOut = Dictionary.gsTranslateUserLanguage(oClientInfo, s, sLanguage, sCategory);
                    if (sOut.bIsNullOrEmpty())
                        // Das Dictionary konnte nicht in der DB erstellt werden
                        return false;
                    else
                        asTerms[i] = sOut;

                }
            }

            return true;
        }

        /// <summary>
        /// Replaces each $TRA$...$TRE$ segment with the translation of its inner text, searching
        /// again from the start after every replacement. For example, "A $TRA$Save$TRE$ B" gives
        /// iStartPos 3 and iEndPos 12, so Mid(sTerm, 8, 4) is "Save", and the result is "A " plus
        /// its translation plus " B". A $TRA$ without any $TRE$ is simply removed.
        /// </summary>
        public static string gsTranslatePlaceholders(ClientInfo oClientInfo, string sTerm, string sLanguage = "")
        {
            for (int iStartPos = StringFunctions.InStr(1, sTerm, "$TRA$", true); iStartPos > 0; iStartPos = StringFunctions.InStr(1, sTerm, "$TRA$", true))
            {
                int iEndPos;

                string sReplacedTerm = "";
                {
                    // The first $TRE$ anywhere in the string is taken, not the first one after
                    // iStartPos.
                    iEndPos = StringFunctions.InStr(1, sTerm, "$TRE$", true);
                    if (iEndPos > 0)
                    {
                        sReplacedTerm = gsTranslate(oClientInfo, StringFunctions.Mid(sTerm, iStartPos + 5, iEndPos - iStartPos - 5));
                        sTerm = StringFunctions.Left(sTerm, iStartPos - 1) + sReplacedTerm + StringFunctions.Mid(sTerm, iEndPos + 5);

                    }
                    else
                        sTerm = StringFunctions.Left(sTerm, iStartPos - 1) + StringFunctions.Mid(sTerm, iStartPos + 5);

                }
            }
            return sTerm;
        }

        /// <summary>
        /// Uses the client's current language.
        /// </summary>
        public static string gsTranslateImage(ClientInfo oClientInfo, string sImagePath)
        {
            return Dictionary.gsTranslateImage(oClientInfo, sImagePath, "");
        }

        /// <summary>
        /// Returns the original path when there is no row or the translated path is empty. No entry
        /// is inserted for unknown paths.
        /// </summary>
        public static string gsTranslateImage(ClientInfo oClientInfo, string sImagePath, string sLanguage)
        {
            string sOut;
            string sFilter = "";

            if (sLanguage.bIsNullOrEmpty())
                sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;

            sFilter = "LanguageID=" + DataTools.gsStr2Sql(sLanguage) + " AND ImagePath=" + DataTools.gsStr2Sql(sImagePath);
            sOut = DataMethods.gsGetDBValue(oClientInfo, "TranslatedImagePath", "tsDictionaryImages", sFilter, "$&$", Constants.cDatamainConn);

            if (sOut == "$&$" || sOut.bIsNullOrEmpty())
                return sImagePath;
            else
                return sOut;
        }

        /// <summary>
        /// Memoises gsTranslateUserLanguage per session, keyed by language and raw term, with the
        /// default category. The "$Main$Dict$Empty$" default marks a miss, so empty results are
        /// stored and reused as well.
        /// </summary>
        public static string gsTranslateUserLanguageCache(ClientInfo oClientInfo, string sTerm, string sLanguage)
        {
            string sOut = oClientInfo.oSessionCache.gsGetValue("SysMain", "UserDictionary", sLanguage + "$Term$" + sTerm, "$Main$Dict$Empty$");
            if (sOut == "$Main$Dict$Empty$")
            {
                sOut = Dictionary.gsTranslateUserLanguage(oClientInfo, sTerm, sLanguage);
                oClientInfo.oSessionCache.gbSetValue("SysMain", "UserDictionary", sLanguage + "$Term$" + sTerm, sOut);
            }

            return sOut;
        }
    }
}
