/*
 * Looks up, converts, rounds and formats currency amounts against a client's internal currency,
 * with special handling for EMU currencies, which convert through fixed EUR rates. Rates come from
 * tdCurrencyRatesDate by date or from tdCurrencyRates by financial period. A per-currency
 * direction flag decides whether a stored rate is replaced by its reciprocal before use, while
 * tdCurrencies supplies EMU join dates, EMU rates, decimals, cash rounding steps and signs. Many
 * lookups are memoized in the client's SessionCache, keyed by category, name and currency (plus
 * period or date), and zero or missing results are stored too. Public entry points resolve a
 * missing period or date to the booking date, get rates through gdCurrRate and its direction
 * handling, pass the arithmetic to mdCurrCalc and then round with gcCurrRound when asked.
 */
using System;
using System.Web;
using System.Web.SessionState;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
	/// <summary>
	/// Holds no fields: every method is static, and all state lives in oClientInfo.oSessionCache
	/// and in the client database, which is reached through DataMethods with wfDataSourceClient.
	/// </summary>
	public class Currencies
	{
		/// <summary>
		/// Decides whether a conversion rate must be supplied for sCurrUnit in lPeriod. The
		/// internal currency itself needs none, and neither does an EMU currency when the internal
		/// currency is also EMU, because those convert through fixed EMU rates. Every other case
		/// returns true.
		/// </summary>
		public static bool gbRateNeeded(ClientInfo oClientInfo,string sCurrUnit,int lPeriod)
		{
			if (Currencies.gbCurrUnitInternal(oClientInfo,lPeriod,sCurrUnit))
			{
				return false;
			}
			else if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,sCurrUnit))
			{
				// Only an EMU sCurrUnit reaches this test; a non-EMU internal currency falls
				// through to true.
				if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,Currencies.gsCurrUnitInternal(oClientInfo,lPeriod)))
				{
					return false;
				}			
			}			
			return true;
			        
		}
		
		/// <summary>Interne Währung der aktuellen Periode</summary>
		public static string gsCurrUnitInternal(ClientInfo oClientInfo) => gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);

		/// <summary>
		/// Returns the old internal currency (general property InternalCurrUnitOld, default "DEM")
		/// for periods before the switch period InternalCurrUnitSwitch, and otherwise the new one
		/// (InternalCurrUnit, default "EUR"). Each property is read from GeneralProperties once and
		/// then served from the session cache.
		/// </summary>
		public static string gsCurrUnitInternal(ClientInfo oClientInfo,int lPeriod)
		{
            int nSwitch;
            SessionCache oSessionCache = oClientInfo.oSessionCache;


            // Get the current switch period.
            if( ! oSessionCache.gbExistsValue("GeneralProperty","InternalCurrUnitSwitch",""))
                oSessionCache.gbSetValue("GeneralProperty","InternalCurrUnitSwitch","",
                                        GeneralProperties.gvntGetGeneralProperty(oClientInfo,"InternalCurrUnitSwitch",0));
            nSwitch = DataTypeFunctions.glCInt( oSessionCache.gvntGetValue("GeneralProperty","InternalCurrUnitSwitch","",0));
            
            // The old currency applies only when a switch period is set, lPeriod is positive and
            // lPeriod lies before the switch. With switch 2002001, period 2001012 gives the old
            // unit, while 2002001, 2002005 or 0 give the new one.
            if( !(nSwitch != 0 && nSwitch > lPeriod && lPeriod > 0))
            {
    			// Get the new currency.
                if( ! oSessionCache.gbExistsValue("GeneralProperty","InternalCurrUnit",""))
                    oSessionCache.gbSetValue("GeneralProperty","InternalCurrUnit","" ,
                                             GeneralProperties.gvntGetGeneralProperty(oClientInfo,"InternalCurrUnit","EUR"));
                
			    return Convert.ToString(oSessionCache.gvntGetValue("GeneralProperty","InternalCurrUnit","","EUR"));
            }
            else
            {
    			// Get the Old currency.
                if( ! oSessionCache.gbExistsValue("GeneralProperty","InternalCurrUnitOld",""))
                    oSessionCache.gbSetValue("GeneralProperty","InternalCurrUnitOld","",
                                                GeneralProperties.gvntGetGeneralProperty(oClientInfo,"InternalCurrUnitOld","DEM"));
			    return Convert.ToString(oSessionCache.gvntGetValue("GeneralProperty","InternalCurrUnitOld","","DEM"));
            }
        }
		
		/// <summary>
		/// Compares after passing both sides through StringFunctions.UCase, unlike the exact "EUR"
		/// comparisons elsewhere in this class.
		/// </summary>
		public static bool gbCurrUnitInternal(ClientInfo oClientInfo,int lPeriod,string sCurrUnit)
		{
            return(StringFunctions.UCase(sCurrUnit) == StringFunctions.UCase(Currencies.gsCurrUnitInternal(oClientInfo,lPeriod)));
		}

		/// <summary>
		/// True when sCurrUnit is an EMU currency by lPeriod. "EUR" always qualifies; any other
		/// unit needs an EMUJoinDate in tdCurrencies whose period is above 1950000 and not after
		/// lPeriod. A non-positive lPeriod accepts any valid join date.
		/// </summary>
		public static bool gbCurrUnitEMU(ClientInfo oClientInfo,int lPeriod,string sCurrUnit)
		{


			// This is an exact, case-sensitive match, so "eur" goes through the database lookup
			// instead.
			if (sCurrUnit == "EUR")
			{
                return true;  // EUR is always EMU currency
			}
			else
			{
				object vEMUDate;
				
				// The join date is cached per currency even when the database returns no date, so
				// a currency without one is not queried again and keeps answering false.
				if ( ! oClientInfo.oSessionCache.gbExistsValue("Currencies","EMUJoinDate",sCurrUnit))
				{
					vEMUDate = DataMethods.gvntGetDBValue(oClientInfo,"EMUJoinDate","tdCurrencies","CurrUnit=" + 
						DataTools.gsStr2Sql(sCurrUnit), null, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    oClientInfo.oSessionCache.gbSetValue("Currencies","EMUJoinDate",sCurrUnit,vEMUDate);
				}
				else
					vEMUDate = oClientInfo.oSessionCache.gvntGetValue("Currencies","EMUJoinDate",sCurrUnit,DataTypeFunctions.dtNull);

                // A null or non-date value means the currency is treated as not in the EMU.
                if( ! DataTypeFunctions.gbDate( vEMUDate))
                    return false;

                // Convert the join date to period
                int lEMUPeriod =  Period.glDate2Period( oClientInfo, (DateTime)vEMUDate);

                // For a join period of 1999001, lPeriod 2000003 or 0 gives true, and lPeriod
                // 1998012 gives false.
                if ( lEMUPeriod > 1950000 &&  (lEMUPeriod <= lPeriod || lPeriod <=0))
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// Date-based rate with the direction flag applied.
		/// </summary>
		public static double gdCurrRate(ClientInfo oClientInfo,DateTime dtDate,string sCurrUnit)
		{
            return gdCurrRate( oClientInfo, dtDate, sCurrUnit, false );
        }

        /// <summary>
        /// Returns the rate of sCurrUnit against the internal currency for dtDate. The internal
        /// currency gets 1; otherwise the day rate from mdCurrRateDate is used, then the period
        /// rate from mdCurrRate, and 0 when neither exists. Unless bIgnoreDirection is set, a rate
        /// marked inverse is replaced by its reciprocal, so 1.25 becomes 0.8.
        /// </summary>
        public static double gdCurrRate(ClientInfo oClientInfo,DateTime dtDate,string sCurrUnit, bool bIgnoreDirection )
        {
            int lPeriod;
            
            // An invalid date switches to the client's booking date and current period, both taken
            // from oClientProperties rather than derived from each other.
            if ( ! DataTypeFunctions.gbDate(dtDate))
			{
				dtDate = oClientInfo.oClientProperties.dtBookingDate;
				lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			}
			else
				lPeriod = Period.glDate2Period(oClientInfo,dtDate);
		
			if (Currencies.gbCurrUnitInternal(oClientInfo,lPeriod,sCurrUnit))
			{
				return 1;
			}
			else
			{

				double dCurrRate = Currencies.mdCurrRateDate(oClientInfo,sCurrUnit,dtDate);

                // The period rate is only a fallback; a day rate wins whenever one exists, or with
                // UseCurrRateLastDateEntry whenever an earlier one exists.
                if( dCurrRate == 0)
				    dCurrRate = Currencies.mdCurrRate(oClientInfo,sCurrUnit,lPeriod);

				// Returning 0 here keeps 1/0 out of the inversion below; callers treat 0 as no
				// rate.
				if (dCurrRate == 0)
					return 0;

                if( ! bIgnoreDirection)
                {
                    // Direction is looked up by the period of dtDate, not by the date itself.
                    bool bCurrRateDirection = Currencies.mbCurrRateDirection(oClientInfo, sCurrUnit, lPeriod);
                    if(bCurrRateDirection)
                        dCurrRate = 1 / dCurrRate;
                }

				
				return dCurrRate;
			}
        }

        /// <summary>
        /// Period-based rate that uses only the period table and never day rates. A period below 1
        /// is delegated to the date overload with the booking date, whose period then comes from
        /// glDate2Period.
        /// </summary>
        public static double gdCurrRate(ClientInfo oClientInfo,int lPeriod,string sCurrUnit)
        {
            if( lPeriod < 1 )
                return gdCurrRate( oClientInfo, oClientInfo.oClientProperties.dtBookingDate, sCurrUnit );
            else if (Currencies.gbCurrUnitInternal(oClientInfo,lPeriod,sCurrUnit))
			{
				return 1;
			}

			double dCurrRate = Currencies.mdCurrRate(oClientInfo,sCurrUnit,lPeriod);

			if (dCurrRate == 0)
				return 0;

			bool bCurrRateDirection = Currencies.mbCurrRateDirection(oClientInfo,sCurrUnit,lPeriod);
			if(bCurrRateDirection)
				dCurrRate = 1 / dCurrRate;
				
			return dCurrRate;
		}

        /// <summary>
        /// Derives a rate from a pair of amounts instead of the rate tables: 110 in sCurrUnit
        /// against 100 internal gives 1.1, or about 0.909 when the currency's direction is inverse.
        /// Returns 1 for the internal currency and 0 when cAmountInternal is zero, which also keeps
        /// the division below from dividing by zero.
        /// </summary>
        public static double gdCalcCurrRate(ClientInfo oClientInfo,DateTime dtDate,string sCurrUnit,decimal cAmount,decimal cAmountInternal)
        {
            int lPeriod;
            
            if ( ! DataTypeFunctions.gbDate(dtDate))
			{
				dtDate = oClientInfo.oClientProperties.dtBookingDate;
				lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			}
			else
				lPeriod = Period.glDate2Period(oClientInfo,dtDate);
		
			if (Currencies.gbCurrUnitInternal(oClientInfo,lPeriod,sCurrUnit))
			{
				return 1;
			}
            else if( cAmountInternal == decimal.Zero )
            {
				return 0;
            }
			
			// Both decimals are converted to double before dividing, so the result carries only
			// double precision.
			double dCurrRate = (double)cAmount / (double)cAmountInternal;

			// A zero cAmount yields 0 and skips the reciprocal.
			if (dCurrRate == 0)
				return 0;

			bool bCurrRateDirection = Currencies.mbCurrRateDirection(oClientInfo,sCurrUnit,lPeriod);
			if(bCurrRateDirection)
				dCurrRate = 1 / dCurrRate;
				
			return dCurrRate;
        }

		
		/// <summary>
		/// Reads the fixed EMU rate of sCurrUnit from tdCurrencies without caching. DBNull or a
		/// missing row gives 0.0, which turns the EMU divisions in mdCurrCalc into infinity and
		/// then into 0.
		/// </summary>
		public static double gdCurrRateEMU(ClientInfo oClientInfo,string sCurrUnit)
		{
            object vCurrRate = DataMethods.gvntGetDBValue(oClientInfo,"EMURate","tdCurrencies","CurrUnit=" + 
												DataTools.gsStr2Sql(sCurrUnit), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if(! DataTypeFunctions.IsDBNull( vCurrRate))
			    return Convert.ToDouble(vCurrRate);
            else
                return 0.0;           
		}

		/// <summary>
		/// Turns the "from;rate;to" text from gsCurrRateInfoSplit into a readable line, so
		/// "EUR;1.2;USD" becomes "1 EUR = 1.2 USD". When the split text is empty, as it is for the
		/// internal currency, the result is "".
		/// </summary>
		public static string gsCurrRateInfo(ClientInfo oClientInfo,DateTime dtDate,string sCurrUnit, double dCurrRate = 0)
        {
            string sCurrRateInfo;

            sCurrRateInfo = Currencies.gsCurrRateInfoSplit(oClientInfo,dtDate,sCurrUnit, dCurrRate);
            if(sCurrRateInfo.bIsNotNullOrEmpty())
            {
                // Split the text and initiate the values
                string[] sSplit = StringFunctions.Split(sCurrRateInfo,";");
                return "1 " + sSplit[0] + " = " + sSplit[1] + " " + sSplit[2];
            }

            return "";
        }

        /// <summary>
        /// Same as the date overload, but with no date the rate comes only from the period table
        /// unless dCurrRate is given.
        /// </summary>
        public static string gsCurrRateInfo(ClientInfo oClientInfo,int lPeriod,string sCurrUnit, double dCurrRate = 0)
		{
            string sCurrRateInfo;

            sCurrRateInfo = Currencies.gsCurrRateInfoSplit(oClientInfo,lPeriod,sCurrUnit, dCurrRate);
            if(sCurrRateInfo.bIsNotNullOrEmpty())
            {
                // Split the text and initiate the values
                string[] sSplit = StringFunctions.Split(sCurrRateInfo,";");
                return "1 " + sSplit[0] + " = " + sSplit[1] + " " + sSplit[2];
            }

            return "";
		}

        /// <summary>
        /// Keeps dtDate so the split text can use the day rate before falling back to the period
        /// rate.
        /// </summary>
        public static string gsCurrRateInfoSplit(ClientInfo oClientInfo,DateTime dtDate,string sCurrUnit, double dCurrRate = 0)
        {
            // Convert the date to period
            int lPeriod = Period.glDate2Period( oClientInfo, dtDate);
            return gsCurrRateInfoSplit(oClientInfo, lPeriod, sCurrUnit, dtDate, dCurrRate);
        }

        /// <summary>
        /// Passes dtNull, which fails gbDate, so only the period rate or dCurrRate is used.
        /// </summary>
        public static string gsCurrRateInfoSplit(ClientInfo oClientInfo,int lPeriod,string sCurrUnit, double dCurrRate = 0)
		{
            return gsCurrRateInfoSplit(oClientInfo, lPeriod, sCurrUnit, DataTypeFunctions.dtNull, dCurrRate);
        }

        /// <summary>
        /// Builds "from;rate;to" text for display. An EMU internal currency is shown as "EUR", and
        /// an EMU sCurrUnit against it gets its fixed EMU rate, with any dCurrRate ignored.
        /// Otherwise the rate is dCurrRate, else the day rate, else the period rate. The direction
        /// decides which unit comes first: inverse gives "sCurrUnit;rate;internal", and normal
        /// gives "internal;rate;sCurrUnit".
        /// </summary>
        public static string gsCurrRateInfoSplit(ClientInfo oClientInfo,int lPeriod,string sCurrUnit,DateTime dtDate, double dCurrRate = 0)
        {
            double dRate = 0;
            bool bDirection;
            string sInfo;

            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo,lPeriod);

            if(Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,sCurrUnitInternal))
                sCurrUnitInternal = "EUR";

            // This is an exact comparison, so after the EUR substitution a request for "EUR" under
            // an EMU internal currency returns "".
            if(sCurrUnitInternal == sCurrUnit)
                return "";

            // After the substitution above, the first test holds only when the internal currency
            // is EMU, so this branch needs both currencies in the EMU.
            if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,sCurrUnitInternal) && Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,sCurrUnit))
            {
                dRate = Currencies.gdCurrRateEMU(oClientInfo,sCurrUnit);
                // Rates are formatted with "#0.0####", which gives at least one and at most five
                // decimals.
                return "EUR;" + StringFunctions.Format(dRate,"#0.0####") + ";" + sCurrUnit;
            }
            
            // Get the rate for the current period
            if( dCurrRate == 0)
            {
                // The day rate is tried only for a valid date, and a zero result falls back to the
                // period rate.
                if( DataTypeFunctions.gbDate(dtDate))
				    dRate = Currencies.mdCurrRateDate(oClientInfo,sCurrUnit,dtDate);
                if( dRate == 0)
				    dRate = Currencies.mdCurrRate(oClientInfo,sCurrUnit,lPeriod);
            }
            else
                dRate = dCurrRate;

            // Get the direction
            if(DataMethods.gbDBExists(oClientInfo,"CurrRateDirection","tdCurrencyRates","CurrUnit=" + DataTools.gsStr2Sql(sCurrUnit) + 
                "  AND FinancialPeriod>" + (lPeriod/1000*1000).ToString() + " AND FinancialPeriod<" + ((lPeriod/1000+1)*1000).ToString(),dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                bDirection = DataMethods.gbDBExists(oClientInfo,"CurrRateDirection","tdCurrencyRates","CurrUnit=" + 
                            DataTools.gsStr2Sql(sCurrUnit) + "  AND FinancialPeriod>" + (lPeriod/1000*1000).ToString() + " AND FinancialPeriod<" + ((lPeriod/1000+1)*1000).ToString() + " AND CurrRateDirection=-1",
                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else
                bDirection = DataMethods.gbDBExists(oClientInfo,"CurrRateDirection","tdCurrencyRates","CurrUnit=" + 
                            DataTools.gsStr2Sql(sCurrUnit) + "  AND FinancialPeriod>" + ((lPeriod/1000-1)*1000).ToString() + " AND FinancialPeriod<" + (lPeriod/1000*1000).ToString() + " AND CurrRateDirection=-1",
                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );

            // Direction is decided above from the year part of lPeriod rather than through
            // mbCurrRateDirection. If the currency has rows with FinancialPeriod strictly between
            // year*1000 and (year+1)*1000, it counts as inverse when any of them has
            // CurrRateDirection -1; without rows in that year, the previous year's range is
            // checked. For lPeriod 2001005 the first range is above 2001000 and below 2002000, and
            // the fallback is above 2000000 and below 2001000.
            if(bDirection)
                sInfo = sCurrUnit + ";" + StringFunctions.Format(dRate,"#0.0####") + ";" + sCurrUnitInternal;
            else
                sInfo = sCurrUnitInternal + ";" + StringFunctions.Format(dRate,"#0.0####") + ";" + sCurrUnit;

            return sInfo;
		}
		
		/// <summary>
		/// Rounds cValue half away from zero to the currency's CurrDecimals from tdCurrencies,
		/// which defaults to 2 and is cached per currency in the session cache.
		/// </summary>
		public static decimal gcCurrRound(ClientInfo oClientInfo,decimal cValue,string sCurrUnit)
		{
			int lDecimals;
            SessionCache oSessionCache = oClientInfo.oSessionCache;

			if (! oSessionCache.gbExistsValue("tdCurrencies","CurrDecimals",sCurrUnit))
                oSessionCache.gbSetValue("tdCurrencies","CurrDecimals",sCurrUnit,
					DataMethods.glGetDBValue(oClientInfo,"CurrDecimals","tdCurrencies","CurrUnit=" + 
						DataTools.gsStr2Sql(sCurrUnit), 2 ,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
		
			lDecimals = DataTypeFunctions.glCInt( oSessionCache.gvntGetValue("tdCurrencies","CurrDecimals",sCurrUnit,2));

			// lDecimals is reused to hold the scale factor, which is 100 for two decimals.
			lDecimals = Convert.ToInt32(Math.Pow(10,lDecimals));

            // The absolute value is scaled, raised by 0.5 and cut by Fix, and then the sign is
            // restored. At two decimals, 1.235 gives Fix(124.0) = 124 and so 1.24, and -1.235
            // gives -1.24.
            return Convert.ToDecimal( (Math.Sign(cValue)* DataTypeFunctions.Fix(Math.Abs(cValue)*lDecimals+.5M))/lDecimals);
		}
				
		/// <summary>
		/// Rounds to the currency's cash step CurrRound from tdCurrencies, which defaults to 0.01
		/// and is cached per currency. A SkipCashRound entry in the session cache that gbCBool
		/// reads as true, or a step of 0, falls back to gcCurrRound.
		/// </summary>
		public static decimal gcCurrRoundCash(ClientInfo oClientInfo,decimal cValue,string sCurrUnit)
		{
			decimal cCashRound;
			string sCashRound;
            SessionCache oSessionCache = oClientInfo.oSessionCache;

			
            sCashRound = oSessionCache.gsGetValue("Currencies","CurrRound","SkipCashRound","");
			
			// If properties is set to true then return 
			if(DataTypeFunctions.gbCBool(sCashRound))
				return gcCurrRound(oClientInfo,cValue,sCurrUnit);


			// RunTime cache for Convert value in String
			if (! oSessionCache.gbExistsValue("tdCurrencies","CurrRound",sCurrUnit))
                oSessionCache.gbSetValue("tdCurrencies","CurrRound",sCurrUnit,
                    DataMethods.gcGetDBValue(oClientInfo,"CurrRound","tdCurrencies","CurrUnit=" + 
                        DataTools.gsStr2Sql(sCurrUnit), Convert.ToDecimal(.01), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) );
		
            cCashRound= Convert.ToDecimal( oSessionCache.gvntGetValue("tdCurrencies","CurrRound",sCurrUnit,.01));

			if(cCashRound==0)
				return gcCurrRound(oClientInfo,cValue,sCurrUnit);

			// The step becomes a factor: 0.05 gives 20, so 1.23 becomes Fix(24.6 + 0.5) = 25,
			// which is 1.25 after dividing.
			cCashRound = 1/cCashRound;

			return Convert.ToDecimal((Math.Sign(cValue)* DataTypeFunctions.Fix(Math.Abs(cValue)*cCashRound+.5M))/cCashRound);
		}


        /// <summary>
        /// Rounds the same way as gcCurrRound and formats with thousands grouping and a fixed
        /// number of decimals. A negative nDecimals reads CurrDecimals from tdCurrencies without
        /// caching, with a default of 2. With two decimals, 1234.567 gives "1,234.57" under a
        /// culture with comma grouping and point decimals, because ToString uses the current
        /// culture.
        /// </summary>
        public static string gsCurrFormat(ClientInfo oClientInfo,decimal cValue,string sCurrUnit,int nDecimals = -1)
        {
            int i;
			
			// Search in CurrUnitPlaces values (Dens places after digits)
			if( nDecimals < 0)
			{
				i = DataMethods.glGetDBValue(oClientInfo,"CurrDecimals","tdCurrencies","CurrUnit=" + 
										DataTools.gsStr2Sql(sCurrUnit), 2, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				nDecimals = i;
			}
			else
				i = nDecimals;
						
		
			i = Convert.ToInt32(Math.Pow(10,i));

            decimal cRoundedValue = Convert.ToDecimal((Math.Sign(cValue)* DataTypeFunctions.Fix(Math.Abs(cValue)*i+.5M))/i);

			// Crate formatted string 
            string sFormat;
			// Zero decimals produce "#,##0", with no decimal point.
			if( nDecimals > 0)
                sFormat = "#,##0." + new String(Convert.ToChar("0"),nDecimals);
			else
                sFormat = "#,##0";

            return cRoundedValue.ToString(sFormat);
        }

        /// <summary>
        /// An lPeriod below 1 converts at the booking date, so day rates can apply; a positive
        /// lPeriod passes dtNull and uses period rates only.
        /// </summary>
        public static decimal gcCurrConvert(ClientInfo oClientInfo,decimal cValue,int lPeriod,
									 string sCurrUnit,double dCurrRate = 0,string sCurrUnitTo="",double dCurrRateTo = 0, bool bRound=true)
		{
            if(lPeriod < 1)
                return Currencies.gcCurrConvert(oClientInfo,cValue,oClientInfo.oClientProperties.dtBookingDate,
									 sCurrUnit,dCurrRate,sCurrUnitTo,dCurrRateTo,bRound);
            else
                return Currencies.gcCurrConvert(oClientInfo,cValue,lPeriod,DataTypeFunctions.dtNull,sCurrUnit,
                                                dCurrRate,sCurrUnitTo,dCurrRateTo,bRound);
        }

		/// <summary>
		/// Keeps dtDate so rate lookups try the day rate first.
		/// </summary>
		public static decimal gcCurrConvert(ClientInfo oClientInfo,decimal cValue,DateTime dtDate,
                    string sCurrUnit,double dCurrRate = 0,string sCurrUnitTo="",double dCurrRateTo = 0, bool bRound=true)
		{
            // Convert the date to period
            int lPeriod = Period.glDate2Period( oClientInfo, dtDate);
            return Currencies.gcCurrConvert( oClientInfo, cValue, lPeriod, dtDate, sCurrUnit, dCurrRate, sCurrUnitTo, dCurrRateTo, bRound);
        }

		/// <summary>
		/// Converts cValue from sCurrUnit to sCurrUnitTo, which defaults to the internal currency
		/// of lPeriod. Each rate is looked up when it is 0 and taken as given otherwise; both paths
		/// apply the currency's direction, so supplied rates are expected in the same orientation
		/// as the tables. The result is rounded to the target currency's decimals unless bRound is
		/// false.
		/// </summary>
		public static decimal gcCurrConvert(ClientInfo oClientInfo,decimal cValue,int lPeriod,DateTime dtDate,
									 string sCurrUnit,double dCurrRate,string sCurrUnitTo,double dCurrRateTo, bool bRound)
		{

            // Reverse the curr unit to, if is null.
			if(sCurrUnitTo.bIsNullOrEmpty())
				sCurrUnitTo = Currencies.gsCurrUnitInternal(oClientInfo,lPeriod);

            // gdCurrRate returns 1 for the internal currency, so converting to or from it depends
            // only on the other rate.
            if( dCurrRate == 0)
			{
                if(DataTypeFunctions.gbDate(dtDate))
                    dCurrRate = Currencies.gdCurrRate(oClientInfo,dtDate,sCurrUnit);
                else
				    dCurrRate = Currencies.gdCurrRate(oClientInfo,lPeriod,sCurrUnit);
			}
			else
			{
				// Supplied rates get the same reciprocal as looked-up ones, so a given 1.25 for an
				// inverse currency becomes 0.8.
				bool bCurrRateDirection = Currencies.mbCurrRateDirection(oClientInfo,sCurrUnit ,lPeriod);
			
				// Change the direction
				if(bCurrRateDirection)
					dCurrRate= 1/dCurrRate;
			}

			if( dCurrRateTo == 0)
			{
                if(DataTypeFunctions.gbDate(dtDate))
                    dCurrRateTo = Currencies.gdCurrRate(oClientInfo,dtDate,sCurrUnitTo);
                else
    				dCurrRateTo = Currencies.gdCurrRate(oClientInfo,lPeriod,sCurrUnitTo);
			}
			else
			{
				bool bCurrRateDirection = Currencies.mbCurrRateDirection(oClientInfo,sCurrUnitTo,lPeriod);
			
				// Change the direction
				if(bCurrRateDirection)
					dCurrRateTo= 1/dCurrRateTo;
			}			

			// cValue passes through double here, so any precision beyond double is lost before
			// rounding.
			double dValueConvert = Currencies.mdCurrCalc(oClientInfo,Convert.ToDouble(cValue),lPeriod,sCurrUnit,dCurrRate,sCurrUnitTo,dCurrRateTo);

			// Round the new value.
			if( bRound)
				return Currencies.gcCurrRound(oClientInfo,Convert.ToDecimal(dValueConvert),sCurrUnitTo);
			else
				return Convert.ToDecimal(dValueConvert);
            
        }

        /// <summary>
        /// Returns the factor that converts one unit of sCurrUnit into sCurrUnitTo, resolved like
        /// gcCurrConvert but never rounded. An lPeriod below 1 uses the booking date.
        /// </summary>
        public static double gdCurrConvertMultiplier(ClientInfo oClientInfo,int lPeriod,string sCurrUnit,double dCurrRate=0,string sCurrUnitTo = "", double dCurrRateTo = 0)
		{
            if(lPeriod < 1)
                return Currencies.gdCurrConvertMultiplier(oClientInfo,oClientInfo.oClientProperties.dtBookingDate,sCurrUnit,dCurrRate,sCurrUnitTo,dCurrRateTo);
            else
                return Currencies.gdCurrConvertMultiplier(oClientInfo,lPeriod,DataTypeFunctions.dtNull,sCurrUnit,dCurrRate,sCurrUnitTo,dCurrRateTo);
        }

        public static double gdCurrConvertMultiplier(ClientInfo oClientInfo,DateTime dtDate,string sCurrUnit,double dCurrRate=0,string sCurrUnitTo = "", double dCurrRateTo = 0)
		{
            // Convert the date to period
            int lPeriod = Period.glDate2Period( oClientInfo, dtDate);
            return Currencies.gdCurrConvertMultiplier(oClientInfo,lPeriod,dtDate,sCurrUnit,dCurrRate,sCurrUnitTo,dCurrRateTo);
        }

		/// <summary>
		/// Uses the same rate resolution as the full gcCurrConvert, then runs mdCurrCalc on a value
		/// of 1. Every branch of mdCurrCalc is linear in the value, so an amount times the result
		/// equals the unrounded conversion up to floating-point error.
		/// </summary>
		public static double gdCurrConvertMultiplier(ClientInfo oClientInfo,int lPeriod,DateTime dtDate,string sCurrUnit,double dCurrRate,string sCurrUnitTo,double dCurrRateTo)
		{
			// Reverse the curr unit to, if is null.
			if(sCurrUnitTo.bIsNullOrEmpty())
				sCurrUnitTo = Currencies.gsCurrUnitInternal(oClientInfo,lPeriod);

			// Search for rates
			if( dCurrRate == 0)
			{
                if(DataTypeFunctions.gbDate(dtDate))
                    dCurrRate = Currencies.gdCurrRate(oClientInfo,dtDate,sCurrUnit);
                else
				    dCurrRate = Currencies.gdCurrRate(oClientInfo,lPeriod,sCurrUnit);
			}
			else
			{
				bool bCurrRateDirection = Currencies.mbCurrRateDirection(oClientInfo,sCurrUnit,lPeriod);
				// Change the direction
				if(bCurrRateDirection)
					dCurrRate= 1/dCurrRate;
			}
			
			if( dCurrRateTo == 0)
			{
                if(DataTypeFunctions.gbDate(dtDate))
                    dCurrRateTo = Currencies.gdCurrRate(oClientInfo,dtDate,sCurrUnitTo);
                else
				    dCurrRateTo = Currencies.gdCurrRate(oClientInfo,lPeriod,sCurrUnitTo);
			}
			else
			{
				bool bCurrRateDirection = Currencies.mbCurrRateDirection(oClientInfo,sCurrUnitTo,lPeriod);
			
				// Change the direction
				if(bCurrRateDirection)
					dCurrRateTo= 1/dCurrRateTo;
			}			

			return Currencies.mdCurrCalc(oClientInfo,1,lPeriod,sCurrUnit,dCurrRate,sCurrUnitTo,dCurrRateTo);			
		}

        /// <summary>
        /// True when sCurrUnit appears in tdBookingSessionPos, tdPurchaseOrders or tdSalesOrders
        /// during year lYear. Rows are matched first by BookingDate from 1 January to 31 December,
        /// then by BookingPeriod from lYear followed by 001 up to lYear followed by 999, and the
        /// search stops at the first hit.
        /// </summary>
        public static bool gbCurrUsed(ClientInfo oClientInfo,string sCurrUnit,int lYear)
        {
            string sWhere;

            // Datum berechnen
            DateTime dtCurrDate1 = DataTypeFunctions.DateSerial(lYear,1,1);
            DateTime dtCurrDate2 = DataTypeFunctions.DateSerial(lYear,12,31);
            // For lYear 2001 this gives 2001001, and the next line gives 2001999.
            int lCurrPeriod1 = DataTypeFunctions.glCInt( lYear.ToString() + "001");
            int lCurrPeriod2 = DataTypeFunctions.glCInt( lYear.ToString() + "999");

            // create where-string
            sWhere = "BookingDate>=" + DataTools.gsDate2Sql(dtCurrDate1) +
                    " AND BookingDate<=" + DataTools.gsDate2Sql(dtCurrDate2) +
                    " AND CurrUnit=" + DataTools.gsStr2Sql(sCurrUnit);

            if (DataMethods.gbDBExists(oClientInfo,"BookingDate", "tdBookingSessionPos", sWhere,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;
            if (DataMethods.gbDBExists(oClientInfo,"BookingDate", "tdPurchaseOrders", sWhere,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;
            if (DataMethods.gbDBExists(oClientInfo,"BookingDate", "tdSalesOrders", sWhere,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;

            // Where-String ändern
            sWhere = "BookingPeriod>=" + DataTools.gsDate2Sql(lCurrPeriod1) +
                    " AND BookingPeriod<=" + DataTools.gsDate2Sql(lCurrPeriod2) +
                    " AND CurrUnit=" + DataTools.gsStr2Sql(sCurrUnit);

            // Prüfen
            if (DataMethods.gbDBExists(oClientInfo,"BookingPeriod", "tdBookingSessionPos", sWhere,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;
            if (DataMethods.gbDBExists(oClientInfo,"BookingPeriod", "tdPurchaseOrders", sWhere,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;
            if (DataMethods.gbDBExists(oClientInfo,"BookingPeriod", "tdSalesOrders", sWhere,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;

            return false;
        }

        /// <summary>
        /// Reads CurrSign from tdCurrencies on every call without caching; a missing row yields "".
        /// </summary>
        public static string gsGetCurrSign(ClientInfo oClientInfo,string sCurrUnit)
        {
            return DataMethods.gsGetDBValue(oClientInfo,"CurrSign","tdCurrencies","CurrUnit=" + 
                        DataTools.gsStr2Sql(sCurrUnit), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

		
		/// <summary>
		/// Converts dValue between two currencies using rates already in normalized orientation; in
		/// the general case the amount is divided by the source rate and multiplied by the target
		/// rate. EMU currencies use their fixed EUR rates from gdCurrRateEMU, and EMU-to-non-EMU or
		/// non-EMU-to-EMU conversions recurse once through "EUR".
		/// </summary>
		public static double mdCurrCalc(ClientInfo oClientInfo,double dValue,int lPeriod,string sCurrUnit,double dCurrRate,string sCurrUnitTo,double dCurrRateTo)
		{
            
            try
            {
                
                // Check the pass paramters if is the same
                if(sCurrUnit == sCurrUnitTo && dCurrRate == dCurrRateTo)
                {
                    // Same currency, no change
                    return dValue;
                }
                double dReturn;
                
                // For a EUR source, EMU targets use their fixed EMU rate. If the internal currency
                // is EMU, the amount is multiplied by dCurrRateTo alone and dCurrRate is ignored;
                // otherwise both rates are applied.
                if(sCurrUnit=="EUR")
                {
                    if(sCurrUnitTo=="EUR")
                    {
                        dReturn=dValue;
                    }
                    else if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,sCurrUnitTo))
                    {
                        dReturn=dValue * Currencies.gdCurrRateEMU(oClientInfo,sCurrUnitTo);
                    }
                    else if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,Currencies.gsCurrUnitInternal(oClientInfo,lPeriod)))
                    {
                        dReturn=dValue * dCurrRateTo;
                    }
                    else
                    {
                        dReturn = dValue / dCurrRate * dCurrRateTo; // EUR to XXX
                    }
                }
                else
                {
                    // For an EMU source, conversion to EUR divides by the source's own fixed rate,
                    // and conversion to another EMU unit crosses both fixed rates: 100 with fixed
                    // rate 2 into a unit with fixed rate 4 gives 100*4/2 = 200.
                    if(Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,sCurrUnit))
                    {
                        if (sCurrUnitTo=="EUR")
                        {
                            dReturn = dValue / Currencies.gdCurrRateEMU(oClientInfo,sCurrUnit);
                        }
                        else if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod,sCurrUnitTo))
                        {
                            dReturn = (dValue * Currencies.gdCurrRateEMU(oClientInfo,sCurrUnitTo)) / Currencies.gdCurrRateEMU (oClientInfo,sCurrUnit);
                        }
                        else
                        {
                            // Routes through EUR: the first call only divides by the source's
                            // fixed rate, and dCurrRate is passed on as the EUR-side rate for the
                            // second leg, where dCurrRateTo applies.
                            double dCurrRateEURInverse = dCurrRate;
                            dReturn = mdCurrCalc(oClientInfo, dValue,lPeriod,sCurrUnit,dCurrRate,"EUR",dCurrRateEURInverse);
                            dReturn = mdCurrCalc(oClientInfo, dReturn,lPeriod,"EUR",dCurrRateEURInverse,sCurrUnitTo,dCurrRateTo);
                        }
                    }
                    else if(sCurrUnitTo=="EUR")
                    {
                        // For a non-EMU source going to EUR, an EMU internal currency means only
                        // the source rate is used; otherwise the amount goes through both rates.
                        if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod, Currencies.gsCurrUnitInternal(oClientInfo,lPeriod)))
                        {
                            dReturn = dValue / dCurrRate;
                        }
                        else
                        {
                            dReturn = dValue / dCurrRate * dCurrRateTo;
                        }
                    }
                    else if (Currencies.gbCurrUnitEMU(oClientInfo,lPeriod, sCurrUnitTo))
                    {
                        // For a non-EMU source going into an EMU unit, the first leg reaches EUR
                        // using dCurrRate, plus dCurrRateTo as the EUR rate when the internal
                        // currency is not EMU. The second leg applies the target's fixed EMU rate.
                        double dCurrRateEURInverse = dCurrRateTo;
                        dReturn = mdCurrCalc( oClientInfo, dValue,lPeriod,sCurrUnit,dCurrRate,"EUR",dCurrRateEURInverse);
                        dReturn = mdCurrCalc( oClientInfo, dReturn,lPeriod,"EUR",dCurrRateEURInverse,sCurrUnitTo,dCurrRateTo);
                    }
                        
                    else
                    {
                        // Normal currency versa currency
                        dReturn = dValue * dCurrRateTo / dCurrRate;
                    }
                }                
                // A zero source rate gives infinity and 0/0 gives NaN, and both become 0, the same
                // value the lookups use for a missing rate. In the plain currency-to-currency case
                // above, 100 at rate 1.1 into a currency at rate 1.05 gives 100*1.05/1.1, about
                // 95.45.
                if(double.IsNaN(dReturn) || double.IsInfinity(dReturn) )
                    dReturn=0;

                return dReturn;
            }
            catch
			{
                // Any exception inside, such as from the EMU lookups or the recursion, also
                // returns 0, so to callers a failure looks the same as a zero result.
                return 0;
            }
        }
        
        /// <summary>
        ///  Return's true if currency direction is inverse
        /// </summary>
        public static bool gbCurrRateDirection(ClientInfo oClientInfo, string sCurrUnit, DateTime dtDate)
        {
            // Convert the date to period
            int lPeriod = Period.glDate2Period( oClientInfo, dtDate);
            // Maps the date to its period first, so the flag is resolved per period and not per
            // day.
            return mbCurrRateDirection( oClientInfo, sCurrUnit, lPeriod);
        }
        
        /// <summary>
        ///  Return's true if currency direction is inverse
        /// </summary>
        public static bool gbCurrRateDirection(ClientInfo oClientInfo, string sCurrUnit, int lPeriod)
        {
            return mbCurrRateDirection(oClientInfo, sCurrUnit,  lPeriod);
        }
        
        /// <summary>
        /// True when the currency's rate is stored inverse for lPeriod. CurrRateDirection comes
        /// from the row for exactly lPeriod, or else from the latest row at or before it, which the
        /// ORDER BY DESC puts first; no row gives 0. Any non-zero value, including -1, counts as
        /// inverse, and the result is cached per currency and period.
        /// </summary>
        private static bool mbCurrRateDirection(ClientInfo oClientInfo, string sCurrUnit, int lPeriod)
        {
            int nDirection;
            SessionCache oSessionCache = oClientInfo.oSessionCache;

            //Runtime cache for Currency rate
            if (oSessionCache.gbExistsValue("Currencies","CurrRateDirection",sCurrUnit + lPeriod.ToString()))
                nDirection = oSessionCache.glGetValue("Currencies","CurrRateDirection",sCurrUnit + lPeriod.ToString(),0);
            else
            {

                // Existiert der Kurs auf der direkt richtigen PEriode?
                // Wenn ja dann, lese diesen aus
                // Wenn nein, lese die letzt gültige aus
                bool bFound;
                bFound = DataMethods.gbDBExists(oClientInfo,"CurrRateDirection","tdCurrencyRates","CurrUnit=" +
                                DataTools.gsStr2Sql(sCurrUnit) + " AND FinancialPeriod=" + lPeriod.ToString(),
                                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if( bFound)
                    nDirection = DataMethods.glGetDBValue(oClientInfo,"CurrRateDirection","tdCurrencyRates","CurrUnit=" +
                                DataTools.gsStr2Sql(sCurrUnit) + " AND FinancialPeriod=" + lPeriod.ToString(),
                                0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else
                    nDirection = DataMethods.glGetDBValue(oClientInfo,"CurrRateDirection","tdCurrencyRates","CurrUnit=" +
                                DataTools.gsStr2Sql(sCurrUnit) + " AND FinancialPeriod<=" + lPeriod.ToString() + " ORDER BY FinancialPeriod DESC",
                                0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
                oSessionCache.gbSetValue("Currencies","CurrRateDirection",sCurrUnit + lPeriod.ToString(),nDirection);
            }
            return ( nDirection != 0);
        }

		/// <summary>
		/// Returns the period rate from tdCurrencyRates for exactly lPeriod, with no fallback to
		/// earlier periods, and 0 when none exists. Zero results are cached as well, so the
		/// database is not asked again for that currency and period.
		/// </summary>
		private static double mdCurrRate(ClientInfo oClientInfo,string sCurrUnit,int lPeriod)
		{
			double dRate;
            SessionCache oSessionCache = oClientInfo.oSessionCache;

            // Runtime cache for Currency rate and direction
            if (oSessionCache.gbExistsValue("Currencies","CurrRate",sCurrUnit + lPeriod.ToString()))
                dRate = DataTypeFunctions.gdCDbl(oSessionCache.gvntGetValue("Currencies","CurrRate",sCurrUnit + lPeriod.ToString(),0));
            else
            {
                // Always the current period, because is a calculation not a booking
                dRate = DataMethods.gdGetDBValue(oClientInfo,"CurrRate","tdCurrencyRates","CurrUnit=" + 
					DataTools.gsStr2Sql(sCurrUnit) + " AND FinancialPeriod=" + lPeriod.ToString(), 0 , dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                oSessionCache.gbSetValue("Currencies","CurrRate",sCurrUnit + lPeriod.ToString(),dRate);

			}
            return dRate;
		}
		
		/// <summary>
		/// Returns the day rate from tdCurrencyRatesDate for exactly dtDate. When that is absent
		/// and the general property UseCurrRateLastDateEntry is true, the latest rate on or before
		/// dtDate is used instead. The result, including 0, is cached under the currency plus the
		/// date's short string, which ignores the time of day and follows the current culture's
		/// date format.
		/// </summary>
		private static double mdCurrRateDate(ClientInfo oClientInfo,string sCurrUnit,DateTime dtDate)
		{
			double dRate;
            SessionCache oSessionCache = oClientInfo.oSessionCache;
            
            // Runtime cache for Currency rate and direction
            if (oSessionCache.gbExistsValue("Currencies","CurrRateDate",sCurrUnit + dtDate.ToShortDateString()))
                dRate = DataTypeFunctions.gdCDbl(oSessionCache.gvntGetValue("Currencies","CurrRateDate",sCurrUnit + dtDate.ToShortDateString(),0));
            else
            {
				// Existiert der Kurs auf der direkt richtigen Datum?
				// Wenn ja dann, lese diesen aus
				// Wenn nein, lese die eingestellt letzt gültige aus falls EIN ist
				
                // Rate to date
                dRate = DataMethods.gdGetDBValue(oClientInfo,"CurrRate","tdCurrencyRatesDate","CurrUnit=" + 
					DataTools.gsStr2Sql(sCurrUnit) + " AND BookingDate=" + DataTools.gsDate2Sql(dtDate), 0 , dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Check if no date rate exist == 0
                if( dRate == 0)
			    {
                    // Check if general currency property => Last entry true
                    if(GeneralProperties.gbGetGeneralProperty(oClientInfo,"UseCurrRateLastDateEntry",false))
                        dRate = DataMethods.gdGetDBValue(oClientInfo,"CurrRate","tdCurrencyRatesDate","CurrUnit=" + 
                            DataTools.gsStr2Sql(sCurrUnit) + " AND BookingDate<=" + DataTools.gsDate2Sql(dtDate) + " ORDER BY BookingDate DESC", 0 , dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                
                // Cache the rate
                oSessionCache.gbSetValue("Currencies","CurrRateDate",sCurrUnit + dtDate.ToShortDateString(),dRate);
			}

			return dRate;
		}	
	}
}
