using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    /// <summary>
    /// Reporting for charge fitered by stock situation
    /// </summary>
    public partial class StockChargeTrace : IRptInterface
    {
        /// <summary>
        /// Returns an optional report footer for the complete report
        /// </summary>
        /// <param name="oClientInfo">Client-Info</param>
        /// <param name="sParams">Report settings</param>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            //No footer in this report
            return null;
        }

        /// <summary>
        /// Returns a group footer for report groups that are set in the header
        /// </summary>
        /// <param name="oClientInfo">Client-Info</param>
        /// <param name="sParams">Report settings</param>
        /// <param name="vntGroupValue">Groupping value</param>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            //No footer in this report
            return null;
        }
    }
}
