/*
 * Filter values for a contact query, stored in oDyn. AddressID, ContactID, ContactStateFilter and
 * DateFrom have ...Specified flags, while the string filters do not. DateFrom comes with the
 * DateFromFields list.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ContactCondition : DataObject
    {
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public bool AddressIDSpecified { get; set; }
        public string AddressNumber { get => mS("AddressNumber"); set => mSet("AddressNumber", value); }
        public int ContactID { get => mL("ContactID"); set => mSet("ContactID", value); }
        public bool ContactIDSpecified { get; set; }
        /// <summary>
        /// Stored as an int and cast back to the enum without checking, so an undefined int reads
        /// back as an unnamed enum value.
        /// </summary>
        public wfEnumContactStateFilter ContactStateFilter { get => (wfEnumContactStateFilter)mL("ContactStateFilter"); set => mSet("ContactStateFilter", (int)value); }
        public bool ContactStateFilterSpecified { get; set; }
        public DateTime DateFrom { get => mDt("DateFrom"); set => mSet("DateFrom", value); }
        /// <summary>
        /// Starts empty and holds enum values itself, outside oDyn.
        /// </summary>
        public List<wfEnumContactConditionDateFromFields> DateFromFields { get; set; } = new List<wfEnumContactConditionDateFromFields>();
        public bool DateFromSpecified { get; set; }
        public string EMail { get => mS("EMail"); set => mSet("EMail", value); }
        public string FirstName { get => mS("FirstName"); set => mSet("FirstName", value); }
        public string LastName { get => mS("LastName"); set => mSet("LastName", value); }
        public string PhoneNr { get => mS("PhoneNr"); set => mSet("PhoneNr", value); }
        public string Position { get => mS("Position"); set => mSet("Position", value); }
    }
}
