/*
 * Sales contact record whose scalar values are read and written through inherited DataObject
 * helpers keyed by the property name, while Attributes is an ordinary list created empty. Several
 * values come with a separate boolean Specified flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesContact : DataObject
    {
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public DateTime ContactDate { get => mDt("ContactDate"); set => mSet("ContactDate", value); }
        /// <summary>
        /// Each Specified flag is a plain auto-property; assigning ContactDate does not set it, so
        /// callers must set both.
        /// </summary>
        public bool ContactDateSpecified { get; set; }
        public string ContactDesc { get => mS("ContactDesc"); set => mSet("ContactDesc", value); }
        public bool ContactDescSpecified { get; set; }
        public int ContactID { get => mL("ContactID"); set => mSet("ContactID", value); }
        public int ContactPartner { get => mL("ContactPartner"); set => mSet("ContactPartner", value); }
        public int ContactResult { get => mL("ContactResult"); set => mSet("ContactResult", value); }
        public bool ContactResultSpecified { get; set; }
        public int ContactTopic { get => mL("ContactTopic"); set => mSet("ContactTopic", value); }
        public bool ContactTopicSpecified { get; set; }
        public int ContactType { get => mL("ContactType"); set => mSet("ContactType", value); }
        public bool ContactTypeSpecified { get; set; }
    }
}
