/*
 * Looks up one product's ProductState in tdProducts by ProductID, using a parameterized query and
 * the cache data source.
 */
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Base.General
{
    public class ProductTools
    {

        public static int glGetProductState(ClientInfo oClientInfo, int lProductID)
        {
            return DataMethods.glGetDBValuePQ(oClientInfo, "ProductState", "tdProducts WITH (NOLOCK)",
                                        "ProductID=@ProductID", new QueryParams("ProductID", lProductID), 0,
                                        PublicEnums.wfEnumDataSources.wfDataSourceCache);
        }
    }
}
