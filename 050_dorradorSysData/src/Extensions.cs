/*
 * Wraps DataTools and StringFunctions calls as extension and static helpers. They turn values into
 * SQL literals, combine WHERE clauses and handle strings that may be null. Numbers are written
 * with the invariant culture, names are quoted by doubling the closing quote, and the user lookup
 * passes the name as a query parameter.
 */
using System;
using System.Globalization;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>Extension methods for SQL literals, clauses and strings.</summary>
    public static class Extensions
    {
        public static string gs2Sql(this string sText, int lMaxLen = 0) => DataTools.gsStr2Sql(sText, lMaxLen);
        /// <summary>
        /// bWithTime picks the date-and-time literal; otherwise only the date is written.
        /// </summary>
        public static string gs2Sql(this DateTime dtDate, bool bWithTime = false) => bWithTime ? DataTools.gsDateTime2Sql(dtDate) : DataTools.gsDate2Sql(dtDate);
        public static string gs2Sql(this int lValue) => lValue.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The invariant culture keeps a decimal point and no group separators in any locale, e.g.
        /// 1234.5m gives 1234.5 rather than 1234,5.
        /// </summary>
        public static string gs2Sql(this decimal cValue) => cValue.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Same as gs2Sql on a string; lMaxLen is passed to DataTools.gsStr2Sql unchanged.
        /// </summary>
        public static string gsStr2Sql(this string sText, int lMaxLen = 0) => DataTools.gsStr2Sql(sText, lMaxLen);
        public static string gsDate2Sql(this DateTime dtDate) => DataTools.gsDate2Sql(dtDate);
        public static string gsDate2Sql(this string sDate) => DataTools.gsDate2Sql(sDate);
        public static string gsDateTime2Sql(this DateTime dtDate) => DataTools.gsDateTime2Sql(dtDate);

        /// <summary>Plain forms for callers that import this class with using static (object: DataTools is preferred where both are imported).</summary>
        public static string gs2Sql(string sText) => DataTools.gsStr2Sql(sText);
        public static string gs2Sql(DateTime dtDate) => DataTools.gsDate2Sql(dtDate);
        /// <summary>
        /// Either part may be null; a null part is passed on as a null string.
        /// </summary>
        public static string gsClauseAnd(object vntClause, object vntAnd, bool bCondition = true) => DataTools.gsClauseAnd(vntClause?.ToString(), vntAnd?.ToString(), bCondition);
        public static string gsClauseOr(object vntClause, object vntOr, bool bCondition = true) => DataTools.gsClauseOr(vntClause?.ToString(), vntOr?.ToString(), bCondition);
        /// <summary>
        /// Same as gsClauseAnd on strings, written as an extension on the clause that already
        /// exists.
        /// </summary>
        public static string AddClause(this string sClause, string sAnd) => DataTools.gsClauseAnd(sClause, sAnd);

        public static bool bIsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static bool bIsNotNullOrEmpty(this string s) => !string.IsNullOrEmpty(s);
        /// <summary>StringFunctions.Replace as extension (bBinaryMode false: ignoring case).</summary>
        public static string gsReplace(this string s, string sFind, object vntReplace, bool bBinaryMode = true) => StringFunctions.Replace(s, sFind, vntReplace, bBinaryMode);
        public static string gsIfNullOrEmptyOtherwise(this string s, string sOtherwise) => string.IsNullOrEmpty(s) ? sOtherwise : s;
        /// <summary>
        /// Null text or a null part counts as "", so an empty or null part is always found.
        /// </summary>
        public static bool bContainsIgnoreCase(this string s, string sPart) => (s ?? "").IndexOf(sPart ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>The first lLen characters (all when shorter).</summary>
        public static string gsLeft(this string s, int lLen) => s == null ? "" : s.Length <= lLen ? s : s.Substring(0, Math.Max(lLen, 0));

        public static string gsFormatNumber(decimal cValue, int lDecimals) => DataTypeFunctions.gsFormatNumber(cValue, lDecimals);

        /// <summary>sPrefix + sName in the quotes of sQuotes ("[x]": brackets, "'x'": a text literal), inner quotes doubled.</summary>
        public static string gs2QuotedSql(string sQuotes, string sName, string sPrefix, bool bTrim, bool bUpperCase)
        {
            // Trimming applies to the name only, but the upper-casing below covers the prefix too.
            string s = sPrefix + (bTrim ? sName.Trim() : sName);
            if (bUpperCase) s = s.ToUpperInvariant();
            // Only the first and last characters of sQuotes count: "[x]" gives "[" and "]", so the
            // name a]b becomes [a]]b], and "'x'" turns O'Neil into 'O''Neil'.
            string sClose = sQuotes.Substring(sQuotes.Length - 1);
            return sQuotes.Substring(0, 1) + s.Replace(sClose, sClose + sClose) + sClose;
        }

        /// <summary>The user ID (UserInitials) of a login or user name; unchanged when unknown.</summary>
        public static string GetInternalUserName(ClientInfo oClientInfo, string sUser) =>
            DataMethods.gsGetDBValuePQ(oClientInfo, "UserInitials", "tsUsers", "UserInitials=@User OR UserName=@User", new QueryParams().AddParamString("User", sUser), sUser);
    }
}
