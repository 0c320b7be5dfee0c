namespace dorrador.FrontendApp.WebPortal.Base
{
    /// <summary>Portal account codes (tdCMSUsersPassword.CMSAccountType = entity ID of the account).</summary>
    public static class Portal
    {
        public enum wfEnumPublicPortalCMSType { Addresses = 1000, Contacts = 1050 }
    }
}
