using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using ComponentFunctions = dorrador.TalsaLor.Manufacturing.Components.Functions;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// PPS properties (tdPPSGeneralProperties, overridden per order configuration in
    /// tdPPSOrderConfigTemplateValues) and the life of a PPS order: create (from a bill of materials,
    /// a proposal, another order), change quantity and start state, number, close, delete.
    /// </summary>
    public static partial class PPSOrderFunctions
    {
        private const string msCache = "PPSProperties";

        #region Properties
        /// <summary>
        /// Value of a PPS property: a value set for the session (gbSetPPSProperty), a cached value of the
        /// configuration (gbCachePPSProperty), the configuration's own value, the general value, sDefault.
        /// </summary>
        public static string gsGetPPSProperty(ClientInfo oClientInfo, string sPropertyName, string sDefault, int lPPSOrderConfigID)
        {
            var oCache = oClientInfo.oSessionCache;
            if (oCache.gbExistsValue(msCache, "Session", sPropertyName)) return oCache.gsGetValue(msCache, "Session", sPropertyName);
            if (oCache.gbExistsValue(msCache, lPPSOrderConfigID.ToString(), sPropertyName)) return oCache.gsGetValue(msCache, lPPSOrderConfigID.ToString(), sPropertyName);
            var oParams = new QueryParams().AddParamString("Name", sPropertyName).AddParamInt("ID", lPPSOrderConfigID);
            if (lPPSOrderConfigID != 0)
            {
                var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PropertyValue", "tdPPSOrderConfigTemplateValues", "PPSOrderConfigID=@ID AND PropertyName=@Name", oParams);
                if (!rs.EOF) return rs[0].sValue;
            }
            var rsGeneral = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PropertyValue", "tdPPSGeneralProperties", "PropertyName=@Name", oParams);
            return rsGeneral.EOF || rsGeneral[0].sValue == "" ? sDefault : rsGeneral[0].sValue;
        }

        public static int glGetPPSProperty(ClientInfo oClientInfo, string sPropertyName, int lDefault, int lPPSOrderConfigID) =>
            DataTypeFunctions.glCInt(gsGetPPSProperty(oClientInfo, sPropertyName, lDefault.ToString(), lPPSOrderConfigID));

        /// <summary>Property of the configuration given as text (empty = general value); 0 when not set.</summary>
        public static int glGetPPSProperty(ClientInfo oClientInfo, string sPropertyName, string sPPSOrderConfigID = "") =>
            glGetPPSProperty(oClientInfo, sPropertyName, 0, DataTypeFunctions.glCInt(sPPSOrderConfigID));

        /// <summary>Whether the property of the configuration is cached in this session.</summary>
        public static bool gbCheckPPSProperty(ClientInfo oClientInfo, string sPropertyName, int lPPSOrderConfigID) =>
            oClientInfo.oSessionCache.gbExistsValue(msCache, lPPSOrderConfigID.ToString(), sPropertyName);

        public static bool gbCachePPSProperty(ClientInfo oClientInfo, string sPropertyName, string sValue, int lPPSOrderConfigID) =>
            oClientInfo.oSessionCache.gbSetValue(msCache, lPPSOrderConfigID.ToString(), sPropertyName, sValue);

        /// <summary>Sets a property for the rest of the session, for every configuration.</summary>
        public static bool gbSetPPSProperty(ClientInfo oClientInfo, string sPropertyName, string sValue) =>
            oClientInfo.oSessionCache.gbSetValue(msCache, "Session", sPropertyName, sValue);

        /// <summary>Whether PPS orders are in use (general property UsePPSOrders).</summary>
        public static bool gbGetUsePPSOrders(ClientInfo oClientInfo) => glGetPPSProperty(oClientInfo, "UsePPSOrders") != 0;

        public static int glGetStockMovementTypeAdd(ClientInfo oClientInfo) => glGetPPSProperty(oClientInfo, "StockMovementTypeAdd", 1, 0);

        public static int glGetStockMovementTypeRemove(ClientInfo oClientInfo) => glGetPPSProperty(oClientInfo, "StockMovementTypeRemove", 2, 0);

        /// <summary>Movement type of the scrap entry; the add type when none is set.</summary>
        public static int glGetStockMovementTypeAddScrap(ClientInfo oClientInfo) => glGetPPSProperty(oClientInfo, "StockMovementTypeAddScrap", glGetStockMovementTypeAdd(oClientInfo), 0);
        #endregion

        #region Order data
        /// <summary>Top order of the tree of sub-orders (ParentPPSOrderID) of lPPSOrderID.</summary>
        public static int glGetMainPPSOrderID(ClientInfo oClientInfo, int lPPSOrderID)
        {
            for (int lLevel = 0; lLevel < 100; lLevel++)
            {
                int lParentID = DataMethods.glGetDBValuePQ(oClientInfo, "ParentPPSOrderID", "tdPPSOrders", "PPSOrderID=@ID", new QueryParams().AddParamInt("ID", lPPSOrderID));
                if (lParentID == 0) break;
                lPPSOrderID = lParentID;
            }
            return lPPSOrderID;
        }

        /// <summary>Bill of materials of the product: the version lVersionID, else the released one.</summary>
        public static int glGetComponentID(ClientInfo oClientInfo, int lProductID, int lVariantID, int lVersionID)
        {
            if (lVersionID == 0) return ComponentFunctions.glGetReleasedComponent(oClientInfo, lProductID, lVariantID);
            return DataMethods.glGetDBValuePQ(oClientInfo, "ComponentID", "tdComponents", "ProductID=@Prod AND VersionID=@Ver",
                new QueryParams().AddParamInt("Prod", lProductID).AddParamInt("Ver", lVersionID));
        }

        /// <summary>Whether the bill holds an inactive product.</summary>
        public static bool gbComponentWithInactiveProducts(ClientInfo oClientInfo, int lComponentID) =>
            DataMethods.gbDBExistsPQ(oClientInfo, "p.ProductID", "tdComponentPos cp INNER JOIN tdProducts p ON cp.ReferenceKeyID=p.ProductID",
                "cp.ComponentID=@ID AND cp.ComponentPosTypeID=@Type AND p.InActive<>0",
                new QueryParams().AddParamInt("ID", lComponentID).AddParamInt("Type", (int)PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct));

        /// <summary>
        /// Scrap factor of the order: with AddScrapQuantity (-1) the quantities include the scrap, so a
        /// sub-order needs (100 + ScrapPercentage) / 100 per unit; else 1.
        /// </summary>
        public static decimal gcGetOrderScrapFactor(ClientInfo oClientInfo, int lPPSOrderID)
        {
            var oOrder = new PPSOrder();
            return oOrder.bLoad(oClientInfo, lPPSOrderID, false, false) ? gcGetOrderScrapFactor(oClientInfo, oOrder) : 1;
        }

        public static decimal gcGetOrderScrapFactor(ClientInfo oClientInfo, PPSOrder oPPSOrder)
        {
            if (glGetPPSProperty(oClientInfo, "AddScrapQuantity", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)) != -1) return 1;
            return (100 + oPPSOrder.oMember.get_cProp("ScrapPercentage", 0)) / 100;
        }

        /// <summary>Next order number: PPS property PPSOrderNumberPrefix and a counter.</summary>
        public static string gsGetNewPPSOrderNumber(ClientInfo oClientInfo) =>
            gsGetPPSProperty(oClientInfo, "PPSOrderNumberPrefix", "PA", 0) + RecordID.glGetNextRecordID(oClientInfo, "PPSOrderNumber").ToString();

        /// <summary>Writes IsClosed of the order.</summary>
        public static bool gbSetClosed(ClientInfo oClientInfo, int lPPSOrderID, int lIsClosed)
        {
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdPPSOrders", "IsClosed=@Closed", "PPSOrderID=@ID", new QueryParams().AddParamInt("Closed", lIsClosed).AddParamInt("ID", lPPSOrderID));
            return true;
        }

        /// <summary>Numbers the positions of the order by PosIndex per parent: 1, 2 … and below a position "1.1", "1.2" ….</summary>
        public static bool gbReNumberPositions(ClientInfo oClientInfo, int lPPSOrderID)
        {
            var rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PPSOrderPosID, ISNULL(ParentPosID,0) AS ParentPosID", "tdPPSOrderPositions", "PPSOrderID=@ID",
                new QueryParams().AddParamInt("ID", lPPSOrderID), "", "PosIndex, PPSOrderPosID");
            var colRows = rs.goDynObjectList();
            mReNumber(oClientInfo, colRows, 0, "");
            return true;
        }

        private static void mReNumber(ClientInfo oClientInfo, System.Collections.Generic.List<DynamicObject> colRows, int lParentPosID, string sPrefix)
        {
            int lIndex = 0;
            foreach (DynamicObject oRow in colRows)
            {
                if (oRow.get_lProp("ParentPosID") != lParentPosID) continue;
                string sNumber = sPrefix + (++lIndex).ToString();
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdPPSOrderPositions", "PosIndex=@Index, PosNumber=@Number", "PPSOrderPosID=@ID",
                    new QueryParams().AddParamInt("Index", lIndex).AddParamString("Number", sNumber).AddParamInt("ID", oRow.get_lProp("PPSOrderPosID")));
                mReNumber(oClientInfo, colRows, oRow.get_lProp("PPSOrderPosID"), sNumber + ".");
            }
        }
        #endregion
    }
}
