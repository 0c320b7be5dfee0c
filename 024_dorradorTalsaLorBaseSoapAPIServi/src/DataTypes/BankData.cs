/*
 * Holds one set of bank details. Each of its five properties is a string entry in the inherited
 * oDyn, keyed by the property's own name, with no ...Specified flags.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class BankData : DataObject
    {
        public string Bank { get => mS("Bank"); set => mSet("Bank", value); }
        public string BankBIC { get => mS("BankBIC"); set => mSet("BankBIC", value); }
        public string BankCountry { get => mS("BankCountry"); set => mSet("BankCountry", value); }
        public string BankIBAN { get => mS("BankIBAN"); set => mSet("BankIBAN", value); }
        public string SEPAMandat { get => mS("SEPAMandat"); set => mSet("SEPAMandat", value); }
    }
}
