/*
 * Returns an Inventory with per-position results; ErrPositionCount is a plain field, not computed
 * from InventoryPositionResults, so callers must keep the two consistent.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseInventory : SoapAPIResponse
    {
        public int ErrPositionCount { get; set; }
        public Inventory Inventory { get; set; }
        public List<InventoryPosResult> InventoryPositionResults { get; set; } = new List<InventoryPosResult>();
    }
}
