/*
 * Creates fiscal-year period rows in tdPeriods, adds year-end closing periods, optionally switches
 * the internal currency to euro, and carries EU tax-threshold flags into a new year.
 * gbCreatePeriods and gbCreatePeriods2 insert inside a transaction on oClientInfo.oDataConn. They
 * copy thresholds only after a successful commit, so that copy is not part of the transaction.
 * gbCreateClosingPeriod opens no transaction of its own and is also called from
 * Period.glGetNextOpenPeriod. Month names come from the semicolon-separated system constant
 * "PeriodNames", indexed by month minus one.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
namespace dorrador.Sys.Main
{
	///<Class>
	///  <Name>PeriodsT</Name>
	///  <Description>
	///	Verwaltung von Rechnungsperioden und Perioden
	///  </Description>
	///</Class>
	public class PeriodsT
	{

		/// <summary>
		/// Erstellt ein Geschäftsjahr (12 Perioden)
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lYear"></param>
		/// <param name="sCurrency"></param>
		/// <param name="bConvertEUR"></param>
		/// <param name="sMsg"></param>
		/// <returns></returns>
		public static bool gbCreatePeriods(ClientInfo oClientInfo, int lYear, string sCurrency, bool bConvertEUR, ref string sMsg)
		{
			string sSQL = "";

			// The transaction starts before the currency property is set, so every failure path
			// below rolls back, sets sMsg and returns false.
			oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

			// The currency is written only while tdPeriods is still empty, that is, when the first
			// fiscal year is created.
			if (DataMethods.glGetDBCount(oClientInfo, "tdPeriods", "", "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == 0)
			{
				//Interne Währung ist noch nicht gesetzt
				if (!GeneralProperties.gbSetGeneralProperty(oClientInfo, "InternalCurrUnit", sCurrency))
				{
					sMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Währung");
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return false;
				}
			}
			
			if (!mbCreatePeriods(oClientInfo, lYear))
			{
				sMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Anlegen der Periodensätze");
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}
			else
			{

				// The placeholder is replaced after translation, so the dictionary key stays the
				// same for every year.
				sMsg = Dictionary.gsTranslate(oClientInfo, "Das Geschäftsjahr $1 wurde erfolgreich angelegt.");
				sMsg = sMsg.Replace("$1", Convert.ToString(lYear));

				if (bConvertEUR)
				{
					if (!mbConvertEur(oClientInfo, lYear, ref sSQL))
					{ 
						// The detail text returned by mbConvertEur in sSQL becomes part of the key
						// passed to translation.
						sMsg = Dictionary.gsTranslate(oClientInfo, "Fehler bei der Euro-Konvertierung: " + sSQL);
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}
					else
					{
						sMsg = Dictionary.gsTranslate(oClientInfo, "Das Geschäftsjahr $1 wurde erfolgreich angelegt, die internen Werte wurden auf Euro umgestellt.");
						sMsg = sMsg.Replace("$1", Convert.ToString(lYear));
					}
				}
				
				// Rolls back if the commit fails. The tax-threshold copy runs only after a
				// successful commit.
				var bReturn = oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				if (!bReturn)
				    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                if (bReturn)
                    mCopyTaxThresholds(oClientInfo, lYear);
				return bReturn;
			}
		}
		
		
		/// <summary>
		/// Erstellt die Perioden eines Geschäftsjahres bis zur angegebenen Endperiode
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lEndPeriod">Endperiode (JJJJ0MM)</param>
		/// <param name="sMsg">Meldungstext bei Erfolg</param>
		/// <returns></returns>
		public static bool gbCreatePeriods2(ClientInfo oClientInfo, int lEndPeriod, ref string sMsg)
		{
			int lLastPeriod;
			int lStartYear, lEndPeriodMonth, lMonthCount;
			string sPeriod, sPeriodDesc, sSQL;
			string[] aPeriodNames;
			DateTime dtStartDate;
			DateTime dtPeriodDate;
			bool bReturn;
			
			try
			{
				// Closing periods are excluded, so the new dates follow on from the last monthly
				// period rather than from a closing period's month-end date.
				lLastPeriod = DataMethods.glGetDBValue(oClientInfo, "Max(Period)", "tdPeriods", "YearEndPeriod=0", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
										
				lEndPeriodMonth	= lEndPeriod % 1000;
				lStartYear		= lEndPeriod / 1000;
				
				if (lLastPeriod == 0)
					dtStartDate	= DataTypeFunctions.DateSerial(lStartYear, 1, 1);
				else
				{
					dtStartDate = DataMethods.gdtGetDBValue(oClientInfo, "StartDate", "tdPeriods", "Period=" + lLastPeriod, new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					dtStartDate	= DataTypeFunctions.DateAdd("m", 1, dtStartDate);
				}
				
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
				aPeriodNames = StringFunctions.Split(Convert.ToString(GeneralProperties.gvntGetSysConstant(oClientInfo, "PeriodNames")) , ";");

				for (lMonthCount = 1; lMonthCount <= lEndPeriodMonth; lMonthCount++)
				{
					// Pads the running number to three digits after the year: year 1234 and month
					// 5 give "1234005", and month 11 gives "1234011".
					if (lMonthCount < 10)
						sPeriod		= lStartYear + "00" + lMonthCount;
					else
						sPeriod		= lStartYear + "0" + lMonthCount;
					dtPeriodDate	= DataTypeFunctions.DateAdd("m", lMonthCount - 1, dtStartDate);
					// The name comes from the actual calendar month of dtPeriodDate, untranslated,
					// so numbering and naming can differ. Period 001 can be named November when
					// the previous period started in October.
					sPeriodDesc		= aPeriodNames[System.Convert.ToInt16(dtPeriodDate.Month) - 1] + " " + dtPeriodDate.Year;
					sSQL = "INSERT INTO tdPeriods(Period,PeriodDesc,StartDate) " +
					       " VALUES(" + sPeriod + "," + DataTools.gsStr2Sql(sPeriodDesc) + "," + DataTools.gsDate2Sql(dtPeriodDate) + ")";
					DataMethods2.glDBExecute(oClientInfo, sSQL);
				}
				
                bReturn = oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				if (!bReturn)
				    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                if (bReturn)
                    mCopyTaxThresholds(oClientInfo, lStartYear);
				// sMsg is set even when the commit failed, so callers must rely on the return
				// value.
				sMsg = Dictionary.gsTranslate(oClientInfo, "Das Geschäftsjahr $1 wurde erfolgreich angelegt.");
				sMsg = sMsg.Replace("$1", Convert.ToString(lStartYear));
				return bReturn;
			}
			catch (Exception ex)
			{
				// Any exception rolls back the transaction and is rethrown to the caller.
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				throw ex;
			}
		}
		
		
		/// <summary>
		/// Erstellt einen zusätzlichen Periodensatz zur Abrechnung am Ende des Geschäftsjahres 
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lYear"></param>
		/// <returns></returns>
		public static bool gbCreateClosingPeriod(ClientInfo oClientInfo, int lYear)
		{
			int lPeriod;
			int lMaxPeriod;
			string sPeriodDesc, sSQL;
			DateTime dtDate;
			string sFilter;
			
			// Limits the search to the fiscal year's number range, year000 to year999.
			sFilter		= "Period<=" + lYear + "999 AND Period>=" + lYear + "000";
			lMaxPeriod = DataMethods.glGetDBValue(oClientInfo, "MAX(Period)", "tdPeriods", sFilter, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			if (lMaxPeriod == 0)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "In diesem Geschäftsjahr sind keine Perioden angelegt, daher kann keine Abschlussperiode erzeugt werden."));
				return false;
			}
			
			// The next free number follows the year's highest period. After 1234012 this gives
			// 1234013, described as "<Abschluss>-13 1234". A second closing period would become
			// -14.
			lPeriod		= lMaxPeriod + 1;
			// The start date is the last day of the highest period's month. If that period is
			// itself a closing period, its stored date is reused unchanged.
			dtDate		= Period.gdtPeriod2Date(oClientInfo, lMaxPeriod, false);
			sPeriodDesc	= Dictionary.gsTranslate(oClientInfo, "Abschluss") + "-" + StringFunctions.Right(Convert.ToString(lPeriod), 2) + " " + lYear;
			
			sSQL = " INSERT INTO tdPeriods(Period,PeriodDesc,StartDate,YearEndPeriod) " + 
			       "        VALUES (" + lPeriod + "," + DataTools.gsStr2Sql(sPeriodDesc) + "," + DataTools.gsDate2Sql(dtDate) + ",-1)";

			// YearEndPeriod is written as -1, the true value the other queries filter on.
			DataMethods2.glDBExecute(oClientInfo, sSQL);
			
			return true;
		}
		
		
		
		/// <summary>
		/// Erzeugt Perioden (12 Stk.) für das angegebene Geschäftsjahr
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lYear"></param>
		/// <returns></returns>
		private static bool mbCreatePeriods(ClientInfo oClientInfo, int lYear)
		{
			int lMonth;
			string sPeriodDesc, sSQL;
			string[] aPeriodNames;
			
			aPeriodNames = StringFunctions.Split(Convert.ToString(GeneralProperties.gvntGetSysConstant(oClientInfo, "PeriodNames")), ";");
			
			for (lMonth = 1; lMonth <= 12; lMonth++)
			{
				sPeriodDesc = Dictionary.gsTranslate(oClientInfo, aPeriodNames[lMonth - 1]);
				
				sSQL = "INSERT INTO tdPeriods(Period,PeriodDesc,StartDate) " +
				       "VALUES (" + (lYear * 1000 + lMonth) + "," +
				       DataTools.gsStr2Sql(sPeriodDesc + " " + lYear) + "," +
				       DataTools.gsDate2Sql(DataTypeFunctions.DateSerial(lYear, lMonth, 1)) + ")";
				DataMethods2.glDBExecute(oClientInfo, sSQL);
			}
			
			return true;
		}
		
		
		/// <summary>
		/// Rejects a missing internal currency, one already set to EUR, one that is not an EMU
		/// member in the year's first period, and one with a zero rate. Each rejection writes the
		/// reason to sMsg.
		/// </summary>
		private static bool mbConvertEur(ClientInfo oClientInfo, int lYear, ref string sMsg)
		{
			Recordset rs;
			string sInternalCurr;
			string sUpdateFields;
			string[] aFields;
			double dCurrRate;
            int i;
			
			// Wird wirklich nur im Zusammhand mit dem ersten Geschäftsjahr aufgerufen (siehe gbCreatePeriods)
			//      - Keinerlei Abschlusskonvertierung sondern nur Parameter umstellen !

			sInternalCurr = Convert.ToString(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "InternalCurrUnit"));
			
			if (sInternalCurr.bIsNullOrEmpty())
			{
				sMsg = Dictionary.gsTranslate(oClientInfo, "Keine Interne Währung angegeben.");
				return false;
			}
			else if (sInternalCurr == "EUR")
			{
				sMsg = Dictionary.gsTranslate(oClientInfo, "Interne Währung ist bereits Euro.");
				return false;
			}
			else if (!Currencies.gbCurrUnitEMU(oClientInfo, lYear * 1000 + 1, sInternalCurr))
			{
				sMsg = sInternalCurr + Dictionary.gsTranslate(oClientInfo, " Ist nicht Mitglied er Europäischen Währungsunion.");
				return false;
			}
         else
         {
            dCurrRate = Currencies.gdCurrRateEMU(oClientInfo, sInternalCurr);
            // A zero rate is rejected before it can be used as a divisor in the updates below.
            if (dCurrRate == 0)
            {
               sMsg = sInternalCurr + Dictionary.gsTranslate(oClientInfo, "Kein Umrechnungskurs bei der Währung hinterlegt.");
               return false;
            }
            else
            {
               // Tabellen und Felder zur Umrechnung
               rs = DataMethods.grsGetDBRecordset(oClientInfo, "TableName,FieldNames", "tsConvertEur", "", "", "TableName", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
               
               // Felder umrechnen
               while (!rs.EOF)
               {
                  sUpdateFields = "";
                  // For fields "A;B" and rate r, the update becomes "A = A / r,B = B / r". The
                  // empty filter applies it to every row of the table.
                  aFields = StringFunctions.Split(rs.get_Fields("FieldNames").sValue, ";");
                  for (i = 0; i <= BasicFunctions.UBound(aFields); i++)
                  {
                     if (sUpdateFields.bIsNotNullOrEmpty())
                        sUpdateFields += ",";
                     sUpdateFields += aFields[i] + " = " + aFields[i] + " / " + DataTypeFunctions.Str(dCurrRate);
                  }
                  DataMethods2.glDBUpdate(oClientInfo, rs.get_Fields("TableName").sValue, sUpdateFields, "");
                  rs.MoveNext();
               }
               rs.Close();
               
               // Wenn EURO-Start-GJ
               if (lYear == 2002)
               {
                  // Festwerte umrechnen, die keine Änderungen in den Belegpositionsfeldern auslösen
                  // In allen Feldern, deren umzurechnende Währungseinheiten in Legacy-Währung vorliegen
                  sUpdateFields = "";
                  // Collects the currency units whose EMUJoinDate is on or before the date shown,
                  // quoted and comma-separated for an IN list.
                  rs = DataMethods.grsGetDBRecordset(oClientInfo, "CurrUnit", "tdCurrencies", "EMUJoinDate<=" + DataTools.gsDate2Sql(DataTypeFunctions.DateSerial(2002, 1, 1)), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                  while (!rs.EOF)
                  {
                     if (sUpdateFields.bIsNotNullOrEmpty())
                     {
                        sUpdateFields += ",";
                     }
                     sUpdateFields += (DataTools.gsStr2Sql(rs.get_Fields("CurrUnit").sValue));;
                     rs.MoveNext();
                  }
                  rs.Close();
                  
                  // Update Stammdatenfelder
                  if (sUpdateFields.bIsNotNullOrEmpty())
                  {
                     sUpdateFields = "CurrencyUnit IN (" + sUpdateFields + ")";
                     // Customers whose CurrencyUnit is in that list are switched to 'EUR'. The
                     // update is skipped when the list is empty.
                     DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "CurrencyUnit='EUR'", sUpdateFields);
                  }
               }
               // Änderungsparameter setzen
               GeneralProperties.gbSetGeneralProperty(oClientInfo, "InternalCurrUnitOld", sInternalCurr);
               // Stores the previous currency, EUR, and the switch period year*1000+1, the year's
               // first period.
               GeneralProperties.gbSetGeneralProperty(oClientInfo, "InternalCurrUnit", "EUR");
               GeneralProperties.gbSetGeneralProperty(oClientInfo, "InternalCurrUnitSwitch", lYear * 1000 + 1);
               return true;
            }
         }
		}

        // Steuer-Schwellenwerte aus dem Vorjahr ins neue GJ uebernehmen
        private static void mCopyTaxThresholds(ClientInfo oClientInfo, int lYear)
        {
            int lPrevYear = lYear - 1;
            FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "EUCountry", "tdTaxEUThresholds", 
                "TaxYear=" + lPrevYear + " AND ThresholdExeeded=-1", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!frs.EOF)
            {
                // Column 0 of the recordset is EUCountry, quoted with gsStr2Sql before it is
                // placed in the SQL text.
                string sSQL = "INSERT INTO tdTaxEUThresholds(EUCountry,TaxYear,ThresholdExeeded) " +
                              " VALUES(" + DataTools.gsStr2Sql(frs[0].sValue) + ", " + lYear + ",-1)";
                string sWhere = "EUCountry=" + DataTools.gsStr2Sql(frs[0].sValue) + 
                                " AND TaxYear=" + lYear +
                                " AND ThresholdExeeded=-1";
                if (!DataMethods.gbDBExists(oClientInfo, "EUCountry", "tdTaxEUThresholds", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                frs.MoveNext();
            }
        }

    }

}
