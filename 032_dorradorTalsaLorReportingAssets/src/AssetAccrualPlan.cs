using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Accounting.Assets;

namespace dorrador.TalsaLor.Reporting.Assets
{
    /// <summary>Periodenrechnung des Abschreibungsplans (Perioden JJJJMMM).</summary>
    public static class AssetAccrualPlan
    {
        /// <summary>Monatsteil der letzten Periode des Geschäftsjahres.</summary>
        internal static int mlGetYearEndPeriod(ClientInfo oClientInfo) => AssetAccrualDateFunctions.glGetYearEndMonth(oClientInfo);

        /// <summary>Letzte Periode des Jahres lYear; dtPeriodEndDate erhält ihren letzten Tag.</summary>
        internal static int mlGetCurrentPeriod(ClientInfo oClientInfo, int lYear, int lYearEndPeriod, ref DateTime dtPeriodEndDate)
        {
            int lPeriod = lYear * 1000 + lYearEndPeriod;
            dtPeriodEndDate = AssetAccrualDateFunctions.gdtConvertPeriodToDate(lPeriod);
            return lPeriod;
        }
    }
}
