using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.CMS.ASPCMS
{
    /// <summary>CMS helpers of the portal: login values kept in the visitor's cookie are stored encrypted.</summary>
    public static class ASPCMSFunctions
    {
        public static string gsEncryptDirectCMSPassword(string sValue) => StringFunctions.gsEncryptString(sValue);

        /// <summary>Reverses gsEncryptDirectCMSPassword; a missing cookie value gives "".</summary>
        public static string gsDecryptDirectCMSPassword(string sValue) => StringFunctions.gsDecryptString(sValue);
    }
}
