using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.Sys.Data
{
    /// <summary>Stored-procedure calls (ADO style): parameters in declaration order, output parameters are INOUT parameters of the database function and come back as its result columns.</summary>
    public static class StoredProc
    {
        public static clsStoredProc goCreateSP(ClientInfo oClientInfo, string sName) => new clsStoredProc(oClientInfo, sName);

        public static bool gbAppendParameterString(clsStoredProc oSP, string sName, string sValue, bool bOutput = false) => oSP.gbAppend(sName, sValue ?? "", bOutput);
        public static bool gbAppendParameterLong(clsStoredProc oSP, string sName, int lValue, bool bOutput = false) => oSP.gbAppend(sName, lValue, bOutput);

        /// <summary>Runs SELECT * FROM name(@p1,…); the first row's columns are the output values.</summary>
        public static bool gbExecuteSP(clsStoredProc oSP)
        {
            var oParams = new QueryParams();
            foreach (var o in oSP.moParams) oParams.AddParam(o.Key, o.Value);
            Recordset rs = DataMethods.grsGetDBRecordsetDirectPQ(oSP.moClientInfo,
                "SELECT * FROM " + oSP.msName + "(" + string.Join(",", oSP.moParams.Select(o => "@" + o.Key)) + ")", oParams);
            if (rs == null || rs.EOF) return false;
            foreach (string s in oSP.moOutput) oSP.moResults[s] = rs[s].Value;
            return true;
        }

        public static object gvntGetParameterValue(clsStoredProc oSP, string sName) =>
            oSP.moResults.TryGetValue(sName, out object vnt) ? vnt : oSP.moParams.FirstOrDefault(o => o.Key == sName).Value;

        public static bool gbCloseSP(clsStoredProc oSP) { oSP.moResults.Clear(); return true; }
    }
}
