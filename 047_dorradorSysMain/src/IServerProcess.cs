using dorrador.Sys.Tools;
using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Interface für Serverprozesse
    /// </summary>
    public interface IServerProcess
    {
        /// <summary>
        /// Server-Prozess starten
        /// </summary>
        bool bOpenServerProcess(ClientInfo oClientInfo, [System.Runtime.InteropServices.OptionalAttribute] string sParams); 

        /// <summary>
        /// Batch wird gestartet
        /// </summary>
        bool bOpenBatch(ClientInfo oClientInfo, [System.Runtime.InteropServices.OptionalAttribute] string sParams, [System.Runtime.InteropServices.OptionalAttribute] DynamicObject oParams);

        /// <summary>
        /// Batch wurde ausgeführt
        /// </summary>
        bool bCloseBatch(ClientInfo oClientInfo, [System.Runtime.InteropServices.OptionalAttribute] string sParams, [System.Runtime.InteropServices.OptionalAttribute] DynamicObject oParams);

        /// <summary>
        /// Server-Prozess beenden
        /// </summary>
        bool bCloseServerProcess(ClientInfo oClientInfo, [System.Runtime.InteropServices.OptionalAttribute] string sParams, bool bCancel); 

        /// <summary>
        /// Argumente für Durchlauf ermitteln, z. B. ID der Tagesdaten im Batch, z. B. von tb10000
        /// </summary>
        bool bGetItemList(ClientInfo oClientInfo, [System.Runtime.InteropServices.OptionalAttribute] string sParams, ref string sItemList);

        /// <summary>
        /// Einzelelement ausführen / ausgeben
        /// </summary>
        bool bProcessItem(ClientInfo oClientInfo, string sParams, [System.Runtime.InteropServices.OptionalAttribute] DynamicObject oParams, [System.Runtime.InteropServices.OptionalAttribute] string sItemID);
    }
}
