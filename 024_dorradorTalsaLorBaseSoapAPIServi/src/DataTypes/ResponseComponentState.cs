/*
 * Returns only a component state, typed with the enum nested inside Component.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseComponentState : SoapAPIResponse
    {
        public Component.wfEnumComponentState ComponentState { get; set; }
    }
}
