/*
 * Reads and writes iCalendar text and links calendar data to the application's records. The regex
 * helpers pull a property value, a property value plus one parameter, or every value of a repeated
 * property out of raw content, all built on the shared mOptions. mAppendLongLine folds output
 * lines, while mAddIntegerValues and mlGetDayOfWeek turn recurrence-rule parts into numbers and
 * weekdays. The public entry points hand the work to VCalendar, mlGetResourceFromEmail maps an
 * email address to a resource through the database, and the quoted-printable pair decodes encoded
 * lines.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using DocumentTools = dorrador.Sys.Document.DocumentTools;
using System.Linq;
namespace dorrador.Sys.Email
{
    [Microsoft.VisualBasic.CompilerServices.StandardModule()]
    public sealed class VCalendarHelper
    {

        /// <summary>
        /// IgnorePatternWhitespace makes the regex engine ignore the literal spaces in the patterns
        /// below, so "(NAME) (:value)" needs the colon directly after the name; IgnoreCase lets
        /// "summary:" match too.
        /// </summary>
        private static readonly System.Text.RegularExpressions.RegexOptions mOptions = (((RegexOptions)(RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace)));


        /// <summary>
        /// sName goes into the pattern unescaped and also serves as the capture group name. The
        /// match is not anchored to a line start and stops at the first line break, so
        /// "SUMMARY:Team" gives "Team", but "SUMMARY;LANGUAGE=de:Team" does not match this
        /// overload.
        /// </summary>
        internal static string msGetText(string sContent, string sName)
        {
            string msGetTextRet = default;
            Regex oReg = new Regex(@"(?<sElement>(" + sName + @")) (:(?<" + sName + @">[^\n\r]*))",
            mOptions);
            var oMatch = oReg.Match(sContent);
            if (oMatch.Success)
                msGetTextRet = oMatch.Groups[sName].Value;
            // A failed match leaves the result at default, so a missing property comes back as an
            // empty string.
            if (msGetTextRet is null)
                msGetTextRet = string.Empty;
            return msGetTextRet;
        }

        /// <summary>
        /// Between the name and the colon, the pattern allows any number of ";PARAM=value"
        /// segments, all with the given parameter name. For "LOCATION;LANGUAGE=de:Room 1" and
        /// parameter LANGUAGE it returns "Room 1" and sets sParamValue to "de". Any other parameter
        /// in between prevents the match.
        /// </summary>
        internal static string msGetText(string sContent, string sName, string sOptionalParamName, ref string sParamValue)
        {

            string msGetTextRet = default;
            Regex oReg = new Regex(@"(?<sElement>(" + sName + @")) (;" + sOptionalParamName + @"=(?<" + sOptionalParamName + @">([^:]*)))* (:(?<" + sName + @">[^\n\r]*))",
            mOptions);
            var oMatch = oReg.Match(sContent);
            if (oMatch.Success)
            {
                msGetTextRet = oMatch.Groups[sName].Value;
                // On a match without the parameter, sParamValue becomes empty. Without a match it
                // keeps the caller's value.
                sParamValue = oMatch.Groups[sOptionalParamName].Value;
            }

            if (msGetTextRet is null)
                msGetTextRet = string.Empty;
            return msGetTextRet;
        }

        /// <summary>
        /// Collects every occurrence of sName in order. Any text up to the first colon, such as
        /// parameters, is skipped, and the rest of the line is taken. Two ATTENDEE lines give two
        /// entries, and no occurrence gives an empty array.
        /// </summary>
        internal static string[] mGetNameList(string sContent, string sName)
        {
            List<string> arrRet = new List<string>();

            Regex oReg = new Regex(@"(?<sElement>(" + sName + @")) ([^:]*)* (:(?<" + sName + @">[^\n\r]*))",
                mOptions);
            var oCollection = oReg.Matches(sContent);
            if (oCollection is not null)
            {
                foreach (Match oMatch in oCollection)
                {
                    if (oMatch.Success)
                        arrRet.Add(oMatch.Groups[sName].Value);
                }
            }

            return arrRet.ToArray();
        }

        /// <summary>
        /// Uses a fold width of 75 characters.
        /// </summary>
        internal static void mAppendLongLine(System.Text.StringBuilder sb, string sLine)
        {
            mAppendLongLine(sb, sLine, 75);
        }
        internal static void mAppendLongLine(System.Text.StringBuilder sb, string sText, int lMaxLength)
        {
            // Embedded line breaks are removed first so that each folded chunk holds only content.
            sText = sText.Replace("\r", string.Empty).Replace("\n", string.Empty);
            if (sText.Length > lMaxLength)
            {
                // With 160 characters and width 75, count is 2. The output is chars 0-74, then a
                // tab followed by 75-149, then a tab followed by 150-159.
                int count = sText.Length / lMaxLength;
                for (int i = 0, loopTo = count - 1; i <= loopTo; i++)
                {
                    sb.AppendLine(sText.Substring(i * lMaxLength, lMaxLength));
                    sb.Append("\t");
                }
                sb.AppendLine(sText.Substring(count * lMaxLength));
            }
            else
                sb.AppendLine(sText);
        }

        /// <summary>
        /// Adds each comma-separated part as an int, so "1,15" adds 1 and 15 and "-1" is accepted.
        /// An empty part such as in "1,,2" makes Convert.ToInt32 throw.
        /// </summary>
        internal static void mAddIntegerValues(System.Collections.Generic.IList<int> oList, string sValues)
        {
            string[] arr = sValues.Split(',');

            foreach (var sValue in arr)
                oList.Add(Convert.ToInt32(sValue));
        }

        /// <summary>
        /// The member names are spelled the same as the iCalendar FREQ values.
        /// </summary>
        public enum wfFrequencyType
        {
            SECONDLY = 0,
            MINUTELY,
            HOURLY,
            DAILY,
            WEEKLY,
            MONTHLY,
            YEARLY
        }

        internal static DayOfWeek mlGetDayOfWeek(string value)
        {
            // ToUpper makes the codes case-insensitive. A null value throws before the switch is
            // reached.
            switch ((value.ToUpper() ?? ""))
            {
                case "SU":
                    {
                        return DayOfWeek.Sunday;
                    }
                case "MO":
                    {
                        return DayOfWeek.Monday;
                    }
                case "TU":
                    {
                        return DayOfWeek.Tuesday;
                    }
                case "WE":
                    {
                        return DayOfWeek.Wednesday;
                    }
                case "TH":
                    {
                        return DayOfWeek.Thursday;
                    }
                case "FR":
                    {
                        return DayOfWeek.Friday;
                    }
                case "SA":
                    {
                        return DayOfWeek.Saturday;
                    }
            }

            // An unknown code gives Sunday, the same result as "SU".
            return DayOfWeek.Sunday;
        }

        /// <summary>
        /// The numbering from SU = 0 to SA = 6 equals the numeric values of System.DayOfWeek.
        /// </summary>
        public enum wfWeekday
        {
            SU = 0,
            MO,
            TU,
            WE,
            TH,
            FR,
            SA
        }

        public enum wfMethod
        {
            PUBLISH = 0,
            REQUEST,
            REPLY,
            ADD,
            CANCEL,
            REFRESH,
            COUNTER,
            DECLINECOUNTER
        }

        internal enum wfActions
        {
            AUDIO = 0,
            DISPLAY,
            EMAIL
        }

        internal enum wfPriority
        {
            HIGH = 0,
            MEDIUM,
            LOW
        }

        /// <summary>
        /// NEEDSACTION stands for the hyphenated PARTSTAT value, because identifiers cannot contain
        /// a hyphen.
        /// </summary>
        public enum wfPartstat
        {
            NEEDSACTION = 0,
            ACCEPTED,
            DECLINED,
            TENTATIVE,
            DELEGATED
        }

        internal enum wfTimezoneType
        {
            STANDARD = 0,
            DAYLIGHT
        }

        /// <summary>
        /// ASP code zu Email oder Termin erzeugen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMailId"></param>
        /// <returns></returns>
        public static string gbWriteAspAppointment(ClientInfo oClientInfo, int lMailId)
        {
            // A non-positive id, or a mail that VCalendar cannot initialise from, gives an empty
            // string.
            if (lMailId > 0)
            {
                VCalendar oVCalendar = new VCalendar(oClientInfo);
                if (oVCalendar.gbInitFromEmail(lMailId))
                    return oVCalendar.gbWriteAspAppointment(lMailId);
            }

            return string.Empty;
        }

        /// <summary>
        /// CreateAppointmentsFromDocument
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lDocumentId"></param>
        public static System.Collections.Generic.List<int> gCreateAppointmentsFromDocument(ClientInfo oClientInfo, 
            int lDocumentId)
        {
            // The result stays null, not an empty list, when the id is not positive or the
            // document is not an .ics file, so callers must check for null.
            System.Collections.Generic.List<int> oRet = null;

            if (lDocumentId > 0)
            {
                string sFileName = Document.DocDocumentsT.gsGetDocumentName(oClientInfo, lDocumentId, false);

                // The extension test ignores case, so ".ICS" is accepted.
                if (!string.IsNullOrEmpty(sFileName) && 
                    sFileName.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
                {
                    var oVCalendar = new VCalendar(oClientInfo, DocumentTools.galGetDocumentBinaryData(oClientInfo, lDocumentId));
                    if (oVCalendar != null)
                        oRet = oVCalendar.gCreateAppointmentsFromCalendar();
                }
            }

            return oRet;
        }

        /// <summary>
        /// Returns a ResourceID or 0 and fills the ref parameters. The first lookup uses the user
        /// whose UserEMail equals the address. The fallback scans resources with an address or
        /// entity, highest AddressID first, and checks the address rows for the email.
        /// </summary>
        internal static int mlGetResourceFromEmail(ClientInfo oClientInfo, string sEmail, ref string sEntity, ref int lEntityID, ref int lAddressID)
        {
            if (string.IsNullOrEmpty(sEmail))
                return 0;

            //Adressbucheintrag
            string sUserInitials = DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tsUsers", "UserEMail=" + sEmail.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            FastRecordset frs;
            if (!string.IsNullOrEmpty(sUserInitials))
            {
                // Field indices follow this select list: 0 ResourceID, 1 EntityName, 2 EntityID, 3
                // AddressID.
                frs = DataMethods.gfrsGetFastRecordset(oClientInfo
                    , "ResourceID,EntityName,EntityID,e.AddressID", @"tdResources r LEFT JOIN tdEmployees e ON e.UserAccount=r.UserInitials", "r.UserInitials=" + sUserInitials.gs2Sql()
                    , "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                if (!frs.EOF)
                {
                    lAddressID = frs[3].lValue;
                    sEntity = frs[1].sValue;
                    lEntityID = frs[2].lValue;
                    return frs[0].lValue;
                }
            }

            //AdressbucheintragEmail
            frs = DataMethods.gfrsGetFastRecordset(oClientInfo
                , "ResourceID,EntityName,EntityID,e.AddressID", @"tdResources r LEFT JOIN tdEmployees e ON e.UserAccount=r.UserInitials", "e.AddressID IS NOT NULL OR (EntityID>0 AND EntityName IS NOT NULL)", string.Empty,
                "e.AddressID desc", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);

            if (!frs.EOF)
            {
                // The email is placed on the left of IN so one query checks all five contact
                // columns. Each row's AddressID is appended to the end.
                string sWhere = sEmail.gs2Sql() + " in (Email,Communication1,Communication2,Communication3,Communication4) AND AddressID=";
                while (!frs.EOF)
                {
                    lAddressID = frs[3].lValue;
                    sEntity = frs[1].sValue;
                    lEntityID = frs[2].lValue;

                    //AddressID
                    if (lAddressID > 0)
                    {
                        if (DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", sWhere + lAddressID.ToString(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster))
                            return frs[0].lValue;
                    }

                    //EntityName/EntityID
                    if (lEntityID > 0)
                    {
                        // If the employee address did not match, the entity's own address is
                        // looked up and replaces lAddressID.
                        lAddressID = Entities.glGetAddressID(oClientInfo, sEntity, lEntityID);

                        if (lAddressID > 0)
                        {
                            if (DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", sWhere + lAddressID.ToString(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster))
                                return frs[0].lValue;
                        }
                    }

                    frs.MoveNext();
                }
            }

            // A return of 0 can leave the ref parameters holding the last scanned row's values.
            return 0;
        }

        /// <summary>
        /// Replaces each run of =XX codes with the characters the bytes give in enc, or in UTF-8
        /// when enc is null. A run is decoded as a whole so multi-byte characters survive: "=C3=A4"
        /// is two bytes and one UTF-8 character. Only upper-case hex is recognised.
        /// </summary>
        /// <summary>Decodes a line only when it declares ENCODING=QUOTED-PRINTABLE (vCalendar 1.0); other lines such as
        /// RRULE:FREQ=DAILY stay as they are ("=DA" would read as a hex byte).</summary>
        internal static string msDecodeQuotedPrintable(string sContent) =>
            sContent.IndexOf("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) >= 0 ? msDecodeQuotedPrintable(sContent, null) : sContent;

        /// <summary>
        /// Each run's length divided by 3 gives its byte count, so "=C3=A4" yields 2 bytes. The
        /// regex also accepts letters beyond F, and byte.Parse then throws. The catch returns the
        /// whole input undecoded, dropping replacements already made.
        /// </summary>
        internal static string msDecodeQuotedPrintable(string sContent, System.Text.Encoding enc)
        {
            string msDecodeQuotedPrintableRet = default;

            msDecodeQuotedPrintableRet = sContent;

            //get encoded characters
            Regex oRegex = new Regex(@"(=[0-9A-Z]{2}){1,}", RegexOptions.Multiline);
            var oCollection = oRegex.Matches(sContent);

            // The default UTF8Encoding turns invalid byte sequences into U+FFFD instead of
            // throwing.
            if (enc is null)
                enc = new UTF8Encoding();

            foreach (Match oMatch in oCollection)
            {
                try
                {
                    //3-Zeichen = 3-Byte
                    Byte[] arrValues = new Byte[Convert.ToInt32(oMatch.Groups[0].Value.Length / 3d)];
                    for (int i = 0, loopTo = Convert.ToInt32(oMatch.Groups[0].Value.Length / 3d) - 1; i <= loopTo; i++)
                        arrValues[i] = byte.Parse(oMatch.Groups[0].Value.Substring(i * 3 + 1, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

                    //get char equivalent from default transmission encoding
                    char[] arrChars = enc.GetChars(arrValues);

                    //replace encoded values with unencoded values in string
                    msDecodeQuotedPrintableRet = msDecodeQuotedPrintableRet.Replace(oMatch.Groups[0].Value, new string(arrChars));
                }
                catch (Exception ex)
                {
                    msDecodeQuotedPrintableRet = sContent;
                    break;
                }
            }

            //remove TEXT encoded markers
            return msDecodeQuotedPrintableRet.Replace("?=", "");
        }
    }

}
