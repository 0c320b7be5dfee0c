/*
 * Exposes StringFunctions and DataTypeFunctions as extension methods on object, string, decimal,
 * DateTime and Array, forwarding the arguments so call sites can chain them. Extension methods can
 * be called on a null receiver, so the StringFunctions forms keep their rule that null counts as
 * empty text: Len() on a null string gives 0.
 */
using System;

namespace dorrador.Sys.Tools
{
    /// <summary>The extension forms (s.Left(3), sParams.glCInt(), …) of StringFunctions, DataTypeFunctions and UBound.</summary>
    public static class ToolsExtensions
    {
        public static int Len(this object vnt) => StringFunctions.Len(vnt);
        public static string Left(this object vnt, int lLen) => StringFunctions.Left(vnt, lLen);
        public static string Right(this object vnt, int lLen) => StringFunctions.Right(vnt, lLen);
        public static string Mid(this object vnt, int lStart) => StringFunctions.Mid(vnt, lStart);
        public static string Mid(this object vnt, int lStart, int lLen) => StringFunctions.Mid(vnt, lStart, lLen);
        /// <summary>
        /// Always searches from position 1 and compares case-sensitively; the overload below takes
        /// a start position and text compare.
        /// </summary>
        public static int InStr(this object vnt, object vntFind) => StringFunctions.InStr(1, vnt, vntFind);
        /// <summary>s.InStr(lStart, sFind[, bBinaryMode]).</summary>
        public static int InStr(this object vnt, int lStart, object vntFind, bool bBinaryMode = true) => StringFunctions.InStr(lStart, vnt, vntFind, bBinaryMode);
        /// <summary>
        /// bBinaryMode has no default so that s.Replace(a, b) on a string still binds to the
        /// instance String.Replace, which C# prefers over an extension; only the three-argument
        /// form reaches this method.
        /// </summary>
        public static string Replace(this object vnt, object vntFind, object vntReplace, bool bBinaryMode) => StringFunctions.Replace(vnt, vntFind, vntReplace, bBinaryMode);
        public static string[] Split(this string s, string sDelimiter) => StringFunctions.Split(s, sDelimiter);
        public static string LCase(this object vnt) => StringFunctions.LCase(vnt);
        public static string UCase(this object vnt) => StringFunctions.UCase(vnt);
        public static string Format(this object vnt, string sFormat) => StringFunctions.Format(vnt, sFormat);
        /// <summary>
        /// A null receiver gives "" rather than an exception.
        /// </summary>
        public static string gsRemoveXSS(this string s) => StringFunctions.gsRemoveXSS(s);
        public static string gsConvertHTML2Plain(this string s) => StringFunctions.gsConvertHTML2Plain(s);
        /// <summary>True when the text holds more than white space.</summary>
        public static bool NotNullOrSpace(this string s) => !string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// Because these extend object, the conversions are available on every value, including
        /// boxed numbers and null references.
        /// </summary>
        public static int glCInt(this object vnt) => DataTypeFunctions.glCInt(vnt);
        public static long glCLong(this object vnt) => DataTypeFunctions.glCLong(vnt);
        public static string gsCStr(this object vnt) => DataTypeFunctions.gsCStr(vnt);
        public static decimal gcCCur(this object vnt) => DataTypeFunctions.gcCCur(vnt);
        public static bool gbCBool(this object vnt) => DataTypeFunctions.gbCBool(vnt);
        public static DateTime gdtCDate(this object vnt) => DataTypeFunctions.gdtCDate(vnt);
        public static bool gbDate(this object vnt) => DataTypeFunctions.gbDate(vnt);
        public static bool IsDate(this object vnt) => DataTypeFunctions.IsDate(vnt);
        public static bool IsNumeric(this object vnt) => DataTypeFunctions.IsNumeric(vnt);
        public static bool IsDBNull(this object vnt) => DataTypeFunctions.IsDBNull(vnt);
        public static double Val(this object vnt) => DataTypeFunctions.Val(vnt);
        public static string Str(this object vnt) => DataTypeFunctions.Str(vnt);
        public static string gsFormatNumber(this object vnt, int lDecimals) => DataTypeFunctions.gsFormatNumber(vnt, lDecimals);
        /// <summary>
        /// Without a mode, rounding uses wfRoundCommercial.
        /// </summary>
        public static decimal gcRound(this decimal c, int lDecimals, DataTypeFunctions.wfEnumRoundMode nMode = DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) => DataTypeFunctions.gcRound(c, lDecimals, nMode);
        public static decimal Abs(this decimal c) => Math.Abs(c);
        /// <summary>Datum in der kurzen Form der Kultur (dd.MM.yyyy).</summary>
        public static string gsFormatDate(this DateTime dt) => dt.ToShortDateString();

        public static int UBound(this Array aValues) => BasicFunctions.UBound(aValues);
    }
}
