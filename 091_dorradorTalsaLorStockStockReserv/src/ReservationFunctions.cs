/*
 * Assigns warehouse stock to reservation positions, books withdrawals against those assignments
 * and reports assigned and reserved quantities. gbAssignReservation reads a position's product and
 * open quantity and splits that quantity over variants. For each variant that still has stock, it
 * inserts one row into tdStockReservationPosAssignments and one into
 * tdStockReservationAssignStocks. gConsume later raises QuantityRemoved on those stock rows. The
 * query methods sum BaseQuantity minus QuantityRemoved. msAssigned is the join that every
 * assignment query starts from. msFilter and mqp are built as a pair, so each @name that msFilter
 * writes must also be added by mqp.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockVariants;

namespace dorrador.TalsaLor.Stock.StockReservation
{
    /// <summary>
    /// Reservierungen (tdStockReservations/-Positions, BaseQuantity in der Basiseinheit) und ihre Zuordnung zu Lagerbestand:
    /// tdStockReservationPosAssignments je Zuordnung, tdStockReservationAssignStocks mit Lagerort, Variante, BaseQuantity und
    /// der schon entnommenen Menge QuantityRemoved. Zugeordnet = BaseQuantity - QuantityRemoved.
    /// </summary>
    public static class ReservationFunctions
    {
        /// <summary>
        /// Aliases sa and pa are fixed here, and callers extend this join, so any added table must
        /// keep using these aliases in its ON and WHERE text.
        /// </summary>
        private const string msAssigned = "tdStockReservationAssignStocks sa INNER JOIN tdStockReservationPosAssignments pa ON sa.ReservationPosAssignID=pa.ReservationPosAssignID";

        /// <summary>
        /// Ordnet der Reservierungsposition Bestand des Lagerorts zu (Varianten aus sVariantInfo, sonst lMainVariantID), höchstens die offene
        /// Menge (und cQuantity, wenn &gt; 0). bReplace: bisherige Zuordnungen vorher löschen; bFreeStockOnly: nur Bestand, der keiner
        /// anderen Reservierung zugeordnet ist.
        /// </summary>
        public static bool gbAssignReservation(ClientInfo oClientInfo, int lReservationPosID, int lWarehouseID, int lMainVariantID, string sVariantInfo,
            decimal cQuantity = 0, bool bReplace = true, bool bFreeStockOnly = true)
        {
            // The old assignments must be deleted before the open quantity is read; otherwise they
            // would still reduce it.
            if (bReplace && !gbDeleteAllAssignments(oClientInfo, lReservationPosID)) return false;
            var qp = new QueryParams("ReservationPosID", lReservationPosID);
            int lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "ProductID", "tdStockReservationPositions", "ReservationPosID=@ReservationPosID", qp, 0);
            // Open quantity is the position's BaseQuantity minus what its assignments still hold,
            // so removed stock no longer counts. Example: BaseQuantity 10 and one stock row with
            // BaseQuantity 6 and QuantityRemoved 2 give 10 - 4 = 6.
            decimal cOpen = DataMethods.gcGetDBValuePQ(oClientInfo, "BaseQuantity", "tdStockReservationPositions", "ReservationPosID=@ReservationPosID", qp, 0)
                - DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(sa.BaseQuantity-sa.QuantityRemoved)", msAssigned, "pa.ReservationPosID=@ReservationPosID", qp, 0);
            // A cQuantity of 0 or less means no cap. Example: open 6 and cQuantity 4 give 4.
            if (cQuantity > 0) cOpen = Math.Min(cOpen, cQuantity);
            // A missing position reads as product 0 and therefore also returns true without
            // inserting anything.
            if (cOpen <= 0 || lProductID == 0) return true;

            var aParts = new List<KeyValuePair<int, decimal>>();
            var oVarInfo = new VariantInfo();
            // Only variant positions with a positive quantity become parts. If the text is empty,
            // does not parse or yields no such position, the whole open quantity goes to
            // lMainVariantID below.
            if (!string.IsNullOrEmpty(sVariantInfo) && oVarInfo.bSetXml(sVariantInfo, !sVariantInfo.TrimStart().StartsWith("<Params")))
                foreach (VariantInfoPos oVar in oVarInfo.VariantPositions)
                    if (oVar.cQuantity > 0) aParts.Add(new KeyValuePair<int, decimal>(oVar.lVariantID, oVar.cQuantity));
            if (aParts.Count == 0) aParts.Add(new KeyValuePair<int, decimal>(lMainVariantID, cOpen));

            foreach (var o in aParts)
            {
                // Parts are served in list order, so once the open quantity is covered, the later
                // variants get nothing.
                if (cOpen <= 0) break;
                decimal cFree = StockProductInfo.gcGetWarehouseStock(oClientInfo, lProductID, o.Key, lWarehouseID);
                // Subtracts stock already assigned to any position of the same product, warehouse
                // and variant. When bReplace is false, this includes this position's own remaining
                // assignments.
                if (bFreeStockOnly)
                    cFree -= DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(sa.BaseQuantity-sa.QuantityRemoved)", msAssigned + " INNER JOIN tdStockReservationPositions rp ON pa.ReservationPosID=rp.ReservationPosID",
                        "rp.ProductID=@ProductID AND sa.WarehouseID=@WarehouseID AND sa.VariantID=@VariantID",
                        new QueryParams("ProductID", lProductID).AddParamInt("WarehouseID", lWarehouseID).AddParamInt("VariantID", o.Key), 0);
                // Example: part 5, open 6 and free 3 give 3. cOpen then drops to 3 for the next
                // part.
                decimal cTake = Math.Min(Math.Min(o.Value, cOpen), cFree);
                // Zero or negative free stock skips the variant without inserting rows.
                if (cTake <= 0) continue;
                int lAssignID = RecordID.glGetNextRecordID(oClientInfo, "tdStockReservationPosAssignments");
                var qpIns = new QueryParams("AssignID", lAssignID).AddParamInt("ReservationPosID", lReservationPosID).AddParamInt("WarehouseID", lWarehouseID)
                    .AddParamInt("VariantID", o.Key).AddParamCurr("Quantity", cTake).AddParamDateTime("Date", DateTime.Now)
                    .AddParamInt("StockID", RecordID.glGetNextRecordID(oClientInfo, "tdStockReservationAssignStocks"));
                // The assignment row is inserted first because the stock row refers to its
                // ReservationPosAssignID. Both inserts share qpIns, and each statement uses only
                // its own parameter names.
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdStockReservationPosAssignments (ReservationPosAssignID, ReservationPosID, AssignDate) VALUES (@AssignID, @ReservationPosID, @Date)", qpIns);
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdStockReservationAssignStocks (AssignStockID, ReservationPosAssignID, WarehouseID, VariantID, BaseQuantity, QuantityRemoved) VALUES (@StockID, @AssignID, @WarehouseID, @VariantID, @Quantity, 0)", qpIns);
                cOpen -= cTake;
            }
            // Also true when free stock covered only part, or none, of the open quantity.
            return true;
        }

        /// <summary>Löscht alle Bestandszuordnungen der Reservierungsposition.</summary>
        public static bool gbDeleteAllAssignments(ClientInfo oClientInfo, int lReservationPosID)
        {
            var qp = new QueryParams("ReservationPosID", lReservationPosID);
            // Stock rows go first because their only link to the position is through the
            // assignment rows deleted next.
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockReservationAssignStocks WHERE ReservationPosAssignID IN (SELECT ReservationPosAssignID FROM tdStockReservationPosAssignments WHERE ReservationPosID=@ReservationPosID)", qp);
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockReservationPosAssignments WHERE ReservationPosID=@ReservationPosID", qp);
            return true;
        }

        /// <summary>Zugeordnete (noch nicht entnommene) Menge je Variante als Varianten-XML (&lt;Configs&gt;).</summary>
        public static string gsXMLGetVariantInfo(ClientInfo oClientInfo, int lReservationPosID)
        {
            var oVarInfo = new VariantInfo();
            // Grouped by VariantID, so each variant gives one position with its summed remaining
            // quantity; variants whose stock is fully removed are dropped by the check below.
            for (Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "sa.VariantID, SUM(sa.BaseQuantity-sa.QuantityRemoved) AS Quantity", msAssigned,
                     "pa.ReservationPosID=@ReservationPosID", new QueryParams("ReservationPosID", lReservationPosID), "sa.VariantID", "sa.VariantID"); !rs.EOF; rs.MoveNext())
                if (rs["Quantity"].cValue > 0) oVarInfo.VariantPositions.Add(new VariantInfoPos { lVariantID = rs["VariantID"].lValue, cQuantity = rs["Quantity"].cValue });
            // Returns an empty string, not an empty XML document, when nothing remains assigned.
            return oVarInfo.VariantPositions.Count() == 0 ? "" : oVarInfo.sXML(true);
        }

        private static string msFilter(int lVariantID, int lEntityID, bool bAllDivisions, string sVariantField) =>
            "rp.ProductID=@ProductID" + (lVariantID != 0 ? " AND " + StockProductInfo.gsVariantClause(sVariantField, "@VariantID") : "")
            + (lEntityID != 0 ? " AND rp.RelReferenceEntityID=@EntityID AND rp.RelReferenceID=@RecordID" : "")
            + (bAllDivisions ? "" : " AND r.DivisionNr=@DivisionNr");

        /// <summary>
        /// All five parameters are always added, even those the filter leaves out, so one set fits
        /// every filter msFilter can build.
        /// </summary>
        private static QueryParams mqp(ClientInfo oClientInfo, int lProductID, int lVariantID, int lEntityID, int lRecordID) =>
            new QueryParams("ProductID", lProductID).AddParamInt("VariantID", lVariantID).AddParamInt("EntityID", lEntityID).AddParamInt("RecordID", lRecordID)
                .AddParamInt("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);

        /// <summary>Zugeordnete Menge eines Artikels (lEntityID/lRecordID: nur Reservierungen dieses Belegs; bWithoutLocked: ohne nicht disponierbare Lagerorte).</summary>
        public static decimal gcAssignedQuantity(ClientInfo oClientInfo, int lProductID, int lVariantID, int lEntityID, int lRecordID, bool bWithoutLocked, bool bAllDivisions)
        {
            // The extra clause needs the join to tdWarehouses under alias w, which the FROM text
            // below adds.
            string sWhere = msFilter(lVariantID, lEntityID, bAllDivisions, "sa") + (bWithoutLocked ? " AND w.NoDispo=0" : "");
            return DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(sa.BaseQuantity-sa.QuantityRemoved)",
                msAssigned + " INNER JOIN tdStockReservationPositions rp ON pa.ReservationPosID=rp.ReservationPosID INNER JOIN tdStockReservations r ON rp.ReservationID=r.ReservationID INNER JOIN tdWarehouses w ON sa.WarehouseID=w.WarehouseID",
                sWhere, mqp(oClientInfo, lProductID, lVariantID, lEntityID, lRecordID), 0);
        }

        /// <summary>Reservierte Menge eines Artikels (mit Variante: aus tdStockReservationPositionVariants), ohne schon Entnommenes.</summary>
        public static decimal gcReservationQuantity(ClientInfo oClientInfo, int lProductID, int lVariantID, int lEntityID, int lRecordID, bool bAllDivisions)
        {
            var qp = mqp(oClientInfo, lProductID, lVariantID, lEntityID, lRecordID);
            string sTables = "tdStockReservationPositions rp INNER JOIN tdStockReservations r ON rp.ReservationID=r.ReservationID";
            // msFilter gets variant 0 in both branches. With a variant, the match is made through
            // rpv.MainVariantID instead of the variant clause.
            decimal cReserved = lVariantID == 0
                ? DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(rp.BaseQuantity)", sTables, msFilter(0, lEntityID, bAllDivisions, ""), qp, 0)
                : DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(rpv.BaseQuantity)", sTables + " INNER JOIN tdStockReservationPositionVariants rpv ON rp.ReservationPosID=rpv.ReservationPosID",
                    msFilter(0, lEntityID, bAllDivisions, "") + " AND rpv.MainVariantID=@VariantID", qp, 0);
            // Removed quantity is filtered by variant through field sa. Example: reserved 10 and
            // removed 3 give 7. Reserved quantity that was never assigned stays in the result.
            return cReserved - DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(sa.QuantityRemoved)",
                msAssigned + " INNER JOIN tdStockReservationPositions rp ON pa.ReservationPosID=rp.ReservationPosID INNER JOIN tdStockReservations r ON rp.ReservationID=r.ReservationID",
                msFilter(lVariantID, lEntityID, bAllDivisions, "sa"), qp, 0);
        }

        /// <summary>Bucht eine Entnahme vom Lagerort auf die Zuordnungen der Reservierungsposition (QuantityRemoved).</summary>
        internal static void gConsume(ClientInfo oClientInfo, int lReservationPosID, int lWarehouseID, decimal cQuantity)
        {
            // Only this warehouse's rows with open quantity are read, in AssignStockID order. The
            // loop ends when the rows run out or cQuantity is used up.
            for (Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "sa.AssignStockID, sa.BaseQuantity-sa.QuantityRemoved AS OpenQuantity", msAssigned,
                     "pa.ReservationPosID=@ReservationPosID AND sa.WarehouseID=@WarehouseID AND sa.BaseQuantity>sa.QuantityRemoved",
                     new QueryParams("ReservationPosID", lReservationPosID).AddParamInt("WarehouseID", lWarehouseID), "", "sa.AssignStockID"); !rs.EOF && cQuantity > 0; rs.MoveNext())
            {
                // Example: withdrawing 5 over rows with open 3 and 4 books 3 on the first and 2 on
                // the second. Any amount beyond the total open quantity is not booked.
                decimal cTake = Math.Min(cQuantity, rs["OpenQuantity"].cValue);
                DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdStockReservationAssignStocks SET QuantityRemoved=QuantityRemoved+@Quantity WHERE AssignStockID=@ID",
                    new QueryParams("Quantity", cTake).AddParamInt("ID", rs["AssignStockID"].lValue));
                cQuantity -= cTake;
            }
        }
    }
}
