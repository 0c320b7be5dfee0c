/*
 * Builds a one-month calendar as an HTML table string: a title row with optional previous and next
 * cells, a row of day names, then one row per week starting on Monday, optionally led by an ISO
 * week-number cell. CSS classes on the cells distinguish days of other months, weekends, marked
 * days and today. Unless bReadOnly is set, each cell gets an onclick that calls a page function
 * with sName and dates formatted as dd.MM.yyyy.
 */
using System;
using System.Globalization;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.FrontendSystem.Calendar
{
    /// <summary>
    /// Kleiner Monatskalender als HTML-Tabelle. Klicks rufen mOnCalendarDayClick(sCalendar,sDate),
    /// mOnCalendarWeekClick(sCalendar,sStart,sEnd,lWeek) und mOnCalendarMonthClick(sCalendar,sStart,sEnd) der Seite auf.
    /// </summary>
    public class Month
    {
        /// <summary>Hervorgehobenes Datum (z. B. der Feldwert).</summary>
        public DateTime mdtMarkDate;

        /// <summary>
        /// lMonth/lYear: angezeigter Monat; dtSelected: ausgewähltes Datum (DateTime.MinValue = keines);
        /// bWeekNumbers: Spalte mit Kalenderwochen; sCssClass: zusätzliche Tabellenklasse; sMarkDays: Tage
        /// des Monats (mit "," getrennt) zum Markieren, "-1" = keine; bReadOnly: ohne Klicks; bNavigation: Vor/Zurück.
        /// </summary>
        public string get_sHTMLSmall(ClientInfo oClientInfo, int lMonth, int lYear, DateTime dtSelected, bool bWeekNumbers, string sCssClass, string sMarkDays,
            bool bReadOnly, bool bNavigation, int lFontSize, int lCellHeight, int lCellWidth, string sName)
        {
            var oFirst = new DateTime(lYear, lMonth, 1);
            var oCulture = CultureInfo.GetCultureInfo("de-DE");
            // The list is wrapped in commas so that ",5," cannot match inside 15 or 25. The value
            // "-1" never matches a day.
            string sMarks = "," + sMarkDays + ",";
            string sCell = " style=\"font-size:" + lFontSize + "pt;height:" + lCellHeight + "px;width:" + lCellWidth + "px;text-align:center\"";
            // When the calendar is read-only, Click returns an empty string, so the HTML contains
            // no onclick attributes at all.
            string Click(string sJs) => bReadOnly ? "" : " onclick=\"" + sJs + "\"";
            string D(DateTime dt) => dt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.Append("<table id=\"tblCalendar_" + sName + "\" class=\"clsCalendarSmall " + sCssClass + "\" cellspacing=\"0\" cellpadding=\"0\"><tr>");
            int lCols = bWeekNumbers ? 8 : 7;
            // The previous month wraps across the year boundary: month 1 of 2024 leads to month 12
            // of 2023.
            if (bNavigation) sb.Append("<td" + sCell + Click("mCalendarNavigate('" + sName + "'," + (lMonth == 1 ? 12 : lMonth - 1) + "," + (lMonth == 1 ? lYear - 1 : lYear) + ")") + ">&lt;</td>");
            // The title spans the columns not taken by the two arrow cells, for example 8 - 2 = 6
            // with week numbers and navigation. Its fixed width is removed so it can stretch
            // across them.
            sb.Append("<td class=\"clsCalendarMonth\" colspan=\"" + (lCols - (bNavigation ? 2 : 0)) + "\"" + sCell.Replace("width:" + lCellWidth + "px;", "")
                + Click("mOnCalendarMonthClick('" + sName + "','" + D(oFirst) + "','" + D(oFirst.AddMonths(1).AddDays(-1)) + "')") + ">"
                + Dictionary.gsTranslate(oClientInfo, oCulture.DateTimeFormat.GetMonthName(lMonth)) + " " + lYear + "</td>");
            if (bNavigation) sb.Append("<td" + sCell + Click("mCalendarNavigate('" + sName + "'," + (lMonth == 12 ? 1 : lMonth + 1) + "," + (lMonth == 12 ? lYear + 1 : lYear) + ")") + ">&gt;</td>");
            sb.Append("</tr><tr>");
            if (bWeekNumbers) sb.Append("<td" + sCell + "></td>");
            foreach (string s in new[] { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" }) sb.Append("<td class=\"clsCalendarDayName\"" + sCell + ">" + Dictionary.gsTranslate(oClientInfo, s) + "</td>");
            sb.Append("</tr>");
            // Montag der ersten Woche
            DateTime dt = oFirst.AddDays(-(((int)oFirst.DayOfWeek + 6) % 7));
            // The first row starts at the Monday on or before the 1st. March 2024 begins on a
            // Friday, so (5 + 6) % 7 = 4 and the grid starts on 26 February. The dt < oFirst
            // condition keeps leading days from the previous month, including December before a
            // January. The loop ends once a week finishes inside the next month, so March 2024
            // stops at 1 April after five rows.
            while (dt.Month == lMonth || dt < oFirst)
            {
                sb.Append("<tr>");
                if (bWeekNumbers)
                {
                    int lWeek = ISOWeek(dt);
                    sb.Append("<td class=\"clsCalendarWeek\"" + sCell + Click("mOnCalendarWeekClick('" + sName + "','" + D(dt) + "','" + D(dt.AddDays(6)) + "'," + lWeek + ")") + ">" + lWeek + "</td>");
                }
                for (int i = 0; i < 7; i++, dt = dt.AddDays(1))
                {
                    // Saturday (i = 5) gets clsCalendarWeekend1 and Sunday gets
                    // clsCalendarWeekend2.
                    string sClass = dt.Month != lMonth ? "clsCalendarOtherMonth" : i >= 5 ? "clsCalendarWeekend" + (i - 4) : "clsCalendarDay";
                    // The marked-day list applies only to days of the displayed month.
                    if (dt == dtSelected.Date || dt == mdtMarkDate.Date || (dt.Month == lMonth && sMarks.Contains("," + dt.Day + ","))) sClass += " clsCalendarMarked";
                    // DateTime.Today uses the local clock of the machine that renders the HTML.
                    if (dt == DateTime.Today) sClass += " clsCalendarToday";
                    sb.Append("<td class=\"" + sClass + "\"" + sCell + Click("mOnCalendarDayClick('" + sName + "','" + D(dt) + "')") + ">" + dt.Day + "</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>Kalenderwoche nach ISO 8601.</summary>
        private static int ISOWeek(DateTime dt)
        {
            // This moves to the Thursday of dt's Monday-based week, and that Thursday determines
            // both the week number and its year. For Sunday 3 January 2021 the offset is 3 - 6 =
            // -3, giving 31 December 2020, day 366, so (365 / 7) + 1 = week 53.
            DateTime dtThursday = dt.AddDays(3 - (((int)dt.DayOfWeek + 6) % 7));
            return (dtThursday.DayOfYear - 1) / 7 + 1;
        }
    }
}
