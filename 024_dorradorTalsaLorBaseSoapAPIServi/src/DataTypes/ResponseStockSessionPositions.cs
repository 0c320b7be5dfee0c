/*
 * Returns StockSessionPosResult entries; ErrPositionCount is set separately and is not derived
 * from that list, so the two must be kept in step.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseStockSessionPositions : SoapAPIResponse
    {
        public int ErrPositionCount { get; set; }
        public List<StockSessionPosResult> StockSessionPosResults { get; set; } = new List<StockSessionPosResult>();
    }
}
