/*
 * Books one stock movement and can undo it. bSavePositionDirect normalizes the properties, opens a
 * transaction, reverses an existing booking or assigns a new PosID, writes the row and calls
 * mbBook, committing only if all of that succeeds. mbBook converts the quantity to the base unit,
 * splits it by variant, and then either creates a new lot (receipt) or takes from lots
 * oldest-first through mbRemove (issue or transfer). The nested Journal class writes lots,
 * warehouse quantities and both journal tables, and accumulates the value of the quantities taken.
 * mReverse later undoes a booking from those journal rows alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Stock.StockMovement;
using dorrador.TalsaLor.Stock.StockMovement.PublicEnums;
using dorrador.TalsaLor.Stock.StockReservation;
using dorrador.TalsaLor.Stock.StockValuation;
using dorrador.TalsaLor.Stock.StockVariants;

namespace dorrador.TalsaLor.Stock.StockMain
{
    /// <summary>
    /// Lagerbewegung (tdStockSessionPos). Gebucht wird nach den Lagerorten: nur Ziellager = Zugang (neue Lagercharge tdStockMain
    /// zum Preis je Positionseinheit), nur Quelllager = Abgang (Chargen nach FIFO), beide = Umlagerung der Chargen.
    /// Jede Buchung steht im Journal (tdStockJournalMain je Charge, tdStockJournalWarehouse je Lagerort/Variante) und wird daraus storniert.
    /// </summary>
    public class StockSessionPos
    {
        /// <summary>
        /// Every save sets PosState to processed.
        /// </summary>
        public enum wfEnumPosStates { wfStatePosUnprocessed = 0, wfStatePosProcessed = 1 }

        public DynamicObject oProperties { get; } = new DynamicObject();

        /// <summary>
        /// These fields are coerced to int before writing so the table gets integer values.
        /// </summary>
        private static readonly string[] masIntFields = { "SessionID", "ProductID", "SourceWarehouseID", "TargetWarehouseID", "MovementType", "DivisionNr", "PosState", "ReservationPosID", "StockInfoID" };

        /// <summary>Lädt die Position zu oProperties("PosID").</summary>
        public bool bLoad(ClientInfo oClientInfo)
        {
            // PosID must already be set in oProperties.
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdStockSessionPos", "PosID=@PosID", new QueryParams("PosID", oProperties.get_lProp("PosID", 0)));
            if (rs.EOF) return false;
            oProperties.gbInit(rs);
            return true;
        }

        /// <summary>Speichert und bucht die Position in die Sitzung; eine schon gebuchte Position (PosID) wird vorher storniert.</summary>
        public bool bSavePositionDirect(ClientInfo oClientInfo, int lSessionID, wfEnumStockProcessModes nMode)
        {
            var p = oProperties;
            // lSessionID 0 keeps the SessionID already in the properties.
            if (lSessionID != 0) p.set_Prop("SessionID", lSessionID);
            StockSession.gNormalize(p);
            foreach (string s in masIntFields) if (p.bPropExists(s)) p.set_Prop(s, p.get_lProp(s, 0));
            // After this, Quantity and Price always exist, defaulting to 0.
            p.set_Prop("Quantity", p.get_cProp("Quantity", 0));
            p.set_Prop("Price", p.get_cProp("Price", 0));
            if (p.bPropExists("ReferenceInfo")) p.set_Prop("ReferenceInfo", p.get_sProp("ReferenceInfo", ""));
            if (!p.bPropExists("DivisionNr")) p.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            // A missing or default movement date becomes the client's booking date.
            if (p.get_dtProp("MovementDate") == default(DateTime)) p.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
            if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo)) return false;
            int lPosID = p.get_lProp("PosID", 0);
            // A nonzero PosID without a row is treated as new and receives a fresh ID.
            bool bExists = lPosID != 0 && DataMethods.gbDBExistsPQ(oClientInfo, "PosID", "tdStockSessionPos", "PosID=@PosID", new QueryParams("PosID", lPosID));
            try
            {
                // The old booking is reversed first, so mbBook works on stock that no longer
                // contains it.
                if (bExists) mReverse(oClientInfo, lPosID);
                else p.set_Prop("PosID", lPosID = RecordID.glGetNextRecordID(oClientInfo, "tdStockSessionPos"));
                p.set_Prop("PosState", (int)wfEnumPosStates.wfStatePosProcessed);
                bool bOk = bExists ? DynamicObjectTools.gbUpdateTable(oClientInfo, p, "tdStockSessionPos", "PosID=" + lPosID, "PosID")
                                   : DynamicObjectTools.gbInsertTable(oClientInfo, p, "tdStockSessionPos", "");
                // Commits only when both the row write and the booking succeed. Anything else
                // falls through to the rollback.
                if (bOk && mbBook(oClientInfo, lPosID, nMode)) return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                // Exception messages go into the client error list, followed by a rollback.
                oClientInfo.oErrors.bAdd(ex.Message);
            }
            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            // A newly assigned PosID is reset so a retry inserts again. An existing ID is kept.
            if (!bExists) p.set_Prop("PosID", 0);
            return false;
        }

        /// <summary>Storniert die Buchung der Position und löscht sie (ohne PosID: nichts zu tun).</summary>
        public bool bRemovePositionDirect(ClientInfo oClientInfo)
        {
            int lPosID = oProperties.get_lProp("PosID", 0);
            // A position that was never saved needs no transaction and counts as removed.
            if (lPosID == 0) return true;
            if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo)) return false;
            try
            {
                // Reversal runs before the row is deleted, because mReverse reads ProductID and
                // DivisionNr from the position row.
                mReverse(oClientInfo, lPosID);
                DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockSessionPos WHERE PosID=@PosID", new QueryParams("PosID", lPosID));
                return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return false;
            }
        }

        private bool mbBook(ClientInfo oClientInfo, int lPosID, wfEnumStockProcessModes nMode)
        {
            var p = oProperties;
            int lProductID = p.get_lProp("ProductID", 0), lSource = p.get_lProp("SourceWarehouseID", 0), lTarget = p.get_lProp("TargetWarehouseID", 0);
            int lDivisionNr = p.get_lProp("DivisionNr", 0);
            decimal cQuantity = p.get_cProp("Quantity", 0);
            // A zero quantity books nothing, yet still succeeds, and the row is saved.
            if (cQuantity == 0) return true;
            if (lSource == 0 && lTarget == 0) return mbError(oClientInfo, Dictionary.gsTranslate(oClientInfo, "Kein Lagerort angegeben"));
            // With only one warehouse, a negative quantity flips direction: -5 with only a target
            // becomes an issue of 5 from that warehouse.
            if (cQuantity < 0 && (lSource == 0 || lTarget == 0)) { cQuantity = -cQuantity; int l = lSource; lSource = lTarget; lTarget = l; }
            decimal cBase = 0, cFactor = 0; string sBaseUnit = ""; int lDecimals = 0;
            // Gives the base quantity, the base unit and the factor from position unit to base
            // unit. Example: 3 boxes with a factor of 12 give cBase 36. An unknown unit stops the
            // booking with an error.
            if (!ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, p.get_sProp("Unit", ""), lProductID, ref cBase, ref sBaseUnit, ref cFactor, ref lDecimals))
                return mbError(oClientInfo, StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Einheit $1 ist beim Artikel nicht hinterlegt"), "$1", p.get_sProp("Unit", ""), true));

            // Aufteilung auf Varianten (ProductInfo, Mengen in der Positionseinheit)
            var aParts = new List<KeyValuePair<int, decimal>>();
            string sXml = p.get_sProp("ProductInfo", "");
            var oVarInfo = new VariantInfo();
            // Each nonzero variant quantity in ProductInfo is converted to the base unit with the
            // same factor, as an absolute value.
            if (sXml.Trim() != "" && oVarInfo.bSetXml(sXml, !sXml.TrimStart().StartsWith("<Params")))
                foreach (VariantInfoPos oVar in oVarInfo.VariantPositions)
                    if (oVar.cQuantity != 0) aParts.Add(new KeyValuePair<int, decimal>(oVar.lVariantID, Math.Abs(oVar.cQuantity) * cFactor));
            // Without variant parts, the whole base quantity goes to variant 0. With parts, their
            // sum replaces cBase.
            if (aParts.Count == 0) aParts.Add(new KeyValuePair<int, decimal>(0, cBase));
            else cBase = aParts.Sum(o => o.Value);

            // One Journal per booking collects the value of everything taken from lots.
            var j = new Journal(oClientInfo, lPosID, lProductID, lDivisionNr, p.get_dtProp("MovementDate"), sBaseUnit);
            var qp = new QueryParams("PosID", lPosID);
            if (lSource == 0)
            {
                // Zugang: neue Charge zum Preis je Basiseinheit (ohne Preis: Bewertungspreis)
                decimal cPrice = cFactor != 0 ? p.get_cProp("Price", 0) / cFactor : 0;
                // Without a price the valuation price is used. It is written back to the row per
                // position unit (times the factor).
                if (cPrice == 0)
                {
                    cPrice = Valuation.gcGetProductValuationPrice(oClientInfo, lProductID);
                    p.set_Prop("Price", cPrice * cFactor);
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tdStockSessionPos", "Price=@Price", "PosID=@PosID", qp.AddParamCurr("Price", cPrice * cFactor));
                }
                // A receipt creates one lot for the full base quantity and one main journal row,
                // then a warehouse quantity and a journal row for each variant part.
                int lStockMainID = j.glNewLot(cBase, cPrice);
                int lJournalMainID = j.glMain(lStockMainID, cBase, 0, cPrice);
                foreach (var o in aParts)
                {
                    j.gAddWarehouse(lStockMainID, lTarget, o.Key, o.Value);
                    j.gWarehouseRow(lJournalMainID, lTarget, o.Key, o.Value, 0);
                }
                // The valuation refresh receives the receipt's quantity and base price.
                Valuation.gRefreshAfterMovement(oClientInfo, lProductID, lDivisionNr, cBase, cPrice);
                return true;
            }
            // Shortfalls are allowed either in correction mode or when the source warehouse
            // permits negative stock.
            bool bNegative = nMode == wfEnumStockProcessModes.StockWithCorrection || new StockInfo { oClientInfo = oClientInfo, lCurrentProductID = lProductID }.bAllowNegative(lSource);
            foreach (var o in aParts)
                if (!mbRemove(oClientInfo, j, lSource, lTarget, o.Key, o.Value, bNegative)) return false;
            if (lTarget == 0)
            {
                // Abgang: Preis = Wert der entnommenen Chargen je Positionseinheit
                p.set_Prop("Price", cBase != 0 ? j.cValue / cBase * cFactor : 0);
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdStockSessionPos", "Price=@Price", "PosID=@PosID", qp.AddParamCurr("Price", p.get_cProp("Price", 0)));
                // A linked reservation is consumed by the base quantity from the source warehouse.
                if (p.get_lProp("ReservationPosID", 0) != 0) ReservationFunctions.gConsume(oClientInfo, p.get_lProp("ReservationPosID", 0), lSource, cBase);
            }
            // Issues and transfers refresh valuation with quantity and price 0.
            Valuation.gRefreshAfterMovement(oClientInfo, lProductID, lDivisionNr, 0, 0);
            return true;
        }

        /// <summary>Entnimmt cQuantity (Basiseinheit) nach FIFO aus den Chargen des Lagerorts; Fehlmenge nur, wenn der Lagerort ins Minus darf.</summary>
        private static bool mbRemove(ClientInfo oClientInfo, Journal j, int lSource, int lTarget, int lVariantID, decimal cQuantity, bool bNegative)
        {
            var qp = new QueryParams("ProductID", j.lProductID).AddParamInt("WarehouseID", lSource).AddParamInt("VariantID", lVariantID);
            // Only lots on the source warehouse with positive quantity of exactly this variant
            // qualify, ordered by ascending StockMainID. Sub-variants are not included.
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "sw.StockMainID, sw.WarehouseQuantity, sm.Price",
                "tdStockWarehouses sw INNER JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID",
                "sm.ProductID=@ProductID AND sw.WarehouseID=@WarehouseID AND sw.VariantID=@VariantID AND sw.WarehouseQuantity>0", qp, "", "sm.StockMainID");
            for (; !rs.EOF && cQuantity > 0; rs.MoveNext())
            {
                // Each lot gives at most what it holds, until the requested quantity is covered.
                decimal cTake = Math.Min(cQuantity, rs["WarehouseQuantity"].cValue);
                j.gTake(rs["StockMainID"].lValue, lSource, lTarget, lVariantID, cTake, rs["Price"].cValue);
                cQuantity -= cTake;
            }
            if (cQuantity <= 0) return true;
            if (!bNegative)
                return mbError(oClientInfo, StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Nicht genügend Bestand auf dem Lagerort (Fehlmenge $1)"), "$1", DataTypeFunctions.gsFormatNumber(cQuantity, 4), true));
            // The shortfall goes to the product's highest StockMainID (from any warehouse) at that
            // lot's price. If the product has no lot, an empty lot is created at the valuation
            // price, and the source warehouse row of that lot goes negative.
            int lStockMainID = DataMethods.glGetDBValuePQ(oClientInfo, "MAX(StockMainID)", "tdStockMain", "ProductID=@ProductID", qp, 0);
            decimal cPrice = lStockMainID != 0 ? DataMethods.gcGetDBValuePQ(oClientInfo, "Price", "tdStockMain", "StockMainID=@StockMainID", new QueryParams("StockMainID", lStockMainID), 0)
                                               : Valuation.gcGetProductValuationPrice(oClientInfo, j.lProductID, lVariantID);
            if (lStockMainID == 0) lStockMainID = j.glNewLot(0, cPrice);
            j.gTake(lStockMainID, lSource, lTarget, lVariantID, cQuantity, cPrice);
            return true;
        }

        /// <summary>Macht die Journalbuchungen der Position rückgängig und löscht leere Chargen, die sie angelegt hat.</summary>
        private static void mReverse(ClientInfo oClientInfo, int lPosID)
        {
            // Reads every warehouse journal row of the position and applies its opposite, removed
            // minus added. For a transfer of 5, the source row gives +5 and the target row gives
            // -5.
            var qp = new QueryParams("PosID", lPosID);
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "sjm.StockMainID, sjw.WarehouseID, sjw.VariantID, sjw.QuantityAdded, sjw.QuantityRemoved",
                "tdStockJournalWarehouse sjw INNER JOIN tdStockJournalMain sjm ON sjw.JournalMainID=sjm.JournalMainID", "sjm.PosID=@PosID", qp);
            int lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "ProductID", "tdStockSessionPos", "PosID=@PosID", qp, 0);
            var j = new Journal(oClientInfo, lPosID, lProductID, 0, DateTime.MinValue, "");
            for (; !rs.EOF; rs.MoveNext())
                j.gAddWarehouse(rs["StockMainID"].lValue, rs["WarehouseID"].lValue, rs["VariantID"].lValue, rs["QuantityRemoved"].cValue - rs["QuantityAdded"].cValue);
            // Corrects each lot by its net journal change for this position. A receipt lot (added
            // = cBase) returns to 0, an issue restores the taken quantity, and a transfer (added =
            // removed) leaves the lot unchanged.
            DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdStockMain SET Quantity=Quantity-(SELECT SUM(sjm.QuantityAdded-sjm.QuantityRemoved) FROM tdStockJournalMain sjm WHERE sjm.StockMainID=tdStockMain.StockMainID AND sjm.PosID=@PosID) WHERE StockMainID IN (SELECT StockMainID FROM tdStockJournalMain WHERE PosID=@PosID)", qp);
            // Warehouse journal rows are deleted before main rows, because the subquery finds them
            // through the main rows' PosID.
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockJournalWarehouse WHERE JournalMainID IN (SELECT JournalMainID FROM tdStockJournalMain WHERE PosID=@PosID)", qp);
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockJournalMain WHERE PosID=@PosID", qp);
            // Only lots created by this position (their PosID) are cleaned up. A lot is deleted
            // only when it is empty and no other warehouse row or journal row still refers to it.
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockWarehouses WHERE WarehouseQuantity=0 AND StockMainID IN (SELECT StockMainID FROM tdStockMain WHERE PosID=@PosID)", qp);
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockMain WHERE PosID=@PosID AND Quantity=0 AND NOT EXISTS (SELECT 1 FROM tdStockWarehouses sw WHERE sw.StockMainID=tdStockMain.StockMainID) AND NOT EXISTS (SELECT 1 FROM tdStockJournalMain sjm WHERE sjm.StockMainID=tdStockMain.StockMainID)", qp);
            // DivisionNr is read from the position row, which is still present at this point.
            if (lProductID != 0) Valuation.gRefreshAfterMovement(oClientInfo, lProductID, DataMethods.glGetDBValuePQ(oClientInfo, "DivisionNr", "tdStockSessionPos", "PosID=@PosID", qp, 0), 0, 0);
        }

        private static bool mbError(ClientInfo oClientInfo, string sMsg)
        {
            oClientInfo.oErrors.bAdd(sMsg);
            return false;
        }

        /// <summary>Schreibt Bestand und Journal einer Position.</summary>
        private class Journal
        {
            private readonly ClientInfo moClientInfo;
            private readonly int mlPosID, mlDivisionNr;
            private readonly DateTime mdtMovement;
            private readonly string msUnit;
            public readonly int lProductID;
            /// <summary>
            /// Sum of quantity × lot price over every gTake call, which is the value of an issue.
            /// </summary>
            public decimal cValue;

            public Journal(ClientInfo oClientInfo, int lPosID, int lProductID, int lDivisionNr, DateTime dtMovement, string sUnit)
            {
                moClientInfo = oClientInfo; mlPosID = lPosID; this.lProductID = lProductID; mlDivisionNr = lDivisionNr; mdtMovement = dtMovement; msUnit = sUnit;
            }

            public int glNewLot(decimal cQuantity, decimal cPrice)
            {
                // The lot stores PosID, so mReverse can find and delete lots this position
                // created.
                int lID = RecordID.glGetNextRecordID(moClientInfo, "tdStockMain");
                DataMethods2.glDBExecutePQ(moClientInfo, "INSERT INTO tdStockMain (StockMainID, ProductID, DivisionNr, PosID, MovementDate, Quantity, Price) VALUES (@ID, @ProductID, @DivisionNr, @PosID, @Date, @Quantity, @Price)",
                    new QueryParams("ID", lID).AddParamInt("ProductID", lProductID).AddParamInt("DivisionNr", mlDivisionNr).AddParamInt("PosID", mlPosID)
                        .AddParamDateTime("Date", mdtMovement).AddParamCurr("Quantity", cQuantity).AddParamCurr("Price", cPrice));
                return lID;
            }

            /// <summary>Ändert die Menge der Charge auf dem Lagerort (legt die Zeile an, wenn sie fehlt).</summary>
            public void gAddWarehouse(int lStockMainID, int lWarehouseID, int lVariantID, decimal cDelta)
            {
                var qp = new QueryParams("StockMainID", lStockMainID).AddParamInt("WarehouseID", lWarehouseID).AddParamInt("VariantID", lVariantID).AddParamCurr("Delta", cDelta);
                // Updates the existing lot, warehouse and variant row first. Only if no row was
                // affected is a new one inserted, with the product's base unit as WarehouseUnit.
                if (DataMethods2.glDBUpdatePQ(moClientInfo, "tdStockWarehouses", "WarehouseQuantity=WarehouseQuantity+@Delta", "StockMainID=@StockMainID AND WarehouseID=@WarehouseID AND VariantID=@VariantID", qp) == 0)
                    DataMethods2.glDBExecutePQ(moClientInfo, "INSERT INTO tdStockWarehouses (StockWarehouseID, StockMainID, WarehouseID, VariantID, WarehouseQuantity, WarehouseUnit) VALUES (@ID, @StockMainID, @WarehouseID, @VariantID, @Delta, (SELECT BaseUnit FROM tdProducts WHERE ProductID=(SELECT ProductID FROM tdStockMain WHERE StockMainID=@StockMainID)))",
                        qp.AddParamInt("ID", RecordID.glGetNextRecordID(moClientInfo, "tdStockWarehouses")));
            }

            public int glMain(int lStockMainID, decimal cAdded, decimal cRemoved, decimal cPrice)
            {
                int lID = RecordID.glGetNextRecordID(moClientInfo, "tdStockJournalMain");
                DataMethods2.glDBExecutePQ(moClientInfo, "INSERT INTO tdStockJournalMain (JournalMainID, PosID, ProductID, StockMainID, DivisionNr, MovementDate, QuantityAdded, QuantityRemoved, Price, Unit) VALUES (@ID, @PosID, @ProductID, @StockMainID, @DivisionNr, @Date, @Added, @Removed, @Price, @Unit)",
                    new QueryParams("ID", lID).AddParamInt("PosID", mlPosID).AddParamInt("ProductID", lProductID).AddParamInt("StockMainID", lStockMainID).AddParamInt("DivisionNr", mlDivisionNr)
                        .AddParamDateTime("Date", mdtMovement).AddParamCurr("Added", cAdded).AddParamCurr("Removed", cRemoved).AddParamCurr("Price", cPrice).AddParamString("Unit", msUnit));
                return lID;
            }

            public void gWarehouseRow(int lJournalMainID, int lWarehouseID, int lVariantID, decimal cAdded, decimal cRemoved)
            {
                DataMethods2.glDBExecutePQ(moClientInfo, "INSERT INTO tdStockJournalWarehouse (JournalWarehouseID, JournalMainID, WarehouseID, VariantID, QuantityAdded, QuantityRemoved, Unit) VALUES (@ID, @MainID, @WarehouseID, @VariantID, @Added, @Removed, @Unit)",
                    new QueryParams("ID", RecordID.glGetNextRecordID(moClientInfo, "tdStockJournalWarehouse")).AddParamInt("MainID", lJournalMainID).AddParamInt("WarehouseID", lWarehouseID)
                        .AddParamInt("VariantID", lVariantID).AddParamCurr("Added", cAdded).AddParamCurr("Removed", cRemoved).AddParamString("Unit", msUnit));
            }

            /// <summary>Entnahme aus einer Charge; mit Ziellager wird umgelagert (die Charge bleibt gleich groß).</summary>
            public void gTake(int lStockMainID, int lSource, int lTarget, int lVariantID, decimal cQuantity, decimal cPrice)
            {
                gAddWarehouse(lStockMainID, lSource, lVariantID, -cQuantity);
                // For a transfer the main journal row records equal added and removed amounts, so
                // the lot's net size stays unchanged. An issue records only the removal.
                int lMainID = glMain(lStockMainID, lTarget != 0 ? cQuantity : 0, cQuantity, cPrice);
                gWarehouseRow(lMainID, lSource, lVariantID, 0, cQuantity);
                if (lTarget != 0)
                {
                    gAddWarehouse(lStockMainID, lTarget, lVariantID, cQuantity);
                    gWarehouseRow(lMainID, lTarget, lVariantID, cQuantity, 0);
                }
                else
                    DataMethods2.glDBExecutePQ(moClientInfo, "UPDATE tdStockMain SET Quantity=Quantity-@Quantity WHERE StockMainID=@StockMainID",
                        new QueryParams("Quantity", cQuantity).AddParamInt("StockMainID", lStockMainID));
                // Shortfall quantities taken in mbRemove count here too, at the price chosen
                // there.
                cValue += cQuantity * cPrice;
            }
        }
    }
}
