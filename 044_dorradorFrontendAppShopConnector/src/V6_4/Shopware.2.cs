using dorrador.FrontendApp.ShopConnector;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6_4
{
    /// <summary>Funktionen von IShopConnector, die der Shopware-6-Connector nicht anbietet: Protokolleintrag, kein Ergebnis.</summary>
    public partial class Shopware
    {
        private static bool mbNotSupported(ClientInfo oClientInfo, DynamicObject oParams, string sFunction)
        {
            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Shopware 6: " + sFunction + " wird nicht unterstützt.", null, oParams.get_lProp("ShopID", 0));
            return false;
        }

        public bool gbGetCatalogProductList(ClientInfo oClientInfo, DynamicObject oParams) => mbNotSupported(oClientInfo, oParams, "gbGetCatalogProductList");

        public bool gbImportCatalog(ClientInfo oClientInfo, DynamicObject oParams) => mbNotSupported(oClientInfo, oParams, "gbImportCatalog");

        public string gsExecuteRequest(ClientInfo oClientInfo, DynamicObject oParams)
        {
            mbNotSupported(oClientInfo, oParams, "gsExecuteRequest");
            return "";
        }
    }
}
