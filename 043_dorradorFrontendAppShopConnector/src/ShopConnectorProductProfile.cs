/*
 * One export profile row in tdSCProductProfiles, keyed by ProductProfileID. The export process
 * loads it to find the profile's ShopID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Produkt-Exportprofil (tdSCProductProfiles).</summary>
    public class ShopConnectorProductProfile : ShopConnectorEntity
    {
        protected override string msTable => "tdSCProductProfiles";
        protected override string msKeys => "ProductProfileID";
        public bool bLoad(ClientInfo oClientInfo, int lProductProfileID) => mbLoadWhere(oClientInfo, "ProductProfileID=" + lProductProfileID);
    }
}
