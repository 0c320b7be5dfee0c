/*
 * Turns the text of one VEVENT, and optionally its VALARM, into an object model. The parsing
 * constructor pulls each property out through VCalendarHelper.msGetText or its own regexes and
 * builds the Attendee lists. It converts DTSTART, DTEND and DTSTAMP into CalendarDate values in
 * UTC. Time conversion tries the system time zone named by TZID first, then the VTimezone objects
 * the caller passes in, keyed by TZID. Several getters fill in a default on first read and keep
 * it, so that read fixes the UID, the stamp and an alarm's reminder time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.Extensions;

namespace dorrador.Sys.Email
{
	public class Organizer
	{
		private string sFullName;
		public string FullName
		{
			get
			{
				// An empty name falls back to the email and is stored, so a later change to Email
				// does not change a name already filled this way.
				if (string.IsNullOrEmpty(sFullName))
					sFullName = sEmail;

				return sFullName;
			}
			set
			{
				if (value == null)
					sFullName = string.Empty;
				else
				{
					// Only leading and trailing double quotes are stripped, so "Sales Team" in
					// quotes becomes Sales Team.
					sFullName = value.Trim('"');
				}
			}
		}

		private string sEmail;
		public string Email
		{
			get
			{
				return sEmail;
			}
			set
			{
				if (value == null)
					sEmail = string.Empty;
				else
				{
					// A value starting with mailto:, in any letter case, loses those seven
					// characters; other values are kept as given.
					if (value.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
						value = value.Remove(0, 7);

					sEmail = value;
				}
			}
		}
	}

	public class VCalendarEvent : ICloneable
	{
		/// <summary>
		/// IgnorePatternWhitespace lets the patterns below hold spaces between their parts without
		/// those spaces having to appear in the input.
		/// </summary>
		private RegexOptions mOptions = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace;
		/// <summary>
		/// Passed to every exact date parse, so the result does not depend on the current thread
		/// culture.
		/// </summary>
		private CultureInfo mCultureInfo = CultureInfo.CreateSpecificCulture("de-DE");

		private const string msDateFormatLocal = "yyyyMMdd";
		/// <summary>
		/// The backslashes make T and Z literal: eight date digits, T and six time digits, with a
		/// trailing Z in the universal form.
		/// </summary>
		private const string msDateTimeFormatLocal = "yyyyMMdd\\THHmmss";
		private const string msDateTimeFormatUniversal = "yyyyMMdd\\THHmmss\\Z";
		private string msDescription;
		private string msUID;
		private CalendarDate mdtDateStamp;
		private string msClassification;
		private string _Summary;
		private string _Location;
		private CalendarDate _DateStart;
		private CalendarDate _DateEnd;
		private int _Priority;
		/// <summary>
		/// The content never sets this, so it stays -1 unless a caller assigns it.
		/// </summary>
		private int _Sequence = -1;
		private ClientInfo moClientInfo;
		private Dictionary<string, VTimezone> _TimeZones;

		public List<string> Categories;
		public List<Attendee> Attendees;
		public Alarm oAlarm;
		public RecurrencePattern Rule;
		public Organizer Organizer;

		public string Participants
		{
			get
			{
				// Joins the non-empty attendee names with "; " and trims the trailing separator;
				// with no attendees the result is an empty string.
				string sParticipants = string.Empty;

				foreach (Organizer oOrganizer in Attendees)
				{
					if (!string.IsNullOrEmpty(oOrganizer.FullName))
						sParticipants += oOrganizer.FullName + "; ";
				}

				return sParticipants.TrimEnd().TrimEnd(';');
			}
		}

		public string RecurrenceId;

		public string UID
		{
			get
			{
				// A missing UID becomes a new GUID on first read and is then kept, so repeated
				// reads agree.
				if (string.IsNullOrEmpty(msUID))
					msUID = Guid.NewGuid().ToString();

				return msUID;
			}
			set
			{
				msUID = value;
			}
		}

		public bool gbIsAttendee(string sEmail)
		{
			foreach (Attendee i in Attendees)
			{
				// Compares ignoring case; Attendee.Email has mailto: already stripped, so sEmail
				// should be a bare address.
				if (string.Equals(sEmail, i.Email, StringComparison.CurrentCultureIgnoreCase))
					return true;
			}

			return false;
		}

		public Dictionary<string, VTimezone> TimeZones
		{
			get => _TimeZones;
		}

		public string Summary
		{
			get => _Summary;
			set => _Summary = value;
		}

		public string Description
		{
			get
			{
				if (msDescription == null)
					msDescription = string.Empty;

				return msDescription;
			}
			set
			{
				msDescription = value;
			}
		}

		public string Location
		{
			get => _Location;
			set => _Location = value;
		}

		public CalendarDate DateStart
		{
			get => _DateStart;
			set => _DateStart = value;
		}

		public CalendarDate DateEnd
		{
			get => _DateEnd;
			set => _DateEnd = value;
		}

		public CalendarDate DateStamp
		{
			get
			{
				// A null or unset stamp becomes the current UTC time on first read and is kept;
				// mGetCalendarDate yields DateTime.MinValue when DTSTAMP is absent, which this
				// check catches.
				if (mdtDateStamp == null || mdtDateStamp.dtDate.CompareTo(DateTime.MinValue) == 0)
					mdtDateStamp = new CalendarDate(DateTime.Now.ToUniversalTime());

				return mdtDateStamp;
			}
			set
			{
				mdtDateStamp = value;
			}
		}

		public string AppointmentDate
		{
			get
			{
				// CalendarDate.ToString gives an empty string for an unset date, so a missing end
				// leaves text ending in " - ".
				return DateStart.ToString() + " - " + DateEnd.ToString();
			}
		}

		public int Priority
		{
			get => _Priority;
			set => _Priority = value;
		}

		public string Classification
		{
			get
			{
				// An empty or missing CLASS reads as PUBLIC, and that value is stored.
				if (string.IsNullOrEmpty(msClassification))
					msClassification = "PUBLIC";

				return msClassification;
			}
			set
			{
				msClassification = value;
			}
		}

		public int Sequence
		{
			get => _Sequence;
			set => _Sequence = value;
		}

		public DateTime LastModified
		{
			get
			{
				// Not stored: every read returns the current UTC time.
				return DateTime.UtcNow;
			}
		}

		public VCalendarEvent(ClientInfo oClientInfo)
		{
			moClientInfo = oClientInfo;

			Organizer = new Organizer();
			Attendees = new List<Attendee>();
		}

		/// <summary>
		/// DateStart and DateEnd must be parsed before the recurrence rule and the alarm, which are
		/// built from them.
		/// </summary>
		public VCalendarEvent(ClientInfo oClientInfo, string sContent, string sContentAlarm, Dictionary<string, VTimezone> oTimezones) : this(oClientInfo)
		{
			if (sContent == null)
				sContent = string.Empty;

			string sTZID = null;

			msUID = VCalendarHelper.msGetText(sContent, "UID");
			msDescription = VCalendarHelper.msGetText(sContent, "DESCRIPTION", "LANGUAGE", ref sTZID);
			// Removes a trailing escaped line break, the two characters backslash and n.
			if (msDescription.EndsWith("\\n"))
				msDescription = msDescription.Substring(0, msDescription.Length - 2);
			Summary = VCalendarHelper.msGetText(sContent, "SUMMARY", "LANGUAGE", ref sTZID);
			Attendees = mGetAttendees(sContent);
			Location = VCalendarHelper.msGetText(sContent, "LOCATION", "LANGUAGE", ref sTZID);
			DateStart = mGetCalendarDate(sContent, "DTSTART", oTimezones);
			DateEnd = mGetCalendarDate(sContent, "DTEND", oTimezones);
			mdtDateStamp = mGetCalendarDate(sContent, "DTSTAMP", oTimezones);
			int iTempPrio = Priority;
			string sTempPrio = VCalendarHelper.msGetText(sContent, "PRIORITY");
			// int.TryParse writes 0 when PRIORITY is missing or not a number, so Priority then
			// ends as 0.
			_ = int.TryParse(sTempPrio, out iTempPrio);
			Priority = iTempPrio;
			msClassification = VCalendarHelper.msGetText(sContent, "CLASS");
			// The current name, still null here, goes in by reference together with the parameter
			// name CN; the value left in it becomes the organizer's name, and the return value
			// becomes the address.
			string sOrganizerName = Organizer.FullName;
			string sOrganizerEmail = VCalendarHelper.msGetText(sContent, "ORGANIZER", "CN", ref sOrganizerName);
			Organizer.FullName = sOrganizerName;
			Organizer.Email = sOrganizerEmail;
			// A rule that throws is logged and dropped instead of aborting the event; a rule whose
			// bSuccess is false is dropped too, so Rule is either a successful pattern or null.
			try
			{
				Rule = new RecurrencePattern(oClientInfo, sContent, DateStart, DateEnd);
			}
			catch (Exception ex)
			{
				oClientInfo.LogSysEvent(ex.ToString());
				Rule = null;
			}
			if (Rule != null && !Rule.bSuccess)
				Rule = null;

			if (!string.IsNullOrEmpty(sContentAlarm))
			{
				// The event start is the base that ReminderDate offsets by a relative trigger.
				oAlarm = new Alarm(DateStart.dtDate);
				oAlarm.Attendees = mGetAttendees(sContentAlarm);
				oAlarm.Trigger = VCalendarHelper.msGetText(sContentAlarm, "TRIGGER");
				oAlarm.Action = VCalendarHelper.msGetText(sContentAlarm, "ACTION");
				oAlarm.Description = VCalendarHelper.msGetText(sContentAlarm, "DESCRIPTION");
				oAlarm.Duration = VCalendarHelper.msGetText(sContentAlarm, "DURATION");
				oAlarm.Repeat = VCalendarHelper.msGetText(sContentAlarm, "REPEAT");
				oAlarm.Summary = VCalendarHelper.msGetText(sContentAlarm, "SUMMARY");
			}
		}

		internal List<Attendee> mGetAttendees(string sContent)
		{
			List<Attendee> attendees = new List<Attendee>();
			// Captures CN, RSVP, ROLE and PARTSTAT only when they follow ATTENDEE in that order;
			// other parameters are skipped up to the colon, and the rest of the line becomes the
			// address.
			Regex r = new Regex(@"(?<sElement>(ATTENDEE)) (;CN=(?<CN>([^:;]*)))* (;RSVP=(?<RSVP>([^:;]*)))* (;ROLE=(?<ROLE>([^:;]*)))* (;PARTSTAT=(?<PARTSTAT>([^:;]*)))* ([^:]*)* (:(?<ATTENDEE>[^\n\r]*))", mOptions);

			MatchCollection oMatches = r.Matches(sContent);

			if (oMatches != null)
			{
				foreach (Match oMatch in oMatches)
				{
					if (oMatch.Success)
						if (!oMatch.Value.StartsWith("ATTENDEE-"))
						{
							Attendee oAttendee = new Attendee();
							oAttendee.Email = oMatch.Groups["ATTENDEE"].Value;
							oAttendee.FullName = oMatch.Groups["CN"].Value;
							oAttendee.Role = oMatch.Groups["ROLE"].Value;
							oAttendee.ParticipationStatus = oMatch.Groups["PARTSTAT"].Value;
							string sRSVP = oMatch.Groups["RSVP"].Value;
							bool bRSVP = oAttendee.RSVP;
							// bool.TryParse accepts TRUE or FALSE in any letter case; anything
							// else, including a missing RSVP, gives false.
							_ = bool.TryParse(sRSVP, out bRSVP);
							oAttendee.RSVP = bRSVP;
							attendees.Add(oAttendee);
						}
				}
			}

			return attendees;
		}

		/// <summary>
		/// Returns the named date in UTC where it can. A value ending in Z is UTC; a value without
		/// TZID is read as machine local time; a TZID is resolved as a system zone, then through
		/// oTimezones. With no match at all the result holds DateTime.MinValue, while an empty or
		/// unparseable value is logged and replaced by today's date in UTC.
		/// </summary>
		internal CalendarDate mGetCalendarDate(string sContent, string sName, Dictionary<string, VTimezone> oTimezones)
		{
			DateTime dtResult = default;
			bool bUtc = default;
			string sTZID = null;

			// sName is inserted into the pattern unescaped and also names the value group; VALUE
			// and TZID are read only when they come in that order.
			Regex r = new Regex(@"(?<sElement>(" + sName + @")) (;VALUE=(?<sVALUE>([^:]*)))* (;TZID=(?<sTZID>([^:]*)))* ([^:]*)* (:(?<" + sName + @">[^\n\r]*))", mOptions);
			Match oMatch = r.Match(sContent);
			if (oMatch.Success)
			{
				string sValue = oMatch.Groups[sName].Value.Trim();

				if (string.IsNullOrEmpty(sValue))
				{
					moClientInfo.LogSysEvent("mGetCalendarDate: Date not found");
					return new CalendarDate(DateTime.Today.ToUniversalTime());
				}

				string sVALUE = oMatch.Groups["sVALUE"].Value;

				if (!string.IsNullOrEmpty(sVALUE))
				{
					switch (sVALUE.ToUpper())
					{
						case "DATE":
							{
								DateTime.TryParseExact(sValue, msDateFormatLocal, mCultureInfo, DateTimeStyles.None, out dtResult);
								break;
							}

						case "DATE-TIME":
							{
								break;
							}
					}
				}

				// DateTime.MinValue marks a value not yet parsed, so a value already read as
				// VALUE=DATE skips the timed formats.
				if (dtResult.CompareTo(DateTime.MinValue) == 0)
					if (sValue.EndsWith("Z"))
					{
						if (DateTime.TryParseExact(sValue, msDateTimeFormatUniversal, mCultureInfo, DateTimeStyles.None, out dtResult))
							bUtc = true;
					}
					else
					{
						DateTime.TryParseExact(sValue, msDateTimeFormatLocal, mCultureInfo, DateTimeStyles.None, out dtResult);
					}

				if (dtResult.CompareTo(DateTime.MinValue) == 0)
				{
					moClientInfo.LogSysEvent(string.Format("Format error '{0}'", sValue));
					return new CalendarDate(DateTime.Today.ToUniversalTime());
				}

				// A date-only value also reaches here and is converted as midnight, either local
				// or in its TZID.
				if (!bUtc)
				{
					sTZID = oMatch.Groups["sTZID"].Value;
					if (string.IsNullOrEmpty(sTZID))
					{
						// With no TZID, the Unspecified time is treated as the machine's local
						// time when converted.
						dtResult = dtResult.ToUniversalTime();
						bUtc = true;
					}
					else
					{
						sTZID = sTZID.Trim('"');
						try
						{
							// FindSystemTimeZoneById throws for an id unknown on this machine,
							// which sends control to the VTimezone fallback below.
							System.TimeZoneInfo oTimeZone = System.TimeZoneInfo.FindSystemTimeZoneById(sTZID);

							dtResult = System.TimeZoneInfo.ConvertTimeToUtc(dtResult, oTimeZone);
							bUtc = true;
						}
						catch (Exception ex)
						{
							VTimezone oVTimezone = null;

							// Fallback order: the exact TZID key, else the only definition
							// present, else the first entry whose TZID shares a prefix of at most
							// 49 characters, ignoring case; a 60-character id is cut to 49 and
							// compared with each entry's first 49.
							if (oTimezones.ContainsKey(sTZID))
								oVTimezone = oTimezones[sTZID];
							else if (oTimezones.Count == 1)
								oVTimezone = oTimezones.Values.ElementAtOrDefault(0);
							else
							{
								var iChars = sTZID.Length;
								if (iChars > 49)
									iChars = 49;

								if (iChars > 1)
								{
									sTZID = sTZID.gsLeft(iChars);
									foreach (var oEntry in oTimezones.Values)
									{
										if (oEntry.TZID.Length >= iChars)
											if (string.Equals(oEntry.TZID.gsLeft(iChars), sTZID, StringComparison.CurrentCultureIgnoreCase))
											{
												oVTimezone = oEntry;
												break;
											}
									}
								}
							}

							if (oVTimezone != null)
							{
								// IsDaylightSavingTime judges the time by this machine's local
								// zone and picks which OffsetTo to subtract; with an offset of
								// +01:00, 09:00 becomes 08:00 UTC.
								if (dtResult.IsDaylightSavingTime())
								{
									if (oVTimezone.TimezoneDaylight != null)
									{
										dtResult = dtResult.Subtract(oVTimezone.TimezoneDaylight.OffsetTo);
										bUtc = true;
									}
								}
								else
								{
									if (oVTimezone.TimezoneStandard != null)
									{
										dtResult = dtResult.Subtract(oVTimezone.TimezoneStandard.OffsetTo);
										bUtc = true;
									}
								}

								// If the chosen DAYLIGHT or STANDARD part is missing, the time is
								// converted as machine local time instead.
								if (!bUtc)
									dtResult = System.TimeZoneInfo.ConvertTimeToUtc(dtResult);

							}
							else
							{
								moClientInfo.LogSysEvent(string.Format("TimeZone '{0}' not found", sTZID));
							}
						}
					}
				}
			}

			// sTZID is null or empty when no TZID applied, and may be the shortened id left by the
			// prefix search.
			return new CalendarDate(dtResult, sTZID);
		}

		public object Clone()
		{
			// Shallow copy: the lists, organizer, alarm and dates are shared with the original,
			// and Rule is cleared so the copy has no recurrence.
			VCalendarEvent dCalendarEvent = (VCalendarEvent)MemberwiseClone();
			dCalendarEvent.Rule = null;
			return dCalendarEvent;
		}
	}

	public class Attendee : Organizer
	{
		private string _ParticipationStatus;
		public string ParticipationStatus
		{
			get => _ParticipationStatus;
			set => _ParticipationStatus = value;
		}

		private string _Role;
		public string Role
		{
			get => _Role;
			set => _Role = value;
		}

		private bool _RSVP;
		public bool RSVP
		{
			get => _RSVP;
			set => _RSVP = value;
		}

		/// <summary>
		/// Strings start empty rather than null.
		/// </summary>
		public Attendee()
		{
			ParticipationStatus = string.Empty;
			Role = string.Empty;
			RSVP = false;
		}
	}

	public class CalendarDate
	{
		private string msTimeZone;
		private DateTime mdtDate;
		public bool bUtc;

		public CalendarDate()
		{
		}

		public CalendarDate(DateTime dtDate) : this()
		{
			this.mdtDate = dtDate;
		}

		public CalendarDate(DateTime dtDate, string sTimeZone) : this(dtDate)
		{
			this.msTimeZone = sTimeZone;
		}

		public CalendarDate(DateTime dtDate, string sTimeZone, bool bUtc) : this(dtDate, sTimeZone)
		{
			this.bUtc = bUtc;
		}

		public DateTime dtDate
		{
			get
			{
				return mdtDate;
			}

			set
			{
				mdtDate = value;
			}
		}

		public string TimeZone
		{
			get
			{
				if (msTimeZone == null)
					msTimeZone = string.Empty;

				return msTimeZone;
			}
			set
			{
				msTimeZone = value;
			}
		}

		public DateTimeKind Kind()
		{
			return dtDate.Kind;
		}

		public DateTime ToLocalTime()
		{
			// An unset date comes back unchanged and a Local value as it is; UTC and Unspecified
			// values are converted, and DateTime.ToLocalTime treats Unspecified as UTC.
			if (mdtDate.CompareTo(DateTime.MinValue) > 0)
				if (Kind() == DateTimeKind.Local)
					return mdtDate;
				else
				{
					return mdtDate.ToLocalTime();
				}
			else
			{
				return mdtDate;
			}
		}

		public string ToShortTimeString()
		{
			return ToLocalTime().ToShortTimeString();
		}

		public string ToShortDateString()
		{
			return ToLocalTime().ToShortDateString();
		}

		public string ToString()
		{
			// Empty for an unset date; otherwise the local time is formatted with the current
			// culture.
			if (mdtDate.CompareTo(DateTime.MinValue) > 0)
				if (Kind() == DateTimeKind.Local)
				{
					return mdtDate.ToString();
				}
				else
				{
					return dtDate.ToLocalTime().ToString();
				}
			else
			{
				return string.Empty;
			}
		}

		public string ToString(string sFormat)
		{
			// Formats the stored value as it is, without local conversion.
			return dtDate.ToString(sFormat);
		}
	}

	public class Alarm
	{
		private string sAction;
		private string sDescription;
		private string sTrigger;
		private string sRepeat;
		private string sDuration;
		private string sSummary;
		private DateTime mdtDateStart;
		private DateTime mdtReminderDate;
		private int _RepeatCount;
		private bool _RelativeTriggerNegative;
		private TimeSpan _DelayPeriod;
		private List<Attendee> _Attendees;

		public Alarm(DateTime dtDateStart) => mdtDateStart = dtDateStart;

		public int RepeatCount { get => _RepeatCount; set => _RepeatCount = value; }
		public bool RelativeTriggerNegative { get => _RelativeTriggerNegative; set => _RelativeTriggerNegative = value; }
		public DateTime ReminderDate
		{
			get
			{
				// Computed on first read and kept, so Trigger must be set before ReminderDate is
				// read; only -PT triggers ending in M or H move the time, and every other trigger
				// leaves the event start.
				if (mdtReminderDate.CompareTo(DateTime.MinValue) == 0)
				{
					mdtReminderDate = mdtDateStart;

					if (!string.IsNullOrEmpty(sTrigger))
						if (sTrigger.StartsWith("-PT", StringComparison.InvariantCultureIgnoreCase))
						{
							// Set on the first read for any -PT trigger, even one whose number
							// does not parse.
							RelativeTriggerNegative = true;
							// For -PT15M, removing three characters leaves 15M, dropping the last
							// leaves 15, and unit M moves the reminder 15 minutes earlier;
							// -PT1H30M fails the number parse and keeps the start.
							string sDuration = sTrigger.Remove(0, 3);
							if (sDuration.Length > 0)
							{
								sDuration = sDuration.Remove(sDuration.Length - 1);
								if (int.TryParse(sDuration, out int iDuration))
								{
									var oType = sTrigger.Substring(sTrigger.Length - 1, 1).ToUpper();

									switch (oType)
									{
										case "M":
											{
												mdtReminderDate = mdtReminderDate.AddMinutes((double)(0 - iDuration));
												break;
											}

										case "H":
											{
												mdtReminderDate = mdtReminderDate.AddHours((double)(0 - iDuration));
												break;
											}
									}
								}
							}
						}
				}

				return mdtReminderDate;
			}
		}

		public TimeSpan DelayPeriod { get => _DelayPeriod; set => _DelayPeriod = value; }
		public List<Attendee> Attendees { get => _Attendees; set => _Attendees = value; }

		public string Action
		{
			get
			{
				return sAction;
			}
			set
			{
				sAction = value;
			}
		}

		public string Description
		{
			get
			{
				return sDescription;
			}
			set
			{
				sDescription = value;
			}
		}

		public string Trigger
		{
			get
			{
				return sTrigger;
			}
			set
			{
				sTrigger = value;
			}
		}

		public string Repeat
		{
			get
			{
				return sRepeat;
			}
			set
			{
				sRepeat = value;
			}
		}

		public string Duration
		{
			get
			{
				return sDuration;
			}
			set
			{
				sDuration = value;
			}
		}

		public string Summary
		{
			get
			{
				return sSummary;
			}
			set
			{
				sSummary = value;
			}
		}
	}
}
