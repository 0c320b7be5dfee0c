using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.CRM.Marketing
{
    /// <summary>Marketing score: points an address/contact earns, e.g. by visiting portal pages (tdMarketingScores).</summary>
    public static class MarketingScore
    {
        /// <summary>Adds cScore for the address and contact on the object; returns the new ScoreID (0 without an address).</summary>
        public static int glAddScoreValue(ClientInfo oClientInfo, int lAddressID, int lContactID, int lObjectType, int lObjectID, decimal cScore)
        {
            if (lAddressID == 0) return 0;
            int lScoreID = RecordID.glGetNextRecordID(oClientInfo, "tdMarketingScores");
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdMarketingScores (ScoreID, AddressID, ContactID, ObjectType, ObjectID, ScoreValue, ScoreDate) " +
                "VALUES (@ID, @Addr, @Cont, @Type, @Obj, @Score, @Date)", new QueryParams().AddParamInt("ID", lScoreID).AddParamInt("Addr", lAddressID)
                .AddParamInt("Cont", lContactID).AddParamInt("Type", lObjectType).AddParamInt("Obj", lObjectID).AddParamCurr("Score", cScore).AddParamDateTime("Date", DateTime.Now));
            return lScoreID;
        }
    }
}
