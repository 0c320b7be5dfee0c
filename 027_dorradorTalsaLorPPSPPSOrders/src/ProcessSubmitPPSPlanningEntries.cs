/*
 * Writes the current user's editable rows from tsTempPPSPlanning back into resource allocations,
 * planning allocations and workplan positions, then finishes the run by updating workplans and
 * delivery dates and clearing the user's temp rows. bOpenBatch stores the overwrite permission in
 * oParams, bGetItemList lists the EntryIDs of rows that are not read-only, bProcessItem handles
 * one entry, and bCloseServerProcess does the closing work unless cancelled. The temp rows are
 * deleted only at close, after every bProcessItem call has read them and after the close-time
 * queries that use them.
 */
using System;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    public class ProcessSubmitPPSPlanningEntries : IServerProcess
    {
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            // On cancel nothing is written here and the user's temp rows remain.
            if(!bCancel)
            {
                // Each workplan referenced by the user's temp rows gets its start set to the
                // earliest position start and, next, its end to the latest position end; ISNULL
                // turns a missing workplan ID into 0.
                string val = "StartDate=(SELECT MIN(StartDate) FROM tdPPSOrderWorkplanPositions WHERE tdPPSOrderWorkplans.PPSOrderWorkplanID=PPSOrderWorkplanID)";
                string w = "PPSOrderWorkplanID IN (SELECT ISNULL(PPSOrderWorkplanID,0) FROM tsTempPPSPlanning WHERE UserInitials=$User$)";

                w = StringFunctions.Replace(w, "$User$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), false);

                DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderWorkplans", val, w);

                val = "EndDate=(SELECT MAX(EndDate) FROM tdPPSOrderWorkplanPositions WHERE tdPPSOrderWorkplans.PPSOrderWorkplanID=PPSOrderWorkplanID)";
                DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderWorkplans", val, w);

                // ProcessDate is taken once, so the change stamps on workplans and on the planning
                // main row share the same time.
                QueryParams oParams = new QueryParams();
                oParams.AddParamString("User", oClientInfo.oClientProperties.sCurrentUser);
                oParams.AddParamDateTime("ProcessDate", DateTime.Now);

                DataMethods2.glDBUpdatePQ(oClientInfo, "tdPPSOrderWorkplans", "ChangeDate=@ProcessDate,ChangeUser=@User", w, oParams);

                // For each order the latest AllocTo among the user's editable rows is read;
                // columns are then read by index, 0 for PPSOrderID and 1 for the MAX value.
                Recordset PPSOrderIDs = DataMethods.grsGetDBRecordsetDirectPQ(oClientInfo, "SELECT PPSOrderID, MAX(AllocTo) FROM tsTempPPSPlanning WHERE UserInitials=@User AND IsReadOnly=0 GROUP BY PPSOrderID", oParams);

                while (!PPSOrderIDs.EOF)
                {
                    // That latest end becomes the delivery date of the order-level product
                    // planning row, PlanningType 6 with OrderPosID 0.
                    DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning", "DeliveryDate=" + PPSOrderIDs.get_Item(1).dtValue.gs2Sql(true), "PlanningType=6 AND OrderPosID=0 AND MainPosID=" + PPSOrderIDs.get_Item(0).lValue.ToString());
                    PPSOrderIDs.MoveNext();
                }

                // Deleting must come after the queries above, which all read this temp table.
                DataMethods2.glDBDeletePQ(oClientInfo, "tsTempPPSPlanning", "UserInitials=@User", oParams);

                // Marks the user's planning session as processed and clears its DeleteDate.
                DataMethods2.glDBUpdatePQ(oClientInfo, "tsTempPPSPlanningMain", "ProcessDate=@ProcessDate,ChangeUser=@User,DeleteDate=NULL", "CreateUser=@User", oParams);
            }

            return true;
        }

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            FastString sbList = new FastString();
            bool bFirst = true;

            // Read-only rows are left out here, so bProcessItem is never called for them.
            Recordset rsEntries = DataMethods.grsGetDBRecordset(oClientInfo, "EntryID", "tsTempPPSPlanning", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND IsReadOnly=0", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            
            while(!rsEntries.EOF)
            {
                if (!bFirst) sbList.bAppend(";"); else bFirst = false;
                sbList.bAppend(rsEntries.get_Item("EntryID").sValue);

                rsEntries.MoveNext();
            }

            sItemList = sbList.sString;

            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            // The overwrite permission is checked once per batch and handed to every bProcessItem
            // call through oParams.
            oParams.set_Prop("DataChangePermitted", dorrador.Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PPSPlanningOverview_DataChange", oClientInfo.oClientProperties.sCurrentUser, "Planungs-Manager: Daten anderer Benutzer überschreiben"));
            return true;
        }

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            DynamicObject oDynObject = new DynamicObject();

            Recordset rsEntry;
            string sSQL;

            // Retrieve data from tsTempPPSPlanning for the specified EntryID
            Recordset rsTmpEntry = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSPlanning", "EntryID=" + DataTypeFunctions.glCInt(sItemID).ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Without the flag in oParams the entry is treated as not permitted to overwrite.
            bool bDataChangePermitted = oParams.get_bProp("DataChangePermitted", false);

            if (!bDataChangePermitted)
            {
                // Check if workplan entry exists and belongs to current user

                int lWorkplanID = rsTmpEntry.get_Item("PPSOrderWorkplanID").lValue;

                // Only changing existing workplan entries
                if (lWorkplanID > 0)
                {
                    // Return if entry exists but owner is not current user
                    if (!DataMethods.gbDBExists(oClientInfo, "1", "tdPPSOrderWorkplans", "PPSOrderWorkplanID=" + lWorkplanID.ToString() + " AND ISNULL(ChangeUser,CreateUser)=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient)) return true;
                }
            }

            // allocation?
            if (rsTmpEntry.get_Item("AllocationID").lValue > 0)
            {
                // The allocation row is read to serve as the baseline for the change comparison;
                // if it no longer exists, this part is skipped.
                rsEntry = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdResourceAllocation", "AllocationID=" + rsTmpEntry.get_Item("AllocationID").lValue.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if(!rsEntry.EOF)
                {
                    oDynObject = new DynamicObject();
                    DynamicObjectTools.gbInit(oDynObject, rsEntry);

                    // The decision uses the stored allocation: one whose ResourceID is 0 is
                    // deleted rather than updated.
                    if(oDynObject.get_lProp("ResourceID",0) == 0)
                        DataMethods2.glDBDelete(oClientInfo, "tdResourceAllocation", "AllocationID=" + rsTmpEntry.get_Item("AllocationID").lValue.ToString());
                    else
                    {
                        // Temp values are copied onto the loaded record under the allocation
                        // table's column names.
                        oDynObject.set_Prop("ResourceID", rsTmpEntry.get_Item("ResourceID").lValue);
                        oDynObject.set_Prop("AllocFrom", rsTmpEntry.get_Item("AllocFrom").dtValue);
                        oDynObject.set_Prop("AllocTo", rsTmpEntry.get_Item("AllocTo").dtValue);
                        oDynObject.set_Prop("AllocAmount", rsTmpEntry.get_Item("AllocAmount").cValue);
                        oDynObject.set_Prop("Utilization", rsTmpEntry.get_Item("Utilization").lValue);

                        sSQL = "";
                        // The update expression is built from the differences between the edited
                        // object and the loaded row, excluding the key; an empty result means
                        // nothing changed and no update is issued.
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDynObject, rsEntry, "AllocationID", ref sSQL);

                        if(!string.IsNullOrEmpty(sSQL))
                            DataMethods2.glDBUpdate(oClientInfo, "tdResourceAllocation", sSQL, "AllocationID=" + rsTmpEntry.get_Item("AllocationID").lValue.ToString());
                    }
                }
            }

            // planning allocation?
            if (rsTmpEntry.get_Item("AllocationPlanID").lValue > 0)
            {
                // Planning allocations are identified by the pair PlanningID and
                // PlanningAllocationID.
                rsEntry = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdResourcePlanningAllocation", "PlanningID=" + rsTmpEntry.get_Item("AllocationPlanID").lValue.ToString() + " AND PlanningAllocationID=" + rsTmpEntry.get_Item("PlanningAllocationID").lValue.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (!rsEntry.EOF)
                {
                    oDynObject = new DynamicObject();
                    DynamicObjectTools.gbInit(oDynObject, rsEntry);

                    if (oDynObject.get_lProp("ResourceID", 0) == 0)
                        DataMethods2.glDBDelete(oClientInfo, "tdResourcePlanningAllocation", "PlanningID=" + rsTmpEntry.get_Item("AllocationPlanID").lValue.ToString() + " AND PlanningAllocationID=" + rsTmpEntry.get_Item("PlanningAllocationID").lValue.ToString());
                    else
                    {
                        oDynObject.set_Prop("ResourceID", rsTmpEntry.get_Item("ResourceID").lValue);
                        // Columns are mapped across: AllocFrom to FromTime, AllocTo to ToTime,
                        // Duration to Amount and Utilization to MaxUsage.
                        oDynObject.set_Prop("FromTime", rsTmpEntry.get_Item("AllocFrom").dtValue);
                        oDynObject.set_Prop("ToTime", rsTmpEntry.get_Item("AllocTo").dtValue);
                        oDynObject.set_Prop("Amount", rsTmpEntry.get_Item("Duration").cValue);
                        oDynObject.set_Prop("MaxUsage", rsTmpEntry.get_Item("Utilization").lValue);

                        sSQL = "";
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDynObject, rsEntry, "PlanningID,PlanningAllocationID", ref sSQL);

                        if (!string.IsNullOrEmpty(sSQL))
                            DataMethods2.glDBUpdate(oClientInfo, "tdResourcePlanningAllocation", sSQL, "PlanningID=" + rsTmpEntry.get_Item("AllocationPlanID").lValue.ToString() + " AND PlanningAllocationID=" + rsTmpEntry.get_Item("PlanningAllocationID").lValue.ToString());
                    }
                }
            }

            // workplan?
            if (rsTmpEntry.get_Item("PPSOrderWorkplanPosID").lValue > 0)
            {
                rsEntry = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPPSOrderWorkplanPositions", "PPSOrderWorkplanPosID=" + rsTmpEntry.get_Item("PPSOrderWorkplanPosID").lValue.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (!rsEntry.EOF)
                {
                    oDynObject = new DynamicObject();
                    DynamicObjectTools.gbInit(oDynObject, rsEntry);

                    // A position ends up with either a resource or a resource group: a positive
                    // temp ResourceID wins and zeroes the group, otherwise the resource is zeroed
                    // and the temp group is taken.
                    if (rsTmpEntry.get_Item("ResourceID").lValue > 0)
                    {
                        oDynObject.set_Prop("ResourceID", rsTmpEntry.get_Item("ResourceID").lValue);
                        oDynObject.set_Prop("ResourceGroupID", (int) 0);
                    }
                    else
                    {
                        oDynObject.set_Prop("ResourceID", (int) 0);
                        oDynObject.set_Prop("ResourceGroupID", rsTmpEntry.get_Item("ResourceGroupID").lValue);
                    }

                    oDynObject.set_Prop("StartDate", rsTmpEntry.get_Item("AllocFrom").dtValue);
                    oDynObject.set_Prop("EndDate", rsTmpEntry.get_Item("AllocTo").dtValue);

                    sSQL = "";
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDynObject, rsEntry, "PPSOrderWorkplanPosID", ref sSQL);

                    if (!string.IsNullOrEmpty(sSQL))
                        DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderWorkplanPositions", sSQL, "PPSOrderWorkplanPosID=" + rsTmpEntry.get_Item("PPSOrderWorkplanPosID").lValue.ToString());
                }
            }

            // update date for derived positions?
            if (rsTmpEntry.get_Item("PPSOrderPosID").lValue > 0)
            {
                // Only for positions whose type is planned and not stock-checked; their
                // stock-checked child positions get the parent's start as delivery date.
                if (DataMethods.gbDBExists(oClientInfo, "*", "tdComponentPosTypes cpt inner join tdPPSOrderPositions pop on cpt.ComponentPosTypeID=pop.ComponentPosTypeID", "IsPlan<>0 AND StockCheck=0 AND pop.PPSOrderPosID=" + rsTmpEntry.get_Item("PPSOrderPosID").lValue.ToString(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    rsEntry = DataMethods.grsGetDBRecordset(oClientInfo, "pop.*", "tdComponentPosTypes cpt inner join tdPPSOrderPositions pop on cpt.ComponentPosTypeID=pop.ComponentPosTypeID", "StockCheck<>0 AND pop.ParentPosID=" + rsTmpEntry.get_Item("PPSOrderPosID").lValue.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    DateTime dDelivery = rsTmpEntry.get_Item("AllocFrom").dtValue;

                    while (!rsEntry.EOF)
                    {
                        // Every PlanningType 6 product planning row of each such child is set to
                        // the parent entry's AllocFrom.
                        DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning", "DeliveryDate=" + DataTools.gsDate2Sql(dDelivery), "PlanningType=6 AND OrderPosID=" + rsEntry.get_Item("PPSOrderPosID").lValue.ToString());
                        rsEntry.MoveNext();
                    }
                }
            }

            // Also returns true when the entry was skipped because another user owns the workplan.
            return true;
        }
    }
}
