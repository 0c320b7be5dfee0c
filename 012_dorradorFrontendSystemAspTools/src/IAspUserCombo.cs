using dorrador.Sys.Data;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// Das Interface, das bei der Aspx-Applikation implementiert werden muss, wenn man die Benutzerkombo benutzen möchte.
    /// </summary>
    public interface IAspUserCombo
    {
        /// <summary>
        /// Das Interface, das bei der Aspx-Applikation implementiert werden muss, wenn man die Benutzerkombo benutzen möchte
        /// </summary>
        bool gbGetUserCombo(ClientInfo oClientInfo, string sParams, ref string sDescriptions, ref string sValues);

    }
}
