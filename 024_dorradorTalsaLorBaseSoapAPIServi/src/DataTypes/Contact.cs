/*
 * Describes a contact person belonging to an address. Each scalar value is stored in the inherited
 * oDyn under the property name, and most of them have a ...Specified partner following the
 * XmlSerializer convention. The flags and the Attributes list are plain auto properties, not oDyn
 * entries, and setting a value does not set its flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Contact : DataObject
    {
        public string AddrTitle { get => mS("AddrTitle"); set => mSet("AddrTitle", value); }
        /// <summary>
        /// The flag must be set to true along with AddrTitle for the title to be serialized; the
        /// same applies to each ...Specified pair below.
        /// </summary>
        public bool AddrTitleSpecified { get; set; }
        /// <summary>
        /// AddressID, ContactID and ContactTitle have no flag, so they are always serialized.
        /// </summary>
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        /// <summary>
        /// Empty by default, so callers can Add without a null check.
        /// </summary>
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public int ContactID { get => mL("ContactID"); set => mSet("ContactID", value); }
        public string ContactName { get => mS("ContactName"); set => mSet("ContactName", value); }
        public bool ContactNameSpecified { get; set; }
        public string ContactTitle { get => mS("ContactTitle"); set => mSet("ContactTitle", value); }
        public string EMail { get => mS("EMail"); set => mSet("EMail", value); }
        public bool EMailSpecified { get; set; }
        public string FirstName { get => mS("FirstName"); set => mSet("FirstName", value); }
        public bool FirstNameSpecified { get; set; }
        public string FormOfAddress { get => mS("FormOfAddress"); set => mSet("FormOfAddress", value); }
        public bool FormOfAddressSpecified { get; set; }
        public string Language { get => mS("Language"); set => mSet("Language", value); }
        public bool LanguageSpecified { get; set; }
        public string LastName { get => mS("LastName"); set => mSet("LastName", value); }
        public bool LastNameSpecified { get; set; }
        public string MobilePhone { get => mS("MobilePhone"); set => mSet("MobilePhone", value); }
        public bool MobilePhoneSpecified { get; set; }
        public string PhoneNr { get => mS("PhoneNr"); set => mSet("PhoneNr", value); }
        public bool PhoneNrSpecified { get; set; }
        public string Position { get => mS("Position"); set => mSet("Position", value); }
        public bool PositionSpecified { get; set; }
    }
}
