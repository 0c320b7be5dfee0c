/*
 * Holds a weekday code with an optional numeric offset in front, such as "MO" or "2MO". The string
 * constructor splits the text into the offset and a two-letter day code parsed against wfWeekday,
 * while the enum constructor fixes the offset at 1. Equality, hashing and the German display name
 * all build on these two values.
 */
using System;
using Microsoft.VisualBasic;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Email
{
    public class WeekDay
    {
        /// <summary>
        /// Left at the enum's default when parsing fails or the input is shorter than two
        /// characters.
        /// </summary>
        private dorrador.Sys.Email.VCalendarHelper.wfWeekday _DayOfWeek;
        private int _Offset;

        public dorrador.Sys.Email.VCalendarHelper.wfWeekday DayOfWeek
        {
            get { return _DayOfWeek; }
        }

        public int Offset
        {
            get { return _Offset; }
        }

        public WeekDay(string sDay)
        {
            // A null string throws here, and an empty or one-character string leaves both fields
            // at their defaults.
            if (sDay.Length == 2)
            {
                // A bare day code counts as offset 1, the same as the enum constructor.
                _Offset = 1;
                dorrador.Sys.Email.VCalendarHelper.wfWeekday lParsedDay;
                // The result of TryParse is ignored, so an unknown code leaves the default
                // wfWeekday.
                Enum.TryParse(sDay, out lParsedDay);
                _DayOfWeek = lParsedDay;
            }
            else if (sDay.Length > 2)
            {
                // For "-1FR", everything except the last two characters ("-1") goes to glCInt as
                // the offset, and "FR" is parsed as the day.
                _Offset = DataTypeFunctions.glCInt(Strings.Left(sDay, checked(sDay.Length - 2)));
                dorrador.Sys.Email.VCalendarHelper.wfWeekday lParsedDay;
                Enum.TryParse(Strings.Right(sDay, 2), out lParsedDay);
                _DayOfWeek = lParsedDay;
            }
        }

        public WeekDay(dorrador.Sys.Email.VCalendarHelper.wfWeekday lDayOfWeek)
        {
            _Offset = 1;
            _DayOfWeek = lDayOfWeek;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            var lObj = (dorrador.Sys.Email.WeekDay)obj;
            if (lObj.Offset != Offset) return false;
            if (lObj.DayOfWeek != DayOfWeek) return false;
            return true;
        }

        /// <summary>
        /// Combines exactly the two fields Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Offset ^ ((int)DayOfWeek);
        }

        public string ToString()
        {
            switch (DayOfWeek)
            {
                case VCalendarHelper.wfWeekday.MO:
                    return "Montag";

                case VCalendarHelper.wfWeekday.TU:
                    return "Dienstag";

                case VCalendarHelper.wfWeekday.WE:
                    return "Mittwoch";

                case VCalendarHelper.wfWeekday.TH:
                    return "Donnerstag";

                case VCalendarHelper.wfWeekday.FR:
                    return "Freitag";

                case VCalendarHelper.wfWeekday.SA:
                    return "Samstag";

                case VCalendarHelper.wfWeekday.SU:
                    return "Sonntag";

                // Reached for any wfWeekday value other than the seven listed codes.
                default:
                    return string.Empty;
            }
        }
    }
}
