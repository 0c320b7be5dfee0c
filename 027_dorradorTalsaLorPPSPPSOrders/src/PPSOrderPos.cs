using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Stock.StockVariants;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Position of a PPS order (tdPPSOrderPositions): oMember holds the row, oStates the quantities of
    /// tdPPSOrderPosStates (State1..State5, StatePrint), oPositions the child positions (ParentPosID),
    /// oTimes/oCosts the plan times and costs of a work process.
    /// </summary>
    public class PPSOrderPos
    {
        public DynamicObject oMember { get; } = new DynamicObject();
        public DynamicObject oStates { get; private set; } = new DynamicObject();
        public PPSOrderPositions oPositions { get; } = new PPSOrderPositions();
        public PPSOrderPosTimes oTimes { get; } = new PPSOrderPosTimes();
        public PPSOrderPosCosts oCosts { get; } = new PPSOrderPosCosts();

        public PPSEnums.wfEnumPPSOrderPosTypes lComponentPosTypeID => (PPSEnums.wfEnumPPSOrderPosTypes)oMember.get_lProp("ComponentPosTypeID", 0);
        public PPSEnums.wfEnumPPSOrderReferenceIsFixed lReferenceIsFixed => (PPSEnums.wfEnumPPSOrderReferenceIsFixed)oMember.get_lProp("ReferenceIsFixed", 0);

        /// <summary>Loads the position with its states (and times and costs); bLoadPositions adds the child tree.</summary>
        public bool bLoad(ClientInfo oClientInfo, int lPPSOrderPosID, bool bLoadPositions = true, bool bLoadTimesCosts = true)
        {
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrderPositions", "PPSOrderPosID=@ID", new QueryParams().AddParamInt("ID", lPPSOrderPosID));
            if (rs.EOF) return false;
            return gbInit(oClientInfo, rs, bLoadPositions, bLoadTimesCosts);
        }

        /// <summary>Fills the position from the current row of rs (tdPPSOrderPositions).</summary>
        internal bool gbInit(ClientInfo oClientInfo, Recordset rs, bool bLoadPositions, bool bLoadTimesCosts = true)
        {
            oMember.gbClear();
            if (!DynamicObjectTools.gbInit(oMember, rs) || !bLoadStates(oClientInfo)) return false;
            if (bLoadTimesCosts && (!bLoadTimes(oClientInfo) || !bLoadCosts(oClientInfo))) return false;
            oPositions.bClear();
            if (!bLoadPositions) return true;
            var rsChilds = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrderPositions", "PPSOrderID=@Order AND ParentPosID=@ID",
                new QueryParams().AddParamInt("Order", oMember.get_lProp("PPSOrderID")).AddParamInt("ID", oMember.get_lProp("PPSOrderPosID")), "", "PosIndex");
            while (!rsChilds.EOF)
            {
                var oPos = new PPSOrderPos();
                if (!oPos.gbInit(oClientInfo, rsChilds, true, bLoadTimesCosts)) return false;
                oPositions.bAdd(oPos);
                rsChilds.MoveNext();
            }
            return true;
        }

        /// <summary>Reads the state quantities; a position without a state row has all states 0.</summary>
        public bool bLoadStates(ClientInfo oClientInfo)
        {
            oStates = new DynamicObject();
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrderPosStates", "PPSOrderPosID=@ID", new QueryParams().AddParamInt("ID", oMember.get_lProp("PPSOrderPosID")));
            if (!rs.EOF) DynamicObjectTools.gbInit(oStates, rs);
            return true;
        }

        public bool bLoadTimes(ClientInfo oClientInfo)
        {
            oTimes.bClear();
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrderPosTimes", "PPSOrderPosID=@ID", new QueryParams().AddParamInt("ID", oMember.get_lProp("PPSOrderPosID")), "", "PPSOrderPosTimeID");
            for (; !rs.EOF; rs.MoveNext())
            {
                var oTime = new PPSOrderPosTime();
                DynamicObjectTools.gbInit(oTime.oMember, rs);
                oTimes.bAdd(oTime);
            }
            return true;
        }

        public bool bLoadCosts(ClientInfo oClientInfo)
        {
            oCosts.bClear();
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdPPSOrderPosCosts", "PPSOrderPosID=@ID", new QueryParams().AddParamInt("ID", oMember.get_lProp("PPSOrderPosID")), "", "PPSOrderPosCostID");
            for (; !rs.EOF; rs.MoveNext())
            {
                var oCost = new PPSOrderPosCost();
                DynamicObjectTools.gbInit(oCost.oMember, rs);
                oCosts.bAdd(oCost);
            }
            return true;
        }

        /// <summary>Inserts the position with a new PPSOrderPosID (unless one is set).</summary>
        public bool bInsert(ClientInfo oClientInfo)
        {
            if (oMember.get_lProp("PPSOrderPosID") == 0) oMember.set_Prop("PPSOrderPosID", RecordID.glGetNextRecordID(oClientInfo, "tdPPSOrderPositions"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdPPSOrderPositions", "");
        }

        /// <summary>
        /// Writes the position. bRecalcQuantity first sets the quantities from the order's BaseQuantity:
        /// BaseQuantity = BaseComponentQuantity × order quantity (a fixed quantity stays BaseComponentQuantity),
        /// PosQuantity = BaseQuantity.
        /// </summary>
        public bool bSave(ClientInfo oClientInfo, bool bRecalcQuantity = false)
        {
            if (bRecalcQuantity)
            {
                decimal cBase = oMember.get_cProp("BaseComponentQuantity");
                if (!oMember.get_bProp("IsQuantityFixed", false))
                    cBase *= DataMethods.gcGetDBValuePQ(oClientInfo, "BaseQuantity", "tdPPSOrders", "PPSOrderID=@ID", new QueryParams().AddParamInt("ID", oMember.get_lProp("PPSOrderID")));
                oMember.set_Prop("BaseQuantity", cBase);
                oMember.set_Prop("PosQuantity", cBase);
            }
            return DynamicObjectTools.gbUpdateTable(oClientInfo, oMember, "tdPPSOrderPositions", "PPSOrderPosID=" + oMember.get_lProp("PPSOrderPosID"), "PPSOrderPosID");
        }

        /// <summary>IsExternalProduction (-1/0) of the position's external production type.</summary>
        public int lIsExternalPos(ClientInfo oClientInfo) => mlExternalFlag(oClientInfo, "IsExternalProduction");

        /// <summary>-1 when the position is produced outside and is not only for information, else 0.</summary>
        public int lIsExternalNoInfoPos(ClientInfo oClientInfo) => lIsExternalPos(oClientInfo) != 0 && mlExternalFlag(oClientInfo, "IsInformation") == 0 ? -1 : 0;

        private int mlExternalFlag(ClientInfo oClientInfo, string sField) =>
            DataMethods.glGetDBValuePQ(oClientInfo, sField, "tdComponentPosExternalProductionTypes", "ExternalProductionTypeID=@ID", new QueryParams().AddParamInt("ID", oMember.get_lProp("ExternalProduction")));

        /// <summary>Whether confirmations are entered for the position (ShowConfirm, default yes).</summary>
        public bool bShowConfirm(ClientInfo oClientInfo) => oMember.get_lProp("ShowConfirm", -1) != 0;

        /// <summary>Whether the position is printed (ShowPrint, default yes).</summary>
        public bool bShowPrint(ClientInfo oClientInfo) => oMember.get_lProp("ShowPrint", -1) != 0;

        /// <summary>VariantInfo XML for cQuantity of the position's product variant; empty without a variant.</summary>
        public string gsGetVariantInfo(ClientInfo oClientInfo, decimal cQuantity)
        {
            int lVariantID = oMember.get_lProp("ReferenceKeyVariantID");
            if (lVariantID == 0) return "";
            var oInfo = new VariantInfo();
            oInfo.oMember.set_Prop("MainVariantID", lVariantID);
            var oPos = new VariantInfoPos();
            oPos.cQuantity = cQuantity;
            oPos.lVariantID = lVariantID;
            oInfo.VariantPositions.Add(oPos);
            return oInfo.sXML();
        }
    }
}
