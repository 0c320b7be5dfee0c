using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace dorrador.Sys.Tools
{
    /// <summary>Lenient VB-style conversions: null, DBNull and unparsable text give 0, "", false or dtNull.</summary>
    public static class DataTypeFunctions
    {
        /// <summary>Data types of fields, list columns and import definitions (ADO values).</summary>
        public enum wfEnumDataTypes
        {
            wfDataTypeInteger = 3,
            wfDataTypeDouble = 5,
            wfDataTypeCurrency = 6,
            wfDataTypeBoolean = 11,
            wfDataTypeLong = 20,
            wfDataTypeDate = 133,
            wfDataTypeTime = 134,
            wfDataTypeDateTime = 135,
            wfDataTypeString = 200,
            wfDataTypeBinary = 204
        }

        public enum wfEnumRoundMode
        {
            /// <summary>Half away from zero (kaufmännisch).</summary>
            wfRoundCommercial = 0,
            /// <summary>Half to even.</summary>
            wfRoundMathematical = 1,
            /// <summary>Towards zero.</summary>
            wfRoundDown = 2
        }

        /// <summary>The empty date (VB's default date).</summary>
        public static readonly DateTime dtNull = DateTime.MinValue;

        private static bool mbNull(object vnt) => vnt == null || vnt is DBNull;

        private static bool mbParse(object vnt, out decimal c)
        {
            c = 0;
            switch (vnt)
            {
                case null: case DBNull _: return false;
                case bool b: c = b ? -1 : 0; return true;
                case string s:
                    s = s.Trim();
                    if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out c)) return true;
                    if (bool.TryParse(s, out bool b2)) { c = b2 ? -1 : 0; return true; }
                    return false;
                case Enum e: c = Convert.ToInt64(e); return true;
                case DateTime dt: c = (decimal)dt.ToOADate(); return true;
                case IConvertible o:
                    try { c = o.ToDecimal(CultureInfo.CurrentCulture); return true; } catch (Exception) { return false; }
            }
            return false;
        }

        /// <summary>To int, rounded half to even like VB CInt; True gives -1, text that is no number 0.</summary>
        public static int glCInt(object vnt) => mbParse(vnt, out decimal c) ? (int)Math.Round(c, MidpointRounding.ToEven) : 0;
        public static long glCLong(object vnt) => mbParse(vnt, out decimal c) ? (long)Math.Round(c, MidpointRounding.ToEven) : 0;
        public static decimal gcCCur(object vnt) => mbParse(vnt, out decimal c) ? c : 0;
        public static double gdCDbl(object vnt) => mbParse(vnt, out decimal c) ? (double)c : vnt is double d ? d : 0;

        public static bool gbCCur(string sValue, out decimal cValue) => decimal.TryParse((sValue ?? "").Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out cValue);

        /// <summary>True for True, non-zero numbers and "true"/"on" (any case).</summary>
        public static bool gbCBool(object vnt)
        {
            if (vnt is bool b) return b;
            if (vnt is string s && (s.Trim().Equals("on", StringComparison.OrdinalIgnoreCase))) return true;
            return mbParse(vnt, out decimal c) && c != 0;
        }

        /// <summary>To text in the current culture; a date without time gives the short date.</summary>
        public static string gsCStr(object vnt)
        {
            if (mbNull(vnt)) return "";
            if (vnt is DateTime dt) return dt.TimeOfDay == TimeSpan.Zero ? dt.ToShortDateString() : dt.ToString(CultureInfo.CurrentCulture);
            return Convert.ToString(vnt, CultureInfo.CurrentCulture);
        }

        /// <summary>To a date: dates as they are, text in the current culture (or ISO), numbers as OLE dates; else dtNull.</summary>
        public static DateTime gdtCDate(object vnt)
        {
            switch (vnt)
            {
                case DateTime dt: return dt;
                case string s:
                    if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dt2)) return dt2;
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt2)) return dt2;
                    return dtNull;
                case double d: return DateTime.FromOADate(d);
                case decimal c: return DateTime.FromOADate((double)c);
            }
            return dtNull;
        }

        public static bool IsDate(object vnt) => vnt is DateTime || (vnt is string s && s.Trim().Length > 0 &&
            (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out _) || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)));

        /// <summary>A real date: a parsable value that is not dtNull.</summary>
        public static bool gbDate(object vnt) => IsDate(vnt) && gdtCDate(vnt) != dtNull;

        /// <summary>True for a time of day ("14:30", "14:30:15"); bDateTime also accepts a date with time.</summary>
        public static bool gbTime(object vnt, bool bDateTime = false)
        {
            if (vnt is DateTime) return true;
            string s = gsCStr(vnt).Trim();
            if (Regex.IsMatch(s, @"^\d{1,2}(:\d{2}){1,2}$")) return TimeSpan.TryParse(s, out TimeSpan ts) && ts < TimeSpan.FromDays(1);
            return bDateTime && IsDate(s);
        }

        /// <summary>Only the time of day of a value, on the date dtNull.</summary>
        public static DateTime gdtTime(object vnt)
        {
            if (vnt is DateTime dt) return dtNull + dt.TimeOfDay;
            string s = gsCStr(vnt).Trim();
            if (TimeSpan.TryParse(s, out TimeSpan ts) && ts < TimeSpan.FromDays(1)) return dtNull + ts;
            return dtNull + gdtCDate(s).TimeOfDay;
        }

        /// <summary>VB IsNumeric: numbers and text that parses as a number in the current culture.</summary>
        public static bool IsNumeric(object vnt) => !(vnt is DateTime) && !(vnt is string s && bool.TryParse(s.Trim(), out _)) && mbParse(vnt, out _);

        public static bool IsDBNull(object vnt) => mbNull(vnt);
        public static bool IsNull(object vnt) => mbNull(vnt);

        /// <summary>VB Str: invariant decimal point, a leading blank for values that are not negative.</summary>
        public static string Str(object vnt)
        {
            decimal c = gcCCur(vnt);
            string s = vnt is double || vnt is float ? Convert.ToDouble(vnt).ToString("G15", CultureInfo.InvariantCulture) : c.ToString(CultureInfo.InvariantCulture);
            if (s.Contains(".") && !s.Contains("E")) s = s.TrimEnd('0').TrimEnd('.');
            return c >= 0 ? " " + s : s;
        }

        /// <summary>VB Val: the leading number of a text (decimal point "."), blanks ignored; 0 if none.</summary>
        public static double Val(object vnt)
        {
            Match o = Regex.Match(gsCStr(vnt).Replace(" ", "").Replace("\t", ""), @"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
            return o.Success ? double.Parse(o.Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>Number with lDecimals decimals and the group separator of the current culture.</summary>
        public static string gsFormatNumber(object vnt, int lDecimals = 2) => gcCCur(vnt).ToString("N" + Math.Max(lDecimals, 0), CultureInfo.CurrentCulture);

        /// <summary>Rounds to lDecimals places in the given mode (commercial: half away from zero).</summary>
        public static decimal gcRound(decimal cValue, int lDecimals = 0, wfEnumRoundMode nMode = wfEnumRoundMode.wfRoundCommercial)
        {
            switch (nMode)
            {
                case wfEnumRoundMode.wfRoundMathematical: return Math.Round(cValue, lDecimals, MidpointRounding.ToEven);
                case wfEnumRoundMode.wfRoundDown:
                    decimal cFactor = (decimal)Math.Pow(10, lDecimals);
                    return Math.Truncate(cValue * cFactor) / cFactor;
            }
            return Math.Round(cValue, lDecimals, MidpointRounding.AwayFromZero);
        }

        public static decimal Fix(decimal cValue) => Math.Truncate(cValue);
        public static double Fix(double dValue) => Math.Truncate(dValue);
        public static decimal Abs(decimal cValue) => Math.Abs(cValue);
        public static double Abs(double dValue) => Math.Abs(dValue);
        public static long Abs(long lValue) => Math.Abs(lValue);

        public static int Year(DateTime dt) => dt.Year;
        public static int Month(DateTime dt) => dt.Month;
        public static int Day(DateTime dt) => dt.Day;
        /// <summary>VB Weekday: Sunday 1 … Saturday 7.</summary>
        public static int WeekDay(DateTime dt) => (int)dt.DayOfWeek + 1;

        /// <summary>VB DateSerial: months and days out of range roll over (day 0 = last day of the month before).</summary>
        public static DateTime DateSerial(int lYear, int lMonth, int lDay) => new DateTime(lYear, 1, 1).AddMonths(lMonth - 1).AddDays(lDay - 1);

        /// <summary>VB DateAdd with the intervals yyyy, q, m, y, d, w, ww, h, n, s.</summary>
        public static DateTime DateAdd(string sInterval, double dNumber, DateTime dt)
        {
            int l = (int)Math.Truncate(dNumber);
            switch ((sInterval ?? "").ToLower())
            {
                case "yyyy": return dt.AddYears(l);
                case "q": return dt.AddMonths(3 * l);
                case "m": return dt.AddMonths(l);
                case "ww": return dt.AddDays(7 * l);
                case "h": return dt.AddHours(l);
                case "n": return dt.AddMinutes(l);
                case "s": return dt.AddSeconds(l);
                case "d": case "y": case "w": return dt.AddDays(l);
            }
            throw new ArgumentException("Interval " + sInterval);
        }

        public static DateTime DateAdd(string sInterval, object vntNumber, DateTime dt) => DateAdd(sInterval, gdCDbl(vntNumber), dt);

        /// <summary>VB DateDiff: the number of interval boundaries between two dates.</summary>
        public static long DateDiff(string sInterval, DateTime dt1, DateTime dt2)
        {
            switch ((sInterval ?? "").ToLower())
            {
                case "yyyy": return dt2.Year - dt1.Year;
                case "q": return (dt2.Year - dt1.Year) * 4 + (dt2.Month - 1) / 3 - (dt1.Month - 1) / 3;
                case "m": return (dt2.Year - dt1.Year) * 12 + dt2.Month - dt1.Month;
                case "w": return (long)((dt2.Date - dt1.Date).TotalDays / 7);
                case "ww": return (long)Math.Floor(((dt2.Date.AddDays(-(int)dt2.DayOfWeek)) - dt1.Date.AddDays(-(int)dt1.DayOfWeek)).TotalDays / 7);
                case "h": return (long)(new DateTime(dt2.Year, dt2.Month, dt2.Day, dt2.Hour, 0, 0) - new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, 0, 0)).TotalHours;
                case "n": return (long)(dt2.AddSeconds(-dt2.Second).AddMilliseconds(-dt2.Millisecond) - dt1.AddSeconds(-dt1.Second).AddMilliseconds(-dt1.Millisecond)).TotalMinutes;
                case "s": return (long)(dt2.AddMilliseconds(-dt2.Millisecond) - dt1.AddMilliseconds(-dt1.Millisecond)).TotalSeconds;
                case "d": case "y": return (long)(dt2.Date - dt1.Date).TotalDays;
            }
            throw new ArgumentException("Interval " + sInterval);
        }

        /// <summary>ISO 8601 calendar week.</summary>
        public static int glDateToWeek(DateTime dt)
        {
            DayOfWeek n = CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(dt);
            if (n >= DayOfWeek.Monday && n <= DayOfWeek.Wednesday) dt = dt.AddDays(3);
            return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>Parses a date entry: "+n"/"-n" days from today, "d", "ddMM", "ddMMyy", "ddMMyyyy", or a date
        /// text where a missing year is the current one; dtNull if it is none.</summary>
        public static DateTime gdtCalcDate(string sDate)
        {
            string s = (sDate ?? "").Trim();
            DateTime dtToday = DateTime.Today;
            if (Regex.IsMatch(s, @"^[+-]\d+$")) return dtToday.AddDays(int.Parse(s));
            if (Regex.IsMatch(s, @"^\d{1,8}$"))
            {
                try
                {
                    switch (s.Length)
                    {
                        case 1: case 2: return new DateTime(dtToday.Year, dtToday.Month, int.Parse(s));
                        case 4: return new DateTime(dtToday.Year, int.Parse(s.Substring(2, 2)), int.Parse(s.Substring(0, 2)));
                        case 6: return new DateTime(CultureInfo.CurrentCulture.Calendar.ToFourDigitYear(int.Parse(s.Substring(4))), int.Parse(s.Substring(2, 2)), int.Parse(s.Substring(0, 2)));
                        case 8: return new DateTime(int.Parse(s.Substring(4)), int.Parse(s.Substring(2, 2)), int.Parse(s.Substring(0, 2)));
                    }
                }
                catch (ArgumentOutOfRangeException) { }
                return dtNull;
            }
            return gdtCDate(s);
        }

        /// <summary>gdtCalcDate as short date text, "" if the entry is no date.</summary>
        public static string gsCalcDate(string sDate)
        {
            DateTime dt = gdtCalcDate(sDate);
            return dt == dtNull ? "" : dt.ToShortDateString();
        }

        /// <summary>The data type of a value by its runtime type.</summary>
        public static wfEnumDataTypes glGetDataType(object vnt)
        {
            switch (vnt)
            {
                case int _: case short _: case byte _: return wfEnumDataTypes.wfDataTypeInteger;
                case long _: return wfEnumDataTypes.wfDataTypeLong;
                case decimal _: return wfEnumDataTypes.wfDataTypeCurrency;
                case double _: case float _: return wfEnumDataTypes.wfDataTypeDouble;
                case bool _: return wfEnumDataTypes.wfDataTypeBoolean;
                case DateTime dt: return dt.TimeOfDay == TimeSpan.Zero ? wfEnumDataTypes.wfDataTypeDate : wfEnumDataTypes.wfDataTypeDateTime;
                case byte[] _: return wfEnumDataTypes.wfDataTypeBinary;
            }
            return wfEnumDataTypes.wfDataTypeString;
        }

        /// <summary>-1, 0 or 1: numbers numerically, dates by time, everything else as text ignoring case; null is smallest.</summary>
        public static int glCompareValues(object vnt1, object vnt2)
        {
            if (mbNull(vnt1) || mbNull(vnt2)) return mbNull(vnt1) == mbNull(vnt2) ? 0 : mbNull(vnt1) ? -1 : 1;
            if (vnt1 is DateTime dt1 && vnt2 is DateTime dt2) return Math.Sign(dt1.CompareTo(dt2));
            if (!(vnt1 is string) && !(vnt2 is string) && mbParse(vnt1, out decimal c1) && mbParse(vnt2, out decimal c2)) return Math.Sign(c1.CompareTo(c2));
            return Math.Sign(string.Compare(gsCStr(vnt1), gsCStr(vnt2), StringComparison.CurrentCultureIgnoreCase));
        }

        public static T goParseJSONString<T>(string sJson) => JsonConvert.DeserializeObject<T>(sJson ?? "");
        public static string gsGetJSONString(object o) => JsonConvert.SerializeObject(o);
    }
}
