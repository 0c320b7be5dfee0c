using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Stock.StockMovement
{
    /// <summary>Bestandsregeln eines Artikels für Lagerbewegungen.</summary>
    public class StockInfo
    {
        public ClientInfo oClientInfo;
        public int lCurrentProductID;

        /// <summary>Darf der Lagerort ins Minus gehen? (tdWarehouses.AllowNegativeStock, sonst Lagereinstellung AllowNegativeStock)</summary>
        public bool bAllowNegative(int lWarehouseID)
        {
            if (DataMethods.glGetDBValuePQ(oClientInfo, "AllowNegativeStock", "tdWarehouses", "WarehouseID=@WarehouseID", new QueryParams("WarehouseID", lWarehouseID), 0) != 0) return true;
            return DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdStockProperties", "PropertyName='AllowNegativeStock'", 0) != 0;
        }
    }
}
