using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// PPS (production) order: oMember holds the tdPPSOrders row, oStates the order states of
    /// tdPPSOrderStates (State_1, State1..State5), oPositions the top level positions (ParentPosID 0)
    /// with their trees. Sub-orders are orders whose ParentPPSOrderID is this order.
    /// </summary>
    public class PPSOrder
    {
        public DynamicObject oMember { get; } = new DynamicObject();
        public DynamicObject oStates { get; private set; } = new DynamicObject();
        public PPSOrderPositions oPositions { get; } = new PPSOrderPositions();
        private List<PPSOrder> mcolSubOrders;

        public int lPPSOrderID => oMember.get_lProp("PPSOrderID", 0);

        /// <summary>
        /// Loads the order and its states. bLoadSubOrders also loads the sub-orders (colSubOrders),
        /// bLoadPositions the position tree, bLoadTimesCosts the times and costs of the positions too.
        /// </summary>
        public bool bLoad(ClientInfo oClientInfo, int lPPSOrderID, bool bLoadSubOrders = false, bool bLoadPositions = true, bool bLoadTimesCosts = false)
        {
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrders", "PPSOrderID=@ID", new QueryParams().AddParamInt("ID", lPPSOrderID));
            if (rs.EOF) return false;
            oMember.gbClear();
            DynamicObjectTools.gbInit(oMember, rs);
            if (!bLoadStates(oClientInfo)) return false;
            oPositions.bClear();
            mcolSubOrders = null;
            if (bLoadPositions)
            {
                var rsPos = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrderPositions", "PPSOrderID=@ID AND ISNULL(ParentPosID,0)=0",
                    new QueryParams().AddParamInt("ID", lPPSOrderID), "", "PosIndex");
                for (; !rsPos.EOF; rsPos.MoveNext())
                {
                    var oPos = new PPSOrderPos();
                    if (!oPos.gbInit(oClientInfo, rsPos, true, bLoadTimesCosts)) return false;
                    oPositions.bAdd(oPos);
                }
            }
            if (bLoadSubOrders) colSubOrders(oClientInfo, bLoadPositions);
            return true;
        }

        /// <summary>Reads the order states; an order without a state row has all states 0.</summary>
        public bool bLoadStates(ClientInfo oClientInfo)
        {
            oStates = new DynamicObject();
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrderStates", "PPSOrderID=@ID", new QueryParams().AddParamInt("ID", lPPSOrderID));
            if (!rs.EOF) DynamicObjectTools.gbInit(oStates, rs);
            return true;
        }

        /// <summary>Reads the states of order lPPSOrderID without loading the order.</summary>
        public bool bLoadStates(ClientInfo oClientInfo, int lPPSOrderID)
        {
            oMember.set_Prop("PPSOrderID", lPPSOrderID);
            return bLoadStates(oClientInfo);
        }

        /// <summary>Writes oMember to tdPPSOrders.</summary>
        public bool bSave(ClientInfo oClientInfo) =>
            DynamicObjectTools.gbUpdateTable(oClientInfo, oMember, "tdPPSOrders", "PPSOrderID=" + lPPSOrderID, "PPSOrderID");

        /// <summary>The direct sub-orders (ParentPPSOrderID = this order), loaded once.</summary>
        public List<PPSOrder> colSubOrders(ClientInfo oClientInfo, bool bLoadPositions)
        {
            if (mcolSubOrders != null) return mcolSubOrders;
            mcolSubOrders = new List<PPSOrder>();
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PPSOrderID", "tdPPSOrders", "ParentPPSOrderID=@ID", new QueryParams().AddParamInt("ID", lPPSOrderID), "", "PPSOrderID");
            for (; !rs.EOF; rs.MoveNext())
            {
                var oSub = new PPSOrder();
                if (oSub.bLoad(oClientInfo, rs[0].lValue, false, bLoadPositions)) mcolSubOrders.Add(oSub);
            }
            return mcolSubOrders;
        }

        /// <summary>Material withdrawn quantity: State4 of an order is a flag (-1 = withdrawn), the quantity is then the released State3.</summary>
        public decimal cState4(ClientInfo oClientInfo) => oStates.get_cProp("State4", 0) != 0 ? oStates.get_cProp("State3", 0) : 0;

        /// <summary>
        /// The position that produces this order outside: a position with this order as sub-order whose
        /// external production type is external and not only for information; null when there is none.
        /// </summary>
        public PPSOrderPos oGetExternal(ClientInfo oClientInfo)
        {
            int lPosID = DataMethods.glGetDBValuePQ(oClientInfo, "p.PPSOrderPosID",
                "tdPPSOrderPositions p INNER JOIN tdComponentPosExternalProductionTypes t ON p.ExternalProduction=t.ExternalProductionTypeID",
                "p.PPSSubOrderID=@ID AND t.IsExternalProduction=-1 AND t.IsInformation=0", new QueryParams().AddParamInt("ID", lPPSOrderID));
            var oPos = new PPSOrderPos();
            return lPosID != 0 && oPos.bLoad(oClientInfo, lPosID, true) ? oPos : null;
        }

        /// <summary>Address of the customer of the sales order the order was made for (main sales order position); 0 without one.</summary>
        public int lGetAddressID(ClientInfo oClientInfo)
        {
            int lPosID = oMember.get_lProp("SalesOrderPosID", 0);
            if (lPosID == 0) lPosID = oMember.get_lProp("MainSalesOrderPosID", 0);
            return DataMethods.glGetDBValuePQ(oClientInfo, "so.AddressID", "tdSalesOrderPos sp INNER JOIN tdSalesOrders so ON sp.OrderID=so.OrderID",
                "sp.OrderPosID=@ID", new QueryParams().AddParamInt("ID", lPosID));
        }
    }
}
