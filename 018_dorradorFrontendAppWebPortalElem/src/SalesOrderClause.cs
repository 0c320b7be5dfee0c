/*
 * Stores a list element's sales-order filter settings as web portal parameters for
 * SalesOrderEvent, which turns them into a SQL clause when that list's data is loaded. bDraw reads
 * the element properties and writes each one under a key of the form
 * SalesOrderClause_<Name>_<ListID>. It emits no HTML. The element therefore has to be drawn before
 * the list it filters, so the values are in place when the list's clause is built.
 */
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    /// <summary>
    /// Element to filter lists documents:
    /// - Element and his children to get clause for list elements 
    ///     (tdWpElements.Properties: ListID)
    /// </summary>
    // -------------------------------------------------------------------------
    public class SalesOrderClause : WPElement
    {
        // ---------------------------------------------------------------------
        public override bool bDraw(FastString osHTML)
        {
            string sSalesOrderTypes;
            int lListID;

            string sFinalSaved;
            string sOrderDateFrom;
            string sOrderDateTo;
            int lDivisionNumber;
            int lCompleted;
            int lSalesOrderState;

            // If the properties can't be read the element reports failure; all values below come
            // from oProps.
            if (!bReadProps()) return false;

            var oProps = this.oProps;

            sSalesOrderTypes = oProps.get_sProp("SalesOrderTypes", "");
            lListID = oProps.get_lProp("ListID");

            sFinalSaved = oProps.get_sProp("FinalSaved", "");
            sOrderDateFrom = oProps.get_sProp("OrderDateFrom", "");
            sOrderDateTo = oProps.get_sProp("OrderDateTo", "");
            lDivisionNumber = oProps.get_lProp("DivisionNumber");
            lCompleted = oProps.get_lProp("Completed");
            lSalesOrderState = oProps.get_lProp("SalesOrderState");

            // Without a ListID there is no key to store under, so nothing is written, but drawing
            // still succeeds.
            if (lListID == 0) return true;

            // Every value is written, even empty or zero ones; the consumer treats empty or 0 as
            // no filter and clears a key only after applying it.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SalesOrderClause_SalesOrderTypes_" + lListID.ToString(), sSalesOrderTypes);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SalesOrderClause_FinalSaved_" + lListID.ToString(), sFinalSaved);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SalesOrderClause_OrderDateFrom_" + lListID.ToString(), sOrderDateFrom);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SalesOrderClause_OrderDateTo_" + lListID.ToString(), sOrderDateTo);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SalesOrderClause_DivisionNumber_" + lListID.ToString(), lDivisionNumber);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SalesOrderClause_Completed_" + lListID.ToString(), lCompleted);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "SalesOrderClause_SalesOrderState_" + lListID.ToString(), lSalesOrderState);

            return true;

        }
    }
}
