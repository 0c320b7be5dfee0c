/*
 * Holds one stored-procedure call: its name, its arguments in the order they were added, the names
 * marked as output, and, once executed, the result values by name, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace dorrador.Sys.Data
{
    /// <summary>One prepared stored-procedure call.</summary>
    public class clsStoredProc
    {
        internal readonly ClientInfo moClientInfo;
        internal readonly string msName;
        internal readonly List<KeyValuePair<string, object>> moParams = new List<KeyValuePair<string, object>>();
        internal readonly List<string> moOutput = new List<string>();
        internal readonly Dictionary<string, object> moResults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal clsStoredProc(ClientInfo oClientInfo, string sName) { moClientInfo = oClientInfo; msName = sName; }

        internal bool gbAppend(string sName, object vntValue, bool bOutput)
        {
            // A list rather than a dictionary, because its order is the argument order of the
            // call; a repeated name is added again.
            moParams.Add(new KeyValuePair<string, object>(sName, vntValue));
            if (bOutput) moOutput.Add(sName);
            return true;
        }
    }
}
