/*
 * Finds web portal log entries that have no host name and fills one in for each. bGetItemList
 * returns a semicolon-separated list of up to 5000 log IDs with a null HostName, newest first,
 * optionally limited to a click-date range taken from the parameters. bProcessItem is then given
 * one of those IDs, reads that entry's RemoteIP and passes it to the host-name update. The batch
 * and lifecycle hooks do no work and return true.
 */
using System;


namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    public class GetHostNameProcess : dorrador.Sys.Main.IServerProcess
    {
        public bool bGetItemList(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            dorrador.Sys.Data.FastRecordset rs;

            string[]    arrParams   = dorrador.Sys.Tools.StringFunctions.Split(sParams, ";");
            System.DateTime dtStartDate = System.DateTime.MinValue;
            System.DateTime dtEndDate = System.DateTime.MinValue;

            string sCriteria = "";
            dorrador.Sys.Tools.FastString oItemList = new dorrador.Sys.Tools.FastString();

            bool bFirstItem = false;

            // UBound above zero means at least two parts, so both dates are read together; with
            // fewer parts both stay MinValue and no date filter is added.
            if (dorrador.Sys.Tools.BasicFunctions.UBound(arrParams) > 0)
            {
                dtStartDate = dorrador.Sys.Tools.DataTypeFunctions.gdtCDate(arrParams[0]);
                dtEndDate = dorrador.Sys.Tools.DataTypeFunctions.gdtCDate(arrParams[1]);
            }

            sCriteria = "l.HostName IS NULL";
        
            // Each bound is added only when gbDate accepts the parsed value, so either end of the
            // range may be left open.
            if (dorrador.Sys.Tools.DataTypeFunctions.gbDate(dtStartDate))
                sCriteria = dorrador.Sys.Data.DataTools.gsClauseAnd(sCriteria, "lp.ClickDate>=" + dorrador.Sys.Data.DataTools.gsDate2Sql(dtStartDate));

            // The end bound is moved one day forward and compared with "<", so an end date of day
            // D keeps clicks up to the end of D.
            if (dorrador.Sys.Tools.DataTypeFunctions.gbDate(dtEndDate))
                sCriteria = dorrador.Sys.Data.DataTools.gsClauseAnd(sCriteria, "lp.ClickDate<" + dorrador.Sys.Data.DataTools.gsDate2Sql(dtEndDate.AddDays(1)));


            rs = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 5000 l.LogID", "tdWPLog l INNER JOIN tdWPLogPos lp ON l.LogID=lp.LogID", sCriteria, "l.LogID", "l.LogID DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                // The separator goes before every item except the first, so there is no trailing
                // ";", and an empty result gives an empty string.
                if (bFirstItem)
                    oItemList.bAppend(";");
                else
                    bFirstItem = true;

                oItemList.bAppend(rs[0].sValue);

                rs.MoveNext();
            }

            sItemList = oItemList.sString;

            return true;
        }
        public bool bProcessItem(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.Sys.Tools.DynamicObject oParams, string sItemID)
        {

            string          sReturnParams   = "";
            int             iLogID          = 0;
            string          sRemoteIP       = "";
            
            
            // The item ID is a LogID produced by bGetItemList.
            iLogID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(sItemID);            
            sRemoteIP = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "RemoteIP", "tdWPLog", "LogID=" + iLogID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            
            // The update's result and sReturnParams don't change the return value, which is always
            // true.
            dorrador.FrontendApp.WebPortal.Main.LogFunctions.gbUpdateHostName(oClientInfo, iLogID, sRemoteIP, ref sReturnParams);


            return true;
        }
        public bool bCloseBatch(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.Sys.Tools.DynamicObject oParams)
        {
            return true;
        }
        public bool bCloseServerProcess(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            return true;
        }
        public bool bOpenBatch(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.Sys.Tools.DynamicObject oParams)
        {
            return true;
        }
        public bool bOpenServerProcess(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            return true;
        }
    }
}
