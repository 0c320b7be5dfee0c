/*
 * Computes stock quantities by summing lot quantities per warehouse (tdStockWarehouses joined with
 * lots and warehouses), filtered by product and optionally by variant with its sub-variants, by
 * warehouse, by division, or by non-dispositive warehouses. mcSum builds the shared query, and
 * mcToUnit converts the base-unit total to a requested unit. Available stock also subtracts
 * planning quantities from tdProductPlanning. Two further methods report whether a product has
 * variant, charge or serial-number dimensions.
 */
using System;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Base.ProductUnits;

namespace dorrador.TalsaLor.Stock.StockMain
{
    /// <summary>
    /// Bestände aus den Lagerchargen: tdStockMain (Charge je Zugang: ProductID, Quantity, Price) und tdStockWarehouses
    /// (Menge der Charge je Lagerort und Variante, WarehouseQuantity in der Basiseinheit).
    /// </summary>
    public static class StockProductInfo
    {
        /// <summary>
        /// tdWarehouses is always joined so that filters on alias w (NoDispo, the division clause)
        /// resolve in every query built on it.
        /// </summary>
        private const string msTables = "tdStockWarehouses sw INNER JOIN tdStockMain sm ON sw.StockMainID=sm.StockMainID INNER JOIN tdWarehouses w ON sw.WarehouseID=w.WarehouseID";

        /// <summary>Variante oder deren Untervarianten (tdProductVariants.MainVariantID).</summary>
        internal static string gsVariantClause(string sAlias, string sParam) =>
            "(" + sAlias + ".VariantID=" + sParam + " OR " + sAlias + ".VariantID IN (SELECT VariantID FROM tdProductVariants WHERE MainVariantID=" + sParam + "))";

        /// <summary>Lagerorte der Filiale (über den obersten Lagerort, tdWarehouseDivisions).</summary>
        private const string msDivisionClause = "EXISTS (SELECT 1 FROM tdWarehouseDivisions wd WHERE wd.WarehouseID=ISNULL(w.MainParentID,w.WarehouseID) AND wd.DivisionID=@DivisionNr)";

        /// <summary>
        /// Adds ProductID and VariantID to the caller's parameter set, which already holds the
        /// filter's own parameters. Variant 0 means all variants. With no matching rows the sum
        /// defaults to 0.
        /// </summary>
        private static decimal mcSum(ClientInfo oClientInfo, int lProductID, int lVariantID, string sWhere, QueryParams qp)
        {
            qp.AddParamInt("ProductID", lProductID).AddParamInt("VariantID", lVariantID);
            sWhere = "sm.ProductID=@ProductID" + (lVariantID != 0 ? " AND " + gsVariantClause("sw", "@VariantID") : "") + (sWhere == "" ? "" : " AND " + sWhere);
            return DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(sw.WarehouseQuantity)", msTables, sWhere, qp, 0);
        }

        /// <summary>
        /// An empty unit returns the base-unit quantity unchanged. Otherwise the converted value
        /// replaces cQuantity through the ref argument.
        /// </summary>
        private static decimal mcToUnit(ClientInfo oClientInfo, int lProductID, string sUnit, decimal cQuantity)
        {
            if (!string.IsNullOrEmpty(sUnit)) ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantity, sUnit, lProductID, ref cQuantity);
            return cQuantity;
        }

        /// <summary>Lagerbestand des Artikels (Variante), in sUnit (leer: Basiseinheit); lDivisionNr &gt; 0: nur Lagerorte der Filiale.</summary>
        public static decimal gcGetProductStock(ClientInfo oClientInfo, int lProductID, int lVariantID, string sUnit, int lDivisionNr = 0)
        {
            // DivisionNr is always added as a parameter, but the division clause is used only when
            // lDivisionNr > 0.
            var qp = new QueryParams("DivisionNr", lDivisionNr);
            return mcToUnit(oClientInfo, lProductID, sUnit, mcSum(oClientInfo, lProductID, lVariantID, lDivisionNr > 0 ? msDivisionClause : "", qp));
        }

        /// <summary>Bestand auf einem Lagerort (Basiseinheit).</summary>
        public static decimal gcGetWarehouseStock(ClientInfo oClientInfo, int lProductID, int lVariantID, int lWarehouseID) =>
            mcSum(oClientInfo, lProductID, lVariantID, "sw.WarehouseID=@WarehouseID", new QueryParams("WarehouseID", lWarehouseID));

        /// <summary>Bestand auf nicht disponierbaren Lagerorten (tdWarehouses.NoDispo) der Filiale (0: alle).</summary>
        public static decimal gcGetWarehouseStockNoDispo(ClientInfo oClientInfo, int lProductID, int lVariantID, int lDivisionNr) =>
            mcSum(oClientInfo, lProductID, lVariantID, "w.NoDispo<>0" + (lDivisionNr > 0 ? " AND " + msDivisionClause : ""), new QueryParams("DivisionNr", lDivisionNr));

        /// <summary>
        /// Verfügbarer Bestand = Lagerbestand minus Dispositionsmengen (tdProductPlanning, Bedarf positiv, Zugänge negativ):
        /// lDemands Bedarfe, lOrders Bestellzugänge (PlanningType 1), lProductions übrige Zugänge (-1 = berücksichtigen),
        /// nur bis dtDate (falls gesetzt; ohne Liefertermin immer), ohne temporäre Dispo (PlanningType 10) bei bNoTempDispo.
        /// </summary>
        public static decimal gcGetProductAvailableStock(ClientInfo oClientInfo, int lProductID, int lVariantID, string sUnit, int lDemands = -1, int lOrders = -1,
            int lProductions = -1, int lDivisionNr = 0, DateTime dtDate = default(DateTime), bool bNoTempDispo = false)
        {
            // Stock is summed in the base unit and converted to sUnit only once, at the end, after
            // the planning quantities are subtracted.
            decimal cStock = gcGetProductStock(oClientInfo, lProductID, lVariantID, "", lDivisionNr);
            var qp = new QueryParams("ProductID", lProductID).AddParamInt("VariantID", lVariantID).AddParamInt("DivisionNr", lDivisionNr).AddParamDateTime("Date", dtDate);
            string sTypes = "";
            // Each nonzero flag, including the default -1, adds its planning category to an OR
            // list.
            if (lDemands != 0) sTypes = "pp.Quantity>0";
            if (lOrders != 0) sTypes += (sTypes == "" ? "" : " OR ") + "(pp.Quantity<0 AND pp.PlanningType=1)";
            // Example: stock 100, demand 30 and an order receipt of -20 give 100 - (30 - 20) = 90.
            if (lProductions != 0) sTypes += (sTypes == "" ? "" : " OR ") + "(pp.Quantity<0 AND pp.PlanningType<>1)";
            // With all three flags 0 there is nothing to subtract, and the plain stock is
            // returned.
            if (sTypes == "") return mcToUnit(oClientInfo, lProductID, sUnit, cStock);
            string sWhere = "pp.ProductID=@ProductID AND (" + sTypes + ")";
            if (lVariantID != 0) sWhere += " AND " + gsVariantClause("pp", "@VariantID");
            if (lDivisionNr > 0) sWhere += " AND pp.DivisionNr=@DivisionNr";
            // The default date disables the date filter. Otherwise entries without a delivery date
            // always count.
            if (dtDate != default(DateTime)) sWhere += " AND (pp.DeliveryDate IS NULL OR pp.DeliveryDate<=@Date)";
            if (bNoTempDispo) sWhere += " AND pp.PlanningType<>10";
            // Planning rows are summed across all their units as stored. The subtraction is done
            // in the base unit before conversion.
            cStock -= DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(pp.Quantity)", "tdProductPlanning pp", sWhere, qp, 0);
            return mcToUnit(oClientInfo, lProductID, sUnit, cStock);
        }

        /// <summary>Hat der Artikel Varianten (Dimensionen) bzw. Chargen/Seriennummern (Dimensionstyp IsCharge/IsSerialNumber)?</summary>
        public static bool gbGetVariantInfo(ClientInfo oClientInfo, int lProductID, ref bool bHasVariants, ref bool bHasIdentGroups)
        {
            var qp = new QueryParams("ProductID", lProductID);
            const string sTables = "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType=dt.DimensionTypeID";
            // bHasIdentGroups is queried only when the product has dimensions; otherwise it is
            // false. The method always returns true.
            bHasVariants = DataMethods.gbDBExistsPQ(oClientInfo, "pd.DimensionID", "tdProductDimensions pd", "pd.ProductID=@ProductID", qp);
            bHasIdentGroups = bHasVariants && DataMethods.gbDBExistsPQ(oClientInfo, "pd.DimensionID", sTables, "pd.ProductID=@ProductID AND (dt.IsCharge<>0 OR dt.IsSerialNumber<>0)", qp);
            return true;
        }

        /// <summary>Hat der Artikel konfigurierbare Hauptvarianten (Dimensionen, die weder Charge noch Seriennummer sind)?</summary>
        public static bool gbGetMainVariantInfo(ClientInfo oClientInfo, int lProductID, ref bool bIsConfigVariant)
        {
            // The flag is true when at least one dimension of the product is neither a charge nor
            // a serial-number type. The method always returns true.
            bIsConfigVariant = DataMethods.gbDBExistsPQ(oClientInfo, "pd.DimensionID",
                "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType=dt.DimensionTypeID",
                "pd.ProductID=@ProductID AND dt.IsCharge=0 AND dt.IsSerialNumber=0", new QueryParams("ProductID", lProductID));
            return true;
        }
    }
}
