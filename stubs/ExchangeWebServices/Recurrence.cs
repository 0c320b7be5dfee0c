// Stand-in for EWS Recurrence and its patterns (data only; the local store does not expand series).
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class Recurrence
    {
        protected Recurrence(DateTime dtStart) { StartDate = dtStart; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }
        public bool HasEnd => EndDate.HasValue || NumberOfOccurrences.HasValue;

        public abstract class IntervalPattern : Recurrence
        {
            protected IntervalPattern(DateTime dtStart, int lInterval) : base(dtStart) { Interval = lInterval; }
            public int Interval { get; set; }
        }

        public sealed class DailyPattern : IntervalPattern
        {
            public DailyPattern(DateTime dtStart, int lInterval) : base(dtStart, lInterval) { }
        }

        public sealed class WeeklyPattern : IntervalPattern
        {
            /// <summary>
            /// The days are kept in a plain list, where EWS uses DayOfTheWeekCollection.
            /// </summary>
            public WeeklyPattern(DateTime dtStart, int lInterval, params DayOfTheWeek[] aDays) : base(dtStart, lInterval) { DaysOfTheWeek.AddRange(aDays); }
            public List<DayOfTheWeek> DaysOfTheWeek { get; } = new List<DayOfTheWeek>();
        }

        public sealed class MonthlyPattern : IntervalPattern
        {
            public MonthlyPattern(DateTime dtStart, int lInterval, int lDayOfMonth) : base(dtStart, lInterval) { DayOfMonth = lDayOfMonth; }
            public int DayOfMonth { get; set; }
        }

        public sealed class RelativeMonthlyPattern : IntervalPattern
        {
            public RelativeMonthlyPattern(DateTime dtStart, int lInterval, DayOfTheWeek nDay, DayOfTheWeekIndex nIndex) : base(dtStart, lInterval) { DayOfTheWeek = nDay; DayOfTheWeekIndex = nIndex; }
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }

        public sealed class YearlyPattern : Recurrence
        {
            public YearlyPattern(DateTime dtStart, Month nMonth, int lDayOfMonth) : base(dtStart) { Month = nMonth; DayOfMonth = lDayOfMonth; }
            public Month Month { get; set; }
            public int DayOfMonth { get; set; }
        }

        public sealed class RelativeYearlyPattern : Recurrence
        {
            public RelativeYearlyPattern(DateTime dtStart, Month nMonth, DayOfTheWeek nDay, DayOfTheWeekIndex nIndex) : base(dtStart) { Month = nMonth; DayOfTheWeek = nDay; DayOfTheWeekIndex = nIndex; }
            public Month Month { get; set; }
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }
    }
}
