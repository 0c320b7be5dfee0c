/*
 * Parses VTIMEZONE text into a TZID plus its STANDARD and DAYLIGHT parts, each holding
 * TZOFFSETFROM and TZOFFSETTO as TimeSpans. VTimezone splits the text at carriage returns,
 * collects the lines of each block and passes them to the matching constructor.
 * VCalendarEvent.mGetCalendarDate then subtracts OffsetTo to reach UTC.
 */
using System;
using System.Text;

namespace dorrador.Sys.Email
{
	public class VTimezoneStandard
	{
		public TimeSpan OffsetFrom;
		public TimeSpan OffsetTo;
		public RecurrencePattern Rule;

		public VTimezoneStandard(string sContent)
		{
			if (sContent == null)
				sContent = string.Empty;

			string tzOffsetFrom = VCalendarHelper.msGetText(sContent, "TZOFFSETFROM");
			string tzOffsetTo = VCalendarHelper.msGetText(sContent, "TZOFFSETTO");

			OffsetFrom = moParseOffset(tzOffsetFrom);
			OffsetTo = moParseOffset(tzOffsetTo);
		}

		private TimeSpan moParseOffset(string sValue)
		{
			string[] formats =
			{
				@"\+hhmm",
				@"\-hhmm",
				@"hhmm"
			};

			TimeSpan offset = default(TimeSpan);

			// +0100 parses as 01:00; -0500 parses as 05:00 and is then negated to -05:00, because
			// the format reads the sign only as a literal.
			if (TimeSpan.TryParseExact(sValue, formats, System.Globalization.CultureInfo.InvariantCulture, out offset))
				if (sValue.StartsWith("-"))
					offset = new TimeSpan(0 - offset.Hours, 0 - offset.Minutes, 0);

			return offset;
		}
	}

	public class VTimezoneDaylight : VTimezoneStandard
	{

		public VTimezoneDaylight(string sContent) : base(sContent)
		{
		}
	}

	public class VTimezone
	{
		private string msTZID;
		public string TZID
		{
			get
			{
				return msTZID;
			}
			set
			{
				msTZID = value;
			}
		}

		public VTimezoneDaylight TimezoneDaylight;
		public VTimezoneStandard TimezoneStandard;

		public VTimezone(string sContent)
		{
			if (sContent == null)
				sContent = string.Empty;

			msTZID = VCalendarHelper.msGetText(sContent, "TZID");
			string[] asData = sContent.Split('\r');
			// The cast holds because oGetVTimezone builds a VTimezoneDaylight for the DAYLIGHT
			// type; either part is null when its block is absent.
			TimezoneDaylight = (VTimezoneDaylight)this.oGetVTimezone(asData, VCalendarHelper.wfTimezoneType.DAYLIGHT);
			TimezoneStandard = this.oGetVTimezone(asData, VCalendarHelper.wfTimezoneType.STANDARD);
		}

		private VTimezoneStandard oGetVTimezone(string[] asData, VCalendarHelper.wfTimezoneType wfTimezoneType)
		{
			string sBeginElement = "BEGIN:" + wfTimezoneType.ToString();
			string sEndElement = "END:" + wfTimezoneType.ToString();
			StringBuilder sb = null;

			for (int i = 0; i <= asData.Length - 1; i++)
			{
				string sValue = asData[i].Trim();

				// A BEGIN line starts a fresh buffer and drops any unfinished block; lines are
				// kept only while a buffer exists, and the first matching END returns the parsed
				// part.
				if (string.Equals(sValue, sBeginElement, StringComparison.CurrentCultureIgnoreCase))
					sb = new StringBuilder();

				if (sb != null)
					sb.AppendLine(sValue);

				if (string.Equals(sValue, sEndElement, StringComparison.CurrentCultureIgnoreCase) && sb != null)
				{
					switch (wfTimezoneType)
					{
						case VCalendarHelper.wfTimezoneType.DAYLIGHT:
							{
								return new VTimezoneDaylight(sb.ToString());
							}

						default:
							{
								return new VTimezoneStandard(sb.ToString());
							}
					}
				}
			}

			return null;
		}
	}
}
