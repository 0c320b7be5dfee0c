// Stand-in for the GoogleAuthenticator package (not served): setup data of an authenticator account.
namespace Google.Authenticator
{
    public class SetupCode
    {
        public string Account { get; internal set; }
        public string ManualEntryKey { get; internal set; }
        /// <summary>Image URL of the setup code (an SVG data URL carrying the otpauth URI).</summary>
        public string QrCodeSetupImageUrl { get; internal set; }
    }
}
