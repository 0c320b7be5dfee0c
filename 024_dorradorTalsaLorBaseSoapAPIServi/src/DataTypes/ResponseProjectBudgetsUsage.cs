/*
 * Wraps one ProjectBudgetsUsage object, null until assigned, with the inherited status fields.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseProjectBudgetsUsage : SoapAPIResponse
    {
        public ProjectBudgetsUsage ProjectBudgetsUsage { get; set; }
    }
}
