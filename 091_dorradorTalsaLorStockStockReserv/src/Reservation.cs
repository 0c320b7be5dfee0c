using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Stock.StockReservation
{
    /// <summary>Reservation header (tdStockReservations); its positions are ReservationPosition.</summary>
    public class Reservation
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>Inserts the header with a new ReservationID, dated today unless ReservationDate is set.</summary>
        public bool bInsert(ClientInfo oClientInfo)
        {
            oMember.set_Prop("ReservationID", RecordID.glGetNextRecordID(oClientInfo, "tdStockReservations"));
            if (!oMember.bPropExists("ReservationDate")) oMember.set_Prop("ReservationDate", DateTime.Today);
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdStockReservations", "");
        }
    }
}
