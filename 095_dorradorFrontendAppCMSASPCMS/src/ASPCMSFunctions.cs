using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.CMS.ASPCMS
{
    /// <summary>CMS helpers of the portal: login values kept in the visitor's cookie are stored encrypted.</summary>
    public static class ASPCMSFunctions
    {
        public static string gsEncryptDirectCMSPassword(string sValue) => StringFunctions.gsEncryptString(sValue);

        /// <summary>Reverses gsEncryptDirectCMSPassword; a missing cookie value gives "".</summary>
        public static string gsDecryptDirectCMSPassword(string sValue) => StringFunctions.gsDecryptString(sValue);

        /// <summary>Link to a CMS site of a group under the (SSL) web root, made with the cached client id.</summary>
        public static string gsActionCMS(ASPCMSInfo oInfo, int lCMSSiteID, int lCMSGroupID, bool bSSL) =>
            (bSSL ? oInfo.sWebPageRootSSL : oInfo.sWebPageRoot) + "/cms/default.aspx?ClientID=" + oInfo.wfCacheClientID + "&GroupID=" + lCMSGroupID + "&SiteID=" + lCMSSiteID;
    }
}
