/*
 * Holds the per-session values and converts them to and from the single string stored in
 * tsClients.ClientInfo. The getter writes Key=value parts joined by ";" with "%" and ";" escaped.
 * The setter splits on ";", unescapes the values and assigns them by key, so a round trip restores
 * the fields, with the booking date kept only to its day.
 */
using System;
using System.Globalization;
using System.Linq;

namespace dorrador.Sys.Data
{
    /// <summary>Session values of a client: user, database, division, booking date, period, language.</summary>
    public class ClientProperties
    {
        public string sCurrentUser = "";
        public string sCurrentDatabase = "";
        public string sCurrentLanguage = "";
        public string sEditionFlags = "";
        public int lDivisionNr;
        public int lCurrentPeriod;
        public int lDatabaseVersion;
        public int nCommonPermissions;
        public DateTime dtBookingDate = DateTime.Today;

        /// <summary>Database (tenant) name; bForPath: as a folder name (characters not allowed in file names as "_").</summary>
        public string get_sCurrentDatabase(bool bForPath = false) =>
            bForPath ? new string(sCurrentDatabase.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) : sCurrentDatabase;

        /// <summary>The values as one string (the ClientInfo column of tsClients); setting it restores them.</summary>
        public string SetClientInfo
        {
            // Escaping "%" before ";" keeps the encoding reversible: user "a;b%" becomes
            // "User=a%3Bb%25", and the setter undoes "%3B" first and then "%25".
            get => string.Join(";", new[] {
                "User=" + sCurrentUser, "Database=" + sCurrentDatabase, "Language=" + sCurrentLanguage, "Editions=" + sEditionFlags,
                "Division=" + lDivisionNr, "Period=" + lCurrentPeriod, "DBVersion=" + lDatabaseVersion, "Permissions=" + nCommonPermissions,
                "BookingDate=" + dtBookingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }.Select(s => s.Replace("%", "%25").Replace(";", "%3B")));
            set
            {
                foreach (string sPart in (value ?? "").Split(';'))
                {
                    // Only the first "=" splits a part, so a value may itself contain "="; parts
                    // without any "=" are skipped.
                    int i = sPart.IndexOf('=');
                    if (i < 0) continue;
                    string sVal = sPart.Substring(i + 1).Replace("%3B", ";").Replace("%25", "%");
                    // Unknown keys are ignored and absent keys leave their field unchanged, so a
                    // shorter string overwrites only the fields it names.
                    switch (sPart.Substring(0, i))
                    {
                        case "User": sCurrentUser = sVal; break;
                        case "Database": sCurrentDatabase = sVal; break;
                        case "Language": sCurrentLanguage = sVal; break;
                        case "Editions": sEditionFlags = sVal; break;
                        // A number that does not parse sets the field to 0, because TryParse
                        // clears its out value on failure.
                        case "Division": int.TryParse(sVal, out lDivisionNr); break;
                        case "Period": int.TryParse(sVal, out lCurrentPeriod); break;
                        case "DBVersion": int.TryParse(sVal, out lDatabaseVersion); break;
                        case "Permissions": int.TryParse(sVal, out nCommonPermissions); break;
                        // An unreadable date leaves DateTime.MinValue, for the same reason.
                        case "BookingDate": DateTime.TryParseExact(sVal, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtBookingDate); break;
                    }
                }
            }
        }
    }
}
