/*
 * Maintains three per-user scratch tables for checking whether PPS orders can be released, with
 * every row keyed by UserInitials. gbChangeOrderQuantity stores an order's selected quantity and
 * derives the quantity needed for each component product. It then recurses into linked sub-orders
 * that are kept together. gbSetProofValue totals that demand per product and variant into
 * tsTempPPSReleaseCheckResult and stores the stock found for a date and stock type beside it.
 * gbCheckSelectedOrdersForRelease compares the two figures, and gbReleaseSelectedOrders sets the
 * selected orders to state 3 and zeroes their selection. None of these methods opens a
 * transaction, so each statement takes effect on its own.
 */
using System;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{	
	#region PPSOrderReleaseCheckFunctions
	public class PPSOrderReleaseCheckFunctions
	{
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbClearEntries">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbClearEntries(ClientInfo oClientInfo)
		{
			try
			{
				// The three deletes clear the current user's order selections, product demands and
				// check results; any exception is reported with a translated prefix and false is
				// returned.
				DataMethods2.glDBDelete(oClientInfo,"tsTempPPSReleaseCheckOrders","UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
				DataMethods2.glDBDelete(oClientInfo,"tsTempPPSReleaseCheckOrderProducts","UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
				DataMethods2.glDBDelete(oClientInfo,"tsTempPPSReleaseCheckResult","UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
				return true;
			}
			catch(Exception ex)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo,"Beim Löschen der Einträge der Freigabeprüfung ist ein Fehler aufgetreten:")+ex.Message);
				return false;
			}
		}
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbChangeOrderQuantity">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
				<arg type="int" out="false">lPPSOrderID</arg>
				<arg type="decimal" out="false">cChangeQuantity</arg>
				<arg type="bool" out="false">bIsMinQuantity=False</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbChangeOrderQuantity(ClientInfo oClientInfo,int lPPSOrderID,decimal cChangeQuantity)
		{
			// Without the flag, an existing QuantitySelectedMin is left unchanged, and a new row
			// gets 0 for it.
			return gbChangeOrderQuantity(oClientInfo,lPPSOrderID,cChangeQuantity,false);
		}
		public static bool gbChangeOrderQuantity(ClientInfo oClientInfo,int lPPSOrderID,decimal cChangeQuantity, bool bIsMinQuantity)
		{
			try
			{
				Recordset rsTemp;
				// The order row is either updated or inserted, so each order has at most one
				// selection row per user created here.
				rsTemp=DataMethods.grsGetDBRecordset(oClientInfo,"QuantitySelected,QuantitySelectedMin","tsTempPPSReleaseCheckOrders","PPSOrderID="+lPPSOrderID.ToString()+" and UserInitials = "+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),"","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (!rsTemp.EOF)
				{
					string expression2;
					if (bIsMinQuantity) expression2=",QuantitySelectedMin="+DataTypeFunctions.Str(cChangeQuantity); else expression2="";
					DataMethods2.glDBUpdate(oClientInfo,"tsTempPPSReleaseCheckOrders","QuantitySelected="+DataTypeFunctions.Str(cChangeQuantity)+expression2,"PPSOrderID="+lPPSOrderID.ToString()+" and UserInitials = "+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
				}
				else
				{
					string sSQLTemp = "INSERT tsTempPPSReleaseCheckOrders(PPSOrderID,QuantitySelected,UserInitials,QuantitySelectedMin) VALUES($1$,$2$,$3$,$4$)";
					sSQLTemp=StringFunctions.Replace(sSQLTemp,"$1$",lPPSOrderID,true);
					sSQLTemp=StringFunctions.Replace(sSQLTemp,"$2$",DataTypeFunctions.Str(cChangeQuantity),true);
					sSQLTemp=StringFunctions.Replace(sSQLTemp,"$3$",DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),true);
					if (bIsMinQuantity) sSQLTemp=StringFunctions.Replace(sSQLTemp,"$4$",DataTypeFunctions.Str(cChangeQuantity),true);
					else sSQLTemp=StringFunctions.Replace(sSQLTemp,"$4$",0,true);
					DataMethods2.glDBExecute(oClientInfo,sSQLTemp);
				}
				string sWhereTemp;
				sWhereTemp="tdPPSOrderPositions.PPSOrderID="+lPPSOrderID.ToString();
				// Only positions of type 2, or positions of type 1 that have no sub-order and
				// whose ReferenceIsFixed is not 1, contribute direct product demand; sub-orders
				// are handled by the second loop.
				sWhereTemp=DataTools.gsClauseAnd(sWhereTemp,"(tdPPSOrderPositions.ComponentPosTypeID=2 OR (tdPPSOrderPositions.ComponentPosTypeID=1 AND ISNULL(tdPPSOrderPositions.PPSSubOrderID,0)=0 AND tdPPSOrderPositions.ReferenceIsFixed<>1))");
				rsTemp=DataMethods.grsGetDBRecordset(oClientInfo,"*","tdPPSOrderPositions",sWhereTemp,"","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				while (!rsTemp.EOF)
				{
					decimal cUnitConversion=rsTemp["UnitConversion"].cValue;
					sWhereTemp="PPSOrderID="+lPPSOrderID.ToString()+" and ProductID = "+rsTemp["ReferenceKeyID"].lValue.ToString()+" and VariantID = "+rsTemp["ReferenceKeyVariantID"].lValue.ToString()+" and UserInitials = "+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
					// Demand is the selected quantity times BaseComponentQuantity times
					// UnitConversion. For example, 10 × 2 × 0.5 = 10. The value is assigned rather
					// than added, so a later position with the same product and variant replaces
					// the earlier figure.
					if (DataMethods.gbDBExists(oClientInfo,"PPSOrderID","tsTempPPSReleaseCheckOrderProducts",sWhereTemp,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient)) DataMethods2.glDBUpdate(oClientInfo,"tsTempPPSReleaseCheckOrderProducts","Quantity="+DataTypeFunctions.Str(cChangeQuantity*rsTemp["BaseComponentQuantity"].cValue*cUnitConversion),sWhereTemp);
					else
					{
						string sSQLTemp = "INSERT tsTempPPSReleaseCheckOrderProducts(PPSOrderID,ProductID,VariantID,Quantity,UserInitials) "+" VALUES($1$,$2$,$3$,$4$,$5$)";
						sSQLTemp=StringFunctions.Replace(sSQLTemp,"$1$",lPPSOrderID,true);
						sSQLTemp=StringFunctions.Replace(sSQLTemp,"$2$",rsTemp["ReferenceKeyID"].lValue,true);
						sSQLTemp=StringFunctions.Replace(sSQLTemp,"$3$",rsTemp["ReferenceKeyVariantID"].lValue,true);
						sSQLTemp=StringFunctions.Replace(sSQLTemp,"$4$",DataTypeFunctions.Str(cChangeQuantity*rsTemp["BaseComponentQuantity"].cValue*cUnitConversion),true);
						sSQLTemp=StringFunctions.Replace(sSQLTemp,"$5$",DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),true);
						DataMethods2.glDBExecute(oClientInfo,sSQLTemp);
					}
					// Appending Quantity = 0 removes a product row whose demand came out as zero,
					// which is what selecting a quantity of 0 produces for every position.
					sWhereTemp=sWhereTemp+" and Quantity = 0";
					DataMethods2.glDBDelete(oClientInfo,"tsTempPPSReleaseCheckOrderProducts",sWhereTemp);
					rsTemp.MoveNext();
				}
				sWhereTemp="tdPPSOrderPositions.PPSOrderID="+lPPSOrderID.ToString();
				sWhereTemp=DataTools.gsClauseAnd(sWhereTemp,"tdPPSOrderPositions.ComponentPosTypeID=1");
				sWhereTemp=DataTools.gsClauseAnd(sWhereTemp,"(tdPPSOrderPositions.KeepTogether=-1 OR tdPPSOrderPositions.KeepTogetherState3=-1)");
				sWhereTemp=DataTools.gsClauseAnd(sWhereTemp,"tdPPSOrderPositions.PPSSubOrderID<>0");
				// The inner join on tdPPSOrders keeps only sub-orders that exist, while the left
				// joins allow a position or sub-order without a state row.
				rsTemp=DataMethods.grsGetDBRecordset(oClientInfo,"tdPPSOrderPositions.PPSSubOrderID, tdPPSOrderPosStates.State3 as PosState3, tdPPSOrderStates.State3 as OrderState3 ,tdPPSOrderPositions.BaseComponentQuantity","tdPPSOrderPositions left join tdPPSOrderPosStates on tdPPSOrderPosStates.PPSOrderPosID = tdPPSOrderPositions.PPSOrderPosID inner join tdPPSOrders on tdPPSOrders.PPSOrderID = tdPPSOrderPositions.PPSSubOrderID left join tdPPSOrderStates on tdPPSOrderStates.PPSOrderID = tdPPSOrderPositions.PPSSubOrderID",sWhereTemp,"","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				while (!rsTemp.EOF)
				{
					// The sub-order quantity scales with BaseComponentQuantity. When the
					// position's and the order's State3 values differ, it is corrected by their
					// difference. For example, change 5 × base 2 = 10, with PosState3 4 and
					// OrderState3 6, gives 10 − 6 + 4 = 8. A negative result is clamped to 0.
					decimal cQuantity=cChangeQuantity*rsTemp["BaseComponentQuantity"].cValue;
					if (rsTemp["PosState3"].cValue!=rsTemp["OrderState3"].cValue)
					{
						cQuantity=cQuantity-rsTemp["OrderState3"].cValue+rsTemp["PosState3"].cValue;
						if (cQuantity<0) cQuantity=0;
					}
					// The recursive call passes true, so the sub-order's minimum selection is also
					// set. It repeats the same steps, including descending into its own
					// kept-together sub-orders.
					gbChangeOrderQuantity(oClientInfo,rsTemp["PPSSubOrderID"].lValue,cQuantity,true);
					rsTemp.MoveNext();
				}
				return true;
			}
			catch(Exception ex)
			{
				// Any exception along the way, including one from a recursive call, ends here.
				// Rows already written stay in place, because nothing is rolled back.
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo,"Beim Ändern der Einträge der Freigabeprüfung ist ein Fehler aufgetreten:")+ex.Message);
				return false;
			}
		}
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbSetProofValue">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
				<arg type="int" out="false">lStockProofType</arg>
				<arg type="DateTime" out="false">dtStockProofDate</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbSetProofValue(ClientInfo oClientInfo,int lStockProofType,DateTime dtStockProofDate)
		{
			// Previous results are deleted first; otherwise the Quantity=Quantity+ update below
			// would add onto totals from an earlier run.
			DataMethods2.glDBDelete(oClientInfo,"tsTempPPSReleaseCheckResult","UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
			Recordset rsOrders = DataMethods.grsGetDBRecordset(oClientInfo,"*","tsTempPPSReleaseCheckOrderProducts","UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),"","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			while(!rsOrders.EOF)
			{
				string sWhere="ProductID ="+rsOrders["ProductID"].lValue.ToString()+" and VariantID ="+rsOrders["VariantID"].lValue.ToString()+" and UserInitials ="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
				// Demand from all selected orders is summed per product and variant. For example,
				// order A needing 4 and order B needing 6 of the same variant give one row with
				// Quantity 10.
				if (DataMethods.gbDBExists(oClientInfo,"ProductID","tsTempPPSReleaseCheckResult",sWhere,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient)) DataMethods2.glDBUpdate(oClientInfo,"tsTempPPSReleaseCheckResult","Quantity=Quantity+"+DataTypeFunctions.Str(rsOrders["Quantity"].cValue),sWhere);
				else
				{
					string sSQLTemp = "INSERT tsTempPPSReleaseCheckResult(ProductID,VariantID,Quantity,UserInitials) "+" VALUES($1$,$2$,$3$,$4$)";
					sSQLTemp=StringFunctions.Replace(sSQLTemp,"$1$",rsOrders["ProductID"].lValue,true);
					sSQLTemp=StringFunctions.Replace(sSQLTemp,"$2$",rsOrders["VariantID"].lValue,true);
					sSQLTemp=StringFunctions.Replace(sSQLTemp,"$3$",DataTypeFunctions.Str(rsOrders["Quantity"].cValue),true);
					sSQLTemp=StringFunctions.Replace(sSQLTemp,"$4$",DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),true);
					DataMethods2.glDBExecute(oClientInfo,sSQLTemp);
				}
				rsOrders.MoveNext();
			}
			rsOrders=DataMethods.grsGetDBRecordset(oClientInfo,"*","tsTempPPSReleaseCheckResult","UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),"","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			while(!rsOrders.EOF)
			{
				// The stock for each totalled product is read for the given date and stock type
				// and stored as QuantityChecked next to the demand.
				decimal cQuantity = dorrador.TalsaLor.Manufacturing.Components.Functions.gcGetProductStock(oClientInfo,(int) rsOrders["ProductID"].lValue,(int) rsOrders["VariantID"].lValue,dtStockProofDate,lStockProofType);
				DataMethods2.glDBUpdate(oClientInfo,"tsTempPPSReleaseCheckResult","QuantityChecked="+DataTypeFunctions.Str(cQuantity),"ProductID="+rsOrders["ProductID"].lValue.ToString()+" AND VariantID="+rsOrders["VariantID"].lValue.ToString()+" and UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
				rsOrders.MoveNext();
			}
			return true;
		}
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbCheckSelectedOrdersForRelease">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbCheckSelectedOrdersForRelease(ClientInfo oClientInfo)
		{
			// Relies on gbSetProofValue having filled the result table. A row fails when its stock
			// is below its demand: stock 8 against demand 10 gives −2, and the method returns
			// false.
			string sWhere = "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
			sWhere=DataTools.gsClauseAnd(sWhere,"(QuantityChecked-Quantity)<0");
			// With no result rows, nothing fails and the check returns true.
			return !DataMethods.gbDBExists(oClientInfo, "*", "tsTempPPSReleaseCheckResult", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
		}
		/* EasyModelInterface - do not delete or modify this comment
		<record task="161" function="gbReleaseSelectedOrders">
			<para>
				<arg type="ClientInfo" out="false">oClientInfo</arg>
			</para>
			<RetVal type="bool"/>
		</record>
		EasyModelInterface - do not delete or modify this comment */
		public static bool gbReleaseSelectedOrders(ClientInfo oClientInfo)
		{
			Recordset rsOrder;
			bool bError = false;
			// Only orders with a positive selected quantity are released; zero rows, including
			// ones cleared by an earlier release, are skipped.
			rsOrder = DataMethods.grsGetDBRecordset(oClientInfo,"*","tsTempPPSReleaseCheckOrders","QuantitySelected>0 AND UserInitials="+DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),"","",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			while (!rsOrder.EOF)
			{
				// Each order is set to state 3 with its selected quantity. A failure records the
				// order number in the errors and moves on to the next order. A success zeroes
				// QuantitySelected so that the order is not released again.
				if (!PPSOrderStateFunctions.gbSetOrderState(oClientInfo,rsOrder["PPSOrderID"].lValue, 3, rsOrder["QuantitySelected"].cValue,false))
				{
					bError = true;
					oClientInfo.oErrors.bAdd(DataMethods.gsGetDBValue(oClientInfo,"PPSOrderNumber","tdPPSOrders","PPSOrderID="+rsOrder["PPSOrderID"].lValue.ToString(),"",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
				}
				else DataMethods2.glDBUpdate(oClientInfo,"tsTempPPSReleaseCheckOrders","QuantitySelected=0","PPSOrderID="+rsOrder["PPSOrderID"].lValue.ToString()+" AND UserInitials="+dorrador.Sys.Data.Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser));
				rsOrder.MoveNext();
			}
			// Returns false if at least one order failed, even though the other orders were
			// released.
			return !bError;
		}
	}
	#endregion
}
