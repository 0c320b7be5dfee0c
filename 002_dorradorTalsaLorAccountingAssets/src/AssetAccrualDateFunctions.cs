using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Assets
{
    /// <summary>Datumsrechnung der Abschreibung. Perioden sind JJJJMMM (z. B. 2024012), Monat 1–12 sind echte Monate.</summary>
    public static class AssetAccrualDateFunctions
    {
        private static int mlMonth(int lPeriod) => lPeriod % 1000;

        /// <summary>Letzter Tag der Periode.</summary>
        public static DateTime gdtConvertPeriodToDate(ClientInfo oClientInfo, int lPeriod) => Period.gdtPeriod2Date(oClientInfo, lPeriod, false);

        /// <summary>Letzter Tag des Kalendermonats der Periode (ohne Periodentabelle).</summary>
        public static DateTime gdtConvertPeriodToDate(int lPeriod) =>
            new DateTime(lPeriod / 1000, Math.Min(Math.Max(mlMonth(lPeriod), 1), 12), 1).AddMonths(1).AddDays(-1);

        /// <summary>Buchungsdatum einer Abschreibung: Ende der Periode.</summary>
        public static DateTime gdtGetBookingDateFromPeriod(ClientInfo oClientInfo, int lPeriod) => gdtConvertPeriodToDate(oClientInfo, lPeriod);

        public static bool gbPeriodRealMonth(int lPeriod) => mlMonth(lPeriod) >= 1 && mlMonth(lPeriod) <= 12;

        /// <summary>Monat, in dem das Geschäftsjahr endet (Einstellung FinancialYearEndPeriod, sonst 12).</summary>
        public static int glGetYearEndMonth(ClientInfo oClientInfo)
        {
            int l = DataTypeFunctions.glCInt(GeneralProperties.gsGetGeneralProperty(oClientInfo, "FinancialYearEndPeriod"));
            return l >= 1 && l <= 12 ? l : 12;
        }

        /// <summary>Erster echter Monat des Abschreibungsjahres.</summary>
        public static bool gbPeriodAccrualYearFirstPeriod(ClientInfo oClientInfo, int lPeriod) => mlMonth(lPeriod) == glGetYearEndMonth(oClientInfo) % 12 + 1;

        /// <summary>Letzter echter Monat des Abschreibungsjahres (keine Abschlussperiode).</summary>
        public static bool gbPeriodAccrualYearEndPeriod(ClientInfo oClientInfo, int lPeriod) => mlMonth(lPeriod) == glGetYearEndMonth(oClientInfo);

        /// <summary>Beginn des Geschäftsjahres, in dem dtDate liegt (erste Periode JJJJ001).</summary>
        public static DateTime gdtGetAccountingYearStartDate(ClientInfo oClientInfo, DateTime dtDate) =>
            Period.gdtPeriod2Date(oClientInfo, Period.glDate2Period(oClientInfo, dtDate) / 1000 * 1000 + 1, true);

        /// <summary>Anzahl abzuschreibender Monate: beim Jahresintervall die genutzten Monate des Geschäftsjahres bis zur Periode, sonst 1 (0, falls nicht in Nutzung).</summary>
        public static int glGetAccrualMonthCount(ClientInfo oClientInfo, DateTime dtStart, DateTime dtRetirement, int lPeriod, int lBookingInterval, bool bAccrualIntervalYear)
        {
            DateTime dtEnd = gdtConvertPeriodToDate(oClientInfo, lPeriod);
            DateTime dtFrom = (bAccrualIntervalYear || lBookingInterval == (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear)
                ? gdtGetAccountingYearStartDate(oClientInfo, dtEnd) : new DateTime(dtEnd.Year, dtEnd.Month, 1);
            if (dtStart > dtFrom) dtFrom = new DateTime(dtStart.Year, dtStart.Month, 1);
            if (dtRetirement > DataTypeFunctions.dtNull && dtRetirement < dtEnd) dtEnd = dtRetirement;
            return Math.Max(0, dtEnd.Year * 12 + dtEnd.Month - (dtFrom.Year * 12 + dtFrom.Month) + 1);
        }

        /// <summary>Restnutzungsdauer in Monaten zum Stichtag (Nutzungsdauer in Jahren ab Anschaffung).</summary>
        public static int glGetRemainingLifetimeMonths(ClientInfo oClientInfo, int lAssetID, DateTime dtDate)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PurchaseDate,Lifetime", "tdAssets", "AssetID=" + lAssetID);
            if (rs.EOF) return 0;
            return Math.Max(0, rs["Lifetime"].lValue * 12 - (int)DataTypeFunctions.DateDiff("m", rs["PurchaseDate"].dtValue, dtDate));
        }

        /// <summary>Liegt dtAccrualDate im Jahr, in dem die Nutzungsdauer endet?</summary>
        public static bool gbLastAccrualYear(ClientInfo oClientInfo, int lAssetID, DateTime dtAccrualDate)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PurchaseDate,Lifetime", "tdAssets", "AssetID=" + lAssetID);
            if (rs.EOF || rs["Lifetime"].lValue <= 0) return false;
            return dtAccrualDate.Year >= rs["PurchaseDate"].dtValue.AddYears(rs["Lifetime"].lValue).AddDays(-1).Year;
        }

        /// <summary>Wechsel degressiv→linear: Beginn des ersten Nutzungsjahres k, in dem die lineare Rate 100/(Restjahre) die degressive Rate erreicht; dtNull ohne Rate/Nutzungsdauer.</summary>
        public static DateTime gdtCalcChangeDate(ClientInfo oClientInfo, decimal cLifetimePercental, int lLifetime, DateTime dtPurchaseDate)
        {
            if (cLifetimePercental <= 0 || lLifetime <= 0 || dtPurchaseDate == DataTypeFunctions.dtNull) return DataTypeFunctions.dtNull;
            for (int k = 1; k <= lLifetime; k++)
                if (100m / (lLifetime - k + 1) >= cLifetimePercental)
                    return gdtGetAccountingYearStartDate(oClientInfo, dtPurchaseDate).AddYears(k - 1);
            return DataTypeFunctions.dtNull;
        }
    }
}
