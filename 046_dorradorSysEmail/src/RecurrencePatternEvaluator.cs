/*
 * Expands a recurrence rule into concrete occurrences starting at its first date. Evaluate first
 * fills in defaults (interval, weekday or month day taken from the first date). mGetRuleDates then
 * walks interval after interval, asking mGetCandidates for the sorted dates of each day, week,
 * month or year, while mGetMonthDays resolves month days and weekdays within one month. Dates
 * before the first date are dropped, the walk stops at COUNT, UNTIL or the cap, and each start
 * becomes a Period with the pattern's duration. The defaults are written into the pattern's own
 * lists and stay there after evaluation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.Sys.Email
{
    /// <summary>
    /// Berechnet die Termine einer Wiederholungsregel (RRULE: DAILY, WEEKLY, MONTHLY, YEARLY mit
    /// INTERVAL, COUNT, UNTIL, BYDAY, BYMONTHDAY, BYMONTH, BYYEARDAY, BYSETPOS) ab dem ersten Termin.
    /// </summary>
    public class RecurrencePatternEvaluator
    {
        /// <summary>Obergrenze für Serien ohne COUNT und UNTIL.</summary>
        private const int mlMaxOccurrences = 1000;
        private readonly RecurrencePattern moPattern;
        /// <summary>
        /// Zero until mProcessRecurrencePattern has run, which sets it to at least 1; mGetRuleDates
        /// reads the zero as defaults not yet filled in.
        /// </summary>
        private int mlInterval;

        public RecurrencePatternEvaluator(RecurrencePattern oPattern)
        {
            moPattern = oPattern;
        }

        /// <summary>Alle Termine der Regel als Perioden mit der Dauer des ersten Termins.</summary>
        public List<Period> Evaluate()
        {
            mProcessRecurrencePattern();
            var oPeriods = new List<Period>();
            foreach (var dt in mGetRuleDates())
            {
                var oPeriod = new Period(dt, moPattern.Duration);
                // Period equality compares start and end, so a start produced twice yields one
                // entry.
                if (!oPeriods.Contains(oPeriod)) oPeriods.Add(oPeriod);
            }
            return oPeriods;
        }

        /// <summary>Setzt fehlende Angaben aus dem ersten Termin (Intervall 1, Wochentag bzw. Tag des Monats).</summary>
        public void mProcessRecurrencePattern()
        {
            // An interval of 0 or below is treated as 1.
            mlInterval = Math.Max(1, moPattern.Interval);
            DateTime dt = moPattern.InitialDate;
            switch (moPattern.Frequency)
            {
                case VCalendarHelper.wfFrequencyType.WEEKLY:
                    // A weekly rule without BYDAY repeats on the first date's weekday, which is
                    // carried over by its number.
                    if (moPattern.ByDay.Count == 0) moPattern.ByDay.Add(new WeekDay((VCalendarHelper.wfWeekday)(int)dt.DayOfWeek));
                    break;
                case VCalendarHelper.wfFrequencyType.MONTHLY:
                    if (moPattern.ByDay.Count == 0 && moPattern.ByMonthDay.Count == 0) moPattern.ByMonthDay.Add(dt.Day);
                    break;
                case VCalendarHelper.wfFrequencyType.YEARLY:
                    // A yearly rule without BYMONTH and BYYEARDAY repeats in the first date's
                    // month, and without any day list also on its day of month, so a yearly rule
                    // from 15 March gives every 15 March.
                    if (moPattern.ByMonth.Count == 0 && moPattern.ByYearDay.Count == 0) moPattern.ByMonth.Add(dt.Month);
                    if (moPattern.ByDay.Count == 0 && moPattern.ByMonthDay.Count == 0 && moPattern.ByYearDay.Count == 0) moPattern.ByMonthDay.Add(dt.Day);
                    break;
            }
        }

        /// <summary>Beginnzeiten aller Termine, aufsteigend, ab dem ersten Termin bis COUNT/UNTIL.</summary>
        public List<DateTime> mGetRuleDates()
        {
            if (mlInterval == 0) mProcessRecurrencePattern();
            DateTime dtStart = moPattern.InitialDate;
            DateTime dtUntil = moPattern.dtUntil;
            // COUNT above 0 limits the occurrences; otherwise the cap of 1000 applies.
            int lMax = moPattern.Count > 0 ? moPattern.Count : mlMaxOccurrences;
            var oDates = new List<DateTime>();
            // The bound of 100000 intervals ends the walk when the filters never match, for
            // example DAILY with a BYMONTH of 13.
            for (int n = 0; n < 100000 && oDates.Count < lMax; n++)
            {
                var oCandidates = mGetCandidates(dtStart, n);
                if (oCandidates == null) break;
                foreach (var dt in oCandidates)
                {
                    // Candidates of the first interval can lie before the first date, such as a
                    // Monday in the week of a Wednesday start; they are skipped and not counted.
                    if (dt < dtStart) continue;
                    // DateTime.MinValue stands for no UNTIL. Candidates ascend within an interval
                    // and intervals move forward, so the first date past UNTIL ends the series.
                    if (dtUntil > DateTime.MinValue && dt > dtUntil) return oDates;
                    oDates.Add(dt);
                    if (oDates.Count >= lMax) break;
                }
            }
            return oDates;
        }

        /// <summary>Termine des n-ten Intervalls (Tag, Woche, Monat oder Jahr), null bei unbekannter Frequenz.</summary>
        private List<DateTime> mGetCandidates(DateTime dtStart, int n)
        {
            var p = moPattern;
            TimeSpan oTime = dtStart.TimeOfDay;
            var oDays = new List<DateTime>();
            switch (p.Frequency)
            {
                case VCalendarHelper.wfFrequencyType.DAILY:
                    // Day n lies n × interval days after the start date; BYMONTH and BYDAY only
                    // filter it, with weekdays compared by number.
                    DateTime dtDay = dtStart.Date.AddDays((long)n * mlInterval);
                    if ((p.ByMonth.Count == 0 || p.ByMonth.Contains(dtDay.Month)) && (p.ByDay.Count == 0 || p.ByDay.Any(d => (int)d.DayOfWeek == (int)dtDay.DayOfWeek)))
                        oDays.Add(dtDay);
                    break;
                case VCalendarHelper.wfFrequencyType.WEEKLY:
                    // Goes back to the week start: a Wednesday (3) with a week start numbered 1 is
                    // (3 - 1 + 7) % 7 = 2 days back; each BYDAY then lies the same way after it,
                    // Friday (5) at 4 days, and n × interval weeks are added.
                    DateTime dtWeek = dtStart.Date.AddDays(-(((int)dtStart.DayOfWeek - (int)p.FirstDayOfWeek + 7) % 7)).AddDays(7L * n * mlInterval);
                    foreach (var d in p.ByDay) oDays.Add(dtWeek.AddDays(((int)d.DayOfWeek - (int)p.FirstDayOfWeek + 7) % 7));
                    break;
                case VCalendarHelper.wfFrequencyType.MONTHLY:
                    // Months are counted from the first of the start month, so AddMonths never has
                    // to clamp a day such as the 31st.
                    DateTime dtMonth = new DateTime(dtStart.Year, dtStart.Month, 1).AddMonths(n * mlInterval);
                    oDays.AddRange(mGetMonthDays(dtMonth.Year, dtMonth.Month, p.ByMonthDay));
                    break;
                case VCalendarHelper.wfFrequencyType.YEARLY:
                    int lYear = dtStart.Year + n * mlInterval;
                    // Ends the series before the year leaves DateTime's range; null makes
                    // mGetRuleDates stop.
                    if (lYear > 9998) return null;
                    if (p.ByMonth.Count == 0)
                        foreach (int l in p.ByYearDay)
                        {
                            int lDays = DateTime.IsLeapYear(lYear) ? 366 : 365;
                            // Year day 1 is 1 January and -1 in a 365-day year is AddDays(364), 31
                            // December; days beyond the year's length, like 366 in a common year,
                            // are dropped.
                            if (Math.Abs(l) >= 1 && Math.Abs(l) <= lDays) oDays.Add(new DateTime(lYear, 1, 1).AddDays(l > 0 ? l - 1 : lDays + l));
                        }
                    // Mit BYMONTH steht in BYYEARDAY der Tag des Monats (so schreibt ToString die Regel)
                    foreach (int lMonth in p.ByMonth) oDays.AddRange(mGetMonthDays(lYear, lMonth, p.ByMonthDay.Count > 0 ? p.ByMonthDay : p.ByYearDay));
                    break;
                default:
                    return null;
            }
            // Sorting and removing duplicates here gives BYSETPOS its positions and keeps the
            // UNTIL check in mGetRuleDates correct.
            oDays = oDays.Distinct().OrderBy(d => d).ToList();
            // BYSETPOS picks from the sorted set of one interval: with four candidates, -1 takes
            // the fourth and 5 is ignored; DAILY rules don't use it.
            if (p.BySetPosition.Count > 0 && p.Frequency != VCalendarHelper.wfFrequencyType.DAILY)
                oDays = p.BySetPosition.Where(l => l != 0 && Math.Abs(l) <= oDays.Count).Select(l => oDays[l > 0 ? l - 1 : oDays.Count + l]).Distinct().OrderBy(d => d).ToList();
            // The start's time of day is added back to every date, since they were computed at
            // midnight.
            return oDays.Select(d => d + oTime).ToList();
        }

        /// <summary>
        /// Tage eines Monats nach BYMONTHDAY (negativ = vom Monatsende) bzw. BYDAY; ein Wochentag mit
        /// Nummer ohne BYSETPOS ist der n-te (negativ: vom Ende), sonst zählen alle dieses Wochentags.
        /// </summary>
        private List<DateTime> mGetMonthDays(int lYear, int lMonth, List<int> oMonthDays)
        {
            var oDays = new List<DateTime>();
            int lLast = DateTime.DaysInMonth(lYear, lMonth);
            if (oMonthDays.Count > 0)
            {
                foreach (int l in oMonthDays)
                    if (Math.Abs(l) >= 1 && Math.Abs(l) <= lLast) oDays.Add(new DateTime(lYear, lMonth, l > 0 ? l : lLast + l + 1));
                return oDays;
            }
            foreach (var d in moPattern.ByDay)
            {
                var oAll = Enumerable.Range(1, lLast).Select(i => new DateTime(lYear, lMonth, i)).Where(x => (int)x.DayOfWeek == (int)d.DayOfWeek).ToList();
                // With BYSETPOS, or a weekday without a number, every such weekday of the month is
                // kept so BYSETPOS can choose; otherwise an offset of 2 takes the second such
                // weekday and -1 the last, and an offset beyond the count gives no date.
                if (moPattern.BySetPosition.Count > 0 || d.Offset == 0) oDays.AddRange(oAll);
                else if (Math.Abs(d.Offset) <= oAll.Count) oDays.Add(oAll[d.Offset > 0 ? d.Offset - 1 : oAll.Count + d.Offset]);
            }
            return oDays;
        }
    }
}
