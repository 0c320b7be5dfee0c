/*
 * Turns a project's recorded hiring times into customer sales orders, in two phases that share the
 * customer, filters and running result. Phase one finds the customer's existing orders on the
 * project whose positions carry qualifying time rows, creates a new order from each, rebuilds
 * every copied position's quantity or flat price and text from those times, optionally appends
 * add-on positions, and stamps the consumed time rows. Phase two gathers time rows booked directly
 * on the project, open project order positions and project add-ons into one further order. Each
 * saved order gets a tdHRMOrders row whose id marks the time rows it consumed, and is returned as
 * a CustomerOrder. Any exception clears the list and returns a single entry with order id 0 and
 * the error text.
 */
#region Imports
using System;
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Sales.Orders;
using Constants = dorrador.Sys.Data.Constants;
using dorrador.TalsaLor.Sales.Prices;

using PublicEnums = dorrador.TalsaLor.Sales.Orders.PublicEnums;
#endregion
namespace dorrador.TalsaLor.Projects
{
	public partial class CustomerOrders
	{
		/// <summary>
		/// Returns null, not an empty list, when the project's state is flagged NoCalculation, so
		/// callers must check for null. A date bound is added to the filters only when it differs
		/// from DataTypeFunctions.dtNull. lMode Unchanged limits work to time rows whose
		/// IsCalculated is null or 0, while BalanceErased and any other value add no such filter.
		/// The split flags decide how positions are broken down and labelled: by activity, by
		/// resource and by working day.
		/// </summary>
		private static List<CustomerOrder> moCreateProjectOrder(ClientInfo oClientInfo, int lProjectID, DateTime dtStartDate = default(DateTime), DateTime dtEndDate = default(DateTime), int lEntityID = 6100, int lSalesOrderTypeID = 0, int lMode = (int) Constants.IsCalculated_Values.Unchanged, bool bSplitIntoActivities = false, bool bCalculateAddOns = true, bool bSplitIntoResources2 = false, bool bSplitIntoDays = false, string sOrderBy1 = "", string sOrderBy2 = "", string sOrderBy3 = "", string sOrderBy4 = "", bool bGroupAddOns = false, string sAddOnGroupDesc = "Zulagen", bool bShowNonCostPositions = false, bool bAllDivisionsOrders = false)
		{
            // The default parameter value only covers an omitted argument, so an explicit null or
            // empty description is replaced here with the same literal.
            if (sAddOnGroupDesc.bIsNullOrEmpty()) sAddOnGroupDesc = "Zulagen";

            // Holds the id returned by the most recent save. Both phases use it to decide whether
            // to append a CustomerOrder, and it is reset to 0 before phase two so an id from phase
            // one cannot start phase two's closing steps.
            int lRetVal = 0;
             
			int lProductID;
			string sSQL, sColumnClause, sFromClause, sWhereClause, sGroupByClause, sOrderClause, sObject;
			SalesOrder oSalesOrder = null;
			SalesOrderPos oPosition = null;
			string sQuery;
			int lResourceID;
			Recordset oRS;
			int lCostCenterID;
			string sUnit = "";
			// Receives the converted quantity by ref from gbConvertUnitToUnit. When no base unit
			// is configured, the raw time sum is assigned instead.
			decimal dBaseQty = default(decimal);
			List<CustomerOrder> oCustomerOrderList = new List<CustomerOrder>();
            // sTimeBaseUnit is the source unit for converting time sums and is also appended after
            // the hour figures written into position texts. When a product's base unit equals
            // sTimeOverallUnit, phase one switches that position from hours-as-quantity to a
            // single flat price.
            string sTimeBaseUnit = GeneralProperties.gsGetGeneralProperty(oClientInfo, "timeinput_base_unit", "");
            string sTimeOverallUnit = GeneralProperties.gsGetGeneralProperty(oClientInfo, "timeinput_overall_unit");
            // The first flag asks for a project text position in each created order. The second
            // rounds every time sum per time type before it is converted or summed.
            bool bSetProjectIDInPosText = GeneralProperties.gbGetGeneralProperty(oClientInfo, "CreateProjectOrder_AddProjectToPosText");
            bool bCalculationRounding = GeneralProperties.gbGetGeneralProperty(oClientInfo, "timeinput_calculation_rounding");
			try
			{
                string sProjectPosDelivery = string.Empty;
                string sProjectPosText = string.Empty;
                // The project number and matchcode are read only when the flag is on. A non-empty
                // project number later becomes Name1 of a text position, with the matchcode as its
                // PosText, in each created order.
                if (bSetProjectIDInPosText)
                {
                    sProjectPosDelivery = DataMethods.gsGetDBValue(oClientInfo, "ProjectNumber", "tdProjects", "ProjectID=" + lProjectID.ToString());
                    sProjectPosText = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdProjects", "ProjectID=" + lProjectID.ToString());
                }

                // Despite its name, lResourceID holds the project's CustomerID. It is used as the
                // order customer, in the sales-order filter and in price lookups.
                lResourceID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdProjects", "ProjectID=" + lProjectID.ToString());
                // A non-zero InvoiceTo is passed to gbSetCustomer. Phase one calls gbSetCustomer
                // only in that case; phase two always calls it and passes the value whatever it
                // is.
                var lInvoiceTo = DataMethods.glGetDBValue(oClientInfo, "InvoiceTo", "tdProjects", "ProjectID=" + lProjectID.ToString());

                var sProjectState = DataMethods.gsGetDBValue(oClientInfo, "ProjectState", "tdProjects", "ProjectID=" + lProjectID.ToString());
                // An empty state skips the check. A state whose tdProjectStates row has
                // NoCalculation set ends the method at once with null, before anything is written.
                if (sProjectState.Length > 0)
                {
                    if (DataMethods.gbGetDBValue(oClientInfo, "NoCalculation", "tdProjectStates", "ProjectStateName=" + Extensions.gs2Sql(sProjectState)))
                        return null;
                }

                // Phase-one filter: orders of the project customer, joined to time rows with
                // IsRunning=2 and EntityID 3100. Calculation=-1 is required unless non-cost
                // positions are shown. Because that column comes from a LEFT JOIN, time rows
                // without a matching activity row drop out in that case. Working-date bounds are
                // added only when set.
                sWhereClause = " tdSalesOrders.CustomerID = " + lResourceID.ToString() + " AND tdHiringTimes.IsRunning=2  AND tdHiringTimes.EntityID =3100" + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
                // gsClauseAnd appends the project condition so only orders already tied to this
                // project are considered.
                sWhereClause = DataTools.gsClauseAnd(sWhereClause, "tdSalesOrders.ProjectID=" + lProjectID.ToString());
				// Unchanged excludes time rows already marked as calculated. BalanceErased, like
				// any unlisted mode, leaves the filter as it is and so re-includes calculated
				// rows.
				switch (lMode)
				{
					case (int) Constants.IsCalculated_Values.Unchanged:
                        {
                            sWhereClause += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
                            break;
                        }
					case (int) Constants.IsCalculated_Values.BalanceErased:
                        {
                            break;
                        }
				}

                // Without bAllDivisionsOrders, only orders in the current client's division are
                // taken.
                if (!bAllDivisionsOrders) sWhereClause = DataTools.gsClauseAnd(sWhereClause, "tdSalesOrders.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

                // Time rows are linked to orders through RecordID = OrderPosID. Grouping by order
                // and time-row price yields one row per distinct price, and each row creates its
                // own new order. For example, order 500 with times priced 80 and 95 gives two rows
                // and so two new orders. Rows whose price is null form one further group.
                sQuery = " SELECT tdSalesOrders.OrderID,tdSalesOrders.OrderNumber,tdSalesOrders.DivisionNr,tdHiringTimes.Price FROM tdSalesOrders " + "join tdSalesOrderPos " + " ON  " + "tdSalesOrders.OrderID = tdSalesOrderPos.OrderID" + "  JOIN tdHiringTimes ON tdHiringTimes.RecordID =tdSalesOrderPos.OrderPosID " + "  LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID " + " WHERE " + sWhereClause + " GROUP BY tdSalesOrders.OrderID,tdSalesOrders.OrderNumber,tdSalesOrders.DivisionNr,tdHiringTimes.Price ";
				Recordset oTimeToCalculateDataset = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery); 
                // Set once any position of the current new order found time rows. It is reset
                // after that order is saved, so it gates the save and event for each order
                // separately.
                bool bHasTimes = false;
                // New SalesOrder(OrderID) within each division
                if (!oTimeToCalculateDataset.EOF)
                {
                    while (!oTimeToCalculateDataset.EOF)
                    { 
                        // Creates the new order from the source OrderID of this row. When creation
                        // returns null, the row is skipped and nothing is written for it.
                        oSalesOrder = SalesOrderMethods2.goCreateSalesOrder(oClientInfo, lSalesOrderTypeID, oTimeToCalculateDataset.get_Item("OrderID").sValue, lResourceID, true);

                        if (oSalesOrder is null)
                        {
                            oTimeToCalculateDataset.MoveNext();
                            continue;
                        }


                        // The customer is set again only when the project names a separate invoice
                        // recipient. Otherwise the customer that goCreateSalesOrder assigned is
                        // kept.
                        if (lInvoiceTo != 0)
                            SalesOrderMethods.gbSetCustomer(oClientInfo, oSalesOrder, lResourceID, false, false, lInvoiceTo);

                        SalesOrderMethods.gbSetProjectID(oClientInfo, oSalesOrder, lProjectID, true);

                        // Divisions of SalesOrder
                        oSalesOrder.oMember.set_Prop("DivisionNr", oTimeToCalculateDataset.get_Item("DivisionNr").lValue);

                        if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesSetProjectAttributes"))
                            SalesOrderMethods.gbSetProjectAttributes(oClientInfo, oSalesOrder);

                        // This first save, made before positions are recalculated, gives the order
                        // an lOrderID, which the tdHRMOrders insert below writes.
                        SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);

                        // lCostCenterID here holds the new tdHRMOrders EntryID. The same value is
                        // later written as HRMOrderID onto every time row consumed for this order.
                        lCostCenterID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMOrders");
                        // The placeholders are filled by plain string replacement. The user name
                        // goes through gsStr2Sql and the booking date through gsDate2Sql, while
                        // the numeric fields are inserted as their ToString text. HiringID is set
                        // to -1 and EntityID to 6100, with the project as RecordID.
                        sSQL = "INSERT tdHRMOrders (EntryID,HiringID,Period,CreationDate,CreationUser,OrderID, EntityID, RecordID) " + " VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$) ";

                        sSQL = sSQL.Replace("$1$", lCostCenterID.ToString());
                        sSQL = sSQL.Replace("$2$", "-1");
                        sSQL = sSQL.Replace("$3$", oClientInfo.oClientProperties.lCurrentPeriod.ToString());
                        sSQL = sSQL.Replace("$4$", DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate));
                        sSQL = sSQL.Replace("$5$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
                        sSQL = sSQL.Replace("$6$", oSalesOrder.lOrderID.ToString());
                        sSQL = sSQL.Replace("$7$", "6100");
                        sSQL = sSQL.Replace("$8$", lProjectID.ToString());
                        DataMethods2.glDBExecute(oClientInfo, sSQL);

                            // loopTo is computed once, before the loop. Add-on positions appended
                            // inside the loop therefore lie beyond it and are never recalculated
                            // as time positions themselves.
                            for (int i = 0, loopTo = oSalesOrder.Positions.lCount() - 1; i <= loopTo; i++)
                            {
                                oPosition = oSalesOrder.Positions.get_oItem(i);
                                // Each copied position keeps its source position id in
                                // ReferencePosID. Only time rows booked on that id, with the same
                                // Calculation, state and date conditions as the outer filter,
                                // belong to it.
                                sWhereClause = " tdHiringTimes.RecordID = " + oPosition.oMember.get_lProp("ReferencePosID") + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + " AND tdHiringTimes.EntityID =3100 AND tdHiringTimes.IsRunning=2 " + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
                                switch (lMode)
                                {
                                    case (int) Constants.IsCalculated_Values.Unchanged:
                                    {
                                        sWhereClause += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
                                        break;
                                    }
                                    case (int) Constants.IsCalculated_Values.BalanceErased:
                                    {
                                        break;
                                    }
                                }
                                 
                                // Sums Amount per time type, product and price for this position.
                                // Each result row contributes one term to the position's quantity
                                // or to its total price.
                                sQuery = "SELECT tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID, " + " SUM(Amount) as WorkingTimeSum, Price " + " FROM tdHiringTimes " + " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " + " WHERE " + sWhereClause + " Group BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID,Price";
                                oRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);
                                // A position without time rows is flagged PosDeleted. A position
                                // after the first with PosType 5 and DiscountCalcType 2 follows
                                // the previous position instead: it is deleted only if that one
                                // was deleted, and otherwise kept unchanged. At index 0 such a
                                // position takes the else branch and is deleted.
                                if (oRS.EOF)
                                {
                                    if (i > 0 && oPosition.oMember.get_lProp("PosType") == 5 && oPosition.oMember.get_lProp("DiscountCalcType") == 2)
                                    {
                                        var oPrevPosition = oSalesOrder.Positions.get_oItem(i - 1);
                                        if (oPrevPosition.oMember.get_lProp("PosDeleted") == -1)
                                            oPosition.oMember.set_Prop("PosDeleted", -1);
                                    }
                                    else
                                        oPosition.oMember.set_Prop("PosDeleted", -1);
                                }
                                else
                                {
                                    bHasTimes = true;
                                    // The product's base unit decides the mode. If it equals the
                                    // overall time unit, the position becomes one unit at a summed
                                    // price; otherwise the hours become the quantity.
                                    string sProductUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + oPosition.oMember.get_sProp("ProductID"));
                                    if (sProductUnit == sTimeOverallUnit)
                                    {
                                        decimal dTotalPrice = default(decimal);
                                        // Flat-price mode: each row's price is multiplied by its
                                        // hours and added to the total. For example, rows of 3 and
                                        // 5 hours at a group price of 80 give 240 + 400 = 640, so
                                        // the position ends with quantity 1 and price 640.
                                        while (!oRS.EOF)
                                        {
                                            lProductID = oRS.get_Item("ProductID").lValue;
                                            decimal dPrice;
                                            // The price comes from the outer order row's grouped
                                            // Price, not from the per-row Price column. Only when
                                            // that is null is a price list price looked up for the
                                            // row's product, hours, order currency, price type,
                                            // taxation and project.
                                            if (DataTypeFunctions.IsDBNull(oTimeToCalculateDataset.get_Item("Price").Value))
                                            {
                                                int lPricelistLevel = 2;
                                                // lPricelistLevel is reset to 2 for every row
                                                // because gcGetProductPrice receives it by ref.
                                                dPrice = SalesPrices.gcGetProductPrice(oClientInfo, lResourceID, lProductID, oRS.get_Item("WorkingTimeSum").cValue, oSalesOrder.oMember.get_sProp("CurrUnit"), oSalesOrder.oMember.get_bProp("PriceType"), oClientInfo.oClientProperties.dtBookingDate, oSalesOrder.oMember.get_lProp("Taxation"), ref lPricelistLevel, lProjectID, 0d, sTimeBaseUnit);
                                            }
                                            else
                                                dPrice = oTimeToCalculateDataset.get_Item("Price").cValue;

                                            // The looked-up or stored price is per time unit, so
                                            // it is multiplied by the row's hours before it is
                                            // added.
                                            dPrice *= oRS.get_Item("WorkingTimeSum").cValue;
                                            dTotalPrice += dPrice;
                                            oRS.MoveNext();
                                        }

                                        // The delivery date is set only if the outer row carries a
                                        // WorkingDate column, or failing that a WorkingDateEnd
                                        // column; WorkingDate takes precedence.
                                        if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDate"))
                                            SalesOrderPosMethods.gbSetDeliveryDate(oClientInfo, oSalesOrder, oPosition, oTimeToCalculateDataset.get_Item("WorkingDate").dtValue);
                                        else if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDateEnd"))
                                            SalesOrderPosMethods.gbSetDeliveryDate(oClientInfo, oSalesOrder, oPosition, oTimeToCalculateDataset.get_Item("WorkingDateEnd").dtValue);

                                        oPosition.oMember.set_Prop("Quantity", 1);
                                        // With the activity split, a second query regroups the
                                        // same time rows by activity, and additionally by resource
                                        // and by day when requested. Each group appends its own
                                        // text block to PosText, while the total price is not
                                        // changed.
                                        if (bSplitIntoActivities)
                                        {
                                            sGroupByClause = "GROUP BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,tdHiringTimeTypes.ProductID";
                                            if (bSplitIntoResources2)
                                                sGroupByClause = sGroupByClause + ",tdHiringTimes.ResourceID,tdResources.ResourceDesc";
                                            DateTime dtWorkingDate;
                                            var sSplitOrderClause = string.Empty;
                                            if (bSplitIntoDays)
                                            {
                                                sGroupByClause += ",WorkingDate";
                                                sSplitOrderClause = " ORDER BY WorkingDate";
                                            }
                                            // The day split adds WorkingDate to both the select
                                            // list and the GROUP BY, and orders the groups by it
                                            // so text blocks appear in date order.
                                            sQuery = "SELECT tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypes.ProductID,tdHiringTimeTypeActivities.ActivityID, " + "SUM(Amount) as WorkingTimeSum " + BasicFunctions.IIf(bSplitIntoResources2, ",tdHiringTimes.ResourceID,tdResources.ResourceDesc", "") + BasicFunctions.IIf(bSplitIntoDays, ",WorkingDate ", "") + " FROM tdHiringTimes " + " LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " + " WHERE " + sWhereClause + sGroupByClause + sSplitOrderClause;
                                            Recordset oSplitRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);
                                            while (!oSplitRS.EOF)
                                            {
                                                // Each group starts with the bold activity
                                                // description. A <br> separator is inserted only
                                                // when PosText already has content, so the first
                                                // block has no leading break.
                                                oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + BasicFunctions.IIf(oPosition.oMember.get_sProp("PosText").bIsNotNullOrEmpty(), "<br>", "") + "<b>" + DataMethods.gsGetDBValue(oClientInfo, "ProjectActivityDesc", "tdProjectActivities", "ProjectActivityID=" + oSplitRS.get_Item("ActivityID").lValue.ToString()) + "</b>");
                                                // Resource and day labels are joined with ", ", for
                                                // example "Name, date", and cut to 50 characters
                                                // before the detail text and the rounded hour sum
                                                // are appended.
                                                if (bSplitIntoResources2 | bSplitIntoDays)
                                                {
                                                    sObject = "";
                                                    if (bSplitIntoResources2)
                                                        sObject = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + oSplitRS.get_Item("ResourceID").lValue.ToString());
                                                    // dtNull is passed to msGetPosText whenever the day
                                                    // split is off, and the resource id from the split
                                                    // row is passed in every case.
                                                    dtWorkingDate = DataTypeFunctions.dtNull;
                                                    if (bSplitIntoDays)
                                                    {
                                                        if (sObject.Length > 0)
                                                            sObject += ", ";
                                                        dtWorkingDate = oSplitRS.get_Item("WorkingDate").dtValue;
                                                        sObject += oSplitRS.get_Item("WorkingDate").sValue;
                                                    }

                                                    if (!string.IsNullOrEmpty(sObject))
                                                        oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":" + StringFunctions.Left(sObject, 50));
 
                                                    // The hour figure shown is the group's sum rounded
                                                    // via mcRoundFromTimeType for its time type and
                                                    // formatted with two decimals, followed by
                                                    // sTimeBaseUnit, all inside parentheses.
                                                    oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>" + msGetPosText(oClientInfo, true, oPosition.oMember.get_lProp("ReferencePosID"), lMode, oSplitRS.get_Item("TimeTypeID").lValue, oSplitRS.get_Item("ActivityID").lValue, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 3100, oSplitRS.get_Item("ResourceID").lValue, dtWorkingDate, dtStartDate, dtEndDate) + "(" + DataTypeFunctions.gsFormatNumber(mcRoundFromTimeType(oClientInfo, oSplitRS.get_Item("WorkingTimeSum").cValue, oSplitRS.get_Item("TimeTypeID").lValue), 2) + sTimeBaseUnit + ")");
 
                                                }
                                                else
                                                {
                                                    // Without resource or day split, resource 0 and
                                                    // dtNull are passed, and the detail text is appended
                                                    // only when msGetPosText returns something.
                                                    string timeText = msGetPosText(oClientInfo, true, oPosition.oMember.get_lProp("ReferencePosID"), lMode, oSplitRS.get_Item("TimeTypeID").lValue, oSplitRS.get_Item("ActivityID").lValue, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 3100, 0  ,DataTypeFunctions.dtNull,dtStartDate, dtEndDate);
                                                    if (!string.IsNullOrEmpty(timeText))
                                                        oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>" + timeText);
                                                }

                                                oSplitRS.MoveNext();
                                            }
                                        }
                                        else
                                        {
                                            // Without the activity split, one detail text covering
                                            // all time types and activities (both passed as 0) is
                                            // appended.
                                            var posText = msGetPosText(oClientInfo, true, oPosition.oMember.get_lProp("ReferencePosID"), lMode, 0, 0, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 3100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate);
                                        if (!string.IsNullOrEmpty(posText))
                                            oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>" + posText);
                                        }
                                        // The flat price is written after the texts. The quantity
                                        // was already fixed at 1 above.
                                        oPosition.oMember.set_Prop("Price", dTotalPrice);
                                    }
                                    else
                                    {
                                        // Quantity mode: hours are converted into the position's
                                        // own unit and summed, so the copied price stays per unit.
                                        sUnit = oPosition.oMember.get_sProp("Unit");
                                        decimal dTotalQuantity = default(decimal);
                                        while (!oRS.EOF)
                                        {
                                            lProductID = oRS.get_Item("ProductID").lValue;
                                            // Rounding writes back into the recordset field, so
                                            // the conversion below reads the rounded value.
                                            if (bCalculationRounding)
                                                oRS.get_Item("WorkingTimeSum").Value = mcRoundFromTimeType(oClientInfo, oRS.get_Item("WorkingTimeSum").cValue, oRS.get_Item("TimeTypeID").lValue);

                                            // With a configured base unit, the hours are converted
                                            // from it to the position unit for the row's product.
                                            // Without one, they are used as they are. For example,
                                            // rows of 2.25 and 1.5 with no base unit give a
                                            // quantity of 3.75.
                                            if (sTimeBaseUnit.bIsNotNullOrEmpty())
                                                ProductUnit.gbConvertUnitToUnit(oClientInfo, oRS.get_Item("WorkingTimeSum").cValue, sTimeBaseUnit, lProductID, ref dBaseQty, "", sUnit);
                                            else
                                                dBaseQty = oRS.get_Item("WorkingTimeSum").cValue;

                                            dTotalQuantity += dBaseQty;
                                            oRS.MoveNext();
                                        }

                                        oPosition.oMember.set_Prop("Quantity", dTotalQuantity);
                                        // PosText is replaced, not extended, with two translated
                                        // fixed phrases and the source order number. Any split
                                        // texts below are appended after it.
                                        oPosition.oMember.set_Prop("PosText", Dictionary.gsTranslateUserLanguage(oClientInfo, "geleistete Dienstleistung", oSalesOrder.oMember.get_sProp("Language")) + "<br>" + Dictionary.gsTranslateUserLanguage(oClientInfo, "siehe:", oSalesOrder.oMember.get_sProp("Language")) + oTimeToCalculateDataset.get_Item("OrderNumber").sValue);

                                        if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDate"))
                                            SalesOrderPosMethods.gbSetDeliveryDate(oClientInfo, oSalesOrder, oPosition, oTimeToCalculateDataset.get_Item("WorkingDate").dtValue);
                                        else if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDateEnd"))
                                            SalesOrderPosMethods.gbSetDeliveryDate(oClientInfo, oSalesOrder, oPosition, oTimeToCalculateDataset.get_Item("WorkingDateEnd").dtValue);

                                        DateTime dtWorkingDate;
                                        // Same split as in flat-price mode, except that activity
                                        // and resource descriptions are translated into the order
                                        // language, and the resource name comes from the query
                                        // column rather than a separate lookup.
                                        if (bSplitIntoActivities)
                                        {
                                            sGroupByClause = "GROUP BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,tdHiringTimeTypes.ProductID";
                                            if (bSplitIntoResources2)
                                                sGroupByClause = sGroupByClause + ",tdHiringTimes.ResourceID,tdResources.ResourceDesc";

                                            var sSplitOrderClause = string.Empty;
                                            if (bSplitIntoDays)
                                            {
                                                sGroupByClause += ",WorkingDate";
                                                sSplitOrderClause = " ORDER BY WorkingDate";
                                            }

                                            sQuery = "SELECT tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypes.ProductID,tdHiringTimeTypeActivities.ActivityID, " + "SUM(Amount) as WorkingTimeSum " + BasicFunctions.IIf(bSplitIntoResources2, ",tdHiringTimes.ResourceID,tdResources.ResourceDesc", "") + BasicFunctions.IIf(bSplitIntoDays, ",WorkingDate ", "") + " FROM tdHiringTimes " + " LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " + " WHERE " + sWhereClause + sGroupByClause + sSplitOrderClause;
                                            Recordset oSplitRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);
                                            while (!oSplitRS.EOF)
                                            {
                                                string sActivityDesc = DataMethods.gsGetDBValue(oClientInfo, "ProjectActivityDesc", "tdProjectActivities", "ProjectActivityID=" + oSplitRS.get_Item("ActivityID").lValue.ToString());
                                                sActivityDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, sActivityDesc, oSalesOrder.oMember.get_sProp("Language"));
                                                oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + BasicFunctions.IIf(oPosition.oMember.get_sProp("PosText").bIsNotNullOrEmpty(), "<br>", "") + "<b>" + sActivityDesc + "</b>");
                                                if (bSplitIntoResources2 | bSplitIntoDays)
                                                {
                                                    sObject = "";
                                                    int lActivityResourceID = 0;
                                                    dtWorkingDate = DataTypeFunctions.dtNull;
                                                    if (bSplitIntoResources2)
                                                    {
                                                        lActivityResourceID = oSplitRS.get_Item("ResourceID").lValue;
                                                        sObject = oSplitRS.get_Item("ResourceDesc").sValue;
                                                        sObject = Dictionary.gsTranslateUserLanguage(oClientInfo, sObject, oSalesOrder.oMember.get_sProp("Language"));
                                                    }

                                                    if (bSplitIntoDays)
                                                    {
                                                        dtWorkingDate = oSplitRS.get_Item("WorkingDate").dtValue;
                                                        if (sObject.Length > 0)
                                                            sObject += ", ";
                                                        sObject += oSplitRS.get_Item("WorkingDate").sValue;
                                                    }

                                                    // Unlike the flat-price branch, the label is
                                                    // appended even when it is empty, so the text then
                                                    // reads ":" followed by ":<br>".
                                                    oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":" + StringFunctions.Left(sObject, 50));
                                                    oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>" + msGetPosText(oClientInfo, true, oPosition.oMember.get_lProp("ReferencePosID"), lMode, oSplitRS.get_Item("TimeTypeID").lValue, oSplitRS.get_Item("ActivityID").lValue, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 3100, lActivityResourceID, dtWorkingDate, dtStartDate, dtEndDate) + "(" + DataTypeFunctions.gsFormatNumber(mcRoundFromTimeType(oClientInfo, oSplitRS.get_Item("WorkingTimeSum").cValue, oSplitRS.get_Item("TimeTypeID").lValue), 2) + sTimeBaseUnit + ")");
                                                }
                                                else
                                                    oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>" + msGetPosText(oClientInfo, true, oPosition.oMember.get_lProp("ReferencePosID"), lMode, oSplitRS.get_Item("TimeTypeID").lValue, oSplitRS.get_Item("ActivityID").lValue, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 3100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate));
                                                oSplitRS.MoveNext();
                                            }
                                        }
                                        else
                                        {
                                            var posText = msGetPosText(oClientInfo, true, oPosition.oMember.get_lProp("ReferencePosID"), lMode, 0, 0, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 3100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate);
                                            if (!string.IsNullOrEmpty(posText))
                                                oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>" + posText);
                                        }
                                    }
                                }

                                // Add-ons are read per position. This filter has no date bounds
                                // and no Calculation condition, only the position link, entity,
                                // running state and the lMode rule.
                                if (bCalculateAddOns)
                                {
                                    sWhereClause = " tdHiringTimes.RecordID = " + oPosition.oMember.get_lProp("ReferencePosID") + " AND tdHiringTimes.EntityID =3100 AND tdHiringTimes.IsRunning=2 ";
                                    switch (lMode)
                                    {
                                        case (int) Constants.IsCalculated_Values.Unchanged:
                                            {
                                                sWhereClause += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
                                                break;
                                                    }
                                        case (int) Constants.IsCalculated_Values.BalanceErased:
                                            {
                                                break;
                                            }
                                    }

                                    // Add-on amounts are summed per product, entry description and
                                    // PriceNew. The resource and day columns are appended to the
                                    // GROUP BY after the string, which works because GROUP BY is
                                    // the last clause, and ORDER BY is added last.
                                    sQuery = "SELECT tdHiringAddOns.ProductID as AddOnProduct,tdHiringTimeAddOns.EntryDesc AS AddOnEntryDesc, SUM(tdHiringTimeAddOns.Amount) AS AddOnAmount ,PriceNew" + BasicFunctions.IIf(bSplitIntoResources2, ",tdHiringTimes.ResourceID", "") + BasicFunctions.IIf(bSplitIntoDays, ",WorkingDate", "") + " FROM tdHiringTimes " + "JOIN tdHiringTimeAddOns ON tdHiringTimes.EntryID=tdHiringTimeAddOns.HiringTimeEntryID " + " JOIN tdHiringAddOns ON tdHiringTimeAddOns.AddOnID=tdHiringAddOns.AddOnID " + " JOIN tdProducts ON tdHiringAddOns.ProductID=tdProducts.ProductID " + " WHERE " + sWhereClause + " GROUP BY tdHiringAddOns.ProductID,tdHiringTimeAddOns.EntryDesc,PriceNew";

                                    if (bSplitIntoResources2)
                                        sQuery += ",tdHiringTimes.ResourceID";
                                    if (bSplitIntoDays)
                                    {
                                        sQuery += ",WorkingDate";
                                        sQuery += " ORDER BY WorkingDate";
                                    }

                                    Recordset oAddOnRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);
                                    if (! oAddOnRS.EOF)
                                    {
                                        SalesOrderPos oAddOnPosition;
                                        // With grouping, a title position goes before the add-ons
                                        // and a sum position after them. All of them are appended
                                        // to the end of the order.
                                        if (bGroupAddOns)
                                        {
                                            oAddOnPosition = new SalesOrderPos();
                                            oAddOnPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeTitle);
                                            oAddOnPosition.oMember.set_Prop("Name1", StringFunctions.Left(msGetAddOnGroupDesc(oClientInfo, sAddOnGroupDesc,oSalesOrder.oMember.get_sProp("Language")), 100));
                                            oSalesOrder.Positions.bAdd(oAddOnPosition);
                                            oAddOnPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oAddOnPosition));
                                        }
                                        while (!oAddOnRS.EOF)
                                        {
                                            oAddOnPosition = new SalesOrderPos();
                                            oAddOnPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                                            SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oAddOnPosition, oAddOnRS.get_Item("AddOnProduct").lValue);
                                            oAddOnPosition.oMember.set_Prop("Quantity", oAddOnRS.get_Item("AddOnAmount").dValue);
                                            // A non-zero PriceNew from the add-on data overrides
                                            // the price. A zero PriceNew falls back to the
                                            // product's current price.
                                            if (oAddOnRS.get_Item("PriceNew").cValue != 0m)
                                                oAddOnPosition.oMember.set_Prop("Price", oAddOnRS.get_Item("PriceNew").cValue);
                                            else
                                                SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oAddOnPosition);
                                            
                                            // With the resource split, Name2 gets the resource
                                            // name (plus the date with the day split), cut to 100
                                            // characters. A positive resource cost center is
                                            // copied onto the add-on position.
                                            if (bSplitIntoResources2)
                                            {
                                                sObject = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + oAddOnRS.get_Item("ResourceID").lValue.ToString());
                                                if (bSplitIntoDays)
                                                {
                                                    if (sObject.Length > 0)
                                                        sObject += ", ";
                                                    sObject += oAddOnRS.get_Item("WorkingDate").sValue;
                                                }
                                                oAddOnPosition.oMember.set_Prop("Name2", StringFunctions.Left(sObject, 100));
                                                int lResourceCostCenterID = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdResources", "ResourceID=" + oAddOnRS.get_Item("ResourceID").lValue.ToString());
                                                if (lResourceCostCenterID > 0)
                                                    oAddOnPosition.oMember.set_Prop("CostCenter", lResourceCostCenterID);
                                            }
                                            else if (bSplitIntoDays)
                                                oAddOnPosition.oMember.set_Prop("Name2", oAddOnRS.get_Item("WorkingDate").sValue);
 
                                            oAddOnPosition.oMember.set_Prop("PosText", oAddOnRS.get_Item("AddOnEntryDesc").sValue);

                                            oSalesOrder.Positions.bAdd(oAddOnPosition);
                                            // Position numbers are drawn after each bAdd, so they
                                            // follow the order in which positions are appended.
                                            oAddOnPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oAddOnPosition));
                                            oAddOnRS.MoveNext();
                                        }

                                        if (bGroupAddOns)
                                        {
                                            oAddOnPosition = new SalesOrderPos();
                                            oAddOnPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeSumPos);
                                            oAddOnPosition.oMember.set_Prop("Name1", Dictionary.gsTranslateUserLanguage(oClientInfo, "Zulagensumme", oSalesOrder.oMember.get_sProp("Language")));
                                            oSalesOrder.Positions.bAdd(oAddOnPosition);
                                            oAddOnPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oAddOnPosition));
                                        }
                                    }
                                }

                                // Stamps the position's time rows with the tdHRMOrders id. Rows
                                // that already have an HRMOrderID are skipped, and no lMode or
                                // Calculation condition applies here. This runs for every
                                // position, including those flagged as deleted.
                                sWhereClause =
                                    " tdHiringTimes.RecordID=" + oPosition.oMember.get_lProp("ReferencePosID") +
                                    " AND ISNULL(tdHiringTimes.HRMOrderID,0)=0 AND tdHiringTimes.IsRunning=2 " +
                                    " AND tdHiringTimes.EntityID=3100 "
                                    + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") +
                                    BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");

                                sSQL = "UPDATE tdHiringTimes SET IsCalculated=-1,HRMOrderID=" + lCostCenterID.ToString() + " WHERE " + sWhereClause;
                                DataMethods2.glDBExecute(oClientInfo, sSQL);
                            }


                            // The order is saved and announced only if at least one of its
                            // positions found time rows; otherwise it stays as the first save left
                            // it.
                            if (bHasTimes)
                            {
                                bHasTimes = false;
                                DynamicObject orderParams;
                                if (!string.IsNullOrEmpty(sProjectPosDelivery))
                                {
                                    var oProjectPos = new SalesOrderPos();
                                    oProjectPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosText);
                                    oProjectPos.oMember.set_Prop("Name1", sProjectPosDelivery);
                                    oProjectPos.oMember.set_Prop("PosText", sProjectPosText);
                                    oSalesOrder.Positions.bAdd(oProjectPos, 1);
                                }
                                // mAdaptPosText post-processes the texts of the whole order before
                                // the final save.
                                mAdaptPosText(oSalesOrder);

                                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesSetProjectAttributes"))
                                    SalesOrderMethods.gbSetProjectAttributes(oClientInfo, oSalesOrder);

                                // A save with true that returns 0 is retried with false, and an
                                // error entry is added. lRetVal then holds the retry's result.
                                lRetVal = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true);

                                if (lRetVal == 0)
                                {
                                    lRetVal = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
                                    oClientInfo.oErrors.bAdd(0, "konnte nicht verarbeitet werden");
                                }

                                // The after-event passes the saved id, customer, project and the
                                // order object, so subscribers can act on each created order.
                                orderParams = new DynamicObject();
                                orderParams.set_Prop("OrderID", lRetVal);
                                orderParams.set_Prop("CustomerID", lResourceID);
                                orderParams.set_Prop("ProjectID", lProjectID);
                                orderParams.set_Prop("SalesOrder", oSalesOrder);
                                SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProjectCustomerOrders", "CreateProjectOrder", "", orderParams);
                            }

                        // An order is reported only with a positive id, together with any Message
                        // the order object carries.
                        if (lRetVal > 0)
                        {
 
                            string message;
                            if (oSalesOrder is object)
                                message = oSalesOrder.oMember.get_sProp("Message");
                            else
                                message = string.Empty;

                            oCustomerOrderList.Add(new CustomerOrder(lRetVal, message));
                        }
                        oTimeToCalculateDataset.MoveNext();
                    }
				    
				}


                // Phase two: the clause parts are rebuilt for time rows booked directly on the
                // project (EntityID 6100, RecordID = project id).
                sColumnClause = "";
                sFromClause = "";
                sGroupByClause = "";
                if (! bSplitIntoActivities)
                {
                    // Same state, Calculation and date conditions as in phase one, keyed by the
                    // project instead of by an order position.
                    sWhereClause = " tdHiringTimes.RecordID = " + lProjectID.ToString() + " AND tdHiringTimes.IsRunning=2  AND tdHiringTimes.EntityID =6100" + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
				    switch (lMode)
				    {
					    case (int) Constants.IsCalculated_Values.Unchanged:
                            {
                                sWhereClause += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
                                break;
                            }
					    case (int) Constants.IsCalculated_Values.BalanceErased:
                            {
                                break;
                            }
				    }
 
					// Without the day split, each group reports its first and last working date
					// instead of one date. These later bound the time balance and set the delivery
					// date.
					sColumnClause = "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypes.ProductID,tdHiringTimeTypeActivities.Calculation, " + BasicFunctions.IIf(bSplitIntoResources2, "tdHiringTimes.ResourceID,tdResources.ResourceDesc,", "") + BasicFunctions.IIf(bSplitIntoDays, "WorkingDate,", "MIN(WorkingDate) AS WorkingDateStart,MAX(WorkingDate) AS WorkingDateEnd,") + " SUM(Amount) as WorkingTimeSum ";
					sFromClause = "tdHiringTimes  LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID  LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID  LEFT JOIN tdProjectActivities ON tdProjectActivities.ProjectActivityID=tdHiringTimeTypeActivities.ActivityID  ";
					sGroupByClause = " tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypes.ProductID,tdHiringTimeTypeActivities.Calculation";
					string sOrderByColumns = "";
					// sOrderByColumns is a ";"-separated list of sort candidates passed to
					// sGetSQLOrderBy together with the four caller sort keys. Resource and date
					// are added to it only when they are not grouped columns.
					sOrderByColumns = sOrderByColumns + "tdProjectActivities.ProjectActivityDesc";
					if (bSplitIntoResources2)
						sGroupByClause = sGroupByClause + ",tdHiringTimes.ResourceID,tdResources.ResourceDesc";
					else
						sOrderByColumns = sOrderByColumns + ";tdResources.ResourceDesc";
					if (bSplitIntoDays)
						sGroupByClause = sGroupByClause + ",WorkingDate";
					else
						sOrderByColumns = sOrderByColumns + ";WorkingDate";
					sOrderClause = sGetSQLOrderBy(oClientInfo, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, sOrderByColumns);
				}
				else
				{
					// Activity variant: groups additionally by activity and its description, so
					// each project activity becomes its own position.
					sWhereClause = " tdHiringTimes.RecordID = " + lProjectID.ToString() + " AND tdHiringTimes.EntityID=6100 AND tdHiringTimes.IsRunning=2 " + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
					switch (lMode)
					{
						case (int) Constants.IsCalculated_Values.Unchanged:
                            {
                                sWhereClause += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
                                break;
                            }
						case (int) Constants.IsCalculated_Values.BalanceErased:
                            {
                                break;
                            }
					} 
					sColumnClause = "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,tdHiringTimeTypes.ProductID," + BasicFunctions.IIf(bSplitIntoResources2, "tdHiringTimes.ResourceID,tdResources.ResourceDesc, ", "") + BasicFunctions.IIf(bSplitIntoDays, "WorkingDate,", "MIN(WorkingDate) AS WorkingDateStart,MAX(WorkingDate) AS WorkingDateEnd,") + " SUM(Amount) as WorkingTimeSum ";
					sFromClause = "tdHiringTimes LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID LEFT JOIN tdProjectActivities ON tdProjectActivities.ProjectActivityID=tdHiringTimeTypeActivities.ActivityID ";
					// Repeating the join condition in WHERE means only time rows that have a
					// matching activity row remain in this variant.
					sWhereClause = " tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID  AND " + sWhereClause;
					sGroupByClause = "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdProjectActivities.ProjectActivityDesc,tdHiringTimeTypeActivities.Calculation,tdHiringTimeTypes.ProductID";
					string sOrderByColumns = "";
					if (bSplitIntoResources2)
						sGroupByClause = sGroupByClause + ",tdHiringTimes.ResourceID,tdResources.ResourceDesc";
					else
						sOrderByColumns = sOrderByColumns + ";tdResources.ResourceDesc";
					if (bSplitIntoDays)
						sGroupByClause = sGroupByClause + ",WorkingDate";
					else
						sOrderByColumns = sOrderByColumns + ";WorkingDate";
					sOrderClause = sGetSQLOrderBy(oClientInfo, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, sOrderByColumns);
				}
				// Price is added to both the select and group lists, so rows with different stored
				// prices become separate positions.
				sColumnClause = sColumnClause + ",tdHiringTimes.Price";
				sGroupByClause = sGroupByClause + ",tdHiringTimes.Price";

                // Event-Anwender der den SQL-Abruf anpassen möchte:
                DynamicObject postParams;

                // The before-event can rewrite any of the five SQL parts. All of them are read
                // back, so a subscriber's changes replace the built values.
                postParams = new DynamicObject();
                postParams.set_Prop("Columns", sColumnClause);
                postParams.set_Prop("From", sFromClause);
                postParams.set_Prop("Clause", sWhereClause);
                postParams.set_Prop("Group", sGroupByClause);
                postParams.set_Prop("OrderBy", sOrderClause);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "HiringTime", "CreateProjectOrderSQL", "", postParams);

                sColumnClause = postParams.get_sProp("Columns");
                sFromClause = postParams.get_sProp("From");
                sWhereClause = postParams.get_sProp("Clause");
                sGroupByClause = postParams.get_sProp("Group");
                sOrderClause = postParams.get_sProp("OrderBy");

                // The ORDER BY is added only when the final order clause is non-empty.
                sQuery = "SELECT " + sColumnClause + " FROM " + sFromClause + " WHERE " + sWhereClause + " GROUP BY " + sGroupByClause + BasicFunctions.IIf(sOrderClause.Length > 0, " ORDER BY " + sOrderClause, "");
                oTimeToCalculateDataset = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);

                sWhereClause = " tdProjects.ProjectID=" + lProjectID.ToString();
                // Project order positions are read in full. Whether each one is used is decided
                // per row below.
                sQuery = "SELECT * FROM tdProjectOrderPos join tdProjects ON tdProjectOrderPos.ProjectID=tdProjects.ProjectID WHERE " + sWhereClause; 
				Recordset oProjectOrderPosRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);


                // Reset so that the tail block below runs only if phase two saves an order.
                lRetVal = 0;
                // Struktur des Textes für die Personalzeiten
                var sProjectGroupTextTemplate =
                    DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties",
                        "PropertyName='ProjectGroupTextTemplate'");
                // All three line-break forms are turned into <br>, CRLF first, so one break never
                // becomes two. $1 is later replaced by the resource name and $2 by the working
                // date.
                sProjectGroupTextTemplate = sProjectGroupTextTemplate.Replace(StringFunctions.vbCrLf(), "<br>");
                sProjectGroupTextTemplate = sProjectGroupTextTemplate.Replace(StringFunctions.vbCr(), "<br>");
                sProjectGroupTextTemplate = sProjectGroupTextTemplate.Replace(StringFunctions.vbLf(), "<br>");
 
                // With neither time rows nor project order positions, no order is created and
                // lRetVal stays 0.
                if (oTimeToCalculateDataset.EOF && oProjectOrderPosRS.EOF)
                {
                    // no data
                }
                else
                {
                    // Failures of gbNew, gbInitOrderType or gbSetCustomer throw and reach the
                    // catch below, which discards the orders gathered in phase one from the
                    // result.
                    oSalesOrder = new SalesOrder();

                    // neuen Auftrag erstellen
                    if (! oSalesOrder.gbNew(oClientInfo))
                        throw new Exception("gbNew");

                    //Auftragstyp vorbelegen
                    if (!oSalesOrder.gbInitOrderType(oClientInfo, lSalesOrderTypeID))
                        throw new Exception("gbInitOrderType");

                    if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oSalesOrder, lResourceID, false, false, lInvoiceTo))
                        throw new Exception("gbSetCustomer");

                    SalesOrderMethods.gbSetProjectID(oClientInfo, oSalesOrder, lProjectID, true);

                    // A default reference text from the general properties is used only if setting
                    // the customer and project left it empty.
                    if (oSalesOrder.oMember.get_sProp("ReferenceText").bIsNullOrEmpty())
                    {
                        string sReferenceText = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", "PropertyName='HiringTimesProjectSalesOrderReferenceText'");
                        oSalesOrder.oMember.set_Prop("ReferenceText", sReferenceText);
                    }


                    if (! string.IsNullOrEmpty(sProjectPosDelivery))
                    {
                        SalesOrderPos oProjectPos = new SalesOrderPos();
                        oProjectPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosText);
                        oProjectPos.oMember.set_Prop("Name1", sProjectPosDelivery);
                        oProjectPos.oMember.set_Prop("PosText", sProjectPosText);
                        oSalesOrder.Positions.bAdd(oProjectPos, 1);
                    }

                    // Start adding positions based on person hours...
                    while (!oTimeToCalculateDataset.EOF)
                    {
                        oPosition = new SalesOrderPos();
                        // Rows without a product add no position at all.
                        lProductID = oTimeToCalculateDataset.get_Item("ProductID").lValue;
                        if (lProductID != 0)
                        {
                            // A zero hour sum still adds a position, but as a text line showing
                            // the time type description and a translated note, cut to 50
                            // characters.
                            if (oTimeToCalculateDataset.get_Item("WorkingTimeSum").dValue != 0.0)
                            {
                                // echte Position anlegen
                                oPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                                SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPosition, lProductID);
                                // The time type's CalcUnit, when set, becomes the position unit
                                // and is also the target of the unit conversion below.
                                sUnit = DataMethods.gsGetDBValue(oClientInfo, "CalcUnit", "tdHiringTimeTypes", "TimeTypeID=" + oTimeToCalculateDataset.get_Item("TimeTypeID").lValue.ToString());
                                if (sUnit.bIsNotNullOrEmpty())
                                    SalesOrderPosMethods.gbSetProductUnit(oClientInfo, oSalesOrder, oPosition, sUnit);

                                if (bCalculationRounding)
                                    oTimeToCalculateDataset.get_Item("WorkingTimeSum").Value = mcRoundFromTimeType(oClientInfo, oTimeToCalculateDataset.get_Item("WorkingTimeSum").cValue, oTimeToCalculateDataset.get_Item("TimeTypeID").lValue);

                                if (sTimeBaseUnit.bIsNotNullOrEmpty())
                                    ProductUnit.gbConvertUnitToUnit(oClientInfo, oTimeToCalculateDataset.get_Item("WorkingTimeSum").cValue, sTimeBaseUnit, lProductID, ref dBaseQty, "", sUnit);
                                else
                                    dBaseQty = oTimeToCalculateDataset.get_Item("WorkingTimeSum").cValue;

                                if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDate"))
                                    SalesOrderPosMethods.gbSetDeliveryDate(oClientInfo, oSalesOrder, oPosition, oTimeToCalculateDataset.get_Item("WorkingDate").dtValue);
                                else if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDateEnd"))
                                    SalesOrderPosMethods.gbSetDeliveryDate(oClientInfo, oSalesOrder, oPosition, oTimeToCalculateDataset.get_Item("WorkingDateEnd").dtValue);

                                oPosition.oMember.set_Prop("Quantity", dBaseQty);
                                // The product price is refreshed first. A non-null stored time-row
                                // price then overrides it.
                                SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPosition);
                                if (!DataTypeFunctions.IsDBNull(oTimeToCalculateDataset.get_Item("Price").Value))
                                    oPosition.oMember.set_Prop("Price", oTimeToCalculateDataset.get_Item("Price").cValue);
                                
                                // When non-cost rows are included, those whose Calculation is not
                                // -1 stay on the order with a 100 discount.
                                if (bShowNonCostPositions)
                                {
                                    if (oTimeToCalculateDataset.get_Item("Calculation").lValue != -1)
                                        oPosition.oMember.set_Prop("Discount", 100);
                                }

                                if (bSplitIntoResources2 | bSplitIntoDays)
                                {
                                    sObject = "";
                                    if (bSplitIntoResources2)
                                        sObject = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + oTimeToCalculateDataset.get_Item("ResourceID").lValue.ToString());
                                    
                                    string workingDate = string.Empty;
                                    if (bSplitIntoDays)
                                    {
                                        workingDate = oTimeToCalculateDataset.get_Item("WorkingDate").sValue;
                                    }

                                    // The group text template fills $1 with the resource name and
                                    // $2 with the working date, and the result is cut to 100
                                    // characters for Name2.
                                    string sGroupText = sProjectGroupTextTemplate;
                                    sGroupText = sGroupText.Replace("$1", sObject);
                                    sGroupText = sGroupText.Replace("$2", workingDate);

                                    oPosition.oMember.set_Prop("Name2", StringFunctions.Left(sGroupText, 100));


                                    
                                }
                            }
                            else
                            {
                                oPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosText);
                                oPosition.oMember.set_Prop("Name1", StringFunctions.Left(oTimeToCalculateDataset.get_Item("TimeTypeDesc").sValue + ", " + Dictionary.gsTranslateUserLanguage(oClientInfo, "ohne Berechnung", oSalesOrder.oMember.get_sProp("Language")), 50));
                                if (bSplitIntoResources2 | bSplitIntoDays)
                                {
                                    sObject = "";
                                    if (bSplitIntoResources2)
                                        sObject = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + oTimeToCalculateDataset.get_Item("ResourceID").lValue.ToString());
                                    
                                    string workingDate = string.Empty;
                                    if (bSplitIntoDays)
                                    {
                                        workingDate = oTimeToCalculateDataset.get_Item("WorkingDate").sValue;
                                    }

                                    string sGroupText = sProjectGroupTextTemplate;
                                    sGroupText = sGroupText.Replace("$1", sObject);
                                    sGroupText = sGroupText.Replace("$2", workingDate);


                                    oPosition.oMember.set_Prop("Name2", StringFunctions.Left(sGroupText, 100));


                                }
                            }

                            // lActivityID stays 0 without the activity split and is then passed to
                            // msGetPosText as 0.
                            var lActivityID = 0;
                            if (bSplitIntoActivities)
                            {
                                lActivityID = oTimeToCalculateDataset.get_Item("ActivityID").lValue;
                                oPosition.oMember.set_Prop("PosText", DataMethods.gsGetDBValue(oClientInfo, "ProjectActivityDesc", "tdProjectActivities", "ProjectActivityID=" + lActivityID.ToString()));
                            }
                            if (bSplitIntoResources2 | bSplitIntoDays)
                            {
                                DateTime dtWorkingDate = DataTypeFunctions.dtNull;
                                if (bSplitIntoDays)
                                    dtWorkingDate = oTimeToCalculateDataset.get_Item("WorkingDate").dtValue;
                                var lTimeResourceID = 0;
                                if (bSplitIntoResources2)
                                    lTimeResourceID = oTimeToCalculateDataset.get_Item("ResourceID").lValue;

                                if (oPosition.oMember.get_sProp("PosText").Length > 0)
                                    oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>");
                                // The time detail text is built from the project-level times
                                // (entity 6100, project id). The resource and date narrow it only
                                // when their split is active.
                                oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + msGetPosText(oClientInfo, true, lProjectID, lMode, oTimeToCalculateDataset.get_Item("TimeTypeID").lValue, lActivityID, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 6100, BasicFunctions.IIf(bSplitIntoResources2, lTimeResourceID, 0), dtWorkingDate, dtStartDate, dtEndDate));
                            }
                            else
                            {
                                if (oPosition.oMember.get_sProp("PosText").Length > 0)
                                    oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + ":<br>");
                                oPosition.oMember.set_Prop("PosText", oPosition.oMember.get_sProp("PosText") + msGetPosText(oClientInfo, true, lProjectID, lMode, oTimeToCalculateDataset.get_Item("TimeTypeID").lValue, lActivityID, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, bSplitIntoActivities, bSplitIntoResources2, bSplitIntoDays, 6100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate));
                            }


                            // Default Werte, falls die Felder nicht ausgegeben werden
                            DateTime dtWorkingDateStart = DataTypeFunctions.dtNull;
                            // Without a WorkingDate column, the MIN/MAX range from the query is
                            // used; a missing column leaves dtNull.
                            DateTime dtWorkingDateEnd = DataTypeFunctions.dtNull;
                            if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDate"))
                            { 
                                dtWorkingDateStart = oTimeToCalculateDataset.get_Item("WorkingDate").dtValue;
                                dtWorkingDateEnd = oTimeToCalculateDataset.get_Item("WorkingDate").dtValue;
                            }
                            else
                            {
                                if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDateStart"))
                                    dtWorkingDateStart = oTimeToCalculateDataset.get_Item("WorkingDateStart").dtValue;
                                if (oTimeToCalculateDataset.Fields.get_bItemExists("WorkingDateEnd"))
                                    dtWorkingDateEnd = oTimeToCalculateDataset.get_Item("WorkingDateEnd").dtValue;

                            }

                            int lTimeTypeID = 0;
                            if (oTimeToCalculateDataset.Fields.get_bItemExists("TimeTypeID"))
                            {
                                lTimeTypeID = oTimeToCalculateDataset.get_Item("TimeTypeID").lValue;
                            }


                            // -1 marks that no activity column exists, which is different from an
                            // activity id of 0.
                            int lActivityID1 = -1;
                            if (oTimeToCalculateDataset.Fields.get_bItemExists("ActivityID"))
                            {
                                lActivityID1 = oTimeToCalculateDataset.get_Item("ActivityID").lValue;
                            }

                             // ConsumeTimeBalance receives the position, date range, hour sum,
                             // time type and activity, and returns the position that is used from
                             // here on.
                             oPosition = ConsumeTimeBalance(oClientInfo, oSalesOrder, oPosition, dtWorkingDateStart, dtWorkingDateEnd, oTimeToCalculateDataset.get_Item("WorkingTimeSum").cValue, 5, lTimeTypeID, lActivityID1);

                             // Subscribers of AddSalesOrderPos may replace both the order and the
                             // position. The returned objects are what gets added and numbered.
                             DynamicObject postParams1 = new DynamicObject();
                             postParams1.set_Prop("SalesOrder", oSalesOrder);
                             postParams1.set_Prop("SalesOrderPos", oPosition);
                             postParams1.set_Prop("SplitIntoActivities", bSplitIntoActivities);
                             postParams1.set_Prop("SplitIntoResources", bSplitIntoResources2);
 							postParams1.set_Prop("SplitIntoDays", bSplitIntoDays);
                             postParams1.set_Prop("EntityID", 6100);
                             postParams1.set_Prop("RecordID", lProjectID);
                             postParams1.set_Prop("Mode", lMode);
                             postParams1.set_Prop("RS", oTimeToCalculateDataset);
                             SysEvents.gbRaiseBeforeEventObject(oClientInfo, "HiringTime", "AddSalesOrderPos", "", postParams1);
							 oSalesOrder = (SalesOrder) postParams1.get_oProp("SalesOrder");
                             oPosition = (SalesOrderPos) postParams1.get_oProp("SalesOrderPos");

                            oSalesOrder.Positions.bAdd(oPosition);
                            oPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oPosition));
                            
                            // A positive resource cost center is copied onto the position. Any
                            // exception from this lookup is ignored, leaving the position's cost
                            // center as it was.
                            if (bSplitIntoResources2)
                            {
                                try
                                {
                                    lCostCenterID = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdResources", "ResourceID=" + oTimeToCalculateDataset.get_Item("ResourceID").lValue.ToString());
                                    if (lCostCenterID > 0)
                                        oPosition.oMember.set_Prop("CostCenter", lCostCenterID);
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                        }

                        // Every row advances here, including rows without a product.
                        oTimeToCalculateDataset.MoveNext();
                    }
				
				    // Project Order Positions

                    if (bGroupAddOns & !oProjectOrderPosRS.EOF)
                    {
                        oPosition = new SalesOrderPos();
                        oPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeTitle);
                        oPosition.oMember.set_Prop("Name1", StringFunctions.Left(sAddOnGroupDesc, 100));
                        oSalesOrder.Positions.bAdd(oPosition);
                        oPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oPosition));
                    }

                    while (!oProjectOrderPosRS.EOF)
                    {
                        // A project order position is taken only if it has a product, UseInCalc is
                        // true and it is not yet calculated, so a rerun does not bill it twice.
                        if (oProjectOrderPosRS.get_Item("ProductID").lValue != 0 && DataTypeFunctions.gbCBool(oProjectOrderPosRS.get_Item("UseInCalc").lValue) && !DataTypeFunctions.gbCBool(oProjectOrderPosRS.get_Item("IsCalculated").lValue))
                        {
                            oPosition = new SalesOrderPos();
                            oPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                            SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPosition, oProjectOrderPosRS.get_Item("ProductID").lValue);
                            oPosition.oMember.set_Prop("Quantity", oProjectOrderPosRS.get_Item("Quantity").dValue);
                            SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPosition);
                            // A non-empty stored price overrides the refreshed product price and
                            // carries over the PriceManual flag. A stored valuation price is
                            // copied in the same way.
                            if (oProjectOrderPosRS.get_Item("Price").sValue.bIsNotNullOrEmpty())
                            {
                                oPosition.oMember.set_Prop("Price", oProjectOrderPosRS.get_Item("Price").cValue);
                                oPosition.oMember.set_Prop("PriceManual", oProjectOrderPosRS.get_Item("PriceManual").bValue);
                            }
                            if (oProjectOrderPosRS.get_Item("ValuationPrice").sValue.bIsNotNullOrEmpty())
                                oPosition.oMember.set_Prop("ValuationPrice", oProjectOrderPosRS.get_Item("ValuationPrice").cValue);

                            oPosition.oMember.set_Prop("PosText", oProjectOrderPosRS.get_Item("ProjectOrderPosDesc").sValue);
						    mAdaptPosText(oPosition);

                            oSalesOrder.Positions.bAdd(oPosition);
                            oPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oPosition));

                            // For each taken project order position, it is first marked as
                            // calculated, then the order is saved so it has an id, and that
                            // OrderID is written back to the project order position.
                            DataMethods2.glDBUpdate(oClientInfo, "tdProjectOrderPos", "IsCalculated=-1", "ProjectOrderPosID=" + oProjectOrderPosRS.get_Item("ProjectOrderPosID").lValue.ToString());
                            SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
                            DataMethods2.glDBUpdate(oClientInfo, "tdProjectOrderPos", "OrderID=" + oSalesOrder.lOrderID.ToString(), "ProjectOrderPosID=" + oProjectOrderPosRS.get_Item("ProjectOrderPosID").lValue.ToString());
                        }
                        else
                        {
                        }

                        oProjectOrderPosRS.MoveNext();

                    }



    				// Add AddOns
                    if (bCalculateAddOns)
                    {
                        // Project-level add-ons use the same Calculation, state and date
                        // conditions as the project time rows, unlike the per-position add-ons in
                        // phase one.
                        sWhereClause =
                            " tdHiringTimes.RecordID = " + lProjectID.ToString() +
                            " AND tdHiringTimes.IsRunning=2 " +
                            " AND tdHiringTimes.EntityID=6100"
                            + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") +
                            BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") +
                            BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");

                        switch (lMode)
                        {
                            case (int) Constants.IsCalculated_Values.Unchanged:
                                {
                                    sWhereClause += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
                                    break;
                                }
                            case (int) Constants.IsCalculated_Values.BalanceErased:
                                {
                                    break;
                                }
                        }

                        sQuery = "SELECT tdHiringAddOns.ProductID as AddOnProduct,tdHiringTimeAddOns.EntryDesc AS AddOnEntryDesc, SUM(tdHiringTimeAddOns.Amount) AS AddOnAmount ,PriceNew" + BasicFunctions.IIf(bSplitIntoResources2, ",tdHiringTimes.ResourceID", "") + BasicFunctions.IIf(bSplitIntoDays, ",WorkingDate", "") + " FROM tdHiringTimes " + "JOIN tdHiringTimeAddOns ON tdHiringTimes.EntryID=tdHiringTimeAddOns.HiringTimeEntryID " + " JOIN tdHiringAddOns ON tdHiringTimeAddOns.AddOnID=tdHiringAddOns.AddOnID " + " JOIN tdProducts ON tdHiringAddOns.ProductID=tdProducts.ProductID " + " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID " + " LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " + " WHERE " + sWhereClause + " GROUP BY tdHiringAddOns.ProductID,tdHiringTimeAddOns.EntryDesc,PriceNew";

                        if (bSplitIntoResources2)
                            sQuery += ",tdHiringTimes.ResourceID";
                        if (bSplitIntoDays)
                        {
                            sQuery += ",WorkingDate";
	 						sQuery += " ORDER BY WorkingDate";
                        }
                        Recordset oAddOnRS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sQuery);
                        if (!oAddOnRS.EOF)
                        {
                            if (bGroupAddOns)
                            {
                                oPosition = new SalesOrderPos();
                                oPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeTitle);
                                // The title uses msGetAddOnGroupDesc in the order language, while
                                // the sum position below uses sAddOnGroupDesc unchanged.
                                oPosition.oMember.set_Prop("Name1", StringFunctions.Left(msGetAddOnGroupDesc(oClientInfo, sAddOnGroupDesc, oSalesOrder.oMember.get_sProp("Language")), 100));
                                oSalesOrder.Positions.bAdd(oPosition);
                                oPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oPosition));
                            }

                            while (!oAddOnRS.EOF)
                            {
                                oPosition = new SalesOrderPos();
                                oPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                                SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPosition, oAddOnRS.get_Item("AddOnProduct").lValue);
                                oPosition.oMember.set_Prop("Quantity", oAddOnRS.get_Item("AddOnAmount").dValue);
                                if (oAddOnRS.get_Item("PriceNew").cValue != 0m)
                                    oPosition.oMember.set_Prop("Price", oAddOnRS.get_Item("PriceNew").cValue);
                                else
                                    SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPosition);
                                
                                if (bSplitIntoResources2)
                                {
                                    sObject = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + oAddOnRS.get_Item("ResourceID").lValue.ToString());
                                    if (bSplitIntoDays)
                                    {
                                        if (sObject.Length > 0)
                                            sObject += ", ";
                                        sObject += oAddOnRS.get_Item("WorkingDate").sValue;
                                    }
                                    oPosition.oMember.set_Prop("Name2", StringFunctions.Left(sObject, 100));
         
                                    lCostCenterID = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdResources", "ResourceID=" + oAddOnRS.get_Item("ResourceID").lValue.ToString());
                                    if (lCostCenterID > 0)
                                        oPosition.oMember.set_Prop("CostCenter", lCostCenterID);
                                }
                                else if (bSplitIntoDays)
                                    oPosition.oMember.set_Prop("Name2", StringFunctions.Left(oAddOnRS.get_Item("WorkingDate").sValue, 100));
                                    
                                oPosition.oMember.set_Prop("PosText", oAddOnRS.get_Item("AddOnEntryDesc").sValue);

                                oSalesOrder.Positions.bAdd(oPosition);
                                oPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oPosition));
                                oAddOnRS.MoveNext();
                            }

                            if (bGroupAddOns)
                            {
                                oPosition = new SalesOrderPos();
                                oPosition.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeSumPos);
                                oPosition.oMember.set_Prop("Name1", StringFunctions.Left(sAddOnGroupDesc, 100));
                                oSalesOrder.Positions.bAdd(oPosition);
                                oPosition.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumberPos(oClientInfo, oPosition));
                            }
                        }
                    }


                    if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesSetProjectAttributes"))
                        SalesOrderMethods.gbSetProjectAttributes(oClientInfo, oSalesOrder);

                    // The final save happens only when the order has positions, with the same
                    // retry using false when the first save returns 0.
                    if (oSalesOrder.Positions.lCount() > 0)
                    {
					    mAdaptPosText(oSalesOrder);
                        lRetVal = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true);
                        if (lRetVal == 0)
                             lRetVal = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);

                        // Positions linked to a time balance activity get the saved OrderID
                        // written as RecordID of that activity.
                        foreach (SalesOrderPos oAuftragspos in oSalesOrder.Positions)
                        {
                            var lActivityID = oAuftragspos.oMember.get_lProp("TimeBalanceActivityID");
                            if (lActivityID != 0)
                            {
                                DataMethods2.glDBUpdate(oClientInfo, "tdSupportTimeBalanceActivities", "RecordID=" + oSalesOrder.oMember.get_lProp("OrderID").ToString(), "ActivityID=" + lActivityID.ToString());
                            }
                        }
                        var postParams1 = new DynamicObject();
                        postParams1.set_Prop("OrderID", lRetVal);
                        postParams1.set_Prop("CustomerID", lResourceID);
                        postParams1.set_Prop("ProjectID", lProjectID);
                        postParams1.set_Prop("SalesOrder", oSalesOrder);
                        SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProjectCustomerOrders", "CreateProjectOrder2", "", postParams1);
                    }
                
				}


                // Closing steps for a saved phase-two order: report it, create its tdHRMOrders row
                // and stamp the project time rows with that id.
                if (lRetVal > 0)
				{

                    string message;
                    if (oSalesOrder is object)
                        message = oSalesOrder.oMember.get_sProp("Message");
                    else
                        message = string.Empty;
                    
                    
                    oCustomerOrderList.Add(new CustomerOrder(lRetVal, message));
					// A fresh tdHRMOrders id is drawn here, replacing any cost center value left
					// in lCostCenterID by the position loop.
					lCostCenterID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMOrders");
					sSQL = "INSERT tdHRMOrders (EntryID,HiringID,Period,CreationDate,CreationUser,OrderID, EntityID, RecordID) " + " VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$) ";

					sSQL = sSQL.Replace("$1$", lCostCenterID.ToString());
					sSQL = sSQL.Replace("$2$", "-1");
					sSQL = sSQL.Replace("$3$", oClientInfo.oClientProperties.lCurrentPeriod.ToString());
					sSQL = sSQL.Replace("$4$", DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate));
					sSQL = sSQL.Replace("$5$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
					sSQL = sSQL.Replace("$6$", lRetVal.ToString());
					sSQL = sSQL.Replace("$7$", "6100");
					sSQL = sSQL.Replace("$8$", lProjectID.ToString());
					DataMethods2.glDBExecute(oClientInfo, sSQL);

                    // Event-Anwender der das AbrufKriterium anpassen möchte:
                    int lOldEntityID = 6100;

                    postParams = new DynamicObject();
                    postParams.set_Prop("EntityID", lOldEntityID);
                    postParams.set_Prop("ProjectID", lProjectID);
                    postParams.set_Prop("HRMOrderID", lCostCenterID);
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "CustomerOrders", "UpdateHiringTimes", "", postParams);

					// Subscribers may change which entity's time rows are stamped. When no
					// EntityID is returned, the default 0 is used, and then no row with EntityID
					// 6100 matches.
					lOldEntityID = postParams.get_lProp("EntityID", 0);
					// Only unstamped, running time rows within the date bounds are marked. There
					// is no lMode or Calculation condition, so non-cost rows are stamped too.
					sWhereClause = " tdHiringTimes.RecordID=" + lProjectID.ToString() + " AND ISNULL(tdHiringTimes.HRMOrderID,0)=0 AND tdHiringTimes.IsRunning=2  AND tdHiringTimes.EntityID=" + lOldEntityID.ToString() + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
					sSQL = "UPDATE tdHiringTimes SET IsCalculated=-1,HRMOrderID=" + lCostCenterID.ToString() + " WHERE " + sWhereClause;
					DataMethods2.glDBExecute(oClientInfo, sSQL);
					// A Message left on the saved order is also added to the client's error list.
					if (oSalesOrder.oMember.get_sProp("Message").bIsNotNullOrEmpty())
						oClientInfo.oErrors.bAdd(0, oSalesOrder.oMember.get_sProp("Message"));
				}
			}
			
			catch (Exception ex)
			{
                // The error is logged and recorded. The result is then reduced to one
                // CustomerOrder with id 0 and the full error text, even if orders were already
                // saved. Database writes made before the exception are not undone here.
                oClientInfo.LogSysEvent("Error in mlCreateProjectOrder:" + ex.Message);
                oClientInfo.oErrors.bAdd(0, ex.Message);
                oCustomerOrderList.Clear();
                oCustomerOrderList.Add(new CustomerOrder(0, oClientInfo.oErrors.sErrText()));
			}
			return oCustomerOrderList;
		}
	}
	
}
