/*
 * Selects the assets that are due for periodic depreciation, works out each asset's accrual amount
 * for the linear, declining, table-based and switched variants, and posts the pool accrual and
 * pool transfer bookings. The SQL filter from msGetClause drives both gfrsGetAccrualAssets and the
 * pool check in fsValidateAccrualGeneralProperties. fcCalcAssetAccrual first refreshes the asset
 * values, then dispatches on the variant type to one calculator, and finally caps the result at
 * CurrentValue minus LastCarryingAmount. The declining calculators also pass their result through
 * mcCheckDecliningLimit, which recomputes the linear amount as an upper bound. On the pool side,
 * grsGetAccrualPools feeds fbExecutePoolAccrual, which writes one accrual booking per pool into a
 * shared batch, while fbAddAssetToPool moves an asset into a pool asset with a retirement and
 * addition booking pair. The class keeps no state of its own; everything is read and written
 * through oClientInfo and the database.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Main.GeneralProperties;

namespace dorrador.TalsaLor.Accounting.Assets
{
    /// <summary>
    /// Only static members; each method reaches the database through the ClientInfo it is given, so
    /// a call has no effect on any other call except through stored rows and general properties.
    /// </summary>
    public class AssetAccrualFunctions
    {
        /// <summary>
        /// Ermittelt ein Recordset mit den abzuschreibenden Pool-Anlagen
        /// </summary>
        public static Recordset grsGetAccrualPools(ClientInfo oClientInfo, int lPeriod)
        {
            // The first four characters of the period are taken as the year, so a period such as
            // 2024005 yields "2024"; a period with fewer than four digits would make Substring
            // throw.
            string sYear = lPeriod.ToString().Substring(0, 4);
            // Pools that already have a booking of type 9 in any period of that year are left out;
            // the three underscores are single-character LIKE wildcards, so "2024___" matches
            // every seven-character period starting with 2024.
            string sClause = "(NOT EXISTS (SELECT tdAssetBookings.AssetBookingID FROM tdAssetBookings "
                             + " WHERE tdAssetBookings.AssetID=tdAssets.AssetID AND tdAssetBookings.BookingType=9 AND tdAssetBookings.BookingPeriod like "
                             + (sYear + "___").gs2Sql() + "))";
            // The year filter is combined with the shared fully-accrued filter and then with the
            // pool-only filter from AssetFunctions; their exact conditions are defined there.
            sClause = DataTools.gsClauseAnd(sClause, AssetFunctions.gsGetClauseFilterFullyAccrualedAssets());
            sClause = DataTools.gsClauseAnd(sClause, AssetFunctions.gsGetClauseOnlyPoolAssets());
            // All asset columns are returned because fbExecutePoolAccrual reads the number, price,
            // lifetime, current value, cost center, cost objective, account and variant columns
            // straight from this recordset.
            return grsGetDBRecordset(oClientInfo, "*", "tdAssets", sClause);
        }

        /// <summary>
        /// Gibt ein Fastrecordset mit allen Anlagen für die AbsA ausgeführt wird zurück.
        /// </summary>
        public static FastRecordset gfrsGetAccrualAssets(
            ClientInfo oClientInfo,
            int lPeriod,
            Boolean bAllDivisions)
        {
            // The same clause text is reused by fsValidateAccrualGeneralProperties, so the table
            // list below must keep the aliases and joins that the clause refers to.
            string sClause =
              msGetClause(oClientInfo, lPeriod, bAllDivisions);

            // The inner join drops assets whose variant name has no row in tdAssetAccrualVariants;
            // the left join keeps assets without a state, and msGetClause needs tdAssetStates in
            // scope because it tests AssetAccrualLock.
            string tables = "tdAssets INNER JOIN tdAssetAccrualVariants "
                            + " ON tdAssets.AssetAccrualVariantName=tdAssetAccrualVariants.AssetAccrualVariantName"
                            + " LEFT JOIN tdAssetStates ON tdAssets.AssetStateName = tdAssetStates.AssetStateName";
            // Only the asset IDs are fetched; the per-asset data is loaded separately by the
            // calculators.
            return gfrsGetFastRecordset(oClientInfo, "tdAssets.AssetID", tables, sClause);
        }

        /// <summary>
        /// Convenience overload that always includes every division.
        /// </summary>
        public static FastRecordset gfrsGetAccrualAssets(ClientInfo oClientInfo, int lPeriod)
        {
            return gfrsGetAccrualAssets(oClientInfo, lPeriod, true);
        }

        /// <summary>
        /// Ermittelt die Bedingung für alle Anlagen, für die AbsA ausgeführt wird.
        /// Berücksichtigt Sperrperiode, Bemessungsgrundlagen, Austritte
        /// und Anlagen die bereits im entsprechenden Monat des Anlagen-Jahres Abgeschrieben sind
        /// </summary>
        internal static string msGetClause(
            ClientInfo oClientInfo,
            int lPeriod,
            Boolean bAllDivisions
            )
        {
            // The period is turned into the accrual date; an asset qualifies once its
            // DepreciationStart, or its PurchaseDate when DepreciationStart is null, lies on or
            // before that date.
            DateTime dtAccrualDate = AssetAccrualDateFunctions.gdtConvertPeriodToDate(oClientInfo, lPeriod);
            StringBuilder sClause = new StringBuilder(
                "ISNULL(tdAssets.DepreciationStart,tdAssets.PurchaseDate)<=" + dtAccrualDate.gs2Sql()
            );

            // With bAllDivisions false the result is limited to the division number stored in the
            // current client properties.
            if (!bAllDivisions) sClause.Append(
              " AND tdAssets.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString()
            );

            // Opens a NOT EXISTS subquery that excludes any asset already holding a booking of
            // type 9 in one of the listed periods; the IN list always starts with lPeriod itself.
            sClause.Append(" AND (NOT EXISTS (SELECT tdAssetBookings.AssetBookingID FROM tdAssetBookings");
            sClause.Append(" WHERE tdAssetBookings.AssetID=tdAssets.AssetID AND tdAssetBookings.BookingType=9");
            sClause.Append(" AND tdAssetBookings.BookingPeriod IN (");
            // StringBuilder.Append(int) writes the period as plain decimal digits, so it goes into
            // the SQL without quotes.
            sClause.Append(lPeriod);
            // At the end of an accrual year the list is widened, so an asset that already has a
            // type 9 booking in the last ordinary period or in a year-end period of that year is
            // not selected again.
            bool bPeriodIsRealMonthAndYearEnd = AssetAccrualDateFunctions.gbPeriodAccrualYearEndPeriod(oClientInfo, lPeriod);
            if (bPeriodIsRealMonthAndYearEnd)
            {
                // Both lookups below use the same parameterized condition on tdPeriods; only the
                // YearEndPeriod value changes between them.
                string clause = "Period like @Period and YearEndPeriod=@YearEndPeriod";
                // For lPeriod 2024013 this gives the LIKE pattern "2024___", which matches every
                // period of 2024.
                string year = lPeriod.ToString().Substring(0, 4) + "___";
                QueryParams oQryParams = new QueryParams("Period", year);
                // With YearEndPeriod 0, MAX(Period) returns the highest period of the year that
                // does not carry the year-end flag.
                oQryParams.AddParamInt("YearEndPeriod", 0);
                int lRealLastPeriodOfAccrualYear = glGetDBValuePQ(oClientInfo, "MAX(Period)", "tdPeriods", clause, oQryParams);
                // The parameter is set again under the same name, this time to -1, so the next
                // query lists the periods of the same year that carry the flag.
                oQryParams.AddParamInt("YearEndPeriod", -1);
                // nameof(Period) evaluates to the string "Period", which is the column name
                // selected from tdPeriods.
                FastRecordset frsYearEndPeriods = gfrsGetFastRecordsetPQ(oClientInfo, nameof(Period), "tdPeriods", clause, oQryParams);

                // For example, if lPeriod is 2024013, the last unflagged period is 2024012 and
                // 2024013 is flagged, the list reads IN (2024013,2024012,2024013); repeated values
                // do not change the result of IN.
                sClause.Append(",");
                sClause.Append(lRealLastPeriodOfAccrualYear);

                // Every flagged period of the year is appended after a comma; if there are none,
                // the list holds only lPeriod and the last unflagged period.
                while (!frsYearEndPeriods.EOF)
                {
                    sClause.Append(",");
                    sClause.Append(frsYearEndPeriods[0].lValue);

                    frsYearEndPeriods.MoveNext();
                }
            }
            // Three closing parentheses end the IN list, the subquery and the NOT EXISTS group, in
            // that order.
            sClause.Append(")))");

            // Three shared filters from AssetFunctions are appended with AND; their conditions are
            // defined there and are not repeated here.
            sClause.Append(" AND ");
            sClause.Append(AssetFunctions.gsGetClauseFilterFullyAccrualedAssets());

            sClause.Append(" AND ");
            sClause.Append(AssetFunctions.gsGetClauseFilterPoolAssets());

            sClause.Append(" AND ");
            sClause.Append(AssetFunctions.gsGetClauseFilterPoolMemberAssets());

            // The interval condition depends on whether the period is a real month, an accrual
            // year-end period, or both; when it is neither, the sub-clause is empty and no
            // BookingInterval restriction is added.
            string sBookingIntervalSubClause = msGetBookingIntervalSubClause(oClientInfo, lPeriod);
            if (!string.IsNullOrEmpty(sBookingIntervalSubClause))
            {
                sClause.Append(" AND ");
                sClause.Append(sBookingIntervalSubClause);
            }

            // Anlagenstatus muss für die AfA freigegeben sein
            sClause.Append(" AND ISNULL(tdAssetStates.AssetAccrualLock,0) <> -1");

            return sClause.ToString();
        }

        /// <summary>
        /// Returns the declining rate in percent: the asset's own rate when it is non-zero,
        /// otherwise the rate from its accrual table; a positive MaxAccrualLifetimePercental then
        /// caps the rate and also replaces a zero. Example: asset rate 0, table rate 30, maximum 25
        /// gives 25. When the incoming rate was zero, the result is also written back to the asset,
        /// so calling this method changes data.
        /// </summary>
        public static decimal gcGetRealLifetimePercental(
            ClientInfo oClientInfo,
            int lAssetID,
            decimal cAssetLifeTimePercental)
        {
            decimal cResult;

            // Standard: Die Abschreibungsrate wird aus Anlagen bzw. Anlagenvariante geholt
            if (cAssetLifeTimePercental != 0)
                cResult = cAssetLifeTimePercental;
            else
                cResult = mcGetAccrualTableAccrualRate(oClientInfo, lAssetID);

            // Soll die maximale Rate bei der degressiven Afa berücksichtigt werden
            decimal cMaxAccrualRate = DataTypeFunctions.gcCCur(gsGetGeneralProperty(oClientInfo, "MaxAccrualLifetimePercental"));
            // A maximum of zero or below switches the cap off, and the rate is then used
            // unchanged.
            if (cMaxAccrualRate > 0)
            {
                // Wenn die Rate aus den Anlagendaten größer als die maximale Rate ist, wir die Maximale Rate genommen
                if (cResult > cMaxAccrualRate || cResult == 0)
                    cResult = cMaxAccrualRate;
            }
            // The write-back runs only when the rate did not come from the asset itself, so later
            // runs find it stored on the asset.
            if (cAssetLifeTimePercental == 0)
                AssetFunctions.gbUpdateAssetLifetimePercental(oClientInfo, lAssetID, cResult);
            return cResult;
        }

        /// <summary>
        /// Berechnet den Abschreibungsbetrag für eine Anlage bei Abschreibungsvariante degressiv
        /// </summary>
        internal static decimal mcCalcDecliningAccrualValue(
            ClientInfo oClientInfo,
            int lPeriod,
            decimal cCurrentValue,
            Recordset rs,
            bool bAccrualIntervalYear = false)
        {
            // An empty recordset or a non-positive Lifetime yields 0 without adding a new error;
            // rsGetAssetData has already logged a missing asset.
            if (rs.EOF)
                return 0;

            if (rs["Lifetime"].lValue <= 0)
                return 0;

            int lBookingInterval;
            // The interval is forced to the yearly value when the caller asks for yearly accrual
            // or when the stored BookingInterval is 0; any other stored value counts as monthly.
            if (bAccrualIntervalYear || (rs["BookingInterval"].lValue == 0))
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear;
            else
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth;

            // Die Rate wird aus dem Anlagenstamm der Anlage bzw. aus der Abschreibungstafel bezogen.

            int lAssetID = rs["AssetID"].lValue;
            // Resolving the rate may store a table or configured rate on the asset as a side
            // effect.
            decimal cAccrualRate = gcGetRealLifetimePercental(oClientInfo, lAssetID, rs["LifetimePercental"].cValue);

            // A zero rate adds a translated error naming the asset number and returns 0, so that
            // asset contributes no accrual but the caller can go on.
            if (cAccrualRate == 0)
            {
                string sMsg = "Die Rate bei degressiver AfA wurde für die Anlage mit der Nummer '{0}' noch nicht festgelegt.";
                oClientInfo.oErrors.bAdd(string.Format(Dictionary.gsTranslate(oClientInfo, sMsg), rs["AssetNumber"].sValue));

                return 0;
            }

            // Bestimmung des aktuellen Buchwertes an der Anlage falls der nicht übergeben wurde
            if (cCurrentValue == 0)
                cCurrentValue = rs["CurrentValue"].cValue;

            // Abweichende Berechnung des Abschreibungsbetrages im letzten Jahr
            DateTime dtAccrualDate = AssetAccrualDateFunctions.gdtConvertPeriodToDate(oClientInfo, lPeriod);
            // lLifetimeYear is the 1-based calendar year of use: purchase in 2021 and accrual in
            // 2024 gives 4, and an accrual date in a year before the purchase gives 0 or less.
            DateTime dtPurchaseDate = rs["PurchaseDate"].dtValue;
            // Only calendar years are compared, so a purchase in December and an accrual in the
            // following January already count as year 2.
            int lLifetimeYear = ((dtAccrualDate.Year - dtPurchaseDate.Year) + 1);

            // Ermittlung des Abschreibungsbetrages für das Jahr.
            decimal cAccrualValue;

            // In the last accrual year the rate is ignored and the remaining book value is spread
            // evenly over twelve months; a CurrentValue of 1200 gives 100 per month.
            if (AssetAccrualDateFunctions.gbLastAccrualYear(oClientInfo, lAssetID, dtAccrualDate))
            {
                // Abschreibungsbetrag im letzten Jahr betimmen die Restnutzungsdauer
                // und zwar indem der Anlagenrest ermittelt und als monatlicher Abschreibungsbetrag gesetzt wird.
                cAccrualValue = cCurrentValue / 12M;
            }
            else
            {
                // When the interval equals 1 and the year of use is positive, the basis is rebuilt
                // from bookings instead of CurrentValue: for 2024 it is the sum of all bookings
                // with BookingPeriod below 2024000 plus the bookings strictly between 2024000 and
                // 2024999 that pass the IsCalcPurchase=-1 or TypeID=10 filter.
                if ((lBookingInterval == 1) && (lLifetimeYear > 0))
                {
                    // Ermittlung der Boniwerte aller Buchungen früherer Jahre des Buchungszeitraums

                    int lAccrualLifetimeJahr = dtAccrualDate.Year;

                    // Dieser Bonivalueteil soll Buchungen aus früheren Buchungsintervallen betrachten,
                    // bei denen noch kein Bonivalue berechnet wurde
                    string strClauseWithoutBonivalue = "AssetID=" + lAssetID
                                                                  + " AND BookingPeriod<" + lAccrualLifetimeJahr + "000";

                    // Each booking contributes its net amount (internal amount minus internal tax)
                    // times BookingDirection; when the direction is 0 the factor is
                    // -IsCalcPurchase, so IsCalcPurchase -1 gives +1 and IsCalcPurchase 0 makes
                    // the booking count as zero.
                    var strExpr = "SUM((ab.BookingAmountInternal-ab.TaxAmountInternal) * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end))";
                    // The booking type join is needed because both the expression and the
                    // current-year filter read columns from tdAssetBookingTypes.
                    var strTables = "tdAssetBookings ab INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID";

                    // die Buchungen des jeweiligen aktuellen Abschreibungsjahres werden hier nicht berücksichtigt,
                    // da diese via Abfrage noch dazu addiert werden. Dadurch lässt sich anhand der entsprechenden Nachbuchung ein Wert fortschreiben.
                    // Am Ende des Jahres (Periode 12) wird dann eine Aufteilungsverzerrung dank der vorhandenen Werte vermieden.
                    decimal cAccrualAmountTotal = gcGetDBValue(oClientInfo, strExpr, strTables, strClauseWithoutBonivalue);

                    // Dieser Bonivaluteil soll die Buchungen des aktuellen Jahres aus dem aktuellen Buchungsintervall (Jahr) ansprechen,
                    // bei denen kein Bonivalue, c, ca und neg. Buchungen  berücksichtigt werden

                    string strClauseWithoutBonivalue2 = "(abt.IsCalcPurchase=-1 OR abt.TypeID=10) "
                                                        + "AND AssetID=" + lAssetID
                                                        + " AND BookingPeriod>" + lAccrualLifetimeJahr + "000"
                                                        + " AND BookingPeriod<" + lAccrualLifetimeJahr + "999";

                    // Die Werte werden zu den vorangehenden Werten hinzugefügt
                    cAccrualAmountTotal += gcGetDBValue(oClientInfo, strExpr, strTables, strClauseWithoutBonivalue2);

                    // die Summe der Buchungen bildet die Restwert-Basis
                    cCurrentValue = cAccrualAmountTotal;
                }

                // The monthly amount is the basis divided by 12 times the rate in percent; a basis
                // of 12000 at a rate of 20 gives 200 per month.
                cAccrualValue = (cCurrentValue / 12) * cAccrualRate / 100;
            }

            // Falls bei einer Buchung an einen Monat gebunden ist, Abschreibung für Monat berechnen
            if (lBookingInterval == 0)
            {
                // When the interval equals 0, the monthly amount is scaled by the number of
                // accrual months that glGetAccrualMonthCount derives from purchase date,
                // retirement date and period, so 200 over 12 months gives 2400.
                int lMonthCount = AssetAccrualDateFunctions.glGetAccrualMonthCount(
                                  oClientInfo,
                                  rs["PurchaseDate"].dtValue,
                                  rs["RetirementDate"].dtValue,
                                  lPeriod,
                                  lBookingInterval,
                                  bAccrualIntervalYear);

                cAccrualValue *= lMonthCount;
            }

            // The result is finally passed through the optional cap that is set as a multiple of
            // the linear amount.
            return mcCheckDecliningLimit(oClientInfo, lAssetID, lPeriod, cAccrualValue, bAccrualIntervalYear);
        }

        /// <summary>
        /// Berechnet den Abschreibungsbetrag für eine Anlage bei Abschreibungsvariante degressiv auf Basis der Abschreibungstafel
        /// </summary>
        internal static decimal mcCalcDecliningTableAccrualValue(
            ClientInfo oClientInfo,
            int lPeriod,
            decimal cCurrentValue,
            Recordset rs,
            bool bAccrualIntervalYear = false)
        {
            // Same guards as the plain declining calculation: no row or a non-positive Lifetime
            // yields 0.
            if (rs.EOF)
                return 0;

            if (rs["Lifetime"].lValue <= 0)
                return 0;

            int lBookingInterval;
            // The yearly or monthly interval is chosen exactly as in mcCalcDecliningAccrualValue.
            if (bAccrualIntervalYear || (rs["BookingInterval"].lValue == 0))
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear;
            else
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth;

            // The asset ID is needed for the last-year check and for the cap at the end.
            int lAssetID = rs["AssetID"].lValue;

            // The purchase date anchors both the year index used for the table lookup and the
            // month count.
            DateTime dtPurchaseDate = rs["PurchaseDate"].dtValue;

            // Ermittlung des aktuellen Abschreibungsvoprgangs
            DateTime dtAccrualDate = AssetAccrualDateFunctions.gdtConvertPeriodToDate(oClientInfo, lPeriod);

            // Die Rate entsprechend des Abschreibungsjahrganges ermitteln
            int lLifetimeYear = ((dtAccrualDate.Year - dtPurchaseDate.Year) + 1);
            // The rate stays 0 when the year of use is not positive; in that case only the
            // last-year branch can produce a non-zero amount.
            decimal cAccrualLifetimePercental = 0;
            if (lLifetimeYear > 0)
            {
                // The rate comes from tdAssetAccrualRates by variant name and year of use, so each
                // year of use can carry its own rate.
                QueryParams oQP = new QueryParams("VariantName", rs["AssetAccrualVariantName"].sValue);
                oQP.AddParamInt("Year", lLifetimeYear);
                cAccrualLifetimePercental = gcGetDBValuePQ(oClientInfo, "Rate", "tdAssetAccrualRates",
                    "VariantName=@VariantName"
                        + " AND Year=@Year", oQP);
                // When the table has no rate for that year, or the rate is zero, the asset's own
                // LifetimePercental is used instead.
                if (cAccrualLifetimePercental == 0)
                {
                    cAccrualLifetimePercental = rs["LifetimePercental"].cValue;
                }
            }
            // Bestimmung des aktuellen Buchwertes an der Anlage falls der nicht übergeben wurde
            if (cCurrentValue == 0)
                cCurrentValue = rs["CurrentValue"].cValue;

            // Abweichende Berechnung des Abschreibungsbetrages im letzten Jahr
            // Ermittlung des Abschreibungsbetrages für das Jahr.

            decimal cAccrualValue;

            // The last-year rule matches the plain declining variant: the remaining book value
            // divided by 12 per month, regardless of the table rate.
            if (AssetAccrualDateFunctions.gbLastAccrualYear(oClientInfo, lAssetID, dtAccrualDate))
            {
                // Abschreibungsbetrag im letzten Jahr betimmen die Restnutzungsdauer
                // und zwar indem der Anlagenrest ermittelt und als monatlicher Abschreibungsbetrag gesetzt wird.
                cAccrualValue = cCurrentValue / 12;
            }
            else
            {
                // With the interval equal to 1 and a positive year of use, the amount is built
                // from the purchase price as PurchasePrice × (1 − r/100)^(year − 1) × r/100 / 12;
                // price 10000, rate 20, year 3 gives 10000 × 0.64 × 0.2 / 12 ≈ 106.67 per month.
                // The power is computed in double and then cast back to decimal. Otherwise the
                // monthly amount is CurrentValue × rate / 100 / 12.
                if ((lBookingInterval == 1) && (lLifetimeYear > 0))
                {
                    // Wenn die Afa für mehrere Jahre auf einmal geschieht muss das gesamte
                    // Jahr berücksichtigt werden
                    // Abschreibungsbetrag im ersten Jahr von Anschaffungswert ausgehend
                    cAccrualValue = (rs["PurchasePrice"].cValue * (decimal)Math.Pow(1d - (double)cAccrualLifetimePercental / 100d, (double)(lLifetimeYear - 1)) * cAccrualLifetimePercental) / 100 / 12;
                }
                else
                {
                    // Abschreibungsbetrag im den Folgejahren von momentanem Buchwert ausgehend
                    cAccrualValue = (cCurrentValue / 12 * cAccrualLifetimePercental) / 100;
                }
            }

            // Falls bei einer Buchung an einen Monat gebunden ist, Abschreibung für Monat berechnen
            if (lBookingInterval == 0)
            {
                // The monthly amount is scaled by the accrual month count only when the interval
                // equals 0, as in the plain declining variant.
                int lMonthCount =
                  AssetAccrualDateFunctions.glGetAccrualMonthCount(oClientInfo, dtPurchaseDate, rs["RetirementDate"].dtValue, lPeriod,
                    lBookingInterval, bAccrualIntervalYear);
                cAccrualValue *= lMonthCount;
            }

            // As in the plain declining variant, the linear-multiple cap is applied last.
            return mcCheckDecliningLimit(oClientInfo, lAssetID, lPeriod, cAccrualValue, bAccrualIntervalYear);
        }

        /// <summary>
        /// Berechnet den Abschreibungsbetrag für eine Anlage bei Abschreibungsvariante degressiv
        /// </summary>
        public static decimal gcCalcDecliningAccrualValue(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            decimal cCurrentValue,
            bool bAccrualIntervalYear = false)
        {
            // Loads the asset together with its variant columns; passing 0 as the current value
            // makes the calculator read CurrentValue from that row.
            Recordset rs = rsGetAssetData(oClientInfo, lAssetID);
            return mcCalcDecliningAccrualValue(oClientInfo, lPeriod, cCurrentValue, rs, bAccrualIntervalYear);
        }

        /// <summary>
        /// Berechnet den Abschreibungsbetrag für eine Anlage bei Abschreibungsvariante degressiv auf Basis der Abschreibungstafel
        /// </summary>
        public static decimal _gcCalcDecliningTableAccrualValue(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            decimal cCurrentValue,
            bool bAccrualIntervalYear = false)
        {
            // Same wrapper for the table-based declining calculation; the caller's current value
            // is passed on, and 0 again means that the stored CurrentValue is used.
            Recordset rs = rsGetAssetData(oClientInfo, lAssetID);
            return mcCalcDecliningTableAccrualValue(oClientInfo, lPeriod, cCurrentValue, rs, bAccrualIntervalYear);
        }

        /// <summary>
        /// Berechnet den Abschreibungsbetrag für eine Anlage bei Abschreibungsvariante linear
        /// </summary>
        public static decimal gcCalcLinearAccrualValue(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            bool bAccrualIntervalYear = false)
        {
            Recordset rs;

            // If the period exists in the period table, bookings up to and including that period
            // are read; otherwise the period is turned into a date without client context and
            // bookings up to the end of that day are read.
            if (Period.gbPeriodExists(oClientInfo, lPeriod))
                rs = rsGetAssetAccrualData(oClientInfo, lAssetID, lPeriod);
            else
            {
                DateTime dtCurrentDate = AssetAccrualDateFunctions.gdtConvertPeriodToDate(lPeriod);
                rs = rsGetAssetAccrualData(oClientInfo, lAssetID, dtCurrentDate);
            }
            // Each row is one booking joined with its asset and variant columns, so the asset
            // fields repeat on every row; an asset without qualifying bookings returns 0.
            if (rs.EOF)
                return 0;

            // Lifetime is in years; it is multiplied by 12 further down to give the number of
            // monthly periods.
            int lLifetime = rs["Lifetime"].lValue;
            if (lLifetime <= 0)
                return 0;

            // A zero purchase price or an unset purchase date (DateTime.MinValue) ends the
            // calculation with 0.
            if (rs["PurchasePrice"].cValue == 0)
                return 0;

            DateTime dtPurchaseDate = rs["PurchaseDate"].dtValue;
            if (dtPurchaseDate == DateTime.MinValue)
                return 0;

            int lBookingInterval;
            // The interval is chosen the same way as in the declining calculators.
            if (bAccrualIntervalYear || (rs["BookingInterval"].lValue == 0))
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear;
            else
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth;

            DateTime dtRetirementDate = rs["RetirementDate"].dtValue;

            // The amounts of all bookings are summed here; with a monthly interval each booking
            // adds a one-month amount, because lMonthCount stays 1.
            decimal cAccrualValue = 0;
            int lMonthCount = 1;
            if (!rs.EOF)
            {
                // For the yearly interval, the month count of the original purchase is worked out
                // once and applied to every booking of attribution type 1.
                if (lBookingInterval == (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear)
                {
                    lMonthCount = AssetAccrualDateFunctions.glGetAccrualMonthCount(
                                    oClientInfo,
                                    dtPurchaseDate,
                                    dtRetirementDate,
                                    lPeriod,
                                    lBookingInterval,
                                    bAccrualIntervalYear);
                }

                // The loop walks every booking row; rows with a zero amount or with no booking
                // date add nothing.
                while (!rs.EOF)
                {
                    decimal cBookingAmount = rs["BookingAmount"].cValue;
                    if (cBookingAmount != 0)
                    {
                        DateTime dtBookingDate = rs["BookingDate"].dtValue;
                        if (dtBookingDate > DateTime.MinValue)
                        {
                            // The remaining periods are reset for every booking to the full
                            // lifetime in months, so Lifetime 5 gives 60.
                            int lRemainingPeriods = lLifetime * 12;

                            // Attribution type 1 spreads the booking over the full lifetime; every
                            // other type spreads it only over the months left after the booking
                            // date.
                            switch (rs["AttributionType"].lValue)
                            {
                                //Zugang (Bei Bonification der Abschreibungsbetrag aber immer auf volles Jahr bezogen)
                                case 1:
                                    //Mehrebetrag allerdings noch evtl. auf Jahresanteil bezogen aber Bonibetrag muss hier nicht betrachtet werden
                                    if (lRemainingPeriods > 0)
                                        cAccrualValue += ((cBookingAmount / lRemainingPeriods) * lMonthCount);
                                    // Example for type 1: 6000 over 60 periods with 12 accrual
                                    // months adds 6000 / 60 × 12 = 1200.
                                    break;

                                // Bonification (Anschaffungskosten
                                // (Positive Boni werden immer auf volle Jahre umgelegt, die anderen auf Jahresanteil, bzw. Monate)
                                default:
                                    // Increase bookings on rows whose AbsolutePosition is above
                                    // zero are treated as if they were booked on 1 January of
                                    // their year.
                                    if ((rs.AbsolutePosition > 0) && (rs["BookingDirection"].lValue == (int)wfBookingDirection.Increase))
                                    {
                                        // bei Mehrbeträgen und Umbuchungen vom Anlangenkonto wird immer von einer Buchung am 01.01. ausgegegangen
                                        // Da die Umbuchung die dann erstmals hier auftaucht kann aber bereits für eine der vorangegangenen Buchungen Teile enthalten
                                        // die auf die restlargufzeit bezogen sind müssen noch erkannt werden.
                                        dtBookingDate = new DateTime(dtBookingDate.Year, 1, 1);
                                    }

                                    // wenn das buchungsdatum in der vergangenheit liegt
                                    // muss vom LifeTime der Abschreibungsverlauf ab
                                    // dem Erstellungsdatum abgezogen werden
                                    if (dtBookingDate > dtPurchaseDate)
                                    {
                                        // The months between purchase and booking date are taken
                                        // from the lifetime; for example, a difference of 22
                                        // months leaves 38 of 60 periods.
                                        lRemainingPeriods -= (int)DataTypeFunctions.DateDiff(
                                                                    "m", dtPurchaseDate, dtBookingDate);
                                    }

                                    // If the booking date lies at or beyond the end of the
                                    // lifetime, the remaining count is not positive and the
                                    // booking is skipped, which also avoids a division by zero.
                                    if (lRemainingPeriods > 0)
                                    {
                                        // Monthly intervals count one month per booking; yearly
                                        // intervals count the accrual months from the (possibly
                                        // moved) booking date onward.
                                        int lMonthCountBonification = 1;
                                        if (lBookingInterval == (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear)
                                        {
                                            lMonthCountBonification =
                                              AssetAccrualDateFunctions.glGetAccrualMonthCount(
                                                    oClientInfo,
                                                    dtBookingDate,
                                                    dtRetirementDate,
                                                    lPeriod,
                                                    lBookingInterval,
                                                    bAccrualIntervalYear);
                                        }
                                        // Example: 3800 over 38 remaining periods with 6 accrual
                                        // months adds 3800 / 38 × 6 = 600.
                                        cAccrualValue += ((cBookingAmount / lRemainingPeriods) * lMonthCountBonification);
                                    }
                                    break;
                            }
                        }
                    }
                    // MoveNext is reached for every row, including skipped ones, so the loop
                    // always advances.
                    rs.MoveNext();
                }
            }
            // The sum is returned unrounded; only mcCheckDecliningLimit rounds, and only the
            // scaled linear value it uses as a cap.
            return cAccrualValue;
        }

        /// <summary>
        /// Berechnet den Abschreibungsbetrag für eine Anlage nach dem Wechsel auf linear anhand von Restnutzungsdauer und Restwert
        /// </summary>
        public static decimal gcCalcDecToLinearAccrualValue(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            int lRemainingLifetimeMonths,
            decimal cRemainingAssetValue,
            bool bAccrualIntervalYear = false)
        {
            // A zero remaining value or zero remaining months returns 0 before the asset is read.
            if ((cRemainingAssetValue == 0) || (lRemainingLifetimeMonths == 0))
                return 0;

            // The asset row is read only for Lifetime, BookingInterval and the dates used in the
            // month count.
            Recordset rs = rsGetAssetData(oClientInfo, lAssetID);

            if (rs.EOF)
                return 0;

            if (rs["Lifetime"].lValue <= 0)
                return 0;

            int lBookingInterval;
            // The interval is chosen exactly as in the other calculators.
            if (bAccrualIntervalYear || (rs["BookingInterval"].lValue == 0))
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear;
            else
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth;

            // Straight-line spread of the remaining value over the remaining months: 3600 over 36
            // months gives 100 per month.
            decimal cAccrualValue = cRemainingAssetValue / lRemainingLifetimeMonths;

            // Falls bei einer Buchung an einen Monat gebunden ist, Abschreibung für Monat berechnen
            if (lBookingInterval == 0)
            {
                // For the interval value 0, the monthly amount is scaled by the accrual month
                // count, as in the other calculators.
                int lMonthCount = AssetAccrualDateFunctions.glGetAccrualMonthCount(
                                    oClientInfo,
                                    rs["PurchaseDate"].dtValue,
                                    rs["RetirementDate"].dtValue,
                                    lPeriod,
                                    lBookingInterval,
                                    bAccrualIntervalYear);
                cAccrualValue *= lMonthCount;
            }

            // No linear-multiple cap is applied here; through fcCalcAssetAccrual the only limit is
            // the CurrentValue minus LastCarryingAmount cap.
            return cAccrualValue;
        }

        /// <summary>
        /// Berechnet den Abschreibungsbetrag für eine Anlage bei Abschreibungsvariante linear auf basis der Abschreibungstafel
        /// </summary>
        public static decimal gcCalcLinearTableAccrualValue(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            bool bAccrualIntervalYear = false)
        {
            // Unlike the other calculators, this one does not check Lifetime; it needs only a
            // price, a purchase date and a rate.
            Recordset rs = rsGetAssetData(oClientInfo, lAssetID);

            if (rs.EOF)
                return 0;

            // A zero purchase price or an unset purchase date again yields 0.
            if (rs["PurchasePrice"].cValue == 0)
                return 0;

            DateTime dtPurchaseDate = rs["PurchaseDate"].dtValue;
            if (dtPurchaseDate == DateTime.MinValue)
                return 0;

            int lBookingInterval;
            // The interval is chosen in the same way as in the other calculators.
            if (bAccrualIntervalYear || (rs["BookingInterval"].lValue == 0))
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear;
            else
                lBookingInterval = (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth;

            // As in the declining table variant, the year of use selects the rate row, so purchase
            // in 2022 and accrual in 2024 reads the rate for year 3.
            DateTime dtAccrualDate = AssetAccrualDateFunctions.gdtConvertPeriodToDate(oClientInfo, lPeriod);
            int lLifetimeYear = ((dtAccrualDate.Year - dtPurchaseDate.Year) + 1);
            decimal cAccrualLifetimePercental = 0;
            // With a year of use of 0 or less the rate stays 0 and so does the result.
            if (lLifetimeYear > 0)
            {
                QueryParams oQP = new QueryParams("VariantName", rs["AssetAccrualVariantName"].sValue);
                oQP.AddParamInt("Year", lLifetimeYear);
                // The table rate for the variant and year is read first; the asset's
                // LifetimePercental is used only when the table gives 0.
                cAccrualLifetimePercental = gcGetDBValuePQ(oClientInfo, "Rate", "tdAssetAccrualRates",
                    "VariantName=@VariantName"
                        + " AND Year=@Year", oQP);
                if (cAccrualLifetimePercental == 0)
                {
                    cAccrualLifetimePercental = rs["LifetimePercental"].cValue;
                }
            }
            // The monthly amount is based on the original purchase price, not on the book value:
            // 12000 at 10 percent gives 100 per month.
            decimal cAccrualValue = (rs["PurchasePrice"].cValue * cAccrualLifetimePercental) / 100 / 12;
            // For the interval value 0 the month count multiplies the monthly amount, so 100 over
            // 12 months gives 1200.
            if (lBookingInterval == 0)
            {
                DateTime dtRetirementDate = rs["RetirementDate"].dtValue;
                int lMonthCount = AssetAccrualDateFunctions.glGetAccrualMonthCount(
                                    oClientInfo, dtPurchaseDate, dtRetirementDate, lPeriod, lBookingInterval, bAccrualIntervalYear);
                cAccrualValue *= lMonthCount;
            }

            // The amount is returned without any check against the remaining book value;
            // fcCalcAssetAccrual applies that limit afterwards.
            return cAccrualValue;
        }

        /// <summary>
        /// Gibt die unterjährige Abschreibung zurück.
        /// </summary>
        public static int glGetAssetAccrualInterval(ClientInfo oClientInfo, int lAssetID)
        {
            // Returns the stored BookingInterval unchanged, or 0 when the asset row cannot be
            // read; rsGetAssetData has already logged that case.
            Recordset rs = rsGetAssetData(oClientInfo, lAssetID);
            if (rs.EOF)
                return 0;

            return rs["BookingInterval"].lValue;
        }
        #region Private Functions

        /// <summary>
        /// Berechnet den Abschreibungsbetrag einer Anlage für den Jahresbetrag
        /// einer bestimmten Abschreibungsvariante
        /// </summary>
        internal static decimal fcCalcAssetAccrual(
          ClientInfo oClientInfo,
          int lAssetID,
          int lPeriod,
          int AccrualVariantType)
        {
            // The result stays 0 for any variant type that has no case or that leaves it unset.
            decimal cResult;
            cResult = 0;

            // Aufruf der Update-Prozedur der Anlagen-Werte
            AssetFunctions.gbUpdateAssetValues(oClientInfo, lAssetID);
            // Runs after gbUpdateAssetValues, so the CurrentValue read by the calculators and by
            // mcGetRealAccrualValue reflects that update.
            switch (AccrualVariantType)
            {
                // Linear
                case (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeLinear:

                    // Prüfung ob wegen bestehendem Abschreibung-Wechseldatum ggf. ein
                    // Wechsel von Abschreibungsvariante (z.B. linear->gleichbleibend auf Monate gerechnet)
                    // durchgeführt werden muss
                    DateTime dtAccrualVariantChangeDate =
                      DataMethods.gdtGetDBValue(
                        oClientInfo,
                        "AccrualVariantChangeDate",
                        "tdAssets",
                        "AssetID=" + lAssetID.ToString(),
                        DataTypeFunctions.dtNull);
                    // DataTypeFunctions.dtNull is the default returned when no change date is
                    // stored; any real date switches the linear variant to spreading the value
                    // remaining at that date over the lifetime months remaining at that date.
                    if (dtAccrualVariantChangeDate != DataTypeFunctions.dtNull)
                    {
                        // Prüfung ob ab dem angegebenen Abschreibung-Wechseldatum bis
                        // zum Ende des Buchungsmonats die Abschreibung stattfindet
                        // Aktuelles Jahr

                        // Ermittele die noch offene Nutzungsdauer der aktuellen Abschreibungsvariante
                        int lOldVariantLifetime;
                        // The remaining months are counted from the change date, not from the
                        // accrual period.
                        lOldVariantLifetime =
                          AssetAccrualDateFunctions.glGetRemainingLifetimeMonths(
                            oClientInfo,
                            lAssetID,
                            dtAccrualVariantChangeDate);

                        // Ermittele den Abschreibungs-Ausgangswert (entspricht dem aktuellen Buchungswert) der Anlage am Stichtag
                        decimal cAccrualVariantChangeCurrentValue;
                        // The asset value is also taken as of the change date, so every later
                        // period divides the same value by the same number of months.
                        cAccrualVariantChangeCurrentValue =
                          AssetFunctions.gcGetCurrentAssetValue(oClientInfo, lAssetID, dtAccrualVariantChangeDate);

                        // Errechne den neuen Abschreibungswert auf Basis der neuen Werte
                        cResult =
                          gcCalcDecToLinearAccrualValue(
                            oClientInfo,
                            lAssetID,
                            lPeriod,
                            lOldVariantLifetime,
                            cAccrualVariantChangeCurrentValue);
                    }
                    else
                    {
                        // Ermittele den Wert anhand der linearen Funktion
                        cResult = gcCalcLinearAccrualValue(oClientInfo, lAssetID, lPeriod);
                    }

                    break;

                    // Passing 0 as the current value makes the declining calculation read
                    // CurrentValue from the asset row.
                    case (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeDeclining:
                    // Ermittele den Wert anhand der degressiven Funktion
                    cResult = gcCalcDecliningAccrualValue(oClientInfo, lAssetID, lPeriod,0);
                    break;

                    // The linear table variant always starts from the purchase price and a yearly
                    // rate.
                    case (int)wfEnumAssetAccrualVariantType.wfLinearTable:
                    // Ermittele den Wert anhand der linearen Funktion
                    cResult = gcCalcLinearTableAccrualValue(oClientInfo, lAssetID, lPeriod);
                    break;

                // Kumulierende Abschreibung degressiv (wie Abschreibungsvariante linear)
                case (int)wfEnumAssetAccrualVariantType.wfDegressivCumulating:
                    // For this variant the whole current value is taken as the accrual, and
                    // mcGetRealAccrualValue below then cuts it down to CurrentValue minus
                    // LastCarryingAmount.
                    cResult =
                      DataMethods.gcGetDBValue(
                        oClientInfo,
                        "CurrentValue",
                        "tdAssets",
                        "AssetID=" + lAssetID.ToString(),
                        0);
                    break;

                // Kumulierende Abschreibung linear (wird nicht behandelt)
                case (int)wfEnumAssetAccrualVariantType.wfLinearCumulating:
                    // This variant leaves the result at 0, which still passes through the
                    // remaining-value cap.
                    break;

                // Pool assets leave with 0 before the cap; they are booked only by
                // fbExecutePoolAccrual.
                case (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypePool:
                    // Pool kann über ABsA nicht abgeschrieben werden
                    return 0;

                default:
                    cResult = 0;
                    break;
            }
            // Bestimme die reale Abschreibung anhand des noch verfügbaren Anlagenwert-Restes
            cResult = mcGetRealAccrualValue(oClientInfo, lAssetID, cResult);
            // The returned amount is the capped value, never more than CurrentValue minus
            // LastCarryingAmount.
            return cResult;
        }

        /// <summary>
        /// Prüft, ob die Abschreibungsvariante der Anlage für Buchungsdatum und Anschaffungspreis gültig ist
        /// </summary>
        internal static bool fbValidateAccrualVariant(
            ClientInfo oClientInfo,
            int lAssetID)
        {
            // The variant's validity columns come from the joined tdAssetAccrualVariants row.
            Recordset rs = rsGetAssetData(oClientInfo, lAssetID);

            // A missing asset or variant makes the variant invalid.
            if (rs.EOF)
                return false;

            // The booking date from the client properties is the date checked against the validity
            // range.
            DateTime dtBookingDate = oClientInfo.oClientProperties.dtBookingDate;

            // Dates equal to dtNull mean there is no bound; both date bounds are inclusive, so a
            // booking date equal to ValidFromDate or ValidToDate passes.
            if ((rs["ValidFromDate"].dtValue != DataTypeFunctions.dtNull)
                && (dtBookingDate < rs["ValidFromDate"].dtValue))
            {
                return false;
            }

            if ((rs["ValidToDate"].dtValue != DataTypeFunctions.dtNull)
                && (rs["ValidToDate"].dtValue < dtBookingDate))
            {
                return false;
            }

            // An amount bound of 0 means there is no bound; a ValidFromAmount of 800 rejects a
            // purchase price of 799.99 but accepts 800.
            if ((rs["ValidFromAmount"].cValue != 0)
                && (rs["PurchasePrice"].cValue < rs["ValidFromAmount"].cValue))
            {
                return false;
            }

            // An upper amount bound of 0 likewise means no bound; a price equal to ValidToAmount
            // still passes.
            if ((rs["ValidToAmount"].cValue != 0)
                && (rs["ValidToAmount"].cValue < rs["PurchasePrice"].cValue))
            {
                return false;
            }
            // Only when every configured date and amount bound is met is the variant accepted.
            return true;
        }

        /// <summary>
        /// Überprüft, ob alle allgemeinen Parameter für die Abschreibung in den allgemeinen
        /// Eigenschaften gepflegt sind.
        /// </summary>
        internal static string fsValidateAccrualGeneralProperties(
            ClientInfo oClientInfo,
            int lPeriod,
            bool bAllDivisions)
        {
            // Returns the first missing setting as a German message, checked in the order shown,
            // and returns an empty string once every setting is present; the caller sees only one
            // problem at a time.
            if (DataTypeFunctions.glCInt(gsGetGeneralProperty(oClientInfo, "FinancialYearEndPeriod")) <= 0)
            {
                return "Bitte konfigurieren Sie die Periode in dem das Geschäftsjahr endet.";
            }

            // Namenspräfix für Dokumentnummern
            if (gsGetGeneralProperty(oClientInfo, "AccrualDocumentNumberPrefix") == string.Empty)
            {
                return "Bitte konfigurieren Sie das Namenspräfix für Dokumentnummer bei Abschreibung.";
            }
            if (gsGetGeneralProperty(oClientInfo, "TransferRetirementDocumentNumberPrefix") == string.Empty)
            {
                return "Bitte konfigurieren Sie das Namenspräfix für Dokumentnummer bei Transferabgang.";
            }
            if (gsGetGeneralProperty(oClientInfo, "TransferAdditionDocumentNumberPrefix") == string.Empty)
            {
                return "Bitte konfigurieren Sie das Namenspräfix für Dokumentnummer bei Transferzugang.";
            }

            // Überprüft ob die Objekte für die Pool-Afa angelegt sind
            string tables = "tdAssets INNER JOIN tdAssetAccrualVariants ON tdAssets.AssetAccrualVariantName = tdAssetAccrualVariants.AssetAccrualVariantName" +
                " LEFT JOIN tdAssetStates ON tdAssets.AssetStateName = tdAssetStates.AssetStateName";
            // The pool settings are checked only when the clause that drives the accrual run
            // selects at least one asset whose variant name is literally 'Pool' for this period
            // and division choice.
            string sClause = msGetClause(oClientInfo, lPeriod, bAllDivisions) + " AND tdAssets.AssetAccrualVariantName='Pool'";
            // The table list must match gfrsGetAccrualAssets, because msGetClause refers to
            // tdAssetStates and tdAssetAccrualVariants.
            if (DataMethods.gbDBExists(oClientInfo, "tdAssets.AssetID", tables, sClause))
            {
                // A value of 0 for any of the pool account or lifetime properties counts as not
                // configured.
                if (glGetGeneralProperty(oClientInfo, "VirtualPoolLifetime") == 0)
                    return "Bitte konfigurieren Sie den Wert für Poolabschreibung Jahre";

                if (glGetGeneralProperty(oClientInfo, "DefaultPoolAccount") == 0)
                    return "Bitte konfigurieren Sie das Konto des GWG-Pools.";

                if (glGetGeneralProperty(oClientInfo, "DefaultPoolTransferAccount") == 0)
                    return "Bitte konfigurieren Sie das Transferkonto zum GWG-Pool.";

                if (glGetGeneralProperty(oClientInfo, "DefaultPoolAccrualAccount") == 0)
                    return "Bitte konfigurieren Sie das Abschreibungskonto des GWG-Pools.";

                if (gsGetGeneralProperty(oClientInfo, "VirtualPoolAssetDescPrefix") == string.Empty)
                    return "Bitte konfigurieren Sie das Namenspräfix für Pools.";

                if (gsGetGeneralProperty(oClientInfo, "VirtualPoolAssetUniversalString") == string.Empty)
                    return "Bitte konfigurieren Sie den Universalstring für Pools.";
            }

            // An empty string tells the caller that the accrual run may proceed.
            return string.Empty;
        }

        /// <summary>
        /// Moves an asset into the pool asset for the period: it gets or creates the pool, posts a
        /// retirement booking on the asset and an addition booking on the pool, both for the
        /// asset's purchase price and in the given batch, and then links the asset to the pool.
        /// Each failure adds an error and returns false at once; a booking already posted by this
        /// method stays in place.
        /// </summary>
        internal static bool fbAddAssetToPool(
            ClientInfo oClientInfo,
            int lBookingBatchID,
            int lPeriod,
            int lAssetID

        )
        {
            // A pool asset ID of 0 means the pool could not be found or created for this period.
            int lPoolAssetID = PoolAsset.glGetOrCreatePoolAsset(oClientInfo, lPeriod);

            if (lPoolAssetID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim erzeugen der Pool-Anlage."));
                return false;
            }

            // The amount moved is the purchase price, not the current book value; a missing row
            // gives the default 0.
            decimal cPurchasePrice = gcGetDBValue(oClientInfo, "PurchasePrice", "tdAssets", "AssetID=" + lAssetID, 0);

            // Buchungen versuchen
            if (!mbCreateTransferRetirementBookingPos(
                oClientInfo,
                lAssetID,
                lPeriod,
                cPurchasePrice,
                lBookingBatchID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Validieren oder Speichern des Buchungssatzes."));
                return false;
            }
            if (!mbCreateTransferAdditionBookingPos(
                oClientInfo,
                lAssetID,
                lPoolAssetID,
                lPeriod,
                cPurchasePrice,
                lBookingBatchID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Validieren oder Speichern des Buchungssatzes."));
                return false;
            }

            // The asset is linked to the pool only after both bookings have been handed over.
            AssetFunctions.gbUpdateAssetIDVirtualPool(oClientInfo, lAssetID, lPoolAssetID);

            return true;
        }

        /// <summary>
        /// Pool accrual is the purchase price divided evenly by the lifetime: 1000 over 5 gives 200
        /// per run; a lifetime of 0 returns 0 instead of dividing by zero. The client info and
        /// asset ID are not part of the calculation.
        /// </summary>
        public static decimal gcCalcPoolAccrualValue(ClientInfo oClientInfo, decimal PurchasePrice, int Lifetime, int AssetID)
        {
            if (Lifetime == 0) return 0;
            return PurchasePrice / Lifetime;
        }

        /// <summary>
        /// Posts one accrual booking per pool asset that is due in the period; returns false when
        /// no pool is due and true after all due pools have been handed to bProcessItem.
        /// </summary>
        internal static bool fbExecutePoolAccrual(ClientInfo oClientInfo, string sParams, int lPeriod)
        {
            // A false return for an empty selection means that nothing was due, not that an error
            // occurred.
            Recordset rsAssetsToAccrual = grsGetAccrualPools(oClientInfo, lPeriod);

            if (rsAssetsToAccrual.EOF)
            {
                return false;
            }

            // A batch ID stored as a client value is reused, so these bookings join the batch of a
            // running accrual run; only when none is stored is a new batch created from sParams.
            int lBookingBatchID = ClientValues.glGetClientValue(oClientInfo, "AssetBookingAccrual_AssetBookingBatchID", 0);
            if (lBookingBatchID == 0)
                lBookingBatchID = AssetFunctions.glCreateAssetBookingBatch(oClientInfo, sParams);

            // The currency unit and the posting date depend only on the period, so they are
            // computed once for all pools.
            string sCurUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
            DateTime dtPostingDate = AssetAccrualDateFunctions.gdtGetBookingDateFromPeriod(oClientInfo, lPeriod);

            // Each iteration builds and processes one booking position for the current pool row.
            while (!rsAssetsToAccrual.EOF)
            {
                int lAssetID = rsAssetsToAccrual["AssetID"].lValue;
                string sAssetNumber = rsAssetsToAccrual["AssetNumber"].sValue;

                // When less than 1 would remain after this booking, the whole current value is
                // booked instead: with CurrentValue 200.50 and a calculated 200 the booking is
                // 200.50. The same applies when the calculated amount is larger than the current
                // value, since the difference is then negative.
                decimal cAccrualValue = gcCalcPoolAccrualValue(oClientInfo,
                    rsAssetsToAccrual["PurchasePrice"].cValue,
                    rsAssetsToAccrual["Lifetime"].lValue,
                    lAssetID);
                // Auf 0.99 aufrunden.
                // Z.B. aufgrund von Rundungsdifferenzen zwischen Anlage und Buchung
                // passt Modulo nicht, der Rest bleibt bestehen ist aber nur < 1.
                if (rsAssetsToAccrual["CurrentValue"].cValue - cAccrualValue < 1)
                    cAccrualValue = rsAssetsToAccrual["CurrentValue"].cValue;

                // Each pool gets its own new booking position, initialised with the posting date
                // derived from the period.
                AssetBookingPos oAssetBookingPos = new AssetBookingPos();
                oAssetBookingPos.bInitNew(oClientInfo, dtPostingDate);
                oAssetBookingPos.oMember.set_Prop("BookingPeriod", lPeriod);
                // Every pool booking is written with the accrual booking type.
                int iAccrualBookingType = (int)wfEnumAssetBookingType.wfBookingTypeAccrual;
                oAssetBookingPos.oMember.set_Prop("BookingType", iAccrualBookingType);
                // KoSt LVL3 nur bei AbSa-Lauf
                if (iAccrualBookingType == (int)wfEnumAssetBookingType.wfBookingTypeAccrual)
                {
                    // The AfA cost center and cost objective of the pool row are tried first.
                    oAssetBookingPos.oMember.set_Prop("CostCenter", rsAssetsToAccrual["AssetAfACostCenterID"].lValue);
                    oAssetBookingPos.oMember.set_Prop("CostObjective", rsAssetsToAccrual["AssetAfACostObjectiveID"].lValue);
                }
                // Poolanlagen ohne KoSt, da immer Sondergeschäftsbereich zunächst...
                if (oAssetBookingPos.oMember.get_lProp("CostCenter") == 0)
                {
                    // A cost center of 0 counts as unset: the fallback order is the AfA cost
                    // center, then the asset's own cost center, then the general property
                    // PoolAssetCostCenterID.
                    oAssetBookingPos.oMember.set_Prop("CostCenter", rsAssetsToAccrual["AssetCostCenterID"].lValue);
                    // LVL3 aus Anlagetamm nehmen, falls nicht aus AfA-Lauf entnommen
                    if (oAssetBookingPos.oMember.get_lProp("CostCenter") == 0)
                    {
                        oAssetBookingPos.oMember.set_Prop("CostCenter", glGetGeneralProperty(oClientInfo, "PoolAssetCostCenterID"));
                    }
                }
                // The cost objective uses the same fallback order, ending with the general
                // property PoolAssetCostObjectiveID.
                if (oAssetBookingPos.oMember.get_lProp("CostObjective") == 0)
                {
                    oAssetBookingPos.oMember.set_Prop("CostObjective", rsAssetsToAccrual["AssetCostObjectiveID"].lValue);
                    if (oAssetBookingPos.oMember.get_lProp("CostObjective") == 0)
                    {
                        oAssetBookingPos.oMember.set_Prop("CostObjective", glGetGeneralProperty(oClientInfo, "PoolAssetCostObjectiveID"));
                    }
                }

                // The booking text is translated first and then filled with the asset number.
                oAssetBookingPos.oMember.set_Prop("BookingText",
                  string.Format(Dictionary.gsTranslate(oClientInfo, "Abschreibungsbuchung Pool. Anlage {0}"), sAssetNumber));

                oAssetBookingPos.oMember.set_Prop("BatchID", lBookingBatchID);
                oAssetBookingPos.oMember.set_Prop("AssetID", lAssetID);
                // The document number combines the accrual prefix, the period and the pool asset
                // ID.
                oAssetBookingPos.oMember.set_Prop("DocumentNumber", fsBuildBookingPosDocumentNumber(oClientInfo,
                    lAssetID,
                    lPeriod,
                    (int)wfEnumAssetBookingType.wfBookingTypeAccrual));
                // The accrual account is debited and the asset account credited, both as
                // impersonal accounts.
                oAssetBookingPos.oMember.set_Prop("DebitAccount", rsAssetsToAccrual["AccrualAccountID"].lValue);
                oAssetBookingPos.oMember.set_Prop("DebitAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                oAssetBookingPos.oMember.set_Prop("CreditAccount", rsAssetsToAccrual["AssetAccountID"].lValue);
                oAssetBookingPos.oMember.set_Prop("CreditAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
                // The amount is passed as a string produced by gsCStr, while the transfer bookings
                // pass a decimal.
                oAssetBookingPos.oMember.set_Prop("BookingAmount", DataTypeFunctions.gsCStr(cAccrualValue));
                oAssetBookingPos.oMember.set_Prop("CurrUnit", sCurUnit);
                oAssetBookingPos.oMember.set_Prop("AssetAccrualVariantName", rsAssetsToAccrual["AssetAccrualVariantName"].sValue);

                // The loop moves on to the next pool whatever bProcessItem returns.
                oAssetBookingPos.bProcessItem(oClientInfo);

                rsAssetsToAccrual.MoveNext();
            }

            // True here means that at least one pool row was processed.
            return true;
        }

        /// <summary>
        /// Erzeugt die Belegnummer für eine Anlagenbuchung
        /// </summary>
        internal static string fsBuildBookingPosDocumentNumber(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            int lAssetBookingType)
        {
            // The prefix depends on the booking type; types other than accrual, transfer addition
            // and transfer retirement get an empty prefix.
            string sNumberPrefix;
            if (lAssetBookingType == (int)wfEnumAssetBookingType.wfBookingTypeAccrual)
                sNumberPrefix = gsGetGeneralProperty(oClientInfo, "AccrualDocumentNumberPrefix");
            else if (lAssetBookingType == (int)wfEnumAssetBookingType.wfBookingTypeTransferAddition)
                sNumberPrefix = gsGetGeneralProperty(oClientInfo, "TransferAdditionDocumentNumberPrefix");
            else if (lAssetBookingType == (int)wfEnumAssetBookingType.wfBookingTypeTransferRetirement)
                sNumberPrefix = gsGetGeneralProperty(oClientInfo, "TransferRetirementDocumentNumberPrefix");
            else
                sNumberPrefix = string.Empty;

            // The result has the form prefix_period_assetID, for example prefix X, period 2024005
            // and asset 17 give "X_2024005_17", and an unknown type gives "_2024005_17".
            sNumberPrefix = sNumberPrefix + "_" + lPeriod + "_" + lAssetID;

            return sNumberPrefix;
        }

        /// <summary>
        /// Prüft, ob der Abschreibungsbetrag bzw. der Restbetrag begrenzt werden soll, wennn ja, erfolgt die kappung
        /// </summary>
        private static decimal mcCheckDecliningLimit(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            decimal cCalcedAccrualValue,
            bool bAccrualIntervalYear = false)
        {
            // Maximaler Betrag für eine degressive Afa (laut config)
            // wird als Vielfaches des linearen berechnet
            decimal cMaxLinearValue = DataTypeFunctions.gcCCur(gsGetGeneralProperty(oClientInfo, "AccrualMultiplierLinear"));
            // A multiplier of 0 switches the cap off; otherwise the linear amount for the same
            // asset and period, times the multiplier, is the upper bound. For example, a linear
            // amount of 100 with multiplier 2 caps a declining amount of 250 at 200.
            if (cMaxLinearValue != 0)
            {
                // lineare Afa-Betrag holen (via AfAVariante)
                decimal cLinearAccrualValue = gcCalcLinearAccrualValue(oClientInfo, lAssetID, lPeriod, bAccrualIntervalYear);

                // Wert mit linearer Funktion gegenrechnen und auf 2-kommastellen ggf. abkappen
                cLinearAccrualValue = DataTypeFunctions.gcCCur(cLinearAccrualValue * cMaxLinearValue);

                // AfA-Betrag reduzieren falls er zu hoch ist
                if (cCalcedAccrualValue > cLinearAccrualValue)
                    cCalcedAccrualValue = cLinearAccrualValue;
            }
            // Amounts at or below the cap, and every amount when the multiplier is 0, are returned
            // unchanged.
            return cCalcedAccrualValue;
        }

        /// <summary>
        /// Reads one asset with its variant columns (inner join) and its impersonal asset account
        /// (left join); an asset whose variant name has no match returns an empty recordset and
        /// logs a translated error. Callers check EOF themselves and return 0 or false.
        /// </summary>
        public static Recordset rsGetAssetData(ClientInfo oClientInfo,
          int lAssetID)
        {
            string sTables = "tdAssets a"
                             + " INNER JOIN tdAssetAccrualVariants v ON a.AssetAccrualVariantName=v.AssetAccrualVariantName"
                             + " LEFT JOIN tdImpersonalAccounts ia ON a.AssetAccountID=ia.AccountID";

            // Asset and variant columns are selected together, so callers read variant fields such
            // as ValidFromDate and asset fields such as PurchasePrice from the same row.
            Recordset rs = grsGetDBRecordset(oClientInfo, "a.*,v.*,ia.AccountID", sTables, "a.AssetID=" + lAssetID.ToString());
            if (rs.EOF)
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Abschreibungsdaten."));
            return rs;
        }

        /// <summary>
        /// Returns one row per booking of the asset up to and including the given period, each
        /// carrying the signed net BookingAmount plus the asset and variant columns used by the
        /// linear calculation.
        /// </summary>
        internal static Recordset rsGetAssetAccrualData(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod)
        {
            StringBuilder sExpr = new StringBuilder();
            // The sign rule is the same as in the declining sum: net amount times
            // BookingDirection, or times -IsCalcPurchase when the direction is 0.
            sExpr.Append("((ab.BookingAmountInternal-ab.TaxAmountInternal) * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end)) AS BookingAmount");
            sExpr.Append(",a.PurchaseDate,a.[Lifetime],ab.BookingDate,ab.BookingPeriod,ab.PosDate,ab.DocumentNumber");
            sExpr.Append(",BookingInterval,RetirementDate,PurchasePrice,abt.AttributionType,abt.BookingDirection");

            StringBuilder sTables = new StringBuilder();
            sTables.Append("tdAssets a INNER JOIN tdAssetAccrualVariants v ON ");
            sTables.Append("a.AssetAccrualVariantName=v.AssetAccrualVariantName ");
            sTables.Append("INNER JOIN tdAssetBookings ab ON ");
            sTables.Append("ab.AssetID=a.AssetID ");
            sTables.Append("INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID");

            // Only bookings whose type has IsCalcPurchase -1, or whose type ID is 10, are
            // returned.
            string sClause = "(abt.IsCalcPurchase=-1 OR abt.TypeID=10) AND a.AssetID=" + lAssetID.ToString()
                                                            + " AND ab.BookingPeriod<=" + lPeriod.ToString();

            return grsGetDBRecordset(oClientInfo, sExpr.ToString(), sTables.ToString(), sClause, "", "ab.BookingDate");
        }

        /// <summary>
        /// Same query limited to an inclusive period range; from 2024001 to 2024012 includes both
        /// end periods.
        /// </summary>
        internal static Recordset rsGetAssetAccrualData(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriodFrom,
            int lPeriodTo)
        {
            StringBuilder sExpr = new StringBuilder();
            sExpr.Append("((ab.BookingAmountInternal-ab.TaxAmountInternal) * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end)) AS BookingAmount");
            sExpr.Append(",a.PurchaseDate,a.[Lifetime],ab.BookingDate,ab.BookingPeriod,ab.PosDate,ab.DocumentNumber");
            sExpr.Append(",BookingInterval,RetirementDate,PurchasePrice,abt.AttributionType,abt.BookingDirection");

            StringBuilder sTables = new StringBuilder();
            sTables.Append("tdAssets a INNER JOIN tdAssetAccrualVariants v ON ");
            sTables.Append("a.AssetAccrualVariantName=v.AssetAccrualVariantName ");
            sTables.Append("INNER JOIN tdAssetBookings ab ON ");
            sTables.Append("ab.AssetID=a.AssetID ");
            sTables.Append("INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID");

            // Both bounds are inclusive, unlike the strict year bounds used in the declining
            // calculation.
            string sClause = "(abt.IsCalcPurchase=-1 OR abt.TypeID=10) AND a.AssetID=" + lAssetID.ToString()
                                                            + " AND ab.BookingPeriod<=" + lPeriodTo.ToString()
                                                            + " AND ab.BookingPeriod>=" + lPeriodFrom.ToString();

            return grsGetDBRecordset(oClientInfo, sExpr.ToString(), sTables.ToString(), sClause, "", "ab.BookingDate");
        }

        /// <summary>
        /// Same query limited by booking date; it is used when the period does not exist in the
        /// period table.
        /// </summary>
        internal static Recordset rsGetAssetAccrualData(
            ClientInfo oClientInfo,
            int lAssetID,
            DateTime dtCurrentDate)
        {
            StringBuilder sExpr = new StringBuilder();
            sExpr.Append("((ab.BookingAmountInternal-ab.TaxAmountInternal) * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end)) AS BookingAmount");
            sExpr.Append(",a.PurchaseDate,a.[Lifetime],ab.BookingDate,ab.BookingPeriod,ab.PosDate,ab.DocumentNumber");
            sExpr.Append(",BookingInterval,RetirementDate,PurchasePrice,abt.AttributionType,abt.BookingDirection");

            StringBuilder sTables = new StringBuilder();
            sTables.Append("tdAssets a INNER JOIN tdAssetAccrualVariants v ON ");
            sTables.Append("a.AssetAccrualVariantName=v.AssetAccrualVariantName ");
            sTables.Append("INNER JOIN tdAssetBookings ab ON ");
            sTables.Append("ab.AssetID=a.AssetID ");
            sTables.Append("INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID");

            // Comparing with the next day includes every booking made at any time on the given
            // date: for 31 March the condition is BookingDate before 1 April.
            string sClause = "(abt.IsCalcPurchase=-1 OR abt.TypeID=10) AND a.AssetID=" + lAssetID.ToString()
                                                            + " AND ab.BookingDate<" + DataTools.gsDate2Sql(dtCurrentDate.AddDays(1));
            return grsGetDBRecordset(oClientInfo, sExpr.ToString(), sTables.ToString(), sClause, "", "ab.BookingDate");
        }

        /// <summary>
        /// Begrenzt den Abschreibungsbetrag einer Anlage auf den Restwert oberhalb des Erinnerungswertes
        /// </summary>
        private static decimal mcGetRealAccrualValue(
            ClientInfo oClientInfo,
            int lAssetID,
            decimal cCalculatedAccrualValue)
        {
            // The asset row is read again here, so the values compared below come from the
            // database and not from a calculator's recordset.
            Recordset rsAsset = grsGetDBRecordset(oClientInfo, "*", "tdAssets", "AssetID=" + lAssetID.ToString());
            // A missing asset adds an error and gives 0.
            if (rsAsset.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Anlage."));
                return 0;
            }

            decimal cAccrualValue;

            // The accrual may not take the value below LastCarryingAmount: with CurrentValue 500,
            // LastCarryingAmount 1 and a calculated 600, the result is 499, while a calculated 100
            // stays 100.
            if ((rsAsset["CurrentValue"].cValue - cCalculatedAccrualValue) < rsAsset["LastCarryingAmount"].cValue)
                cAccrualValue = rsAsset["CurrentValue"].cValue - rsAsset["LastCarryingAmount"].cValue;
            else
                cAccrualValue = cCalculatedAccrualValue;

            return cAccrualValue;
        }

        /// <summary>
        /// Berechnet den Abschreibungssatz einer Anlage auf Basis der AccrualTable
        /// </summary>
        private static decimal mcGetAccrualTableAccrualRate(
            ClientInfo oClientInfo,
            int lAssetID)
        {
            // The rate is read through the asset's AssetAccrualTableID; a zero result is treated
            // as "no rate" by gcGetRealLifetimePercental, which then falls back to the configured
            // maximum, if any.
            string sTables = " tdAssets INNER JOIN tdAssetAccrualTables ON tdAssets.AssetAccrualTableID=tdAssetAccrualTables.TableID ";
            string sClause = "AssetID=" + lAssetID.ToString();
            return gcGetDBValue(oClientInfo, "AccrualRate", sTables, sClause);
        }

        /// <summary>
        /// Ermittelt die Teilbedingung für das Buchungsintervall der Periode
        /// </summary>
        private static string msGetBookingIntervalSubClause(
            ClientInfo oClientInfo,
            int lPeriod)
        {
            // Starts from an empty string, so the result is either empty or a single
            // BookingInterval condition.
            string sClause = string.Empty;

            // Both flags together choose the condition: a real month that is also a year-end
            // period allows both intervals, a year-end period alone allows only yearly, and a real
            // month alone allows only monthly.
            bool bPeriodIsRealMonthAndYearEnd = AssetAccrualDateFunctions.gbPeriodAccrualYearEndPeriod(oClientInfo, lPeriod);
            bool bPeriodIsRealMonth = AssetAccrualDateFunctions.gbPeriodRealMonth(lPeriod);

            if (bPeriodIsRealMonthAndYearEnd && bPeriodIsRealMonth)
                sClause = DataTools.gsClauseAnd(sClause, "BookingInterval IN (" + (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth + "," + (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear + ")");
            else if (bPeriodIsRealMonthAndYearEnd && !bPeriodIsRealMonth)
                sClause = DataTools.gsClauseAnd(sClause, "BookingInterval=" + (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear);
            else if (bPeriodIsRealMonth && !bPeriodIsRealMonthAndYearEnd)
                sClause = DataTools.gsClauseAnd(sClause, "BookingInterval=" + (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth);

            // An empty result tells msGetClause to leave BookingInterval unrestricted.
            return sClause;
        }

        /// <summary>
        /// Erzeugt die Buchungspositionen zum Anlagenabgang
        /// </summary>
        private static bool mbCreateTransferRetirementBookingPos(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPeriod,
            decimal cBookingValue,
            int lBookingBatchID)
        {
            // The source asset row supplies the asset number, cost center, cost objective and
            // asset account.
            string sTables = "tdAssets";
            string sClause = "AssetID=" + lAssetID.ToString();
            Recordset rsAsset = grsGetDBRecordset(oClientInfo, "*", sTables, sClause);

            // A missing asset is the only case in which this method returns false.
            if (rsAsset.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Anlage."));
                return false;
            }

            string sAssetNumber = rsAsset["AssetNumber"].sValue;

            AssetBookingPos oAssetBookingPos = new AssetBookingPos();
            // The booking date is derived from the period, the same way as for the pool accrual
            // bookings.
            oAssetBookingPos.bInitNew(oClientInfo, AssetAccrualDateFunctions.gdtGetBookingDateFromPeriod(oClientInfo, lPeriod));
            oAssetBookingPos.oMember.set_Prop("BookingPeriod", lPeriod);
            // The booking type comes from the PoolBookingType property; any value below 1 falls
            // back to the transfer retirement type, while the document number below always uses
            // the transfer retirement prefix.
            int lUmbBookingType = glGetGeneralProperty(oClientInfo, "PoolBookingType");
            if (lUmbBookingType < 1)
                lUmbBookingType = (int)wfEnumAssetBookingType.wfBookingTypeTransferRetirement;
            oAssetBookingPos.oMember.set_Prop("BookingType", lUmbBookingType);
            oAssetBookingPos.oMember.set_Prop("CostCenter", rsAsset["AssetCostCenterID"].lValue);
            oAssetBookingPos.oMember.set_Prop("CostObjective", rsAsset["AssetCostObjectiveID"].lValue);
            oAssetBookingPos.oMember.set_Prop("BookingText",
              string.Format(Dictionary.gsTranslate(oClientInfo, "Abgang Umbuchung Anlage {0} durch Poolabschreibung"), sAssetNumber));

            oAssetBookingPos.oMember.set_Prop("BatchID", lBookingBatchID);
            oAssetBookingPos.oMember.set_Prop("AssetID", lAssetID);
            oAssetBookingPos.oMember.set_Prop("DocumentNumber", fsBuildBookingPosDocumentNumber(
                                                            oClientInfo,
                                                            lAssetID,
                                                            lPeriod,
                                                            (int)wfEnumAssetBookingType.wfBookingTypeTransferRetirement));

            // The asset account is debited and the pool transfer account credited, which mirrors
            // the addition booking on the pool side.
            oAssetBookingPos.oMember.set_Prop("DebitAccount", rsAsset["AssetAccountID"].lValue);
            oAssetBookingPos.oMember.set_Prop("CreditAccount", glGetGeneralProperty(oClientInfo, "DefaultPoolTransferAccount"));
            oAssetBookingPos.oMember.set_Prop("CreditAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oAssetBookingPos.oMember.set_Prop("DebitAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            // The amount is the purchase price handed in by fbAddAssetToPool.
            oAssetBookingPos.oMember.set_Prop("BookingAmount", cBookingValue);
            oAssetBookingPos.oMember.set_Prop("CurrUnit", Currencies.gsCurrUnitInternal(oClientInfo, lPeriod));
            // The method returns true once bProcessItem has run; its return value is not checked.
            oAssetBookingPos.bProcessItem(oClientInfo);

            return true;
        }

        /// <summary>
        /// Erzeugt die Buchungspositionen zum Zugang in die Pool-Anlage
        /// </summary>
        private static bool mbCreateTransferAdditionBookingPos(
            ClientInfo oClientInfo,
            int lAssetID,
            int lPoolAssetID,
            int lPeriod,
            decimal cBookingValue,
            int lBookingBatchID)
        {
            // Both the source asset and the pool asset must be readable; either one missing adds
            // an error and returns false.
            string sTables = "tdAssets";
            string sClause = "AssetID=" + lAssetID.ToString();
            Recordset rsAsset = grsGetDBRecordset(oClientInfo, "*", sTables, sClause);

            if (rsAsset.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Anlage."));
                return false;
            }

            sTables = "tdAssets";
            sClause = "AssetID=" + lPoolAssetID.ToString();
            Recordset rsPoolAsset = grsGetDBRecordset(oClientInfo, "*", sTables, sClause);

            if (rsPoolAsset.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Pool-Anlage."));
                return false;
            }

            // The booking text names the source asset, even though the booking itself is posted on
            // the pool asset.
            string sAssetNumber = rsAsset["AssetNumber"].sValue;

            AssetBookingPos oAssetBookingPos = new AssetBookingPos();
            oAssetBookingPos.bInitNew(oClientInfo, AssetAccrualDateFunctions.gdtGetBookingDateFromPeriod(oClientInfo, lPeriod));
            oAssetBookingPos.oMember.set_Prop("BookingPeriod", lPeriod);
            // This booking always uses the transfer addition type; there is no configurable
            // override as on the retirement side.
            oAssetBookingPos.oMember.set_Prop("BookingType", (int)wfEnumAssetBookingType.wfBookingTypeTransferAddition);
            // Cost center and cost objective come from the source asset, not from the pool asset.
            oAssetBookingPos.oMember.set_Prop("CostCenter", rsAsset["AssetCostCenterID"].lValue);
            oAssetBookingPos.oMember.set_Prop("CostObjective", rsAsset["AssetCostObjectiveID"].lValue);
            oAssetBookingPos.oMember.set_Prop("BookingText",
              string.Format(Dictionary.gsTranslate(oClientInfo, "Zugang Umbuchung Anlage {0} durch Poolabschreibung"), sAssetNumber));

            oAssetBookingPos.oMember.set_Prop("BatchID", lBookingBatchID);
            // The booking belongs to the pool asset, but its document number is built with the
            // source asset's ID, so it shares the period and asset suffix with the matching
            // retirement booking.
            oAssetBookingPos.oMember.set_Prop("AssetID", lPoolAssetID);
            oAssetBookingPos.oMember.set_Prop("DocumentNumber", fsBuildBookingPosDocumentNumber(
                                                            oClientInfo,
                                                            lAssetID,
                                                            lPeriod,
                                                            (int)wfEnumAssetBookingType.wfBookingTypeTransferAddition));

            // The pool transfer account is debited and the pool's asset account credited, so
            // together with the retirement booking the amount passes through the transfer account.
            oAssetBookingPos.oMember.set_Prop("DebitAccount", glGetGeneralProperty(oClientInfo, "DefaultPoolTransferAccount"));
            oAssetBookingPos.oMember.set_Prop("CreditAccount", rsPoolAsset["AssetAccountID"].lValue);
            oAssetBookingPos.oMember.set_Prop("CreditAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oAssetBookingPos.oMember.set_Prop("DebitAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oAssetBookingPos.oMember.set_Prop("BookingAmount", cBookingValue);
            oAssetBookingPos.oMember.set_Prop("CurrUnit", Currencies.gsCurrUnitInternal(oClientInfo, lPeriod));
            // As with the retirement booking, true is returned after bProcessItem without checking
            // its return value.
            oAssetBookingPos.bProcessItem(oClientInfo);

            return true;
        }

        #endregion
    }
}
