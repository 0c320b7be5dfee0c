/*
 * Holds the PDF as a raw byte array, null until assigned, outside the keyed helpers.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesOrderPDF : DataObject
    {
        public byte[] PDF { get; set; }
    }
}
