using System.Collections.Generic;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Base.ProductUnits
{
    /// <summary>Gewichtseinheiten: Umrechnung nach kg über tdUnits.KgConversion, sonst über die üblichen Einheitenkürzel.</summary>
    public static class WeightUnits
    {
        private static readonly Dictionary<string, decimal> mdicKg = new Dictionary<string, decimal>(System.StringComparer.OrdinalIgnoreCase)
            { { "kg", 1m }, { "g", 0.001m }, { "mg", 0.000001m }, { "t", 1000m }, { "lb", 0.45359237m }, { "oz", 0.028349523125m } };

        /// <summary>Gewicht in sUnit → kg; eine leere oder unbekannte Einheit gilt als kg.</summary>
        public static decimal gcConvertToKg(ClientInfo oClientInfo, decimal cWeight, string sUnit)
        {
            if (string.IsNullOrEmpty(sUnit)) return cWeight;
            decimal cFactor = DataMethods.gcGetDBValuePQ(oClientInfo, "KgConversion", "tdUnits", "UnitName=@Unit", new QueryParams("Unit", sUnit), 0);
            if (cFactor <= 0 && !mdicKg.TryGetValue(sUnit.Trim(), out cFactor)) cFactor = 1;
            return cWeight * cFactor;
        }
    }
}
