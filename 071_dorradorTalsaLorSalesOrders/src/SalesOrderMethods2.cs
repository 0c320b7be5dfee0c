/*
 * Builds follow-up sales orders from existing ones and hands out order numbers. goCreateSalesOrder
 * starts a blank SalesOrder, takes the head and payments of the first source and the positions of
 * every source, then sets the order type and optional customer and recalculates. A failed load,
 * type init or customer set returns null. gsGetOrderNumber lets a before-event handler supply the
 * number; otherwise it increments the order type's LastNumber and joins it to the type's initials.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Erstellen von Folgebelegen und Belegnummern.</summary>
    public class SalesOrderMethods2
    {
        /// <summary>
        /// Neuer Beleg der Art lOrderType. Mit Quellbelegen (IDs durch ; oder , getrennt) übernimmt er den Kopf des ersten
        /// und die Positionen aller Quellen als neue Positionen (ReferenceOrderID, ReferencePosID); ohne bFullCopy entfallen
        /// erledigte Positionen (PosCompleted). lCustomer ≠ 0 setzt den Kunden. null bei Fehler.
        /// </summary>
        public static SalesOrder goCreateSalesOrder(ClientInfo oClientInfo, int lOrderType, string sSourceOrders = "", int lCustomer = 0, bool bFullCopy = false)
        {
            var oOrder = new SalesOrder();
            oOrder.gbNew(oClientInfo);
            bool bFirst = true;
            // Sources are split on ';' and ',' with empty entries dropped, so "12;,15" gives two
            // sources. Null or "" gives none, which leaves bFirst true and the order blank.
            foreach (var sSource in (sSourceOrders ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var oSource = new SalesOrder();
                // One unloadable source aborts the whole build with null, even if earlier sources
                // were already copied.
                if (!oSource.gbLoad(oClientInfo, DataTypeFunctions.glCInt(sSource))) return null;
                if (bFirst)
                {
                    // Properties the new order lacks are added. Ones it already has from gbNew
                    // keep their new value, except the five listed, which always come from the
                    // source.
                    foreach (DynamicObjectProperty p in oSource.oMember)
                        if (!oOrder.oMember.bPropExists(p.sName) || Array.IndexOf(new[] { "CurrUnit", "CurrRate", "PriceType", "Language", "DivisionNr" }, p.sName) >= 0)
                            oOrder.oMember.set_Prop(p.sName, p.vntValue);
                    // Identity, state and dates are not inherited. glSaveSalesOrder sets dates,
                    // number and state again when it writes.
                    foreach (var s in new[] { "OrderNumber", "OrderState", "ManualOrderState", "CreationDate", "ChangeDate", "OrderCompleted" }) oOrder.oMember.gbRemoveProperty(s);
                    // OrderID 0 makes glSaveSalesOrder insert a new head row instead of updating
                    // the source's row.
                    oOrder.oMember.set_Prop("OrderID", 0);
                    oOrder.oMember.set_Prop("ReferenceOrderID", oSource.lOrderID);
                    foreach (SalesOrderPayment oPay in oSource.Payments)
                    {
                        var oNew = new SalesOrderPayment();
                        oNew.oMember.gbNew(oPay.oMember);
                        oOrder.Payments.bAdd(oNew);
                    }
                    bFirst = false;
                }
                foreach (SalesOrderPos oSrcPos in oSource.Positions)
                {
                    // Without bFullCopy, positions with a nonzero PosCompleted are skipped. A
                    // source with only completed positions still gives its head if it is first,
                    // but no positions.
                    if (!bFullCopy && oSrcPos.oMember.get_lProp("PosCompleted", 0) != 0) continue;
                    var oPos = new SalesOrderPos();
                    oPos.oMember.gbNew(oSrcPos.oMember);
                    // OrderPosID 0 lets mbSavePositions assign a new ID; the source's ID survives
                    // as ReferencePosID.
                    oPos.oMember.set_Prop("OrderPosID", 0);
                    oPos.oMember.set_Prop("ReferenceOrderID", oSource.lOrderID);
                    oPos.oMember.set_Prop("ReferencePosID", oSrcPos.oMember.get_lProp("OrderPosID", 0));
                    foreach (SalesOrderPosVar oSrcVar in oSrcPos.Variants)
                    {
                        var oVar = new SalesOrderPosVar();
                        oVar.oMember.gbNew(oSrcVar.oMember);
                        // Serial numbers are added one by one into the new variant's own
                        // collection.
                        foreach (var s in oSrcVar.SerialNumbers) oVar.SerialNumbers.Add(s);
                        oPos.Variants.Add(oVar);
                    }
                    oOrder.Positions.bAdd(oPos);
                }
            }
            // The last argument is true when at least one source was copied.
            if (!oOrder.gbInitOrderType(oClientInfo, lOrderType, !bFirst)) return null;
            if (lCustomer != 0 && !SalesOrderMethods.gbSetCustomer(oClientInfo, oOrder, lCustomer)) return null;
            SalesOrderMethods.gbRecalcOrder(oClientInfo, oOrder);
            return oOrder;
        }

        /// <summary>Belegnummer: Kürzel der Belegart + nächste Nummer des Nummernkreises der Art (tdSalesOrderTypes.LastNumber).
        /// Ein Handler von SalesOrder GetOrderNumber kann sie über die Eigenschaft OrderNumber vorgeben.</summary>
        public static string gsGetOrderNumber(ClientInfo oClientInfo, SalesOrder oSalesOrder)
        {
            var oParams = new DynamicObject();
            oParams.set_Prop("Order", oSalesOrder);
            // A handler may put a non-empty OrderNumber into oParams. It is then returned as is,
            // and the counter in tdSalesOrderTypes stays unchanged.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrder", "GetOrderNumber", "", oParams);
            if (oParams.get_sProp("OrderNumber", "") != "") return oParams.get_sProp("OrderNumber", "");
            string sWhere = "OrderType=" + oSalesOrder.oMember.get_lProp("OrderType", 0);
            // The counter is raised in the database before it is read back. For example,
            // LastNumber 41 with initials "AB" yields "AB42".
            DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrderTypes", "LastNumber=LastNumber+1", sWhere);
            return DataMethods.gsGetDBValue(oClientInfo, "OrderTypeInitials", "tdSalesOrderTypes", sWhere, "")
                + DataMethods.glGetDBValue(oClientInfo, "LastNumber", "tdSalesOrderTypes", sWhere, 0);
        }
    }
}
