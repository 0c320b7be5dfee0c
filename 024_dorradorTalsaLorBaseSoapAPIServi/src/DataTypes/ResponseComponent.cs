/*
 * Wraps one Component and stamps ResponseTime with the local clock when the object is constructed.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseComponent : SoapAPIResponse
    {
        public Component Component { get; set; }
        public DateTime ResponseTime { get; set; } = DateTime.Now;
    }
}
