/*
 * Dispatches named events to handler classes listed in tsSysEvents. Every public raise method
 * funnels into mbRaise, which reads the matching rows through mrsGetHandlers and skips rows whose
 * add-in module isn't available. For the remaining rows it creates each handler by component and
 * class name and calls the method for the phase, passing sMsg and the veto flag by reference so
 * all handlers share them. The overloads differ only in the phase, whether an object is passed and
 * whether the caller receives sMsg. A handler that throws is recorded in the session errors and
 * stops the run like a veto.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using static dorrador.Sys.Main.PublicEnums;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Event bus: runs the handlers registered in tsSysEvents (publisher, event, phase, component, class;
    /// "*" for any publisher or event)
    /// in EventIndex order. ISysEvents gets the string params, ISysEvents2 also the object.
    /// The first handler that cancels (before) or reports an error (after) ends the run with false.
    /// </summary>
    public class SysEvents
    {
        public static bool gbRaiseBeforeEvent(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
            => mbRaise(oClientInfo, sPublisher, sEventName, sParams, null, wfEnumEvents.wfevtRaiseBeforeEvent, ref sMsg);

        public static bool gbRaiseAfterEvent(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
            => mbRaise(oClientInfo, sPublisher, sEventName, sParams, null, wfEnumEvents.wfevtRaiseAfterEvent, ref sMsg);

        /// <summary>
        /// Without a ref sMsg the handlers' message is dropped; only the veto result reaches the
        /// caller.
        /// </summary>
        public static bool gbRaiseBeforeEventObject(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam)
        {
            string sMsg = "";
            return mbRaise(oClientInfo, sPublisher, sEventName, sParams, oParam, wfEnumEvents.wfevtRaiseBeforeEvent, ref sMsg);
        }

        public static bool gbRaiseBeforeEventObject(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
            => mbRaise(oClientInfo, sPublisher, sEventName, sParams, oParam, wfEnumEvents.wfevtRaiseBeforeEvent, ref sMsg);

        public static bool gbRaiseAfterEventObject(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam)
        {
            string sMsg = "";
            return mbRaise(oClientInfo, sPublisher, sEventName, sParams, oParam, wfEnumEvents.wfevtRaiseAfterEvent, ref sMsg);
        }

        public static bool gbRaiseAfterEventObject(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
            => mbRaise(oClientInfo, sPublisher, sEventName, sParams, oParam, wfEnumEvents.wfevtRaiseAfterEvent, ref sMsg);

        /// <summary>
        /// Info phase: the handlers add their messages; null when none answered.
        /// </summary>
        public static string gsRaiseInfoEvent(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams)
        {
            string sMsg = "";
            mbRaise(oClientInfo, sPublisher, sEventName, sParams, null, wfEnumEvents.wfevtRaiseInfoEvent, ref sMsg);
            // A handler that throws also leaves its exception text in sMsg, so the result is not
            // null in that case.
            return sMsg.bIsNullOrEmpty() ? null : sMsg;
        }

        /// <summary>
        /// True when a handler is registered for publisher, event and phase (wfEnumEvents).
        /// </summary>
        public static bool gbExistsEvent(ClientInfo oClientInfo, string sPublisher, string sEventName, short nEventType)
        {
            Recordset oRs = mrsGetHandlers(oClientInfo, sPublisher, sEventName, (wfEnumEvents)nEventType);
            // Only the first row is needed; EOF right after the query means no match, wildcard
            // rows included.
            bool bExists = !oRs.EOF;
            oRs.Close();
            return bExists;
        }

        /// <summary>
        /// Timer tick for the host (Global): raises Timer/TimerEvent for the session's database; the
        /// timer services work in the before phase, check their own intervals and read DBName from sParams.
        /// </summary>
        public static bool gbRaiseTimerEvent(ClientInfo oClientInfo)
        {
            string sMsg = "";
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("DBName", oClientInfo.oClientProperties.get_sCurrentDatabase(false));
            // DBName reaches handlers twice: inside the XML passed as sParams, and in the object
            // that ISysEvents2 handlers receive.
            return mbRaise(oClientInfo, "Timer", "TimerEvent", oParams.gsXml(), oParams, wfEnumEvents.wfevtRaiseBeforeEvent, ref sMsg);
        }

        private static Recordset mrsGetHandlers(ClientInfo oClientInfo, string sPublisher, string sEventName, wfEnumEvents nType)
        {
            QueryParams oParams = new QueryParams("Publisher", sPublisher);
            oParams.AddParam("EventName", sEventName);
            oParams.AddParamInt("EventType", (int)nType);
            // Ordering by EventIndex fixes the call order; PartnerID and ModuleID are returned so
            // mbRaise can check whether each row's add-in module is available.
            return DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ComponentName,ClassName,PartnerID,ModuleID", "tsSysEvents",
                "(EventPublisher=@Publisher OR EventPublisher='*') AND (EventName=@EventName OR EventName='*') AND EventType=@EventType", oParams, "", "EventIndex");
        }

        private static bool mbRaise(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, wfEnumEvents nType, ref string sMsg)
        {
            bool bVeto = false;
            // Handlers always receive a non-null sMsg, even when the caller passed null.
            if (sMsg == null) sMsg = "";
            Recordset oRs = mrsGetHandlers(oClientInfo, sPublisher, sEventName, nType);
            // The veto is checked before each row, so handlers after a vetoing one are never
            // created.
            while (!oRs.EOF && !bVeto)
            {
                // A row whose module isn't available is skipped without a log entry.
                if (AddInModules.gbModuleAvailable(oClientInfo, oRs["PartnerID"].sValue, oRs["ModuleID"].sValue))
                {
                    try
                    {
                        // A new handler instance is created for each row on every raise, so
                        // instance state doesn't carry over between raises.
                        object oHandler = BasicFunctions.CreateObject(oRs["ComponentName"].sValue, oRs["ClassName"].sValue);
                        // ISysEvents2 is tested first, so a class implementing both interfaces
                        // gets only the overload with the object.
                        if (oHandler is ISysEvents2 oEvt2)
                        {
                            // Any phase other than before or after is treated as info; info
                            // handlers get no veto flag and can only add to sMsg.
                            if (nType == wfEnumEvents.wfevtRaiseBeforeEvent) oEvt2.OnBefore(oClientInfo, sPublisher, sEventName, sParams, oParam, ref bVeto, ref sMsg);
                            else if (nType == wfEnumEvents.wfevtRaiseAfterEvent) oEvt2.OnAfter(oClientInfo, sPublisher, sEventName, sParams, oParam, ref bVeto, ref sMsg);
                            else oEvt2.OnInfo(oClientInfo, sPublisher, sEventName, sParams, oParam, ref sMsg);
                        }
                        else if (oHandler is ISysEvents oEvt)
                        {
                            // ISysEvents handlers receive the same calls without oParam, so an
                            // object passed by the caller doesn't reach them.
                            if (nType == wfEnumEvents.wfevtRaiseBeforeEvent) oEvt.OnBefore(oClientInfo, sPublisher, sEventName, sParams, ref bVeto, ref sMsg);
                            else if (nType == wfEnumEvents.wfevtRaiseAfterEvent) oEvt.OnAfter(oClientInfo, sPublisher, sEventName, sParams, ref bVeto, ref sMsg);
                            else oEvt.OnInfo(oClientInfo, sPublisher, sEventName, sParams, ref sMsg);
                        }
                        else
                            oClientInfo.LogSysEvent("SysEvents: " + oRs["ClassName"].sValue + " is no event handler (" + sPublisher + "/" + sEventName + ")");
                    }
                    catch (Exception oEx)
                    {
                        // A failing handler counts as a veto of the action.
                        oClientInfo.oErrors.bAddErrObj(oEx);
                        // When the exception wraps another, the inner message is used, and it
                        // replaces whatever earlier handlers wrote to sMsg.
                        sMsg = oEx.InnerException?.Message ?? oEx.Message;
                        bVeto = true;
                    }
                }
                oRs.MoveNext();
            }
            oRs.Close();
            // A handler can set sMsg to null through the reference, so it is normalised again
            // before returning.
            if (sMsg == null) sMsg = "";
            // True means no handler vetoed or threw; an empty handler list also gives true.
            return !bVeto;
        }
    }
}
