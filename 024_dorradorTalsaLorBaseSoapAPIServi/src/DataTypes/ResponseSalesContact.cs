/*
 * Wraps one SalesContact, null until assigned, with the inherited status fields.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseSalesContact : SoapAPIResponse
    {
        public SalesContact SalesContact { get; set; }
    }
}
