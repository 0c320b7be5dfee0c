/*
 * Keeps support data in step with sales order saves. Before a save, orders whose type has the
 * Fincancials column set to -1 get their support time balances rebuilt from the order positions.
 * When that rebuild fails, the save is cancelled with a translated message. After a save, an order
 * carrying a SupportCaseID gets a position on that case, much like the purchase order handler.
 * Here, though, before and after events are raised on the CRMMainSalesOrderSave publisher so that
 * handlers can supply the result instead.
 */
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.CRM.Main
{
    public class EventSalesOrderSave : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            SalesOrder oSalesOrder = (SalesOrder)oParam;

            if (oSalesOrder == null)
                return;

            if (oSalesOrder.oMember.get_lProp("SupportCaseID") > 0)
                glAddSupportCaseAction(oClientInfo, oSalesOrder.lOrderID, oSalesOrder.oMember.get_sProp("OrderNumber"), oSalesOrder.oMember.get_lProp("SupportCaseID"), oSalesOrder.oMember.get_lProp("tmpOldState"));
        }

        /// <summary>
        /// Handlers receive OrderID, OrderNumber, CaseID and OldState in oParams. Setting Return to
        /// true makes the method return their Result and skip the rest. Otherwise it returns an
        /// existing position's PosID, or 0 after creating a position or when the case fails to
        /// load.
        /// </summary>
        public static int glAddSupportCaseAction(ClientInfo oClientInfo, int lOrderID, string sOrderNumber, int lCaseID, int lOldState)
        {
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("OrderID", lOrderID);
            oParams.set_Prop("OrderNumber", sOrderNumber);
            oParams.set_Prop("CaseID", lCaseID);
            oParams.set_Prop("OldState", lOldState);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "CRMMainSalesOrderSave", "AddSupportCaseAction", "", oParams);
            if (oParams.get_bProp("Return"))
            {
                return oParams.get_lProp("Result");
            }

            int lPosID = DataMethods.glGetDBValue(oClientInfo, "PosID", "tdSupportCasePos", "CaseID=" + lCaseID + " AND SalesOrderID=" + lOrderID);
            if (lPosID > 0)
                return lPosID;

            SupportCase oCase = new SupportCase();
            if (!oCase.gbLoad(oClientInfo, lCaseID))
                return 0;

            SupportCasePos oPos = new SupportCasePos();
            oPos.gbNew(oClientInfo, oCase);
            oPos.oMembers.set_Prop("PosDesc", sOrderNumber);
            oPos.oMembers.set_Prop("SalesOrderID", lOrderID);
            if (lOldState == 0)
                oPos.oMembers.set_Prop("PosType", 10011);
            else
                oPos.oMembers.set_Prop("PosType", 10012);

            SupportCasePosFunctions.gbCreatePosition(oClientInfo, oPos);

            // Once the position exists, the after event also receives the loaded case and the new
            // position, and may again supply Return and Result.
            oParams.set_Prop("Case", oCase);
            oParams.set_Prop("Pos", oPos);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "CRMMainSalesOrderSave", "AddSupportCaseAction", "", oParams);
            if (oParams.get_bProp("Return"))
            {
                return oParams.get_lProp("Result");
            }

            return 0;
        }

        /// <summary>
        /// Returns false, stopping at that position, when a balance tied to a changed position has
        /// more than one activity. Otherwise it returns true after processing every position.
        /// </summary>
        public bool NewSupportTimeBalance(ClientInfo oClientInfo, SalesOrder oSalesOrder)
        {
            bool bIncreasedBalance = false;
            Recordset rsProducts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportTimeBalanceTypes");

            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
            {
                // Abgeänderte Position
                if (oPos.oMember.get_lProp("OrderPosID") != 0)
                {
                    // For positions saved before (OrderPosID not 0), the balance created from that
                    // position and its activities are deleted. So is the activity that references
                    // the position through EntityID 3100 and RecordID, so the matching below can
                    // add them anew.
                    int lBalanceID = DataMethods.glGetDBValue(oClientInfo, "BalanceID", "tdSupportTimeBalances", "SalesOrderPosID=" + oPos.oMember.get_lProp("OrderPosID"));
                    if (lBalanceID != 0)
                    {
                        // Only a balance with at most one activity may be deleted and rebuilt.
                        if (DataMethods.glGetDBCount(oClientInfo, "tdSupportTimeBalanceActivities", "BalanceID=" + lBalanceID) > 1)
                        {
                            return false; // Änderungen an verbundenen Kontingenten wurden vorgenommen, Kontingent muss neu erstellt  werden
                        }

                        DataMethods2.glDBDelete(oClientInfo, "tdSupportTimeBalances", "BalanceID=" + lBalanceID);
                        DataMethods2.glDBDelete(oClientInfo, "tdSupportTimeBalanceActivities", "BalanceID=" + lBalanceID);
                    }

                    int lActivityID = DataMethods.glGetDBValue(oClientInfo, "ActivityID", "tdSupportTimeBalanceActivities", "EntityID=3100 AND RecordID=" + oPos.oMember.get_lProp("OrderPosID"));
                    if (lActivityID != 0)
                    {
                        DataMethods2.glDBDelete(oClientInfo, "tdSupportTimeBalanceActivities", "ActivityID=" + lActivityID);
                    }
                }

                // Neue Position
                rsProducts.MoveFirst();
                // The balance types recordset is read once and rewound for each position. Every
                // type row whose ProductID equals the position's product is applied, so one
                // product can match several types.
                while (!rsProducts.EOF)
                {
                    if (oPos.oMember.get_lProp("ProductID") == rsProducts.get_Item("ProductID").lValue)
                    {
                        int lCurrentBalanceID = DataMethods.glGetDBValue(oClientInfo, "BalanceID", "tdSupportTimeBalances", "CustomerID=" + oSalesOrder.oMember.get_lProp("CustomerID") + " AND TypeID=" + rsProducts.get_Item("TypeID").lValue);
                        // Chargeable -1 with an existing customer balance of that type: an
                        // activity is inserted directly with the type's Amount, the position's
                        // delivery date, type 6 and the position as its record. Any other match
                        // creates a new balance through SupportTimeBalance.gbNew.
                        if (rsProducts.get_Item("Chargeable").lValue == -1 && lCurrentBalanceID != 0) // Chargeable und Kontingent bereits vorhanden -> Zeiten +
                        {
                            SupportTimeBalanceActivity.gbRefresh(oClientInfo, oSalesOrder.oMember.get_lProp("CustomerID"));

                            // The activity key is taken from the record ID counter before the raw
                            // INSERT that uses it.
                            int lActivityID = RecordID.glGetNextRecordID(oClientInfo, "tdSupportTimeBalanceActivities");
                            string sAct = "INSERT INTO tdSupportTimeBalanceActivities " +
                            "(ActivityID, BalanceID, Amount, Date, " +
                            "Type, RecordID, EntityID) VALUES (" +
                            "" + lActivityID + ", " +
                            "" + lCurrentBalanceID + ", " +
                            "" + rsProducts.get_Item("Amount").cValue.gs2Sql() + ", " + DataTools.gsDateTime2Sql(oPos.oMember.get_dtProp("DeliveryDate")) + ", " +
                            "6, " + oPos.oMember.get_lProp("OrderPosID") + ", " +
                            "3100)";
                            DataMethods2.glDBExecute(oClientInfo, sAct);
                            bIncreasedBalance = false;
                        }
                        else
                        {
                            SupportTimeBalance.gbNew(oClientInfo, oSalesOrder.oMember.get_lProp("CustomerID"), rsProducts.get_Item("TypeID").lValue, oPos.oMember.get_dtProp("DeliveryDate"), oPos.oMember.get_sProp("Name1"), oPos.oMember.get_lProp("OrderPosID"));
                            bIncreasedBalance = true;
                        }
                    }
                    rsProducts.MoveNext();
                }
            }

            // bIncreasedBalance holds the outcome of the last matching type row only, so this
            // final refresh runs when that match created a new balance.
            if (bIncreasedBalance)
            {
                SupportTimeBalanceActivity.gbRefresh(oClientInfo, oSalesOrder.oMember.get_lProp("CustomerID"));
            }

            return true;
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            SalesOrder oSalesOrder = (SalesOrder)oParam;
            if (oSalesOrder == null)
                return;

            // A false result from the rebuild sets bCancel, which stops the save and returns the
            // translated message in sMsg.
            if (DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdSalesOrderTypes", "OrderType=" + oSalesOrder.oMember.get_lProp("OrderType")) == -1)
            {
                if (!NewSupportTimeBalance(oClientInfo, oSalesOrder))
                {
                    bCancel = true;
                    sMsg = Dictionary.gsTranslate(oClientInfo, "Der Beleg konnte nicht verarbeitet werden, da bereits Änderungen an einem betroffenen Zeitkontingent vorgenommen wurden.");
                }
            }
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
