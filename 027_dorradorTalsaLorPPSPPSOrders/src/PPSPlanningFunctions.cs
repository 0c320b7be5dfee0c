/*
 * Copies the resource allocations that overlap a date range into the scratch table
 * tsTempPPSPlanning, tagged with the current user, and deletes that user's rows again on request.
 * Each allocation is enriched with its resource group, time model and, where one matches, its PPS
 * workplan position, order position and order. An entry stays read-only unless its order's states
 * load and State4 is zero. Both the fill and the clear run inside a transaction that is rolled
 * back on a wfSysException, with the message added to oClientInfo.oErrors and false returned.
 */
using System;
using dorrador;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.TalsaLor;
using dorrador.TalsaLor.Resources;
using dorrador.TalsaLor.Manufacturing.Components;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
	#region PPSPlanningFunctions
	public class PPSPlanningFunctions
	{
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbCreatePPSPlanningEntries">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
				<arg type="DateTime" out="false">dtDateFrom</arg>
				<arg type="DateTime" out="false">dtDateTo</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbCreatePPSPlanningEntries(ClientInfo oClientInfo, DateTime dtDateFrom, DateTime dtDateTo)
		{
			Recordset rs;

			// The filter 1=2 returns no rows, so rsOut carries only the shape of
			// tsTempPPSPlanning; it is handed to gbBuildInsertExpression together with each entry
			// below.
			Recordset rsOut = DataMethods.grsGetDBRecordset(oClientInfo,"*","tsTempPPSPlanning","1=2","","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

				// An allocation is taken when it overlaps the range at all: for a range of the 1st
				// to the 10th, an allocation from the 8th to the 15th passes both conditions,
				// while one ending on the 31st of the previous month fails AllocTo>=dtDateFrom.
				string sWhere="AllocFrom<="+DataTools.gsDate2Sql(dtDateTo);
				sWhere=DataTools.gsClauseAnd(sWhere,"AllocTo>="+DataTools.gsDate2Sql(dtDateFrom));
				rs = DataMethods.grsGetDBRecordset(oClientInfo,"*","tdResourceAllocation",sWhere,"","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				while(!rs.EOF)
				{
					DynamicObject doEntry=new DynamicObject();

					doEntry.set_Prop("EntryID",RecordID.glGetNextRecordID(oClientInfo,"tsTempPPSPlanning"));
					// The user tag is what gbClearPPSPlanningEntries filters on, so each user
					// deletes only their own rows.
					doEntry.set_Prop("UserInitials",oClientInfo.oClientProperties.sCurrentUser);

					doEntry.set_Prop("ResourceID",rs["ResourceID"].lValue);
					doEntry.set_Prop("ResourceGroupID",DataMethods.glGetDBValue(oClientInfo,"ResourceGroupID","tdResources","ResourceID="+rs["ResourceID"].lValue.ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
					doEntry.set_Prop("TimeModelID",ToolFunctions.glGetResourceTimeModel(oClientInfo,rs["ResourceID"].lValue,new DateTime(0)));

					doEntry.set_Prop("AllocFrom",rs["AllocFrom"].dtValue);
					doEntry.set_Prop("AllocTo",rs["AllocTo"].dtValue);
					doEntry.set_Prop("AllocAmount",rs["AllocAmount"].lValue);
					doEntry.set_Prop("Utilization",rs["Utilization"].lValue);
					doEntry.set_Prop("AllocDesc",rs["AllocDesc"].lValue);

					doEntry.set_Prop("AllocationID",rs["AllocationID"].lValue);
					doEntry.set_Prop("AllocationPlanID",rs["AllocationPlanID"].lValue);
					doEntry.set_Prop("PlanningAllocationID",rs["PlanningAllocationID"].lValue);

					// The link to a workplan position is found by matching PlanningID and
					// PlanningPosID against the allocation's AllocationPlanID and
					// PlanningAllocationID. A zero result means no position is linked, and the
					// block below is then skipped.
					doEntry.set_Prop("PPSOrderWorkplanPosID",DataMethods.glGetDBValue(oClientInfo,"PPSOrderWorkplanPosID","tdPPSOrderWorkplanPositions",
						"PlanningID="+rs["AllocationPlanID"].lValue.ToString()+" AND PlanningPosID="+rs["PlanningAllocationID"].lValue.ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
					if (doEntry.get_lProp("PPSOrderWorkplanPosID",0)!=0)
					{
						doEntry.set_Prop("PPSOrderWorkplanID",DataMethods.glGetDBValue(oClientInfo,"PPSOrderWorkplanID","tdPPSOrderWorkplanPositions",
							"PPSOrderWorkplanPosID="+doEntry.get_lProp("PPSOrderWorkplanPosID",0).ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
						doEntry.set_Prop("PPSOrderPosTimeID",DataMethods.glGetDBValue(oClientInfo,"PPSOrderPosTimeID","tdPPSOrderWorkplanPositions",
							"PPSOrderWorkplanPosID="+doEntry.get_lProp("PPSOrderWorkplanPosID",0).ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
						// PPSOrderPosID has to be set before the next lookup, because the order is
						// resolved from tdPPSOrderPositions through this value.
						doEntry.set_Prop("PPSOrderPosID",DataMethods.glGetDBValue(oClientInfo,"PPSOrderPosID","tdPPSOrderWorkplanPositions",
							"PPSOrderWorkplanPosID="+doEntry.get_lProp("PPSOrderWorkplanPosID",0).ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
						doEntry.set_Prop("PPSOrderID",DataMethods.glGetDBValue(oClientInfo,"PPSOrderID","tdPPSOrderPositions",
							"PPSOrderPosID="+doEntry.get_lProp("PPSOrderPosID",0).ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
						
					}
					// Entries start read-only (-1) and become editable (0) only when all three
					// steps below succeed: a positive order ID, loaded states and a State4 of
					// zero.
					doEntry.set_Prop("IsReadOnly",-1);
					if (doEntry.get_lProp("PPSOrderID",0)>0)
					{
						// Status überprüfen

						PPSOrder doOrder=new PPSOrder();
						if (doOrder.bLoadStates(oClientInfo,doEntry.get_lProp("PPSOrderID",0)))
						{
							if (doOrder.oStates.get_cProp("State4",0)==0) doEntry.set_Prop("IsReadOnly",0);
						}
						
					}

					string fields = "";
					string values = "";
					DynamicObjectTools.gbBuildInsertExpression(oClientInfo,doEntry,rsOut,"",ref fields,ref values);
					// The INSERT runs only when the builder returned a field list; otherwise the
					// allocation produces no row.
					if (!string.IsNullOrEmpty(fields)) DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsTempPPSPlanning("+fields+")" + "VALUES(" + values + ")");
					rs.MoveNext();
				}

				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				return true;
			}
			catch(wfSysException ex)
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				oClientInfo.oErrors.bAdd(ex.Message);
				return false;
			}
		}
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbSubmitPPSPlanningEntries">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbSubmitPPSPlanningEntries(dorrador.Sys.Data.ClientInfo oClientInfo)
		{
			return false;
		}
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbClearPPSPlanningEntries">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbClearPPSPlanningEntries(ClientInfo oClientInfo)
		{
			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

				// Only rows tagged with the current user are deleted; other users' planning
				// entries stay untouched.
				DataMethods2.glDBDelete(oClientInfo,"tsTempPPSPlanning","UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));

				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				return true;
			}
			catch(wfSysException ex)
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				oClientInfo.oErrors.bAdd(ex.Message);
				return false;
			}
		}
	}
	#endregion
}
