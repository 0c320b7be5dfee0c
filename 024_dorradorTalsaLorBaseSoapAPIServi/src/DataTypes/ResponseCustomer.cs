/*
 * Returns one Customer, null by default, plus an ExistingCustomers list that starts empty and is
 * filled separately.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseCustomer : SoapAPIResponse
    {
        public Customer Customer { get; set; }
        public List<Customer> ExistingCustomers { get; set; } = new List<Customer>();
    }
}
