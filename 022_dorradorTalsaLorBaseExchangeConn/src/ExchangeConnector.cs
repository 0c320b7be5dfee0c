/*
 * After a task is saved, stamps its ChangeDate in tsTasks unless the task's member has
 * NoChangeDateUpdate set. Exchange trace messages are each written to a new text file under
 * Log\ExchangeLog in the application folder. Also defines fixed integer codes for addresses,
 * contacts and tasks.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.IO;
using System.Windows.Forms;
using Task = dorrador.TalsaLor.Base.General.Task;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    public sealed class TaskSave : ISysEvents2
    {
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            int lTasksID = DataTypeFunctions.glCInt((object)sParams);
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // oParam must be a Task here, or the cast throws InvalidCastException.
            Task oTask = (Task)oParam;

            // A missing NoChangeDateUpdate property counts as false, so the date is updated by
            // default.
            if (!oTask.oMember.get_bProp("NoChangeDateUpdate", false))
                DataMethods2.glDBUpdate(oClientInfo, "tsTasks", "ChangeDate=" + DataTools.gsDateTime2Sql((object)System.DateTime.Now), "TaskID=" + oTask.lTaskID.ToString());
        }
    }

    public class TextFileTraceListener : ITraceListener
    {
        public void Trace(string traceType, string traceMessage)
        {
            // The trace type becomes the file-name prefix.
            CreateXMLTextFile(traceType, traceMessage);
        }

        private void CreateXMLTextFile(String fileName, String traceContent)
        {
            try
            {
                string logFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log\\ExchangeLog");
                if (!Directory.Exists(logFolder))
                    Directory.CreateDirectory(logFolder);

                // The tick suffix gives each write its own name, such as Error638...txt for type
                // "Error".
                string filePath = logFolder + "\\" + fileName + DateTime.Now.Ticks.ToString() + ".txt";
                File.WriteAllText(filePath, traceContent);
            }
            catch (IOException ex)
            {
                // Only IOException is caught, so UnauthorizedAccessException still propagates to
                // the caller.
                System.Console.WriteLine(ex.Message);
            }
        }
    }

    public enum wfEnumEntities : int
    {
        Addresses = 1000,
        Contacts = 1050,

        Tasks = 6600
    }
}
