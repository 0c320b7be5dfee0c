using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>Booking sessions (tdBookingSessions) and their positions (tdBookingSessionPos).</summary>
    public class SessionMethods
    {
        /// <summary>
        /// Journalises a session: once every position is booked (PosState processed) it is fixed (IsFixed=-1)
        /// and takes no more bookings or undos. A fixed session stays fixed; an unbooked position refuses.
        /// </summary>
        public static bool gbFixSession(ClientInfo oClientInfo, int lSessionID)
        {
            if (!DataMethods.gbDBExists(oClientInfo, "SessionID", "tdBookingSessions", "SessionID=" + lSessionID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungssitzung existiert nicht."));
                return false;
            }
            if (DataMethods.gbGetDBValue(oClientInfo, "IsFixed", "tdBookingSessions", "SessionID=" + lSessionID)) return true;
            if (DataMethods.gbDBExists(oClientInfo, "PosID", "tdBookingSessionPos", "SessionID=" + lSessionID + " AND PosState<>" + (int)wfEnumPosStates.wfEnumPosStateProcessed))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungssitzung enthält nicht gebuchte Positionen."));
                return false;
            }
            return DataMethods2.glDBUpdate(oClientInfo, "tdBookingSessions", "IsFixed=-1", "SessionID=" + lSessionID) == 1;
        }
    }
}
