using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>Booking sessions (tdBookingSessions) and their positions (tdBookingSessionPos).</summary>
    public class SessionMethods
    {
        /// <summary>A new, not yet inserted session of the user: division, description (max. 100), type, today's booking date.</summary>
        public static Session goCreateNewSession(ClientInfo oClientInfo, int lDivisionNr, string sSessionDesc, int lSessionType)
        {
            var o = new Session();
            o.oMember.set_Prop("DivisionNr", lDivisionNr);
            o.oMember.set_Prop("SessionDesc", Sys.Tools.StringFunctions.Left(sSessionDesc, 100));
            o.oMember.set_Prop("SessionType", lSessionType);
            o.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            o.oMember.set_Prop("BookingDate", oClientInfo.oClientProperties.dtBookingDate);
            o.oMember.set_Prop("ProcessType", (int)wfEnumProcessTypes.wfEnumProcessTypeDialog);
            return o;
        }

        public static Session goCreateNewSession(ClientInfo oClientInfo, int lDivisionNr, string sSessionDesc, wfEnumSessionTypes nSessionType) =>
            goCreateNewSession(oClientInfo, lDivisionNr, sSessionDesc, (int)nSessionType);

        /// <summary>sSessionDesc, or with " (2)", " (3)" … appended while a session of that description exists (max. 100 characters).</summary>
        public static string gsGetBookingSessionDesc(ClientInfo oClientInfo, string sSessionDesc)
        {
            string s = sSessionDesc;
            for (int i = 2; DataMethods.gbDBExistsPQ(oClientInfo, "SessionID", "tdBookingSessions", "SessionDesc=@Desc", new QueryParams().AddParamString("Desc", s)); i++)
            {
                string sSuffix = " (" + i + ")";
                s = Sys.Tools.StringFunctions.Left(sSessionDesc, 100 - sSuffix.Length) + sSuffix;
            }
            return s;
        }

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
