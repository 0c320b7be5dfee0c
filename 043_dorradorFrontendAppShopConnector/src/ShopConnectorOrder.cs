/*
 * One tdSCOrders row holds an order taken over from a shop, keyed by ConnectorOrderID. It also
 * reads and deletes that order's tdSCOrderPos positions.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Aus dem Shop übernommener Auftrag (tdSCOrders).</summary>
    public class ShopConnectorOrder : ShopConnectorEntity
    {
        protected override string msTable => "tdSCOrders";
        protected override string msKeys => "ConnectorOrderID";
        public bool bLoad(ClientInfo oClientInfo, int lConnectorOrderID) => mbLoadWhere(oClientInfo, "ConnectorOrderID=" + lConnectorOrderID);

        /// <summary>
        /// Both position methods use the ConnectorOrderID already in oMember, so they act on the
        /// loaded order. Rows come back sorted by PositionNumber.
        /// </summary>
        public Recordset rsGetOrderPositions(ClientInfo oClientInfo) =>
            DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSCOrderPos", "ConnectorOrderID=" + oMember.get_lProp("ConnectorOrderID", 0), "", "PositionNumber");

        public bool bDeleteOrderPositions(ClientInfo oClientInfo)
        {
            DataMethods2.glDBDelete(oClientInfo, "tdSCOrderPos", "ConnectorOrderID=" + oMember.get_lProp("ConnectorOrderID", 0));
            // Returns true whatever number of rows was deleted.
            return true;
        }
    }
}
