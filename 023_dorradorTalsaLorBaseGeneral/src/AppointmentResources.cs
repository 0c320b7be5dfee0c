/*
 * Keeps an ordered list of AppointmentResource entries for an appointment and removes resources
 * from both the plan and the task table. The backing collection is created lazily by bAdd or
 * GetEnumerator, and bClear drops it. While it is null, lCount reports 0. Each bRemove overload
 * first deletes the allocation through Planning. It then takes the matching entries out of the
 * list and deletes the related tsTasks rows for the resource's user inside a transaction. That
 * transaction is committed only when at most one row was deleted.
 */
using System;
using System.Collections;
using dorrador.TalsaLor.Resources;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{
    public class AppointmentResources : IEnumerable
    {

        // Speicherung der Positionen 
        private Collection mcolPositions;

        /// <summary>
        /// The index is passed to the underlying Collection unchanged, so its base and range checks
        /// are those of Collection.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public AppointmentResource this[int lIndex]
        {
            get { return (AppointmentResource)mcolPositions[lIndex]; }
        }

        /// <summary>
        /// A collection that was never created or was cleared counts as empty, and no exception is
        /// raised.
        /// </summary>
        public int lCount()
        {
            if (mcolPositions == null)
                return 0;
            return mcolPositions.Count();
        }

        /// <summary>
        /// Any position below 0 or above the current count appends the entry. For example, with 3
        /// entries both lPos 5 and the default -1 append, while lPos 2 inserts at that position.
        /// The method returns true in every case.
        /// </summary>
        public bool bAdd(AppointmentResource oAppointmentResource, int lPos = -1)
        {
            if (mcolPositions == null)
                mcolPositions = new Collection();
            if (lPos < 0 || lPos > mcolPositions.Count())
                mcolPositions.Add(oAppointmentResource);
            else
                mcolPositions.Add(oAppointmentResource, "", lPos);
            return true;
        }
        /// <summary>
        /// The allocation is deleted in the plan before the list is searched, so it is gone even
        /// when no list entry matches.
        /// </summary>
        public bool bRemove(ClientInfo oClientinfo, AppointmentResource oAppointmentResource)
        {
            try
            {
                Planning oPlanning = new Planning();
                oPlanning.bInit(oClientinfo, oAppointmentResource.lPlanID);
                oPlanning.bDelResource(oClientinfo, oAppointmentResource.lPlanningAllocationID);
                int lPos = 0;
                int lTaskID = 0;
                foreach (AppointmentResource x in mcolPositions)
                {
                    if (x.lPlanningAllocationID == oAppointmentResource.lPlanningAllocationID)
                    {
                        mcolPositions.Remove(lPos);
                        // The plan's task ID picks out the user's task rows whose TaskCommand
                        // matches "Tasks;" followed by that ID.
                        lTaskID = DataMethods.glGetDBValue(oClientinfo, "TaskID", "tsTasks", "ResourcePlanningID=" + x.lPlanID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // If no transaction can be opened, the method returns false after the list
                        // entry and the plan allocation have already been removed.
                        if (!oClientinfo.oDataConn.gbBeginTrans(oClientinfo)) return false;
                        int l = DataMethods2.glDBDelete(oClientinfo, "tsTasks", " UserName=" + oAppointmentResource.sUserInitials.gsStr2Sql() + " AND TaskCommand LIKE " + ("Tasks;" + lTaskID).gsStr2Sql());
                        // One or zero deleted rows is accepted. Any larger count is rolled back,
                        // so that a broad match cannot wipe out several tasks.
                        if (l <= 1)
                            oClientinfo.oDataConn.gbCommitTrans(oClientinfo);
                        else
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    }
                    lPos++;
                }

                oPlanning = null;
                return true;
            }
            catch (Exception oex)
            {
                oClientinfo.LogSysEvent("Error in AppointmentResources.bRemove: " + oex.Message);
                return false;
            }
        }
        /// <summary>
        /// Removes every entry with this resource ID, re-initialising Planning for each entry's own
        /// plan before its allocation is deleted.
        /// </summary>
        public bool bRemove(ClientInfo oClientinfo, int lResourceID)
        {
            try
            {
                int lPos = 0;
                int lPlanID = 0;
                Planning oPlanning = new Planning();
                foreach (AppointmentResource x in mcolPositions)
                {
                    if (x.lResourceID == lResourceID)
                    {
                        oPlanning.bInit(oClientinfo, x.lPlanID);
                        oPlanning.bDelResource(oClientinfo, x.lPlanningAllocationID);
                        mcolPositions.Remove(lPos);
                        lPlanID = DataMethods.glGetDBValue(oClientinfo, "TaskID", "tsTasks", "ResourcePlanningID=" + x.lPlanID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!oClientinfo.oDataConn.gbBeginTrans(oClientinfo)) return false;
                        // Unlike the other overload, this one matches TaskCommand against
                        // "Plannings;" plus the looked-up task ID.
                        int l = DataMethods2.glDBDelete(oClientinfo, "tsTasks", " UserName=" + x.sUserInitials.gsStr2Sql() + " AND TaskCommand LIKE " + ("Plannings;" + lPlanID).gsStr2Sql());
                        if (l <= 1)
                            oClientinfo.oDataConn.gbCommitTrans(oClientinfo);
                        else
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    }
                    lPos++;
                }

                oPlanning = null;
                return true;
            }
            catch (Exception oex)
            {
                oClientinfo.LogSysEvent("Error in AppointmentResources.bRemove(lResourceID): " + oex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates an empty collection when needed, so that foreach over an unused instance yields
        /// nothing and does not fail.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (mcolPositions == null)
                mcolPositions = new Collection();
            return mcolPositions.GetEnumerator();
        }

        /// <summary>
        /// Setting the field to null resets the list to the same state as a new instance. The next
        /// bAdd creates a new collection.
        /// </summary>
        public bool bClear()
        {
            mcolPositions = null;
            return true;
        }

        /// <summary>
        /// Matches on resource ID only, so a second allocation of the same resource counts as
        /// existing. Exceptions are rethrown to the caller, and this includes the case where the
        /// list has not been created yet.
        /// </summary>
        public bool bExists(AppointmentResource oAppointmentResource)
        {
            try
            {
                foreach (AppointmentResource x in mcolPositions)
                {
                    if (x.lResourceID == oAppointmentResource.lResourceID)
                        return true;
                }
                return false;
            }
            catch (Exception oex)
            {
                throw oex;
            }
        }

    }
}
