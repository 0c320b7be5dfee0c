using System;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Stock.StockMain;

namespace dorrador.TalsaLor.Manufacturing.Components
{
    /// <summary>Bills of materials: stock of their products (through Stock.StockMain).</summary>
    public static partial class Functions
    {
        /// <summary>Stock of the product for the release check: on hand (lStockProofType 0) or available at dtProofDate.</summary>
        public static decimal gcGetProductStock(ClientInfo oClientInfo, int lProductID, int lVariantID, DateTime dtProofDate, int lStockProofType) =>
            lStockProofType == 0 ? StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, "")
                : StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, "", -1, 0, 0, oClientInfo.oClientProperties.lDivisionNr, dtProofDate);
    }
}
