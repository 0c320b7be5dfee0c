/*
 * Turns a recurring task or appointment into a recurrence rule, either from a task-series database
 * row or by parsing an iCalendar RRULE-style string, and exposes that rule as iCalendar text, a
 * German sentence and evaluated occurrence periods. Both constructors fill the same fields:
 * Frequency, Interval, Count, the until date and the By* lists. bSuccess reports whether the input
 * was understood. Derived values (Periods, RuleDates, RulePeriods, sDays, bAllWorkDays,
 * dtSeriesEndDate, Description) are computed on first read and cached in private fields, so later
 * edits to the public lists or properties do not refresh them. Occurrence computation goes through
 * one RecurrencePatternEvaluator created lazily with this instance.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace dorrador.Sys.Email
{
    public class RecurrencePattern
    {
        /// <summary>
        /// Client context used by the database constructor for its query; the string constructor
        /// stores it only when the FREQ part matches.
        /// </summary>
        public ClientInfo oClientInfo { get => _oClientInfo; set => _oClientInfo = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ClientInfo _oClientInfo;
        /// <summary>
        /// Set from the task cycle in the database constructor or from the FREQ part of the string;
        /// a task cycle outside the handled cases leaves the enum's default value.
        /// </summary>
        public VCalendarHelper.wfFrequencyType Frequency { get => _Frequency; set => _Frequency = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private VCalendarHelper.wfFrequencyType _Frequency;

        /// <summary>
        /// Only the WKST part of a parsed string sets this; otherwise it keeps default(DayOfWeek),
        /// which is Sunday.
        /// </summary>
        public DayOfWeek FirstDayOfWeek { get => _FirstDayOfWeek; set => _FirstDayOfWeek = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DayOfWeek _FirstDayOfWeek;
        /// <summary>
        /// Start and end of the first occurrence; Duration and InitialDate are derived from them.
        /// The string constructor leaves both null when the FREQ part does not match.
        /// </summary>
        public CalendarDate oStart;
        public CalendarDate oEnd;

        /// <summary>
        /// True only when ByDay holds exactly five entries that include Monday through Friday,
        /// judged by WeekDay's own equality inside Contains. For example, MO,TU,WE,TH,FR gives
        /// true, while MO,TU,WE,TH,SA or six days including all five give false. The answer is
        /// cached in mbAllWorkDays on first read.
        /// </summary>
        public bool bAllWorkDays
        {
            get
            {
                if (!mbAllWorkDays.HasValue)
                {
                    mbAllWorkDays = false;
                    if (ByDay.Count == 5)
                    {
                        if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.MO))) if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.TU))) if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.WE))) if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.TH))) if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.FR))) mbAllWorkDays = true;
                    }
                }
                return mbAllWorkDays.Value;
            }
        }
        /// <summary>
        /// Inclusive end of the series; DateTime.MinValue means the series has no end date.
        /// </summary>
        private DateTime mdtUntil;
        public DateTime dtUntil
        {
            get
            {
                return mdtUntil;
            }
        }

        private DateTime mdtSeriesEndDate;
        /// <summary>
        /// Falls back step by step: the until date first, then the first end plus (Count - 1) *
        /// Interval days for DAILY rules, then the end of the last evaluated period. For example,
        /// Count 4, Interval 2 and an end on the 10th give the 16th. When none applies, the value
        /// stays MinValue and is recomputed on every read, because MinValue also marks "not
        /// cached".
        /// </summary>
        public DateTime dtSeriesEndDate
        {
            get
            {
                if (DateTime.Compare(mdtSeriesEndDate, DateTime.MinValue) == 0)
                {
                    if (DateTime.Compare(mdtUntil, DateTime.MinValue) > 0) mdtSeriesEndDate = mdtUntil;
                    else
                    {
                        // The non-short-circuit & evaluates all three comparisons; the branch
                        // needs a positive Interval and Count as well as DAILY frequency.
                        if (Interval > 0 & Count > 0 & Frequency == VCalendarHelper.wfFrequencyType.DAILY) mdtSeriesEndDate = oEnd.dtDate.AddDays(checked((Count - 1) * Interval));
                        else
                        {
                            // Reading Periods here runs the evaluator if it has not run yet.
                            // Because & binds tighter than |, this reads as "more than one period,
                            // or exactly one period with Count above 1".
                            if (Periods.Count > 1 | Periods.Count == 1 & Count > 1)
                            {
                                DateTime dtEnd = Periods[checked(Periods.Count - 1)].dtEnd;
                                // A last period that ends exactly at the first occurrence's end is
                                // not treated as a separate series end.
                                if (DateTime.Compare(dtEnd, oEnd.dtDate) != 0) mdtSeriesEndDate = dtEnd;
                            }
                        }
                    }
                }
                return mdtSeriesEndDate;
            }
        }
        /// <summary>
        /// Null until bAllWorkDays is first read.
        /// </summary>
        private bool? mbAllWorkDays = default(bool?);

        /// <summary>
        /// The matched rule text from the string constructor, returned unchanged by ToString; it
        /// stays null for database-built patterns, so ToString rebuilds the text for those.
        /// </summary>
        private string msValue;

        private string msDays;

        /// <summary>
        /// German day list built in fixed Monday-to-Sunday order, whatever the order of ByDay, with
        /// the last separator turned into " und ". For example, MO, WE, FR gives "Montag, Mittwoch,
        /// Freitag, ", which is trimmed and becomes "Montag, Mittwoch und Freitag". A single day
        /// stays as it is, and no days give an empty string. The result is cached.
        /// </summary>
        public string sDays
        {
            get
            {
                if (msDays == null)
                {
                    msDays = string.Empty;
                    if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.MO))) msDays += "Montag, ";
                    if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.TU))) msDays += "Dienstag, ";
                    if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.WE))) msDays += "Mittwoch, ";
                    if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.TH))) msDays += "Donnerstag, ";
                    if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.FR))) msDays += "Freitag, ";
                    if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.SA))) msDays += "Samstag, ";
                    if (ByDay.Contains(new WeekDay(VCalendarHelper.wfWeekday.SU))) msDays += "Sonntag, ";
                    // A positive ordinal comparison against the empty string means at least one
                    // day name was appended.
                    if (Operators.CompareString(msDays, string.Empty, false) > 0)
                    {
                        msDays = msDays.TrimEnd(new char[]
                        {
                            ' ',
                            ','
                        });
                        int pos = msDays.LastIndexOf(",");
                        if (pos > 0)
                        {
                            // pos + 2 skips the ", " pair that sits at the last separator.
                            msDays = msDays.Substring(0, pos) + " und " + msDays.Substring(checked(pos + 2));
                        }
                    }
                }
                return msDays;
            }
        }
        /// <summary>
        /// Number of occurrences; 0 counts as "not set", because ToString and dtSeriesEndDate test
        /// for values above 0.
        /// </summary>
        public int Count { get => _Count; set => _Count = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _Count;

        /// <summary>
        /// Step between occurrences in units of Frequency, for example 2 with WEEKLY meaning every
        /// second week.
        /// </summary>
        public int Interval { get => _Interval; set => _Interval = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _Interval;

        /// <summary>
        /// The By* lists mirror the iCalendar BY* rule parts. Each constructor creates them empty,
        /// and ToString and Description only read their first entries.
        /// </summary>
        public List<int> BySecond { get => _BySecond; set => _BySecond = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _BySecond;

        public List<int> ByMinute { get => _ByMinute; set => _ByMinute = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _ByMinute;

        public List<int> ByHour { get => _ByHour; set => _ByHour = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _ByHour;

        public List<WeekDay> ByDay { get => _ByDay; set => _ByDay = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<WeekDay> _ByDay;

        public List<string> ByDays { get => _ByDays; set => _ByDays = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _ByDays;

        public List<int> ByMonthDay { get => _ByMonthDay; set => _ByMonthDay = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _ByMonthDay;

        public List<int> ByYearDay { get => _ByYearDay; set => _ByYearDay = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _ByYearDay;

        public List<int> ByWeekNo { get => _ByWeekNo; set => _ByWeekNo = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _ByWeekNo;

        public List<int> ByMonth { get => _ByMonth; set => _ByMonth = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _ByMonth;

        public List<int> BySetPosition { get => _BySetPosition; set => _BySetPosition = value; }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<int> _BySetPosition;

        /// <summary>
        /// True once the input was recognised. The database constructor sets it after finding the
        /// row and clears it for unsupported modes. The string constructor sets it only when text
        /// follows the FREQ part, so "FREQ=DAILY" alone leaves it false even though Frequency is
        /// set.
        /// </summary>
        public bool bSuccess
        {
            get
            {
                return _bSuccess;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _bSuccess;

        /// <summary>
        /// Loads one tsTaskSeries row joined with its task and maps lTaskCycle onto a rule: 1 is
        /// daily or workdays, 2 and 3 are weekly, 4, 5, 7 and 8 are monthly, and 6 is yearly. Any
        /// other cycle leaves Frequency at its default while bSuccess stays true. When no row is
        /// found, bSuccess stays false and oStart and oEnd stay null.
        /// </summary>
        public RecurrencePattern(ClientInfo oClientInfo, int lTaskCycle, int lTaskSeriesID)
        {
            // The lists must exist before anything reads them, because the cached getters call
            // Count and Contains without null checks.
            mbAllWorkDays = default(bool?);
            BySecond = new List<int>();
            ByMinute = new List<int>();
            ByHour = new List<int>();
            ByDay = new List<WeekDay>();
            ByDays = new List<string>();
            ByMonthDay = new List<int>();
            ByYearDay = new List<int>();
            ByWeekNo = new List<int>();
            ByMonth = new List<int>();
            BySetPosition = new List<int>();

            this.oClientInfo = oClientInfo;

            // Hole den Wiederholungseintrag
            var oRec = DataMethods.grsGetDBRecordset(oClientInfo, "s.*,t.TaskDate,t.TaskDueDate", "tsTaskSeries s inner join tsTasks t ON s.TaskID=t.TaskID", "s.TaskSeriesID=" + Conversions.ToString(lTaskSeriesID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // Every field read below depends on this row; an empty result leaves the object in its
            // initialised state.
            if (!oRec.EOF)
            {
                // Wiederholungsfrist
                oStart = new CalendarDate(oRec.get_Item("TaskDate").dtValue);
                oEnd = new CalendarDate(oRec.get_Item("TaskDueDate").dtValue);
                mdtUntil = oRec.get_Item("SeriesEndDate").dtValue;
                // A stored end date is used only when both the value and its date part lie after
                // MinValue. A value at exactly midnight is widened to 23:59:59 of that day so the
                // whole day counts; a value with a time part is kept as is. Otherwise the stored
                // cycle count plus one becomes Count, for example 3 gives 4.
                if (DateTime.Compare(mdtUntil, DateTime.MinValue) > 0 && DateTime.Compare(mdtUntil.Date, DateTime.MinValue) > 0)
                {
                    if (DateTime.Compare(mdtUntil, mdtUntil.Date) == 0) mdtUntil = mdtUntil.AddDays(1.0).AddSeconds(-1.0);
                }
                else
                {
                    // Anzahl
                    Count = checked(oRec.get_Item("TaskCycleCount").lValue + 1);
                }
                // Success is set before the switch so that the unsupported modes below can clear
                // it again.
                _bSuccess = true;
                switch (lTaskCycle)
                {
                    case 1:
                        // Day mode 0 means "every n days". Any other mode is supported only with a
                        // count of 1, which is mapped to a weekly Monday-to-Friday rule.
                        int lDayMode = oRec.get_Item("SeriesDayMode").lValue; // die Tage einer Woche täglich / alle xx 'Arbeitstage' 
                        int lDayCount = oRec.get_Item("SeriesDayCount").lValue; // xx Tage
                        if (lDayMode == 0)
                        {
                            Frequency = VCalendarHelper.wfFrequencyType.DAILY;
                            // Jeden xxx-ten Tag
                            Interval = lDayCount;
                            // Clamps the step so that a stored 0 or a negative count still means
                            // every day.
                            if (Interval < 1) Interval = 1;
                        }
                        else
                        {
                            if (lDayCount == 1)
                            {
                                Frequency = VCalendarHelper.wfFrequencyType.WEEKLY;
                                // Arbeitstage
                                Interval = 1;
                                // A fresh list replaces whatever ByDay held, so the five workdays
                                // are its only content; this is the shape that bAllWorkDays
                                // recognises.
                                ByDay = new List<WeekDay>();
                                ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.MO));
                                ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.TU));
                                ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.WE));
                                ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.TH));
                                ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.FR));
                            }
                            else
                            {
                                _bSuccess = false;
                            }
                        }
                        break;
                    case 2:
                    case 3:
                        // Jede Woche am xxx
                        Interval = oRec.get_Item("SeriesWeekCount").lValue;
                        Frequency = VCalendarHelper.wfFrequencyType.WEEKLY;
                        ByDay = new List<WeekDay>();
                        // Each of the seven boolean columns adds its weekday, in Monday-to-Sunday
                        // order.
                        if (oRec.get_Item("Monday").bValue) ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.MO));
                        if (oRec.get_Item("Tuesday").bValue) ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.TU));
                        if (oRec.get_Item("Wednesday").bValue) ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.WE));
                        if (oRec.get_Item("Thursday").bValue) ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.TH));
                        if (oRec.get_Item("Friday").bValue) ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.FR));
                        if (oRec.get_Item("Saturday").bValue) ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.SA));
                        if (oRec.get_Item("Sunday").bValue) ByDay.Add(new WeekDay(VCalendarHelper.wfWeekday.SU));
                        break;
                    case 4:
                    case 5:
                    case 7:
                    case 8:
                        // Jeden xxx-ten Monat am ...
                        Interval = oRec.get_Item("SeriesMonthCount").lValue;
                        Frequency = VCalendarHelper.wfFrequencyType.MONTHLY;
                        // Mode 1 is a fixed day of the month, for example 15. Mode 2 is an nth
                        // weekday, with the week number in BySetPosition and the stored weekday
                        // number cast directly to wfWeekday. Any other mode clears bSuccess.
                        switch (oRec.get_Item("SeriesMonthMode").lValue)
                        {
                            case 1:
                                int lMonthDayCount = oRec.get_Item("SeriesMonthDayCount").lValue;
                                ByMonthDay.Add(lMonthDayCount);
                                break;
                            case 2:
                                int lweekID = oRec.get_Item("SeriesMonthWeekID").lValue;
                                int lWeekdayID = oRec.get_Item("SeriesMonthDayID").lValue;
                                BySetPosition.Add(lweekID);
                                ByDay.Add(new WeekDay((VCalendarHelper.wfWeekday)lWeekdayID));
                                break;
                            default:
                                _bSuccess = false;
                                break;
                        }
                        break;
                    case 6:
                        // Jedes xxx-te Jahr am ...
                        Frequency = VCalendarHelper.wfFrequencyType.YEARLY;
                        Interval = oRec.get_Item("SeriesYearCount").lValue;
                        // Mode 1 stores a day number and a month. ToString writes that day number
                        // as BYMONTHDAY, so it is read as a day within the month. Mode 2 stores
                        // week position, weekday and month, as in the monthly case. Any other mode
                        // clears bSuccess.
                        switch (oRec.get_Item("SeriesYearMode").lValue)
                        {
                            case 1:
                                int lYearDayCount = oRec.get_Item("SeriesYearDayCount").lValue;
                                ByYearDay.Add(lYearDayCount);
                                int lMonthID = oRec.get_Item("SeriesYearMonthID").lValue;
                                ByMonth.Add(lMonthID);
                                break;
                            case 2:
                                int lweekID = oRec.get_Item("SeriesYearWeekID").lValue;
                                BySetPosition.Add(lweekID);
                                int lWeekdayID = oRec.get_Item("SeriesYearDayID").lValue;
                                ByDay.Add(new WeekDay((VCalendarHelper.wfWeekday)lWeekdayID));
                                int lMonthIDb = oRec.get_Item("SeriesYearMonthID").lValue;
                                ByMonth.Add(lMonthIDb);
                                break;
                            default:
                                _bSuccess = false;
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Parses a rule such as "FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE". FREQ may appear anywhere in
        /// the text and in any casing, and everything after it up to the end of the line is split
        /// into key=value parts. With that example, Frequency becomes WEEKLY, Interval 2 and ByDay
        /// MO and WE.
        /// </summary>
        public RecurrencePattern(ClientInfo oClientInfo, string sContent, CalendarDate oStart, CalendarDate oEnd)
        {
            mbAllWorkDays = default(bool?);
            BySecond = new List<int>();
            ByMinute = new List<int>();
            ByHour = new List<int>();
            ByDay = new List<WeekDay>();
            ByDays = new List<string>();
            ByMonthDay = new List<int>();
            ByYearDay = new List<int>();
            ByWeekNo = new List<int>();
            ByMonth = new List<int>();
            BySetPosition = new List<int>();

            Match oPatternMatch = Regex.Match(sContent, @"(?ix)FREQ=(SECONDLY|MINUTELY|HOURLY|DAILY|WEEKLY|MONTHLY|YEARLY);?(.*)");
            if (oPatternMatch.Success)
            {
                this.oStart = oStart;
                this.oEnd = oEnd;
                this.oClientInfo = oClientInfo;

                string recurrencePatternMatch = oPatternMatch.Groups[1].Value;
                // ignoreCase is needed because the regex accepts any casing, for example "weekly".
                Enum.TryParse(recurrencePatternMatch, true, out VCalendarHelper.wfFrequencyType pattern);
                Frequency = pattern;
                if (oPatternMatch.Groups[2].Success && oPatternMatch.Groups[2].Length > 0)
                {
                    // Each ';' segment is split on '=' and only the first two pieces are used. A
                    // segment without '=' gets an empty value. An empty segment, such as one after
                    // a trailing ';', produces an empty key that matches no branch and is ignored.
                    string[] iCalSegments = oPatternMatch.Groups[2].Value.Split(';');
                    string[] segments = iCalSegments;
                    for (int i = 0; i < segments.Length; i = checked(i + 1))
                    {
                        string iCalSegment = segments[i];
                        string[] iCalParts = iCalSegment.Split('=');
                        string key = iCalParts[0].Trim();
                        string value;
                        if (iCalParts.Length > 1)
                            value = iCalParts[1].Trim();
                        else
                        {
                            value = string.Empty;
                        }
                        // Keys that match none of the branches below, including unknown ones, are
                        // skipped without error.
                        string keyUpper = key.ToUpper();
                        if (!(keyUpper == "UNTIL"))
                        {
                            if (!(keyUpper == "COUNT"))
                            {
                                if (!(keyUpper == "INTERVAL"))
                                {
                                    if (!(keyUpper == "BYSECOND"))
                                    {
                                        if (!(keyUpper == "BYMINUTE"))
                                        {
                                            if (!(keyUpper == "BYHOUR"))
                                            {
                                                if (!(keyUpper == "BYDAY"))
                                                {
                                                    if (!(keyUpper == "BYMONTHDAY"))
                                                    {
                                                        if (!(keyUpper == "BYYEARDAY"))
                                                        {
                                                            if (!(keyUpper == "BYWEEKNO"))
                                                            {
                                                                if (!(keyUpper == "BYMONTH"))
                                                                {
                                                                    if (!(keyUpper == "BYSETPOS"))
                                                                    {
                                                                        if (keyUpper == "WKST")
                                                                        {
                                                                            FirstDayOfWeek = VCalendarHelper.mlGetDayOfWeek(value);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        VCalendarHelper.mAddIntegerValues(BySetPosition, value);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    VCalendarHelper.mAddIntegerValues(ByMonth, value);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                VCalendarHelper.mAddIntegerValues(ByWeekNo, value);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            VCalendarHelper.mAddIntegerValues(ByYearDay, value);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        VCalendarHelper.mAddIntegerValues(ByMonthDay, value);
                                                    }
                                                }
                                                else
                                                {
                                                    // Each comma-separated token is handed to the
                                                    // WeekDay string constructor and appended in the
                                                    // given order.
                                                    string[] byDay = value.Split(',');
                                                    string[] days = byDay;
                                                    for (int j = 0; j < days.Length; j = checked(j + 1))
                                                    {
                                                        string byDayString = days[j];
                                                        ByDay.Add(new WeekDay(byDayString));
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                VCalendarHelper.mAddIntegerValues(ByHour, value);
                                            }
                                        }
                                        else
                                        {
                                            VCalendarHelper.mAddIntegerValues(ByMinute, value);
                                        }
                                    }
                                    else
                                    {
                                        VCalendarHelper.mAddIntegerValues(BySecond, value);
                                    }
                                }
                                else
                                {
                                    // Convert.ToInt32 throws out of the constructor for an empty
                                    // or non-numeric value, for example "INTERVAL=".
                                    Interval = Convert.ToInt32(value);
                                }
                            }
                            else
                            {
                                Count = Convert.ToInt32(value);
                            }
                        }
                        else
                        {
                            // iCalendar form (20260320T000000Z, 20260320T000000, 20260320); a date alone ends with that day
                            DateTime.TryParseExact(value, new[] { "yyyyMMdd\\THHmmss\\Z", "yyyyMMdd\\THHmmss", "yyyyMMdd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out mdtUntil);
                            // An eight-character value is a bare date, so it is widened to the
                            // last second of that day. When no format matches, TryParseExact
                            // leaves MinValue, which means "no end". The \Z in the format is a
                            // literal, so the parsed value has Kind Unspecified rather than UTC.
                            if (value.Length == 8 && mdtUntil > DateTime.MinValue) mdtUntil = mdtUntil.AddDays(1.0).AddSeconds(-1.0);
                        }
                    }
                    // The match starts at FREQ, so any prefix before it is not kept. TrimEnd with
                    // an empty array strips trailing whitespace.
                    msValue = oPatternMatch.Value.TrimEnd(new char[0]);
                    _bSuccess = true;
                }
            }
        }

        public DateTime InitialDate
        {
            get
            {
                // Start of the first occurrence; this throws when oStart was left null.
                return oStart.dtDate;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                // Length of every occurrence, for example 09:00 to 10:30 gives 1.5 hours;
                // RulePeriods attaches it to each rule date.
                return oEnd.dtDate - InitialDate;
            }
        }

        public RecurrencePatternEvaluator Evaluator
        {
            get
            {
                // One evaluator per pattern, built with this instance, so the evaluator reads this
                // object's fields when it runs.
                if (mEvaluator == null) mEvaluator = new RecurrencePatternEvaluator(this);
                return mEvaluator;
            }
        }

        private RecurrencePatternEvaluator mEvaluator;

        public List<Period> Periods
        {
            get
            {
                // Evaluated once; later changes to the rule do not change the cached list.
                if (mPeriods == null) mPeriods = Evaluator.Evaluate();
                return mPeriods;
            }
        }

        private List<Period> mPeriods;

        public List<Period> RulePeriods
        {
            get
            {
                // Builds one Period per rule date with the shared Duration. A period equal to one
                // already in the list, by Period's equality, is skipped, so repeated dates give
                // one entry. The Contains check makes the loop quadratic in the number of dates.
                if (mRulePeriods == null)
                {
                    List<Period> periodList = new List<Period>();
                    List<DateTime> dateList = RuleDates;
                    foreach (DateTime date in dateList)
                    {
                        Period period = new Period(date, Duration);
                        if (!periodList.Contains(period)) periodList.Add(period);
                    }
                    mRulePeriods = periodList;
                }
                return mRulePeriods;
            }
        }

        private List<Period> mRulePeriods;

        public List<DateTime> RuleDates
        {
            get
            {
                if (mRuleDates == null)
                {
                    // The pattern must be processed before its rule dates are read, so these two
                    // calls must stay in this order.
                    Evaluator.mProcessRecurrencePattern();
                    mRuleDates = Evaluator.mGetRuleDates();
                }
                return mRuleDates;
            }
        }

        private List<DateTime> mRuleDates;

        /// <summary>
        /// Declared with new, so this hides object.ToString; a call through an object-typed
        /// reference gets the default text instead. A parsed pattern returns its source text.
        /// Otherwise the text is rebuilt, for example DAILY with Interval 2 and Count 5 gives
        /// "FREQ=DAILY;INTERVAL=2;COUNT=5".
        /// </summary>
        public new string ToString()
        {
            if (!string.IsNullOrEmpty(msValue)) return msValue;
            var dtFormat = "yyyyMMdd\\THHmmss\\Z";
            var sb = new StringBuilder("FREQ=" + Frequency.ToString());

            if (Interval > 0)
            {
                sb.Append(";");
                sb.Append("INTERVAL=");
                sb.Append(Interval);
            }
            // UNTIL takes precedence over COUNT, and only one of them is written. The value is
            // formatted with a literal Z and no conversion to UTC.
            if (DateTime.Compare(dtUntil, DateTime.MinValue) > 0)
            {
                sb.Append(";");
                sb.Append("UNTIL=");
                sb.Append(dtUntil.ToString(dtFormat));
            }
            else if (Count > 0)
            {
                sb.Append(";");
                sb.Append("COUNT=");
                sb.Append(Count);
            }
            switch (Frequency)
            {
                case VCalendarHelper.wfFrequencyType.DAILY:
                    break;
                case VCalendarHelper.wfFrequencyType.WEEKLY:
                    if (ByDay is object && ByDay.Count > 0)
                    {
                        sb.Append(";");
                        sb.Append("BYDAY=");
                        foreach (var day in ByDay)
                        {
                            sb.Append(day.DayOfWeek.ToString());
                            sb.Append(",");
                        }
                        // Remove last character.
                        sb.Remove(checked(sb.Length - 1), 1);
                    }
                    break;
                case VCalendarHelper.wfFrequencyType.MONTHLY:
                    // Only the first entries are written. A month day is preferred over the
                    // weekday-plus-position form.
                    if (ByMonthDay.Count > 0)
                    {
                        sb.Append(";");
                        sb.Append("BYMONTHDAY=");
                        sb.Append(ByMonthDay[0]);
                    }
                    else if (ByDay.Count > 0 && BySetPosition.Count > 0)
                    {
                        sb.Append(";");
                        sb.Append("BYDAY=");
                        sb.Append(ByDay[0].DayOfWeek.ToString());
                        sb.Append(";");
                        sb.Append("BYSETPOS=");
                        sb.Append(BySetPosition[0]);
                    }
                    break;
                case VCalendarHelper.wfFrequencyType.YEARLY:
                    // Nothing is written for a yearly rule without a month. The set-position form
                    // is preferred; otherwise the ByYearDay value is written as BYMONTHDAY
                    // together with the month.
                    if (ByMonth.Count > 0)
                    {
                        if (ByDay.Count > 0 && BySetPosition.Count > 0)
                        {
                            sb.Append(";");
                            sb.Append("BYDAY=");
                            sb.Append(ByDay[0].DayOfWeek.ToString());
                            sb.Append(";");
                            sb.Append("BYMONTH=");
                            sb.Append(ByMonth[0]);
                            sb.Append(";");
                            sb.Append("BYSETPOS=");
                            sb.Append(BySetPosition[0]);
                        }
                        else if (ByYearDay.Count > 0)
                        {
                            sb.Append(";");
                            sb.Append("BYMONTHDAY=");
                            sb.Append(ByYearDay[0]);
                            sb.Append(";");
                            sb.Append("BYMONTH=");
                            sb.Append(ByMonth[0]);
                        }
                    }
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// German sentence describing the rule, built once and cached in msDescription. A frequency
        /// phrase is followed by either a start-date form or a date-range form, depending on
        /// dtSeriesEndDate. A yearly rule without a set position, weekday and month adds no
        /// frequency phrase, so the sentence goes straight to the date part.
        /// </summary>
        public string Description
        {
            get
            {
                if (msDescription == null)
                {
                    var sb = new StringBuilder();
                    sb.Append("Dieser Termin steht ");
                    switch (Frequency)
                    {
                        case VCalendarHelper.wfFrequencyType.DAILY:
                            sb.Append("jeden ");
                            // The ordinal appears only for a step above 1, for example Interval 3
                            // gives "jeden 3. ".
                            if (Interval > 1) sb.Append(Conversions.ToString(Interval) + ". ");
                            sb.Append(" Tag an, ");
                            break;
                        case VCalendarHelper.wfFrequencyType.WEEKLY:
                            if (bAllWorkDays) sb.Append("jeden Arbeitstag an, ");
                            else
                            {
                                sb.Append(@"jede Woche am ");
                                sb.Append(sDays);
                                sb.Append(" an, ");
                            }
                            break;
                        case VCalendarHelper.wfFrequencyType.MONTHLY:
                            sb.Append("jeden ");
                            if (Interval > 1) sb.Append(Conversions.ToString(Interval) + ". ");
                            sb.Append(@"Monat ");
                            if (ByMonthDay.Count > 0) sb.Append(" am " + Conversions.ToString(ByMonthDay[0]) + @". ");
                            // Only the first position and weekday are used. Positions 1 to 5 and
                            // -5 to -1 map to ordinal words, for example 2 gives "zweiten" and -1
                            // gives "letzten". Any other value adds no ordinal.
                            if (BySetPosition.Count > 0 && ByDay.Count > 0)
                            {
                                int lWeek = BySetPosition[0];
                                sb.Append("am ");
                                switch (lWeek)
                                {
                                    case -5:
                                    case 1:
                                        sb.Append("ersten ");
                                        break;
                                    case -4:
                                    case 2:
                                        sb.Append("zweiten ");
                                        break;
                                    case -3:
                                    case 3:
                                        sb.Append("dritten ");
                                        break;
                                    case -2:
                                    case 4:
                                        sb.Append("vierten ");
                                        break;
                                    case -1:
                                    case 5:
                                        sb.Append("letzten ");
                                        break;
                                }
                                // The weekday wording comes from WeekDay's own ToString.
                                sb.Append(ByDay[0].ToString());
                                sb.Append(" ");
                            }
                            sb.Append("an, ");
                            break;
                        case VCalendarHelper.wfFrequencyType.YEARLY:
                            if (BySetPosition.Count > 0 && ByDay.Count > 0 && ByMonth.Count > 0)
                            {
                                sb.Append("am ");
                                int iWerk = BySetPosition[0];
                                switch (iWerk)
                                {
                                    case -5:
                                    case 1:
                                        sb.Append("ersten ");
                                        break;
                                    case -4:
                                    case 2:
                                        sb.Append("zweiten ");
                                        break;
                                    case -3:
                                    case 3:
                                        sb.Append("dritten ");
                                        break;
                                    case -2:
                                    case 4:
                                        sb.Append("vierten ");
                                        break;
                                    case -1:
                                    case 5:
                                        sb.Append("letzten ");
                                        break;
                                }
                                sb.Append(ByDay[0].ToString() + " im ");
                                int iMonth = ByMonth[0];
                                // Negative months -12 to -1 map to the same names as 1 to 12, for
                                // example -1 gives "Dezember" and 3 gives "März". Any other value
                                // adds no month.
                                switch (iMonth)
                                {
                                    case -12:
                                    case 1:
                                        sb.Append("Januar ");
                                        break;
                                    case -11:
                                    case 2:
                                        sb.Append("Februar ");
                                        break;
                                    case -10:
                                    case 3:
                                        sb.Append("März ");
                                        break;
                                    case -9:
                                    case 4:
                                        sb.Append("April ");
                                        break;
                                    case -8:
                                    case 5:
                                        sb.Append("Mai ");
                                        break;
                                    case -7:
                                    case 6:
                                        sb.Append("Juni ");
                                        break;
                                    case -6:
                                    case 7:
                                        sb.Append("Juli ");
                                        break;
                                    case -5:
                                    case 8:
                                        sb.Append("August ");
                                        break;
                                    case -4:
                                    case 9:
                                        sb.Append("September ");
                                        break;
                                    case -3:
                                    case 10:
                                        sb.Append("Oktober ");
                                        break;
                                    case -2:
                                    case 11:
                                        sb.Append("November ");
                                        break;
                                    case -1:
                                    case 12:
                                        sb.Append("Dezember ");
                                        break;
                                }
                                sb.Append("an, ");
                            }
                            break;
                    }
                    // Reading dtSeriesEndDate here can trigger a full period evaluation when no
                    // until date or daily count applies.
                    if (DateTime.Compare(dtSeriesEndDate, DateTime.MinValue) == 0)
                    {
                        sb.Append("beginnend am ");
                        sb.Append(oStart.ToShortDateString() + " von ");
                        sb.Append(oStart.ToShortTimeString() + " bis " + oEnd.ToShortTimeString());
                    }
                    else
                    {
                        // ToLocalTime treats an Unspecified value as UTC. The converted value is
                        // written back to the cache, so it has Kind Local afterwards and is not
                        // shifted a second time.
                        if (dtSeriesEndDate.Kind != DateTimeKind.Local) mdtSeriesEndDate = dtSeriesEndDate.ToLocalTime();
                        sb.Append("im Zeitraum vom ");
                        sb.Append(oStart.ToShortDateString() + " bis " + dtSeriesEndDate.ToShortDateString());
                        sb.Append(" von ");
                        sb.Append(oStart.ToShortTimeString() + " bis " + oEnd.ToShortTimeString());
                    }
                    msDescription = sb.ToString();
                }
                return msDescription;
            }
        }

        /// <summary>
        /// Null until Description is first read; because it is cached, rule changes made afterwards
        /// do not show in the text.
        /// </summary>
        private string msDescription;
    }
}
