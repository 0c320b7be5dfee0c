/*
 * Sorts products, customers or suppliers into A, B and C classes by their cumulative share of
 * turnover or revenue, optionally limited to a range of sales or purchase periods. gbABCAnalysis
 * chooses the statistics table, grouping key and period filter for the target. It reads the grand
 * totals, then walks the grouped rows in descending order of the chosen measure. Rows go to A
 * until the running sum reaches cPercentA percent of the total, then to B until it reaches
 * cPercentB. C is derived as the remainder. With bUpdateBaseData, ABCCategory is first cleared,
 * then A/B are written per row, and finally the still-null rows are set to C; that order is
 * required.
 */
using dorrador.Sys;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Sales.OrderTools
{
    public class ABCAnalysisResultItem
    {
        /// <summary>
        /// Cumulative percentage limit of the class; the C item always gets 100.
        /// </summary>
        public decimal cPercent;
        public int lCount; 
        public decimal cSumTurnover; 
        public decimal cSumRevenue; 
    }

    public class ABCAnalysisResult
    {
        public ABCAnalysisResultItem oResultA;
        public ABCAnalysisResultItem oResultB;
        public ABCAnalysisResultItem oResultC;
    }

    public class ABCAnalysis
    {
		/// <summary>
		/// A period of 0 leaves that bound open. cPercentB is cumulative, so it must exceed
		/// cPercentA for B to receive rows. oResult is replaced with a new object, and the shown
		/// code always returns true.
		/// </summary>
		public static bool gbABCAnalysis(ClientInfo oClientInfo, wfEnumABCTargets lType, wfEnumABCTypes lSubType, int lPeriodFrom, int lPeriodTo, decimal cPercentA, decimal cPercentB, bool bUpdateBaseData, ref ABCAnalysisResult oResult) 
        {
			string sTable = "";
            string sField = "";
            string sClause = "";
            string sGroupBy = "";
            string sOrderBy = "";
            string sBaseDataTable = "";
            decimal cMaxCriterium = 0;
            decimal cSumTurnover = 0;
            decimal cSumRevenue = 0;
            decimal cSumCriteriumTurnover = 0;
            decimal cSumCriteriumRevenue = 0;
            decimal cLimitA;
            decimal cLimitB;
            decimal cSum = 0;
            Recordset oRecordset; 


            //Parameter setzen
            switch (lType)
            {
                case wfEnumABCTargets.wfEnumABCTargetProducts:
                    sTable = "tdStatSalesProducts";
                    sBaseDataTable = "tdProducts";
                    sGroupBy = "ProductID";
                    sField = "SUM(Turnover),SUM(Revenue)";

                    //ggf. Zeitbezug setzen
                    if (lPeriodFrom != 0) sClause = DataTools.gsClauseAnd(sClause, "SalesPeriod>=" + lPeriodFrom);
                    if (lPeriodTo != 0) sClause = DataTools.gsClauseAnd(sClause, "SalesPeriod<=" + lPeriodTo);

                    //Combination würde Umsätze verdoppeln
                    sClause = DataTools.gsClauseAnd(sClause, "(CombinationsMark=0 OR CombinationsMark=1)");

                    break;
                case wfEnumABCTargets.wfEnumABCTargetCustomers:
                    sTable = "tdStatSalesCustomers";
                    sBaseDataTable = "tdCustomers";
                    sGroupBy = "CustomerID";
                    sField = "SUM(Turnover),SUM(Revenue)";

                    //ggf. Zeitbezug setzen
                    if (lPeriodFrom != 0) sClause = DataTools.gsClauseAnd(sClause, "SalesPeriod>=" + lPeriodFrom);
                    if (lPeriodTo != 0) sClause = DataTools.gsClauseAnd(sClause, "SalesPeriod<=" + lPeriodTo);
                    break;
                case wfEnumABCTargets.wfEnumABCTargetSuppliers:
                    // Supplier statistics only select a constant 0 as revenue, so revenue ranking
                    // is overridden with turnover.
                    lSubType = wfEnumABCTypes.wfEnumABCTypeTurnover;
                    sTable = "tdStatPurchaseSuppliers";
                    sBaseDataTable = "tdSuppliers";
                    sGroupBy = "SupplierID";
                    sField = "SUM(Turnover),0";

                    //ggf. Zeitbezug setzen
                    if (lPeriodFrom != 0) sClause = DataTools.gsClauseAnd(sClause, "PurchasePeriod>=" + lPeriodFrom);
                    if (lPeriodTo != 0) sClause = DataTools.gsClauseAnd(sClause, "PurchasePeriod<=" + lPeriodTo);
                    break;
            }

            //evtl. Basisdaten löschen
            if (bUpdateBaseData) DataMethods2.glDBUpdate(oClientInfo, sBaseDataTable, "ABCCategory=NULL", ""); 

            //Summe holen
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sField, sTable, sClause, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // This query has no grouping, so it yields one row of totals. Column 0 is the total
            // turnover and column 1 the total revenue (0 for suppliers).
            cMaxCriterium = oRecordset[0].cValue;
            cSumRevenue = oRecordset[1].cValue;

            switch (lSubType)
            {
                case wfEnumABCTypes.wfEnumABCTypeTurnover:
                    sOrderBy = "SUM(Turnover) DESC";
                    cSum = cMaxCriterium;
                    break;
                case wfEnumABCTypes.wfEnumABCTypeRevenue:
                    sOrderBy = "SUM(Revenue) DESC";
                    cSum = cSumRevenue;
                    break;
            }

            // Example: with cSum 1000, cPercentA 80 and cPercentB 95, the limits are 800 and 950.
            cLimitA = cSum * cPercentA / 100;
            cLimitB = cSum * cPercentB / 100;

            oResult = new ABCAnalysisResult();
            oResult.oResultA = new ABCAnalysisResultItem();
            oResult.oResultB = new ABCAnalysisResultItem();
            oResult.oResultC = new ABCAnalysisResultItem();
            oResult.oResultA.cPercent = cPercentA;
            oResult.oResultB.cPercent = cPercentB;
            oResult.oResultC.cPercent = 100;

            // Each row holds the group ID in column 0, turnover in column 1 and revenue in column
            // 2, sorted by the chosen measure descending.
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sGroupBy + "," + sField, sTable, sClause, sGroupBy, sOrderBy, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!oRecordset.EOF)
            {
                // The test uses the running sum before the current row is added, so the row that
                // crosses a limit still joins that class. Example with limits 800/950: rows of 500
                // and 400 both go to A (0 and 500 are below 800). The next row goes to B because
                // 900 is below 950. Once the running sum reaches the B limit, the loop stops and
                // all later rows fall to C.
                if (cSumTurnover < cLimitA)
                {
                    oResult.oResultA.lCount += 1;
                    oResult.oResultA.cSumTurnover += oRecordset[1].cValue;
                    oResult.oResultA.cSumRevenue += oRecordset[2].cValue;
                    if (bUpdateBaseData) DataMethods2.glDBUpdate(oClientInfo, sBaseDataTable, "ABCCategory='A'", sGroupBy + " = " + oRecordset[0].lValue);
                }
                else if (cSumTurnover < cLimitB)
                {
                    oResult.oResultB.lCount += 1;
                    oResult.oResultB.cSumTurnover += oRecordset[1].cValue;
                    oResult.oResultB.cSumRevenue += oRecordset[2].cValue;
                    if (bUpdateBaseData) DataMethods2.glDBUpdate(oClientInfo, sBaseDataTable, "ABCCategory='B'", sGroupBy + " = " + oRecordset[0].lValue);
                }
                else break;

                //Umsatz aller Criterien
                cSumCriteriumTurnover += oRecordset[1].cValue;
                cSumCriteriumRevenue += oRecordset[2].cValue;

                //bis zutreffender Kategorie
                if (lSubType == wfEnumABCTypes.wfEnumABCTypeTurnover) cSumTurnover += oRecordset[1].cValue;
                else cSumTurnover += oRecordset[2].cValue;

                oRecordset.MoveNext();
            }
            

            // The count covers every base-table row, including those with no statistics in the
            // period, minus the A and B rows.
            oResult.oResultC.lCount = DataMethods.glGetDBCount(oClientInfo, sBaseDataTable, "", "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) - oResult.oResultA.lCount - oResult.oResultB.lCount;
            // C sums are the grand totals minus A and B, so they include every row the loop never
            // reached.
            oResult.oResultC.cSumTurnover = cMaxCriterium - oResult.oResultA.cSumTurnover - oResult.oResultB.cSumTurnover; 
            oResult.oResultC.cSumRevenue = cSumRevenue - oResult.oResultA.cSumRevenue - oResult.oResultB.cSumRevenue; 

            // Only rows still NULL after the initial clear and the per-row A/B updates get C.
            // Without the clear at the start, stale categories from earlier runs would survive.
            if (bUpdateBaseData) DataMethods2.glDBUpdate(oClientInfo, sBaseDataTable, "ABCCategory='C'", "ABCCategory IS NULL");

			return true;
        }

    }
}
