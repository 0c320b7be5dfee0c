/*
 * Keeps named values per session in tsClientValues, where each row is found by ClientID plus
 * ValueName. Every value is stored as text and parsed back by the typed getters. The prefix-based
 * list methods read or clear a group of names at once.
 */
using System;
using System.Globalization;

namespace dorrador.Sys.Data
{
    /// <summary>Persistent values of a session (tsClientValues: ClientID, ValueName, ClientValue).
    /// Server processes keep their state here between steps.</summary>
    public static class ClientValues
    {
        private const string msWhere = "ClientID=@ClientID AND ValueName=@ValueName";

        private static QueryParams moParams(ClientInfo oClientInfo, string sName) => new QueryParams().AddParamString("ClientID", oClientInfo.sClientID).AddParamString("ValueName", sName);

        /// <summary>Stores a value as text (numbers invariant, booleans -1/0, dates ISO).</summary>
        public static bool gbSetClientValue(ClientInfo oClientInfo, string sName, object vntValue)
        {
            // Examples: true gives "-1", 1.5 gives "1.5" in any culture, a DateTime uses the
            // sortable "s" form, and null becomes empty text.
            string sValue = vntValue is bool b ? (b ? "-1" : "0") : vntValue is DateTime dt ? dt.ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(vntValue, CultureInfo.InvariantCulture);
            var oParams = moParams(oClientInfo, sName).AddParamString("ClientValue", sValue);
            // The row is updated first and inserted only when none matched, so values set through
            // here keep one row per name and session.
            if (DataMethods2.glDBUpdatePQ(oClientInfo, "tsClientValues", "ClientValue=@ClientValue", msWhere, oParams) > 0) return true;
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsClientValues (ClientID, ValueName, ClientValue) VALUES (@ClientID, @ValueName, @ClientValue)", oParams) == 1;
        }

        /// <summary>The stored text, null when there is none.</summary>
        private static string msGet(ClientInfo oClientInfo, string sName)
        {
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ClientValue", "tsClientValues", msWhere, moParams(oClientInfo, sName));
            // A missing row, a failed query and a database NULL all give null, which each getter
            // replaces with its default.
            return oRs == null || oRs.EOF || oRs[0].Value is DBNull ? null : oRs[0].sValue;
        }

        public static object gvntGetClientValue(ClientInfo oClientInfo, string sName, object vntDefault = null) => msGet(oClientInfo, sName) ?? vntDefault;
        public static string gsGetClientValue(ClientInfo oClientInfo, string sName, string sDefault = "") => msGet(oClientInfo, sName) ?? sDefault;
        /// <summary>
        /// Rounds with decimal's default midpoint-to-even rule: "2.5" gives 2 and "3.5" gives 4; a
        /// stored "-1" from true stays -1.
        /// </summary>
        public static int glGetClientValue(ClientInfo oClientInfo, string sName, int lDefault = 0) => msGet(oClientInfo, sName) is string s ? (int)Math.Round(mcParse(s)) : lDefault;
        public static decimal gcGetClientValue(ClientInfo oClientInfo, string sName, decimal cDefault = 0) => msGet(oClientInfo, sName) is string s ? mcParse(s) : cDefault;

        /// <summary>
        /// Text that is not a number counts as 0, except "True" in any letter case, which counts as
        /// -1 to match how booleans are stored.
        /// </summary>
        private static decimal mcParse(string s) =>
            decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal c) ? c : s.Equals("True", StringComparison.OrdinalIgnoreCase) ? -1 : 0;

        public static bool gbClearClientValue(ClientInfo oClientInfo, string sName)
        {
            // Returns true whether or not a row existed.
            DataMethods2.glDBDeletePQ(oClientInfo, "tsClientValues", msWhere, moParams(oClientInfo, sName));
            return true;
        }

        /// <summary>The values of all names starting with sName, joined by ";" in name order.</summary>
        public static string gsGetClientValueList(ClientInfo oClientInfo, string sName)
        {
            // sName is used as a prefix: values "a" under "Step1" and "b" under "Step2" give "a;b"
            // for "Step", in ValueName order.
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ClientValue", "tsClientValues", "ClientID=@ClientID AND ValueName LIKE @ValueName", moParams(oClientInfo, sName + "%"), "", "ValueName");
            var s = new System.Text.StringBuilder();
            // A null recordset ends the loop at once, which gives an empty string.
            for (; oRs != null && !oRs.EOF; oRs.MoveNext()) s.Append(s.Length > 0 ? ";" : "").Append(oRs[0].sValue);
            return s.ToString();
        }

        public static bool gbClearClientValueList(ClientInfo oClientInfo, string sName)
        {
            // Every name that starts with sName is deleted, and the method returns true even when
            // none matched.
            DataMethods2.glDBDeletePQ(oClientInfo, "tsClientValues", "ClientID=@ClientID AND ValueName LIKE @ValueName", moParams(oClientInfo, sName + "%"));
            return true;
        }
    }
}
