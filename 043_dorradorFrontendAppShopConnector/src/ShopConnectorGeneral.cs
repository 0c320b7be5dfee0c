/*
 * Shared helpers for the shop connectors. One writes a row into the shop log tdSCLog. The other
 * looks up the connector class for a shop's type version and creates an instance of it. The export
 * process and the adapters log errors and warnings through the first; the export process gets its
 * connector from the second.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Allgemeine ShopConnector-Funktionen: Protokoll und Connector-Objekt eines Shops.</summary>
    public static class ShopConnectorGeneral
    {
        /// <summary>Schreibt einen Eintrag ins Shop-Protokoll (tdSCLog); eine Ausnahme hängt ihren Text an.</summary>
        public static bool CreateLogEntry(ClientInfo oClientInfo, string sMessage, Exception oEx, int lShopID, wfEnumEventLogEntryTypes nType = wfEnumEventLogEntryTypes.wfEventLogEntryTypeError)
        {
            // The exception's text is appended after a space, and the current user is stored with
            // the entry.
            var oParams = new QueryParams().AddParamInt("ShopID", lShopID).AddParamInt("LogType", (int)nType)
                .AddParamString("Message", sMessage + (oEx == null ? "" : " " + oEx)).AddParamString("UserName", oClientInfo.oClientProperties.sCurrentUser);
            // The insert counts as a success only when the execute call returns 1.
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSCLog (ShopID, LogType, Message, UserName, InsertDate) VALUES (@ShopID, @LogType, @Message, @UserName, GETDATE())", oParams) == 1;
        }

        /// <summary>Connector-Klasse zur Shop-Version des Shops (tdSCShopTypeVersions.ClassName).</summary>
        public static IShopConnector goGetShopConnectorObject(ClientInfo oClientInfo, ShopConnectorConfig oConfig)
        {
            string sClass = DataMethods.gsGetDBValue(oClientInfo, "ClassName", "tdSCShopTypeVersions", "ShopTypeVersionID=" + oConfig.oMember.get_lProp("ShopTypeVersionID", 0), "");
            // A class name that yields no IShopConnector, including a null result, ends in an
            // exception that names the shop and the class.
            if (BasicFunctions.CreateObject("", sClass) is IShopConnector oConnector) return oConnector;
            throw new Exception("Kein Shop-Connector für Shop " + oConfig.oMember.get_lProp("ShopID", 0) + " (" + sClass + ")");
        }
    }
}
