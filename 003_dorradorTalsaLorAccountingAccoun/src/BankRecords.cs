using System;
using System.Globalization;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>Helpers for reading bank statement records.</summary>
    public class BankRecords
    {
        /// <summary>An ISO date or date-time text of a statement (e.g. 2026-03-02T08:00:00+01:00) as local time; MinValue when unreadable.</summary>
        internal static DateTime mdtGetDate(string sValue)
        {
            return DateTime.TryParse(sValue, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dt) ? dt : DateTime.MinValue;
        }
    }
}
