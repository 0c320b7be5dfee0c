/*
 * Confirms the current user's pending stock-removal entries for one production order as a server
 * process, with the order ID passed in sParams. bGetItemList returns the IDs of the user's
 * temporary confirmation rows, bOpenBatch loads the order into the batch parameters, and
 * bProcessItem books each row and then deletes it. A journal ID is carried between items through
 * the session cache and the client value named by mJournal. bOpenServerProcess clears that value
 * first, and bCloseServerProcess uses it to record the journal's order state and flag the order.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.ProductUnits;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
	/// <summary>
	/// Prozessklasse: Bestätigt Abgangseinträge aus temporärer Tabelle.
	/// </summary>
	public class ProcessConfirmStockEntries : dorrador.Sys.Main.IServerProcess
	{
		/// <summary>
		/// Key of the per-client value that holds the journal ID from the first booking until the
		/// process closes.
		/// </summary>
		private const string mJournal = "ProcessConfirmStockEntries_CurrentJournal";

		public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
		{
			// Clearing here keeps a journal left from an earlier run from being reused or recorded
			// again at close.
			ClientValues.gbClearClientValue(oClientInfo, mJournal);
			return true;
		}

		public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
		{
			int lPPSOrderID = DataTypeFunctions.glCInt(sParams);
			string sFields = "t.TempPPSConfirmStockID";
			String sTables = "tsTempPPSConfirmStock AS t INNER JOIN tdPPSOrderPositions AS p ON t.PPSOrderPosID=p.PPSOrderPosID";
			// Only the current user's rows for this order are listed, and rows whose position has
			// a parent of component type 2 are excluded.
			String sCondition = "(NOT EXISTS (SELECT 1 FROM tdPPSOrderPositions WHERE (ComponentPosTypeID = 2) AND (PPSOrderPosID = p.ParentPosID))) AND t.UserInitials=@User AND t.PPSOrderID=@PPSOrderID";
			QueryParams oParams = new QueryParams("User", oClientInfo.oClientProperties.sCurrentUser);
			oParams.AddParamInt("PPSOrderID", lPPSOrderID);
			FastRecordset rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, sFields, sTables, sCondition,
				oParams, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// With no rows, sItemList is left as passed in and the method still returns true.
			if (!rs.EOF)
			{
				StringBuilder itemList = new StringBuilder();
				while (!rs.EOF)
				{
					itemList.Append(rs[0].sValue);
					itemList.Append(";");
					rs.MoveNext();
				}
				// Drops the trailing separator, so rows 7 and 9 give "7;9".
				sItemList = itemList.Remove(itemList.Length - 1, 1).ToString();
			}

			return true;
		}

		public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			int iPPSOrderID = DataTypeFunctions.glCInt(sParams);

			PPSOrder oOrder = new PPSOrder();
			if (!oOrder.bLoad(oClientInfo, iPPSOrderID))
			{
				return false;
			}

			oParams.set_Prop("PPSOrder", oOrder);

			return true;
		}

		public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams) { return true; }

		public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
		{
			// Relies on bOpenBatch having stored the loaded order under "PPSOrder".
			PPSOrder oOrder = (PPSOrder)oParams.get_oProp("PPSOrder", null);
			int iTmpID = DataTypeFunctions.glCInt(sItemID);

			QueryParams oParamsDel = new QueryParams("TempPPSConfirmStockID", iTmpID);
			oParamsDel.AddParamString("User", oClientInfo.oClientProperties.sCurrentUser);
			Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tsTempPPSConfirmStock", "UserInitials=@User AND TempPPSConfirmStockID=@TempPPSConfirmStockID", oParamsDel, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// If the row is gone or belongs to another user, the item is skipped and still counts
			// as success.
			if (!rs.EOF)
			{

				int lPosID = rs["PPSOrderPosID"].lValue;
				PPSOrderPos oPos = new PPSOrderPos();

				if (!oPos.bLoad(oClientInfo, lPosID, true))
				{
					return false;
				}

				int iPPSOrderID = oPos.oMember.get_lProp("PPSOrderID", 0);

				// get or create client journal and write in session cache
				int iJournal = 0;
				// The session cache is checked first. On a miss, a journal ID kept in the client
				// value is copied back into the cache, so bookings for this order continue in the
				// same journal.
				int iOldClientValue = oClientInfo.oSessionCache.glGetValue("PPS", "CurrentJournal_" + iPPSOrderID.ToString(), "JournalID", 0);
				if (iOldClientValue == 0)
				{
					iOldClientValue = ClientValues.glGetClientValue(oClientInfo, mJournal, 0);

					if (iOldClientValue != 0)
						oClientInfo.oSessionCache.gbSetValue("PPS", "CurrentJournal_" + iPPSOrderID.ToString(), "JournalID", iOldClientValue);
				}
				// confirm entry
				if (rs["IsReplacement"].bValue || oPos.oMember.get_bProp("IsAddPosition", false))
				{
					// ersatzteile und zusatzpostionen buchen
					if (!PPSOrderConfirmFunctions.gbSubmitPPSOrderConfirmEntries(oClientInfo, iPPSOrderID, lPosID)) return false;
				}
				else
				{
					// produktive positionen
					PPSOrderPositions oColl = new PPSOrderPositions();
					oColl.bAdd(oPos, -1);

					// quantity
					decimal dQuantity = rs["Quantity"].cValue;
					// A zero quantity is passed on without conversion.
					if (dQuantity != 0)
					{
						// convert into pos unit
						ProductUnit.gbConvertUnitToUnit(oClientInfo,
							dQuantity,
							rs["Unit"].sValue,
							rs["ProductID"].lValue,
							ref dQuantity,
							oPos.oMember.get_sProp("BaseUnit", ""),
							oPos.oMember.get_sProp("PosUnit", ""));

						// convert factor in basecomponentquantity between posunit and baseunit
						decimal dBaseComponentQuantity = oPos.oMember.get_cProp("BaseComponentQuantity", 0);
						// Example: 12 in the position unit with a BaseComponentQuantity of 4 gives
						// 3, while a factor of 0 leaves the value unchanged.
						if (dBaseComponentQuantity != 0) dQuantity /= dBaseComponentQuantity;
					}
					// Sets state 4 for this single position with the converted quantity.
					if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientInfo, oOrder, oColl, 4, dQuantity, false, false))
					{
						return false;
					}
				}
				// write into client value
				if (iOldClientValue == 0 && iJournal == 0)
				{
					// When no journal was known before this item, any journal the booking left in
					// the session cache is saved to the client value, so later items and
					// bCloseServerProcess find it. At this point iJournal is 0 on every path.
					iJournal = oClientInfo.oSessionCache.glGetValue("PPS", "CurrentJournal_" + iPPSOrderID.ToString(), "JournalID", 0);

					if (iJournal != 0)
						ClientValues.gbSetClientValue(oClientInfo, mJournal, iJournal);
				}

				// remove entry
				oParamsDel.AddParamInt("TempPPSConfirmStockID", iTmpID);
				// The temporary row is deleted only after the booking succeeded, because any
				// earlier return of false leaves it in place.
				DataMethods2.glDBDeletePQ(oClientInfo, "tsTempPPSConfirmStock", "UserInitials=@User AND TempPPSConfirmStockID=@TempPPSConfirmStockID", oParamsDel);
			}
			return true;
		}

		public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
		{
			// A zero journal ID means no booking recorded one, so close does nothing.
			int iJournalID = ClientValues.glGetClientValue(oClientInfo, mJournal, 0);
			if (iJournalID != 0)
			{
				int iPPSOrderID = DataTypeFunctions.glCInt(sParams);

				ClientValues.gbClearClientValue(oClientInfo, mJournal);
				// A state row with State4 = -1 is inserted only if the journal has none yet, and
				// this runs whether or not bCancel is set.
				if (!DataMethods.gbDBExists(oClientInfo, "1", "tdPPSJournalOrderStates", "PPSJournalID=" + iJournalID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
				{
					DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdPPSJournalOrderStates(PPSJournalID,PPSOrderID,State4,ChangeUser,ChangeDate)" +
						"VALUES(" + iJournalID.ToString() + "," + iPPSOrderID.ToString() + ",-1," +
						oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," + System.DateTime.Now.gs2Sql(true) + ")");
				}
				// Marks the order from sParams with IsManualRemoving = -1 once a journal was used.
				DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrders", "IsManualRemoving=-1", "PPSOrderID=" + iPPSOrderID.ToString());
			}
			return true;
		}
	}
}
