/*
 * Event handler whose only active method, OnAfter, takes a SessionPosID from the DynamicObject
 * parameter and sets SessionPosID back to 0 on every tdBankAccountImportRecords row that carried
 * it. OnInfo and OnBefore do nothing.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

using dorrador.TalsaLor.Sales.OrderTools;
using dorrador.Sys.Email;
using dorrador.Sys.Document;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    public class EventDeleteSessionPos : ISysEvents2
    {
        public void OnInfo(
            ClientInfo oClientInfo,
            string sPublisher,
            string sEventName,
            string sParams,
            object oParam,
            ref string sMsg
            )
        {   
        }

        public void OnBefore(
            ClientInfo oClientInfo,
            string sPublisher,
            string sEventName,
            string sParams,
            object oParam,
            ref bool bCancel,
            ref string sMsg
            )
        {
        }

        public void OnAfter(
            ClientInfo oClientInfo // wird von wf1 autom. gesetzt
            , string sPublisher
            , string sEventName
            , string sParams
            , object oParam
            , ref bool bError
            , ref string sMsg
            )
        {
            // The cast throws if the event passes anything other than a DynamicObject.
            DynamicObject oParams = (DynamicObject)oParam;
            // When the property is missing, the default 0 makes the update target rows that
            // already have 0, so nothing changes.
            int SessionPosID = oParams.get_lProp("SessionPosID", 0);
            // ergo: Ausbuchung der importierten Zeilen aus den Import-Temp-Tabellen
            DataMethods2.glDBUpdate(oClientInfo, "tdBankAccountImportRecords", "SessionPosID=0", "SessionPosID=" + SessionPosID);

            return;
        }
    } // class EventDeleteSessionPos

} // namespace dorrador.TalsaLor.Accounting.AccountingImport
