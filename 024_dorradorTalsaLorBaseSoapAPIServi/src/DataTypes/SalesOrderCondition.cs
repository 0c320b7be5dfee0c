/*
 * Filter for querying sales orders by customer, order ID or number, order type, project, manual
 * state, open-order setting and an order-date range. Values are stored through inherited keyed
 * helpers, and each has a separate Specified flag except OrderNumber.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesOrderCondition : DataObject
    {
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public bool CustomerIDSpecified { get; set; }
        public int ManualOrderStateID { get => mL("ManualOrderStateID"); set => mSet("ManualOrderStateID", value); }
        public bool ManualOrderStateIDSpecified { get; set; }
        /// <summary>
        /// OpenOrders is typed as a string rather than a bool.
        /// </summary>
        public string OpenOrders { get => mS("OpenOrders"); set => mSet("OpenOrders", value); }
        public bool OpenOrdersSpecified { get; set; }
        /// <summary>
        /// The two date bounds have independent flags, so either one can be marked without the
        /// other.
        /// </summary>
        public DateTime OrderDateFrom { get => mDt("OrderDateFrom"); set => mSet("OrderDateFrom", value); }
        public bool OrderDateFromSpecified { get; set; }
        public DateTime OrderDateTo { get => mDt("OrderDateTo"); set => mSet("OrderDateTo", value); }
        public bool OrderDateToSpecified { get; set; }
        public int OrderID { get => mL("OrderID"); set => mSet("OrderID", value); }
        public bool OrderIDSpecified { get; set; }
        public string OrderNumber { get => mS("OrderNumber"); set => mSet("OrderNumber", value); }
        public int OrderTypeID { get => mL("OrderTypeID"); set => mSet("OrderTypeID", value); }
        public bool OrderTypeIDSpecified { get; set; }
        public int ProjectID { get => mL("ProjectID"); set => mSet("ProjectID", value); }
        public bool ProjectIDSpecified { get; set; }
    }
}
