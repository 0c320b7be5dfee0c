/*
 * Produces two report exports: semicolon-separated CSV text built from a report object's
 * recordset, and a PDF document built from the report's HTML pages. For CSV, gsGetCsvReport reads
 * the parameter XML from the client values and replaces cached filter and attribute keys with
 * their stored content. It then creates the report object by name and lets mReadUserSettings set
 * column visibility and captions. It writes one header line and then one line per record, cleaning
 * text cells through msStripTags. For PDF, goGetPDFReport takes page settings from
 * moGetPdfSettings, builds documents through moInitPdfDocument, and renders the HTML from
 * MainReporting.gbWriteAspReport either in one pass or page by page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Print.PdfDocument;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using RptEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.FrontendSystem.AspReporting
{
    public class MainExport
    {
        /// <summary>
        /// Name prefix of the grouping column; it is compared upper-cased against the first 8
        /// characters of each field name, so "RptGroupCustomer" and "RPTGROUP1" both qualify.
        /// </summary>
        const string DEF_ReportGroupIndicator = "RptGroup";

        #region CSV Report
        //**
        //  Purpose :    Generates a csv-report
        //
        //  Returns :    A string with the report
        //
        //  Parameter :
        //  oClientInfo :    Client Informations
        //  sRptTask :        Assemblyname of the report
        //  sRptAssembly :    Objektname of the report
        //**
        public static string gsGetCsvReport(ClientInfo oClientInfo, string sRptTask, string sRptAssembly)
        {
            // Fetch data from the session
            string sParams = ClientValues.gsGetClientValue(oClientInfo, "ReportParams", "");

            // Now we extract the parameters
            XmlDocument oXml = new XmlDocument();
            // These defaults stay in force when the parameter XML fails to load or lacks the
            // matching node.
            bool bAllDivisions = false;
            bool bShowRptSelection = false;
            string sCurrentReport = string.Empty;

            // Test whether we need to fill the filter and attribute clauses
            string sClause = XmlFunctions.gsGetXMLText(sParams, "FilterClause", "");
            // A FilterClause that starts with "$CacheRptFilter_" holds only a client-value key.
            // The stored filter is read under that key, XML-encoded and written back in place of
            // the key, so the report receives the full clause.
            if (sClause.bIsNotNullOrEmpty() && sClause.StartsWith("$CacheRptFilter_"))
            {
                string sEncoded = XmlFunctions.gsXMLEncode(ClientValues.gsGetClientValue(oClientInfo, sClause, ""));
                sClause = "<FilterClause>" + sClause + "</FilterClause>";
                sEncoded = "<FilterClause>" + sEncoded + "</FilterClause>";
                // The replace matches the whole element text, so it takes effect only where
                // sParams contains exactly "<FilterClause>key</FilterClause>".
                sParams = sParams.Replace(sClause, sEncoded);
            }
            //
            sClause = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
            // Same key substitution for "$CacheRptAttr_" keys; unlike the filter, the stored
            // attribute value is inserted without XML encoding.
            if (sClause.bIsNotNullOrEmpty() && sClause.StartsWith("$CacheRptAttr_"))
            {
                string sEncoded = ClientValues.gsGetClientValue(oClientInfo, sClause, "");
                sClause = "<AttributeClause>" + sClause + "</AttributeClause>";
                sEncoded = "<AttributeClause>" + sEncoded + "</AttributeClause>";
                sParams = sParams.Replace(sClause, sEncoded);
            }

            // An exception while parsing ends the export and returns a translated message plus the
            // parser's reason instead of CSV. A false result from loadXML does not throw, so the
            // export then continues with an empty report name.
            try
            {
                // Load Xml
                if (oXml.loadXML(sParams) == true)
                {
                    // Get Report Name
                    XmlNode oCurrentNode = oXml.selectSingleNode("//*/REPORT");
                    // Only the first REPORT element found anywhere below the root is used.
                    if (oCurrentNode != null)
                        sCurrentReport = oCurrentNode.text;

                    // Get bAllDivisions
                    oCurrentNode = oXml.selectSingleNode("//*/chkAllDivisions");
                    if (oCurrentNode != null)
                    {
                        if (DataTypeFunctions.gbCBool(oCurrentNode.text))
                            bAllDivisions = true;
                    }

                    // Get bShowRptSelection
                    oCurrentNode = oXml.selectSingleNode("//*/chkShowRptSelection");
                    if (oCurrentNode != null)
                    {
                        if (DataTypeFunctions.gbCBool(oCurrentNode.text))
                            bShowRptSelection = true;
                    }
                    // Store the selection display setting as UserPreference
                    string sID = "RptShowSelection_" + sCurrentReport;
                    // The preference key includes the report name and is written on every
                    // successful load, so an unchecked box stores false.
                    User.gbSetUserPreference(oClientInfo, sID, bShowRptSelection, false, false);
                }
            }
            catch (System.Exception)
            {
                return Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Parameter")
                    + ": " + oXml.parseError.reason;
            }

            // Retrieve Company Info from DB
            bool bCompanyInfo = DataMethods.gbGetDBValue(oClientInfo, "CompanyInfo", "tsReportingPage",
                "ReportingName=" + DataTools.gsStr2Sql(sCurrentReport), false,
                PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // initialize the Report-object
            oClientInfo.oSessionCache.gbSetValue("AspReporting", sCurrentReport, "GetCsvExport", "-1");

            // The report object is created from the two name strings; the explicit cast throws if
            // the created object does not implement IRptInterface.
            var oReport = (IRptInterface)BasicFunctions.CreateObject(sRptAssembly, sRptTask);

            string sRptInfo = string.Empty;
            // The page count call may also fill sRptInfo by reference with a message from the
            // report.
            int lPages = oReport.glGetRptPageCount(oClientInfo, sParams, ref sRptInfo);

            // Are there Pages to preview?
            // generate report
            if (lPages == 0)
            {
                // no data!
                if (sRptInfo.bIsNullOrEmpty())
                    sRptInfo = oReport.gsGetRptInfoString(oClientInfo, sParams,
                        RptEnums.wfEnumRptInfoStrings.wfRptInfoNoContent);

                // Message for an empty result, in order: text already returned by the page count,
                // then the report's no-content string, then a translated generic text. The CSV
                // export returns this text as its whole result.
                if (sRptInfo.bIsNullOrEmpty())
                    sRptInfo = Dictionary.gsTranslate(oClientInfo, "Keine Daten für aktuelle Auswahl vorhanden.");

                return sRptInfo;
            }

            // Header without report caption?
            bool bNoHeader = false;
            string sCaption = oReport.gsGetRptCaption(oClientInfo, sParams);
            // "$NOHEADER$;" is 11 characters, so the 1-based Mid from position 12 keeps the rest;
            // for example "$NOHEADER$;Sales" becomes "Sales".
            if (StringFunctions.Left(sCaption, 11) == "$NOHEADER$;")
            {
                bNoHeader = true;
                sCaption = StringFunctions.Mid(sCaption, 12);
            }

            // Store the html-page for exporting to csv
            var oWriter = new StringBuilder();

            /* #33297 - Also retrieve from FullReports */
            clsRptHeader oRptHeader = oReport.goGetRptHeader(oClientInfo, sParams);
            // A missing header is replaced by an empty one so the later item counts and loops work
            // with zero items.
            if (oRptHeader == null)
                oRptHeader = new clsRptHeader();

            // Call Event to Adjust Header
            var oParams = new DynamicObject();
            oParams.set_Prop("Header", oRptHeader);
            oParams.set_Prop("Params", sParams);
            oParams.set_Prop("ReportName", sCurrentReport);
            // After-event handlers receive the header object itself and may change its items
            // before visibility and captions are read.
            SysEvents.gbRaiseAfterEventObject(oClientInfo,
                                               "AspReporting",
                                               "GetHeaderCSV",
                                               "", oParams);

            // Must run after the header event and before the column loop, because it sets the
            // invisible flags and captions the loop reads.
            mReadUserSettings(oClientInfo, oRptHeader, sCurrentReport, ref bCompanyInfo);

            // Initialize
            // 862: Only add it when the Excel separator is not disabled
            if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "CSVReportNoSepLine", false))
                oWriter.AppendLine("sep=;");

            // Indicates wether todo keep the HTML on the values
            bool bKeepHtml = GeneralProperties.gbGetGeneralProperty(oClientInfo, "CSVReportKeepHTML", false);
            // Define maximum Fieldwith (Excel-Specification: 255-256, setting necessary, otherwise Excel shows a warning)
            int lMaxFieldLength = GeneralProperties.glGetGeneralProperty(oClientInfo, "CSVReportMaxFieldLen", null);
            // If there isn't any special setting, we will use this:
            if (lMaxFieldLength == 0) lMaxFieldLength = 500;

            // Prepare to iterate through results
            var sReportGroup = string.Empty;

            //#27244, Get RecordSet directly from Report
            Recordset rs = oReport.grsGetRptBody(oClientInfo, sParams, -1);
            // Call Event to Adjust Rs
            oParams = new DynamicObject();
            oParams.set_Prop("rs", rs);
            oParams.set_Prop("Params", sParams);
            oParams.set_Prop("ReportName", sCurrentReport);
            // Handlers receive the recordset object that the rest of this method iterates.
            SysEvents.gbRaiseAfterEventObject(oClientInfo,
                                               "AspReporting",
                                               "GetBodyRSCSV",
                                               "", oParams);

            // Maps a recordset column index to its visible header item; the row loop writes
            // exactly these columns, so each data row has as many cells as the header line.
            var oColumns = new Dictionary<int, clsRptHeaderItem>();

            // Header items are matched to fields by position, counting only fields that are not
            // HIDDEN, ENTITY or group fields. With fields Hidden_ID, Name, RptGroupA, Amount, Name
            // takes item 0 and Amount takes item 1.
            int lRptFieldCounter = 0;
            int lHdrCounter = oRptHeader.gcolGetItems().Count();
            bool bWriteSep = false;

            //#14303: Move back in First Recordset
            if (!rs.BOF)
                rs.MoveFirst();

            // Retrieve Headline and define which rows we want to look at
            if (!rs.EOF)
            {
                // Every field is checked, so when several names start with the prefix, the last
                // one becomes the grouping column.
                for (int iCol = 0; iCol <= rs.Fields.Count() - 1; iCol++)
                {
                    if (StringFunctions.UCase(StringFunctions.Left(rs.get_Fields(iCol).Name, 8)) == DEF_ReportGroupIndicator.ToUpper())
                        sReportGroup = rs.get_Fields(iCol).Name;
                }
            }
            // A grouping column adds a leading translated "Gruppe" cell to the header line.
            if (sReportGroup.bIsNotNullOrEmpty())
            {
                oWriter.Append(Dictionary.gsTranslate(oClientInfo, "Gruppe"));
                bWriteSep = true;
            }

            int lMax = rs.Fields.Count() - 1;
            for (int lCol = 0; lCol <= lMax; lCol++)
            {
                string sFieldName = rs.get_Fields(lCol).Name;
                string sFieldNameLeft6UCase = StringFunctions.UCase(StringFunctions.Left(sFieldName, 6));
                // Fields starting with HIDDEN are skipped without consuming a header item.
                if (sFieldNameLeft6UCase != "HIDDEN")
                {
                    // Hide Entity-Rows
                    if (sFieldNameLeft6UCase == "ENTITY")
                        continue;
                    
                    // The grouping field is not a data column and does not consume a header item
                    // either.
                    if (StringFunctions.UCase(StringFunctions.Left(sFieldName, 8)) != DEF_ReportGroupIndicator.ToUpper())
                    {
                        // Once the header items are used up, all remaining fields are dropped from
                        // the export.
                        if (!(lHdrCounter > lRptFieldCounter))
                        {
                            break;
                        }
                        // Invisible or non-header items still advance lRptFieldCounter, so later
                        // fields keep their positional match.
                        var oItem = oRptHeader.gcolGetItems().get_Item(lRptFieldCounter) as clsRptHeaderItem;
                        // Invisible Items?
                        if (oItem != null)
                            if ((oItem.nStyles & (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderInvisible)
                                == 0)
                            {
                                // The key is the recordset index lCol, not the header position,
                                // because row values are later read by that index.
                                oColumns[lCol] = oItem;
                                if (bWriteSep)
                                    oWriter.Append(";");
                                // Header captions go through the same cleaning, quoting and length
                                // limit as text values.
                                oWriter.Append(msStripTags(oItem.sDesc,
                                                            lMaxFieldLength, bKeepHtml));
                                bWriteSep = true;
                            }

                        lRptFieldCounter++;
                    }
                }
            }

            // Finish headline
            if (bWriteSep)
                oWriter.AppendLine();

            // Move back in First Recordset
            if (!rs.BOF)
                rs.MoveFirst();

            // Iterate through records
            // Check whether we had a reportgroup
            string sCurGroupVal = "$First$";

            // #14303: Move in actual Page, in order to find out the Subheadline for the grouing
            string sParamsMod = string.Empty;
            // State for the group text. Because sCurGroupVal starts as "$First$", the first record
            // always builds a group header unless its group value equals that text.
            string sGroupHTML = "";
            string sGrouping = "";
            int lPos2 = 0;
            int lPos3 = 0;

            // Every record becomes one line, with cells joined by ";".
            while (!rs.EOF)
            {
                // Reset for each record so its first cell is not preceded by a separator.
                bWriteSep = false;
                // The group text is repeated as the first cell of every row; it is rebuilt only
                // when the group value changes.
                if (sReportGroup.bIsNotNullOrEmpty())
                {
                    // Group changed, create a header
                    if (sCurGroupVal != rs.get_Fields(sReportGroup).sValue)
                    {
                        // #14303: Evaluate "Entity" param to show correct header text:
                        // #14303: First create a different param-string with the correct group value
                        sParamsMod = StringFunctions.Replace(sParams, "</DlgParams>",
                          "<RptGroupValue>" + XmlFunctions.gsXMLEncode(rs.get_Fields(sReportGroup).sValue) +
                        "</RptGroupValue></DlgParams>", true);
                        // Then use HTML-Function to retrieve a Header:
                        sGroupHTML = oReport.gsGetRptInfoString(oClientInfo, sParamsMod,
                            RptEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader);
                        // Finally Split Entity part
                        lPos2 = StringFunctions.InStr(1, sGroupHTML, "$entity", false);
                        // Removes a "$entity...$" token. InStr is 1-based: in "Sum $entityCust$
                        // X", lPos2 points at the first "$", adding 7 skips "$entity", lPos3 finds
                        // the closing "$", Mid yields "Cust", and the whole "$entityCust$" is
                        // removed.
                        if (lPos2 > 0)
                        {
                            lPos2 += 7;
                            lPos3 = StringFunctions.InStr(lPos2, sGroupHTML, "$", true);
                            sGrouping = StringFunctions.Mid(sGroupHTML, lPos2, lPos3 - lPos2);
                            sGroupHTML = StringFunctions.Replace(sGroupHTML,
                             "$entity" + sGrouping + "$", "", false);
                        }
                        // The page break marker has no meaning in CSV and is removed.
                        sGroupHTML = StringFunctions.Replace(sGroupHTML, "$pagebreak$", "", false);
                        //sGrouping is Literal
                        sGroupHTML = StringFunctions.Replace(sGroupHTML, "\"", "'", true);
                        // Double quotes were turned into single quotes just before, so wrapping
                        // the text in quotes yields one well-formed quoted cell.
                        sGroupHTML = "\"" + sGroupHTML + "\"";
                        //previous grouping
                        sCurGroupVal = rs.get_Item(sReportGroup).sValue;
                    }

                    // The group cell is written as built above; it does not pass through
                    // msStripTags, so any HTML tags in it remain.
                    oWriter.Append(sGroupHTML);
                    bWriteSep = true;
                }

                foreach (int lColKey in oColumns.Keys)
                {
                    var oHeader = oColumns[lColKey];

                    // Type and value are read by recordset index, matching the keys stored in
                    // oColumns.
                    DataTypeFunctions.wfEnumDataTypes wfDataType = rs.get_Fields(lColKey).Type;
                    // money/decimal fields come as Currency: they are numbers like Double
                    if (wfDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency) wfDataType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble;
                    // Cell value order: nulls first, then numbers, then dates, then strings.
                    // Strings with the HTML style are decoded without quoting or truncation, and
                    // all other strings go through msStripTags.
                    string sNew = string.Empty;

                    // Special treatment for null values
                    if (DataTypeFunctions.IsDBNull(rs.get_Fields(lColKey).Value))
                    {
                        // A null number shows as 0 formatted with 2 decimals unless the column is
                        // flagged not-active-when-0; any other null becomes an empty cell.
                        if (wfDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble &&
                         (oHeader.nStyles & (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderNotActiveWhen0) == 0)
                            sNew = DataTypeFunctions.gsFormatNumber(0, 2);
                        else
                            sNew = "";
                    }
                    else
                        // Special treatment for supported field types
                        if (wfDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble)
                        {
                            // Number rules in priority order: zero with the ZeroDigits style gives
                            // an empty cell, RawNumber writes the field's own string, a column
                            // number format is applied next, and otherwise 2 decimals are used.
                            if ((oHeader.nStyles & (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderZeroDigits)
                             != 0 && rs.get_Item(lColKey).cValue == 0)
                                sNew = "";
                            else if ((oHeader.nStyles &
                              (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderRawNumber) != 0)
                                sNew = rs.get_Fields(lColKey).sValue;
                            else if (oHeader.sNumberFormat.bIsNotNullOrEmpty() == true)
                                sNew = StringFunctions.Format(rs.get_Fields(lColKey).cValue, oHeader.sNumberFormat);
                            else
                                sNew = DataTypeFunctions.gsFormatNumber(rs.get_Fields(lColKey).cValue, 2);
                        }
                        else if (wfDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate)
                        {
                            // Values that do not pass the date check give an empty cell instead of
                            // a formatted date.
                            if (DataTypeFunctions.gbDate(rs.get_Fields(lColKey).Value) == false)
                                sNew = "";
                            else if ((oHeader.nStyles & (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderDateTime) !=
                                     0)
                                sNew = rs.get_Fields(lColKey).dtValue.ToShortDateString() + " "
                                       + rs.get_Item(lColKey).dtTimeValue.ToLongTimeString();
                            else if ((oHeader.nStyles &
                              (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderShortTime) != 0)
                            {
                                sNew = rs.get_Fields(lColKey).dtValue.ToShortDateString();
                                // The time is added only when the short time text is not "00:00",
                                // so this check depends on the current culture's short time
                                // pattern.
                                if (rs.get_Fields(lColKey).dtValue.ToShortTimeString() != "00:00")
                                    sNew = sNew + " " + rs.get_Item(lColKey).dtTimeValue.ToShortTimeString();
                            }
                            else if ((oHeader.nStyles &
                              (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderOnlyMonthYear) != 0)
                                sNew = rs.get_Fields(lColKey).dtValue.ToString("dd/MM/");
                            else
                                sNew = rs.get_Fields(lColKey).dtValue.ToShortDateString();
                        }
                        else
                            // String-formated data
                            if ((oHeader.nStyles & (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderHTML) != 0)
                            {
                                //#3479 - Exchange with CR/LF was not working properly in Rptdesigner
                                sNew = StringFunctions.gsDecodeStringHTML(rs.get_Fields(lColKey).sValue);
                            }
                            else
                                // Remove html-Tags
                                sNew = msStripTags(rs.get_Fields(lColKey).sValue, lMaxFieldLength, bKeepHtml);

                    // Define Write sep
                    if (bWriteSep)
                        oWriter.Append(";");

                    // Append new value
                    oWriter.Append(sNew);
                    // From here on, each further cell in this row is preceded by ";".
                    bWriteSep = true;
                }
                // Set separator
                oWriter.AppendLine();
                // next record
                rs.MoveNext();
            }

            // The result ends with a line break after the last record; an empty recordset gives
            // only the optional sep line and the header line.
            return oWriter.ToString();
        }

        /// <summary>
        /// Cleans one CSV cell: empty input gives "", "&amp;nbsp;" becomes a space, text containing
        /// ";" gets its quotes doubled and is wrapped in quotes, and line breaks become spaces.
        /// Tags are removed unless kept, and the text is cut to lMaxLen characters; for example a;b
        /// "x" becomes "a;b ""x""".
        /// </summary>
        private static string msStripTags(string sText, int lMaxLen, bool bKeepHTML)
        {
            if (sText.bIsNullOrEmpty())
                return "";

            // Quoting depends only on a semicolon; text with quotes but no semicolon is returned
            // unquoted.
            bool bEncloseInQuotes = false;

            // Remove non-breaking spaces
            sText = StringFunctions.Replace(sText, "&nbsp;", " ", true);

            // Checked before tags are removed, so a semicolon inside a tag or in an entity such as
            // "&amp;" also causes quoting.
            if (sText.Contains(";"))
            {
                bEncloseInQuotes = true;
            }
            if (bEncloseInQuotes && sText.Contains("\""))
            {
                sText = StringFunctions.Replace(sText, "\"", "\"\"", true);
            }

            // Remove line breaks
            sText = StringFunctions.Replace(sText, StringFunctions.vbCrLf(), " ", true);
            // CRLF is replaced first so that each pair becomes one space rather than two.
            sText = StringFunctions.Replace(sText, StringFunctions.vbLf(), " ", true);
            sText = StringFunctions.Replace(sText, StringFunctions.vbCr(), " ", true);

            // Remove HTML-Tags
            if (sText.bIsNotNullOrEmpty() && !bKeepHTML)
            {
                // for more correct readability of csv (the forced blank remains).
                sText = StringFunctions.Replace(sText, "</td>", " </td>", false);
                // A space is placed before each closing cell and row tag so adjacent cells do not
                // run together: "<td>A</td><td>B</td>" becomes "A B ".
                sText = StringFunctions.Replace(sText, "</tr>", " </tr>", false);
                // The lazy pattern removes each tag on its own rather than everything from the
                // first "<" to the last ">".
                sText = System.Text.RegularExpressions.Regex.Replace(sText, "<.*?>", string.Empty);
            }

            // Cut to Length
            if (lMaxLen > 0)
                sText = StringFunctions.Left(sText, lMaxLen);

            // New field must be enclosed in double quotes.
            if (bEncloseInQuotes)
                sText = "\"" + sText + "\"";

            // Truncation happens before the quotes are added, so a quoted result can be up to two
            // characters longer than lMaxLen.
            return sText;
        }

        /// <summary>
        /// Builds a text block: a translated "created on" line with the current date, time and user
        /// description, optionally the current division, then optionally a line with the company
        /// name and address from general properties.
        /// </summary>
        private static string msGetInfoHeader(ClientInfo oClientInfo, string sParams,
            string sReportName, bool bCompanyInfo, bool bAllDivisions)
        {
            // Company info or Not
            var oInfo = new StringBuilder(Dictionary.gsTranslate(oClientInfo, "Erstellt am") + " " +
                            DateTime.Today.ToShortDateString() + " " +
                            DateTime.Now.ToShortTimeString() + " " +
                            Dictionary.gsTranslate(oClientInfo, "von") + " " + User.gsGetUserDesc(oClientInfo));

            // Should all divisions surpressed
            if (bAllDivisions == false)
            {
                // The division is looked up by the client's current division number; an empty
                // description adds nothing.
                string sCurrentDivisionDesc = DataMethods.gsGetDBValue(oClientInfo, "DivisionDesc", "tdDivisions",
                    "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr, "",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sCurrentDivisionDesc.bIsNotNullOrEmpty())
                    oInfo.Append(", " + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " +
                                  sCurrentDivisionDesc);
            }
            // Ends the first line whether or not a division was added.
            oInfo.AppendLine();

            // add company info
            if (bCompanyInfo == true)
                oInfo.AppendLine(
                    GeneralProperties.gsGetGeneralProperty(oClientInfo, "DatabaseDesc") + ", " +
                    GeneralProperties.gsGetGeneralProperty(oClientInfo, "Street") + ", " +
                    GeneralProperties.gsGetGeneralProperty(oClientInfo, "PostalCode") + " " +
                    GeneralProperties.gsGetGeneralProperty(oClientInfo, "City"));

            return oInfo.ToString();
        }
        /// <summary>
        /// Retrieves user settings from report header and DB and adjusts the Headers accordingly
        /// #15594: Users expect the same csv-header as within print-format
        /// </summary>
        private static void mReadUserSettings(ClientInfo oClientInfo, clsRptHeader oHeader,
            string sReportName, ref bool bCompanyInfo)
        {
            // First: Set Code styles
            foreach (clsRptHeaderItem oItem in oHeader.gcolGetItems())
            {
                // The original styles are kept in nCodeStyles before any change; optional columns
                // are then hidden until a saved setting shows them.
                oItem.nCodeStyles = oItem.nStyles;
                // If the column has the optional style, we want to hide it by default
                if ((oItem.nStyles & (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderOptional) != 0)
                    oItem.nStyles = oItem.nStyles | (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderInvisible;
            }

            // Reports whose page row does not allow user settings stop here, leaving optional
            // columns hidden.
            bool bHasSettings = DataMethods.gbGetDBValue(oClientInfo, "UserSettings", "tsReportingPage",
                "ReportingName=" + DataTools.gsStr2Sql(sReportName), false,
                PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (bHasSettings == false)
                return;

            // The name of the setting the user selected for this report is kept in the session
            // cache.
            string sSelectedEntity = oClientInfo.oSessionCache.gsGetValue("Reporting", "Settings", "Name", sReportName);
            int lSettingID = DataMethods.glGetDBValue(oClientInfo, "SettingID", "tsReportingSettings",
                "ReportingSettingName=" + DataTools.gsStr2Sql(sSelectedEntity) + " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), 0,
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Zero means the user has no saved setting of that name, so only the default hiding
            // applies.
            if (lSettingID == 0)
                return;

            FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "CompanyInfo", "tsReportingSettings",
                "SettingID=" + lSettingID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // A saved company-info choice replaces the caller's value only when it is not null.
            if (rs.EOF == false)
            {
                if (DataTypeFunctions.IsDBNull(rs[0].Value) == false)
                    bCompanyInfo = rs[0].bValue;
            }

            // Each header item is looked up by its current caption, so captions changed by the
            // header event must match the saved column descriptions.
            foreach (clsRptHeaderItem oRptHeaderItem in oHeader.gcolGetItems())
            {
                rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ShowCol,NewDesc", "tsReportingSettingCols",
                    "SettingID=" + lSettingID + " AND ColDesc=" + DataTools.gsStr2Sql(oRptHeaderItem.sDesc), "", "",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (rs.EOF == false)
                {
                    // ShowCol true makes only optional columns visible again; ShowCol false hides
                    // any column, optional or not.
                    if (rs[0].bValue == true)
                    {
                        // only revert invisible for optional columns
                        if ((oRptHeaderItem.nStyles & (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderOptional) != 0)
                            oRptHeaderItem.nStyles = oRptHeaderItem.nStyles &
                                                     ~(int)
                                                     RptEnums.wfEnumRptHeaderStyles.wfRptHeaderInvisible;
                    }
                    else oRptHeaderItem.nStyles = oRptHeaderItem.nStyles |
                                                  (int)RptEnums.wfEnumRptHeaderStyles.wfRptHeaderInvisible;
                    // A non-empty NewDesc replaces the caption after the lookup, so the CSV header
                    // shows the user's caption.
                    if (rs[1].sValue.bIsNotNullOrEmpty())
                        oRptHeaderItem.sDesc = rs[1].sValue;
                }
            }
        }
        #endregion

        #region PDF Report

        //**
        //  Purpose :    Renders a PDF report
        //
        //  Assumptions:    GetReportParams must have been called before calling this function
        //
        //  Returns :    A Pdf document object
        //
        //  Parameter :
        //  oClientInfo :    Client-Informationen
        //  sReportName :    Darzustellendes Reports
        //  sRptTask :        Assemblyname of the report
        //  sRptAssembly :    Objektname of the report
        //  sParams :        Report-Parameter-String
        //**
        public static PDFDocument goGetPDFReport(ClientInfo oClientInfo,
            string sReportName, string sRptTask, string sRptAssembly, string sParams)
        {
            // Get Adjusted Pdf Settings
            var oPdfSettings = moGetPdfSettings(oClientInfo, sReportName, sParams);
            // Null means the report page row was missing; moGetPdfSettings has already added an
            // error to oClientInfo.oErrors.
            if (oPdfSettings == null)
                return null;

            // Retrieve Properties
            bool bEmbedFontsInPDF = oPdfSettings.get_bProp("EmbedFontsInPDF", false);
            bool bProtectedPDF = oPdfSettings.get_bProp("ProtectedPDF", false);
            bool bLandscapeFormat = oPdfSettings.get_bProp("LandscapeFormat", false);
            // The settings object stores the first page-format value under "PageWidth". For a
            // stored format "29;21", 29 ends up as the first argument of bSetPageSize and 21 as
            // the second.
            string sPageWidth = oPdfSettings.get_sProp("PageWidth", "");
            string sPageHeight = oPdfSettings.get_sProp("PageHeight", "");

            // Generate empty Report Object
            PDFDocument oPd = moInitPdfDocument(oClientInfo, bEmbedFontsInPDF,
                   bProtectedPDF, bLandscapeFormat, sPageHeight, sPageWidth);

            // Initialize
            var aryPages = new List<string>();

            // Retrieve Report
            var oBuilder = new FastString();
            var oPageBuilder = new FastString();
            // The shared HTML head text is taken from oBuilder; the page body comes either from
            // the per-page strings in aryPages or from the combined text in oPageBuilder.
            MainReporting.gbWriteAspReport(oClientInfo, oClientInfo.sClientID, sParams, -1, sRptTask, sRptAssembly, oBuilder, oPageBuilder, aryPages);
            string sHeader = oBuilder.sString;

            // iterate html-pages
            if (aryPages.Count > oPdfSettings.get_lProp("MaxPagesSync", 0))
            {
                foreach (string sPage in aryPages)
                {
                    // Need to do this or we will get an
                    // #define E_OUTOFMEMORY     _HRESULT_TYPEDEF_(0x8007000EL)
                    // Error on "large" reports
                    PDFDocument oPd2;
                    // Each page gets a new document with the same font, protection and page
                    // settings as the main document.
                    oPd2 = moInitPdfDocument(oClientInfo, bEmbedFontsInPDF,
                    bProtectedPDF, bLandscapeFormat, sPageHeight, sPageWidth);

                    // Each page is wrapped with the shared head text and closed with
                    // "</BODY></HTML>", then appended to oPd.
                    oPd2.bWriteHTML("<HTML>" + sHeader + sPage + "</BODY></HTML>");
                    oPd.Append(oPd2);
                }
            }
            else
            {
                // Single-pass rendering writes the combined page text into the main document.
                oPd.bWriteHTML("<HTML>" + sHeader + oPageBuilder.sString + "</HTML>");
            }

            return oPd;
        }

        private static DynamicObject moGetPdfSettings(ClientInfo oClientInfo, string sReportName, string sReportParams)
        {
            // Get Page Settings Fields
            var rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "IsLandscape,PDFPageFormat,ReportingDesc", "tsReportingPage",
                "ReportingName=" + sReportName.gs2Sql(), "", "",
                PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // #27275: Ensure that we do have a resulting Recordset
            if (rs.EOF)
            {
                // Without a report page row there are no page settings, so the caller receives
                // null and the error text.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitten der Report-Daten."));
                return null;
            }


            // The stored orientation is passed by reference to the user settings call, which may
            // override it.
            bool bLandscapeFormat = rs.get_Item("IsLandscape").bValue;

            // extract page format
            string sPageFormat = rs.get_Item("PDFPageFormat").sValue;

            // as the client settings are retained on server-side, user settings must be changed in tsUser!
            MainReporting.gbGetUserSettings(oClientInfo, sReportName, ref bLandscapeFormat);

            string sPageHeight = string.Empty;
            string sPageWidth = string.Empty;
            // A custom page size is taken from a non-empty format unless it is "29;21" and the
            // user has settings for this report. The format is split at ";" into two numbers, and
            // decimal commas become points.
            if ((sPageFormat != "29;21" || MainReporting.gbHasUserSettings(oClientInfo, sReportName) == false) &&
             sPageFormat.bIsNotNullOrEmpty())
            {
                sPageHeight = StringFunctions.Split(sPageFormat, ";")[0];
                sPageWidth =  StringFunctions.Split(sPageFormat, ";")[1];

                if (sPageHeight.bIsNotNullOrEmpty())
                    sPageHeight = sPageHeight.Replace(",", ".");
                if (sPageWidth.bIsNotNullOrEmpty())
                    sPageWidth = sPageWidth.Replace(",", ".");
            }

            // Fixed threshold used by goGetPDFReport to choose between page-by-page and
            // single-pass rendering.
            int lMaxPagesSync = 60;

            string sReportTask = "";
            string sReportLib = "";

            // get the assembly from the report definition
            MainReporting.gbGetReportAssembly(oClientInfo, sReportName,
                ref sReportTask, ref sReportLib);


            var oSettings = new DynamicObject();
            oSettings.set_Prop("ReportTask", sReportTask);
            // "ReportAssembly" is filled from sReportTask; sReportLib is not stored.
            oSettings.set_Prop("ReportAssembly", sReportTask);
            oSettings.set_Prop("ReportParams", sReportParams);
            oSettings.set_Prop("EmbedFontsInPDF", GeneralProperties.gbGetGeneralProperty(oClientInfo, "EmbedFontsInPDF", false));
            oSettings.set_Prop("ProtectedPDF", GeneralProperties.gbGetGeneralProperty(oClientInfo, "ProtectedPDF", false));
            oSettings.set_Prop("LandscapeFormat", bLandscapeFormat);
            // The first format value is stored as "PageWidth" and the second as "PageHeight";
            // goGetPDFReport reads them under those keys.
            oSettings.set_Prop("PageWidth", sPageHeight);
            oSettings.set_Prop("PageHeight", sPageWidth);
            oSettings.set_Prop("MaxPagesSync", lMaxPagesSync);
            // The description comes from the same row that supplied the orientation and page
            // format.
            oSettings.set_Prop("ReportingDesc", rs.get_Item("ReportingDesc").sValue);

            return oSettings;
        }

        private static PDFDocument moInitPdfDocument(ClientInfo oClientInfo, bool bEmbedFontsInPDF,
            bool bProtectedPDF, bool bLandscapeFormat, string sPageHeight, string sPageWidth)
        {
            // Documents are built in this order: font embedding and protection first, then
            // standard page settings, then a custom size or landscape change.
            var oPd = new PDFDocument();

            if (bEmbedFontsInPDF)
                oPd.gbEmbedSystemFonts(oClientInfo);

            if (bProtectedPDF)
                oPd.bProtect = true;

            // Standard page settings always come first, so the size or orientation changes below
            // override them.
            oPd.SetPageSettingsStd(oClientInfo, 0);

            // Transform to landscape format?
            // If not landscape, then retrieve custom settings
            if (!bLandscapeFormat && sPageHeight.bIsNotNullOrEmpty() &&  sPageWidth.bIsNotNullOrEmpty())
            {
                // A custom size is used only in portrait mode with both values present; in
                // landscape the standard page is rotated and any custom size is ignored.
                oPd.bSetPageSize(DataTypeFunctions.gcCCur(sPageWidth),
                    DataTypeFunctions.gcCCur(sPageHeight));
            }
            else if (bLandscapeFormat)
            {
                oPd.TransformLandscape();
            }
            return oPd;
        }

        #endregion
    }
}
