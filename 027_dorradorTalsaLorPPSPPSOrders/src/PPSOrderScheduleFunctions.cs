using dorrador.Sys.Data;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>Scheduling of PPS orders on resources (times are kept in seconds, tdTimeUnits.UnitFactor = seconds per unit).</summary>
    public static partial class PPSOrderScheduleFunctions
    {
        /// <summary>A time value in seconds converted to sTargetUnit (e.g. 7200 to "h" gives 2); an unknown unit or a factor of 0 counts as seconds.</summary>
        public static decimal gcConvert2TargetTimeValue(ClientInfo oClientInfo, decimal cTimeValue, string sTargetUnit)
        {
            decimal cFactor = DataMethods.gcGetDBValuePQ(oClientInfo, "UnitFactor", "tdTimeUnits", "UnitName=@Unit", new QueryParams().AddParamString("Unit", sTargetUnit ?? ""));
            return cFactor == 0 ? cTimeValue : cTimeValue / cFactor;
        }
    }
}
