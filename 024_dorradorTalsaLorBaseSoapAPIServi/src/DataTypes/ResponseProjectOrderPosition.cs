/*
 * Wraps one ProjectOrderPosition object, null until assigned, with the inherited status fields.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseProjectOrderPosition : SoapAPIResponse
    {
        public ProjectOrderPosition ProjectOrderPosition { get; set; }
    }
}
