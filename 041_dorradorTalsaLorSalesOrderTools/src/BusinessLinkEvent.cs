/*
 * Connects the processing of incoming purchase orders to the system event mechanism. OnBefore
 * reacts only to the event SendPurchaseOrder from the publisher BusinessLink2, whatever its
 * casing. It hands the event object to BusinessLink.gbRequestPurchaseOrder, and a failure cancels
 * the event with that method's message. OnAfter and OnInfo do nothing.
 */
using dorrador.Sys.Data;
using dorrador.TalsaLor.Sales.OrderTools;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Sales.OrderTools
{
    /// <summary>
    /// ISysEvents2-Implementierung für Businesslink
    /// </summary>
    public class BusinessLinkEvent : ISysEvents2
    {
        #region DELEGATES: PUBLIC-FUNKTIONEN VON wfSysMain.ISysEvents NACHIMPLEMENTIERT

        #region OnBefore() - Event vor einer Funktion

        /// <summary>
        /// Event vor einer Funktion
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // Both names are lower-cased before comparing. Any other event returns without
            // touching bCancel or sMsg.
            if (StringFunctions.LCase(sPublisher) != "businesslink2" || StringFunctions.LCase(sEventName) != "sendpurchaseorder") return;

            // The event parameter must be a DynamicObject; any other type throws on the cast.
            DynamicObject oDyn = (DynamicObject)oParam;

            // The RequestID from the event object is used only to update the journal. The other
            // parameters come from the object itself, and sMsg receives the error text.
            bCancel = !BusinessLink.gbRequestPurchaseOrder(oClientInfo, oDyn.get_lProp("RequestID", 0), oDyn, ref sMsg);
        }

        #endregion

        #region OnAfter() - Event nach einer Funktion

        /// <summary>
        /// Event nach einer Funktion
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        #endregion

        #region OnInfo() - Infomeldung

        /// <summary>
        /// Anfordern einer Infomeldung mit der Möglichkeit die Informationsanzeige zu unterdrücken (siehe sParams).
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        #endregion

        #endregion

    }
}
