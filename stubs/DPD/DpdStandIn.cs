// Stands in for DPD's back end: the store of issued auth tokens and of parcels with their status history.
using System;
using System.Collections.Generic;

namespace dorrador.Stubs.DPD
{
    /// <summary>Tokens issued by the login stand-in; parcels (label number → service, statuses) from the shipment stand-in server.</summary>
    public static class DpdStandIn
    {
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public static readonly Dictionary<string, DpdParcel> Parcels = new Dictionary<string, DpdParcel>();
        private static long mlNext = 1000000000000;

        public static string sIssueToken(string sDelisId)
        {
            lock (Tokens) { string s = Guid.NewGuid().ToString("N"); Tokens[s] = sDelisId; return s; }
        }

        public static bool bValidToken(string sToken) { lock (Tokens) return sToken != null && Tokens.ContainsKey(sToken); }

        /// <summary>Registers a new parcel (14-digit label number) with its first status.</summary>
        public static string sNewParcel(string sProduct)
        {
            lock (Parcels)
            {
                string s = "0" + (mlNext++).ToString();
                var o = new DpdParcel { sProduct = sProduct };
                o.colStatus.Add(new KeyValuePair<DateTime, string>(DateTime.Now, "Order information has been transmitted to DPD."));
                Parcels[s] = o;
                return s;
            }
        }
    }

    /// <summary>A parcel of the stand-in: product and status lines (date, text), the last is current.</summary>
    public class DpdParcel
    {
        public string sProduct;
        public readonly List<KeyValuePair<DateTime, string>> colStatus = new List<KeyValuePair<DateTime, string>>();
    }
}
