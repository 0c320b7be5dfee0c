/*
 * Sets one fixed parameter on every loaded section of a report, turning a null value into ""; it
 * always returns true.
 */
using dorrador.Sys.Data;

namespace dorrador.FrontendSystem.AspReports
{
    public static class SmartReportFunctions
    {
        /// <summary>Setzt einen festen Parameter in allen Abschnitten .</summary>
        public static bool gbSetFixParamForAllSections(ClientInfo oClientInfo, SmartReport oReport, string sName, string sValue)
        {
            foreach (var oSec in oReport.ReportSections) oSec.oFixParams[sName] = sValue ?? "";
            return true;
        }
    }
}
