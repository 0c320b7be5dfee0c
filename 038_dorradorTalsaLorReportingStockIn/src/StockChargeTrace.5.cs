/*
 * Holds the page count and the two helpers that the data queries share. msTables builds the joined
 * FROM text, and msGetClause turns the XML settings in sParams into WHERE text. glGetRptPageCount
 * counts rows over those two alone, without the attribute tables that grsGetRptBody adds, and
 * derives the number of pages from the reporting page size. The filters cover stock state, product
 * range, charge-number range, product group, a charge-name search and entity permissions.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

using PublicEnums = dorrador.Sys.Main.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    /// <summary>
    /// Reporting for charge fitered by stock situation
    /// </summary>
    public partial class StockChargeTrace : IRptInterface
    {
        /// <summary>
        /// Returns the page count of this report
        /// </summary>
        /// <param name="oClientInfo">Client-Info</param>
        /// <param name="sParams">Report settings</param>
        /// <param name="sInfoText">Output the number of records that are displayed here</param>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lRecordCount, lPageSize;
            string sTables;
            string sClause;

            sTables = msTables(oClientInfo, sParams);
            sClause = msGetClause(oClientInfo, sParams);
            ///Get number of rows
            lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause);

            ///Calculate page count
            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // This is ceiling division. With 45 rows and a page size of 20, (44 / 20) + 1
                // gives 3 pages. With exactly 40 rows, (39 / 20) + 1 gives 2.
                return ((lRecordCount - 1) / lPageSize) + 1;
            }
            else
                return 0;
        }

        private string msTables(ClientInfo oClientInfo, string sParams)
        {
            string sTables;
            // Links warehouse journal rows to their product, variant, session position, movement
            // type, warehouse and session. It then goes through the product's dimensions, keeping
            // only dimension types with IsCharge = -1, and through the variant's dimension
            // combination to the matching tdCharges row aliased c, which the clause and attribute
            // columns refer to.
            sTables = "tdStockJournalMain WITH (NOLOCK)  " +
                "inner join tdStockJournalWarehouse WITH (NOLOCK)  " +
                "on tdStockJournalMain.JournalMainID = tdStockJournalWarehouse.JournalMainID " +
                "inner join tdProducts WITH (NOLOCK)  " +
                "on tdStockJournalMain.ProductID = tdProducts.ProductID " +
                "inner join tdProductVariants WITH (NOLOCK)  " +
                "on tdProductVariants.VariantID = tdStockJournalWarehouse.VariantID and tdProductVariants.ProductID = tdStockJournalMain.ProductID " +
                "inner join tdStockSessionPos WITH (NOLOCK)  " +
                "on tdStockSessionPos.PosID = tdStockJournalMain.PosID " +
                "inner join tdStockMovementTypes WITH (NOLOCK)  " +
                "on tdStockMovementTypes.MovementID = tdStockSessionPos.Movementtype " +
                "inner join tdWarehouses WITH (NOLOCK)  " +
                "on tdWarehouses.WarehouseID = tdStockJournalWarehouse.WarehouseID " +
                "inner join tdStockSessions WITH (NOLOCK)  " +
                "on tdStockSessionPos.SessionID = tdStockSessions.SessionID " +
                "INNER JOIN tdProductDimensions pd " +
                " WITH (NOLOCK) ON tdProducts.ProductID = pd.ProductID " +
                "INNER JOIN tdDimensions d " +
                " WITH (NOLOCK) ON pd.DimensionID = d.DimensionID " +
                " INNER JOIN tdDimensionTypes dt " +
                " WITH (NOLOCK) ON d.DimensionType = dt.DimensionTypeID AND dt.IsCharge = -1 " +
                "INNER JOIN tdDimensionCombinations dc " +
                " WITH (NOLOCK) ON dc.DimensionID=d.DimensionID AND tdProductVariants.VariantID=dc.VariantID " +
                " INNER JOIN tdCharges c " +
                " WITH (NOLOCK) ON c.DimensionID = dc.DimensionID AND c.ChargeID=dc.DimensionValueID ";


            return sTables;
        }

        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause, sExp, sCondition, sAccess;

            // A correlated subquery gives the current total stock of the row's product and
            // variant, and isnull turns a variant with no stock rows into 0. cboSerialState then
            // appends a comparison to it, or, for the value "0", drops the stock condition
            // entirely.
            sClause = "(select isnull(sum(WarehouseQuantity) ,0) from tdStockMain inner join tdStockWarehouses on tdStockWarehouses.StockMainID = tdStockMain.StockMainID where tdProductVariants.ProductID=tdStockMain.ProductID and tdProductVariants.VariantID = tdStockWarehouses.VariantID)";
            switch (XmlFunctions.gsGetXMLText(sParams, "cboSerialState", ""))
            {
                case "0": // Keine Filterung
                    sClause = "";
                    break;
                case "1": // Auf Lager
                    sClause += " > 0";
                    break;
                case "2": // Entnommen
                    sClause += " = 0";
                    break;
                case "3": // Auf Lager (negativ)
                    sClause += " < 0";
                    break;
            }

            int lProductFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductFrom", ""));
            int lProductTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductTo", ""));
            // Equal, positive product IDs select that single product: with both set to 42, the
            // clause is tdProducts.ProductID=42. Otherwise the product-number range is built from
            // the control:expression template, where $1 takes the control's value.
            if (lProductFrom == lProductTo && lProductFrom > 0)
            {
                sClause = sClause.gsClauseAnd("tdProducts.ProductID=" + lProductFrom);
            }
            else
            {
                sExp = "txtProductFromExt:tdProducts.ProductNumber>='$1';txtProductToExt:tdProducts.ProductNumber<='$1'";
                sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sExp, sParams));
            }

            sExp = "txtChargeFromExt:c.ChargeNumber>='$1';txtChargeToExt:c.ChargeNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sExp, sParams));

            sExp = "txtProductGroupExt:tdProducts.ProductGroup='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sExp, sParams));

            sCondition = XmlFunctions.gsGetXMLText(sParams, "txtChargeName", "");
            if (sCondition.bIsNotNullOrEmpty())
            {
                // Asterisks become SQL wildcards and the term is wrapped in % on both sides. For
                // example, "AB*7" becomes "%AB%7%", which matches anywhere in the charge name,
                // number or description.
                sCondition = sCondition.Replace('*', '%');
                if (StringFunctions.Left(sCondition, 1) != "%")
                    sCondition = "%" + sCondition;
                if (StringFunctions.Right(sCondition, 1) != "%")
                    sCondition += "%";
                sClause = DataTools.gsClauseAnd(sClause, 
                    "(c.ChargeName LIKE " + sCondition.gs2Sql() + " OR c.ChargeNumber Like " + sCondition.gs2Sql() + " OR c.ChargeDescription Like " + sCondition.gs2Sql() + ")");
            }

            // The permission clause for StockMovementTypes is appended last, after the charge-type
            // and variant conditions. VariantID > 0 keeps only journal rows that have a variant.
            sAccess = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "StockMovementTypes", "");
            sClause = DataTools.gsClauseAnd(sClause, "dt.IsCharge = -1");
            sClause = sClause.gsClauseAnd("tdStockJournalWarehouse.VariantID > 0");
            sClause = DataTools.gsClauseAnd(sClause, sAccess);


            return sClause;
        }
    }
}
