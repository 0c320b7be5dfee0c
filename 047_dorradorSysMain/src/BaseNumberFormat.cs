/*
 * Turns user input into the configured number format of an entity, using rows of
 * tdBaseNumberFormats (prefix, digit count, numeric flag, bounds), and parses calendar-week date
 * entries. gsFormatBaseNumberSearch normalises a search term for the entity and the entities
 * listed in its SearchEntities. gsFormatBaseNumberNew validates a given number or, for input
 * ending in "*", looks for the next free number in the entity's table. Both raise SysEvents before
 * reading the format so a handler can supply the result, and gsFormatBaseNumberNew also lets a
 * handler replace its final result. gdtCalcDateEx and gsCalcDateEx send input starting with "kw"
 * to the calendar-week calculation and everything else to DataTypeFunctions.
 */
using System;
using System.Collections.Generic;

using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;


using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Email;
using dorrador.Sys.Permissions;

namespace dorrador.Sys.Main
{
    public class BaseNumberFormat
    {
        /// <summary>
        /// Tries each entity in turn and returns the first formatted match; if none applies, the
        /// search text comes back unchanged. When the before event returns false, its sReturn is
        /// returned instead and no format row is read.
        /// </summary>
        public static string gsFormatBaseNumberSearch(ClientInfo oClientInfo, string sSearch, string sEntity)
        {
            Recordset rs;
           
            string sPrefix;
            int lPrefixLen;

            string sReturn = "";

            if (!SysEvents.gbRaiseBeforeEvent(oClientInfo, "BaseNumberFormat", sEntity, sSearch, ref sReturn)) return sReturn;
            
            string sNumberFormatEntity;
            string[] lstNumberFormatEntity;
            int lCounter;
            string sOrgSearch = "";

            sOrgSearch = sSearch;

            // Lade Entity in NumberFormat-Entityliste 
            sNumberFormatEntity = DataMethods.gsGetDBValue(oClientInfo, "SearchEntities", "tsEntities", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // The entity itself is tried first, then the comma-separated SearchEntities from
            // tsEntities; "A" with SearchEntities "B,C" gives the order A, B, C.
            if (sNumberFormatEntity.bIsNullOrEmpty()) sNumberFormatEntity = sEntity; else sNumberFormatEntity = sEntity + "," + sNumberFormatEntity;

            lstNumberFormatEntity = sNumberFormatEntity.Split(',');
            for (lCounter = 0; lCounter <= lstNumberFormatEntity.UBound(); lCounter++)
            {
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "Numeric,NumberPrefix,NumberDigits,SearchWithoutPrefix,SearchWithoutFormatting", "tdBaseNumberFormats", "EntityName=" + DataTools.gsStr2Sql(lstNumberFormatEntity[lCounter]), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!rs.EOF)
                {
                    DynamicObject oParams = new DynamicObject();
                    oParams.set_Prop("Entity", lstNumberFormatEntity[lCounter]);
                    oParams.set_Prop("Search", sSearch);
                    oParams.set_Prop("rs", rs);
                    // Handlers receive the entity, the search text and the open recordset; the
                    // call's result is not checked, so it cannot stop the loop.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BaseNumberFormat2", "GetParams", "", oParams);


                    // Only numeric formats that do not opt out via SearchWithoutFormatting are
                    // reshaped; other rows fall through to the next entity.
                    if (rs.get_Item("Numeric").bValue && !rs.get_Item("SearchWithoutFormatting").bValue)
                    {
                        if (rs.get_Fields("NumberPrefix").Value.IsDBNull())
                        {
                            if (sReturn.IsNumeric())
                            {
                                return sReturn.Format(new string('0', rs.get_Fields("NumberDigits").lValue));
                            }

                        }
                        else
                        {
                            // Prüfen ob Prefix der Buchungsnummer in der Suche schon vorhanden ist
                            sPrefix = rs.get_Fields("NumberPrefix").sValue;
                            lPrefixLen = sPrefix.Len();
                            // Case-insensitive prefix match, after which Mid(lPrefixLen + 1) is
                            // the text following the prefix. With prefix "B" and 6 digits, "b42"
                            // leaves "42", which gets the mask "000000" and "B" in front.
                            if (sSearch.Left(lPrefixLen).LCase() == sPrefix.LCase())
                            {
                                sReturn = sSearch.Mid(lPrefixLen + 1);
                                if (sReturn.IsNumeric())
                                {
                                    return sPrefix + sReturn.Format(new string('0', rs.get_Fields("NumberDigits").lValue));
                                }
                            }
                            else if (rs.get_Item("SearchWithoutPrefix").bValue && sSearch.IsNumeric())
                                return sPrefix + sSearch.Format(new string('0', rs.get_Fields("NumberDigits").lValue));
                        }
                    }

                }
            }

            return sOrgSearch;
        }

        public static string gsFormatBaseNumberNew(ClientInfo oClientInfo, string sSearch, string sEntity)
        {
            // Uses trim option 0, so input longer than NumberDigits is rejected.
            return gsFormatBaseNumberNew(oClientInfo, sSearch, sEntity, 0);
        }

        /// <summary>
        /// lTrimOption decides what happens to input longer than NumberDigits: 1 keeps the
        /// rightmost digits, 2 the leftmost, and any other value makes the method return "". An
        /// unknown entity returns the input unchanged; that case and every "" return skip the
        /// closing after event.
        /// </summary>
        public static string gsFormatBaseNumberNew(ClientInfo oClientInfo, string sSearch, string sEntity, int lTrimOption)
        {
            Recordset rs;

            string sReturn = "";

            if (!SysEvents.gbRaiseBeforeEvent(oClientInfo, "BaseNumberFormatNew", sEntity, sSearch, ref sReturn)) return sReturn;
            string sPrefix;

            int lDigits;

            string sLower;
            string sUpper;
            string sField;
            string sTable;
            string sWhere;

            string sNumberNew = "";

            rs = DataMethods.grsGetDBRecordset(oClientInfo, "FieldName,Numeric,NumberPrefix,NumberDigits,LowerBound,UpperBound", "tdBaseNumberFormats", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (rs.EOF)
            {
                return sSearch;
            }
            else
            {
                DynamicObject oParams = new DynamicObject();
                oParams.set_Prop("Entity", sEntity);
                oParams.set_Prop("Search", sSearch);
                oParams.set_Prop("rs", rs);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BaseNumberFormatNew2", "GetParams", "", oParams);

                sPrefix = rs.get_Fields("NumberPrefix").sValue;
                // Strips a leading prefix regardless of case and uses other input as is, so with
                // prefix "B" both "b123" and "123" continue as "123".
                if (sSearch.Left(sPrefix.Len()).UCase() == sPrefix.UCase()) sReturn = sSearch.Mid(sPrefix.Len() + 1); else sReturn = sSearch;
                lDigits = rs.get_Fields("NumberDigits").lValue;

                // A trailing "*" asks for the next free number starting with the digits typed
                // before it; anything else is checked and formatted as a complete number.
                if (sReturn.Right(1) == "*")
                {
                    sReturn = sReturn.Left(sReturn.Len() - 1);
                    if (sReturn.Len() > lDigits) return "";

                    // Non-numeric formats cannot be counted up, so the stem is returned with the
                    // prefix and no table lookup.
                    if (!rs.get_Fields("Numeric").bValue)
                    {
                        return sPrefix + sReturn;
                    }

                    // The stem is padded to full width to get the search range: with 6 digits,
                    // "12" gives "120000" to "129999".
                    sLower = (sReturn + new string('0', lDigits)).Left(lDigits);
                    sUpper = (sReturn + new string('9', lDigits)).Left(lDigits);

                    // Bounds are compared as strings, which orders equal-length digit strings
                    // numerically; a clamp that leaves the range empty returns "".
                    if (rs.get_Fields("LowerBound").sValue.bIsNotNullOrEmpty())
                    {
                        if (String.Compare(sLower, rs.get_Fields("LowerBound").sValue) < 0) sLower = rs.get_Fields("LowerBound").sValue;
                        if (String.Compare(sLower, sUpper) > 0) return "";
                    }
                    if (rs.get_Fields("UpperBound").sValue.bIsNotNullOrEmpty())
                    {
                        if (String.Compare(sUpper, rs.get_Fields("UpperBound").sValue) > 0) sUpper = rs.get_Fields("UpperBound").sValue;
                        if (String.Compare(sLower, sUpper) > 0) return "";
                    }

                    // A lower end of all zeros becomes 1, so "0*" searches from 1 rather than 0;
                    // both ends are then reformatted with the digit mask.
                    if (sLower.Val() == 0) sLower = 1.ToString().Format(new string('0', lDigits)); else sLower = sLower.Val().ToString().Format(new string('0', lDigits));
                    if (sUpper.Val() != 0) sUpper = sUpper.Val().ToString().Format(new string('0', lDigits));

                    sLower = sPrefix + sLower;
                    sUpper = sPrefix + sUpper;

                    sField = rs.get_Fields("FieldName").sValue;
                    sTable = DataMethods.gsGetDBValue(oClientInfo, "DBTableName", "tsEntities", "EntityName=" + DataTools.gsStr2Sql(sEntity), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                    // Takes the highest existing value strictly below the upper end whose length
                    // is exactly prefix plus digits, so values of other lengths are ignored.
                    sReturn = DataMethods.gsGetDBValue(oClientInfo, "MAX(" + sField + ") As NumberNew", sTable,
                         sField + " >= " + DataTools.gsStr2Sql(sLower) + " AND " + sField + " < " + DataTools.gsStr2Sql(sUpper) + " AND LEN(" + sField + ")=" + (lDigits + sPrefix.Len()), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // With no such value, the lower end becomes the new number only if nothing
                    // between the two ends (inclusive, at least as long, with the prefix) exists;
                    // otherwise sNumberNew stays empty and no error is added.
                    if (sReturn.bIsNullOrEmpty())
                    {
                        sWhere = sField + ">=" + sLower.gs2Sql();
                        sWhere = sWhere.gsClauseAnd(sField + "<=" + sUpper.gs2Sql());
                        sWhere = sWhere.gsClauseAnd("LEN(" + sField + ")>=LEN(" + sLower.gs2Sql() + ")");
                        if (sPrefix.bIsNotNullOrEmpty()) sWhere = sWhere.gsClauseAnd(sField + " LIKE " + ((string)(sPrefix + "%")).gsStr2Sql());
                        if (DataMethods.gbDBExists(oClientInfo, sField, sTable, sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false) sNumberNew = sLower;
                    }
                    else
                    {
                        // Increments the highest value found: "B120041" loses its prefix, 120041 +
                        // 1 gives 120042, and the mask and prefix give "B120042".
                        sReturn = sReturn.Mid(sPrefix.Len() + 1);
                        sReturn = (sReturn.gcCCur() + 1).ToString();
                        sReturn = sPrefix + sReturn.Format(new string('0', lDigits));
                        sNumberNew = sReturn;
                        // The candidate is checked again against the table; if it is blank or
                        // already taken, the result is empty and a translated message is added to
                        // oClientInfo.oErrors.
                        if (sReturn.NotNullOrSpace() == false || DataMethods.gbDBExists(oClientInfo, sField, sTable, sField + " = " + sReturn.gsStr2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            sNumberNew = "";
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Für diese Suche konnte keine freie Nummer ermittelt werden."));
                        }
                    }
                }
                else
                {
                    // With 6 digits, "1234567" becomes "234567" under option 1 and "123456" under
                    // option 2.
                    if (sReturn.Len() > lDigits)
                    {
                        switch (lTrimOption)
                        {
                            case 1:
                                sReturn = sReturn.Right(lDigits);
                                break;
                            case 2:
                                sReturn = sReturn.Left(lDigits);
                                break;
                            default:
                                return "";
                        }
                    }

                    // Numeric formats reject non-numeric input and convert the rest with gcCCur
                    // before applying the digit mask.
                    if (rs.get_Fields("Numeric").bValue)
                    {
                        if (!sReturn.IsNumeric()) return "";
                        sReturn = sReturn.gcCCur().Format(new string('0', lDigits));
                    }

                    // Bounds are compared with the value before the prefix is added, and only when
                    // the column is not DBNull.
                    if (!rs.get_Fields("LowerBound").Value.IsDBNull())
                    {
                        if (String.Compare(sReturn, rs.get_Fields("LowerBound").sValue) < 0) return "";
                    }
                    if (!rs.get_Fields("UpperBound").Value.IsDBNull())
                    {
                        if (String.Compare(sReturn, rs.get_Fields("UpperBound").sValue) > 0) return "";
                    }
                    sNumberNew = sPrefix + sReturn;
                }

                // After-event handlers see the entity, the search and the computed number and may
                // overwrite Return; whatever they leave there is returned.
                oParams = new DynamicObject();
                oParams.set_Prop("Entity", sEntity);
                oParams.set_Prop("Search", sSearch);
                oParams.set_Prop("Return", sNumberNew);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "BaseNumberFormatNew", "GetResult", "", oParams);

                sNumberNew = oParams.get_sProp("Return");


                return sNumberNew;
            }
        }

        /// <summary>
        /// Input beginning with "kw" in any case is a calendar-week entry; everything else goes to
        /// DataTypeFunctions.gdtCalcDate.
        /// </summary>
        public static DateTime gdtCalcDateEx(ClientInfo oClientInfo, String sDateString)
        {
            if (sDateString.Left(2).LCase() == "kw") return mdtCalcDateEx(oClientInfo, sDateString); else return DataTypeFunctions.gdtCalcDate(sDateString);
        }
        public static String gsCalcDateEx(ClientInfo oClientInfo, String sDateString)
        {
            // The week result becomes text through ToShortDateString, which follows the current
            // culture's date pattern.
            if (sDateString.Left(2).LCase() == "kw") return mdtCalcDateEx(oClientInfo, sDateString).ToShortDateString(); else return DataTypeFunctions.gsCalcDate(sDateString);
        }

        private static DateTime mdtCalcDateEx(ClientInfo oClientInfo, String sDateString)
        {
            if (sDateString.Left(2).LCase() == "kw")
            {
                // Eingabe von Kalenderwochen
                Int32 KW = DataTypeFunctions.glCInt(sDateString.Mid(3));
                DateTime dtDateNow = DateTime.Today;
                Int32 lYear = dtDateNow.Year;
                // A configured value of 0 is replaced by 5.
                Int32 lDay = GeneralProperties.glGetGeneralProperty(oClientInfo, "KWDateEntryDay"); // Parameter der Eingabewoche
                if (lDay == 0) lDay = 5; // Freitag
                Boolean bNextYear = GeneralProperties.gbGetGeneralProperty(oClientInfo, "KWDateEntryNextYear"); // Wenn die eingegebene Kalenderwoche im nächsten Jahr ist z.B. 1.1.2013
                // DayOfWeek counts Sunday as 0 through Saturday as 6; for a year starting on
                // Friday or Saturday the offset becomes -2 or -1.
                Int32 iWT = Convert.ToInt32(DataTypeFunctions.DateSerial(lYear, 1, 1).DayOfWeek);
                if (iWT > 4) iWT -= 7; // der Tag vor dem Freiltag, also der 31.12 ist der Donnerstag 
                // For a year starting on Wednesday (offset 3), week 10 and day setting 5, the day
                // argument is 10 * 7 - 5 - 3 = 62; a larger day setting moves the result earlier.
                DateTime dtDate = DataTypeFunctions.DateSerial(lYear, 1, KW * 7 - lDay - iWT); // ergibt den Freitag in der eingegebenen Kalenderwoche
                if (bNextYear)
                {
                    // With KWDateEntryNextYear set, a date whose week number lies before today's
                    // is taken as next year's week and recalculated with next year's offset.
                    if (DataTypeFunctions.glDateToWeek(dtDate) < DataTypeFunctions.glDateToWeek(dtDateNow))
                    {
                        lYear ++;
                        iWT = Convert.ToInt32(DataTypeFunctions.DateSerial(lYear, 1, 1).DayOfWeek);
                        if (iWT > 4) iWT -= 7; // der Tag vor dem Freiltag, also der 31.12 ist der Donnerstag 
                        dtDate = DataTypeFunctions.DateSerial(lYear, 1, KW * 7 - lDay - iWT); 
                    }
                }
            
                return dtDate;
            }
            else return DataTypeFunctions.gdtCalcDate(sDateString);
        }
    }

    

}
