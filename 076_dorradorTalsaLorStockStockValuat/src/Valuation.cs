/*
 * Maintains the valuation prices stored per product, variant and division in tdProductStockInfo,
 * and reads them back with fallbacks. After a stock movement, gRefreshAfterMovement rewrites stock
 * and, for receipts, a moving mean purchase price on the division rows, then refreshes the
 * quantity-weighted average of stock batch prices and finally gSetValuationPrice copies the column
 * chosen by the product's RevenueBase into ValuationPrice. bSetValuation rebuilds last and average
 * purchase prices from purchase documents or stock receipts and also ends in gSetValuationPrice.
 * Missing rows are created on demand by gEnsureStockInfo, and division 0 holds the figures for all
 * divisions.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Stock.StockMain;

namespace dorrador.TalsaLor.Stock.StockValuation
{
    /// <summary>
    /// Bewertungspreise je Artikel/Variante/Filiale in tdProductStockInfo (DivisionNr 0 = alle Filialen):
    /// MeanPurchasePrice (gleitender Mittelwert der Zugänge), AverageStockPrice (Durchschnitt der Lagerchargen tdStockMain.Price),
    /// Last-/AveragePurchasePrice (Einkauf) und ValuationPrice nach der Basis Roherlösermittlung (tdProducts.RevenueBase).
    /// </summary>
    public class Valuation
    {
        /// <summary>Basis der Roherlösermittlung (tdProducts.RevenueBase).</summary>
        public enum wfEnumStockRevenueBase
        {
            /// <summary>
            /// These integers are compared with tdProducts.RevenueBase after a cast; any other
            /// stored value, including 0, reaches the default branch of gsGetValuationPriceField.
            /// </summary>
            wfBeachMEK_Product = 1,
            wfBeachEKD_Product = 2,
            wfBeachLastEK_Product = 3,
            wfBeachAverageEK_Product = 4,
            wfBeachCalcEK_Product = 5,
            wfBeachAverageManufacturing_Product = 6,
            wfBeachLastManufacturing_Product = 7,
            wfBeachCalcEK2_Product = 8
        }

        /// <summary>Spalte von tdProductStockInfo zur Basis der Roherlösermittlung; sonst ValuationPrice.</summary>
        public static string gsGetValuationPriceField(ClientInfo oClientInfo, wfEnumStockRevenueBase nRevenueBase)
        {
            // oClientInfo is not read, so the mapping is fixed. A result of "ValuationPrice" makes
            // gSetValuationPrice return without updating anything.
            switch (nRevenueBase)
            {
                case wfEnumStockRevenueBase.wfBeachMEK_Product: return "MeanPurchasePrice";
                case wfEnumStockRevenueBase.wfBeachEKD_Product: return "AverageStockPrice";
                case wfEnumStockRevenueBase.wfBeachLastEK_Product: return "LastPurchasePrice";
                case wfEnumStockRevenueBase.wfBeachAverageEK_Product: return "AveragePurchasePrice";
                case wfEnumStockRevenueBase.wfBeachCalcEK_Product: return "CalcPurchasePrice";
                case wfEnumStockRevenueBase.wfBeachAverageManufacturing_Product: return "AverageManufacturingPrice";
                case wfEnumStockRevenueBase.wfBeachLastManufacturing_Product: return "LastManufacturingPrice";
                case wfEnumStockRevenueBase.wfBeachCalcEK2_Product: return "CalcPurchasePrice2";
                default: return "ValuationPrice";
            }
        }

        /// <summary>
        /// Products with DivisionDependency read the current client's division row; all others read
        /// division row 0.
        /// </summary>
        private static int mlDivision(ClientInfo oClientInfo, int lProductID) =>
            DataMethods.gbGetDBValue(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=" + lProductID, false) ? oClientInfo.oClientProperties.lDivisionNr : 0;

        /// <summary>Bewertungspreis (Basiseinheit) der Variante, sonst des Artikels; ohne Lagerinfo tdProducts.ValuationPrice.</summary>
        public static decimal gcGetProductValuationPrice(ClientInfo oClientInfo, int lProductID, int lVariantID = 0)
        {
            var qp = new QueryParams("ProductID", lProductID).AddParamInt("DivisionNr", mlDivision(oClientInfo, lProductID)).AddParamInt("VariantID", lVariantID);
            const string sWhere = "ProductID=@ProductID AND DivisionNr=@DivisionNr AND VariantID=@VariantID";
            decimal cPrice = DataMethods.gcGetDBValuePQ(oClientInfo, "ValuationPrice", "tdProductStockInfo", sWhere, qp, 0);
            // A stored price of exactly 0 counts as missing. Example: variant 5 has 0, the product
            // row (variant 0) has 12.50, so 12.50 is returned; if that is 0 too,
            // tdProducts.ValuationPrice is used.
            if (cPrice == 0 && lVariantID != 0)
                cPrice = DataMethods.gcGetDBValuePQ(oClientInfo, "ValuationPrice", "tdProductStockInfo", sWhere, qp.AddParamInt("VariantID", 0), 0);
            if (cPrice == 0)
                cPrice = DataMethods.gcGetDBValuePQ(oClientInfo, "ValuationPrice", "tdProducts", "ProductID=@ProductID", qp, 0);
            return cPrice;
        }

        /// <summary>
        /// Neuer gleitender Mittelpreis, wenn der Preis eines Zugangs (Journalzeile lJournalWarehouseID) nachträglich von cOldPrice
        /// auf cNewPrice geändert wird: die Differenz wirkt nur auf die noch vorhandene Menge der Zugangscharge und verteilt sich
        /// auf den Bestand. 0, wenn es keinen Bestand oder keine Lagerinfo gibt.
        /// </summary>
        public static decimal gcReCalcMeanPrice(ClientInfo oClientInfo, int lJournalWarehouseID, int lDivisionNr, int lProductID, int lVariantID,
            decimal cOldQuantity, decimal cOldPrice, decimal cNewQuantity, decimal cNewPrice)
        {
            var qp = new QueryParams("JournalWarehouseID", lJournalWarehouseID).AddParamInt("ProductID", lProductID).AddParamInt("DivisionNr", lDivisionNr).AddParamInt("VariantID", lVariantID);
            // cRest is the quantity still held in the stock batch that this journal line booked
            // into, so the price change only applies to goods still in stock.
            decimal cRest = DataMethods.gcGetDBValuePQ(oClientInfo, "sm.Quantity", "tdStockJournalWarehouse sjw INNER JOIN tdStockJournalMain sjm ON sjw.JournalMainID=sjm.JournalMainID INNER JOIN tdStockMain sm ON sjm.StockMainID=sm.StockMainID",
                "sjw.JournalWarehouseID=@JournalWarehouseID", qp, 0);
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "MeanPurchasePrice", "tdProductStockInfo", "ProductID=@ProductID AND DivisionNr=@DivisionNr AND VariantID=@VariantID", qp);
            decimal cStock = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, "", lDivisionNr);
            // Returning here before any division guarantees that cNewQuantity and cStock are
            // nonzero below.
            if (rs.EOF || cStock <= 0 || cNewQuantity == 0) return 0;
            decimal cDelta = cNewQuantity * cNewPrice - cOldQuantity * cOldPrice;
            // The share of the receipt still in stock is clamped to 0..cNewQuantity. Example: 10 @
            // 4 changed to 10 @ 5 gives delta 10; with 6 left the delta becomes 10 × 6 / 10 = 6.
            cDelta = cDelta * Math.Max(0, Math.Min(cRest, cNewQuantity)) / cNewQuantity;
            // Continuing the example with stock 20 and mean 4.20: 4.20 + 6 / 20 = 4.50.
            return rs["MeanPurchasePrice"].cValue + cDelta / cStock;
        }

        /// <summary>AverageStockPrice = mit der Menge gewichteter Preis der Lagerchargen im Bestand (alle Filialzeilen).</summary>
        public static bool gbRefreshAverageStockPrice(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            var qp = new QueryParams("ProductID", lProductID).AddParamInt("VariantID", lVariantID);
            // Only batches with a positive warehouse quantity count; the variant filter is added
            // only for a nonzero variant.
            string sWhere = "sm.ProductID=@ProductID AND sw.WarehouseQuantity>0" + (lVariantID != 0 ? " AND " + StockProductInfo.gsVariantClause("sw", "@VariantID") : "");
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "SUM(sw.WarehouseQuantity*sm.Price) AS StockValue, SUM(sw.WarehouseQuantity) AS Quantity",
                "tdStockWarehouses sw INNER JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID", sWhere, qp);
            // Without positive stock the stored AverageStockPrice stays unchanged and the method
            // still reports true.
            if (rs.EOF || rs["Quantity"].cValue <= 0) return true;
            // The update has no DivisionNr filter, so every division row of the product/variant
            // gets the same value. Example: 4 @ 10 and 6 @ 15 give 130 / 10 = 13.
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductStockInfo", "AverageStockPrice=@Price", "ProductID=@ProductID AND VariantID=@VariantID",
                qp.AddParamCurr("Price", rs["StockValue"].cValue / rs["Quantity"].cValue));
            return true;
        }

        /// <summary>
        /// Setzt Last- und AveragePurchasePrice aus Einkaufsrechnungen (FromInvoice) bzw. Lagerzugängen neu
        /// (oInfo: ProductID, VariantID, DivisionNr, FromInvoice) und danach den Bewertungspreis.
        /// </summary>
        public bool bSetValuation(ClientInfo oClientInfo, DynamicObject oInfo)
        {
            int lProductID = oInfo.get_lProp("ProductID", 0), lVariantID = oInfo.get_lProp("VariantID", 0);
            var qp = new QueryParams("ProductID", lProductID);
            // Both queries sort newest first, so the first row is the latest purchase. Invoice
            // rows come from order types with Fincancials<>0; journal rows are pure receipts.
            Recordset rs = oInfo.get_bProp("FromInvoice", false)
                ? DataMethods.grsGetDBRecordsetPQ(oClientInfo, "pp.InternalTurnover AS Amount, pp.BaseQuantity AS Quantity",
                    "tdPurchaseOrderPos pp INNER JOIN tdPurchaseOrders po ON pp.OrderID=po.OrderID INNER JOIN tdPurchaseOrderTypes pt ON po.OrderType=pt.OrderType",
                    "pt.Fincancials<>0 AND pp.ProductID=@ProductID AND pp.BaseQuantity<>0", qp, "", "po.BookingDate DESC, pp.OrderPosID DESC")
                : DataMethods.grsGetDBRecordsetPQ(oClientInfo, "Price*QuantityAdded AS Amount, QuantityAdded AS Quantity", "tdStockJournalMain",
                    "ProductID=@ProductID AND QuantityAdded>0 AND QuantityRemoved=0", qp, "", "MovementDate DESC, JournalMainID DESC");
            if (rs.EOF) return true;
            // The first row's quantity is nonzero under both WHERE clauses, so this division is
            // safe. Example: rows 10 for 2 and 30 for 5 give last 5 and average 40 / 7 ≈ 5.71.
            decimal cLast = rs["Amount"].cValue / rs["Quantity"].cValue, cAmount = 0, cQuantity = 0;
            for (; !rs.EOF; rs.MoveNext()) { cAmount += rs["Amount"].cValue; cQuantity += rs["Quantity"].cValue; }
            // Division 0 is always written; when DivisionNr is 0 or missing, row 0 is simply
            // written twice.
            foreach (int lDivisionNr in new[] { 0, oInfo.get_lProp("DivisionNr", 0) })
            {
                gEnsureStockInfo(oClientInfo, lProductID, lVariantID, lDivisionNr);
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductStockInfo", "LastPurchasePrice=@Last, AveragePurchasePrice=@Average",
                    "ProductID=@ProductID AND VariantID=@VariantID AND DivisionNr=@DivisionNr",
                    new QueryParams("ProductID", lProductID).AddParamInt("VariantID", lVariantID).AddParamInt("DivisionNr", lDivisionNr)
                        .AddParamCurr("Last", cLast).AddParamCurr("Average", cQuantity != 0 ? cAmount / cQuantity : 0));
            }
            // Runs after both rows are written so that a RevenueBase of last or average purchase
            // price picks up the new values.
            gSetValuationPrice(oClientInfo, lProductID, lVariantID);
            return true;
        }

        /// <summary>Legt die Lagerinfo-Zeile an, wenn sie fehlt.</summary>
        internal static void gEnsureStockInfo(ClientInfo oClientInfo, int lProductID, int lVariantID, int lDivisionNr)
        {
            var qp = new QueryParams("ProductID", lProductID).AddParamInt("VariantID", lVariantID).AddParamInt("DivisionNr", lDivisionNr);
            // Only the key columns are inserted; all price and stock columns take the table
            // defaults.
            if (!DataMethods.gbDBExistsPQ(oClientInfo, "ProductID", "tdProductStockInfo", "ProductID=@ProductID AND VariantID=@VariantID AND DivisionNr=@DivisionNr", qp))
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdProductStockInfo (ProductID, VariantID, DivisionNr) VALUES (@ProductID, @VariantID, @DivisionNr)", qp);
        }

        /// <summary>ValuationPrice folgt dem Preisfeld der Basis Roherlösermittlung des Artikels (auch tdProducts.ValuationPrice).</summary>
        internal static void gSetValuationPrice(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            var qp = new QueryParams("ProductID", lProductID).AddParamInt("VariantID", lVariantID);
            // RevenueBase is read from the product, so variant rows follow the product's setting.
            string sField = gsGetValuationPriceField(oClientInfo, (wfEnumStockRevenueBase)DataMethods.glGetDBValuePQ(oClientInfo, "RevenueBase", "tdProducts", "ProductID=@ProductID", qp, 0));
            if (sField == "ValuationPrice") return;
            // Only rows where the source column is nonzero are copied, so an unset price field
            // leaves the existing ValuationPrice in place; all divisions are updated at once.
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductStockInfo", "ValuationPrice=" + sField, "ProductID=@ProductID AND VariantID=@VariantID AND " + sField + "<>0", qp);
            // For the base product, tdProducts.ValuationPrice mirrors the division-0 row, and only
            // when that row exists, so the subquery never yields null.
            if (lVariantID == 0)
                DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdProducts SET ValuationPrice=(SELECT psi.ValuationPrice FROM tdProductStockInfo psi WHERE psi.ProductID=@ProductID AND psi.VariantID=0 AND psi.DivisionNr=0) WHERE ProductID=@ProductID AND EXISTS (SELECT 1 FROM tdProductStockInfo psi WHERE psi.ProductID=@ProductID AND psi.VariantID=0 AND psi.DivisionNr=0)", qp);
        }

        /// <summary>
        /// Nach einer Lagerbewegung: Bestand der Lagerinfo (alle Filialen und lDivisionNr) neu, bei einem Zugang (cQuantity &gt; 0)
        /// gleitender Mittelpreis und letzter Einkaufspreis (cPrice je Basiseinheit), dann Lager-Durchschnittspreis und Bewertungspreis.
        /// </summary>
        internal static void gRefreshAfterMovement(ClientInfo oClientInfo, int lProductID, int lDivisionNr, decimal cQuantity, decimal cPrice)
        {
            // Division 0 is always refreshed, and the movement's division is added only when it is
            // positive.
            foreach (int lDiv in lDivisionNr > 0 ? new[] { 0, lDivisionNr } : new[] { 0 })
            {
                gEnsureStockInfo(oClientInfo, lProductID, 0, lDiv);
                var qp = new QueryParams("ProductID", lProductID).AddParamInt("DivisionNr", lDiv);
                const string sWhere = "ProductID=@ProductID AND VariantID=0 AND DivisionNr=@DivisionNr";
                // The stock read here already includes the movement, so the stock before the
                // receipt is cStock minus cQuantity.
                decimal cStock = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, 0, "", lDiv);
                qp.AddParamCurr("Stock", cStock);
                if (cQuantity > 0)
                {
                    decimal cMean = DataMethods.gcGetDBValuePQ(oClientInfo, "MeanPurchasePrice", "tdProductStockInfo", sWhere, qp, 0);
                    decimal cOld = cStock - cQuantity;
                    // Example: stock after the receipt 15, receipt 5 @ 8, old mean 6, old stock 10
                    // gives (60 + 40) / 15 ≈ 6.67. With no stock before the receipt, the mean
                    // restarts at the receipt price.
                    cMean = cOld <= 0 ? cPrice : (cMean * cOld + cPrice * cQuantity) / cStock;
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductStockInfo", "Stock=@Stock, MeanPurchasePrice=@Mean, LastPurchasePrice=@Price", sWhere,
                        qp.AddParamCurr("Mean", cMean).AddParamCurr("Price", cPrice));
                }
                else
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductStockInfo", "Stock=@Stock", sWhere, qp);
            }
            // Both follow-up steps run once after the loop and always for variant 0, because this
            // method only handles the product row.
            gbRefreshAverageStockPrice(oClientInfo, lProductID, 0);
            gSetValuationPrice(oClientInfo, lProductID, 0);
        }
    }
}
