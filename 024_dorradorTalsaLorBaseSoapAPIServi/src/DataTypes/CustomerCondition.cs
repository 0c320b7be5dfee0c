/*
 * Filter values for a customer query. The dates, groups and number are stored in oDyn, and an
 * AddressCondition is nested as a separate object. None of these fields has a ...Specified flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class CustomerCondition : DataObject
    {
        /// <summary>
        /// An auto property with no initializer, so it stays null until assigned and holds no entry
        /// in oDyn.
        /// </summary>
        public AddressCondition AddressCondition { get; set; }
        public string AddressGroup { get => mS("AddressGroup"); set => mSet("AddressGroup", value); }
        /// <summary>
        /// The from and to dates are separate DateTime entries, and no code here checks that From
        /// is not later than To.
        /// </summary>
        public DateTime AddressOrCustomerChangeDateFrom { get => mDt("AddressOrCustomerChangeDateFrom"); set => mSet("AddressOrCustomerChangeDateFrom", value); }
        public DateTime AddressOrCustomerChangeDateTo { get => mDt("AddressOrCustomerChangeDateTo"); set => mSet("AddressOrCustomerChangeDateTo", value); }
        public DateTime ChangeDateFrom { get => mDt("ChangeDateFrom"); set => mSet("ChangeDateFrom", value); }
        public DateTime ChangeDateTo { get => mDt("ChangeDateTo"); set => mSet("ChangeDateTo", value); }
        public DateTime CreationDateFrom { get => mDt("CreationDateFrom"); set => mSet("CreationDateFrom", value); }
        public DateTime CreationDateTo { get => mDt("CreationDateTo"); set => mSet("CreationDateTo", value); }
        public string CustomerGroup { get => mS("CustomerGroup"); set => mSet("CustomerGroup", value); }
        public string CustomerNumber { get => mS("CustomerNumber"); set => mSet("CustomerNumber", value); }
    }
}
