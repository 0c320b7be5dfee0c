/*
 * Records the life cycle of a long-running job as one row in tsBackgroundProcesses and lets
 * callers ask whether the current user has such a job running. An instance is bound to one row:
 * bInit inserts the row and keeps its ID and the ClientInfo, after which bStart, the progress
 * updates and bEnd each run a parameterised UPDATE on that row. The two static methods read the
 * same table. They treat a row as running only while IsRunning is -1 and LastProgressDate is less
 * than five minutes old, so a job must keep reporting progress to stay visible.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    public class BackgroundProcess
    {
        ClientInfo moClientInfo = null;
        /// <summary>
        /// ID of the row this instance writes to; it stays 0 until bInit runs, and every other
        /// instance method returns false without touching the database while it is 0.
        /// </summary>
        int mlProcessID = 0;

        /// <summary>
        /// Passes an empty reference type; such a row is still found by the static checks when they
        /// are called without a reference type, since those only filter on it when one is given.
        /// </summary>
        public bool bInit(ClientInfo oClientInfo, string sProcessDesc, bool bCanCancel)
        {
            return bInit(oClientInfo, sProcessDesc, bCanCancel, "");
        }

        /// <summary>
        /// Takes a fresh ID from RecordID for tsBackgroundProcesses, stores it with the ClientInfo
        /// and inserts the row under the current user name, leaving start, end and progress columns
        /// for the later calls. Calling it again on the same instance inserts a second row, and the
        /// instance then only updates the new one. It returns true once the insert call comes back.
        /// </summary>
        public bool bInit(ClientInfo oClientInfo, string sProcessDesc, bool bCanCancel, string sReferenceType)
        {
            moClientInfo = oClientInfo;
            mlProcessID = RecordID.glGetNextRecordID(oClientInfo, "tsBackgroundProcesses");
            string sql = "INSERT INTO tsBackgroundProcesses(ProcessID, UserName, ProcessDesc, CanCancel, ReferenceType) " +
                     " VALUES(@ProcessID, @UserName, @ProcessDesc, @CanCancel, @ReferenceType)";
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("ProcessID", mlProcessID);
            oParams.AddParamString("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamString("ProcessDesc", sProcessDesc.gsLeft(255));
            oParams.AddParamInt("CanCancel", DataTypeFunctions.glCInt(bCanCancel));
            oParams.AddParamString("ReferenceType", sReferenceType.gsLeft(50));

            DataMethods2.glDBExecutePQ(moClientInfo, sql, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return true;
        }

        public  bool bStart()
        {
            if (mlProcessID == 0) return false;
            // Sets LastProgressDate to the start time as well, so the job counts as running for
            // the static checks straight away, before the first progress update.
            string sql = "UPDATE tsBackgroundProcesses SET StartDate=@StartDate, LastProgressDate=@StartDate, IsRunning=-1 WHERE ProcessID=@ProcessID";
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("ProcessID", mlProcessID);
            oParams.AddParamDateTime("StartDate", DateTime.Now);
            DataMethods2.glDBExecuteNoTransPQ(moClientInfo, sql, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return true;
        }

        public bool bEnd()
        {
            if (mlProcessID == 0) return false;
            // Clearing IsRunning takes the row out of both static queries however recent its last
            // progress was.
            string sql = "UPDATE tsBackgroundProcesses SET EndDate=@EndDate, IsRunning=0 WHERE ProcessID=@ProcessID";
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("ProcessID", mlProcessID);
            oParams.AddParamDateTime("EndDate", DateTime.Now);
            DataMethods2.glDBExecuteNoTransPQ(moClientInfo, sql, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return true;
        }

        /// <summary>
        /// RecordCount is the total that the percentage query divides by; rows where it stays 0 or
        /// below are ignored there.
        /// </summary>
        public bool bUpdateRecordCount(int lRecordCount)
        {
            if (mlProcessID == 0) return false;
            string sql = "UPDATE tsBackgroundProcesses SET RecordCount=@RecordCount WHERE ProcessID=@ProcessID";
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("ProcessID", mlProcessID);
            oParams.AddParamInt("RecordCount", lRecordCount);
            DataMethods2.glDBExecuteNoTransPQ(moClientInfo, sql, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return true;
        }

        public bool bUpdateCurrentRecord(int lCurrentRecord)
        {
            if (mlProcessID == 0) return false;
            // Each progress update also refreshes LastProgressDate; if a job stops calling this
            // for more than five minutes, the static checks treat it as no longer running even
            // though IsRunning is still -1.
            string sql = "UPDATE tsBackgroundProcesses SET CurrentRecord=@CurrentRecord, LastProgressDate=@LastProgressDate WHERE ProcessID=@ProcessID";
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("ProcessID", mlProcessID);
            oParams.AddParamInt("CurrentRecord", lCurrentRecord);
            oParams.AddParamDateTime("LastProgressDate", DateTime.Now);
            DataMethods2.glDBExecuteNoTransPQ(moClientInfo, sql, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return true;
        }

        public bool bUpdateDesc(string sProcessDesc)
        {
            if (mlProcessID == 0) return false;
            string sql = "UPDATE tsBackgroundProcesses SET ProcessDesc=@ProcessDesc WHERE ProcessID=@ProcessID";
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("ProcessID", mlProcessID);
            oParams.AddParamString("ProcessDesc", sProcessDesc);
            DataMethods2.glDBExecuteNoTransPQ(moClientInfo, sql, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return true;
        }

        public static bool gbUserHasRunningProcess(ClientInfo oClientInfo, string sReferenceType)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamString("ReferenceType", sReferenceType);
            oParams.AddParamDateTime("CheckDate", DateTime.Now.AddMinutes(-5)); //Dauerhaft abgestürzte Prozesse berücksichtigen
            // A row counts only if it belongs to the current user, is flagged running by bStart
            // and has shown progress within the last five minutes.
            string sWhere = "UserName=@UserName AND IsRunning=-1 AND LastProgressDate>@CheckDate";
            // ReferenceType joins the filter only when one is given; the parameter is added either
            // way, so with an empty value all running jobs of the user match.
            if (sReferenceType.bIsNotNullOrEmpty()) sWhere = sWhere.gsClauseAnd("ReferenceType=@ReferenceType");
            return DataMethods.gbDBExistsPQ(oClientInfo, "ProcessID", "tsBackgroundProcesses WITH (NOLOCK)", sWhere, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        public static int glGetUserRunningProcessPercentage(ClientInfo oClientInfo, string sReferenceType)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamString("ReferenceType", sReferenceType);
            oParams.AddParamDateTime("CheckDate", DateTime.Now.AddMinutes(-5)); //Dauerhaft abgestürzte Prozesse berücksichtigen
            string sWhere = "UserName=@UserName AND IsRunning=-1 AND LastProgressDate>@CheckDate";
            if (sReferenceType.bIsNotNullOrEmpty()) sWhere = sWhere.gsClauseAnd("ReferenceType=@ReferenceType");
            // Reads the total and position of every matching row, so several concurrent jobs of
            // the user are combined into one figure.
            FastRecordset rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "RecordCount, CurrentRecord", "tsBackgroundProcesses WITH (NOLOCK)", sWhere, oParams, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (rs.EOF) return 0;
            int lRecords = 0;
            int lCurrentRecords = 0;
            while (!rs.EOF)
            {
                // Rows without a positive RecordCount, such as a job started but not yet counted,
                // add neither to the total nor to the progress.
                if (rs[0].lValue > 0)
                {
                    lRecords += rs[0].lValue;
                    lCurrentRecords += rs[1].lValue;
                }
                rs.MoveNext();
            }
            if (lRecords == 0) return 0;
            // Integer division truncates: rows (200 total, 50 done) and (100, 100) give 150 * 100
            // / 300 = 50, and a single row with 2 of 3 done gives 66.
            return lCurrentRecords * 100 / lRecords;
        }
    }

    

}
