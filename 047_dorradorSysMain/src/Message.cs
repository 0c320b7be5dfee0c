using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Messages for the user of the session; they are collected in oClientInfo.oErrors with their level.
    /// </summary>
    public class Message
    {
        public enum wfEnumMessageLevel
        {
            wfErrorMsg = 0,
            wfWarningMsg = 1,
            wfInfoMsg = 2
        }

        public static bool nMessage(ClientInfo oClientInfo, wfEnumMessageLevel nLevel, int lNumber, string sText)
            => oClientInfo.oErrors.bAdd(lNumber, sText, "", (Data.PublicEnums.wfEnumErrorTypes)(int)nLevel);
    }
}
