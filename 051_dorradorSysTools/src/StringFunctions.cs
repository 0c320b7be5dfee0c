using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace dorrador.Sys.Tools
{
    /// <summary>String functions with VB semantics (1-based positions, null counts as "").</summary>
    public static class StringFunctions
    {
        public static string vbCrLf() => "\r\n";
        public static string vbCr() => "\r";
        public static string vbLf() => "\n";
        public static string vbTab() => "\t";

        private static string ms(object o) => o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.CurrentCulture);

        public static int Len(object vnt) => ms(vnt).Length;

        /// <summary>The first lLen characters; the whole string when it is shorter, "" for a length below 1.</summary>
        public static string Left(object vnt, int lLen)
        {
            string s = ms(vnt);
            return lLen <= 0 ? "" : lLen >= s.Length ? s : s.Substring(0, lLen);
        }

        public static string Right(object vnt, int lLen)
        {
            string s = ms(vnt);
            return lLen <= 0 ? "" : lLen >= s.Length ? s : s.Substring(s.Length - lLen);
        }

        /// <summary>From the 1-based position lStart (below 1 counts as 1) to the end, "" when lStart lies behind the end.</summary>
        public static string Mid(object vnt, int lStart) => Mid(vnt, lStart, int.MaxValue);

        public static string Mid(object vnt, int lStart, int lLen)
        {
            string s = ms(vnt);
            if (lStart < 1) lStart = 1;
            if (lStart > s.Length || lLen <= 0) return "";
            return s.Substring(lStart - 1, Math.Min(lLen, s.Length - lStart + 1));
        }

        /// <summary>1-based position of sFind at or after lStart (values below 1 search from the start), 0 if absent.
        /// bBinaryMode false ignores case (VB text compare).</summary>
        public static int InStr(int lStart, object vnt, object vntFind, bool bBinaryMode = true)
        {
            string s = ms(vnt), sFind = ms(vntFind);
            if (lStart < 1) lStart = 1;
            if (lStart > s.Length) return 0;
            if (sFind.Length == 0) return lStart;
            return s.IndexOf(sFind, lStart - 1, bBinaryMode ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) + 1;
        }

        /// <summary>Replaces every occurrence (bBinaryMode false: ignoring case); an empty search text leaves the string as it is.</summary>
        public static string Replace(object vnt, object vntFind, object vntReplace, bool bBinaryMode = true)
        {
            string s = ms(vnt), sFind = ms(vntFind);
            if (sFind.Length == 0 || s.Length == 0) return s;
            if (bBinaryMode) return s.Replace(sFind, ms(vntReplace));
            return Regex.Replace(s, Regex.Escape(sFind), ms(vntReplace).Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        public static string ReplaceCaseInsensitive(object vnt, object vntFind, object vntReplace) => Replace(vnt, vntFind, vntReplace, false);

        /// <summary>Replaces only the first occurrence at or after the 1-based position lStart.</summary>
        public static string ReplaceFirst(object vnt, object vntFind, object vntReplace, bool bBinaryMode = true, int lStart = 1)
        {
            string s = ms(vnt), sFind = ms(vntFind);
            int l = InStr(lStart, s, sFind, bBinaryMode);
            return l == 0 || sFind.Length == 0 ? s : s.Substring(0, l - 1) + ms(vntReplace) + s.Substring(l - 1 + sFind.Length);
        }

        /// <summary>VB Split: "" or null gives an empty array; an empty delimiter gives the whole string.</summary>
        public static string[] Split(string s, string sDelimiter = " ", int lLimit = -1)
        {
            if (string.IsNullOrEmpty(s)) return new string[0];
            if (string.IsNullOrEmpty(sDelimiter)) return new[] { s };
            return lLimit > 0 ? s.Split(new[] { sDelimiter }, lLimit, StringSplitOptions.None) : s.Split(new[] { sDelimiter }, StringSplitOptions.None);
        }

        public static string Join(Array aValues, string sDelimiter = " ")
        {
            var a = new string[aValues.Length];
            int l = 0;
            foreach (object v in aValues) a[l++] = ms(v);
            return string.Join(sDelimiter, a);
        }

        public static string LCase(object vnt) => ms(vnt).ToLower();
        public static string UCase(object vnt) => ms(vnt).ToUpper();
        /// <summary>Removes leading and trailing spaces (only spaces, as in VB).</summary>
        public static string Trim(object vnt) => ms(vnt).Trim(' ');
        public static string Chr(int lCode) => ((char)lCode).ToString();
        public static int Asc(object vnt) => ms(vnt).Length == 0 ? throw new ArgumentException("Empty string") : ms(vnt)[0];

        /// <summary>VB Format: numbers (also numeric strings) and dates with a .NET/VB pattern; "" gives the plain text.</summary>
        public static string Format(object vnt, string sFormat = "")
        {
            if (vnt == null || vnt is DBNull) return "";
            if (vnt is string s)
            {
                if (string.IsNullOrEmpty(sFormat)) return s;
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal c)) vnt = c;
                else if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dt)) vnt = dt;
                else return s;
            }
            if (string.IsNullOrEmpty(sFormat)) return Convert.ToString(vnt, CultureInfo.CurrentCulture);
            if (vnt is DateTime d) return d.ToString(msDateFormat(sFormat), CultureInfo.CurrentCulture);
            if (vnt is IFormattable f) return f.ToString(sFormat, CultureInfo.CurrentCulture);
            return vnt.ToString();
        }

        /// <summary>VB date pattern to .NET: n = minute, m after an hour or before seconds = minute (else month),
        /// h = 0-23 unless AM/PM is given; .NET patterns pass unchanged.</summary>
        private static string msDateFormat(string sFormat)
        {
            bool bAmPm = Regex.IsMatch(sFormat, "AM/PM|A/P", RegexOptions.IgnoreCase), bHour = false;
            var o = new StringBuilder();
            foreach (Match m in Regex.Matches(sFormat, @"AM/PM|A/P|""[^""]*""|\\.|([a-zA-Z])\1*|.", RegexOptions.IgnoreCase))
            {
                string t = m.Value;
                char c = char.ToLower(t[0]);
                if (t.Contains("/") && t.Length > 1) { o.Append(t.Length == 5 ? "tt" : "t"); continue; }
                switch (c)
                {
                    case 'h': o.Append(bAmPm ? t.ToLower() : t.ToUpper()); bHour = true; break;
                    case 'n': o.Append(new string('m', t.Length)); break;
                    case 'm':
                        bool bMin = bHour || Regex.IsMatch(sFormat.Substring(m.Index + t.Length), @"^[^a-zA-Z]*[sS]");
                        o.Append(new string(bMin && t.Length <= 2 ? 'm' : 'M', t.Length)); bHour = bHour && bMin; break;
                    case 's': o.Append(t.ToLower()); break;
                    case 'd': case 'y': o.Append(t.ToLower()); bHour = false; break;
                    default: o.Append(t); break;
                }
            }
            return o.ToString();
        }

        /// <summary>Case-insensitive comparison, null equals "".</summary>
        public static bool IsEQ(object vnt1, object vnt2) => string.Equals(ms(vnt1), ms(vnt2), StringComparison.OrdinalIgnoreCase);
        public static bool IsNotEQ(object vnt1, object vnt2) => !IsEQ(vnt1, vnt2);

        private static readonly Regex moXSS = new Regex(
            @"<\s*(script|iframe|object|embed|applet|meta|base|form)\b[\s\S]*?(<\s*/\s*\1\s*>|/?>)|<\s*/\s*(script|iframe|object|embed|applet)\s*>|\bon[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)|(java|vb)script\s*:|expression\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Removes script, frames, event handler attributes and script URLs; true if something was removed.</summary>
        public static bool gbRemoveXSS(ref string sValue)
        {
            if (string.IsNullOrEmpty(sValue)) return false;
            string s = gsRemoveXSS(sValue);
            bool bFound = s != sValue;
            sValue = s;
            return bFound;
        }

        public static string gsRemoveXSS(string sValue)
        {
            if (string.IsNullOrEmpty(sValue)) return sValue ?? "";
            string s = sValue, sOld;
            do { sOld = s; s = moXSS.Replace(s, ""); } while (s != sOld);
            return s;
        }

        /// <summary>Filters request values: script removed, and unless bXml the markup characters are encoded.</summary>
        public static string gsXSSFilter(string sValue, bool bXml = false)
        {
            string s = gsRemoveXSS(sValue ?? "");
            return bXml ? s : s.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        public static string gsEncodeStringURL(string sValue) => HttpUtility.UrlEncode(sValue ?? "");

        /// <summary>HTML-encodes; bLineBreaks turns line breaks into &lt;br&gt;.</summary>
        public static string gsEncodeStringHTML(string sValue, bool bLineBreaks = false)
        {
            string s = HttpUtility.HtmlEncode(sValue ?? "");
            return bLineBreaks ? s.Replace("\r\n", "<br>").Replace("\n", "<br>") : s;
        }

        public static string gsDecodeStringHTML(string sValue) => HttpUtility.HtmlDecode(sValue ?? "");

        /// <summary>HTML to plain text: line and paragraph tags become line breaks, other tags go, entities are decoded.</summary>
        public static string gsConvertHTML2Plain(string sHTML)
        {
            if (string.IsNullOrEmpty(sHTML)) return "";
            string s = Regex.Replace(sHTML, @"<\s*(script|style|head)\b[\s\S]*?<\s*/\s*\1\s*>", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"[\r\n]+", " ");
            s = Regex.Replace(s, @"<\s*br\s*/?\s*>|<\s*/\s*(p|div|tr|li|h[1-6])\s*>", "\r\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", "");
            return HttpUtility.HtmlDecode(s).Trim();
        }

        /// <summary>Removes control characters (below 32); bKeepLineBreaks keeps tab, CR and LF.</summary>
        public static string gsCleanupControlsChars(string sValue, bool bKeepLineBreaks = false) =>
            Regex.Replace(sValue ?? "", bKeepLineBreaks ? @"[\x00-\x08\x0B\x0C\x0E-\x1F]" : @"[\x00-\x1F]", "");

        /// <summary>Keeps letters and digits only (the key of a word).</summary>
        public static string gsCleanWordText(string sValue) => Regex.Replace(sValue ?? "", @"[^\p{L}\p{N}]", "");

        /// <summary>Trims and removes punctuation at both ends.</summary>
        public static string gsCleanText(string sValue) => Regex.Replace(sValue ?? "", @"^[\W_]+|[\W_]+$", "");

        public static bool gbContainsHttp(string sValue) => (sValue ?? "").IndexOf("http://", StringComparison.OrdinalIgnoreCase) >= 0;
        public static string gsReplaceHttpToHttps(string sValue) => Replace(sValue, "http://", "https://", false);

        private static readonly byte[] mabKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("dorrador.Sys.Tools.StringFunctions"));

        /// <summary>AES-encrypts a text (stored passwords, connection values); Base64 result.</summary>
        public static string gsEncryptString(string sValue)
        {
            if (string.IsNullOrEmpty(sValue)) return "";
            using (var oAes = Aes.Create())
            {
                oAes.Key = mabKey; oAes.GenerateIV();
                byte[] ab = Encoding.UTF8.GetBytes(sValue);
                byte[] abEnc = oAes.CreateEncryptor().TransformFinalBlock(ab, 0, ab.Length);
                byte[] abAll = new byte[16 + abEnc.Length];
                oAes.IV.CopyTo(abAll, 0); abEnc.CopyTo(abAll, 16);
                return Convert.ToBase64String(abAll);
            }
        }

        /// <summary>Reverses gsEncryptString; a value that is not its output comes back unchanged.</summary>
        public static string gsDecryptString(string sValue)
        {
            if (string.IsNullOrEmpty(sValue)) return "";
            try
            {
                byte[] abAll = Convert.FromBase64String(sValue);
                using (var oAes = Aes.Create())
                {
                    oAes.Key = mabKey;
                    oAes.IV = abAll.Take(16).ToArray();
                    return Encoding.UTF8.GetString(oAes.CreateDecryptor().TransformFinalBlock(abAll, 16, abAll.Length - 16));
                }
            }
            catch (Exception) { return sValue; }
        }
    }
}
