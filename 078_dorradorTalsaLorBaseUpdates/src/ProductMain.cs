using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Base.Updates.Products
{
    /// <summary>Product lookups of the base updates.</summary>
    public static class ProductMain
    {
        /// <summary>ProductID of the product, or else of the variant, with this EAN number; 0 if none.</summary>
        public static int glGetProductIdFromEANNumber(ClientInfo oClientInfo, string sEANNumber)
        {
            var oParams = new QueryParams().AddParamString("EAN", sEANNumber);
            int lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "ProductID", "tdProducts", "EANNumber=@EAN", oParams);
            return lProductID > 0 ? lProductID : DataMethods.glGetDBValuePQ(oClientInfo, "ProductID", "tdProductVariants", "EANNumber=@EAN", oParams);
        }
    }
}
