/*
 * Creates an asset booking batch in two steps: goCreateNewBatch fills description and booking date
 * in the property bag, then bInsert draws a new BatchID and writes the row to
 * tdAssetBookingBatches.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Assets
{
    /// <summary>Ein Anlagen-Buchungsstapel (tdAssetBookingBatches).</summary>
    public class AssetBookingBatch
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>
        /// Nothing is stored yet; the returned batch exists only in memory until bInsert succeeds.
        /// </summary>
        public static AssetBookingBatch goCreateNewBatch(ClientInfo oClientInfo, string sBatchDesc, DateTime dtBookingDate)
        {
            var o = new AssetBookingBatch();
            o.oMember.set_Prop("BatchDesc", sBatchDesc);
            o.oMember.set_Prop("BookingDate", dtBookingDate);
            return o;
        }

        public bool bInsert(ClientInfo oClientInfo)
        {
            oMember.set_Prop("BatchID", RecordID.glGetNextRecordID(oClientInfo, "tdAssetBookingBatches"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdAssetBookingBatches", "");
        }
    }
}
