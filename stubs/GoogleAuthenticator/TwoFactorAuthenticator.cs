// Stand-in for the GoogleAuthenticator package (not served): TOTP (RFC 6238) through Otp.NET.
using System;
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        public SetupCode GenerateSetupCode(string sIssuer, string sAccount, string sSecretKey, bool bSecretIsBase32, int lPixelsPerModule = 3)
        {
            string sKey = Base32Encoding.ToString(mbKey(sSecretKey, bSecretIsBase32)).TrimEnd('=');
            string sUri = "otpauth://totp/" + Uri.EscapeDataString(sIssuer) + ":" + Uri.EscapeDataString(sAccount) + "?secret=" + sKey + "&issuer=" + Uri.EscapeDataString(sIssuer);
            // The image shows the otpauth URI as one line of text, not the scannable QR code that
            // the package draws, and lPixelsPerModule is ignored.
            string sSvg = "<svg xmlns='http://www.w3.org/2000/svg' width='300' height='20'><text y='15' font-size='8'>" + System.Security.SecurityElement.Escape(sUri) + "</text></svg>";
            return new SetupCode { Account = sAccount, ManualEntryKey = sKey, QrCodeSetupImageUrl = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(sSvg)) };
        }

        public SetupCode GenerateSetupCode(string sIssuer, string sAccount, string sSecretKey, int lWidth, int lHeight) => GenerateSetupCode(sIssuer, sAccount, sSecretKey, false);

        /// <summary>True when the code is the TOTP of the key for now or one 30 s step before/after.</summary>
        public bool ValidateTwoFactorPIN(string sSecretKey, string sCode)
        {
            if (string.IsNullOrEmpty(sCode)) return false;
            return new Totp(mbKey(sSecretKey, false)).VerifyTotp(sCode.Trim(), out _, new VerificationWindow(1, 1));
        }

        private static byte[] mbKey(string sKey, bool bBase32) => bBase32 ? Base32Encoding.ToBytes(sKey) : Encoding.UTF8.GetBytes(sKey);
    }
}
