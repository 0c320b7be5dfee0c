/*
 * Returns one page of report rows by joining the shared FROM and WHERE text from msTables and
 * msGetClause with a fixed select list and the attribute fields and tables left by goGetRptHeader.
 * RptGroupValue carries "ProductID;VariantID", for example "17;3", which gsGetRptInfoString later
 * splits to build the group heading.
 */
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
        /// Returns the records that are displayed in the report
        /// </summary>
        /// <param name="oClientInfo">Client-Info</param>
        /// <param name="sParams">Report settings</param>
        /// <param name="lPage">Page index</param>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            ///////////////////////////////
            /// Initialise variables
            Recordset oRstOut;
            int lPageSize;
            string sTables;
            string sSelectExpression;
            string sCboOrder;
            string sClause;
            ///////////////////////////
            /// Get query description
            sTables = msTables(oClientInfo, sParams);
            // If goGetRptHeader has not run, sAttrTables is null, and string concatenation leaves
            // sTables unchanged.
            sTables += sAttrTables;

            // This uses the same reporting page-size setting as glGetRptPageCount, so the page
            // numbers here match the count that method reports.
            lPageSize = Settings.glGetPageSize(oClientInfo, PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            ///Get Fields to select
            sSelectExpression = "CAST(tdProductVariants.ProductID AS VARCHAR(255)) + ';' + CAST(tdProductVariants.VariantID AS VARCHAR(255)) AS RptGroupValue, " + 
                                " MovementDesc, " + 
                                " tdStockSessions.SessionDesc, " + 
                                " tdStockJournalMain.MovementDate, " + 
                                "tdStockJournalWarehouse.QuantityAdded , " + 
                                " tdStockJournalWarehouse.QuantityRemoved , " + 
                                " tdProducts.BaseUnit, WarehouseDesc, tdProductVariants.ProductID as HIDDENProductID, tdProductVariants.VariantID as HIDDENVariantID ";
            // The attribute fields must start with a separator, because they are appended directly
            // after the last fixed column.
            sSelectExpression += sAttrFields;
            ///Sortierung
            sCboOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            sClause = msGetClause(oClientInfo, sParams);
            // Product and variant lead the sort so that rows sharing a RptGroupValue stay next to
            // each other. The user's cboOrder only sorts rows within each group.
            sCboOrder = "tdProductVariants.ProductID,tdProductVariants.VariantID," + sCboOrder;
            ///Query
            oRstOut = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage,
                lPageSize, sSelectExpression, sTables, sClause,
                "", sCboOrder);
            return oRstOut;
        }
    }
}
