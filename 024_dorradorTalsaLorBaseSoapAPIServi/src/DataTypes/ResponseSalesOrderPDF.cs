/*
 * Wraps one SalesOrderPDF, null until assigned, with the inherited status fields.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseSalesOrderPDF : SoapAPIResponse
    {
        public SalesOrderPDF SalesOrderPDF { get; set; }
    }
}
