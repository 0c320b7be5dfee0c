/*
 * Returns a list of strings that starts empty, so callers can add to it without a null check.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseAttributeItems : SoapAPIResponse
    {
        public List<string> Items { get; set; } = new List<string>();
    }
}
