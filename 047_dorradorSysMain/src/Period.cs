/*
 * Reads and describes period records in the client's tdPeriods table. A period number is the year
 * times 1000 plus a running number within that year. The code turns these numbers into translated
 * captions, start or end dates, and locked or closed flags. It maps calendar dates to periods,
 * caching each result in the session cache, and finds the next open period, creating a closing
 * period through PeriodsT when none is left. It also returns translated weekday and month names
 * from fixed German lists.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
namespace dorrador.Sys.Main
{
	
	///<Description>
	///Funktionssammlung (Classe Period) rund um Zeit und Abrechnungsperioden.
	///</Description>
	public class Period
	{

        /// <summary>
        /// Bezeichnung eines Periodensatzes
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPeriod"></param>
        /// <returns></returns>
        public static string gsGetPeriodCaption(ClientInfo oClientInfo, int lPeriod)
        {
            // Delegates to the full overload with the long form of the caption.
            return gsGetPeriodCaption(oClientInfo, lPeriod, false);
        }

        /// <summary>
        /// Bezeichnung eines Periodensatzes
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPeriod"></param>
        /// <param name="bShort">Kurform der Bezeichnung</param>
        /// <returns></returns>
        public static string gsGetPeriodCaption(ClientInfo oClientInfo, int lPeriod, bool bShort)
        {
            string sReturn;
            string sPeriodDesc;
            string[] aPeriodDesc;

            sPeriodDesc = DataMethods.gsGetDBValue(oClientInfo, "PeriodDesc", "tdPeriods", "Period=" + lPeriod, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // A description of exactly two space-separated words, such as "Januar 1234", has
            // UBound 1, so only the first word is translated and the second is appended unchanged.
            // Any other shape, including an empty description, is translated as a whole.
            aPeriodDesc = StringFunctions.Split(sPeriodDesc, " ");
            if (BasicFunctions.UBound(aPeriodDesc) != 1)
            {
                sReturn = Dictionary.gsTranslate(oClientInfo, sPeriodDesc);
            }
            else
            {
                if (bShort)
                {
                    // Closing periods are stored as "<word>-NN YYYY". The short form keeps the
                    // first three translated letters plus the last three characters, so
                    // "Abschluss-13 1234" becomes "Abs-13 1234" when the translation leaves the
                    // word unchanged. The prefix check matches the German spelling only.
                    if (StringFunctions.Left(aPeriodDesc[0], 7) == "Abschlu")
                        sReturn = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo, aPeriodDesc[0]), 3) + 
                                  StringFunctions.Right(aPeriodDesc[0], 3) + " " + aPeriodDesc[1];
                    else
                        sReturn = StringFunctions.Left(Dictionary.gsTranslate(oClientInfo, aPeriodDesc[0]), 3) + " " + aPeriodDesc[1];
                }
                else
                    sReturn = Dictionary.gsTranslate(oClientInfo, aPeriodDesc[0]) + " " + aPeriodDesc[1];
            }

            return sReturn;
        }

        /// <summary>
        /// Builds a range caption with a leading space. A bound of zero or less is not looked up
        /// and counts as absent. Both bounds present give " A - B", or " A" when both captions are
        /// equal. Only the start gives " ab A", only the end gives " bis B", and neither gives "
        /// Gesamt", each keyword translated.
        /// </summary>
        public static string gsGetPeriodsCaption(ClientInfo oClientInfo, int lPeriodFrom, int lPeriodTo)
        {
            string sPeriodFrom = "";
            string sPeriodTo = "";
            string sReturn;

            if (lPeriodFrom > 0)
                sPeriodFrom = Dictionary.gsTranslate(oClientInfo, DataMethods.gsGetDBValue(oClientInfo, "PeriodDesc", "tdPeriods", "Period=" + lPeriodFrom, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
            if (lPeriodTo > 0)
                sPeriodTo = Dictionary.gsTranslate(oClientInfo, DataMethods.gsGetDBValue(oClientInfo, "PeriodDesc", "tdPeriods", "Period=" + lPeriodTo, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));

            if (sPeriodFrom.bIsNotNullOrEmpty() && sPeriodTo.bIsNotNullOrEmpty())
            {
                if (sPeriodFrom == sPeriodTo)
                    sReturn = " " + sPeriodFrom;
                else
                    sReturn = " " + sPeriodFrom + " - " + sPeriodTo;
            }
            else
            {
                if (sPeriodFrom.bIsNotNullOrEmpty())
                    sReturn = " " + Dictionary.gsTranslate(oClientInfo, "ab") + " " + sPeriodFrom;
                else
                {
                    if (sPeriodTo.bIsNotNullOrEmpty())
                        sReturn = " " + Dictionary.gsTranslate(oClientInfo, "bis") + " " + sPeriodTo;
                    else
                        sReturn = " " + Dictionary.gsTranslate(oClientInfo, "Gesamt");
                }
            }
            return sReturn;
        }

        /// <summary>
        /// Returns the latest non-closing period that starts on or before the date. The key is the
        /// short date string, so repeated lookups in the same session skip the database.
        /// </summary>
        public static int glDate2Period(ClientInfo oClientInfo, DateTime dtDate)
        {
            int lReturn;

            if (oClientInfo.oSessionCache.gbExistsValue("Periods", "DateToPeriod", dtDate.ToShortDateString()))
                lReturn = oClientInfo.oSessionCache.glGetValue("Periods", "DateToPeriod", dtDate.ToShortDateString(), 0);
            else
            {
                // Closing periods (YearEndPeriod set) are excluded, so a date always maps to a
                // monthly period even where a closing period has the same start date.
                lReturn = DataMethods.glGetDBValue(oClientInfo, "MAX(Period)", "tdPeriods", "YearEndPeriod=0 AND StartDate<=" + DataTools.gsDate2Sql(dtDate), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Liegt das Datum vor der ersten Periode, wird die erste Periode genommen
                if (lReturn == 0)
                    lReturn = DataMethods.glGetDBValue(oClientInfo, "MIN(Period)", "tdPeriods", "", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // The fallback result is cached as well, including 0 when tdPeriods has no rows at
                // all.
                oClientInfo.oSessionCache.gbSetValue("Periods", "DateToPeriod", dtDate.ToShortDateString(), lReturn);
            }
            return lReturn;
        }

        public static int glDate2Period(ClientInfo oClientInfo, string sDate)
        {
            // The string is converted with gdtCDate, and the result is then cached and looked up
            // like any other date.
            return glDate2Period(oClientInfo, DataTypeFunctions.gdtCDate(sDate));
        }

        public static bool gbPeriodExists(ClientInfo oClientInfo, int lPeriod)
        {
            return DataMethods.gbDBExists(oClientInfo, "Period", "tdPeriods", "Period=" + lPeriod, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

		/// <summary>
		/// Finds the first period at or after lPeriod, within the same fiscal year, that is neither
		/// closed nor locked. Numbers below 1000000 have no four-digit year prefix and give 0.
		/// Example: 1234005 gives fiscal year 1234 and the filter Period&gt;=1234005 AND
		/// Period&lt;=1234999.
		/// </summary>
		public static int glGetNextOpenPeriod(ClientInfo oClientInfo, int lPeriod)
		{
			int lReturn;
			int lFiscalYear;
			string sFilter;
			FastRecordset frs;
			
			if (lPeriod < 1000000)
				return 0;
			
			lFiscalYear = DataTypeFunctions.glCInt(StringFunctions.Left(lPeriod.ToString(), 4));

            sFilter = "PeriodClosed=0 AND IsLocked=0 AND Period>=" + lPeriod + " AND Period<=" + lFiscalYear + "999";
            // Sortierung nach StartDate statt Period, weil eine Abschlussperiode mit gleichem Datum wie andere Perioden existieren kann.
            frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "Period", "tdPeriods", sFilter, "", "StartDate", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// With no open period left, a closing period is appended and the same filter is
			// queried again. The result is nonzero only if the new record satisfies PeriodClosed=0
			// and IsLocked=0.
			if (frs.EOF)
			{
				// Abschlussperiode erzeugen
				if (PeriodsT.gbCreateClosingPeriod(oClientInfo, lFiscalYear))
					lReturn = DataMethods.glGetDBValue(oClientInfo, "Period", "tdPeriods", sFilter, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				else
					lReturn = 0;
			}
			else
				lReturn = frs[0].lValue;
						
			return lReturn;
			}
		
		
		/// <summary>
		/// Returns the start date of a period, or the last day of its month when bFirstDate is
		/// false. An unknown number below the first stored period maps to that first period, and an
		/// unknown number above it maps to the highest stored period. An empty table throws
		/// wfSysException.
		/// </summary>
		public static DateTime gdtPeriod2Date(ClientInfo oClientInfo, int lPeriod, bool bFirstDate = true)
		{
			DateTime dtReturn;
			int lDBPeriod;
			
			if (DataMethods.gbDBExists(oClientInfo, "Period", "tdPeriods", "Period=" + lPeriod, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
				lDBPeriod = lPeriod;
			else
			{
				lDBPeriod = DataMethods.glGetDBValue(oClientInfo, "MIN(Period)", "tdPeriods", "", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lDBPeriod == 0)
                {
                    throw new wfSysException(Dictionary.gsTranslate(oClientInfo, "Noch keine Perioden angelegt!"));
                }

				if (lPeriod > lDBPeriod) //Datum liegt in der Zukunft
					lDBPeriod = DataMethods.glGetDBValue(oClientInfo, "MAX(Period)", "tdPeriods", "", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			}
			
			dtReturn = DataMethods.gdtGetDBValue(oClientInfo, "StartDate", "tdPeriods", "Period=" + lDBPeriod, new System.DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            bool bYearEndPeriod = DataMethods.gbGetDBValue(oClientInfo, "YearEndPeriod", "tdPeriods", "Period=" + lDBPeriod, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Adding one month and subtracting one day turns a start on the first of a month into
			// the last day of that month. Closing periods keep their stored date, which is already
			// an end-of-month date.
			if ((!bFirstDate)  && !bYearEndPeriod)
			{
                dtReturn = dtReturn.AddMonths(1);
				dtReturn = dtReturn.AddDays(-1);
			}
			
			return dtReturn;
		}

		/// <summary>
		/// A period counts as locked when its IsLocked flag is set. Otherwise it counts as locked
		/// when the user has no write permission on the "Periods" entity for it. The permission
		/// check runs only when the flag is not set.
		/// </summary>
		public static bool gbPeriodLocked(ClientInfo oClientInfo, int lPeriod)
		{
			bool  bReturn;
			
			bReturn = DataMethods.gbGetDBValue(oClientInfo, "IsLocked", "tdPeriods", "Period=" + lPeriod, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (bReturn)
                return true;
			
			bReturn = !Permissions.EntityPermissions.gbGetEntityWritePermission(oClientInfo, "Periods", lPeriod, "");
			return bReturn;
		}


		///<summary>
		///Gibt Wochentag als Bezeichnung zurück (Kurz 3 Zeichen, Lang)
		///</summary>

		public static string gsGetDayDesc(ClientInfo oClientinfo, bool bShort, int lIndex)
		{
			// The shorter overloads fill in dtNull for a missing date, 0 for a missing index and
			// an empty language.
			return gsGetDayDesc(oClientinfo, bShort, lIndex, DataTypeFunctions.dtNull);
		}

		public static string gsGetDayDesc(ClientInfo oClientinfo, bool bShort, DateTime dtDate)
		{
			return gsGetDayDesc(oClientinfo, bShort, 0, dtDate);
		}

		public static string gsGetDayDesc(ClientInfo oClientinfo, bool bShort, int lIndex, DateTime dtDate)
		{
			return gsGetDayDesc(oClientinfo, bShort, lIndex, dtDate, "");
		}

		public static string gsGetDayDesc(ClientInfo oClientinfo, bool bShort, int lIndex, DateTime dtDate, string sLanguage)
		{
			string sSource;
			
			if (bShort)
				sSource = "Mo;Di;Mi;Do;Fr;Sa;So";
			else
				sSource = "Montag;Dienstag;Mittwoch;Donnerstag;Freitag;Samstag;Sonntag";
			
			// A value accepted by gbDate overrides lIndex with the weekday number that
			// DataTypeFunctions.WeekDay returns.
			if (DataTypeFunctions.gbDate(dtDate))
				lIndex = DataTypeFunctions.WeekDay(dtDate);

            // lIndex is one-based into the seven names, starting at Montag. Zero translates the
            // whole semicolon list, and a value above seven fails on the array access.
            if (lIndex != 0)
                return Dictionary.gsTranslate(oClientinfo, StringFunctions.Split(sSource, ";")[lIndex - 1], sLanguage);
			else
				return Dictionary.gsTranslate(oClientinfo, sSource, sLanguage);
		}


		
		///<summary>
		///Gibt Monat als Bezeichnung zurück (Kurz 3 Zeichen, Lang)
		///</summary> 
		public static string gsGetMonthDesc(ClientInfo oClientinfo, bool bShort, int lIndex)
		{
			// Mirrors the gsGetDayDesc overloads, filling in dtNull, 0 or an empty language.
			return gsGetMonthDesc(oClientinfo, bShort, lIndex, DataTypeFunctions.dtNull);
		}

		public static string gsGetMonthDesc(ClientInfo oClientinfo, bool bShort, DateTime dtDate)
		{
			return gsGetMonthDesc(oClientinfo, bShort, 0, dtDate);
		}

		public static string gsGetMonthDesc(ClientInfo oClientinfo, bool bShort, int lIndex, DateTime dtDate)
		{
			return gsGetMonthDesc(oClientinfo, bShort, lIndex, dtDate, "");
		}

		public static string gsGetMonthDesc(ClientInfo oClientinfo, bool bShort, int lIndex, DateTime dtDate, string sLanguage)
		{
			string sSource;
			
			if (bShort)
				sSource = "Jan;Feb;Mär;Apr;Mai;Jun;Jul;Aug;Sep;Okt;Nov;Dez";
			else
				sSource = "Januar;Februar;März;April;Mai;Juni;Juli;August;September;Oktober;November;Dezember";
			
			// A valid date replaces lIndex with its month (1 to 12), which then selects from the
			// twelve names in the same way as the weekday lookup.
			if (DataTypeFunctions.gbDate(dtDate))
				lIndex = DataTypeFunctions.Month(dtDate);

            if (lIndex != 0)
                return Dictionary.gsTranslate(oClientinfo, StringFunctions.Split(sSource, ";")[lIndex - 1], sLanguage);
			else
				return Dictionary.gsTranslate(oClientinfo, sSource, sLanguage);
		}


		public static bool gbPeriodClosed(ClientInfo oClientInfo, int lPeriod)
		{
			// Gives false when no row exists for the period.
			return DataMethods.gbGetDBValue(oClientInfo, "PeriodClosed", "tdPeriods", "Period=" + lPeriod, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
		}


		public static bool gbYearEndPeriod(ClientInfo oClientInfo, int lPeriod)
		{
            // Same default as above: a missing row reads as not a closing period.
            return DataMethods.gbGetDBValue(oClientInfo, "YearEndPeriod", "tdPeriods", "Period=" + lPeriod, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
		}

      
    }

}
