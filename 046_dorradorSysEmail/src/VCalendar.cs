/*
 * Holds the events of one iCalendar object and moves them between several forms: iCalendar text
 * parsed from strings, bytes, streams, mail parts or .ics/.vcs attachments; events built from
 * resource-planning rows; stored appointments created from the events; and iCalendar or HTML text
 * written back out. Every parse and every planning load replaces the shared event list. The method
 * field is set by a constructor or by a METHOD line, and it steers both serialization and the HTML
 * view. Callers load first, then call ToString, gsReply, gCreateAppointmentsFromCalendar or
 * gbWriteAspAppointment. gsReply first rewrites the attendees' RSVP flags so that a REPLY carries
 * only the answering attendee.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Resources;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using Attendee = dorrador.Sys.Email.Attendee;
using CalendarDate = dorrador.Sys.Email.CalendarDate;
using Period = dorrador.Sys.Email.Period;
using VCalendarEvent = dorrador.Sys.Email.VCalendarEvent;

namespace dorrador.Sys.Email
{
    /// <summary>
    /// Stellt eine Klasse für das iCalendar-Objekt dar, das den Inhalt des vCalendar-Textkörpers kapselt.
    /// </summary>
    public class VCalendar
    {
        #region private/geschützt

        /// <summary>
        /// Calendar method written to the METHOD line and used to pick the header, rows and buttons
        /// of the HTML view. It is REQUEST unless a constructor passes another value or parsing
        /// meets a METHOD line.
        /// </summary>
        private VCalendarHelper.wfMethod lMethod;
        private string sVersion;
        /// <summary>
        /// Set only at the end of parsing, and true only when at least one VEVENT block was found.
        /// Events built from planning data or from constructor arguments leave it false.
        /// </summary>
        private bool mbInitialized;
        /// <summary>
        /// Event list shared by all members. Each parse and each planning load swaps in a new list
        /// rather than appending to it, so a failed parse leaves the list empty instead of keeping
        /// earlier events.
        /// </summary>
        private List<VCalendarEvent> moCalendarEvents;
        /// <summary>
        /// Client context used for translations, database access, the error collection and event
        /// logging. It is also handed to every event created here.
        /// </summary>
        private ClientInfo moClientInfo;

        #endregion

        #region Konstanten

        /// <summary>
        /// Date and time digits with a literal T between them and a literal Z appended. The format
        /// itself does no conversion, so values must already be UTC. For example, a time of
        /// 09:30:05 yields the eight date digits followed by T093005Z.
        /// </summary>
        public const string sDateTimeFormatUniversal = "yyyyMMdd\\THHmmss\\Z";
        /// <summary>
        /// Date-only form: eight digits for year, month and day, with no time part and no Z.
        /// </summary>
        public const string sDateFormatLocal = @"yyyyMMdd";

        #endregion

        #region Öffentliche Eigenschaften

        public bool bInitialized
        {
            get { return mbInitialized; }
        }

        public VCalendarHelper.wfMethod Method
        {
            get { return lMethod; }
        }

        /// <summary>
        /// Returns a fresh array copy of the list on each call, so using it twice builds two
        /// arrays. The events inside are the same objects as in the list, so changing one changes
        /// this calendar.
        /// </summary>
        public VCalendarEvent[] CalendarEvents
        {
            get { return moCalendarEvents.ToArray(); }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<int> _AppointmentIds;

        /// <summary>
        /// Filled by gCreateAppointmentsFromCalendar, which replaces it with a new list of the IDs
        /// of the appointments it saved. It stays null until that method runs, unless a caller sets
        /// it.
        /// </summary>
        public List<int> AppointmentIds
        {
            get => _AppointmentIds;
            set => _AppointmentIds = value;
        }

        #endregion

        #region öffentliche Methoden

        /// <summary>
        /// Serializes with the method held by this calendar. This method hides the base ToString
        /// rather than overriding it, so calls through an object-typed reference use the base
        /// version.
        /// </summary>
        public string ToString()
        {
            return ToString(Method);
        }

        /// <summary>
        /// Writes a complete VCALENDAR block with one VEVENT per event. It uses the given method
        /// rather than the stored one, so a REPLY can be produced without changing the calendar.
        /// Optional properties are written only when they carry a value. DTSTAMP, UID, DTSTART,
        /// DTEND, CLASS and LAST-MODIFIED are written for every event. Properties that can hold
        /// free text go through VCalendarHelper.mAppendLongLine instead of a plain AppendLine.
        /// </summary>
        public string ToString(VCalendarHelper.wfMethod lMethod)
        {
            if (moCalendarEvents == null)
                return ToString();

            var oBuild = new StringBuilder();
            oBuild.AppendLine("BEGIN:VCALENDAR");
            // The enum member's name becomes the value, so wfMethod.REPLY gives METHOD:REPLY.
            oBuild.AppendLine("METHOD:" + lMethod.ToString());
            oBuild.AppendLine("VERSION:2.0");
            oBuild.AppendLine("PRODID:dorrador Mail");

            foreach (var oEvent in moCalendarEvents)
            {
                oBuild.AppendLine("BEGIN:VEVENT");
                // The stored DateTime is formatted as it is. The trailing Z in the format is
                // literal, so DTSTAMP is only correct when DateStamp already holds UTC.
                oBuild.AppendLine("DTSTAMP:" + oEvent.DateStamp.ToString(sDateTimeFormatUniversal));
                VCalendarHelper.mAppendLongLine(oBuild, "UID:" + oEvent.UID);
                // ORGANIZER is left out entirely when no address is known. When it is written, the
                // common name is inserted unquoted.
                if (!String.IsNullOrEmpty(oEvent.Organizer.Email))
                {
                    // CN=*name*:mailto: with organizer
                    var sOrganizer = "ORGANIZER;CN=" + oEvent.Organizer.FullName +
                                     ":mailto:" + oEvent.Organizer.Email;
                    VCalendarHelper.mAppendLongLine(oBuild, sOrganizer);
                }
                // wenn PRIORITY nicht gesetzt ist, generiert Outlook die entsprechende Zeile automatisch
                if (oEvent.Priority != 0)
                    oBuild.AppendLine("PRIORITY:" + Conversions.ToString(oEvent.Priority));

                foreach (var oAttendee in oEvent.Attendees)
                {
                    if (!String.IsNullOrEmpty(oAttendee.Email))
                    {
                        // In a REPLY, only attendees whose RSVP flag is set are written. gsReply
                        // clears that flag on everyone except the answering address, so attendees
                        // A, B and C with a reply for B serialize as B alone. Every other method
                        // writes all attendees that have an address.
                        if (lMethod != VCalendarHelper.wfMethod.REPLY ||
                            (lMethod == VCalendarHelper.wfMethod.REPLY && oAttendee.RSVP))
                        {
                            // CN=*name*:mailto: for each attendee
                            var sAttendee = "ATTENDEE;CN=" + oAttendee.FullName +
                                            ";RSVP=" + oAttendee.RSVP.ToString().ToUpper();
                            // RSVP is written as TRUE or FALSE by upper-casing bool.ToString.
                            // PARTSTAT follows only when a status string exists, as it does after
                            // gsReply.
                            if (!String.IsNullOrEmpty(oAttendee.ParticipationStatus))
                                sAttendee += ";PARTSTAT=" + oAttendee.ParticipationStatus;
                            sAttendee += ":mailto:" + oAttendee.Email;
                            VCalendarHelper.mAppendLongLine(oBuild, sAttendee);
                        }
                    }
                }

                // Start and end use the same literal-Z format, so the CalendarDate values must
                // hold UTC. The planning loader converts with ToUniversalTime before storing them.
                oBuild.AppendLine("DTSTART:" + oEvent.DateStart.dtDate.ToString(sDateTimeFormatUniversal));
                oBuild.AppendLine("DTEND:" + oEvent.DateEnd.dtDate.ToString(sDateTimeFormatUniversal));

                // Categories are joined on commas into one line without escaping. The line is
                // skipped for a null or empty list.
                if ((oEvent.Categories != null) && (oEvent.Categories.Count > 0))
                {
                    oBuild.Append("CATEGORIES:");
                    oBuild.AppendLine(String.Join(",", oEvent.Categories));
                }

                // CLASS is emitted even when Classification is empty, which then yields a bare
                // "CLASS:" line.
                oBuild.AppendLine("CLASS:" + oEvent.Classification); //PUBLIC or PRIVATE 

                // DESCRIPTION can be a null value
                if (!String.IsNullOrEmpty(oEvent.Description))
                    VCalendarHelper.mAppendLongLine(oBuild, "DESCRIPTION:" + oEvent.Description);

                // SUMMARY must not be a null value
                if (!String.IsNullOrEmpty(oEvent.Summary))
                    VCalendarHelper.mAppendLongLine(oBuild, "SUMMARY:" + oEvent.Summary);

                if (!String.IsNullOrEmpty(oEvent.Location))
                    VCalendarHelper.mAppendLongLine(oBuild, "LOCATION:" + oEvent.Location);

                oBuild.AppendLine("LAST-MODIFIED:" + oEvent.LastModified.ToString(sDateTimeFormatUniversal));


                // The rule text comes from the pattern's own string conversion. It is written only
                // when the pattern reports bSuccess, so a failed pattern yields an event without
                // recurrence.
                if ((oEvent.Rule != null) && (oEvent.Rule.bSuccess))
                    oBuild.AppendLine("RRULE:" + oEvent.Rule);

                if (!String.IsNullOrEmpty(oEvent.RecurrenceId))
                    oBuild.AppendLine("RECURRENCE-ID:" + oEvent.RecurrenceId);

                // Zero is a valid sequence and is written; only negative values suppress the line.
                if (oEvent.Sequence > -1)
                    oBuild.AppendLine("SEQUENCE:" + Conversions.ToString(oEvent.Sequence));
                
                oBuild.AppendLine("END:VEVENT");
            }

            oBuild.AppendLine("END:VCALENDAR");

            return oBuild.ToString();
        }

        #endregion

        #region public constructors

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        public VCalendar(ClientInfo oClientInfo)
        {
            // Base constructor that every other constructor chains to. It stores the client
            // context, creates the empty event list and sets REQUEST as the method, so all
            // overloads start from the same state before parsing or filling.
            moClientInfo = oClientInfo;
            moCalendarEvents = new List<VCalendarEvent>();
            lMethod = VCalendarHelper.wfMethod.REQUEST;
        }

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        /// <param name="lMethod">Typ des VCalendar-Objekts (wfMethod)</param>
        public VCalendar(ClientInfo oClientInfo, VCalendarHelper.wfMethod lMethod) : this(oClientInfo)
        {
            // Only the method changes here; the event list stays empty until a loader or a caller
            // fills it.
            this.lMethod = lMethod;
        }

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        /// <param name="asData">Zeilen des iCalendar-Objekts</param>
        public VCalendar(ClientInfo oClientInfo, string[] asData) : this(oClientInfo)
        {
            // Each array element must be one line of the calendar text. A METHOD line found in the
            // data replaces the REQUEST default.
            mbGetCalendarEvents(asData);
        }

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        /// <param name="sData">Inhalt des iCalendar-Objekts</param>
        public VCalendar(ClientInfo oClientInfo, string sData) : this(oClientInfo)
        {
            // The text is split only at carriage returns, so with CRLF input each line after the
            // first keeps a leading line feed. The parser relies on that to recognise folded
            // continuation lines, which start with a line feed plus a space or tab. Text that uses
            // bare line feeds arrives as one element and yields no events.
            mbGetCalendarEvents(Strings.Split(sData, "\r"));
        }

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        /// <param name="aData">Binärdaten des iCalendar-Objekts</param>
        public VCalendar(ClientInfo oClientInfo, Byte[] aData) : this(oClientInfo)
        {
            // The bytes are decoded by a StreamReader, which uses UTF-8 unless a byte order mark
            // says otherwise. The text is then split at carriage returns like the string overload.
            using (var oMemoryStream = new System.IO.MemoryStream(aData))
            {
                using (var oSReader = new System.IO.StreamReader(oMemoryStream))
                {
                    mbGetCalendarEvents(oSReader.ReadToEnd().Split(Conversions.ToChar("\r")));
                }
            }
        }

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        /// <param name="oContentStream">Datenstrom mit dem iCalendar-Objekt</param>
        public VCalendar(ClientInfo oClientInfo, System.IO.Stream oContentStream) : this(oClientInfo)
        {
            // Reads from the stream's current position to its end. The caller keeps ownership of
            // the stream; the reader is not disposed here, so the stream stays open.
            var oReader = new System.IO.StreamReader(oContentStream);
            mbGetCalendarEvents(oReader.ReadToEnd().Split(Conversions.ToChar("\r")));
        }

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        /// <param name="oEMail">EMail-Objekt, aus dem das iCalendar-Objekt gebildet werden soll</param>
        public VCalendar(ClientInfo oClientInfo, EMail oEMail) : this(oClientInfo)
        {
            // Searches the mail's body parts first and then its attachments. When none of them
            // holds a calendar, an error is added to the client's error collection and the list
            // stays empty.
            mbInitFromEmail(oEMail);
        }

        /// <summary>
        /// Konstruktor für die Klasse VCalendar
        /// </summary>
        /// <param name="oClientInfo">Clientinformations-Objekt</param>
        /// <param name="sUID">ID für das iCalendar-Objekt</param>
        /// <param name="sFrom">EMail-Adresse des Erstellers</param>
        /// <param name="sTo">EMail-Adresse der zu eröffnenden Liste (für den Versand des iCalendar-Objekts)</param>
        /// <param name="dtStart">Datum/Uhrzeit des Beginns</param>
        /// <param name="dtEnd">Datum/Uhrzeit des Endes</param>
        /// <param name="sSummary">Bezeichnung des Ereignisses</param>
        /// <param name="sDescription">Notiz zu dem Ereignis</param>
        /// <param name="sLocation">Veranstaltungsort</param>
        public VCalendar(ClientInfo oClientInfo, string sUID, string sFrom, string sTo, System.DateTime dtStart,
            System.DateTime dtEnd, string sSummary, string sDescription, string sLocation) : this(oClientInfo)
        {
            // Builds one event with a single attendee, the recipient. RSVP is set so that the
            // invitation asks for an answer. The organizer gets only an address.
            var oEvent = new VCalendarEvent(oClientInfo);
            oEvent.UID = sUID;
            oEvent.Organizer.Email = sFrom;
            oEvent.DateStart = new CalendarDate(dtStart);
            oEvent.DateEnd = new CalendarDate(dtEnd);
            oEvent.Summary = sSummary;
            oEvent.Description = sDescription;
            oEvent.Location = sLocation;
            var oAttendee = new Attendee();
            oAttendee.Email = sTo;
            oAttendee.RSVP = true;
            oEvent.Attendees.Add(oAttendee);
            moCalendarEvents.Add(oEvent);
        }


        /// <summary>
        /// Erstellt ein VCalender-Objekt aus dem Inhalt des Objektes EMailContent 
        /// </summary>
        /// <param name="oContent">Inhalt bzw. Anhang einer E-Mail</param>
        /// <returns>True, wenn ein Kalender gefunden wurde, sonst False</returns>
        public bool gbInitFromEMailContent(EMailContent oContent)
        {
            // Tries three sources in order and stops at the first one that yields at least one
            // event. First comes the binary body, then the text body of a text/calendar or
            // application/ms-tnef part, then a stored document whose attachment name ends in .ics
            // or .vcs. Each attempt replaces the event list, so a failed attempt empties the list
            // before the next one runs.
            if (oContent.sContentType == "text/calendar" || oContent.sContentType == "application/ms-tnef")
            {
                // Binary content wins over the text body; the text body is used only when no bytes
                // are present.
                if (oContent.asContentBody != null && oContent.asContentBody.Length > 0)
                {
                    using (var oMemoryStream = new System.IO.MemoryStream(oContent.asContentBody))
                    {
                        using (var oSReader = new System.IO.StreamReader(oMemoryStream))
                        {
                            if (mbGetCalendarEvents(oSReader.ReadToEnd().Split(Conversions.ToChar("\r"))))
                                return true;
                        }
                    }
                }
                else if (!String.IsNullOrEmpty(oContent.sContentBody))
                {
                    if (mbGetCalendarEvents(oContent.sContentBody.Split(Conversions.ToChar("\r"))))
                        return true;
                }
            }

            // Ggf. hat der Anhang auch ein Kalender-Objekt (Outlook...)
            if (oContent.lDocID > 0 && !String.IsNullOrEmpty(oContent.sAttachmantDesc))
            {
                // This branch runs for any content type, including calendar parts whose bodies
                // held no event. The extension test ignores case, so "PLAN.ICS" matches as well as
                // "plan.ics".
                if (oContent.sAttachmantDesc.EndsWith(".ics", StringComparison.InvariantCultureIgnoreCase) ||
                    oContent.sAttachmantDesc.EndsWith(".vcs", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        // The stored document is decoded as UTF-8 and split at carriage returns,
                        // the same way as the other inputs.
                        var oData = DocumentTools.galGetDocumentBinaryData(moClientInfo, oContent.lDocID);
                        string[] asData = System.Text.Encoding.UTF8.GetString(oData).Split(Conversions.ToChar("\r"));
                        if (mbGetCalendarEvents(asData))
                            return true;
                    }
                    catch (Exception ex)
                    {
                        // Load and parse failures are only logged; the method then returns false,
                        // just as for any other miss.
                        moClientInfo.LogSysEvent("Error in gbInitFromEmail: " + ex.ToString());
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Body parts are checked before attachments, and the first part that yields events ends
        /// the search, so a calendar in a later part is never read.
        /// </summary>
        private bool mbInitFromEmail(EMail oEMail)
        {
            foreach (EMailContent oContent in oEMail.colMailBody)
            {
                if (gbInitFromEMailContent(oContent))
                    return true;
            }

            foreach (EMailContent oContent in oEMail.colAttachments)
            {
                if (gbInitFromEMailContent(oContent))
                    return true;
            }

            // The message is looked up through the translation dictionary and added as an error
            // with ID 0. The caller must inspect the client's error collection to see it.
            var sTemp = Dictionary.gsTranslate(moClientInfo, "Kein Kalender gefunden");
            moClientInfo.oErrors.bAdd(0, sTemp, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
            return false;
        }

        /// <summary>
        /// Erstellt ein VCalendar-Objekt aus dem Inhalt eines EMail-Objekts
        /// </summary>
        /// <param name="lMailID">EMail-ID</param>
        /// <returns>True, wenn erstellen erfolgreich, sonst False</returns>
        public bool gbInitFromEmail(int lMailID)
        {
            // Loads the mail by ID and hands it to the part search. If the load fails, a
            // translated error is added with the mail ID appended; ID 42, for example, gives the
            // message text followed by 42.
            var oEMail = new EMail();
            if (oEMail.gbLoadInfo(moClientInfo, lMailID))
                return mbInitFromEmail(oEMail);
            {
                var sTemp = Dictionary.gsTranslate(moClientInfo,
                    "Die E-Mail konnte nicht geladen werden. Fehler beim Setzen des Nachverfolgungskennzeichens. ID:") +
                            Conversions.ToString(lMailID);
                moClientInfo.oErrors.bAdd(0, sTemp, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever the planning load throws no exception, even if no task rows
        /// matched and the event list is therefore empty. Callers that need events must check
        /// CalendarEvents.
        /// </summary>
        public bool gbInitFromPlanning(int lPlanningID, int lPlanningAllocationID)
        {
            try
            {
                mCreateCalendarFromPlanning(lPlanningID, lPlanningAllocationID);
                return true;
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Error in gbInitFromPlanningID: " + ex.ToString());
                return false;
            }
        }

        #endregion

        #region Termin aus Kalender erzeugen

        /// <summary>
        /// Creates one appointment for each event the current user does not already have. It copies
        /// text, times, reminder, recurrence, privacy, importance and resources, then saves the
        /// appointment. An event is skipped when its UID already belongs to a task planned for one
        /// of the user's resources. The IDs of saved appointments are returned and also kept in
        /// AppointmentIds.
        /// </summary>
        public List<int> gCreateAppointmentsFromCalendar()
        {
            // The ID list and the client's error collection are reset first, so both describe only
            // this run.
            AppointmentIds = new List<int>();
            moClientInfo.oErrors.bClear();

            // CalendarEvents builds an array from the list, so this test holds whenever the list
            // exists.
            if (CalendarEvents != null)
            {
                var sUserEmail = User.gsGetUserEMail(moClientInfo, moClientInfo.sAppName,
                    moClientInfo.oClientProperties.sCurrentUser);
                // The user name parameter is shared by every existence check; only the UID
                // parameter is added for each event.
                var qpExists = new QueryParams("UserName", moClientInfo.oClientProperties.sCurrentUser);
                bool bExists = false;

                foreach (var oCalendarEvent in CalendarEvents)
                {
                    qpExists.AddParamString("UID", oCalendarEvent.UID);
                    // A task counts as existing when its UID matches and its resource planning
                    // allocates a resource whose UserInitials equal the current user. The same
                    // invitation can therefore still be imported by a different user.
                    if (DataMethods.gbDBExistsPQ(moClientInfo, "t.TaskID",
                            @"tsTasks t INNER JOIN tdResourcePlanningAllocation pa ON t.ResourcePlanningID=pa.PlanningID INNER JOIN tdResources r ON r.ResourceID=pa.ResourceID",
                            @"t.TaskUID=@UID AND r.UserInitials=@UserName", qpExists))
                        bExists = true;
                    else
                    {
                        // gbNew prepares an empty appointment record. Location, description and
                        // UID are cut to 100, 200 and 255 characters.
                        var oAppointment = new Appointment();
                        oAppointment.gbNew(moClientInfo);
                        oAppointment.oMember.set_Prop("TaskLocation", Strings.Left(oCalendarEvent.Location, 100));
                        oAppointment.oMember.set_Prop("TaskDesc", Strings.Left(oCalendarEvent.Summary, 200));
                        oAppointment.oMember.set_Prop("TaskUID", Strings.Left(oCalendarEvent.UID, 255));
                        // Creator and owner both start as the current user. The creator is
                        // replaced below when someone else organised the event.
                        oAppointment.oMember.set_Prop("CreatorName", moClientInfo.oClientProperties.sCurrentUser);
                        oAppointment.oMember.set_Prop("UserName", moClientInfo.oClientProperties.sCurrentUser);

                        string sDescription = StringFunctions.gsConvertHTML2Plain(oCalendarEvent.Description);
                        // Escaped line breaks left as literal text become real CRLF. The
                        // four-character form is replaced first, so a literal backslash-r
                        // backslash-n becomes one CRLF. Replacing backslash-n first would leave a
                        // stray backslash-r before the break.
                        sDescription = sDescription.Replace("\\r\\n", "\r\n");
                        sDescription = sDescription.Replace("\\n", "\r\n");

                        oAppointment.oMember.set_Prop("TaskText", sDescription);
                        // When the organizer's address differs from the user's, ignoring case, the
                        // creator becomes the UserInitials of the user with that address. The
                        // current user is passed as the default value for this lookup.
                        if (String.Equals(oCalendarEvent.Organizer.Email, sUserEmail, StringComparison.CurrentCultureIgnoreCase) == false)
                            oAppointment.oMember.set_Prop("CreatorName", DataMethods.gsGetDBValue(moClientInfo, "UserInitials", "tsUsers", "UserEMail=" + Extensions.gs2Sql(oCalendarEvent.Organizer.Email), moClientInfo.oClientProperties.sCurrentUser));

                        // termin datum und Zeit
                        var dtStart = oCalendarEvent.DateStart.dtDate.ToLocalTime();
                        // ToLocalTime treats Utc and Unspecified values as UTC and leaves Local
                        // values unchanged, so the parsed times arrive in the server's time zone.
                        var dtEnd = oCalendarEvent.DateEnd.dtDate.ToLocalTime();
                        oAppointment.oMember.set_Prop("TaskDate", dtStart);
                        oAppointment.oMember.set_Prop("TaskDueDate", dtEnd);

                        // Erinnerung
                        if (oCalendarEvent.oAlarm != null)
                        {
                            // The reminder is set only when the alarm gives a date later than
                            // DateTime.MinValue.
                            var dtReminder = oCalendarEvent.oAlarm.ReminderDate;
                            if (System.DateTime.Compare(dtReminder, System.DateTime.MinValue) > 0)
                            {
                                oAppointment.oMember.set_Prop("ReminderDate", ToolFunctions.gsGetDate(dtReminder));
                                oAppointment.oMember.set_Prop("ReminderTime", ToolFunctions.gsGetTimeFromDate(dtReminder));
                            }
                        }

                        // check to see if this event is recurring
                        if (oCalendarEvent.Rule != null)
                        {
                            // An interval of 0 is stored as 1.
                            var lRecurrenceInterval = oCalendarEvent.Rule.Interval;
                            if (lRecurrenceInterval == 0)
                                lRecurrenceInterval = 1;

                            // Only DAILY, WEEKLY, MONTHLY and YEARLY map to a task cycle, as 1, 2,
                            // 4 and 6. Any other frequency leaves TaskCycle unset, and the check
                            // below then skips the count, the end date and the weekday flags.
                            switch (oCalendarEvent.Rule.Frequency)
                            {
                                case VCalendarHelper.wfFrequencyType.DAILY:
                                    oAppointment.oMember.set_Prop("TaskCycle", 1); // rpDaily
                                    oAppointment.oMember.set_Prop("SeriesDayCount", lRecurrenceInterval);
                                    break;
                                case VCalendarHelper.wfFrequencyType.WEEKLY:
                                    oAppointment.oMember.set_Prop("TaskCycle", 2); //  rpWeekly
                                    oAppointment.oMember.set_Prop("SeriesWeekCount", lRecurrenceInterval);
                                    break;

                                case VCalendarHelper.wfFrequencyType.MONTHLY:
                                    oAppointment.oMember.set_Prop("TaskCycle", 4); //  rpMonthly
                                    oAppointment.oMember.set_Prop("SeriesMonthCount", lRecurrenceInterval);
                                    // A BYSETPOS entry means a position within the month, such as
                                    // the second Tuesday. The first position becomes the week ID,
                                    // and the first BYDAY weekday, cast to int, becomes the day
                                    // ID. Further entries in either list are ignored.
                                    if (oCalendarEvent.Rule.BySetPosition.Count > 0)
                                    {
                                        oAppointment.oMember.set_Prop("SeriesMonthMode", 2); //rpFullPeriod
                                        oAppointment.oMember.set_Prop("SeriesMonthWeekID", oCalendarEvent.Rule.BySetPosition[0]);
                                        if (oCalendarEvent.Rule.ByDay.Count > 0)
                                            oAppointment.oMember.set_Prop("SeriesMonthDayID", DataTypeFunctions.glCInt(oCalendarEvent.Rule.ByDay[0].DayOfWeek));
                                    }
                                    else
                                    {
                                        // Without a set position, the series repeats on a day
                                        // number, taken from the first BYMONTHDAY entry when one
                                        // exists.
                                        oAppointment.oMember.set_Prop("SeriesMonthMode", 1); // rpDaily
                                        if (oCalendarEvent.Rule.ByMonthDay.Count > 0)
                                            oAppointment.oMember.set_Prop("SeriesMonthDayCount", oCalendarEvent.Rule.ByMonthDay[0]);
                                    }

                                    break;

                                case VCalendarHelper.wfFrequencyType.YEARLY:
                                    oAppointment.oMember.set_Prop("TaskCycle", 6); //rpYearly
                                    oAppointment.oMember.set_Prop("SeriesYearCount", lRecurrenceInterval);
                                    // Yearly rules follow the monthly pattern and also copy the
                                    // first BYMONTH entry as the month in both modes. The
                                    // fixed-day mode takes its day from the first BYYEARDAY entry.
                                    if (oCalendarEvent.Rule.BySetPosition.Count > 0)
                                    {
                                        oAppointment.oMember.set_Prop("SeriesYearMode", 2); // rpFullPeriod
                                        oAppointment.oMember.set_Prop("SeriesYearWeekID", oCalendarEvent.Rule.BySetPosition[0]);
                                        if (oCalendarEvent.Rule.ByDay.Count > 0)
                                            oAppointment.oMember.set_Prop("SeriesYearDayID",
                                                DataTypeFunctions.glCInt(oCalendarEvent.Rule.ByDay[0].DayOfWeek));

                                        if (oCalendarEvent.Rule.ByMonth.Count > 0)
                                            oAppointment.oMember.set_Prop("SeriesYearMonthID",
                                                oCalendarEvent.Rule.ByMonth[0]);
                                    }
                                    else
                                    {
                                        oAppointment.oMember.set_Prop("SeriesYearMode", 1); // rpDaily
                                        if (oCalendarEvent.Rule.ByYearDay.Count > 0)
                                            oAppointment.oMember.set_Prop("SeriesYearDayCount",
                                                oCalendarEvent.Rule.ByYearDay[0]);
                                        if (oCalendarEvent.Rule.ByMonth.Count > 0)
                                            oAppointment.oMember.set_Prop("SeriesYearMonthID",
                                                oCalendarEvent.Rule.ByMonth[0]);
                                    }

                                    break;
                            }

                            // TaskCycle reads back as an empty string only when no case above set
                            // it.
                            if (String.Compare(oAppointment.oMember.get_sProp("TaskCycle", ""), "") != 0)
                            {
                                // The stored count is one less than the rule's COUNT, except that
                                // 0 is raised to 1. So COUNT=5 stores 4, COUNT=2 and COUNT=1 both
                                // store 1, and a Count of 0 stores -1.
                                int lCount = oCalendarEvent.Rule.Count - 1;
                                if (lCount == 0)
                                    lCount = 1;
                                oAppointment.oMember.set_Prop("TaskCycleCount", lCount);

                                // The end date is copied only when it is not DateTime.MinValue.
                                if (DateTime.Compare(oCalendarEvent.Rule.dtUntil, System.DateTime.MinValue) != 0)
                                    oAppointment.oMember.set_Prop("SeriesEndDate", oCalendarEvent.Rule.dtUntil);

                                // Each BYDAY weekday sets its flag to -1, the true value these
                                // flags use; weekdays not listed keep their defaults.
                                if (oCalendarEvent.Rule.ByDay != null)
                                {
                                    foreach (var oDay in oCalendarEvent.Rule.ByDay)
                                    {
                                        switch (oDay.DayOfWeek)
                                        {
                                            case VCalendarHelper.wfWeekday.MO:
                                                oAppointment.oMember.set_Prop("Monday", -1);
                                                break;
                                            case VCalendarHelper.wfWeekday.TU:
                                                oAppointment.oMember.set_Prop("Tuesday", -1);
                                                break;
                                            case VCalendarHelper.wfWeekday.WE:
                                                oAppointment.oMember.set_Prop("Wednesday", -1);
                                                break;
                                            case VCalendarHelper.wfWeekday.TH:
                                                oAppointment.oMember.set_Prop("Thursday", -1);
                                                break;
                                            case VCalendarHelper.wfWeekday.FR:
                                                oAppointment.oMember.set_Prop("Friday", -1);
                                                break;
                                            case VCalendarHelper.wfWeekday.SA:
                                                oAppointment.oMember.set_Prop("Saturday", -1);
                                                break;
                                            case VCalendarHelper.wfWeekday.SU:
                                                oAppointment.oMember.set_Prop("Sunday", -1);
                                                break;
                                        }
                                    }

                                    // A weekly rule with Monday through Friday all flagged is
                                    // rewritten as a daily interval series, and the weekly count
                                    // is cleared. Only those five flags are tested, so a rule that
                                    // also lists Saturday or Sunday is converted too and keeps
                                    // those flags.
                                    if (oCalendarEvent.Rule.Frequency == VCalendarHelper.wfFrequencyType.WEEKLY)
                                    {
                                        if (oAppointment.oMember.get_lProp("Monday", 0) == -1)
                                        {
                                            if (oAppointment.oMember.get_lProp("Tuesday", 0) == -1)
                                            {
                                                if (oAppointment.oMember.get_lProp("Wednesday", 0) == -1)
                                                {
                                                    if (oAppointment.oMember.get_lProp("Thursday", 0) == -1)
                                                    {
                                                        if (oAppointment.oMember.get_lProp("Friday", 0) == -1)
                                                        {
                                                            // Wenn Wochen-Frequenz und alle Werktage, dann tägliche Wiederholung
                                                            oAppointment.oMember.set_Prop("TaskCycle", 1); // rpDaily
                                                            oAppointment.oMember.set_Prop("SeriesDayMode", 1); // rpinterval
                                                            oAppointment.oMember.set_Prop("SeriesDayCount", lRecurrenceInterval);
                                                            oAppointment.oMember.set_Prop("SeriesWeekCount", 0);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Vertraulich
                        if (String.Compare(oCalendarEvent.Classification, "PRIVATE") == 0)
                            oAppointment.oMember.set_Prop("IsPrivate", true);

                        // Priorität
                        int iPrio = oCalendarEvent.Priority;
                        // Importance comes from PRIORITY in three bands: 1 to 4 give 2, 6 to 9
                        // give 1, and 0, 5 or any out-of-range value give 0. So PRIORITY:3 stores
                        // 2 and PRIORITY:7 stores 1. The privacy flag above is set only for an
                        // exact, case-sensitive "PRIVATE".
                        if ((iPrio >= 1) && (iPrio <= 4))
                            oAppointment.oMember.set_Prop("Importance", 2); // imLow
                        else if ((iPrio >= 6) && (iPrio <= 9))
                            oAppointment.oMember.set_Prop("Importance", 1); // imHigh
                        else
                            oAppointment.oMember.set_Prop("Importance", 0); // imMiddle


                        // im Folgenden werden die Attendees in Ressourcen umgewandelt
                        foreach (var oAttendee in oCalendarEvent.Attendees)
                        {
                            // Only attendees that are asked to respond and have an address are
                            // turned into resources. Others, such as the organizer in
                            // planning-built events, are not mapped.
                            if (oAttendee.RSVP)
                            {
                                if (!String.IsNullOrEmpty(oAttendee.Email))
                                {
                                    var sOrgName = "";
                                    var lID = 0;
                                    var lResourceID = 0;
                                    // wenn nicht gefunden wird 0 zurückgegeben
                                    lResourceID = VCalendarHelper.mlGetResourceFromEmail(moClientInfo, oAttendee.Email,
                                        ref sOrgName, ref lID, ref lResourceID);

                                    // The lookup's return value decides here. 0 means no resource
                                    // carries that address, and the attendee is then dropped
                                    // without notice.
                                    if (lResourceID > 0)
                                    {
                                        var oAppResource = new AppointmentResource();
                                        oAppResource.lResourceID = lResourceID;
                                        oAppResource.sAllocationDesc = oAppointment.oMember.get_sProp("TaskDesc", "");
                                        oAppointment.AppointmentResources.bAdd(oAppResource, -1);
                                    }
                                }
                            }
                        }

                        // Termin muss im TimeControlling auftauchen, deshalb eine TenantResource zuweisen, falls es keine Zuweisung gab
                        if (oAppointment.AppointmentResources.lCount() == 0)
                        {
                            // The fallback resource is created through glCreateUserResource for
                            // the current context. It is labelled with the task description, like
                            // the attendee resources.
                            var oAppResource = new AppointmentResource();
                            oAppResource.lResourceID = ToolFunctions.glCreateUserResource(moClientInfo, "", 99, "", 0, 0);
                            oAppResource.sAllocationDesc = oAppointment.oMember.get_sProp("TaskDesc", "");
                            oAppointment.AppointmentResources.bAdd(oAppResource, -1);
                        }

                        // Only a positive ID after saving counts as success; a failed save simply
                        // adds no ID.
                        oAppointment.glSave(moClientInfo, false, false);
                        if (oAppointment.lAppointmentID > 0)
                            AppointmentIds.Add(oAppointment.lAppointmentID);
                    }
                } // For each

                // if non item are imported, show message
                if ((AppointmentIds.Count == 0) && bExists)
                    moClientInfo.oErrors.bAdd(Dictionary.gsTranslate(moClientInfo, "Dieser Termin ist bereits eingetragen"));
            }

            // The "already entered" message above is added only when nothing was saved and at
            // least one event was skipped as existing. A run that imports some events and skips
            // others adds no message.
            return AppointmentIds;
        }

        #endregion

        #region ASP

        /// <summary>
        /// Renders an HTML page for the first event only, or returns an empty string when there are
        /// no events. Summary, location, participants, organizer, time zones and description are
        /// HTML-encoded. The method decides which rows and buttons appear. REQUEST shows
        /// participants, organizer, the organizer's time zone and accept/decline buttons. Methods
        /// other than REQUEST and CANCEL show an attendee status table. Every method except CANCEL
        /// offers adding the appointment.
        /// </summary>
        public string gbWriteAspAppointment(int lMailId)
        {
            var oBuild = new StringBuilder();

            if (CalendarEvents.Length > 0)
            {
                var oCalendarEvent = CalendarEvents[0];
                string sLabelTitle = Dictionary.gsTranslate(moClientInfo, "Titel");
                string sLabelLocation = Dictionary.gsTranslate(moClientInfo, "Ort");
                string sLabelAppointment = Dictionary.gsTranslate(moClientInfo, "Termin");
                string sLabelSeries = Dictionary.gsTranslate(moClientInfo, "Serie");
                string sLabelParticipants = Dictionary.gsTranslate(moClientInfo, "Teilnehmer");
                string sLabelOrganizer = Dictionary.gsTranslate(moClientInfo, "Organisator");
                string sLabelTimezone = Dictionary.gsTranslate(moClientInfo, "Zeitzone");
                string sLabelDescription = Dictionary.gsTranslate(moClientInfo, "Beschreibung");
                string sLabelAccept = Dictionary.gsTranslate(moClientInfo, "Zusagen");
                string sLabelDecline = Dictionary.gsTranslate(moClientInfo, "Absagen");
                string sLabelAppointAdd = Dictionary.gsTranslate(moClientInfo, "Termin eintragen");
                string sHeader;
                // The header depends on the method. REPLY and any unlisted method share the plain
                // appointment header.
                switch (Method)
                {
                    case VCalendarHelper.wfMethod.REQUEST:
                        sHeader = Dictionary.gsTranslate(moClientInfo, "Besprechungsanfrage");
                        break;

                    case VCalendarHelper.wfMethod.REPLY:
                        sHeader = Dictionary.gsTranslate(moClientInfo, "Termin");
                        break;

                    case VCalendarHelper.wfMethod.CANCEL:
                        sHeader = Dictionary.gsTranslate(moClientInfo, "Terminstornierung");
                        break;
                    default:
                        sHeader = Dictionary.gsTranslate(moClientInfo, "Termin");
                        break;
                }

                string sTableCell = @"<td align=""left"" valign=""top"">";

                oBuild.AppendLine("<!DOCTYPE html>");
                oBuild.AppendLine("<html xmlns=\"http://www.w3.org/1999/xhtml\">");
                oBuild.AppendLine("<head><title></title></head>");
                oBuild.AppendLine("<body>");
                // Each script function ignores its argument and forwards the mail ID, fixed into
                // the page as a quoted string, to the function of the same name in the parent
                // window. The page therefore needs a parent that defines mAccept, mDecline and
                // mAddAppointment.
                oBuild.AppendLine("<SCRIPT LANGUAGE=\"JavaScript\">");
                oBuild.AppendLine("function mAccept() {");
                oBuild.AppendLine("parent.mAccept('" + Conversions.ToString(lMailId) + "')}");
                oBuild.AppendLine("function mDecline() {");
                oBuild.AppendLine("parent.mDecline('" + Conversions.ToString(lMailId) + "')}");
                oBuild.AppendLine("function mAddAppointment() {");
                oBuild.AppendLine("parent.mAddAppointment('" + Conversions.ToString(lMailId) + "')}");
                oBuild.AppendLine("</SCRIPT>");
                oBuild.AppendLine("<table style=\"width:80%\">");
                oBuild.AppendLine("<tr>");
                oBuild.AppendLine("<td height=\"40\" align=\"left\" valign=\"top\" colspan=\"2\">");
                oBuild.AppendLine("<span style=\"font-size: 20px; color: #1C59AC; font-family: Arial, Helvetica, sans-serif;\"><b>" +
                                  sHeader + ":</b></span>");
                oBuild.AppendLine("</td></tr>");
                oBuild.AppendLine("<tr>");
                oBuild.AppendLine(sTableCell);
                oBuild.AppendLine("<span id=\"Label1\">" + sLabelTitle + ":</span></td>");
                oBuild.AppendLine(sTableCell);
                oBuild.AppendLine("<span id=\"Label2\">" + System.Net.WebUtility.HtmlEncode(oCalendarEvent.Summary) + "</span></td></tr>");
                oBuild.AppendLine("<tr>");
                oBuild.AppendLine(sTableCell);
                oBuild.AppendLine("<span id=\"Label3\">" + sLabelLocation + ":</span></td>");
                oBuild.AppendLine(sTableCell);
                oBuild.AppendLine("<span id=\"Label4\">" + System.Net.WebUtility.HtmlEncode(oCalendarEvent.Location) + "</span></td></tr>");
                // Serie gestalten
                if (oCalendarEvent.Rule != null)
                {
                    // A recurring event shows the rule's description passed through the
                    // translation dictionary; a single event shows its AppointmentDate instead.
                    // Both cases use the ids Label5 and Label6.
                    oBuild.AppendLine("<tr>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label5\">" + sLabelSeries + ":</span></td>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label6\">" +
                                      Dictionary.gsTranslate(moClientInfo, oCalendarEvent.Rule.Description) +
                                      "</span></td></tr>");
                }
                else
                {
                    oBuild.AppendLine("<tr>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label5\">" + sLabelAppointment + ":</span></td>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label6\">" + oCalendarEvent.AppointmentDate + "</span></td></tr>");
                }

                oBuild.AppendLine("<tr>");
                oBuild.AppendLine(sTableCell);
                oBuild.AppendLine("<span>" + sLabelTimezone + ":</span></td>");
                oBuild.AppendLine(sTableCell);
                // The time zone shown here is the server's local zone ID, not the event's. For
                // requests, the organizer's zones are listed separately below.
                oBuild.AppendLine("<span>" + TimeZoneInfo.Local.Id + "</span></td></tr>");

                if (Method == VCalendarHelper.wfMethod.REQUEST)
                {
                    oBuild.AppendLine("<tr>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label7\">" + sLabelParticipants + ":</span></td>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label8\">" + System.Net.WebUtility.HtmlEncode(oCalendarEvent.Participants) + "</span></td></tr>");
                    oBuild.AppendLine("<tr>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label9\">" + sLabelOrganizer + ":</span></td>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label10\">" + System.Net.WebUtility.HtmlEncode(oCalendarEvent.Organizer.FullName) + "</span></td></tr>");
                }

                // Beschreibung
                var sDescription = System.Net.WebUtility.HtmlEncode(oCalendarEvent.Description);
                // Escaped and real line breaks become <br>. The literal backslash-n goes first,
                // and CRLF is replaced before lone CR and LF, so a CRLF yields one <br> rather
                // than two.
                sDescription = sDescription.Replace("\\n", "<br>");
                sDescription = sDescription.Replace("\r\n", "<br>");
                sDescription = sDescription.Replace("\r", "<br>");
                sDescription = sDescription.Replace("\n", "<br>");
                sDescription = sDescription.Replace(Environment.NewLine, "<br>");
                // The description row is left out when the description is empty.
                if (!String.IsNullOrEmpty(sDescription))
                {
                    oBuild.AppendLine("<tr>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label1b\">" + sLabelDescription + ":</span></td>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<span id=\"Label2b\">" + sDescription +
                                      "</span></td></tr>");
                }

                oBuild.AppendLine("</table>");

                // Der Organisator hat diese Besprechung in der folgenden Zeitzone erstellt:
                if (Method == VCalendarHelper.wfMethod.REQUEST)
                {
                    // Lists the start zone. If the end zone differs from it, ignoring case, the
                    // end zone follows. The semicolon is added only when the start zone was
                    // printed, so an end zone on its own appears without it.
                    if (!String.IsNullOrEmpty(oCalendarEvent.DateStart.TimeZone) ||
                        !String.IsNullOrEmpty(oCalendarEvent.DateEnd.TimeZone))
                    {
                        var bFirst = false;
                        oBuild.AppendLine("<br><br><span>");
                        oBuild.AppendLine(Dictionary.gsTranslate(moClientInfo,
                            "Der Organisator hat diese Besprechung in der folgenden Zeitzone erstellt"));
                        oBuild.AppendLine(": ");
                        if (!String.IsNullOrEmpty(oCalendarEvent.DateStart.TimeZone))
                        {
                            oBuild.AppendLine(System.Net.WebUtility.HtmlEncode(oCalendarEvent.DateStart.TimeZone));
                            bFirst = true;
                        }

                        if (!String.IsNullOrEmpty(oCalendarEvent.DateEnd.TimeZone))
                        {
                            if (String.Equals(oCalendarEvent.DateEnd.TimeZone, oCalendarEvent.DateStart.TimeZone,
                                StringComparison.InvariantCultureIgnoreCase) == false)
                            {
                                if (bFirst)
                                    oBuild.Append("; ");
                                oBuild.AppendLine(System.Net.WebUtility.HtmlEncode(oCalendarEvent.DateEnd.TimeZone));
                            }
                        }

                        oBuild.AppendLine("</span><br><br>");
                    }
                }

                // The status table appears for REPLY and any other method except REQUEST and
                // CANCEL, and only when the event has attendees.
                if (Method != VCalendarHelper.wfMethod.REQUEST && Method != VCalendarHelper.wfMethod.CANCEL)
                {
                    if (oCalendarEvent.Attendees.Count > 0)
                    {
                        // Kurze Anwesenheitsliste anzeigen
                        string sAttendeeListHeader = Dictionary.gsTranslate(moClientInfo, "Teilnehmerliste");
                        string sAttendeeListName = Dictionary.gsTranslate(moClientInfo, "Name");
                        string sAttendeeListState = Dictionary.gsTranslate(moClientInfo, "Status");

                        oBuild.AppendLine("<br><br>");
                        oBuild.AppendLine("<table border=\"1\" style=\"width:60%\">");
                        oBuild.AppendLine("<tr>");
                        oBuild.AppendLine("<td height=\"40\" align=\"left\" valign=\"top\" colspan=\"2\">");
                        oBuild.AppendLine("<span id=\"Label11\" style=\"font-size: 15px;\"><b>" + sAttendeeListHeader +
                                          "</b></span></td></tr>");
                        oBuild.AppendLine("<tr>");
                        oBuild.AppendLine(sTableCell);
                        oBuild.AppendLine("<span id=\"Label12\"><b>" + sAttendeeListName + "</b></span></td>");
                        oBuild.AppendLine(sTableCell);
                        oBuild.AppendLine("<span id=\"Label13\"><b>" + sAttendeeListState + "</b></span></td></tr>");

                        // HINWEIS: webControls sind hier nicht notwendig, Label Attribute im HTML Code zählt ebenso, jedes Label benötigt einen logischen Namen
                        var lLabelPosition = 13;
                        // Label ids continue after Label13, two per listed attendee: the first
                        // attendee gets Label14 and Label15, the second Label16 and Label17.
                        // Attendees without a full name are skipped and use up no ids.
                        foreach (var oAttendee in oCalendarEvent.Attendees)
                        {
                            if (!String.IsNullOrEmpty(oAttendee.FullName))
                            {
                                lLabelPosition = checked(lLabelPosition + 1);
                                oBuild.AppendLine("<tr>");
                                oBuild.AppendLine(sTableCell);
                                oBuild.AppendLine("<span id=\"Label" + Conversions.ToString(lLabelPosition) + "\">" + System.Net.WebUtility.HtmlEncode(oAttendee.FullName) + "&nbsp;</span></td>");
                                lLabelPosition = checked(lLabelPosition + 1);
                                oBuild.AppendLine(sTableCell);
                                oBuild.AppendLine("<span id=\"Label" + Conversions.ToString(lLabelPosition) + "\">" +
                                                  System.Net.WebUtility.HtmlEncode(oAttendee.ParticipationStatus) + "&nbsp;</span></td></tr>");
                            }
                        }


                        oBuild.AppendLine("</table>");
                    }
                }

                oBuild.AppendLine("<br><br>");
                oBuild.AppendLine("<table><tr>");
                // Accept and decline are offered only for requests. The add button appears for
                // every method except CANCEL, so a reply shows just that one button.
                if (Method == VCalendarHelper.wfMethod.REQUEST)
                {
                    // REQUEST
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<input id=\"cmdAccept\" type=\"button\" value=\"" + sLabelAccept +
                                      "\" onclick=\"mAccept('" + Conversions.ToString(lMailId) + "')\"/></td>");
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<input id=\"cmdDecline\" type=\"button\" value=\"" + sLabelDecline +
                                      "\" onclick=\"mDecline('" + Conversions.ToString(lMailId) + "')\"/></td>");
                }

                if (!(Method == VCalendarHelper.wfMethod.CANCEL))
                {
                    // REPLY, REQUEST
                    oBuild.AppendLine(sTableCell);
                    oBuild.AppendLine("<input id=\"cmdAppointment\" type=\"button\" value=\"" + sLabelAppointAdd +
                                      "\" onclick=\"mAddAppointment('" + Conversions.ToString(lMailId) + "')\"/></td>");
                }

                oBuild.AppendLine("</tr></table>");
                oBuild.AppendLine("<div></div>");
                oBuild.AppendLine("</body>");
                oBuild.AppendLine("</html>");
            }

            return oBuild.ToString();
        }

        #endregion

        #region Kalenderdaten aus Planung

        /// <summary>
        /// Builds one event from the task rows of a planning, optionally narrowed to a single
        /// allocation. The first row supplies the event's data and series settings, and every row
        /// adds an attendee from its resource. For a series with a valid pattern, the stored tasks
        /// are compared with the generated occurrences. Each stored task that does not match
        /// becomes an extra event, cloned from the master, with a RECURRENCE-ID. A task that only
        /// references a series becomes an occurrence identified by the series' task ID.
        /// </summary>
        private void mCreateCalendarFromPlanning(int lPlanningID, int lPlanningAllocationID)
        {
            // The event list is replaced at once, so an exception later on leaves it empty or
            // holding only the master event.
            moCalendarEvents = new List<VCalendarEvent>();

            // TaskDueDate falls back to TaskDate when it is null. UserInitials comes from a left
            // join, so rows whose allocation has no resource still appear.
            string sQueryColumns =
                "TaskID,CreatorName,AttendeesSequence,AddressID,ContactID,TaskLocation,TaskText,TaskDesc,StartTime,EndTime,FromTime,ToTime,Importance,IsPrivate,Remind,EntityName,EntityID,TaskSeriesID,TaskCycle,ISNULL(TaskDueDate,TaskDate) as TaskDueDate";
            sQueryColumns += @",r.UserInitials";

            var sbQueryTables = new StringBuilder("tsTasks");
            sbQueryTables.Append(
                @" inner join tdResourcePlanningAllocation on tsTasks.ResourcePlanningID=tdResourcePlanningAllocation.PlanningID");
            sbQueryTables.Append(
                @" inner join tdResourcePlannings ON tdResourcePlannings.PlanningID=tdResourcePlanningAllocation.PlanningID");
            sbQueryTables.Append(
                @" left Join tdResources r ON tdResourcePlanningAllocation.ResourceID=r.ResourceID");

            // The IDs are integers turned into text. With an allocation ID of 0 or less, every
            // allocation of the planning is read.
            string sClause = @"tdResourcePlanningAllocation.PlanningID=" + Conversions.ToString(lPlanningID);
            if (lPlanningAllocationID > 0)
                sClause = DataTools.gsClauseAnd(sClause,
                    @"tdResourcePlanningAllocation.PlanningAllocationID=" + Conversions.ToString(lPlanningAllocationID));

            var oRst = DataMethods.grsGetDBRecordset(moClientInfo, sQueryColumns, sbQueryTables.ToString(), sClause,
                "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // When there are no rows, nothing is added and the list stays empty.
            if (oRst.EOF == false)
            {
                // Erst mal Organisator und Teilnehmer zusammentragen --> alle Aktivitäten einer Planung gehören zum gleichen Termin
                var sOrganizer = EMailAddress.GetDefaultEMail(moClientInfo, oRst.get_Item("CreatorName").sValue);

                // Organizer, UID, times, texts, sequence and privacy all come from the first row,
                // because all tasks of a planning belong to the same appointment. The task ID
                // becomes the UID.
                var oCalendarEvent = new VCalendarEvent(moClientInfo);
                oCalendarEvent.Organizer.Email = sOrganizer;
                oCalendarEvent.UID = oRst.get_Item("TaskID").sValue;
                // Times are converted to UTC here because serialization appends a literal Z
                // without converting.
                oCalendarEvent.DateStart = new CalendarDate(oRst.get_Item("FromTime").dtValue.ToUniversalTime());
                oCalendarEvent.DateEnd = new CalendarDate(oRst.get_Item("ToTime").dtValue.ToUniversalTime());
                oCalendarEvent.Summary = oRst.get_Item("TaskDesc").sValue;
                oCalendarEvent.Description = oRst.get_Item("TaskText").sValue;
                oCalendarEvent.Location = oRst.get_Item("TaskLocation").sValue;
                // AttendeesSequence becomes SEQUENCE, so any value of 0 or more is written out.
                oCalendarEvent.Sequence = oRst.get_Item("AttendeesSequence").lValue;
                if (oRst.get_Item("IsPrivate").bValue)
                    oCalendarEvent.Classification = "PRIVATE";
                else
                    oCalendarEvent.Classification = "PUBLIC";

                // Serien zusammenbasteln
                var lTaskSeriesID = (int) oRst.get_Item("TaskSeriesID").lValue;
                // The series ID and cycle are read before the loop advances, so they come from the
                // first row.
                int lTaskCycle = (int) oRst.get_Item("TaskCycle").lValue;
                var dtmEnd = oRst.get_Item("TaskDueDate").dtValue;
                // Alle Reservierungen beziehen
                while (oRst.EOF == false)
                {
                    // The loop starts on the first row, which has not been advanced yet, so the
                    // first task's resource is included. Each address is added once, checked with
                    // the event's own attendee test.
                    var sUserInitials = oRst.get_Item("UserInitials").sValue;
                    var sEntityName = oRst.get_Item("EntityName").sValue;
                    var lEntityID = (int) oRst.get_Item("EntityID").lValue;
                    EMailAddress oEntries = new EMailAddress();
                    oEntries.gInitFromResource(moClientInfo, sUserInitials, sEntityName, lEntityID);
                    if (!string.IsNullOrEmpty(oEntries.sEMail) && !oCalendarEvent.gbIsAttendee(oEntries.sEMail))
                    {
                        Attendee oAttendee = new Attendee();
                        oAttendee.Email = oEntries.sEMail;
                        // Für die Antwort auf ein Kalenderereignis ist max ein RSVP erlaubt
                        oAttendee.RSVP = String.Compare(oEntries.sEMail, sOrganizer) != 0;
                        // RSVP is false only when the address equals the organizer's in a
                        // case-sensitive comparison, so the organizer is never asked for an
                        // answer.
                        oCalendarEvent.Attendees.Add(oAttendee);
                    }

                    oRst.MoveNext();
                }

                // Die Zuordnung der UIDs geschieht in den jeweiligen Datenstrukturen
                moCalendarEvents.Add(oCalendarEvent);

                // Ergänzen von zusätzlichen Terminen aus einer Reihe
                if (lTaskSeriesID > 0)
                {
                    // Kalenderdaten werden ins RecurrencePattern geschoben
                    if (lTaskCycle > 0)
                    {
                        // Wiederholungseigenschaften
                        oCalendarEvent.Rule = new RecurrencePattern(moClientInfo, lTaskCycle, lTaskSeriesID);
                        // The master event was already added to the list before its rule is set
                        // here. The list holds the same object, so the rule and any later changes
                        // show up in the serialized output. A pattern without bSuccess is
                        // discarded in the else branch, so no RRULE is written for it.
                        if (oCalendarEvent.Rule.bSuccess)
                        {
                            // Termin auslesen
                            var oRstApps = DataMethods.grsGetDBRecordset(moClientInfo, @"TaskDate,TaskDueDate,TaskCycle",
                                "tsTasks", "TaskSeriesID=" + Conversions.ToString(lTaskSeriesID), "", "TaskDate",
                                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                            // The stored tasks of the series arrive ordered by TaskDate, so the
                            // first row is the earliest occurrence.
                            if (oRstApps.EOF == false)
                            {
                                // RulePeriods holds the occurrences generated from the pattern.
                                // Entries are removed from this collection below as they are
                                // matched or paired.
                                var colPeriods = oCalendarEvent.Rule.RulePeriods;

                                // Hinweis: der von Outlook im Kalendereintrag gesendete Termin soll der erste Termin sein, der in dorrador angezeigt wird.
                                if (colPeriods.Count > 0)
                                {
                                    // Zum Vergleich ist die Vergleichs-Methode wichtig, darum haben wir eine eigene Struktur, um die Gleichheitsprüfung zu machen, sie basiert auf date
                                    var cmpPeriod = new Period(oRstApps.get_Item("TaskDate").dtValue,
                                        oRstApps.get_Item("TaskDueDate").dtValue);
                                    // Period equality decides the matches. If the earliest stored
                                    // occurrence is not one of the generated periods, the master's
                                    // start and end move to the first generated period.
                                    if (colPeriods.Contains(cmpPeriod) == false)
                                    {
                                        // Den ersten gefundene mit dem Termin synchronisieren
                                        oCalendarEvent.DateStart = new CalendarDate(colPeriods[0].dtStart.ToUniversalTime());
                                        oCalendarEvent.DateEnd = new CalendarDate(colPeriods[0].dtEnd.ToUniversalTime());
                                    }

                                    var colPMissings = new List<Period>();
                                    // Stored tasks that match a generated period remove that
                                    // period; the rest are collected as deviating occurrences.
                                    // Afterwards colPeriods holds only generated periods that have
                                    // no matching task.
                                    while (!oRstApps.EOF)
                                    {
                                        // Terminstichtag finden, der abweicht
                                        cmpPeriod = new Period(oRstApps.get_Item("TaskDate").dtValue,
                                            oRstApps.get_Item("TaskDueDate").dtValue);
                                        // Zuerst mal raus, was beide besitzen
                                        if (colPeriods.Contains(cmpPeriod))
                                            colPeriods.Remove(cmpPeriod);
                                        else
                                            // Ansonsten kommt der in den Appointment Stack zur Zuordnung und dessen Löschung
                                            colPMissings.Add(cmpPeriod);

                                        oRstApps.MoveNext();
                                    }

                                    // Each deviating task is paired with the nearest unmatched
                                    // generated period, measured in whole days between their
                                    // starts. Example: generated starts fall on days 1, 8 and 15
                                    // of a month, and stored tasks on days 1, 8 and 16. Days 1 and
                                    // 8 match, day 16 deviates, and the nearest leftover is day
                                    // 15. So a clone with the day-16 times and a RECURRENCE-ID of
                                    // day 15 is added.
                                    foreach (var oPeriod in colPMissings)
                                    {
                                        // Einen gefundene Periode im ursprunglichen Termin an diesem Datum zuweisen
                                        // Aber zuerst die Nähe in Tagen finden
                                        var dtmStart = new CalendarDate(oPeriod.dtStart.ToUniversalTime());
                                        CalendarDate dtmClosestFound = null;
                                        // The starting distance of 999 days means a deviating task
                                        // 999 or more days from every leftover period is not
                                        // paired and adds no event. The strict comparison keeps
                                        // the earlier-listed period on ties.
                                        var lClosestDays =  999;
                                        Period oPClosestFound = null;
                                        foreach (var oPeriodMiss in colPeriods)
                                        {
                                            var lTmp = Math.Abs(dtmStart.dtDate.Subtract(oPeriodMiss.dtStart.Date).Days); 
                                            if (lTmp < lClosestDays)
                                            {
                                                lClosestDays = lTmp;
                                                // scheint nicht nötige, aber nur zur Sicherheit
                                                dtmClosestFound = new CalendarDate(oPeriodMiss.dtStart);
                                                oPClosestFound = oPeriodMiss;
                                            }
                                        }

                                        // The paired period is removed so that two deviating tasks
                                        // cannot claim the same occurrence.
                                        if (dtmClosestFound != null)
                                        {
                                            // Löschen, damit keine Wiederholungen auftreten, bei der gleichen Differenz
                                            colPeriods.Remove(oPClosestFound);
                                            // The clone keeps the master's UID and data but gets
                                            // the deviating task's own times. Its RECURRENCE-ID is
                                            // the paired generated start in the UTC format, which
                                            // names the occurrence the clone overrides.
                                            var oCalendarEventClone = (VCalendarEvent) oCalendarEvent.Clone();
                                            oCalendarEventClone.DateStart = dtmStart;
                                            oCalendarEventClone.DateEnd = new CalendarDate(oPeriod.dtEnd.ToUniversalTime());

                                            // WICHTIG, mit der RecurrenceID den Termin ändern können
                                            oCalendarEventClone.RecurrenceId = dtmClosestFound.ToString(sDateTimeFormatUniversal);
                                            moCalendarEvents.Add(oCalendarEventClone);
                                        }

                                        // Ansonsten war der Seriententerminsatz zwischen den Terminen nicht synchron, es werden manuell zusätzlich Termine geändert.
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A pattern that failed emits no RRULE, and the generated occurrences
                            // are not compared.
                            oCalendarEvent.Rule = null;
                        }
                    }
                    else
                    {
                        // Nicht Serienmäßige Termine, die aber einen Verweis auf die Serie haben
                        int lCurrentTaskID = DataMethods.glGetDBValue(moClientInfo, "TaskID", "tsTaskSeries",
                            @"TaskSeriesID=" + Conversions.ToString(lTaskSeriesID), 0,
                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        // A task with a series ID but a cycle of 0 is sent as an occurrence of the
                        // series' task. The UID becomes that task's ID, and the RECURRENCE-ID
                        // becomes the event's own start in the UTC format. If the series row gives
                        // no task ID, the event keeps its own UID.
                        if (lCurrentTaskID > 0)
                        {
                            // Termin wird verändert, da es sich um einen Termin mit Serienteinträgen handelt, ist die UID etwas anders:
                            // Serientermin der auf einen schon vorher angelegten Termin zeigt (das kann hier der Fall sein)
                            // Beispiel, Termin hat Reihe (TaskSeriesID) 8000 und wird 11.03.2015 liegt, es existiert der Vorgängereintrag am 04.03.2015, hat aber TaskCycle=0
                            oCalendarEvent.UID = lCurrentTaskID.ToString();
                            // wichtig, dass die Reihenfolge gleich bleibt, sonst wird beim Antwortenden hier der falsche Termin ausgewählt
                            oCalendarEvent.RecurrenceId = oCalendarEvent.DateStart.ToString(sDateTimeFormatUniversal);
                        }
                    }
                }
            }
        }

        #endregion

        #region utilities ...

        /// <summary>
        /// Parses an iCalendar object into a VCalObj
        /// </summary>
        /// <param name="asData">Zeilen des iCalendar-Objekts</param>
        /// <returns>True wenn erfolgreich abgelaufen, False wenn nicht</returns>
        private bool mbGetCalendarEvents(string[] asData)
        {
            // Parses the lines in two passes. moGetTimezones first collects all VTIMEZONE blocks.
            // This loop then gathers each VEVENT block, keeping any VALARM block inside it apart,
            // and builds one VCalendarEvent from each. Lines are trimmed and quoted-printable
            // decoded before they are examined. Returns true, and sets bInitialized, only when at
            // least one event was built.
            moCalendarEvents = new List<VCalendarEvent>();
            Dictionary<string, VTimezone> dicTimezone = moGetTimezones(asData);
            StringBuilder oVarr = null;
            StringBuilder oVarrAlarm = null;
            string sAlarmText = string.Empty;
            // The loop bound is the last index, so an empty array runs no iterations and yields
            // false.
            int lCount = checked(asData.Length - 1);
            for (int lData = 0; lData <= lCount; lData = checked(lData + 1))
            {
                // Trimming removes the line feed left over from splitting at carriage returns, as
                // well as fold indentation, so the comparisons see the bare content line.
                string sData = asData[lData].Trim();
                sData = VCalendarHelper.msDecodeQuotedPrintable(sData);

                if (sData.StartsWith("METHOD:"))
                {
                    string sText = VCalendarHelper.msGetText(sData, "METHOD");
                    // A METHOD line anywhere sets the method. If the text names no wfMethod
                    // member, TryParse writes the enum's default value into the field, replacing
                    // REQUEST.
                    Enum.TryParse(sText, out lMethod);
                }

                if (String.Equals(sData, "BEGIN:VEVENT", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // A new event buffer starts and the previous event's alarm text is cleared. A
                    // BEGIN:VEVENT inside an unfinished event throws away the lines gathered so
                    // far.
                    oVarr = new StringBuilder();
                    sAlarmText = string.Empty;
                }

                // Alarm-Text extrahieren
                if (oVarr != null)
                {
                    // Alarm lines, including BEGIN:VALARM and END:VALARM, go only to the alarm
                    // buffer and are not part of the event text. At END:VALARM the whole block
                    // becomes the current event's alarm text, so only the last VALARM of an event
                    // is kept.
                    if (String.Equals(sData, "BEGIN:VALARM", System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        oVarrAlarm = new StringBuilder();
                    }

                    // Every line that is not a continuation is preceded by a line break, so each
                    // buffer starts with one. A continuation is joined to the previous line after
                    // trimming, so "LOCATION:Room" followed by a folded " 12" becomes
                    // "LOCATION:Room12".
                    if (oVarrAlarm != null)
                    {
                        // einrückungen springen nicht in eine neue Zeile, da die Lesefunktionen hier anders arbeiten müssen
                        if (!(asData[lData].StartsWith("\n\t") || asData[lData].StartsWith("\n ")))
                            oVarrAlarm.AppendLine();

                        oVarrAlarm.Append(sData);
                        if (String.Equals(sData, "END:VALARM", StringComparison.CurrentCultureIgnoreCase))
                        {
                            sAlarmText = oVarrAlarm.ToString();
                            oVarrAlarm = null; // StringBuilder löschen
                        }
                    }
                    else
                    {
                        // einrückungen springen nicht in eine neue Zeile, da die Lesefunktionen hier anders arbeiten müssen
                        if (!(asData[lData].StartsWith("\n\t") || asData[lData].StartsWith("\n ")))
                            oVarr.AppendLine();
                        // Fälle, bei denen der veranstaltungsort über mehrere absätze geht
                        oVarr.Append(sData);
                    }
                }

                // An END:VEVENT outside an event is ignored. The event text passed on includes its
                // own BEGIN and END lines, together with the alarm text and the time zone map from
                // the first pass.
                if (String.Equals(sData, "END:VEVENT", StringComparison.CurrentCultureIgnoreCase) && oVarr != null)
                {
                    moCalendarEvents.Add(new VCalendarEvent(moClientInfo, oVarr.ToString(), sAlarmText, dicTimezone));
                    oVarr = null; // StringBuilder löschen
                    oVarrAlarm = null;
                }
            }

            mbInitialized = moCalendarEvents.Count > 0;
            return mbInitialized;
        }

        /// <summary>
        /// Collects every VTIMEZONE block, its BEGIN and END lines included, with each trimmed and
        /// decoded line on a line of its own, so folded lines are not joined here. Blocks are keyed
        /// by TZID. A later block with the same TZID replaces an earlier one, and blocks without a
        /// TZID are dropped.
        /// </summary>
        private Dictionary<string, VTimezone> moGetTimezones(string[] asData)
        {
            var dicTimezone = new Dictionary<string, VTimezone>();
            StringBuilder oVarr = null;
            int lCount = checked(asData.Length - 1);
            for (int lData = 0; lData <= lCount; lData = checked(lData + 1))
            {
                string sData = asData[lData].Trim();
                sData = VCalendarHelper.msDecodeQuotedPrintable(sData);

                if (String.Equals(sData, "BEGIN:VTIMEZONE", StringComparison.CurrentCultureIgnoreCase))
                    oVarr = new StringBuilder();
                if (oVarr != null)
                    oVarr.AppendLine(sData);
                if (String.Equals(sData, "END:VTIMEZONE", StringComparison.CurrentCultureIgnoreCase) && oVarr != null)
                {
                    var oVTimezone = new VTimezone(oVarr.ToString());
                    if (!String.IsNullOrEmpty(oVTimezone.TZID))
                        dicTimezone[oVTimezone.TZID] = oVTimezone;
                    
                    oVarr = null; // StringBuilder löschen
                }
            }

            return dicTimezone;
        }

        #endregion

        #region Kalenderereignis

        /// <summary>
        /// Set the participation status to given value for this EMail.
        /// </summary>
        /// <param name="sEmail">EMail-Adresse, für die die Teilnehmereigenschaft gesetzt werden soll</param>
        /// <param name="lPartstat">Teilnehmereigenschaft (wfPartstat)</param>
        /// <returns>True, wenn acceptierung für diese E-MailAdresse gesetzt, sonst False</returns>
        private bool mbSetParticipationStatus(string sEmail, VCalendarHelper.wfPartstat lPartstat)
        {
            // Walks all attendees of all events. Those whose address matches, ignoring case, get
            // the status name and RSVP true; every other attendee gets RSVP false. The flags stay
            // changed afterwards, so a later REQUEST serialization also carries RSVP=FALSE for
            // them. Returns whether any attendee matched.
            bool bFound = false;
            foreach (var oEvent in moCalendarEvents)
            {
                foreach (var oAttendee in oEvent.Attendees)
                {
                    // Rückantwort für diese E-Mail setzen
                    if (string.Equals(sEmail, oAttendee.Email, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The wfPartstat member's name is stored as the status text that becomes
                        // PARTSTAT.
                        oAttendee.ParticipationStatus = lPartstat.ToString();
                        // RSVP sollte in diesem Falle true sein
                        oAttendee.RSVP = true;
                        bFound = true;
                    }
                    else
                        // ansonsten ist nur ein RSVP für diese EMail die Rückantwort
                        oAttendee.RSVP = false;
                }
            }

            return bFound;
        }

        // ob bestimmte E-Mail-Adresse explizit als Teilnehmer im Kalenderereignis steht       
        public bool gbIsAttendee(string sEmail)
        {
            // Returns true as soon as any event lists the address; the comparison itself is done
            // by each event.
            foreach (var oEvent in moCalendarEvents)
            {
                if (oEvent.gbIsAttendee(sEmail))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Erstellt einen Verfügbarkeits-Antwort
        /// </summary>
        /// <param name="sEmail">EMail-Adresse des Teilnehmers, dessen Verfügbarkeits-Antwort generiert werden soll (muss vorhanden sein)</param>
        /// <param name="lPartstat">Teilnehmereigenschaft (wfPartstat)</param>
        /// <returns>Verfügbarkeits-Antwort</returns>
        public string gsReply(string sEmail, VCalendarHelper.wfPartstat lPartstat)
        {
            // Returns an empty string when the address is not an attendee of any event. Otherwise
            // it returns REPLY text that, because of the RSVP reset, lists only the answering
            // attendee. The stored Method stays unchanged.
            if (mbSetParticipationStatus(sEmail, lPartstat))
                return ToString(VCalendarHelper.wfMethod.REPLY);
            else
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
