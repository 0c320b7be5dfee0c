using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Server-process runner: bOpenServerProcess, bGetItemList, bOpenBatch, bProcessItem per item,
    /// bCloseBatch, bCloseServerProcess, all in the caller's session, so the state the processes keep
    /// in ClientValues carries from step to step. Progress goes to tsBackgroundProcesses.
    /// </summary>
    public class ProcessFunctions
    {
        /// <summary>
        /// Runs the process registered under sProcessName in tsServerProcesses (ComponentName, ClassName).
        /// </summary>
        public static bool gbRunServerProcess(ClientInfo oClientInfo, string sProcessName, string sParams, ref string sMsg)
        {
            Recordset oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ComponentName,ClassName,ProcessDesc", "tsServerProcesses",
                "ProcessName=@ProcessName", new QueryParams("ProcessName", sProcessName), "", "");
            if (oRs.EOF)
            {
                oRs.Close();
                sMsg = Dictionary.gsTranslate(oClientInfo, "Der Serverprozess ist nicht registriert:") + " " + sProcessName;
                return false;
            }
            string sComponent = oRs["ComponentName"].sValue, sClass = oRs["ClassName"].sValue, sDesc = oRs["ProcessDesc"].sValue;
            oRs.Close();

            IServerProcess oProcess = BasicFunctions.CreateObject(sComponent, sClass) as IServerProcess;
            if (oProcess == null)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Der Serverprozess konnte nicht erstellt werden:") + " " + sClass;
                return false;
            }
            return gbRunServerProcess(oClientInfo, oProcess, sDesc.bIsNullOrEmpty() ? sProcessName : sDesc, sParams, ref sMsg);
        }

        /// <summary>
        /// Drives one process through its steps. The first failing step ends the run; the process is
        /// then closed with bCancel and sMsg names the step (with the session's error text).
        /// </summary>
        public static bool gbRunServerProcess(ClientInfo oClientInfo, IServerProcess oProcess, string sProcessDesc, string sParams, ref string sMsg)
        {
            if (sParams == null) sParams = "";
            if (!oProcess.bOpenServerProcess(oClientInfo, sParams)) return mbFailed(oClientInfo, "bOpenServerProcess", ref sMsg);

            BackgroundProcess oProgress = new BackgroundProcess();
            oProgress.bInit(oClientInfo, sProcessDesc, false, "ServerProcess");
            oProgress.bStart();

            string sStep = "bGetItemList";
            string sItemList = "";
            DynamicObject oParams = new DynamicObject();
            bool bOK = oProcess.bGetItemList(oClientInfo, sParams, ref sItemList);
            if (bOK)
            {
                sStep = "bOpenBatch";
                bOK = oProcess.bOpenBatch(oClientInfo, sParams, oParams);
            }
            if (bOK)
            {
                string[] saItems = (sItemList ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                oProgress.bUpdateRecordCount(saItems.Length);
                sStep = "bProcessItem";
                for (int i = 0; i < saItems.Length && bOK; i++)
                {
                    bOK = oProcess.bProcessItem(oClientInfo, sParams, oParams, saItems[i]);
                    oProgress.bUpdateCurrentRecord(i + 1);
                }
            }
            if (bOK)
            {
                sStep = "bCloseBatch";
                bOK = oProcess.bCloseBatch(oClientInfo, sParams, oParams);
            }
            bool bClosed = oProcess.bCloseServerProcess(oClientInfo, sParams, !bOK);
            oProgress.bEnd();

            if (!bOK) return mbFailed(oClientInfo, sStep, ref sMsg);
            if (!bClosed) return mbFailed(oClientInfo, "bCloseServerProcess", ref sMsg);
            return true;
        }

        private static bool mbFailed(ClientInfo oClientInfo, string sStep, ref string sMsg)
        {
            sMsg = Dictionary.gsTranslate(oClientInfo, "Serverprozess: Fehler in") + " " + sStep;
            if (oClientInfo.oErrors.lCount() > 0) sMsg += ": " + oClientInfo.oErrors.sErrText();
            return false;
        }
    }
}
