/*
 * Loads, inserts, saves and deletes a proposal row of tdPPSProposals. bLoad also reads the
 * proposal's order links from tdPPSProposalOrders into oOrders, sorted by PPSProposalOrderID.
 * bSave and bDelete use the PPSProposalID held in oMember, so they act on the proposal that was
 * loaded or inserted last.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Production/purchase proposal (tdPPSProposals): Quantity needed, QuantityPPSOrder and
    /// QuantityPurchaseOrder covered so far; oOrders the orders made from it.
    /// </summary>
    public class PPSProposal
    {
        public DynamicObject oMember { get; } = new DynamicObject();
        public List<PPSProposalOrder> oOrders { get; } = new List<PPSProposalOrder>();

        /// <summary>
        /// Reads 0 when no PPSProposalID is set, for example before bLoad or bInsert.
        /// </summary>
        private int mlID => oMember.get_lProp("PPSProposalID", 0);

        public bool bLoad(ClientInfo oClientInfo, int lPPSProposalID)
        {
            // Both queries use the same parameters, so the proposal and its order links share one
            // ID.
            var oParams = new QueryParams().AddParamInt("ID", lPPSProposalID);
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSProposals", "PPSProposalID=@ID", oParams);
            if (rs.EOF) return false;
            oMember.gbClear();
            DynamicObjectTools.gbInit(oMember, rs);
            // Clearing the list stops a repeated load from keeping the links of an earlier
            // proposal.
            oOrders.Clear();
            for (rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSProposalOrders", "PPSProposalID=@ID", oParams, "", "PPSProposalOrderID"); !rs.EOF; rs.MoveNext())
            {
                var oOrder = new PPSProposalOrder();
                DynamicObjectTools.gbInit(oOrder.oMember, rs);
                oOrders.Add(oOrder);
            }
            return true;
        }

        /// <summary>Inserts the proposal with a new PPSProposalID.</summary>
        public bool bInsert(ClientInfo oClientInfo)
        {
            oMember.set_Prop("PPSProposalID", RecordID.glGetNextRecordID(oClientInfo, "tdPPSProposals"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdPPSProposals", "");
        }

        public bool bSave(ClientInfo oClientInfo) =>
            DynamicObjectTools.gbUpdateTable(oClientInfo, oMember, "tdPPSProposals", "PPSProposalID=" + mlID, "PPSProposalID");

        /// <summary>Deletes the proposal with its order links and references.</summary>
        public bool bDelete(ClientInfo oClientInfo)
        {
            string sWhere = "PPSProposalID=" + mlID;
            // Child rows (order links and references) are deleted before the proposal row. The
            // result only reports whether a proposal row was deleted.
            DataMethods2.glDBDelete(oClientInfo, "tdPPSProposalOrders", sWhere);
            DataMethods2.glDBDelete(oClientInfo, "tdPPSProposalReferences", sWhere);
            return DataMethods2.glDBDelete(oClientInfo, "tdPPSProposals", sWhere) > 0;
        }
    }
}
