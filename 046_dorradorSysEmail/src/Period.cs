using System;

namespace dorrador.Sys.Email
{
    /// <summary>
    /// Zeitraum eines Termins; gleich sind zwei Perioden mit gleichem Beginn und Ende.
    /// </summary>
    public class Period
    {
        public Period(DateTime dtStart, TimeSpan oDuration) : this(dtStart, dtStart + oDuration) { }

        public Period(DateTime dtStart, DateTime dtEnd)
        {
            this.dtStart = dtStart;
            this.dtEnd = dtEnd;
        }

        public DateTime dtStart { get; }
        public DateTime dtEnd { get; }

        public override bool Equals(object obj) => obj is Period o && o.dtStart == dtStart && o.dtEnd == dtEnd;

        public override int GetHashCode() => dtStart.GetHashCode() ^ dtEnd.GetHashCode();
    }
}
