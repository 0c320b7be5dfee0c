using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Eventinterface
    /// </summary>
    public interface ISysEvents
    {
        /// <summary>
        /// Event reportet Datensatzänderung
        /// </summary>
        void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg); 

        /// <summary>
        /// Event vor Datensatzänderung
        /// </summary>
        void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg); 

        /// <summary>
        /// Event nach Datensatzänderung
        /// </summary>
        void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg);
    }
}
