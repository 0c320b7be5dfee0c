/*
 * Keeps cached values in one static concurrent dictionary, so every instance reads and writes the
 * same entries from any thread. Each value is addressed by database, area, group and key, joined
 * into a single key string that ignores case.
 */
using System;
using System.Collections.Concurrent;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>Process-wide cache shared by all sessions (database, area, group, key).</summary>
    public class GlobalMemoryCache
    {
        private static readonly ConcurrentDictionary<string, object> moStore = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private static string mKey(string sDB, string sArea, string sGroup, string sKey) => sDB + "\u0001" + sArea + "\u0001" + sGroup + "\u0001" + sKey;

        /// <summary>False when the installation option "UseGlobalCache" is 0 or false.</summary>
        public bool bUseCache() => SysOptions.get_sOption("UseGlobalCache", "") is string s && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Overwrites any existing value; the store does not consult bUseCache itself.
        /// </summary>
        public bool gbSetValue(string sDB, string sArea, string sGroup, string sKey, object vntValue) { moStore[mKey(sDB, sArea, sGroup, sKey)] = vntValue; return true; }
        /// <summary>
        /// Returns true whether or not the entry existed.
        /// </summary>
        public bool gbClearValue(string sDB, string sArea, string sGroup, string sKey) { moStore.TryRemove(mKey(sDB, sArea, sGroup, sKey), out _); return true; }
        public object goGetValue(string sDB, string sArea, string sGroup, string sKey, object vntDefault = null) => moStore.TryGetValue(mKey(sDB, sArea, sGroup, sKey), out object o) ? o : vntDefault;
        public string gsGetValue(string sDB, string sArea, string sGroup, string sKey, string sDefault = "") => DataTypeFunctions.gsCStr(goGetValue(sDB, sArea, sGroup, sKey, sDefault));
    }
}
