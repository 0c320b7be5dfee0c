/*
 * Finds or creates the tdSerialNumbers row for a product's serial number and returns its
 * IdentGroup. lProductID and lVariantID must be set, and mbSetSerialNumber called, before
 * mlInsertSerialNumber runs its lookup and insert.
 */
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Stock.StockSerialNumbers
{
    /// <summary>Seriennummer eines Artikels (tdSerialNumbers); IdentGroup ist ihre Kennung in Varianteninfos und Journalen.</summary>
    public class SerialNumber
    {
        public int lProductID;
        public int lVariantID;
        private int mlDimensionID;
        private string msSerialNumber = "";

        /// <summary>Setzt Dimension (Seriennummern-Dimension des Artikels) und Nummer.</summary>
        public void mbSetSerialNumber(int lDimensionID, string sSerialNumber)
        {
            mlDimensionID = lDimensionID;
            msSerialNumber = (sSerialNumber ?? "").Trim();
        }

        /// <summary>IdentGroup der Seriennummer; eine neue Nummer wird angelegt. 0 bei leerer Nummer.</summary>
        public int mlInsertSerialNumber(ClientInfo oClientInfo)
        {
            // A null or blank number was trimmed to "" by mbSetSerialNumber, so it returns 0
            // without touching the database.
            if (msSerialNumber == "") return 0;
            var qp = new QueryParams("ProductID", lProductID).AddParamInt("VariantID", lVariantID).AddParamInt("DimensionID", mlDimensionID).AddParamString("SerialNumber", msSerialNumber);
            // The lookup ignores VariantID. A number already stored for the same product and
            // dimension under another variant is returned as is.
            int lIdentGroup = DataMethods.glGetDBValuePQ(oClientInfo, "IdentGroup", "tdSerialNumbers", "ProductID=@ProductID AND DimensionID=@DimensionID AND SerialNumber=@SerialNumber", qp, 0);
            if (lIdentGroup != 0) return lIdentGroup;
            lIdentGroup = RecordID.glGetNextRecordID(oClientInfo, "tdSerialNumbers");
            // New rows start with isUsed and isPreselected at 0.
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSerialNumbers (IdentGroup, ProductID, VariantID, DimensionID, SerialNumber, isUsed, isPreselected) VALUES (@IdentGroup, @ProductID, @VariantID, @DimensionID, @SerialNumber, 0, 0)",
                qp.AddParamInt("IdentGroup", lIdentGroup));
            return lIdentGroup;
        }
    }
}
