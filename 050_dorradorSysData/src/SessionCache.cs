/*
 * Stores values under one key made from area, group and key. A static dictionary per client ID
 * shares them across all instances for the same client, and client IDs match ignoring case. Until
 * the client has an ID, an instance keeps its values in a store of its own. The first call after
 * an ID is set moves that store into the shared dictionary. gRemoveSession drops a client's shared
 * store.
 */
using System;
using System.Collections.Concurrent;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>Key/value store of one session (area, group, key); kept in memory per client ID.</summary>
    public class SessionCache
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> moSessions = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        private readonly ClientInfo moClientInfo;
        private ConcurrentDictionary<string, object> moLocal;

        public SessionCache(ClientInfo oClientInfo) { moClientInfo = oClientInfo; }

        private ConcurrentDictionary<string, object> mStore()
        {
            string sID = moClientInfo.sClientID;
            // With no client ID, the instance's own store is used, and it is created on first use.
            if (string.IsNullOrEmpty(sID)) return moLocal ?? (moLocal = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            // TryAdd leaves an existing store for this ID in place; in that case the values stored
            // so far are not carried over.
            if (moLocal != null) { moSessions.TryAdd(sID, moLocal); moLocal = null; }
            return moSessions.GetOrAdd(sID, s => new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The separator keeps the parts apart, so area "a", group "bc" and area "ab", group "c"
        /// give different keys.
        /// </summary>
        private static string mKey(string sArea, string sGroup, string sKey) => sArea + "\u0001" + sGroup + "\u0001" + sKey;

        public bool gbSetValue(string sArea, string sGroup, string sKey, object vntValue) { mStore()[mKey(sArea, sGroup, sKey)] = vntValue; return true; }
        public bool gbExistsValue(string sArea, string sGroup, string sKey) => mStore().ContainsKey(mKey(sArea, sGroup, sKey));
        public bool gbClearValue(string sArea, string sGroup, string sKey) { mStore().TryRemove(mKey(sArea, sGroup, sKey), out _); return true; }
        public bool gbClearCache() { mStore().Clear(); return true; }

        public object gvntGetValue(string sArea, string sGroup, string sKey, object vntDefault = null) => mStore().TryGetValue(mKey(sArea, sGroup, sKey), out object o) ? o : vntDefault;
        /// <summary>
        /// The default goes through the same conversion as a found value, so a stored null gives ""
        /// here and 0 in glGetValue.
        /// </summary>
        public string gsGetValue(string sArea, string sGroup, string sKey, string sDefault = "") => DataTypeFunctions.gsCStr(gvntGetValue(sArea, sGroup, sKey, sDefault));
        public int glGetValue(string sArea, string sGroup, string sKey, int lDefault = 0) => DataTypeFunctions.glCInt(gvntGetValue(sArea, sGroup, sKey, lDefault));

        /// <summary>Drops the values of a closed session.</summary>
        internal static void gRemoveSession(string sClientID) => moSessions.TryRemove(sClientID ?? "", out _);
    }
}
