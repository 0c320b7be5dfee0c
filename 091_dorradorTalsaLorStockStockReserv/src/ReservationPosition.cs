using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.ProductUnits;

namespace dorrador.TalsaLor.Stock.StockReservation
{
    /// <summary>Reserved quantity of a product (tdStockReservationPositions) under a Reservation.</summary>
    public class ReservationPosition
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>Inserts the position with a new ReservationPosID; BaseQuantity is Quantity converted from Unit to the product's base unit.</summary>
        public bool bInsert(ClientInfo oClientInfo)
        {
            decimal cBase = oMember.get_cProp("Quantity");
            ProductUnit.gbConvertToBaseUnit(oClientInfo, cBase, oMember.get_sProp("Unit"), oMember.get_lProp("ProductID"), ref cBase);
            oMember.set_Prop("BaseQuantity", cBase);
            oMember.set_Prop("ReservationPosID", RecordID.glGetNextRecordID(oClientInfo, "tdStockReservationPositions"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdStockReservationPositions", "");
        }
    }
}
