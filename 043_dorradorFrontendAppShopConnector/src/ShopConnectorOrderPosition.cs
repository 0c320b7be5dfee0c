/*
 * One tdSCOrderPos row, keyed by ConnectorOrderPositionID; an ID of 0 gets the next record ID on
 * insert.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Position eines Shop-Auftrags (tdSCOrderPos).</summary>
    public class ShopConnectorOrderPosition : ShopConnectorEntity
    {
        protected override string msTable => "tdSCOrderPos";
        protected override string msKeys => "ConnectorOrderPositionID";

    }
}
