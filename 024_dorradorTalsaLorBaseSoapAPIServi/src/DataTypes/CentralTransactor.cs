/*
 * Describes a transactor entry with two int IDs, a name, a description and a print text. Every
 * value sits in the inherited oDyn under the property's own name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class CentralTransactor : DataObject
    {
        public string PrintText { get => mS("PrintText"); set => mSet("PrintText", value); }
        /// <summary>
        /// Read through the bool accessor. With no flag, it is serialized as false unless set.
        /// </summary>
        public bool TakeOpenItems { get => mB("TakeOpenItems"); set => mSet("TakeOpenItems", value); }
        public int TransactorCustomerID { get => mL("TransactorCustomerID"); set => mSet("TransactorCustomerID", value); }
        public string TransactorDesc { get => mS("TransactorDesc"); set => mSet("TransactorDesc", value); }
        public int TransactorID { get => mL("TransactorID"); set => mSet("TransactorID", value); }
        public string TransactorName { get => mS("TransactorName"); set => mSet("TransactorName", value); }
    }
}
