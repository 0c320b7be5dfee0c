/*
 * Per-position outcome that carries only an error code and a message, unlike SoapAPIResponse,
 * which also has ResponseCode.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class StockSessionPosResult : DataObject
    {
        public string ErrCode { get => mS("ErrCode"); set => mSet("ErrCode", value); }
        public string ErrMsg { get => mS("ErrMsg"); set => mSet("ErrMsg", value); }
    }
}
