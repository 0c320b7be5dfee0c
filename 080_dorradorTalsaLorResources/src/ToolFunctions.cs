using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Resources
{
    /// <summary>Resource helpers: the users' calendar resources, available time of a resource, deleting tasks with their planning.</summary>
    public static class ToolFunctions
    {
        /// <summary>The date of dtDate at the time of day of dtTime.</summary>
        public static DateTime goMakeDate(DateTime dtDate, DateTime dtTime) => dtDate.Date + dtTime.TimeOfDay;

        public static string gsGetDate(DateTime dtDate) => dtDate.ToShortDateString();

        public static string gsGetTimeFromDate(DateTime dtDate) => dtDate.ToString("HH:mm");

        /// <summary>The time model of the resource (tdResources.TimeModelID).</summary>
        public static int glGetResourceTimeModel(ClientInfo oClientInfo, int lResourceID, DateTime dtDate) =>
            DataMethods.glGetDBValuePQ(oClientInfo, "TimeModelID", "tdResources", "ResourceID=@ID", new QueryParams().AddParamInt("ID", lResourceID));

        /// <summary>
        /// The resource of the user (current user when empty) and type, created on first use with the
        /// user's name as description; returns its ResourceID.
        /// </summary>
        public static int glCreateUserResource(ClientInfo oClientInfo, string sUserInitials, int lResourceTypeID = 99, string sResourceDesc = "", int lTimeModelID = 0, int lResourceGroupID = 0)
        {
            if (string.IsNullOrEmpty(sUserInitials)) sUserInitials = oClientInfo.oClientProperties.sCurrentUser;
            var oParams = new QueryParams().AddParamString("User", sUserInitials).AddParamInt("Type", lResourceTypeID);
            int lResourceID = DataMethods.glGetDBValuePQ(oClientInfo, "ResourceID", "tdResources", "UserInitials=@User AND ResourceTypeID=@Type", oParams);
            if (lResourceID > 0) return lResourceID;
            if (string.IsNullOrEmpty(sResourceDesc))
                sResourceDesc = DataMethods.gsGetDBValuePQ(oClientInfo, "UserName", "tsUsers", "UserInitials=@User", oParams, sUserInitials);
            lResourceID = RecordID.glGetNextRecordID(oClientInfo, "tdResources");
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdResources (ResourceID, ResourceTypeID, ResourceDesc, UserInitials, TimeModelID, ResourceGroupID, InActive) " +
                "VALUES (@ID, @Type, @Desc, @User, @TM, @Group, 0)", oParams.AddParamInt("ID", lResourceID).AddParamString("Desc", sResourceDesc)
                .AddParamInt("TM", lTimeModelID).AddParamInt("Group", lResourceGroupID));
            return lResourceID;
        }

        /// <summary>
        /// Hours of the resource in the interval, times sPercent/100 (0: whole). With bTimeModel only the
        /// time-model working time counts (a resource without model: all), with bSubtractAbsences its
        /// unavailable dated times are taken off too; with bSubtractPlanned the hours other plannings
        /// (not lPlanID) already hold in the interval are subtracted.
        /// </summary>
        public static decimal gdGetAvailableAmountInIntervall(ClientInfo oClientInfo, int lResourceID, DateTime dtFrom, DateTime dtTo, string sPercent,
            bool bTimeModel = false, bool bSubtractAbsences = false, int lPlanID = -1, bool bSubtractPlanned = false)
        {
            if (dtTo <= dtFrom) return 0;
            double dSeconds = (dtTo - dtFrom).TotalSeconds;
            var oResource = new Resource();
            if ((bTimeModel || bSubtractAbsences) && oResource.bInit(oClientInfo, ref lResourceID) && oResource.lTimeModelID != 0)
                dSeconds = oResource.gdGetAvailableSeconds(dtFrom, dtTo);
            if (bSubtractPlanned)
            {
                var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "FromTime, ToTime", "tdResourcePlanningAllocation",
                    "ResourceID=@Res AND PlanningID<>@Plan AND FromTime<@To AND ToTime>@From", new QueryParams().AddParamInt("Res", lResourceID)
                    .AddParamInt("Plan", lPlanID).AddParamDateTime("From", dtFrom).AddParamDateTime("To", dtTo));
                for (; !oRs.EOF; oRs.MoveNext())
                {
                    DateTime dtStart = oRs[0].dtValue > dtFrom ? oRs[0].dtValue : dtFrom, dtEnd = oRs[1].dtValue < dtTo ? oRs[1].dtValue : dtTo;
                    dSeconds -= (dtEnd - dtStart).TotalSeconds;
                }
            }
            decimal cPercent = DataTypeFunctions.gcCCur(sPercent);
            decimal cHours = (decimal)Math.Max(dSeconds, 0) / 3600m;
            return Math.Round(cPercent > 0 ? cHours * cPercent / 100 : cHours, 4);
        }

        /// <summary>
        /// Deletes the task's planning (calendar entries, resource allocations, agreement tasks, the planning)
        /// when bDeletePlanning, and the task row itself when bDeleteTask.
        /// </summary>
        public static bool gbDelTask(ClientInfo oClientInfo, string sTaskID, bool bDeleteTask, bool bDeletePlanning = true)
        {
            var oParams = new QueryParams().AddParamInt("Task", DataTypeFunctions.glCInt(sTaskID));
            if (bDeletePlanning)
            {
                int lPlanID = DataMethods.glGetDBValuePQ(oClientInfo, "ResourcePlanningID", "tsTasks", "TaskID=@Task", oParams);
                if (lPlanID > 0) Planning.mDeletePlanning(oClientInfo, lPlanID);
            }
            if (bDeleteTask) DataMethods2.glDBDeletePQ(oClientInfo, "tsTasks", "TaskID=@Task", oParams);
            return true;
        }
    }
}
