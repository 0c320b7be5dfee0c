/*
 * Creates Amazon MWS clients, one for the orders API and one for the feeds API, using this class's
 * own access key pair instead of per-marketplace keys. OrderUpload uses the feed client when MWS
 * tokens are enabled. Neither method reads its ClientInfo parameter.
 */
using MarketplaceWebService;
using MarketplaceWebServiceOrders;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class Service
    {
        /// <summary>
        /// The key pair shared by both factory methods; every client they return is created with
        /// it.
        /// </summary>
        private const string sAccessKeyID = "*************";
        private const string sSecretAccessKey = "*************";

        internal static MarketplaceWebServiceOrdersClient goCreateAmazonWebServiceOrders(ClientInfo oClientInfo, string sApplicationName, string sApplicationVersion, MarketplaceWebServiceOrdersConfig moConfig)
        {
            MarketplaceWebServiceOrdersClient orWebService = new MarketplaceWebServiceOrdersClient(sAccessKeyID, sSecretAccessKey, sApplicationName, sApplicationVersion, moConfig);
            return orWebService;
        }

        internal static MarketplaceWebServiceClient goCreateAmazonWebService(ClientInfo oClientInfo, string sApplicationName, string sApplicationVersion, MarketplaceWebServiceConfig moConfig)
        {
            MarketplaceWebServiceClient orWebService = new MarketplaceWebServiceClient(sAccessKeyID, sSecretAccessKey, sApplicationName, sApplicationVersion, moConfig);
            return orWebService;
        }
    }
}
