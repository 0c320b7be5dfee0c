/*
 * Carries the filter values for an address query, stored in oDyn like the other data types. Only
 * AddressID, AddressStateFilter, DateFrom and LeadResult have a ...Specified partner. The other
 * filters, including the change and creation dates and WithSubData, are serialized with their
 * current value whenever the object is. DateFrom comes with the DateFromFields list of enum
 * values, which sits outside oDyn as Addresses does.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class AddressCondition : DataObject
    {
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public bool AddressIDSpecified { get; set; }
        public string AddressNumber { get => mS("AddressNumber"); set => mSet("AddressNumber", value); }
        /// <summary>
        /// Written as an int and read back through mL with an unchecked cast to the enum.
        /// </summary>
        public wfEnumAddressStateFilter AddressStateFilter { get => (wfEnumAddressStateFilter)mL("AddressStateFilter"); set => mSet("AddressStateFilter", (int)value); }
        public bool AddressStateFilterSpecified { get; set; }
        /// <summary>
        /// Starts empty, so a condition object can carry Address objects next to its filter fields.
        /// </summary>
        public List<Address> Addresses { get; set; } = new List<Address>();
        public DateTime ChangeDateFrom { get => mDt("ChangeDateFrom"); set => mSet("ChangeDateFrom", value); }
        public string City { get => mS("City"); set => mSet("City", value); }
        public string Country { get => mS("Country"); set => mSet("Country", value); }
        public DateTime CreationDateFrom { get => mDt("CreationDateFrom"); set => mSet("CreationDateFrom", value); }
        public DateTime CreationOrChangeDateFrom { get => mDt("CreationOrChangeDateFrom"); set => mSet("CreationOrChangeDateFrom", value); }
        public DateTime DateFrom { get => mDt("DateFrom"); set => mSet("DateFrom", value); }
        /// <summary>
        /// Starts empty, and its entries are enum values held in the list itself, not in oDyn.
        /// </summary>
        public List<wfEnumAddressConditionDateFromFields> DateFromFields { get; set; } = new List<wfEnumAddressConditionDateFromFields>();
        public bool DateFromSpecified { get; set; }
        public string EMail { get => mS("EMail"); set => mSet("EMail", value); }
        public string LeadResult { get => mS("LeadResult"); set => mSet("LeadResult", value); }
        public bool LeadResultSpecified { get; set; }
        public string MarketingAttribute { get => mS("MarketingAttribute"); set => mSet("MarketingAttribute", value); }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public string Name1 { get => mS("Name1"); set => mSet("Name1", value); }
        public string Name2 { get => mS("Name2"); set => mSet("Name2", value); }
        public string PostalCode { get => mS("PostalCode"); set => mSet("PostalCode", value); }
        public string Street { get => mS("Street"); set => mSet("Street", value); }
        /// <summary>
        /// A plain bool with no flag, so it is sent as false unless set.
        /// </summary>
        public bool WithSubData { get => mB("WithSubData"); set => mSet("WithSubData", value); }
    }
}
