/*
 * Posts one asset booking: bInitNew stamps date, current user and division into the property bag,
 * AssetID and BookingAmount must be set as well, and bProcessItem then inserts the row into
 * tdAssetBookings and recalculates that asset's values.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Assets
{
    /// <summary>Eine Anlagenbuchung (Zeile von tdAssetBookings); Spalten in oMember.</summary>
    public class AssetBookingPos
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>Neue Buchung zum Datum dtDate.</summary>
        public bool bInitNew(ClientInfo oClientInfo, DateTime dtDate)
        {
            oMember.set_Prop("BookingDate", dtDate);
            oMember.set_Prop("PosDate", dtDate);
            oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            return true;
        }

        /// <summary>Schreibt die Buchung (Richtung laut Buchungstyp, Betrag in Hauswährung) und rechnet die Anlagenwerte neu.</summary>
        public bool bProcessItem(ClientInfo oClientInfo)
        {
            // BookingAmount is converted to currency and copied; tax is fixed at zero.
            oMember.set_Prop("BookingAmountInternal", DataTypeFunctions.gcCCur(oMember.get_vntProp("BookingAmount")));
            oMember.set_Prop("TaxAmountInternal", 0m);
            oMember.set_Prop("AssetBookingID", RecordID.glGetNextRecordID(oClientInfo, "tdAssetBookings"));
            // If the insert fails, false is returned before any recalculation; a missing AssetID
            // reads as 0.
            if (!DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdAssetBookings", "")) return false;
            return AssetFunctions.gbUpdateAssetValues(oClientInfo, oMember.get_lProp("AssetID", 0));
        }
    }
}
