/*
 * Data object with two lists, customer groups and customers, which start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class WebshopProductApproval : DataObject
    {
        public List<CustomerGroup> CustomerGroups { get; set; } = new List<CustomerGroup>();
        public List<Customer> Customers { get; set; } = new List<Customer>();
    }
}
