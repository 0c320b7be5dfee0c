/*
 * Filter for querying sales contacts: each criterion is stored through inherited helpers keyed by
 * the property name, and some carry a separate Specified flag that is set independently of the
 * value.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesContactCondition : DataObject
    {
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public bool AddressIDSpecified { get; set; }
        /// <summary>
        /// AddressNumber, ContactDesc, ContactResult, ContactTopic and ContactType have no
        /// Specified companion in this class.
        /// </summary>
        public string AddressNumber { get => mS("AddressNumber"); set => mSet("AddressNumber", value); }
        public string ContactDesc { get => mS("ContactDesc"); set => mSet("ContactDesc", value); }
        public int ContactID { get => mL("ContactID"); set => mSet("ContactID", value); }
        public bool ContactIDSpecified { get; set; }
        public int ContactPartner { get => mL("ContactPartner"); set => mSet("ContactPartner", value); }
        public bool ContactPartnerSpecified { get; set; }
        public int ContactResult { get => mL("ContactResult"); set => mSet("ContactResult", value); }
        public int ContactTopic { get => mL("ContactTopic"); set => mSet("ContactTopic", value); }
        public int ContactType { get => mL("ContactType"); set => mSet("ContactType", value); }
        public DateTime DateFrom { get => mDt("DateFrom"); set => mSet("DateFrom", value); }
        /// <summary>
        /// DateFromFields starts as an empty list of enum values; it sits beside DateFrom, whose
        /// own flag is DateFromSpecified.
        /// </summary>
        public List<wfEnumSalesContactConditionDateFromFields> DateFromFields { get; set; } = new List<wfEnumSalesContactConditionDateFromFields>();
        public bool DateFromSpecified { get; set; }
    }
}
