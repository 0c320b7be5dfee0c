/*
 * Holds one tdAssets row as a dynamic property bag and writes it as a new record.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Assets
{
    /// <summary>Eine Anlage (tdAssets).</summary>
    public class Asset
    {
        public DynamicObject oMember { get; } = new DynamicObject();

        public bool bInsert(ClientInfo oClientInfo)
        {
            // AssetID is drawn from the record-ID counter just before inserting.
            oMember.set_Prop("AssetID", RecordID.glGetNextRecordID(oClientInfo, "tdAssets"));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, "tdAssets", "");
        }
    }
}
