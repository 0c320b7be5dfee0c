using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Eventinterface
    /// </summary>
    public interface ISysEvents2
    {
        /// <summary>
        /// Event reportet Datensatzänderung
        /// </summary>
        void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg); 

        /// <summary>
        /// Event vor Datensatzänderung
        /// </summary>
        void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg); 

        /// <summary>
        /// Event nach Datensatzänderung
        /// </summary>
        void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg);
    }
}
