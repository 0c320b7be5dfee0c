/*
 * Creates, re-quantifies, starts and deletes PPS orders. Each public create method reads its
 * source (a bill, a bill position, another order or a proposal), fills a header object and passes
 * mlCreate a delegate that builds the positions. mlCreate reserves the ID, sets the base quantity,
 * hierarchy and defaults, applies oAddParams last, and inserts header, positions, numbering and
 * start state in one transaction. Quantity changes and deletes load the order through
 * PPSOrder.bLoad and work on its top-level positions inside a transaction. Deleting passes
 * bWithSubOrders to the position code through a session cache value that is restored afterwards.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>Creating, changing and deleting PPS orders (the properties and order data are in PPSOrderFunctions.cs).</summary>
    public static partial class PPSOrderFunctions
    {
        #region Create
        /// <summary>
        /// Creates an order for cQuantity (sUnit) of the bill lComponentID with its positions; a sub-order
        /// when lParentPPSOrderID is set. bSetNoStartState makes a temporary order (offers) without the
        /// start state. oAddParams overrides the order's fields. Returns the PPSOrderID, 0 on an error.
        /// </summary>
        public static int glCreatePPSOrder(ClientInfo oClientInfo, int lComponentID, decimal cQuantity, string sUnit, int lParentPPSOrderID,
            bool bSetNoStartState, DynamicObject oAddParams, PPSOrder oMainPPSOrder = null, PPSOrderPos oParentPos = null, int lPPSOrderConfigID = 0)
        {
            // The bill row supplies product, variant, description, scrap percentage and, when no
            // config ID is passed, the order config.
            var rsComp = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdComponents", "ComponentID=@ID", new QueryParams().AddParamInt("ID", lComponentID));
            if (rsComp.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Stückliste ist nicht vorhanden:") + " " + lComponentID);
                return 0;
            }
            if (lPPSOrderConfigID == 0) lPPSOrderConfigID = rsComp["PPSConfigTemplateID"].lValue;
            var oHeader = new DynamicObject();
            oHeader.set_Prop("ComponentID", lComponentID);
            oHeader.set_Prop("ProductID", rsComp["ProductID"].lValue);
            oHeader.set_Prop("VariantID", rsComp["VariantID"].lValue);
            oHeader.set_Prop("DescriptionText", rsComp["DescriptionText"].sValue);
            oHeader.set_Prop("ScrapPercentage", rsComp["ScrapPercentage"].cValue);
            oHeader.set_Prop("PPSOrderConfigID", lPPSOrderConfigID);
            // A sub-order created for an order position records that position as its parent
            // position.
            if (oParentPos != null) oHeader.set_Prop("ParentPPSOrderPosID", oParentPos.oMember.get_lProp("PPSOrderPosID"));
            // ComponentPosID 0 as the parent descriptor; mlCreate adds the order ID, position ID 0
            // and config before the position builder receives it.
            var oPositionParent = new DynamicObject();
            oPositionParent.set_Prop("ComponentPosID", 0);
            // The delegate gets the new order, the parent descriptor and the base quantity; the
            // position index starts at 0 on each call, and a top-level order passes itself as the
            // main order.
            return mlCreate(oClientInfo, oHeader, cQuantity, sUnit, lParentPPSOrderID, bSetNoStartState, oAddParams, oMainPPSOrder,
                (oOrder, oParent, cBase) => { int lIndex = 0; return PPSOrderPosFunctions.gbCreatePPSOrderPositionsFromComponent(oClientInfo, oOrder.lPPSOrderID, lComponentID, cBase, 1, oOrder.oPositions, oParent, ref lIndex, bSetNoStartState, oMainPPSOrder ?? oOrder); },
                oPositionParent);
        }

        /// <summary>
        /// Creates a sub-order for a changed sub-assembly: its positions are the positions below the
        /// bill position lComponentPosID (not those of the product's own bill).
        /// </summary>
        public static int glCreateSpecialPPSOrder(ClientInfo oClientInfo, int lComponentPosID, decimal cQuantity, int lParentPPSOrderID,
            bool bSetNoStartState, PPSOrder oMainPPSOrder, PPSOrderPos oParentPos, DynamicObject oAddParams)
        {
            var rsPos = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdComponentPos", "ComponentPosID=@ID", new QueryParams().AddParamInt("ID", lComponentPosID));
            if (rsPos.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Stücklistenposition ist nicht vorhanden:") + " " + lComponentPosID);
                return 0;
            }
            // ComponentID is the bill that holds the position, while product and variant come from
            // the position's referenced product.
            int lComponentID = rsPos["ComponentID"].lValue;
            var oHeader = new DynamicObject();
            oHeader.set_Prop("ComponentID", lComponentID);
            oHeader.set_Prop("ProductID", rsPos["ReferenceKeyID"].lValue);
            oHeader.set_Prop("VariantID", rsPos["ReferenceKeyVariantID"].lValue);
            // oParentPos and oAddParams are read without null checks, so this method needs both;
            // description and unit come from the parent order position.
            oHeader.set_Prop("DescriptionText", oParentPos.oMember.get_sProp("DescriptionText"));
            oHeader.set_Prop("PPSOrderConfigID", oAddParams.get_lProp("PPSOrderConfigID"));
            oHeader.set_Prop("ParentPPSOrderPosID", oParentPos.oMember.get_lProp("PPSOrderPosID"));
            var oPositionParent = new DynamicObject();
            // Unlike glCreatePPSOrder, the parent descriptor carries the bill position, so the
            // positions are built from below that position.
            oPositionParent.set_Prop("ComponentPosID", lComponentPosID);
            return mlCreate(oClientInfo, oHeader, cQuantity, oParentPos.oMember.get_sProp("PosUnit"), lParentPPSOrderID, bSetNoStartState, oAddParams, oMainPPSOrder,
                (oOrder, oParent, cBase) => { int lIndex = 0; return PPSOrderPosFunctions.gbCreatePPSOrderPositionsFromComponent(oClientInfo, oOrder.lPPSOrderID, lComponentID, cBase, 1, oOrder.oPositions, oParent, ref lIndex, bSetNoStartState, oMainPPSOrder ?? oOrder); },
                oPositionParent);
        }

        /// <summary>Copies order lSourcePPSOrderID (header, positions, times, costs, sub-orders) for cQuantity.</summary>
        public static int glCreatePPSOrderFromPPSOrder(ClientInfo oClientInfo, int lSourcePPSOrderID, decimal cQuantity, string sUnit, int lParentPPSOrderID,
            DynamicObject oAddParams, bool bSetNoStartState)
        {
            var oSource = new PPSOrder();
            // The source is loaded with positions and with their times and costs, but without
            // sub-orders.
            if (!oSource.bLoad(oClientInfo, lSourcePPSOrderID, false, true, true))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Produktionsauftrag ist nicht vorhanden:") + " " + lSourcePPSOrderID);
                return 0;
            }
            var oHeader = new DynamicObject();
            // Only fields present on the source are copied; number, quantities, states and
            // creation data are set anew by mlCreate.
            foreach (string sField in new[] { "ComponentID", "ProductID", "VariantID", "DescriptionText", "ScrapPercentage", "ScrapProductID", "ScrapVariantID", "ScrapUnit", "ScrapWarehouseID", "PPSOrderConfigID", "PPSVariantMatching", "ProjectID" })
                if (oSource.oMember.bPropExists(sField)) oHeader.set_Prop(sField, oSource.oMember.get_vntProp(sField));
            // A null oAddParams becomes an empty object because mlCreate enumerates it; with no
            // main order passed, mlCreate does not take MainSalesOrderPosID or ProjectID from a
            // main order.
            return mlCreate(oClientInfo, oHeader, cQuantity, sUnit, lParentPPSOrderID, bSetNoStartState, oAddParams ?? new DynamicObject(), null,
                (oOrder, oParent, cBase) => { int lIndex = 0; return PPSOrderPosFunctions.gbCreatePPSOrderPositionsFromPPSOrder(oClientInfo, oOrder.lPPSOrderID, oSource, null, cBase, 1, oOrder.oPositions, oParent, ref lIndex, bSetNoStartState); },
                new DynamicObject());
        }

        /// <summary>
        /// Creates an order for the open quantity of proposal lPPSProposalID (or cQuantity) from the
        /// product's released bill, links it (tdPPSProposalOrders) and adds it to QuantityPPSOrder.
        /// </summary>
        public static int glCreatePPSOrderFromProposal(ClientInfo oClientInfo, int lPPSProposalID, decimal cQuantity = 0)
        {
            var oProposal = new PPSProposal();
            if (!oProposal.bLoad(oClientInfo, lPPSProposalID)) return 0;
            var m = oProposal.oMember;
            // Open quantity example: Quantity 100, QuantityPPSOrder 30 and QuantityPurchaseOrder
            // 20 give 50; a result of 0 or less returns 0 without adding an error.
            if (cQuantity == 0) cQuantity = m.get_cProp("Quantity") - m.get_cProp("QuantityPPSOrder") - m.get_cProp("QuantityPurchaseOrder");
            if (cQuantity <= 0) return 0;
            // A result of 0 means no released bill version was found for the proposal's product
            // and variant.
            int lComponentID = glGetComponentID(oClientInfo, m.get_lProp("ProductID"), m.get_lProp("VariantID"), 0);
            if (lComponentID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnte keine freigegebene Stücklistenversion gefunden werden"));
                return 0;
            }
            var oAddParams = new DynamicObject();
            oAddParams.set_Prop("PPSProposalID", lPPSProposalID);
            oAddParams.set_Prop("VariantID", m.get_lProp("VariantID"));
            // Only non-zero values are passed, because mlCreate applies oAddParams last and a 0
            // would overwrite the header values.
            if (m.get_lProp("PPSOrderConfigID") != 0) oAddParams.set_Prop("PPSOrderConfigID", m.get_lProp("PPSOrderConfigID"));
            if (m.get_lProp("SalesOrderPosID") != 0) oAddParams.set_Prop("SalesOrderPosID", m.get_lProp("SalesOrderPosID"));
            if (m.get_lProp("ProjectID") != 0) oAddParams.set_Prop("ProjectID", m.get_lProp("ProjectID"));
            // One transaction covers the order, the link row and the proposal update, so a failure
            // in any of them undoes all three.
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            int lPPSOrderID = glCreatePPSOrder(oClientInfo, lComponentID, cQuantity, m.get_sProp("Unit"), 0, false, oAddParams, null, null, m.get_lProp("PPSOrderConfigID"));
            var oLink = new PPSProposalOrder();
            oLink.oMember.set_Prop("PPSProposalID", lPPSProposalID);
            oLink.oMember.set_Prop("PPSOrderID", lPPSOrderID);
            oLink.oMember.set_Prop("OrderID", 0);
            oLink.oMember.set_Prop("BaseQuantity", cQuantity);
            // Continuing the example: 30 + 50 = 80 ordered plus 20 purchased reaches 100, so the
            // proposal is closed (-1).
            m.set_Prop("QuantityPPSOrder", m.get_cProp("QuantityPPSOrder") + cQuantity);
            if (m.get_cProp("QuantityPPSOrder") + m.get_cProp("QuantityPurchaseOrder") >= m.get_cProp("Quantity")) m.set_Prop("IsClosed", -1);
            // Short-circuit order: when creation returned 0, neither the link nor the proposal is
            // written before the rollback.
            if (lPPSOrderID == 0 || !oLink.bInsert(oClientInfo) || !oProposal.bSave(oClientInfo))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return 0;
            }
            oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            return lPPSOrderID;
        }

        /// <summary>
        /// Common part of creating: header row (number "PA*Neu*" until the first state, quantity in the
        /// base unit, parent/main order, level), then the positions through fnPositions, numbering and
        /// the start state; all in one transaction.
        /// </summary>
        private static int mlCreate(ClientInfo oClientInfo, DynamicObject oHeader, decimal cQuantity, string sUnit, int lParentPPSOrderID, bool bSetNoStartState,
            DynamicObject oAddParams, PPSOrder oMainPPSOrder, Func<PPSOrder, DynamicObject, decimal, bool> fnPositions, DynamicObject oPositionParent)
        {
            var oOrder = new PPSOrder();
            var m = oOrder.oMember;
            // The ID is reserved before the insert so that MainPPSOrderID and the position builder
            // can use it.
            int lPPSOrderID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSOrders");
            int lProductID = oHeader.get_lProp("ProductID");
            decimal cBaseQuantity = cQuantity;
            string sBaseUnit = sUnit;
            decimal cFactor = 1;
            int lDecimals = 0;
            // Without a unit, cQuantity is taken as already in the base unit; with one, the
            // conversion can change the quantity and the unit through the ref arguments.
            if (!string.IsNullOrEmpty(sUnit)) Base.ProductUnits.ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, sUnit, lProductID, ref cBaseQuantity, ref sBaseUnit, ref cFactor, ref lDecimals);
            // When no base unit results, the product's base unit from tdProducts is used.
            if (string.IsNullOrEmpty(sBaseUnit)) sBaseUnit = DataMethods.gsGetDBValuePQ(oClientInfo, "BaseUnit", "tdProducts", "ProductID=@ID", new QueryParams().AddParamInt("ID", lProductID));
            m.set_Prop("PPSOrderID", lPPSOrderID);
            // Placeholder number; the header fields that follow and oAddParams can overwrite it.
            m.set_Prop("PPSOrderNumber", "PA*Neu*");
            foreach (DynamicObjectProperty oProp in oHeader) m.set_Prop(oProp.sName, oProp.vntValue);
            m.set_Prop("BaseQuantity", cBaseQuantity);
            m.set_Prop("BaseUnit", sBaseUnit);
            m.set_Prop("ParentPPSOrderID", lParentPPSOrderID);
            // A top-level order is its own main order; a sub-order takes the main order of its
            // parent chain.
            m.set_Prop("MainPPSOrderID", lParentPPSOrderID == 0 ? lPPSOrderID : glGetMainPPSOrderID(oClientInfo, lParentPPSOrderID));
            // Level example: a parent with OrderSubLevel 1 gives 2; top-level orders are 0.
            m.set_Prop("OrderSubLevel", lParentPPSOrderID == 0 ? 0 : DataMethods.glGetDBValuePQ(oClientInfo, "OrderSubLevel", "tdPPSOrders", "PPSOrderID=@ID", new QueryParams().AddParamInt("ID", lParentPPSOrderID)) + 1);
            if (oMainPPSOrder != null)
            {
                // The main order's own sales order position is preferred; otherwise its
                // MainSalesOrderPosID is passed on, so all levels keep the same sales position.
                m.set_Prop("MainSalesOrderPosID", oMainPPSOrder.oMember.get_lProp("SalesOrderPosID") != 0 ? oMainPPSOrder.oMember.get_lProp("SalesOrderPosID") : oMainPPSOrder.oMember.get_lProp("MainSalesOrderPosID"));
                m.set_Prop("ProjectID", oMainPPSOrder.oMember.get_lProp("ProjectID"));
            }
            // A temporary order (-1) is one made without the start state.
            m.set_Prop("IsTemporary", bSetNoStartState ? -1 : 0);
            m.set_Prop("IsClosed", 0);
            m.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            m.set_Prop("CreationDate", DateTime.Now);
            m.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            // oAddParams is applied last so it overrides header and defaults; PPSOrderID is then
            // set again so the reserved ID cannot be replaced.
            foreach (DynamicObjectProperty oProp in oAddParams) m.set_Prop(oProp.sName, oProp.vntValue);
            m.set_Prop("PPSOrderID", lPPSOrderID);

            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            try
            {
                oPositionParent.set_Prop("PPSOrderID", lPPSOrderID);
                oPositionParent.set_Prop("PPSOrderPosID", 0);
                oPositionParent.set_Prop("PPSOrderConfigID", m.get_lProp("PPSOrderConfigID"));
                // Header insert, position building and renumbering run in this order and stop at
                // the first failure.
                bool bOk = DynamicObjectTools.gbInsertTable(oClientInfo, m, "tdPPSOrders", "")
                    && fnPositions(oOrder, oPositionParent, cBaseQuantity)
                    && gbReNumberPositions(oClientInfo, lPPSOrderID);
                // The start state is set with the base quantity; a start state type of 0 means
                // none is configured and the order stays without one.
                if (bOk && !bSetNoStartState)
                {
                    int lStartState = PPSOrderStateFunctions.glGetPPSStateTypeIDStart(oClientInfo);
                    if (lStartState != 0) bOk = PPSOrderStateFunctions.gbSetOrderState(oClientInfo, lPPSOrderID, lStartState, cBaseQuantity, true);
                }
                if (!bOk)
                {
                    // The generic message is added only when no step has reported a more specific
                    // error.
                    if (oClientInfo.oErrors.lCount() == 0) oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Produktionsauftrag konnte nicht angelegt werden."));
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return 0;
                }
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                return lPPSOrderID;
            }
            catch (Exception ex)
            {
                // An exception rolls back and adds the generic message together with the exception
                // text.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Produktionsauftrag konnte nicht angelegt werden.") + " " + ex.Message);
                return 0;
            }
        }
        #endregion

        #region Change and delete
        /// <summary>
        /// Sets the order quantity to cQuantity (base unit), recalculates the positions and their
        /// sub-orders and, when the order is started, sets the start state to the new quantity.
        /// </summary>
        public static bool gbChangePPSOrderQuantity(ClientInfo oClientInfo, int lPPSOrderID, decimal cQuantity, bool bReduceQuantity)
        {
            var oOrder = new PPSOrder();
            // A missing order returns false before any transaction is opened.
            if (!oOrder.bLoad(oClientInfo, lPPSOrderID)) return false;
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            // The new quantity is written first; the loaded oOrder still holds the old
            // BaseQuantity.
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdPPSOrders", "BaseQuantity=@Qty", "PPSOrderID=@ID", new QueryParams().AddParamCurr("Qty", cQuantity).AddParamInt("ID", lPPSOrderID));
            // Only the top-level positions are iterated; the first failure rolls back everything,
            // including the quantity update.
            foreach (PPSOrderPos oPos in oOrder.oPositions)
            {
                if (!PPSOrderPosFunctions.gbRecalcPosQuantity(oClientInfo, oPos, bReduceQuantity))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }
            }
            int lStartState = PPSOrderStateFunctions.glGetPPSStateTypeIDStart(oClientInfo);
            // A non-zero State1 marks a started order; orders without it keep no start state.
            if (lStartState != 0 && oOrder.oStates.get_cProp("State1", 0) != 0
                && !PPSOrderStateFunctions.gbSetOrderState(oClientInfo, lPPSOrderID, lStartState, cQuantity, true, bReduceQuantity))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return false;
            }
            oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            return true;
        }

        /// <summary>
        /// Starts an order made without start state: planning type 1 sets the start state, 2 also
        /// schedules it (AutoScheduling, state 2); 0 leaves it as it is.
        /// </summary>
        public static bool gbChangePPSOrderStartState(ClientInfo oClientInfo, int lPPSOrderID, decimal cQuantity, int lPlanningType)
        {
            // Planning type 0 returns true without any change.
            if (lPlanningType == 0) return true;
            int lStartState = PPSOrderStateFunctions.glGetPPSStateTypeIDStart(oClientInfo);
            if (lStartState != 0 && !PPSOrderStateFunctions.gbSetOrderState(oClientInfo, lPPSOrderID, lStartState, cQuantity, true)) return false;
            if (lPlanningType != 2) return true;
            // AutoScheduling is set to -1 before state 2 is set with the same quantity.
            gbSetPPSProperty(oClientInfo, "AutoScheduling", "-1");
            return PPSOrderStateFunctions.gbSetOrderState(oClientInfo, lPPSOrderID, 2, cQuantity, true);
        }

        /// <summary>Deletes the order with its positions (bWithSubOrders: and the sub-orders of its positions), states and calculation.</summary>
        public static bool gbDeletePPSOrder(ClientInfo oClientInfo, int lPPSOrderID, bool bWithSubOrders, bool bSimulated = false)
        {
            var oOrder = new PPSOrder();
            // An order that cannot be loaded counts as already deleted.
            if (!oOrder.bLoad(oClientInfo, lPPSOrderID)) return true;
            var oCache = oClientInfo.oSessionCache;
            // The position deletion code reads bWithSubOrders from the session cache; the previous
            // value (-1 when unset) is saved.
            object vntOld = oCache.gvntGetValue("PPSOrderFunctions", "DeletePPSOrder", "WithSubOrders", -1);
            oCache.gbSetValue("PPSOrderFunctions", "DeletePPSOrder", "WithSubOrders", bWithSubOrders ? -1 : 0);
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            try
            {
                foreach (PPSOrderPos oPos in oOrder.oPositions)
                {
                    // Each position is flagged as simulated or not before its deletion.
                    oPos.oMember.set_Prop("Simulated", bSimulated);
                    if (!PPSOrderPosFunctions.gbDeletePosition(oClientInfo, oPos, false))
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return false;
                    }
                }
                var oParams = new QueryParams().AddParamInt("ID", lPPSOrderID);
                // The order row is deleted last, after its states, journal states and calculation.
                foreach (string sTable in new[] { "tdPPSOrderStates", "tdPPSJournalOrderStates", "tdPPSOrderCalculation", "tdPPSOrders" })
                    DataMethods2.glDBDeletePQ(oClientInfo, sTable, "PPSOrderID=@ID", oParams);
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                return true;
            }
            finally
            {
                // Runs on success, failure and exception, so a surrounding delete sees its own
                // flag again.
                oCache.gbSetValue("PPSOrderFunctions", "DeletePPSOrder", "WithSubOrders", vntOld);
            }
        }
        #endregion
    }
}
