/*
 * Supplies WHERE clauses for web portal data sources by handling the WebPortal
 * DataSourceGeneralClause event before it runs. For the PurchasedProducts source it extends the
 * form's existing Clause so that shop condition and coupon products are excluded. For the
 * SalesOrder source it builds a clause from the parameters SalesOrderClause stored for the list
 * element, and clears each parameter once applied so the filter acts on one load only. The event's
 * oParam is a DynamicObject form that must carry a PortalInfo, and its Clause property is the only
 * output.
 */
using System.Linq;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;


namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    // -------------------------------------------------------------------------
    public class SalesOrderEvent : ISysEvents2
    {
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            DynamicObject oForm;
            PortalInfo oPortalInfo;
            int lElementID;

            string sClause = string.Empty;

            // Only this publisher and event pair is handled; every other event returns without
            // touching bCancel or sMsg.
            if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause") return;

            oForm = (DynamicObject)oParam;

            if (oForm == null) return;

            // Without a PortalInfo no parameters or general properties can be read, so the clause
            // is left unchanged.
            oPortalInfo = (PortalInfo)oForm.get_oProp("PortalInfo");

            if (oPortalInfo == null) return;

            if(sParams == "PurchasedProducts")
            {
                // Starts from the clause already on the form and adds to it, so existing
                // restrictions are kept.
                sClause = oForm.get_sProp("Clause", "");
                sClause = sClause.gsClauseAnd("tdProducts.ProductID NOT IN (SELECT  ShipmentCondProductID from tdShipmentConditions WHERE tdShipmentConditions.ShipmentCondProductID IS NOT NULL) AND " +
                    "tdProducts.ProductID NOT IN (SELECT PaymentCondProductID from tdPaymentConditions WHERE tdPaymentConditions.PaymentCondProductID IS NOT NULL) AND tdProducts.ProductID NOT IN (SELECT tdCoupons.ProductID from tdCoupons WHERE tdCoupons.ProductID IS NOT NULL)");

                // The configured payment and shipment condition product IDs are excluded as well;
                // a value of 0 or below means not configured and adds no condition.
                int lPaymentCondProductID = GeneralProperties.glGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalShop_PaymentCondProductID");
                int lShipmentCondProductID = GeneralProperties.glGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalShop_ShipmentCondProductID");

                if (lShipmentCondProductID > 0) sClause = sClause.gsClauseAnd("tdProducts.ProductID <> " + lShipmentCondProductID.ToString() + "");
                if (lPaymentCondProductID > 0) sClause = sClause.gsClauseAnd("tdProducts.ProductID <> " + lPaymentCondProductID.ToString() + "");

                oForm.set_Prop("Clause", sClause);
            }
            else if (sParams == "SalesOrder")
            {
                // Parameters are looked up by the list's ElementID, so they match only when
                // SalesOrderClause was given a ListID equal to that element's ID.
                lElementID = oForm.get_lProp("ElementID", 0);

                string sSalesOrderTypes = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SalesOrderClause_SalesOrderTypes_" + lElementID.ToString());

                if (!string.IsNullOrEmpty(sSalesOrderTypes))
                {
                    // Normalises the type list: semicolons become commas, outer commas are trimmed
                    // and only entries that parse as integers are kept. Example: "1; 2,,x ,3"
                    // becomes "1, 2,,x ,3", splits into 1, 2, (empty), x, 3 and ends as "1,2,3";
                    // if nothing is left, no IN condition is added.
                    sSalesOrderTypes = sSalesOrderTypes.Replace(";", ",");
                    sSalesOrderTypes = sSalesOrderTypes.Trim().TrimEnd(',').TrimStart(',');
                    sSalesOrderTypes = string.Join(",", sSalesOrderTypes.Split(',').Select(s => s.Trim()).Where(s => { int lType; return int.TryParse(s, out lType); }));
                    if (!string.IsNullOrEmpty(sSalesOrderTypes))
                        sClause = sClause.gsClauseAnd("tdSalesOrders.OrderType IN (" + sSalesOrderTypes + ") ");
                    // Cleared even when no valid type remained, so the same input is not applied
                    // on the next load.
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SalesOrderClause_SalesOrderTypes_" + lElementID.ToString(), string.Empty);
                }

                // A state greater than 0 filters on ManualOrderState; 0 (unset) adds nothing and
                // leaves the parameter as it is.
                var lSaleOrderState = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SalesOrderClause_SalesOrderState_" + lElementID.ToString());
                if (lSaleOrderState > 0)
                {
                    sClause = sClause.gsClauseAnd("tdSalesOrders.ManualOrderState = " + lSaleOrderState.ToString());
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SalesOrderClause_SalesOrderState_" + lElementID.ToString(), string.Empty);
                }

                // Any value gbCBool reads as true restricts the list to orders whose OrderState is
                // not 0.
                bool bFinalSaved = DataTypeFunctions.gbCBool(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SalesOrderClause_FinalSaved_" + lElementID.ToString()));
                if (bFinalSaved)
                {
                    sClause = sClause.gsClauseAnd("tdSalesOrders.OrderState <> 0");
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SalesOrderClause_FinalSaved_" + lElementID.ToString(), string.Empty);
                }


                var sOrderDateFrom = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SalesOrderClause_OrderDateFrom_" + lElementID.ToString());
                if (!string.IsNullOrEmpty(sOrderDateFrom))
                {
                    // A value that is not a valid date adds no condition but is still cleared.
                    if (DataTypeFunctions.gbDate(sOrderDateFrom))
                    {
                        var dtOrderDateFrom = DataTypeFunctions.gdtCDate(sOrderDateFrom);
                        sClause = sClause.gsClauseAnd("tdSalesOrders.OrderDate >= " + dtOrderDateFrom.gs2Sql(false));
                    }
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SalesOrderClause_OrderDateFrom_" + lElementID.ToString(), string.Empty);
                }

                var sOrderDateTo = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SalesOrderClause_OrderDateTo_" + lElementID.ToString());
                if (!string.IsNullOrEmpty(sOrderDateTo))
                {
                    if (DataTypeFunctions.gbDate(sOrderDateTo))
                    {
                        var dtOrderDateTo = DataTypeFunctions.gdtCDate(sOrderDateTo);
                        // The upper bound is exclusive at the start of the following day, so
                        // orders at any time on the To date itself are included.
                        sClause = sClause.gsClauseAnd("tdSalesOrders.OrderDate < " + dtOrderDateTo.AddDays(1).gs2Sql(false));
                    }
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SalesOrderClause_OrderDateTo_" + lElementID.ToString(), string.Empty);
                }

                int lDivisionNumber = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SalesOrderClause_DivisionNumber_" + lElementID.ToString());
                if (lDivisionNumber > 0)
                {
                    // The division filter applies only to positive division numbers.
                    sClause = sClause.gsClauseAnd("tdSalesOrders.DivisionNr = " + lDivisionNumber.ToString());
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SalesOrderClause_DivisionNumber_" + lElementID.ToString(), string.Empty);
                }

                int lCompleted = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SalesOrderClause_Completed_" + lElementID.ToString());
                if (lCompleted > 0)
                {
                    // Completed = 1 selects orders matching the open-orders clause and 2 selects
                    // all others. Its sot. prefix is rewritten to tdSalesOrderTypes. Other
                    // positive values add nothing but are still cleared.
                    string sOpenOrderClause = TalsaLor.Sales.Orders.SalesOrderTools.gsGetOpenOrdersClause(oClientInfo);
                    // The parentheses make the NOT in the second case apply to the whole
                    // open-orders clause.
                    sOpenOrderClause = string.Concat("(", sOpenOrderClause.Replace("sot.", "tdSalesOrderTypes."), ")");

                    if (lCompleted == 1) sClause = sClause.gsClauseAnd(sOpenOrderClause);
                    if (lCompleted == 2) sClause = sClause.gsClauseAnd("NOT " + sOpenOrderClause);

                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SalesOrderClause_Completed_" + lElementID.ToString(), string.Empty);
                }

                // The clause was built from empty here, so the form's Clause is replaced only when
                // at least one filter applied; otherwise it stays as it was.
                if (!string.IsNullOrEmpty(sClause)) oForm.set_Prop("Clause", sClause);
            }
        }
        // ---------------------------------------------------------------------
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }
        // ---------------------------------------------------------------------
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
