/*
 * Tests mail sending, mail parsing and iCalendar recurrence. Sending tests start a one-shot fake
 * SMTP server on a free loopback port and point an email client or an outbox folder at it. They
 * then wait for the server task to return what the client sent and check its envelope commands and
 * message text. The parsing test feeds a hand-built MIME message to MessageMimeRebex and checks
 * the resulting EMail. The calendar tests check the dates produced by VCalendar and
 * RecurrencePattern. Each test logs in a throwaway user created in the constructor and removed in
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.MailTools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>J58 mail (046): SMTP sending (System.Net.Mail client and the Rebex path), parsing a received mail, iCalendar rules.</summary>
    public sealed class SysEmailTests : IDisposable
    {
        private const string msApp = "SysEmailTests";
        private readonly ClientInfo moClientInfo;

        public SysEmailTests()
        {
            // User SET is recreated for each test with language D; any leftover row is deleted
            // first.
            Exec("DELETE FROM tsUsers WHERE UserInitials='SET'; INSERT INTO tsUsers (UserInitials, UserName, UserPwd, UserLanguage, InActive) VALUES ('SET', 'sysemail', '"
                + UserPwd.gsGetPWDHash(null, "SET", "secret") + "', 'D', 0)");
            // The session collects errors from every client call, and tests read failures from its
            // oErrors.
            moClientInfo = ClientInfoMethods.goCreateClientInfo("sysemail", StringFunctions.gsEncryptString("secret"), msApp);
        }

        public void Dispose()
        {
            ClientLogin.gbLogoff(moClientInfo);
            Exec("DELETE FROM tsUsers WHERE UserInitials='SET'");
        }

        /// <summary>
        /// Runs raw SQL on its own connection, outside the session. DORRADOR_DB overrides the
        /// default connection string.
        /// </summary>
        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>One-connection SMTP server on 127.0.0.1; recipients containing sReject get 550. Returns the dialogue.</summary>
        private static Task<string> mSmtpServer(out int lPort, string sReject = null)
        {
            // Port 0 lets the OS choose a free port. It is read after Start, before the task runs,
            // so the caller can connect at once.
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            lPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            return Task.Run(() =>
            {
                var sb = new StringBuilder();
                try
                {
                    // Waits up to 20 seconds for a single client. If none connects, the task
                    // returns an empty transcript.
                    var oAccept = oListener.AcceptTcpClientAsync();
                    if (!oAccept.Wait(20000)) return "";
                    using (var oClient = oAccept.Result)
                    using (var oStream = oClient.GetStream())
                    {
                        // A read timeout raises IOException, which the catch below swallows so the
                        // transcript collected so far is still returned.
                        oStream.ReadTimeout = 20000;
                        var oReader = new StreamReader(oStream, Encoding.ASCII);
                        // SMTP lines end in CRLF. AutoFlush sends each reply at once, because the
                        // client waits for it before its next command.
                        var oWriter = new StreamWriter(oStream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                        oWriter.WriteLine("220 localhost ESMTP");
                        for (string s = oReader.ReadLine(); s != null; s = oReader.ReadLine())
                        {
                            // Only the client's lines are recorded, not the server replies, so
                            // tests check commands such as RCPT TO and the message headers.
                            sb.AppendLine(s);
                            string sCmd = s.ToUpperInvariant();
                            // The reject branch comes before the generic RCPT reply, so a matching
                            // recipient gets 550 instead of 250.
                            if (sCmd.StartsWith("EHLO") || sCmd.StartsWith("HELO")) oWriter.WriteLine("250 localhost");
                            else if (sCmd.StartsWith("RCPT") && sReject != null && s.Contains(sReject)) oWriter.WriteLine("550 5.1.1 mailbox unavailable");
                            else if (sCmd == "DATA")
                            {
                                oWriter.WriteLine("354 go ahead");
                                // Message lines up to the lone dot that ends DATA go into the
                                // transcript too.
                                for (string d = oReader.ReadLine(); d != null && d != "."; d = oReader.ReadLine()) sb.AppendLine(d);
                                oWriter.WriteLine("250 queued");
                            }
                            else if (sCmd == "QUIT") { oWriter.WriteLine("221 bye"); break; }
                            else if (sCmd == "RSET" || sCmd.StartsWith("MAIL") || sCmd.StartsWith("RCPT") || sCmd == "NOOP") oWriter.WriteLine("250 OK");
                            else oWriter.WriteLine("502 not implemented");
                        }
                    }
                }
                catch (IOException) { }
                finally { oListener.Stop(); }
                // The listener has already been stopped in finally, so each call serves exactly
                // one connection.
                return sb.ToString();
            });
        }

        [Fact]
        public void SendDirectDeliversHtmlMailWithPlainTextFallback()
        {
            // The server starts before the send so its listener is already up.
            var oServer = mSmtpServer(out int lPort);
            var oClient = new EmailClient { sSMTPServer = "127.0.0.1", lSMTPPort = lPort };
            // The error text serves as the assertion message, so a failed send shows why. An HTML
            // body must arrive with both an HTML and a plain text part.
            Assert.True(oClient.bSendDirect(moClientInfo, "kunde@example.test", "shop@example.test", "Rechnung", "<p>Guten Tag</p>", wfEnumBodyFormat.HTML), moClientInfo.oErrors.sErrText());
            // Waiting for the task ensures the whole dialogue up to QUIT is captured before the
            // checks.
            Assert.True(oServer.Wait(20000));
            string s = oServer.Result;
            Assert.Contains("RCPT TO:<kunde@example.test>", s);
            Assert.Contains("Subject: Rechnung", s);
            Assert.Contains("text/html", s);
            Assert.Contains("text/plain", s);
        }

        [Fact]
        public void RebexClientSendsImportantMultipartMail()
        {
            var oServer = mSmtpServer(out int lPort);
            var oClient = new EmailClientRebex { sSMTPServer = "127.0.0.1", lSMTPPort = lPort };
            // The two semicolon-separated recipients must each get their own RCPT TO. High
            // importance must appear as X-Priority 2 in a multipart/alternative message.
            Assert.True(oClient.bSendDirect(moClientInfo, "a@example.test;b@example.test", "shop@example.test", "Angebot", "<p>Hallo</p>", wfEnumBodyFormat.HTML, lImportance: wfEnumImportance.High), moClientInfo.oErrors.sErrText());
            Assert.True(oServer.Wait(20000));
            string s = oServer.Result;
            Assert.Contains("RCPT TO:<a@example.test>", s);
            Assert.Contains("RCPT TO:<b@example.test>", s);
            Assert.Contains("multipart/alternative", s);
            Assert.Contains("X-Priority: 2", s);
        }

        [Fact]
        public void RebexClientReportsRejectedRecipient()
        {
            // Any RCPT line containing nobody@ gets 550 from the fake server.
            var oServer = mSmtpServer(out int lPort, "nobody@");
            var oClient = new EmailClientRebex { sSMTPServer = "127.0.0.1", lSMTPPort = lPort };
            // The send returns false, and the error text names the rejected address.
            Assert.False(oClient.bSendDirect(moClientInfo, "nobody@example.test", "shop@example.test", "Test", "Text", wfEnumBodyFormat.Text));
            Assert.Contains("nobody@example.test", moClientInfo.oErrors.sErrText());
            // Waiting lets the server finish and stop its listener before the test ends.
            oServer.Wait(20000);
        }

        [Fact]
        public void ReceivedMailIsParsedIntoAddressesBodyAndAttachment()
        {
            // The message has two To addresses, an encoded-word subject and X-Priority 1. It also
            // has a read-receipt header and a multipart body with an HTML part and a base64 PDF
            // attachment.
            string sMail = "From: \"Max Muster\" <max@example.test>\r\nTo: info@example.test, \"Vertrieb\" <sales@example.test>\r\n"
                + "Subject: =?utf-8?Q?Anfrage_=C3=84nderung?=\r\nDate: Mon, 2 Mar 2026 10:15:00 +0100\r\nMessage-ID: <abc123@example.test>\r\n"
                + "X-Priority: 1\r\nDisposition-Notification-To: max@example.test\r\nMIME-Version: 1.0\r\n"
                + "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>Bitte \u00e4ndern</p>\r\n"
                + "--b1\r\nContent-Type: application/pdf; name=\"auftrag.pdf\"\r\nContent-Disposition: attachment; filename=\"auftrag.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                + Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 test")) + "\r\n--b1--\r\n";
            // The raw message is passed as UTF-8 bytes.
            var oMime = new MessageMimeRebex(moClientInfo, 0, "P1", Encoding.UTF8.GetBytes(sMail), "");
            Assert.True(oMime.gbParseMail(false));
            EMail o = oMime.Mail;
            // The encoded subject must be decoded, and the Message-ID comes back without its angle
            // brackets.
            Assert.Equal("Anfrage \u00c4nderung", o.sSubject);
            Assert.Equal("abc123@example.test", o.sMessageID);
            Assert.Equal("max@example.test", o.oFrom.sEMail);
            // The display name of From is split off from its address.
            Assert.Equal("Max Muster", o.oFrom.sEMailAlias);
            // Both To entries keep their order and lose their display names.
            Assert.Equal(new[] { "info@example.test", "sales@example.test" }, o.colTo.Cast<EMailAddress>().Select(a => a.sEMail).ToArray());
            // Disposition-Notification-To becomes the notify address, and X-Priority 1 maps to
            // High.
            Assert.Equal("max@example.test", o.oNotifyAddress.sEMail);
            Assert.Equal(wfEnumImportance.High, o.lPriority);
            // The HTML part goes into the body collection and the PDF into the attachments,
            // decoded from base64 back to its original bytes.
            Assert.Contains("Bitte \u00e4ndern", o.colMailBody.Cast<EMailContent>().Single(c => c.sContentType == "text/html").sContentBody);
            EMailContent oPdf = o.colAttachments.Cast<EMailContent>().Single();
            Assert.Equal("auftrag.pdf", oPdf.sContentTypeName);
            Assert.Equal("%PDF-1.4 test", Encoding.ASCII.GetString(oPdf.asContentBody));
        }

        [Fact]
        public void SaveMailStoresItInTheSendersOutboxAndSendsItWithTheOutboxServer()
        {
            // The server starts first so its port can be written into the folder properties.
            var oServer = mSmtpServer(out int lPort);
            // Folder 9001 is an outgoing folder owned by '*'. Its properties give the sender
            // address and the fake server's host and port. Leftovers of the folder are removed
            // first.
            Exec("DELETE FROM tdMailFolders WHERE MailFolderID=9001; DELETE FROM tdMailFolderProperties WHERE MailFolderID=9001; DELETE FROM tdMailInfos WHERE FolderID=9001;"
                + "INSERT INTO tdMailFolders (MailFolderID, MailFolderName, MailFolderType, Owner) VALUES (9001, 'Postausgang', 'mfOutgoing', '*');"
                + "INSERT INTO tdMailFolderProperties VALUES (9001, 'EMail', 'shop@example.test'), (9001, 'Server', '127.0.0.1'), (9001, 'Port', '" + lPort + "')");
            try
            {
                int lMailID = 0, lContactID = 0;
                // The sender matches the folder's EMail property. The mail is expected to be
                // stored in folder 9001 and sent through that folder's server.
                Assert.True(MailTools.gbSaveMail(moClientInfo, ref lMailID, ref lContactID, "shop@example.test", "kunde@example.test", "", "", "Auftrag 4711", "<p>Danke</p>", 0, true), moClientInfo.oErrors.sErrText());
                Assert.True(lMailID > 0);
                Assert.Equal("Auftrag 4711", DataMethods.gsGetDBValue(moClientInfo, "Subject", "tdMailInfos", "FolderID=9001 AND MailID=" + lMailID));
                Assert.True(oServer.Wait(20000));
                Assert.Contains("Subject: Auftrag 4711", oServer.Result);
            }
            finally
            {
                // Address and content rows go first, because their subqueries find the mails
                // through tdMailInfos rows, which are deleted last.
                Exec("DELETE FROM tdMailAddresses WHERE MailID IN (SELECT MailID FROM tdMailInfos WHERE FolderID=9001); DELETE FROM tdMailContents WHERE MailID IN (SELECT MailID FROM tdMailInfos WHERE FolderID=9001);"
                    + "DELETE FROM tdMailFolders WHERE MailFolderID=9001; DELETE FROM tdMailFolderProperties WHERE MailFolderID=9001; DELETE FROM tdMailInfos WHERE FolderID=9001;");
            }
        }

        [Fact]
        public void InvitationIsReadWithMethodAttendeesAndRule()
        {
            string sIcs = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:evt-1@example.test\r\nSUMMARY:Projektrunde\r\n"
                + "DTSTART:20260105T080000Z\r\nDTEND:20260105T090000Z\r\nRRULE:FREQ=DAILY;INTERVAL=2;COUNT=4\r\n"
                + "ORGANIZER;CN=Max Muster:mailto:max@example.test\r\nATTENDEE;CN=Eva;RSVP=TRUE:mailto:eva@example.test\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            // The calendar is read from a stream. bInitialized reports whether parsing succeeded.
            var oCal = new VCalendar(moClientInfo, new MemoryStream(Encoding.UTF8.GetBytes(sIcs)));
            Assert.True(oCal.bInitialized);
            Assert.Equal(VCalendarHelper.wfMethod.REQUEST, oCal.Method);
            VCalendarEvent oEvent = oCal.CalendarEvents.Single();
            Assert.Equal("Projektrunde", oEvent.Summary);
            // DTSTART is in UTC and is compared as 08:00. DateTime equality ignores Kind, so this
            // checks that the clock time is not shifted.
            Assert.Equal(new DateTime(2026, 1, 5, 8, 0, 0), oEvent.DateStart.dtDate);
            Assert.Equal("eva@example.test", oEvent.Attendees.Single().Email);
            // Every second day, four times from 5 January, gives 5, 7, 9 and 11 January, so the
            // last period starts on the 11th at 08:00.
            Assert.Equal(new DateTime(2026, 1, 11, 8, 0, 0), oEvent.Rule.Periods.Last().dtStart);
        }

        [Fact]
        public void MonthlyRuleWithSetPositionYieldsSecondTuesdays()
        {
            // BYSETPOS=2 with BYDAY=TU picks the second Tuesday of each month: 13 January, 10
            // February and 10 March 2026, three occurrences by COUNT.
            var oRule = new RecurrencePattern(moClientInfo, "FREQ=MONTHLY;INTERVAL=1;COUNT=3;BYDAY=TU;BYSETPOS=2",
                new CalendarDate(new DateTime(2026, 1, 13, 9, 0, 0)), new CalendarDate(new DateTime(2026, 1, 13, 10, 30, 0)));
            Assert.Equal(new[] { new DateTime(2026, 1, 13, 9, 0, 0), new DateTime(2026, 2, 10, 9, 0, 0), new DateTime(2026, 3, 10, 9, 0, 0) },
                oRule.Periods.Select(p => p.dtStart).ToArray());
            // The series ends at the last start plus the event's 90-minute length, which is 10
            // March at 10:30.
            Assert.Equal(new DateTime(2026, 3, 10, 10, 30, 0), oRule.dtSeriesEndDate);
        }

        [Fact]
        public void WeeklyRuleEveryOtherWeekStopsAtUntil()
        {
            // Every other week on Monday and Thursday from Monday 2 March gives 2 and 5 March,
            // skips the week of 9 March, then gives 16 and 19 March. 30 March lies past UNTIL, 20
            // March.
            var oRule = new RecurrencePattern(moClientInfo, "FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,TH;WKST=MO;UNTIL=20260320T000000",
                new CalendarDate(new DateTime(2026, 3, 2, 8, 0, 0)), new CalendarDate(new DateTime(2026, 3, 2, 9, 0, 0)));
            Assert.Equal(new[] { new DateTime(2026, 3, 2, 8, 0, 0), new DateTime(2026, 3, 5, 8, 0, 0), new DateTime(2026, 3, 16, 8, 0, 0), new DateTime(2026, 3, 19, 8, 0, 0) },
                oRule.RuleDates.ToArray());
        }
    }
}
