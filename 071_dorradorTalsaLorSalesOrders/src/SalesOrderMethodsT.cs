/*
 * Writes and deletes sales orders with all their parts inside one database transaction.
 * glSaveSalesOrder checks order type and customer, renumbers and recalculates, and raises the
 * before events. It then inserts or updates the head and rewrites positions through
 * mbSavePositions, taxes and payments. Any failed write rolls back through mlFail, which also
 * records the message. gbDeleteSalesOrder refuses finalized orders, asks the Delete before event,
 * then removes variants, positions, taxes, payments and the head. After-events are raised only
 * after commit.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Speichern und Löschen von Verkaufsbelegen in einer Transaktion.</summary>
    public class SalesOrderMethodsT
    {
        /// <summary>
        /// Common failure exit. It rolls back the open transaction only when asked, and adds a
        /// non-empty message both to the client errors and to the order's Message property. It
        /// returns 0 so callers can return it directly as the failed OrderID.
        /// </summary>
        private static int mlFail(ClientInfo oClientInfo, SalesOrder o, string sMsg, bool bRollback)
        {
            if (bRollback) oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            if (!string.IsNullOrEmpty(sMsg))
            {
                oClientInfo.oErrors.bAdd(sMsg);
                o.oMember.set_Prop("Message", sMsg);
            }
            return 0;
        }

        /// <summary>
        /// Rechnet den Beleg neu und schreibt Kopf, Positionen (mit Varianten), Steuern und Zahlungen. bFinal vergibt die
        /// Belegnummer und setzt den Status "Finalized". Ereignisse SalesOrder Save/SaveFinal (vorher, können abbrechen) und
        /// Save (nachher). Gibt die OrderID zurück, 0 bei Fehler (dann ist nichts geschrieben).
        /// </summary>
        public static int glSaveSalesOrder(ClientInfo oClientInfo, SalesOrder oSalesOrder, bool bFinal = false)
        {
            var o = oSalesOrder.oMember;
            // These checks run before any transaction is opened, so their failures pass bRollback
            // false.
            if (!DataMethods.gbDBExists(oClientInfo, "OrderType", "tdSalesOrderTypes", "OrderType=" + o.get_lProp("OrderType", 0)))
                return mlFail(oClientInfo, oSalesOrder, Dictionary.gsTranslate(oClientInfo, "Belegart nicht gefunden"), false);
            // Either a customer or a prospect is enough; only both being 0 fails.
            if (o.get_lProp("CustomerID", 0) == 0 && o.get_lProp("ProspectID", 0) == 0)
                return mlFail(oClientInfo, oSalesOrder, Dictionary.gsTranslate(oClientInfo, "Kein Kunde angegeben."), false);
            // Renumbering and recalculation come first, so the before-event handlers receive the
            // renumbered, recalculated order.
            SalesOrderMethods.gbRenumberPos(oClientInfo, oSalesOrder);
            SalesOrderMethods.gbRecalcOrder(oClientInfo, oSalesOrder);
            string sFinal = DataTypeFunctions.glCInt(bFinal).ToString(), sMsg = "";
            // A false Save event aborts with the handler's message. For final saves, so does a
            // false SaveFinal event, which is not raised at all once Save has failed.
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrder", "Save", sFinal, oSalesOrder, ref sMsg)
                || bFinal && !SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrder", "SaveFinal", "", oSalesOrder, ref sMsg))
                return mlFail(oClientInfo, oSalesOrder, sMsg, false);

            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            int lOrderID = o.get_lProp("OrderID", 0);
            // OrderID 0 means new: the order gets the next record ID and a CreationDate here, and
            // is reset to 0 on failure below.
            bool bNew = lOrderID == 0;
            if (bNew)
            {
                lOrderID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesOrders");
                o.set_Prop("OrderID", lOrderID);
                o.set_Prop("CreationDate", DateTime.Now);
            }
            o.set_Prop("ChangeDate", DateTime.Now);
            // A number is drawn only on final saves and only once, so an order that already has
            // one keeps it.
            if (bFinal && o.get_sProp("OrderNumber", "") == "") o.set_Prop("OrderNumber", SalesOrderMethods2.gsGetOrderNumber(oClientInfo, oSalesOrder));
            // A nonzero ManualOrderState overrides everything. Otherwise a final save raises the
            // state to at least Finalized but never lowers a higher one.
            if (o.get_lProp("ManualOrderState", 0) != 0) o.set_Prop("OrderState", o.get_lProp("ManualOrderState", 0));
            else if (bFinal && o.get_lProp("OrderState", 0) < (int)SalesOrderProperties.wfEnumSalesOrderState.Finalized)
                o.set_Prop("OrderState", (int)SalesOrderProperties.wfEnumSalesOrderState.Finalized);

            bool bOK = bNew ? DynamicObjectTools.gbInsertTable(oClientInfo, o, "tdSalesOrders", "")
                            : DynamicObjectTools.gbUpdateTable(oClientInfo, o, "tdSalesOrders", "OrderID=" + lOrderID, "OrderID");
            if (bOK) bOK = mbSavePositions(oClientInfo, oSalesOrder, lOrderID);
            if (bOK)
            {
                // Taxes and payments are replaced wholesale: old rows are deleted and the current
                // collections inserted. Because of bOK &&, inserts after the first failure are
                // skipped.
                DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderTaxes", "OrderID=" + lOrderID);
                foreach (SalesOrderTax oTax in oSalesOrder.Taxes)
                    bOK = bOK && DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdSalesOrderTaxes (OrderID,TaxKey,TaxRate,TaxBase,TaxValue) VALUES (" + lOrderID + "," + oTax.lTaxKey + ","
                        + DataTools.gsValue2Sql(oTax.cTaxRate) + "," + DataTools.gsValue2Sql(oTax.cTaxBase) + "," + DataTools.gsValue2Sql(oTax.cTaxValue) + ")") == 1;
                DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPayments", "OrderID=" + lOrderID);
                foreach (SalesOrderPayment oPay in oSalesOrder.Payments)
                {
                    oPay.oMember.set_Prop("OrderID", lOrderID);
                    // Every save gives each payment a fresh PaymentID, so payment IDs change from
                    // save to save.
                    oPay.oMember.set_Prop("PaymentID", RecordID.glGetNextRecordID(oClientInfo, "tdSalesOrderPayments"));
                    bOK = bOK && DynamicObjectTools.gbInsertTable(oClientInfo, oPay.oMember, "tdSalesOrderPayments", "");
                }
            }
            if (!bOK)
            {
                // A new order gets OrderID 0 back, so a retry inserts again instead of updating a
                // row the rollback removed.
                if (bNew) o.set_Prop("OrderID", 0);
                return mlFail(oClientInfo, oSalesOrder, Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern des Belegs."), true);
            }
            oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            sMsg = "";
            // The after event runs after commit and its result is ignored, so it cannot undo the
            // save.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrder", "Save", sFinal, oSalesOrder, ref sMsg);
            return lOrderID;
        }

        /// <summary>Positionen neu schreiben; gelöschte (PosDeleted) entfallen, neue erhalten eine OrderPosID.</summary>
        private static bool mbSavePositions(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lOrderID)
        {
            // All stored variants and positions of the order are deleted first. Variants go before
            // positions because they are found through the position table; the current collection
            // is then inserted anew.
            DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPosVariants", "OrderPosID IN (SELECT OrderPosID FROM tdSalesOrderPos WHERE OrderID=" + lOrderID + ")");
            DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPos", "OrderID=" + lOrderID);
            var colKeep = new System.Collections.Generic.List<SalesOrderPos>();
            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
            {
                // Positions flagged PosDeleted are not written and are dropped from the in-memory
                // collection at the end.
                if (oPos.oMember.get_lProp("PosDeleted", 0) != 0) continue;
                colKeep.Add(oPos);
                // Existing OrderPosIDs survive the delete-and-reinsert; only positions with 0 draw
                // a new ID.
                if (oPos.oMember.get_lProp("OrderPosID", 0) == 0) oPos.oMember.set_Prop("OrderPosID", RecordID.glGetNextRecordID(oClientInfo, "tdSalesOrderPos"));
                oPos.oMember.set_Prop("OrderID", lOrderID);
                // An early false leaves the collection unpruned; the caller then rolls back.
                if (!DynamicObjectTools.gbInsertTable(oClientInfo, oPos.oMember, "tdSalesOrderPos", "")) return false;
                foreach (SalesOrderPosVar oVar in oPos.Variants)
                {
                    // Serial numbers are stored as one ';'-joined string, e.g. "A1" and "B2"
                    // become "A1;B2".
                    var sSerials = string.Join(";", oVar.SerialNumbers);
                    oVar.oMember.set_Prop("OrderPosID", oPos.oMember.get_lProp("OrderPosID", 0));
                    // Variants always get a new PosVarID, unlike positions.
                    oVar.oMember.set_Prop("PosVarID", RecordID.glGetNextRecordID(oClientInfo, "tdSalesOrderPosVariants"));
                    oVar.oMember.set_Prop("SerialNumbers", sSerials);
                    if (!DynamicObjectTools.gbInsertTable(oClientInfo, oVar.oMember, "tdSalesOrderPosVariants", "")) return false;
                }
            }
            // Only after every insert succeeded is the list replaced by the kept positions.
            oSalesOrder.Positions.bClear();
            foreach (var oPos in colKeep) oSalesOrder.Positions.bAdd(oPos);
            return true;
        }

        /// <summary>Löscht einen nicht finalisierten Beleg mit allen Teilen; Ereignis SalesOrder Delete (vorher kann abbrechen).</summary>
        public static bool gbDeleteSalesOrder(ClientInfo oClientInfo, int lOrderID)
        {
            var oOrder = new SalesOrder();
            if (!oOrder.gbLoad(oClientInfo, lOrderID)) return false;
            // Deletion is blocked only when the order has a number and a state of Finalized or
            // higher. An unnumbered order can be deleted whatever its state.
            if (oOrder.oMember.get_sProp("OrderNumber", "") != "" && oOrder.oMember.get_lProp("OrderState", 0) >= (int)SalesOrderProperties.wfEnumSalesOrderState.Finalized)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ein finalisierter Beleg kann nicht gelöscht werden."));
                return false;
            }
            string sMsg = "";
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrder", "Delete", "-1", oOrder, ref sMsg))
            {
                if (!string.IsNullOrEmpty(sMsg)) oClientInfo.oErrors.bAdd(sMsg);
                return false;
            }
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            // The child deletes' row counts are not checked. Only the head delete must remove
            // exactly one row, otherwise everything is rolled back.
            DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPosVariants", "OrderPosID IN (SELECT OrderPosID FROM tdSalesOrderPos WHERE OrderID=" + lOrderID + ")");
            foreach (var sTable in new[] { "tdSalesOrderPos", "tdSalesOrderTaxes", "tdSalesOrderPayments" })
                DataMethods2.glDBDelete(oClientInfo, sTable, "OrderID=" + lOrderID);
            bool bOK = DataMethods2.glDBDelete(oClientInfo, "tdSalesOrders", "OrderID=" + lOrderID) == 1;
            if (!bOK)
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return false;
            }
            oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            // The loaded oOrder is passed to the after event although its rows are already gone.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrder", "Delete", "-1", oOrder, ref sMsg);
            return true;
        }
    }
}
