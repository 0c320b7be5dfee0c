/*
 * Returns Charge objects in a list initialized empty, so it is non-null unless reassigned.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseCharges : SoapAPIResponse
    {
        public List<Charge> Charges { get; set; } = new List<Charge>();
    }
}
