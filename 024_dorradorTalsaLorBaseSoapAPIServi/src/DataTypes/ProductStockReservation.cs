/*
 * Describes a stock reservation of a quantity of one product and variant. It holds the reservation
 * ID and number, matchcode, session ID, reservation, delivery and end dates, and a removed flag.
 * Every value goes through the keyed base accessors.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductStockReservation : DataObject
    {
        public DateTime DeliveryDate { get => mDt("DeliveryDate"); set => mSet("DeliveryDate", value); }
        public bool IsReservationRemoved { get => mB("IsReservationRemoved"); set => mSet("IsReservationRemoved", value); }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public decimal Quantity { get => mC("Quantity"); set => mSet("Quantity", value); }
        public DateTime ReservationDate { get => mDt("ReservationDate"); set => mSet("ReservationDate", value); }
        public int ReservationID { get => mL("ReservationID"); set => mSet("ReservationID", value); }
        public string ReservationNumber { get => mS("ReservationNumber"); set => mSet("ReservationNumber", value); }
        /// <summary>
        /// Stored as given; nothing here checks it against ReservationDate or against the current
        /// time.
        /// </summary>
        public DateTime ReservationUntil { get => mDt("ReservationUntil"); set => mSet("ReservationUntil", value); }
        public string SessionID { get => mS("SessionID"); set => mSet("SessionID", value); }
        public int VariantID { get => mL("VariantID"); set => mSet("VariantID", value); }
    }
}
