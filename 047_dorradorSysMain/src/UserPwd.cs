/*
 * Hashes, checks and sets user passwords in tsUsers. The hash is salted with the user's initials,
 * so the lookups first resolve a user name or initials to the stored UserInitials before hashing
 * or writing.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// User passwords in tsUsers.UserPwd: Base64 of SHA-256 over "initials:password" (initials upper case
    /// as salt), the scheme of the portal logins.
    /// </summary>
    public class UserPwd
    {
        public static string gsGetPWDHash(ClientInfo oClientInfo, string sUserInitials, string sPwd)
        {
            // Example: initials "ab" and password "x" hash the UTF-8 bytes of "AB:x"; null
            // initials count as empty and give ":x".
            using (SHA256 oHash = SHA256.Create())
                return Convert.ToBase64String(oHash.ComputeHash(Encoding.UTF8.GetBytes((sUserInitials ?? "").ToUpperInvariant() + ":" + sPwd)));
        }

        /// <summary>Stored hash of the user (initials or user name).</summary>
        public static string gsGetUserPwdHash(ClientInfo oClientInfo, string sUser)
            => DataMethods.gsGetDBValuePQ(oClientInfo, "UserPwd", "tsUsers", "UserInitials=@User OR UserName=@User", new QueryParams("User", sUser), "");

        public static bool gbCheckUserPwd(ClientInfo oClientInfo, string sUserInitials, string sPwd)
        {
            // Resolving to UserInitials first lets a caller pass a user name and still hash with
            // the initials. An unknown user gives "", and the check returns false without
            // computing a hash.
            string sInitials = DataMethods.gsGetDBValuePQ(oClientInfo, "UserInitials", "tsUsers", "UserInitials=@User OR UserName=@User", new QueryParams("User", sUserInitials), "");
            return sInitials.Length > 0 && gbCheckUserPwd(oClientInfo, sInitials, sPwd, gsGetUserPwdHash(oClientInfo, sInitials));
        }

        /// <summary>
        /// A null or empty stored hash never matches, so a user without a stored hash cannot pass
        /// this overload.
        /// </summary>
        public static bool gbCheckUserPwd(ClientInfo oClientInfo, string sUserInitials, string sPwd, string sStoredHash)
            => (sStoredHash ?? "").Length > 0 && gsGetPWDHash(oClientInfo, sUserInitials, sPwd) == sStoredHash;

        public static bool gbSetUserPwd(ClientInfo oClientInfo, string sUser, string sNewPwd)
        {
            string sInitials = DataMethods.gsGetDBValuePQ(oClientInfo, "UserInitials", "tsUsers", "UserInitials=@User OR UserName=@User", new QueryParams("User", sUser), "");
            if (sInitials.Length == 0) return false;
            // The update keys on the resolved initials, so a match found by UserName changes that
            // same row. The result is true when at least one row changed.
            QueryParams oParams = new QueryParams("User", sInitials);
            oParams.AddParamString("Pwd", gsGetPWDHash(oClientInfo, sInitials, sNewPwd));
            return DataMethods2.glDBUpdatePQ(oClientInfo, "tsUsers", "UserPwd=@Pwd", "UserInitials=@User", oParams) > 0;
        }
    }
}
