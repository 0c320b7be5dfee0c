/*
 * Adds a count line to an open inventory. It looks up the product by its number and returns the
 * existing line for that inventory, warehouse and product if there is one. Otherwise it inserts a
 * new line with the current warehouse stock and the product's valuation price.
 */
using dorrador.Sys.Data;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockValuation;

namespace dorrador.TalsaLor.Stock.StockInventory
{
    /// <summary>Offene Inventur (tdInventory/tdInventoryPos): Zählpositionen je Lagerort und Artikel.</summary>
    public class InventoryOpen
    {
        /// <summary>Legt die Zählposition des Artikels (Artikelnummer) auf dem Lagerort an, mit Buchbestand und Bewertungspreis; liefert die PosID ("0": Artikel unbekannt).</summary>
        public string lAddInventoryPosition(ClientInfo oClientInfo, int lInventoryID, int lWarehouseID, string sProductNumber)
        {
            int lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "ProductID", "tdProducts", "ProductNumber=@Number", new QueryParams("Number", sProductNumber ?? ""), 0);
            // An unknown or null product number gives the string "0", not an exception.
            if (lProductID == 0) return "0";
            var qp = new QueryParams("InventoryID", lInventoryID).AddParamInt("WarehouseID", lWarehouseID).AddParamInt("ProductID", lProductID);
            // Only lines with FixVariantID 0 are matched and created, so a line for a fixed
            // variant is never returned here.
            int lPosID = DataMethods.glGetDBValuePQ(oClientInfo, "PosID", "tdInventoryPos", "InventoryID=@InventoryID AND WarehouseID=@WarehouseID AND ProductID=@ProductID AND FixVariantID=0", qp, 0);
            // A line found again keeps the stock and price it was created with.
            if (lPosID != 0) return lPosID.ToString();
            lPosID = RecordID.glGetNextRecordID(oClientInfo, "tdInventoryPos");
            // StockCount is the book stock of all variants (variant 0) at creation time, and the
            // line starts unlocked.
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdInventoryPos (PosID, InventoryID, WarehouseID, ProductID, FixVariantID, StockCount, AverageValue, Locked) VALUES (@PosID, @InventoryID, @WarehouseID, @ProductID, 0, @Stock, @Price, 0)",
                qp.AddParamInt("PosID", lPosID).AddParamCurr("Stock", StockProductInfo.gcGetWarehouseStock(oClientInfo, lProductID, 0, lWarehouseID))
                  .AddParamCurr("Price", Valuation.gcGetProductValuationPrice(oClientInfo, lProductID)));
            return lPosID.ToString();
        }
    }
}
