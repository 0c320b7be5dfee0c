/*
 * Google token access reuses TokenService with no tenant and an empty server, so the base
 * constructor reads the folder's own Server property.
 */
using dorrador.Sys.Data;

namespace dorrador.Sys.Email
{
    public class GoogleService : TokenService
    {
        public GoogleService(ClientInfo oClientInfo, int lFolderID, string sClientId, string sClientSecret, string sEmail) : base(
            oClientInfo, lFolderID, "", sClientId, sClientSecret, sEmail, "")
        {
        }

        public string gsGetGoogleTokenForApplication()
        {
            return this.gsGetToken();
        }
    }
}
