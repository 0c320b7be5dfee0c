using dorrador.TalsaLor.Stock.StockMain;
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.ProductUnits;

namespace dorrador.TalsaLor.Manufacturing.Components
{
    /// <summary>
    /// Bills of materials: tdComponents (per product and variant, VersionID, Status 1 = released,
    /// ValidFrom/ValidTo) and their positions tdComponentPos (ParentID 0 = top level; Quantity per
    /// one unit of the bill in ComponentPosUnit).
    /// </summary>
    public static class Functions
    {
        /// <summary>The released bill valid today of the product: the variant's own first, else the product's; highest version. 0 when none.</summary>
        public static int glGetReleasedComponent(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ComponentID", "tdComponents",
                "ProductID=@Prod AND Status=1 AND ISNULL(VariantID,0) IN (0,@Var) AND (ValidFrom IS NULL OR ValidFrom<=@Today) AND (ValidTo IS NULL OR ValidTo>=@Today)",
                new QueryParams().AddParamInt("Prod", lProductID).AddParamInt("Var", Math.Max(lVariantID, 0)).AddParamDateTime("Today", DateTime.Today), "", "ISNULL(VariantID,0) DESC, VersionID DESC");
            return oRs.EOF ? 0 : oRs[0].lValue;
        }

        /// <summary>
        /// The positions of type nPosType needed for cBaseQuantity units of the bill, as members (the
        /// position's columns plus CalcQuantity in its unit, CalcBaseQuantity and BaseUnit of the product).
        /// bRecursive explodes nested bills (type wfComponent) into their positions; bSumUp adds up equal
        /// product/variant members. null when there are none.
        /// </summary>
        public static Collection gcolGetPlainComponentMembers(ClientInfo oClientInfo, int lComponentID, decimal cBaseQuantity, PublicEnums.wfEnumComponentPosTypes nPosType, bool bRecursive, bool bSumUp)
        {
            var colMembers = new Collection();
            mAddMembers(oClientInfo, colMembers, lComponentID, 0, cBaseQuantity, nPosType, bRecursive, bSumUp);
            return colMembers.Count() == 0 ? null : colMembers;
        }

        private static void mAddMembers(ClientInfo oClientInfo, Collection colMembers, int lComponentID, int lParentID, decimal cQuantity, PublicEnums.wfEnumComponentPosTypes nPosType, bool bRecursive, bool bSumUp)
        {
            var colPos = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdComponentPos", "ComponentID=@ID AND ParentID=@Parent",
                new QueryParams().AddParamInt("ID", lComponentID).AddParamInt("Parent", lParentID), "", "ComponentPosID").goDynObjectList();
            foreach (DynamicObject oPos in colPos)
            {
                decimal cPosQuantity = oPos.get_cProp("Quantity") * cQuantity;
                int lType = oPos.get_lProp("ComponentPosTypeID");
                if (bRecursive && lType == (int)PublicEnums.wfEnumComponentPosTypes.wfComponent)
                {
                    int lSubID = oPos.get_lProp("ReferenceKeyVersionID") > 0
                        ? DataMethods.glGetDBValuePQ(oClientInfo, "ComponentID", "tdComponents", "ProductID=@Prod AND VersionID=@Ver",
                            new QueryParams().AddParamInt("Prod", oPos.get_lProp("ReferenceKeyID")).AddParamInt("Ver", oPos.get_lProp("ReferenceKeyVersionID")))
                        : glGetReleasedComponent(oClientInfo, oPos.get_lProp("ReferenceKeyID"), oPos.get_lProp("ReferenceKeyVariantID"));
                    if (lSubID > 0) mAddMembers(oClientInfo, colMembers, lSubID, 0, cPosQuantity, nPosType, bRecursive, bSumUp);
                    continue;
                }
                if (lType != (int)nPosType) continue;
                decimal cBase = cPosQuantity;
                string sBaseUnit = "";
                decimal cFactor = 0;
                int lDecimals = 0;
                ProductUnit.gbConvertToBaseUnit(oClientInfo, cPosQuantity, oPos.get_sProp("ComponentPosUnit"), oPos.get_lProp("ReferenceKeyID"), ref cBase, ref sBaseUnit, ref cFactor, ref lDecimals);
                string sKey = oPos.get_lProp("ReferenceKeyID") + "_" + oPos.get_lProp("ReferenceKeyVariantID");
                if (bSumUp && colMembers.get_bItemExists(sKey))
                {
                    var oMember = (DynamicObject)colMembers[sKey];
                    oMember["CalcQuantity"] = oMember.get_cProp("CalcQuantity") + cPosQuantity;
                    oMember["CalcBaseQuantity"] = oMember.get_cProp("CalcBaseQuantity") + cBase;
                    continue;
                }
                oPos["CalcQuantity"] = cPosQuantity;
                oPos["CalcBaseQuantity"] = cBase;
                oPos["BaseUnit"] = sBaseUnit;
                colMembers.Add(oPos, bSumUp ? sKey : "");
            }
        }

        /// <summary>
        /// The variant of the referenced product to build into the parent variant: the fixed lRefVariantID,
        /// else the product's variant whose dimension values agree with the parent variant's on the shared
        /// dimensions (at least one). 0 when none matches.
        /// </summary>
        public static int glGetVariantID(ClientInfo oClientInfo, int lParentVariantID, int lRefProductID, int lRefVariantID)
        {
            if (lRefVariantID > 0) return lRefVariantID;
            return DataMethods.glGetDBValuePQ(oClientInfo, "MIN(pv.VariantID)", "tdProductVariants pv",
                "pv.ProductID=@Prod AND EXISTS (SELECT 1 FROM tdDimensionCombinations c INNER JOIN tdDimensionCombinations p ON p.DimensionID=c.DimensionID AND p.DimensionValueID=c.DimensionValueID AND p.VariantID=@Parent WHERE c.VariantID=pv.VariantID)" +
                " AND NOT EXISTS (SELECT 1 FROM tdDimensionCombinations c INNER JOIN tdDimensionCombinations p ON p.DimensionID=c.DimensionID AND p.VariantID=@Parent WHERE c.VariantID=pv.VariantID AND c.DimensionValueID<>p.DimensionValueID)",
                new QueryParams().AddParamInt("Prod", lRefProductID).AddParamInt("Parent", lParentVariantID));
        }

        /// <summary>Deletes the position of the bill with all positions below it.</summary>
        public static bool gbDeleteComponentPos(ClientInfo oClientInfo, int lComponentID, int lComponentPosID, PublicEnums.wfEnumComponentDeleteTypes nDeleteType)
        {
            var oParams = new QueryParams().AddParamInt("ID", lComponentID).AddParamInt("Pos", lComponentPosID);
            foreach (DynamicObject oChild in DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ComponentPosID", "tdComponentPos", "ComponentID=@ID AND ParentID=@Pos", oParams).goDynObjectList())
                gbDeleteComponentPos(oClientInfo, lComponentID, oChild.get_lProp("ComponentPosID"), nDeleteType);
            return DataMethods2.glDBDeletePQ(oClientInfo, "tdComponentPos", "ComponentID=@ID AND ComponentPosID=@Pos", oParams) == 1;
        }

        /// <summary>Stock of the product for the release check: on hand (lStockProofType 0) or available at dtProofDate.</summary>
        public static decimal gcGetProductStock(ClientInfo oClientInfo, int lProductID, int lVariantID, DateTime dtProofDate, int lStockProofType) =>
            lStockProofType == 0 ? StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, "")
                : StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, "", -1, 0, 0, oClientInfo.oClientProperties.lDivisionNr, dtProofDate);
    }
}
