using dorrador.Sys.Data;

namespace dorrador.Sys.Permissions
{
    /// <summary>
    /// Application types derived from the user's edition: Kaufmann (KFM), its small form (KFM1), Filiale (FIL).
    /// </summary>
    public class EditionTools
    {
        public static bool bKaufmann(ClientInfo oClientInfo) => Editions.gbCheckUserEditions(oClientInfo, "KFM");

        public static bool bSmall(ClientInfo oClientInfo) => Editions.gbCheckUserEditions(oClientInfo, "KFM1");

        public static bool bFiliale(ClientInfo oClientInfo) => Editions.gbCheckUserEditions(oClientInfo, "FIL");
    }
}
