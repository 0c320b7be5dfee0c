using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Interface for classes called when a session (sClientID) is logged off.
    /// </summary>
    public interface IClientLogoff
    {
        void OnLogoff(ClientInfo oClientInfo, string sClientID, bool bAutoLogoff);
    }
}
