using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Manufacturing.ProductionOrders
{
    /// <summary>Production order helpers: warehouses and external production of positions.</summary>
    public static class Functions
    {
        /// <summary>Stock movement types (tdStockSessionPos.MovementType) of production: 19 in from production, 21 out to production.</summary>
        public enum wfEnumStockMovements { stmSales = 2, stmAssemblyWarehouse = 19, smMaterialRequest = 20, smBasicProduction = 21 }

        /// <summary>
        /// The warehouse of the product for the movement (tdProductStockInfo of division 0, or of the current
        /// division for division-dependent products): materials leave the manufacturing-out warehouse, results
        /// enter the manufacturing-in warehouse, each falling back to the main warehouse. 0 when none.
        /// </summary>
        public static int glGetMainWarehouseID(ClientInfo oClientInfo, int lProductID, int lVariantID, wfEnumStockMovements nMovement)
        {
            var oParams = new QueryParams().AddParamInt("Prod", lProductID);
            bool bDivision = DataMethods.glGetDBValuePQ(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=@Prod", oParams) != 0;
            oParams.AddParamInt("Div", bDivision ? oClientInfo.oClientProperties.lDivisionNr : 0);
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "MainWarehouse, ManufacturingWarehouseIn, ManufacturingWarehouseOut", "tdProductStockInfo", "ProductID=@Prod AND DivisionNr=@Div", oParams);
            if (oRs.EOF) return 0;
            int lWarehouseID = nMovement == wfEnumStockMovements.smMaterialRequest || nMovement == wfEnumStockMovements.smBasicProduction ? oRs["ManufacturingWarehouseOut"].lValue
                : nMovement == wfEnumStockMovements.stmAssemblyWarehouse ? oRs["ManufacturingWarehouseIn"].lValue : 0;
            return lWarehouseID != 0 ? lWarehouseID : oRs["MainWarehouse"].lValue;
        }

        /// <summary>True when the external production type (tdComponentPosExternalProductionTypes) really produces externally, i.e. is not for information only.</summary>
        public static bool gbIsExternalProduction(ClientInfo oClientInfo, int lExternalProductionTypeID) =>
            lExternalProductionTypeID > 0 && DataMethods.gbDBExistsPQ(oClientInfo, "ExternalProductionTypeID", "tdComponentPosExternalProductionTypes",
                "ExternalProductionTypeID=@Type AND ISNULL(IsInformation,0)=0", new QueryParams().AddParamInt("Type", lExternalProductionTypeID));
    }
}
