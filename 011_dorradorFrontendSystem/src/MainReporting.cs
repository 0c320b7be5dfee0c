/*
 * Renders reports as HTML. A report class is resolved from its name, created by assembly and type
 * name, and asked for its page count, caption, column header, records and footers, which become
 * nested HTML tables. The main renderer runs in print mode when the page is -1: it writes every
 * record, cuts pages by a record count, and adds carry-over rows and page texts. Any other page
 * value renders one interactive page with navigation and a form that posts back to the renderer.
 * User column settings are applied to the header first, the finished HTML is cached as a client
 * value, and helpers supply styles and footers.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System.Web;
using dorrador.Sys.Print.PdfDocument;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.FrontendSystem.AspTools;
using dorrador.FrontendSystem.AspDialog;
using dorrador.Sys.Xml;
using dorrador.Sys.FileObjects;
using DynamicObject = dorrador.Sys.Tools.DynamicObject;
using DataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;
using RptEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Main;

namespace dorrador.FrontendSystem
{
    namespace AspReporting
    {
        /// <summary>
        /// Only static members; the class keeps no state of its own. State between calls lives in
        /// client values, the session cache and the reporting tables.
        /// </summary>
        public class MainReporting
        {
            /// <summary>
            /// Produces the print-mode HTML for a named report. The assembly and type are looked up
            /// by name, then the full renderer runs with page -1, and the header and body buffers
            /// are joined. The lookup's result flag is not checked, so for an unknown name both
            /// strings stay empty when they reach the renderer.
            /// </summary>
            public static string gsGetReportHTML( ClientInfo oClientInfo, string sReportName, string sParams )
            {
                string sRptAssembly = "";
                string sRptTask = "";
                MainReporting.gbGetReportAssembly(
                    oClientInfo,
                    sReportName,
                    ref sRptAssembly,
                    ref sRptTask );

                FastString osHTML = new FastString();
                FastString osHeader = new FastString();
                //Header und Body wurde immer getrennt ausgegeben
                MainReporting.gbWriteAspReport(
                    oClientInfo,
                    oClientInfo.sClientID,
                    sParams,
                    -1,
                    sRptTask,
                    sRptAssembly,
                    osHeader,
                    osHTML);

                // Header comes first because in this mode it holds the opening BODY tag and the
                // inline style sheet that the body markup follows.
                return osHeader.sString + osHTML.sString;
            }
            /// <summary>
            /// Returns the report as CSV text from the export helper. The parameters are stored as
            /// the ReportParams client value first; mReadUserSettings in this class also falls back
            /// to that value when it is called without parameters.
            /// </summary>
            public static string gsGetReportCSV(ClientInfo oClientInfo, string sReportName, string sParams)
            {
                string sRptAssembly = "";
                string sRptTask = "";
                MainReporting.gbGetReportAssembly(
                    oClientInfo,
                    sReportName,
                    ref sRptAssembly,
                    ref sRptTask);

                ClientValues.gbSetClientValue(oClientInfo, "ReportParams", sParams);

                return MainExport.gsGetCsvReport(oClientInfo, sRptTask, sRptAssembly);
            }

            /// <summary>
            /// Builds a PDF document by resolving the report's assembly and type and passing them,
            /// with the report name and parameters, to the export helper. As in the other wrappers,
            /// a failed lookup is not checked.
            /// </summary>
            public static PDFDocument goGetReportPDF(ClientInfo oClientInfo, string sReportName, string sParams)
            {
                string sRptAssembly = "";
                string sRptTask = "";
                MainReporting.gbGetReportAssembly(
                    oClientInfo,
                    sReportName,
                    ref sRptAssembly,
                    ref sRptTask);

                return MainExport.goGetPDFReport(oClientInfo, sReportName, sRptTask, sRptAssembly, sParams);
            }

            /// <summary>
            /// Entry point for a posted report form. It reads the parameter XML, page number, task
            /// and assembly from the hidden fields of the form that the renderer writes at the end
            /// of an interactive page. It renders, writes header then body straight into the
            /// response, and returns the renderer's flag.
            /// </summary>
            public static bool gbWriteAspReport(
                    ClientInfo oClientInfo,
                    string sClientID,
                    System.Web.HttpRequest Request,
                    System.Web.HttpResponse Response )
            {
                string sParams = StringFunctions.gsXSSFilter(Request.Form["txtReportParam"], true);
                // The converted page number selects the renderer's mode: -1 is print output, any
                // other value an interactive page.
                int lPage = DataTypeFunctions.glCInt(Request.Form["txtReportPage"]);
                string sRptTask = StringFunctions.gsXSSFilter(Request.Form["txtReportTask"]);
                string sRptAssembly = StringFunctions.gsXSSFilter(Request.Form["txtReportAssembly"]);

                FastString osHTML = new FastString();
                FastString osHeader = new FastString();

                // No page list is passed, so only the two joined buffers are used.
                bool bRet = MainReporting.gbWriteAspReport(oClientInfo, sClientID, sParams, lPage, sRptTask, sRptAssembly, osHeader, osHTML);

                // The header must be written first because it carries the opening BODY tag and the
                // navigation script that the body's buttons call.
                Response.Write(osHeader.sString);
                Response.Write(osHTML.sString);

                return bRet;
            }
            /// <summary>
            /// Overload without a page list. It passes null, so the renderer creates its own list
            /// and the per-page strings do not reach the caller.
            /// </summary>
            public static bool gbWriteAspReport(
                    ClientInfo oClientInfo,
                    string sClientID,
                    string sParams,
                    int lPage,
                    string sRptTask,
                    string sRptAssembly,
                    FastString osHeader,
                    FastString osHtml)
            {
                return gbWriteAspReport(
                    oClientInfo, 
                    sClientID, 
                    sParams, 
                    lPage, 
                    sRptTask, 
                    sRptAssembly, 
                    osHeader, 
                    osHtml, 
                    null);
            }
            /// <summary>
            /// Renders one report. lPage -1 is print mode: every record is written, pages are cut
            /// by the records-per-page setting, carry-over rows and page texts are added, and
            /// inputs and entity buttons are left out. Any other lPage renders that page
            /// interactively with entity buttons, navigation and a post-back form. osHeader
            /// receives the BODY tag and scripts, osHtml the tables, and oHtmlPages, when given,
            /// each page's table HTML. Every return path returns true.
            /// </summary>
            public static bool gbWriteAspReport(
                    ClientInfo oClientInfo,
                    string sClientID,
                    string sParams,
                    int lPage,
                    string sRptTask,
                    string sRptAssembly,
                    FastString osHeader,
                    FastString osHtml,
                    System.Collections.Generic.List<string> oHtmlPages)
            {
                string sTemp;
                bool bFirstCol;
                int lPageNr;
                string sOnPage = "";
                string sCaption;
                string sEntityName;
                int lArrPos, lGroupNr;
                DataTypeFunctions.wfEnumDataTypes sType;
                string sColumns;
                string sWidth;
                string sAlign;
                string sName;
                bool bIsNull;
                clsRptFooter oFooter = null;
                string sRptGroupHeader = "";
                string sClass;
                string sButtonID;
                string sDesc;
                int lCol;
                XmlDocument objXMLDoc = new XmlDocument();
                XmlNode objNdTmp;
                string sReportName = "";
                string sReportTitle = "";
                string sReportHeaderClasses = "";
                // 0 turns page cutting off. It is set only from the page row in print mode or from
                // user settings.
                int lRecordsPerPage = 0;
                decimal cPageRows;
                // Print page being built, starting at 1. Its final value is the total page count
                // written into every page text.
                int lCurrentPageNr = 1;
                // Set when any header item has bit 64, and turned off again for interactive pages.
                bool bSummarize = false;
                string sTD;
                // Selection rows of the print info header; the line count of each printed page
                // starts from this value.
                int lStartRows = 0;
                bool bRes = false;
                // The layout version picks colours and the inline styles of the cached copy; 60
                // and above selects the newer look.
                int lLayoutVersion = glGetReportLayoutVersion(oClientInfo);
                string sImagePath = oClientInfo.sWebPageRoot + "/images";
                // In print mode the hidden inputs, checkbox inputs, entity scripts and entity
                // buttons are not written.
                bool bHideShadow = lPage == -1;

                int lOuterCounter;
                int lOuterCount;
                int lColCount;
                int lHeaderIdx;
                bool bColHidden;
                string sTRBRGroup;
                int lFooterCols;

                try
                {
                    {
                        // Reads the REPORT element's text as the report name. A parse failure or
                        // exception leaves the name empty and bRes false, and bRes false also
                        // skips copying the dialog values below.
                        bRes = objXMLDoc.loadXML(sParams);
                        objNdTmp = objXMLDoc.selectSingleNode("//*/REPORT");

                        if (!(objNdTmp == null))
                        {
                            sReportName =
                                dorrador.Sys.Tools.StringFunctions.gsRemoveXSS(objNdTmp.text);
                            // The title doubles as the client-value name under which the rendered
                            // HTML is cached at the end. The onunload handler passes that same
                            // name to gClearCacheValue.
                            sReportTitle = "Report_HTML_" + sReportName;

                            sReportHeaderClasses =
                                " onunload=\"gClearCacheValue('" +
                                sReportTitle + "');\" ";
                        }
                    }
                }
                catch (System.Exception)
                {
                }

                // Werte an Params-XML anhängen
                var oReportParams = new DynamicObject();

                // Dialog values accumulate across calls. The stored XML of earlier values is
                // loaded first, then this request's txt, cbo and chk controls overwrite or add
                // properties.
                string sValues = ClientValues.gsGetClientValue(
                    oClientInfo, "ReportParamsXmlValues", "");

                DynamicObjectTools.gbInit(oReportParams, sValues);

                if (bRes)
                {
                    objNdTmp = objXMLDoc.selectSingleNode("//DlgParams");

                    if (!(objNdTmp == null))
                        foreach (XmlNode objNd in objNdTmp.childNodes())
                    {
                            // Control names start with a three-letter type prefix. Only txt, cbo
                            // and chk nodes are kept, stored under the name without the prefix, so
                            // txtFromDate becomes the property FromDate.
                            var sType1 = StringFunctions.LCase(
                            StringFunctions.Left(
                                objNd.nodeName, 3));

                        if (sType1 == "txt" ||
                            sType1 == "cbo" ||
                            sType1 == "chk")
                        {
                            oReportParams.set_Prop(
                                StringFunctions.Mid(objNd.nodeName, 4),
                                objNd.text);
                        }
                    }
                }

                // Written back even when nothing was added, so the stored values are rewritten
                // from the merged object on every render.
                sValues = DynamicObjectTools.gsXml(oReportParams);

                ClientValues.gbSetClientValue(
                    oClientInfo,
                    "ReportParamsXmlValues",
                    sValues);

                // Page defaults for this report. The columns are read by position below, so the
                // order of this field list must match those index reads.
                FastRecordset rsReport =
                DataMethods.gfrsGetFastRecordset(
                    oClientInfo,
                    "RecordsPerPage," +
                        "FontSize," +
                        "FixedLineHeight," +
                        "CompanyInfo," +
                        "IsLandscape," +
                        "UserColWidths",
                    "tsReportingPage",
                    "ReportingName=" +
                        Extensions.gs2Sql(sReportName),
                    "",
                    "",
                    DataSources.wfDataSourceSystem);

                string sWidths = string.Empty;
                bool bCompanyInfo = false;
                string sFontSize = string.Empty;
                bool bFixedLineHeight = false;
                string sFontStyle = string.Empty;
                string sFontStyleShort = string.Empty;
                bool bIsLandscape = false;

                // With no row for the report the defaults above stay: no record limit, no font
                // size, no company line, portrait and no stored widths.
                if(!rsReport.EOF)
                {
                    // Records per page only matter in print mode. An interactive page keeps 0 here
                    // and is forced back to 0 after user settings are applied.
                    if(lPage == -1)
                    {
                        lRecordsPerPage = rsReport[0].lValue;
                    }

                    sFontSize = rsReport[1].sValue;

                    bFixedLineHeight = rsReport[2].bValue;

                    bCompanyInfo = rsReport[3].bValue;

                    bIsLandscape = rsReport[4].bValue;

                    sWidths = rsReport[5].sValue;
                }
                
                // When the setting is off, the posted task and assembly are ignored and the pair
                // is looked up again from the report name. An unknown name then ends the render
                // with a translated message body.
                bool bUseAreaFilter = MainReporting.gbUseReportAssemblyURLParams(oClientInfo);
                if(!bUseAreaFilter)
                {
                    if(!gbGetReportAssembly(
                        oClientInfo,
                        sReportName,
                        ref sRptAssembly,
                        ref sRptTask))
                    {
                        osHtml.bAppend(
                            String.Concat(
                            "<body><div>",
                            Dictionary.gsTranslate(
                                oClientInfo,
                                "Reportquelle konnte nicht ermittelt werden: "),
                            sReportName,
                            "</div></body>"));
                        // On this path the header buffer stays empty and the message body contains
                        // no tables.
                        return true;
                    }
                }

                // The report object is created by assembly and type name and used through
                // IRptInterface for every later step. A type that does not implement that
                // interface fails the cast here.
                var rpt = (IRptInterface)BasicFunctions.CreateObject(
                    sRptAssembly,
                    sRptTask);

                // Print mode gets a plain BODY with the style sheets inline, so the output stands
                // alone. Interactive mode gets event attributes and the navigation script instead.
                if(lPage == -1)
                {
                    // Only print mode inlines the style sheets, through msGetStdCssContent.
                    osHeader.bAppend("<BODY class=\"clsReportBody\">");
                    osHeader.bAppend(msGetStdCssContent(oClientInfo));
                }else
                {
                    // Clicks go to gWindowOnClick, load goes to mOnLoad, and the context menu is
                    // suppressed. The onunload cache clearing is added only when a report name was
                    // found.
                    osHeader.bAppend("<BODY");
                    osHeader.bAppend(
                        String.Concat(
                        " class=\"clsReportBody\" " + 
                        "onclick=\"gWindowOnClick()\" " +
                        "onload=\"mOnLoad()\" " +
                        "oncontextmenu=\"return false;\" ",
                        sReportHeaderClasses, " "));
                    osHeader.bAppend(
                        String.Concat(">", StringFunctions.vbCrLf()));

                    // The script goes into the header buffer between the BODY tag and the body
                    // tables, so it exists before any button that calls it.
                    osHeader.bAppend(
                        "<SCRIPT LANGUAGE=\"JavaScript\">" +
                        StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "function mLoadParam()" +
                        StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "{" +
                        StringFunctions.vbCrLf());

                    // The parameter XML is embedded in a single-quoted JavaScript literal. CRLF
                    // becomes \n and single quotes get a backslash, and mLoadParam puts the text
                    // back into the form before each post.
                    string sParams2 = StringFunctions.Replace(
                                sParams, 
                                StringFunctions.vbCrLf(), 
                                "\\n", 
                                true);

                    sParams2 = StringFunctions.Replace(
                                sParams2, 
                                "'", 
                                "\\'", 
                                true);

                    osHeader.bAppend(
                        "    document." +
                        "frmReportBody.txtReportParam.value = '" +
                        sParams2 +
                        "';" +
                        StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "}" +
                        StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "function mOnLoad()" +
                        StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "{" + 
                        StringFunctions.vbCrLf());

                    // The emitted mOnLoad calls the parent frame's OnReportLoad when that function
                    // exists.
                    osHeader.bAppend(
                        "    if (eval(parent.OnReportLoad))" +
                        StringFunctions.vbCrLf());
                    osHeader.bAppend(
                        "        parent.OnReportLoad();" +
                        StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "}" +
                         StringFunctions.vbCrLf());

                    // mNavigateReport shows the wait image and defers the post by 10 ms through
                    // mNavigateReport2. That function reloads the parameter text, sets the target
                    // page and submits frmReportBody. The navigation buttons call mNavigateReport
                    // with a page number.
                    osHeader.bAppend(
                        "function mNavigateReport(lPage)" +
                         StringFunctions.vbCrLf());


                    osHeader.bAppend(
                        "{" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "    try" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "    {" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "        document.all.imgWait.style.display " +
                        "= 'inline';" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "    }" + 
                         StringFunctions.vbCrLf());


                    osHeader.bAppend(
                        "    catch (e) { };" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "    window.setTimeout" +
                        "('mNavigateReport2(' + lPage + ')', 10);" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "}" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "function mNavigateReport2(lPage)" +
                         StringFunctions.vbCrLf());


                    osHeader.bAppend(
                        "{" +
                         StringFunctions.vbCrLf());


                    osHeader.bAppend(
                        "  mLoadParam();" +
                         StringFunctions.vbCrLf());
                    osHeader.bAppend(
                        "  document.frmReportBody." +
                        "txtReportPage.value = lPage;" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "  document.frmReportBody.submit();" +
                         StringFunctions.vbCrLf());

                    osHeader.bAppend(
                        "}" +
                         StringFunctions.vbCrLf());
                    osHeader.bAppend(
                        "</SCRIPT>" +
                         StringFunctions.vbCrLf());
                } 

                if(lPage != -1)
                {
                    // The wait image stays hidden until mNavigateReport shows it. It is written
                    // into the body buffer, so it follows the BODY tag.
                    osHtml.bAppend(
                        "<img id=\"imgWait\" " +
                        "style=\"position:absolute;" +
                        "left:50%;top:170px;z-" +
                        "Index:100;" +
                        "display:none;\" " +
                        "src=\"" + 
                         oClientInfo.sWebPageRoot +
                        "/images/wait.gif\" />");
                }

                // zwischengespeicherte Filter in die Parameter einsetzen
                string sFilter = XmlFunctions.gsGetXMLText(sParams, "FilterClause", "");
                // A FilterClause of the form $CacheRptFilter_… is a key into the client values.
                // The whole element is replaced with the stored clause, XML-encoded, before the
                // report sees the parameters.
                if (Extensions.bIsNotNullOrEmpty(sFilter) && sFilter.StartsWith("$CacheRptFilter_"))
                {
                    string sFilterValue = XmlFunctions.gsXMLEncode(
                        ClientValues.gsGetClientValue(oClientInfo, sFilter, ""));
                    sFilter = "<FilterClause>" + sFilter + "</FilterClause>";
                    sFilterValue = "<FilterClause>" + sFilterValue + "</FilterClause>";
                    sParams = sParams.Replace(sFilter, sFilterValue);
                }

                sFilter = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
                // Same substitution for an AttributeClause under a $CacheRptAttr_ key, except that
                // the stored text is inserted without XML encoding.
                if (Extensions.bIsNotNullOrEmpty(sFilter) && sFilter.StartsWith("$CacheRptAttr_"))
                {
                    string sAttrValue = ClientValues.gsGetClientValue(oClientInfo, sFilter, "");
                    sFilter = "<AttributeClause>" + sFilter + "</AttributeClause>";
                    sAttrValue = "<AttributeClause>" + sAttrValue + "</AttributeClause>";
                    sParams = sParams.Replace(sFilter, sAttrValue);
                }

                // Page layout is an outer tblReport table. Its first cell holds the tblCaption row
                // with the caption, info header and navigation or page text, and its second cell
                // holds the tblData table of records. In print mode each page repeats this
                // structure in its own buffer.
                FastString osTable = new FastString();

                osTable.bAppend(
                    "<TABLE id=\"tblReport\" width=100%>" +
                    "<TR><TD class=\"head\">" +
                     StringFunctions.vbCrLf());


                // The page count is requested before anything else from the report. sOnPage may
                // come back with a message to show when there are no pages.
                lPageNr = rpt.glGetRptPageCount(
                    oClientInfo,
                    sParams,
                    ref sOnPage);

                // The caption table is left open; the caption, info header and navigation cells
                // are appended before it is closed.
                osTable.bAppend(
                    "<table" +
                    " id=\"tblCaption\"" +
                    " width=\"100%\"" +
                    "><tr> " + 
                     StringFunctions.vbCrLf());

                // With zero pages an empty-result message is written and the header is replaced by
                // a bare BODY tag without scripts. The method then returns before caching,
                // footers, the post-back form and the closing tags.
                if(lPageNr == 0)
                {
                    osTable.bAppend(
                        "</tr></table>" + StringFunctions.vbCrLf());

                    //Leere Seite, falls sOnPage nicht vom Datenmodul
                    if(Extensions.bIsNullOrEmpty(sOnPage))
                    {
                        sOnPage = rpt.gsGetRptInfoString(
                            oClientInfo,
                            sParams,
                            RptEnums.wfEnumRptInfoStrings.wfRptInfoNoContent
                        );
                    }
                    //Fallback Text, falls das Modul das nicht kann
                    if(Extensions.bIsNullOrEmpty(sOnPage))
                    {
                        sOnPage = Dictionary.gsTranslate(
                            oClientInfo,
                            "Keine Daten für aktuelle Auswahl vorhanden."
                        );
                    }

                    osTable.bAppend(
                        "<TR height=\"150px\"><TD style=\"border:0;text-Align:center;\"><B>" +
                         StringFunctions.vbCrLf());

                    // The message is inserted as is, inside bold text, in a centred 150px row.
                    osTable.bAppend(sOnPage + StringFunctions.vbCrLf());

                    osTable.bAppend(
                        "</B></TD></TR></TABLE>" +
                         StringFunctions.vbCrLf());
                    // On this path the outer tblReport table and the BODY are not closed.
                    osHtml.bAppend(osTable.sString);
                    osHeader.bClear();
                    osHeader.bAppend("<BODY");

                    osHeader.bAppend(" class=\"clsReportBody\" ");
                    osHeader.bAppend(
                        String.Concat(">", StringFunctions.vbCrLf()));

                    return true;
                }

                // The session holds the page being built, so the report can read it while
                // producing captions. It is updated each time a new print page starts.
                oClientInfo.oSessionCache.gbSetValue(
                    "ASPSystem",
                    "Reporting",
                    "CurrPageNumber",
                    lCurrentPageNr);

                // The caption request comes after the page number is stored just above.
                sCaption = rpt.gsGetRptCaption(
                    oClientInfo,
                    sParams);

                // A caption that starts with the 11-character marker $NOHEADER$; suppresses the
                // print info header. The marker is cut off, so $NOHEADER$;Sales leaves Sales as
                // the caption.
                bool rptNoHeader = false;
                string sRptHeaderPrefix =
                    "$NOHEADER$;";

                if(StringFunctions.Left(sCaption, 11) ==
                   sRptHeaderPrefix)
                {
                    rptNoHeader = true;
                    sCaption =
                        StringFunctions.Mid(
                            sCaption,
                            11 + 1);
                }

                // The header object is shared by everything below. Its items drive column widths,
                // visibility, formatting, sums and footer alignment, and mReadUserSettings changes
                // them in place.
                var oHeader = rpt.goGetRptHeader(
                    oClientInfo,
                    sParams
                );

                DynamicObject objPrtInfo = new DynamicObject();
                objPrtInfo.set_Prop("Header", oHeader);
                objPrtInfo.set_Prop("Params", sParams);
                objPrtInfo.set_Prop("ReportName", sReportName);

                // GetHeader handlers receive the header object itself, so they can change its
                // items before user settings are applied.
                SysEvents.gbRaiseAfterEventObject(
                    oClientInfo,
                    "AspReporting",
                    "GetHeader",
                    "",
                    objPrtInfo);

                // When set, each data cell is wrapped in a DIV whose id holds the field name and
                // row number.
                bool bUseFieldIDs = oHeader.bUseFieldIDs;

                // User settings can override page size, font size, company line, fixed line height
                // and orientation, and can hide, show, resize or rename columns; mReadUserSettings
                // holds the precedence rules.
                mReadUserSettings(
                    oClientInfo,
                    oHeader,
                    sParams,
                    sReportName,
                    ref lRecordsPerPage,
                    ref bCompanyInfo,
                    ref sFontSize,
                    ref bFixedLineHeight,
                    ref bIsLandscape
                    );

                // Interactive pages never split by record count, whatever the settings say.
                if(lPage != -1)
                {
                    lRecordsPerPage = 0;
                }

                // The font size comes in two forms. One is a full style attribute for cells
                // without their own styles; the other is a bare declaration to merge into a style
                // attribute that also holds item styles.
                if(Extensions.bIsNotNullOrEmpty(sFontSize))
                {
                    sFontStyle = " style=\"font-size:" + sFontSize + ";\" ";
                    sFontStyleShort = " font-size:" + sFontSize + "; ";
                }

                //Titel ausgeben
                osTable.bAppend("<TD width=\"*\" class=\"head\">");

                // An empty caption gets a non-breaking space so the cell keeps its height.
                if(Extensions.bIsNullOrEmpty(sCaption))
                {
                    osTable.bAppend("&nbsp;");
                }else
                {
                    osTable.bAppend("<B>" + sCaption + "</B>");
                }

                osTable.bAppend("</TD>");

                string sPrintInfoHeader = String.Empty;
                // The print info header appears only in print mode. It also returns the number of
                // selection-dialog rows in lStartRows, so printed selection lines count against
                // the page size.
                if(lPage == -1 && !rptNoHeader)
                {
                    sPrintInfoHeader = gsGetPrintInfoHeader(oClientInfo, sParams, bCompanyInfo, ref lStartRows);
                    osTable.bAppend(sPrintInfoHeader);
                }

                // The page number is passed to the report, which decides which records to return
                // for it.
                Recordset rsData = rpt.grsGetRptBody(
                                oClientInfo, 
                                sParams, 
                                lPage);

                objPrtInfo = new DynamicObject();
                objPrtInfo.set_Prop("rs", rsData);
                objPrtInfo.set_Prop("Params", sParams);
                objPrtInfo.set_Prop("Page", lPage);
                objPrtInfo.set_Prop("ReportName", sReportName);
                objPrtInfo.set_Prop("Header", oHeader);
                // GetBodyRS handlers receive the recordset, parameters, page, report name and
                // header before rendering starts.
                SysEvents.gbRaiseAfterEventObject(
                    oClientInfo,
                    "AspReporting",
                    "GetBodyRS",
                    "",
                    objPrtInfo);

                // Interactive pages show navigation in the caption row. Print mode with a page
                // size shows the first page's page text instead, and its total stays a placeholder
                // until the end.
                if(lPage != -1)
                {
                    osTable.bAppend(
                       msWriteNavigationButtons(
                       oClientInfo,
                       lPage,
                       lPageNr,
                       sImagePath,
                       true
                       ));
                } else if (lRecordsPerPage > 0)
                {
                    osTable.bAppend(msPagesText(oClientInfo, lCurrentPageNr));
                }

                // Closes the caption table and opens the cell that will hold the data table.
                osTable.bAppend(
                    String.Concat(
                    "</tr></table>",
                    StringFunctions.vbCrLf()));

                osTable.bAppend(
                    "</TD></TR><TR><TD class=\"head\">" +
                     StringFunctions.vbCrLf());

                // Zeiger an den Anfang setzen
                if(!rsData.BOF)
                {
                    // Rewinds so rendering starts at the first record even if the cursor was moved
                    // after the query.
                    rsData.MoveFirst();
                }

                string sGroupHeader = "";
                // The first field whose name starts with RPTGROUP, in any case, turns grouping on.
                // Its value is compared row by row to detect group changes, and the field is never
                // rendered as a cell. Only the first such field counts.
                if(!rsData.EOF)
                {
                    foreach(Field oField in rsData.Fields)
                    {
                        if (StringFunctions.UCase(
                            StringFunctions.Left(
                                oField.Name, 8)) == "RPTGROUP")
                        {
                            sGroupHeader = oField.Name;
                            break;
                        }
                    }
                }

                // With a fixed line height the table uses fixed layout and hides overflow, so long
                // texts cannot grow a row.
                string sBGStyle = "border-style:none;";
                if (bFixedLineHeight)
                    sBGStyle += "overflow:hidden;table-layout:fixed; ";
                sBGStyle = " style=\"" + sBGStyle + "\" ";

                // Tabellenkopf
                osTable.bAppend(
                    String.Concat("<TABLE id=\"tblData\" ", 
                    sBGStyle,
                    " BORDER=\"1\" width=\"100%\" >",
                    StringFunctions.vbCrLf()));

                // Builds one COL per visible header item, where style bit 8 marks a hidden column.
                // lCol ends as the number of visible columns and later serves as the colspan of
                // group header rows.
                sColumns = "<COLGROUP>";
                lCol = 0;

                string sCols = String.Empty;
                // Stored widths are a semicolon list indexed by visible column. The value -1 means
                // capture: the header's own sizes are collected and written back. Otherwise
                // non-empty entries override the header size, so 100;;50 gives 100, the item's own
                // size, then 50, and columns past the list keep their size.
                var spCols = StringFunctions.Split(
                    sWidths, ";");

                int lColCount2 = 0;
                foreach(clsRptHeaderItem oHeaderItem in
                        oHeader.gcolGetItems())
                {
                    if((oHeaderItem.nStyles & 8) == 0)
                    {
                        lColCount2++;

                        // An item without a size gets *, so the browser shares out the remaining
                        // width.
                        if (Extensions.bIsNullOrEmpty(oHeaderItem.sSize))
                        {
                            sWidth = "*";
                        } else
                        {
                            sWidth = oHeaderItem.sSize;
                        }

                        if(sWidths == "-1")
                        {
                            if (sCols.Length > 0)
                            {
                                sCols += ";";
                            }
                            sCols += sWidth;
                        } else {
                            if(lCol < spCols.Length)
                            {
                                if(spCols[lCol].Length > 0)
                                {
                                    sWidth = spCols[lCol];
                                }
                            }
                        }

                        sColumns = String.Concat(
                            sColumns,
                            "<COL width=\"",
                            sWidth,
                            "\">");

                        lCol++;
                    }

                    // Bit 64 marks a summed column, and its carry total is reset here before any
                    // row is added. Hidden summed columns are reset too.
                    if ((oHeaderItem.nStyles & 64) != 0)
                    {
                        bSummarize = true;
                        oHeaderItem.cCarrier = 0;
                    }
                }

                // Saving the captured list replaces the -1 marker, so capture happens once until
                // -1 is stored again.
                if(sWidths == "-1")
                {
                    DataMethods2.glDBUpdate(
                        oClientInfo,
                        "tsReportingPage",
                        "UserColWidths=" + Extensions.gs2Sql(sCols),
                        "ReportingName=" + Extensions.gs2Sql(sReportName),
                        DataSources.wfDataSourceSystem);
                }

                sColumns = sColumns + "</COLGROUP>";

                osTable.bAppend(
                    String.Concat(
                    sColumns,
                    StringFunctions.vbCrLf()));

                // Without grouping the column header is written once here; with grouping each
                // group writes its own caption row instead.
                if (Extensions.bIsNullOrEmpty(sGroupHeader))
                {
                    mWriteColHeader(
                        oClientInfo,
                        osTable,
                        oHeader,
                        sFontStyleShort,
                        lLayoutVersion);
                }

                // Carry-over rows are only for print mode.
                if(lPage != -1)
                {
                    bSummarize = false;
                }

                // Footer text added at the end of every printed page and at the end of the report.
                string sFooter = 
                    ReportingTools.gsGetReportFooterText(oClientInfo);

                // $First$ means no group has been seen yet, which suppresses a group footer before
                // the first group.
                object vntRptGroupVal = "$First$";
                bool bFirstRow = true;
                int listCounter = 1;

                // cPageRows counts the lines of the current page, starting with the info header's
                // selection rows. Group headers count 2.5 and group footers 1.
                cPageRows = lStartRows;
                // A caller's list receives each page's HTML; otherwise a private list collects the
                // pages.
                if (oHtmlPages == null) oHtmlPages = new System.Collections.Generic.List<string>();
                while (!rsData.EOF)
                {
                    // dBodyLines is the count this row would push the page to: the rounded-up
                    // lines so far, plus 2.5 for a new group header and 1 for the previous group's
                    // footer. Example: with a page size of 40, 38 lines used and a group change
                    // give 38 + 2.5 + 1 = 41.5, so the page is cut before the new group.
                    decimal dBodyLines = System.Math.Ceiling(cPageRows);
                    bool bHeaderForNewPage = false;
                    bool bGroupFooterDone = false;

                    if(Extensions.bIsNotNullOrEmpty(sGroupHeader) &&
                        DataTypeFunctions.gsCStr(vntRptGroupVal) !=
                            rsData.get_Fields(sGroupHeader).sValue)
                    {
                        dBodyLines = dBodyLines + 2.5m;
                        // When a group change also needs a new page, the previous group's footer
                        // is written here before the page closes. bHeaderForNewPage keeps the
                        // group code below from writing it a second time.
                        if (DataTypeFunctions.gsCStr(vntRptGroupVal) !=
                            "$First$")
                        {
                            cPageRows = cPageRows + 1;
                            dBodyLines = dBodyLines + 1;
                            osTable.bAppend(
                                msWriteGroupFooter(
                                oClientInfo,
                                rpt,
                                sParams,
                                vntRptGroupVal,
                                sFontStyle,
                                oHeader,
                                sFontStyleShort
                                ));
                            bHeaderForNewPage = true;
                        }
                    }

                    // The current record counts as a line before the page check.
                    cPageRows = cPageRows + 1;

                    // Page cut by record count, used only in print mode. Without groups the lines
                    // before row k number k−1, so a page size of 40 cuts before row 41 and each
                    // page holds 40 records.
                    if (lRecordsPerPage > 0 && dBodyLines >= lRecordsPerPage)
                    {
                        // bDoSummarize is true when the cut falls on a group change; in that case
                        // neither carry-over row is written.
                        bool bDoSummarize = false;
                        if (bSummarize)
                        {
                            if (Extensions.bIsNotNullOrEmpty(sGroupHeader) &&
                                DataTypeFunctions.gsCStr(vntRptGroupVal) != rsData.get_Fields(sGroupHeader).sValue)
                            {
                                bDoSummarize = true;
                            }
                        }
                        // Closing carry-over row. Bit 128 columns show the last row's value and
                        // bit 64 columns their running total; the first visible column otherwise
                        // shows the literal Übertrag.
                        if (bSummarize && !bDoSummarize)
                        {
                            bFirstCol = true;
                            osTable.bAppend(String.Concat("<TR ", sFontStyle, ">", StringFunctions.vbCrLf()));
                            foreach (clsRptHeaderItem cRptItem in oHeader.gcolGetItems())
                            {
                                if ((cRptItem.nStyles & 8) == 0)
                                {
                                    switch (cRptItem.nAlign)
                                    {
                                        case RptEnums.wfEnumAligns.wfEnumAlignsCenter:
                                            sAlign = " ALIGN=center ";
                                            break;
                                        case RptEnums.wfEnumAligns.wfEnumAlignsRight:
                                            sAlign = " ALIGN=right ";
                                            break;
                                        default:
                                            sAlign = "";
                                            break;
                                    }
                                    sDesc = "<TD" + sAlign + sFontStyle + "><B>";

                                    if ((cRptItem.nStyles & 128) != 0)
                                        sDesc += DataTypeFunctions.gsFormatNumber(cRptItem.cRunning, 2);
                                    else if ((cRptItem.nStyles & 64) != 0)
                                        sDesc += DataTypeFunctions.gsFormatNumber(cRptItem.cCarrier, 2);
                                    else if (bFirstCol)
                                        sDesc += "Übertrag";

                                    sDesc += "</B></TD>";
                                    osTable.bAppend(String.Concat(sDesc, StringFunctions.vbCrLf()));
                                    bFirstCol = false;
                                }
                            }
                            osTable.bAppend(String.Concat("</TR>", StringFunctions.vbCrLf()));
                        }

                        // Ends the page with either the footer text spanning all visible columns
                        // or an empty cell. The data table, the outer cell and tblReport are then
                        // closed, and a page-break DIV follows.
                        osTable.bAppend("<TR>");

                        if (Extensions.bIsNotNullOrEmpty(sFooter))
                            osTable.bAppend(String.Concat("<tr><td style=\"padding-top:5px;padding-bottom:15px;border:0px;", sFontStyleShort, "\" colspan=\"", lColCount2.ToString(), "\">", sFooter, "</td></tr>", StringFunctions.vbCrLf()));
                        else
                            osTable.bAppend("<TD style=\"border:0\">&nbsp;</TD></TR>");

                        osTable.bAppend(String.Concat("</TABLE>", StringFunctions.vbCrLf()));
                        osTable.bAppend(String.Concat("</TD></TR>", StringFunctions.vbCrLf()));
                        osTable.bAppend(String.Concat("</TABLE>", StringFunctions.vbCrLf()));

                        osTable.bAppend(String.Concat("<DIV style=\"page-break-after:always\">&nbsp</DIV>", StringFunctions.vbCrLf()));

                        // Marks that this row already closed a page, so a $pagebreak$ group on the
                        // same row does not close another.
                        bGroupFooterDone = true;

                        // The finished page is stored and a new buffer starts. The total page
                        // count is still unknown, so page texts keep their placeholder.
                        oHtmlPages.Add(osTable.sString);

                        // neue Seite
                        osTable = new FastString();

                        osTable.bAppend(
                            "<TABLE id=\"tblReport\" width=100%>" +
                            "<TR><TD class=\"head\">" +
                             StringFunctions.vbCrLf());

                        // The new page starts with the info-header rows plus the current record.
                        cPageRows = lStartRows + 1;
                        lCurrentPageNr = lCurrentPageNr + 1;

                        oClientInfo.oSessionCache.gbSetValue(
                            "ASPSystem",
                            "Reporting",
                            "CurrPageNumber",
                            lCurrentPageNr);

                        // The caption is requested again after the new page number is stored, so
                        // it can differ per page. A $NOHEADER$; marker here also suppresses the
                        // info header on this and later pages.
                        sCaption = rpt.gsGetRptCaption(
                            oClientInfo,
                            sParams);

                        if (StringFunctions.Left(sCaption, 11) ==
                           sRptHeaderPrefix)
                        {
                            rptNoHeader = true;
                            sCaption =
                                StringFunctions.Mid(
                                    sCaption,
                                    11 + 1);
                        }

                        if (Extensions.bIsNullOrEmpty(sCaption))
                            osTable.bAppend("&nbsp;");
                        else
                            osTable.bAppend("<B>" + sCaption + "</B>");
                        osTable.bAppend("</TD>");

                        osTable.bAppend(String.Concat("</tr>", StringFunctions.vbCrLf()));

                        if (!rptNoHeader)
                            osTable.bAppend(sPrintInfoHeader);

                        osTable.bAppend(msPagesText(oClientInfo, lCurrentPageNr));

                        // When the page breaks inside a group, the new page repeats the last group
                        // header after the translated Fortgesetzt text. Any $entity token is
                        // removed, and the repeated header counts 2.5 lines.
                        if (Extensions.bIsNotNullOrEmpty(sGroupHeader))
                        {
                            if (Extensions.bIsNotNullOrEmpty(sRptGroupHeader) &&
                                DataTypeFunctions.gsCStr(vntRptGroupVal) == rsData.get_Fields(sGroupHeader).sValue)
                            {
                                osTable.bAppend(String.Concat("<TR><TD style=\"border:0;", sFontStyleShort, "\"><B>"));
                                // For a $entity<name>$ token, InStr gives the 1-based start p and
                                // the name runs from p+7 to the next $. For $entityproducts$ Group
                                // A, p is 1 and the name is read from position 8 up to the $ at
                                // 16, giving products. The token is then removed from the text.
                                lArrPos = StringFunctions.InStr(1, sRptGroupHeader, "$entity", false);
                                if (lArrPos > 0)
                                {
                                    lArrPos = lArrPos + 7;
                                    lGroupNr = StringFunctions.InStr(lArrPos, sRptGroupHeader, "$", true);
                                    sEntityName = StringFunctions.Mid(sRptGroupHeader, lArrPos, lGroupNr - lArrPos);
                                    sRptGroupHeader = StringFunctions.Replace(sRptGroupHeader, "$entity" + sEntityName + "$", "", false);
                                }
                                osTable.bAppend(String.Concat(Dictionary.gsTranslate(oClientInfo, "Fortgesetzt"), ": ", sRptGroupHeader, "</B></TD></TR>", StringFunctions.vbCrLf()));
                                cPageRows = cPageRows + 2.5m;
                            }
                        }

                        osTable.bAppend(String.Concat("</table>" , StringFunctions.vbCrLf()));
                        osTable.bAppend(String.Concat("<TABLE id=\"tblData\" ",sBGStyle, " BORDER=\"1\" width=\"100%\" >", StringFunctions.vbCrLf()));
                        osTable.bAppend(String.Concat(sColumns, StringFunctions.vbCrLf()));

                        // The column header is repeated when there is no grouping or the group
                        // continues; a new group writes its own caption row further down.
                        if (Extensions.bIsNullOrEmpty(sGroupHeader) || DataTypeFunctions.gsCStr(vntRptGroupVal) == rsData.get_Fields(sGroupHeader).sValue)
                            mWriteColHeader(
                                oClientInfo,
                                osTable,
                                oHeader,
                                sFontStyleShort,
                                lLayoutVersion);

                        // Opening carry-over row on the new page, with the same values as the
                        // closing row but labelled Vortrag.
                        if (bSummarize && !bDoSummarize)
                        {
                            bFirstCol = true;
                            osTable.bAppend(String.Concat("<TR >", StringFunctions.vbCrLf()));
                            foreach (clsRptHeaderItem cRptItem in oHeader.gcolGetItems())
                            {
                                if ((cRptItem.nStyles & 8) == 0)
                                {
                                    switch (cRptItem.nAlign)
                                    {
                                        case RptEnums.wfEnumAligns.wfEnumAlignsCenter:
                                            sAlign = " ALIGN=center ";
                                            break;
                                        case RptEnums.wfEnumAligns.wfEnumAlignsRight:
                                            sAlign = " ALIGN=right ";
                                            break;
                                        default:
                                            sAlign = "";
                                            break;
                                    }

                                    sDesc = "<TD" + sAlign + sFontStyle + "><B>";

                                    if ((cRptItem.nStyles & 128) != 0)
                                        sDesc += DataTypeFunctions.gsFormatNumber(cRptItem.cRunning, 2);
                                    else if ((cRptItem.nStyles & 64) != 0)
                                        sDesc += DataTypeFunctions.gsFormatNumber(cRptItem.cCarrier, 2);
                                    else if (bFirstCol)
                                        sDesc += "Vortrag";

                                    sDesc += "</B></TD>";

                                    osTable.bAppend(String.Concat(sDesc, StringFunctions.vbCrLf()));
                                    bFirstCol = false;
                                }
                            }
                            osTable.bAppend(String.Concat("</TR>", StringFunctions.vbCrLf()));
                        }
                    }

                    // On a group change, the previous footer is written unless it already was, and
                    // the report supplies the new group's header text. A $pagebreak$ request is
                    // then handled, the header text and a grey caption row are written, and the
                    // new group value is remembered.
                    if (Extensions.bIsNotNullOrEmpty(sGroupHeader))
                    {
                        if (DataTypeFunctions.gsCStr(vntRptGroupVal) != rsData.get_Fields(sGroupHeader).sValue)
                        {
                            // Skipped for the first group and when the page-cut code above already
                            // wrote this footer.
                            if (DataTypeFunctions.gsCStr(vntRptGroupVal) != "$First$" && !bHeaderForNewPage)
                            {
                                cPageRows = cPageRows + 1;
                                osTable.bAppend(msWriteGroupFooter(oClientInfo, rpt, sParams, vntRptGroupVal, sFontStyle, oHeader, sFontStyleShort));
                            }

                            // The report sees the group value as an XML-encoded RptGroupValue
                            // element inserted before </DlgParams>. Parameters without that
                            // closing tag get nothing inserted.
                            string sGroupParams = StringFunctions.Replace(sParams,
                                "</DlgParams>",
                                 "<RptGroupValue>" + XmlFunctions.gsXMLEncode(rsData.get_Fields(sGroupHeader).sValue) + "</RptGroupValue></DlgParams>",
                            true);

                            // The header text can carry $entity<name>$ and $pagebreak$ tokens,
                            // which are handled below and removed before display.
                            sRptGroupHeader = rpt.gsGetRptInfoString(oClientInfo, sGroupParams, RptEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader);
                            // A $pagebreak$ token asks for the group to start on a new page; the
                            // token is removed from the text afterwards.
                            if (StringFunctions.InStr(1, sRptGroupHeader, "$pagebreak$", false) > 0)
                            {
                                // neue seite
                                cPageRows = lStartRows + 1;
                                // bFirstRow only becomes false in this branch, so the first group
                                // that asks for a page break never closes a page. Later ones do,
                                // unless the record-count cut already closed one for this row.
                                if (!bFirstRow && !bGroupFooterDone)
                                {
                                    // Closes the page the same way as a record-count cut, with
                                    // footer text or an empty cell followed by a page-break DIV.
                                    osTable.bAppend("<TR>" + StringFunctions.vbCrLf());

                                    if (Extensions.bIsNotNullOrEmpty(sFooter))
                                        osTable.bAppend(String.Concat("<tr><td style=\"padding-top:5px;padding-bottom:15px;border:0px;", sFontStyleShort, "\" colspan=\"", lColCount2.ToString(), "\">", sFooter, "</td></tr>", StringFunctions.vbCrLf()));
                                    else
                                        osTable.bAppend("<TD style=\"border:0\">&nbsp;</TD></TR>");

                                    osTable.bAppend(String.Concat("</TABLE>", StringFunctions.vbCrLf()));
                                    osTable.bAppend(String.Concat("</TD></TR>", StringFunctions.vbCrLf()));
                                    osTable.bAppend(String.Concat("</TABLE>", StringFunctions.vbCrLf()));
                                    osTable.bAppend(String.Concat("<DIV style=\"page-break-after:always\">&nbsp</DIV>", StringFunctions.vbCrLf()));

                                    oHtmlPages.Add(osTable.sString);
                                    osTable = new FastString();

                                    osTable.bAppend(
                                        "<TABLE id=\"tblReport\" width=100%>" +
                                        "<TR><TD class=\"head\">" +
                                         StringFunctions.vbCrLf());

                                    // With a page size the new page gets a full caption block with
                                    // its own page text, and the page counter advances. Without a
                                    // page size only an empty caption cell is written and the
                                    // counter stays.
                                    if (lRecordsPerPage > 0)
                                    {
                                        lCurrentPageNr = lCurrentPageNr + 1;
                                        osTable.bAppend(
                                            "<table" +
                                            " id=\"tblCaption\"" +
                                            " width=\"100%\"" +
                                            "><tr> " +
                                             StringFunctions.vbCrLf());

                                        osTable.bAppend(
                                            "<TD width=\"*\" class=\"head\">");

                                        oClientInfo.oSessionCache.gbSetValue(
                                            "ASPSystem",
                                            "Reporting",
                                            "CurrPageNumber",
                                            lCurrentPageNr);

                                        sCaption = rpt.gsGetRptCaption(
                                            oClientInfo,
                                            sParams);

                                        if (StringFunctions.Left(sCaption, 11) ==
                                            sRptHeaderPrefix)
                                        {
                                            rptNoHeader = true;
                                            sCaption =
                                                StringFunctions.Mid(
                                                    sCaption,
                                                    11 + 1);
                                        }

                                        if (Extensions.bIsNullOrEmpty(sCaption))
                                            osTable.bAppend("&nbsp;");
                                        else
                                            osTable.bAppend("<B>" + sCaption + "</B>");
                                        osTable.bAppend("</TD>");
                                        osTable.bAppend(String.Concat("</tr>", StringFunctions.vbCrLf()));

                                        if (!rptNoHeader)
                                            osTable.bAppend(sPrintInfoHeader);

                                        osTable.bAppend(msPagesText(oClientInfo, lCurrentPageNr));
                                        osTable.bAppend(String.Concat("</table>", StringFunctions.vbCrLf()));
                                        osTable.bAppend(String.Concat("</td></tr>", StringFunctions.vbCrLf()));
                                        osTable.bAppend("<tr><td class=\"head\">");
                                        osTable.bAppend(String.Concat("<TABLE id=\"tblData\" ",sBGStyle, " BORDER=\"1\" width=\"100%\" >", StringFunctions.vbCrLf()));
                                        osTable.bAppend(String.Concat(sColumns, StringFunctions.vbCrLf()));

                                        cPageRows = lStartRows + 1;
                                    }
                                    else
                                    {
                                        // Without a page size the new page gets only an empty
                                        // caption cell before the data table.
                                        osTable.bAppend("&nbsp;");
                                        osTable.bAppend("</TD>");
                                        osTable.bAppend(String.Concat("</tr>", StringFunctions.vbCrLf()));

                                        osTable.bAppend(String.Concat("</TD></TR><TR><TD class=\"head\">", StringFunctions.vbCrLf()));
                                        osTable.bAppend(String.Concat("<TABLE id=\"tblData\" ",sBGStyle, " BORDER=\"1\" width=\"100%\" >", StringFunctions.vbCrLf()));
                                        osTable.bAppend(String.Concat(sColumns, StringFunctions.vbCrLf()));
                                    }

                                }
                                sRptGroupHeader = StringFunctions.Replace(sRptGroupHeader, "$pagebreak$", "", false);
                                bFirstRow = false;
                            }

                            // A 6px spacer row separates groups.
                            osTable.bAppend("<TR><TD height=\"6px\" style=\"border:0\"></TD></TR>");
                            if (Extensions.bIsNotNullOrEmpty(sRptGroupHeader))
                            {
                                // The header spans all visible columns, as counted in lCol while
                                // the COLGROUP was built.
                                osTable.bAppend(String.Concat("<TR><TD colspan=\"", lCol.ToString(), "\" style=\"border:0;", sFontStyleShort, "\"><B>"));

                                lArrPos = StringFunctions.InStr(1, sRptGroupHeader, "$entity", false);
                                if (lArrPos > 0)
                                {
                                    lArrPos = lArrPos + 7;
                                    lGroupNr = StringFunctions.InStr(lArrPos, sRptGroupHeader, "$", true);
                                    sEntityName = StringFunctions.Mid(sRptGroupHeader, lArrPos, lGroupNr - lArrPos);
                                    sRptGroupHeader = StringFunctions.Replace(sRptGroupHeader, "$entity" + sEntityName + "$", "", false);

                                    // In interactive mode an entity token becomes a menu button
                                    // for the group value. A click function, a hidden input
                                    // holding the value and the entity button are written, each
                                    // numbered with listCounter so rows stay distinct.
                                    if (lPage != -1)
                                    {
                                        string sGroupValue = rsData.get_Fields(sGroupHeader).sValue;
                                        // For the products entity, a value containing a semicolon
                                        // is passed through glCInt before it goes into the hidden
                                        // input.
                                        if (StringFunctions.InStr(-1, sGroupValue, ";", true) > 0)
                                        {
                                            if (sEntityName.ToLower() == "products")
                                            {
                                                sGroupValue = DataTypeFunctions.glCInt(sGroupValue).ToString();
                                            }
                                        }

                                        osTable.bAppend(
                                            "<SCRIPT Language=\"JavaScript\">" +
                                            StringFunctions.vbCrLf() +
                                            "function mnuGroupHeader" + listCounter.ToString() +
                                            "Click(lMethodIndex)" +
                                            StringFunctions.vbCrLf() +
                                            "{" + StringFunctions.vbCrLf() +
                                            "   gEntityMenuClickInt('cmdGroupHeader','" + sEntityName +
                                            "',lMethodIndex,'txtGroupHeader" + listCounter.ToString() + "')" +
                                            StringFunctions.vbCrLf() +
                                            "}" + StringFunctions.vbCrLf() +
                                            "</SCRIPT>" + StringFunctions.vbCrLf());

                                        osTable.bAppend(
                                            "<INPUT TYPE=\"HIDDEN\" NAME=\"txtGroupHeader" +
                                            listCounter.ToString() + "\"VALUE=\"" + sGroupValue +
                                            "\" >" + StringFunctions.vbCrLf());

                                        // The button id cmdGroupHeader<n>, the click function
                                        // mnuGroupHeader<n>Click and the input txtGroupHeader<n>
                                        // share the same row number.
                                        osTable.bAppend(
                                            AspCombo.gsWriteEntityButton(
                                                oClientInfo,
                                                "cmdGroupHeader" + listCounter.ToString(),
                                                sEntityName,
                                                false,
                                                true,
                                                false,
                                                "",
                                                true));

                                        osTable.bAppend("&nbsp;&nbsp;");
                                    }
                                }

                                osTable.bAppend(String.Concat(sRptGroupHeader, "</B></TD></TR>", StringFunctions.vbCrLf()));
                                // Group header text counts 2.5 lines, the same amount reserved in
                                // dBodyLines.
                                cPageRows = cPageRows + 2.5m;
                            }

                            // Grey row repeating the column captions at the start of each group.
                            // Layout 60 and above uses a lighter grey.
                            string sGroupBgColor = "#DCDCDC";
                            if (lLayoutVersion >= 60)
                                sGroupBgColor = "#eeeeee";

                            osTable.bAppend(String.Concat("<TR BGCOLOR=", sGroupBgColor, " ", sFontStyle, ">", StringFunctions.vbCrLf()));
                            foreach (clsRptHeaderItem oHeaderItem in oHeader.gcolGetItems())
                            {
                                if ((oHeaderItem.nStyles & 8) == 0)
                                {
                                    switch (oHeaderItem.nAlign)
                                    {
                                        case RptEnums.wfEnumAligns.wfEnumAlignsCenter:
                                            sAlign = " ALIGN=center ";
                                            break;
                                        case RptEnums.wfEnumAligns.wfEnumAlignsRight:
                                            sAlign = " ALIGN=right ";
                                            break;
                                        default:
                                            sAlign = "";
                                            break;
                                    }

                                    // Item header styles are merged after the font size; without
                                    // them only the font style applies.
                                    if (Extensions.bIsNotNullOrEmpty(oHeaderItem.sHeaderStyles))
                                        sTD = " style=\"" + sFontStyleShort + oHeaderItem.sHeaderStyles + "\" ";
                                    else
                                        sTD = sFontStyle;

                                    sDesc = "<TD" + sAlign + sTD + "><B>";

                                    if ((oHeaderItem.nStyles & 2) != 0)
                                        sDesc += "<NOBR>" + oHeaderItem.sDesc + "</NOBR>";
                                    else
                                        sDesc += oHeaderItem.sDesc;

                                    sDesc += "</B></TD>";
                                    osTable.bAppend(String.Concat(sDesc, StringFunctions.vbCrLf()));
                                }
                            }
                            osTable.bAppend(String.Concat("</TR>", StringFunctions.vbCrLf()));

                            // Stored as the field's Value, but later rows compare it through
                            // gsCStr against sValue.
                            vntRptGroupVal = rsData.get_Fields(sGroupHeader).Value;
                        }
                    }

                    bColHidden = false;
                    sTRBRGroup = "";
                    // An optional HIDDENBackgroundColor field colours the whole row. As a HIDDEN
                    // field it is otherwise written only as a hidden input.
                    if (rsData.Fields.get_bItemExists("HIDDENBackgroundColor"))
                    {
                        sTRBRGroup = "background-color:" + rsData.get_Item("HIDDENBackgroundColor").sValue + "; ";
                    }

                    sTemp = "";
                    if (sTRBRGroup.Length > 0) sTemp = "style='" + sTRBRGroup + "'";

                    osTable.bAppend("<TR "+sTemp+" > " + StringFunctions.vbCrLf());

                    // Fields are walked in recordset order while lHeaderIdx walks the header
                    // items, and only displayed fields advance it. The header items must therefore
                    // match the displayed fields in order, leaving out HIDDEN and RPTGROUP fields
                    // and counting each ENTITY pair once.
                    lColCount = rsData.Fields.Count();
                    lHeaderIdx = 0;
                    lOuterCount = lColCount - 1;

                    for (lOuterCounter = 0; lOuterCounter <= lOuterCount; lOuterCounter++)
                    {
                        sName = rsData.get_Fields(lOuterCounter).Name;

                        // An integer 0 is treated like NULL, so a zero id gets no entity button.
                        bIsNull = DataTypeFunctions.IsDBNull(rsData.get_Fields(lOuterCounter).Value);
                        if (!bIsNull)
                        {
                            if (rsData.get_Fields(lOuterCounter).Type == DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger)
                            {
                                if (rsData.get_Fields(lOuterCounter).lValue == 0)
                                    bIsNull = true;
                            }
                        }

                        sClass = "";
                        // ENTITY fields, except ENTITYID, come as a pair. This field's value is
                        // the id for the hidden input, and the counter then moves on so the next
                        // field supplies the visible cell. sName keeps the ENTITY name for the ids
                        // and the button.
                        if (StringFunctions.UCase(StringFunctions.Left(sName, 6)) == "ENTITY" && StringFunctions.UCase(sName) != "ENTITYID")
                        {
                            // The entity name is the part after ENTITY. For ENTITY_HIDDENType it
                            // is taken from the value of field HIDDENType instead, and is empty
                            // when that value is NULL. A _$_ separator cuts off the rest, so
                            // Products_$_2 gives Products.
                            sButtonID = StringFunctions.Mid(sName, 7);
                            if (StringFunctions.UCase(StringFunctions.Left(sButtonID, 7)) == "_HIDDEN")
                            {
                                if (!DataTypeFunctions.IsDBNull(rsData.get_Fields(StringFunctions.Mid(sButtonID, 2)).Value))
                                    sButtonID = rsData.get_Fields(StringFunctions.Mid(sButtonID, 2)).sValue;
                                else
                                    sButtonID = "";
                            }

                            if (StringFunctions.InStr(-1, sButtonID, "_$_", true) > 0) sButtonID = StringFunctions.Split(sButtonID, "_$_")[0];

                            // Only the hidden flag of the matching header item is read here. A
                            // hidden entity column gets no script, wrapper or button.
                            if (lHeaderIdx < oHeader.gcolGetItems().Count())
                            {
                                var oEntityHeaderItem = (clsRptHeaderItem)oHeader.gcolGetItems().get_Item(lHeaderIdx);
                                bColHidden = (oEntityHeaderItem.nStyles & 8) != 0;
                            }

                            // The cell opens a nested one-row table. The text cell written below
                            // gets class head, and the button cell closes the table later in the
                            // same field iteration.
                            if (!bHideShadow && 
                                !bIsNull && 
                                Extensions.bIsNotNullOrEmpty(
                                    sButtonID) && !bColHidden)
                            {
                                osTable.bAppend(
                                    "<SCRIPT Language=\"JavaScript\">" + 
                                     StringFunctions.vbCrLf());

                                osTable.bAppend("function mnubtn" +
                                    sName + listCounter.ToString() + 
                                    "Click(lMethodIndex)" +
                                    StringFunctions.vbCrLf());

                                osTable.bAppend("{" + StringFunctions.vbCrLf());

                                // gEntityMenuClickInt receives the button id, the entity name, the
                                // menu index and the name of the hidden input holding the id.
                                osTable.bAppend("   gEntityMenuClickInt('" +
                                    "cmdtxt" + sName +
                                    "','" + sButtonID + "',lMethodIndex,'" +
                                    "txt" + sName + listCounter.ToString() +
                                    "')" +
                                    StringFunctions.vbCrLf());


                                osTable.bAppend("}" + StringFunctions.vbCrLf());

                                osTable.bAppend(
                                    "</SCRIPT>" +
                                     StringFunctions.vbCrLf());

                                // When gbIsIE is false and the line height is fixed, the wrapper
                                // cell also hides overflow.
                                if (!dorrador.Sys.Main.Tools.gbIsIE(oClientInfo) & bFixedLineHeight)
                                {
                                    osTable.bAppend(
                                        "<TD style=\"padding:0;overflow:hidden;\">");
                                } else
                                {
                                    osTable.bAppend(
                                        "<TD style=\"padding:0;\">");
                                }

                                // The id goes into a hidden input named txt<field><row>, the name
                                // the click function passes on.
                                osTable.bAppend(
                                    StringFunctions.vbCrLf() +
                                    "<INPUT TYPE=\"HIDDEN\" NAME=\"txt" +
                                    sName + listCounter.ToString() + "\"" +
                                    "VALUE=\"" + rsData.get_Fields(lOuterCounter).sValue +
                                    "\" >" + StringFunctions.vbCrLf());

                                osTable.bAppend("<TABLE width=\"100%\" CELLSPACING=0 CELLPADDING=0>" + 
                                    "<TR>");
                                sClass = " class=\"head\" ";
                            }
                            lOuterCounter = lOuterCounter + 1;
                        }

                        // RPTGROUP fields produce no cell.
                        if (StringFunctions.UCase(
                            StringFunctions.Left(sName, 8)) != "RPTGROUP")
                        {
                            // HIDDEN fields become hidden inputs, in interactive mode only, and
                            // take no header slot.
                            if (StringFunctions.UCase(
                                StringFunctions.Left(sName, 6)) == "HIDDEN")
                            {
                                if (!bHideShadow)
                                {
                                        sDesc = "<INPUT id=\"txt" +
                                            sName + listCounter.ToString() +
                                            "\" type=\"HIDDEN\" VALUE=\"" +
                                            rsData.get_Fields(lOuterCounter).sValue +
                                             "\"> ";

                                        osTable.bAppend(
                                            sDesc + StringFunctions.vbCrLf());
                                }
                            } else if (StringFunctions.UCase(
                                         StringFunctions.Left(
                                                sName, 8)) == "CHECKBOX")
                            {
                                // A checkbox is checked when its value is non-NULL and numerically
                                // non-zero. In print mode the cell is written empty, and in both
                                // modes the field still takes a header slot.
                                string sValue = "";
                                if (!DataTypeFunctions.IsDBNull(rsData.get_Fields(lOuterCounter).Value))
                                {
                                    if (DataTypeFunctions.Val(
                                        rsData.get_Fields(lOuterCounter).Value)
                                        != 0d)
                                        sValue = " CHECKED ";
                                }

                                sDesc = "<TD" + sClass + " style=\"padding:0;\">";
                                if (!bHideShadow)
                                    sDesc = sDesc + "<INPUT id=\"chk" + sName + listCounter.ToString()
                                    + "\" type=\"CHECKBOX\" " + sValue + ">";
                                sDesc = sDesc + "</TD>";

                                osTable.bAppend(
                                    String.Concat(
                                    sDesc,
                                    StringFunctions.vbCrLf()));
                                lHeaderIdx++;
                            } else
                            {
                                // Fields past the last header item are not rendered.
                                if (lHeaderIdx < oHeader.gcolGetItems().Count())
                                {
                                    var oHeaderItemTemp = (clsRptHeaderItem)oHeader.gcolGetItems().get_Item(lHeaderIdx);
                                    sType = rsData.get_Fields(lOuterCounter).Type;
                                    // money/decimal fields come as Currency: they are numbers like Double
                                    if (sType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency) sType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble;

                                    if (DataTypeFunctions.IsDBNull(
                                        rsData.get_Fields(lOuterCounter).Value))
                                    {
                                        // A NULL number prints as 0 with two decimals unless bit 4
                                        // is set; other NULLs print empty.
                                        if (sType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble && (oHeaderItemTemp.nStyles & 4) == 0)
                                            sDesc = DataTypeFunctions.gsFormatNumber(0, 2);
                                        else
                                            sDesc = "";
                                    }
                                    else if (sType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble)
                                    {
                                        // Number display, where the first match wins: bit 16
                                        // leaves zero blank, bit 1024 prints the raw string, then
                                        // an item format string applies, otherwise two decimals.
                                        // Every number also feeds the carry-over values, whether
                                        // it is shown or not.
                                        if ((oHeaderItemTemp.nStyles & 16) != 0 && rsData.get_Item(lOuterCounter).cValue == 0)
                                            sDesc = "";
                                        else if ((oHeaderItemTemp.nStyles & 1024) != 0)
                                            sDesc = rsData.get_Fields(lOuterCounter).sValue;
                                        else if (Extensions.bIsNotNullOrEmpty(oHeaderItemTemp.sNumberFormat))
                                            sDesc = StringFunctions.Format(rsData.get_Fields(lOuterCounter).cValue, oHeaderItemTemp.sNumberFormat);
                                        else
                                            sDesc = DataTypeFunctions.gsFormatNumber(rsData.get_Fields(lOuterCounter).cValue, 2);

                                        // cCarrier only grows. It is reset once before the loop,
                                        // not per page or group, so carry rows show the total
                                        // since the start of the report.
                                        oHeaderItemTemp.cCarrier += rsData.get_Fields(lOuterCounter).cValue;
                                        oHeaderItemTemp.cRunning = rsData.get_Fields(lOuterCounter).cValue;
                                    }
                                    else if (sType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate)
                                    {
                                        // Date display: an invalid date prints empty, bit 32 adds
                                        // the long time, and bit 2048 adds the short time unless
                                        // it reads 00:00. Bit 256 prints day and month with the
                                        // culture's date separator; otherwise the short date is
                                        // used.
                                        if (DataTypeFunctions.gbDate(rsData.get_Fields(lOuterCounter).Value) == false)
                                            sDesc = "";
                                        else if ((oHeaderItemTemp.nStyles & 32) != 0)
                                            sDesc = rsData.get_Fields(lOuterCounter).dtValue.ToShortDateString()
                                            + " " + rsData.get_Item(lOuterCounter).dtTimeValue.ToLongTimeString();
                                        else if ((oHeaderItemTemp.nStyles & 2048) != 0)
                                        {
                                            sDesc = rsData.get_Fields(lOuterCounter).dtValue.ToShortDateString();
                                            if (rsData.get_Fields(lOuterCounter).dtValue.ToShortTimeString() != "00:00")
                                            {
                                                sDesc = sDesc + " " + rsData.get_Item(lOuterCounter).dtTimeValue.ToShortTimeString();
                                            }
                                        }
                                        else if ((oHeaderItemTemp.nStyles & 256) != 0)
                                            sDesc = rsData.get_Fields(lOuterCounter).dtValue.ToString("dd/MM/");
                                        else
                                            sDesc = rsData.get_Fields(lOuterCounter).dtValue.ToShortDateString();
                                    }
                                    else
                                        sDesc = rsData.get_Fields(lOuterCounter).sValue;

                                    // Per-row ids let client code find a cell. ENTITY cells get an
                                    // Ext suffix so they differ from the hidden input named
                                    // txt<field><row>.
                                    if (bUseFieldIDs)
                                    {
                                        if (StringFunctions.UCase(StringFunctions.Left(sName, 6)) == "ENTITY")
                                        {
                                            sDesc = "<DIV id=\"txt" + sName + "Ext" + listCounter.ToString() + "\">" + sDesc + "</DIV>";
                                        }
                                        else
                                        {
                                            sDesc = "<DIV id=\"txt" + sName + listCounter.ToString() + "\">" + sDesc + "</DIV>";
                                        }
                                    }

                                    switch (oHeaderItemTemp.nAlign)
                                    {
                                        case RptEnums.wfEnumAligns.wfEnumAlignsCenter:
                                            sAlign = " ALIGN=center ";
                                            break;
                                        case RptEnums.wfEnumAligns.wfEnumAlignsRight:
                                            sAlign = " ALIGN=right ";
                                            break;
                                        default:
                                            sAlign = "";
                                            break;
                                    }

                                    // Vertical alignment only adds top or bottom; any other value
                                    // keeps the browser default.
                                    switch (oHeaderItemTemp.nVAlign)
                                    {
                                        case RptEnums.wfEnumVAligns.wfEnumVAlignTop:
                                            sAlign = sAlign + " VALIGN=top ";
                                            break;
                                        case RptEnums.wfEnumVAligns.wfEnumVAlignBottom:
                                            sAlign = sAlign + " VALIGN=bottom ";
                                            break;
                                    }

                                    //Styles
                                    if (Extensions.bIsNotNullOrEmpty(oHeaderItemTemp.sStyles))
                                        sTD = " style=\"" + sFontStyleShort + oHeaderItemTemp.sStyles + "\" ";
                                    else
                                        sTD = sFontStyle;

                                    //Fett
                                    if ((oHeaderItemTemp.nStyles & 1) != 0)
                                        sDesc = "<B>" + sDesc + "</B>";

                                    // No Break
                                    if ((oHeaderItemTemp.nStyles & 2) != 0 || sType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble)
                                        sDesc = "<NOBR>" + sDesc + "</NOBR>";

                                    // A fixed line height keeps the text on one line. When gbIsIE
                                    // is false, overflow:hidden is put at the start of an existing
                                    // style attribute, which changes nothing when the cell has
                                    // none.
                                    if (bFixedLineHeight)
                                    {
                                        if (!dorrador.Sys.Main.Tools.gbIsIE(oClientInfo))
                                        {
                                            sTD = StringFunctions.Replace(sTD, "style=\"", "style=\"overflow:hidden;", false);
                                        }

                                        sDesc = "<TD" + sClass +
                                            sAlign +
                                            sTD + "><nobr>" +
                                            sDesc + "</nobr></TD>";
                                    }
                                    else
                                    {
                                        sDesc = "<TD" + sClass + sAlign + sTD + ">" + sDesc + "</TD>";
                                    }

                                    // Hidden columns are formatted and summed but not written, and
                                    // they still use up their header slot.
                                    if ((oHeaderItemTemp.nStyles & 8) == 0)
                                    {
                                        osTable.bAppend(String.Concat(
                                            sDesc,
                                            StringFunctions.vbCrLf()));
                                    }

                                    lHeaderIdx = lHeaderIdx + 1;
                                }
                            }
                        }

                        // Second half of the entity pair: after the visible cell, the button cell
                        // closes the nested table opened above. The conditions repeat those of the
                        // opening half, so both halves are written or neither.
                        if (StringFunctions.UCase(
                                StringFunctions.Left(sName, 6)) == "ENTITY" &&
                            StringFunctions.UCase(sName) != "ENTITYID" &&
                            !bHideShadow &&
                            !bIsNull &&
                            !bColHidden)
                        {
                            sButtonID = StringFunctions.Mid(sName, 7);
                            if (StringFunctions.UCase(StringFunctions.Left(sButtonID, 7)) == "_HIDDEN")
                            {
                                if (!DataTypeFunctions.IsDBNull(rsData.get_Fields(StringFunctions.Mid(sButtonID, 2)).Value))
                                    sButtonID = rsData.get_Fields(StringFunctions.Mid(sButtonID, 2)).sValue;
                                else
                                    sButtonID = "";
                            }

                            if (StringFunctions.InStr(-1, sButtonID, "_$_", true) > 0) sButtonID = StringFunctions.Split(sButtonID, "_$_")[0];

                            if (Extensions.bIsNotNullOrEmpty(sButtonID))
                            {
                                // The dictionary cache flag is set to -1 only while the button is
                                // built and is reset to 0 afterwards.
                                oClientInfo.oSessionCache.gbSetValue("Main", "Dictionary", "UseCache", -1);

                                osTable.bAppend("<TD class=\"head\" width=\"10px\" style=\"padding:0;\">");
                                osTable.bAppend(
                                    AspCombo.gsWriteEntityButton(
                                        oClientInfo,
                                        "btn" + sName + listCounter.ToString(),
                                        sButtonID,
                                        false,
                                        true,
                                        false,
                                        "",
                                        true));
                                osTable.bAppend("</TD></TR></TABLE></TD>");

                                oClientInfo.oSessionCache.gbSetValue("Main", "Dictionary", "UseCache", 0);
                            }
                        }
                    }
                    osTable.bAppend(
                        String.Concat(
                        "</TR>",
                        StringFunctions.vbCrLf()));

                    // listCounter numbers rows from 1 and makes each generated id and function
                    // name unique per row.
                    listCounter = listCounter + 1;
                    rsData.MoveNext();
                }

                // Footer of the last group; nothing is written when there were no rows or no
                // grouping.
                if (DataTypeFunctions.gsCStr(vntRptGroupVal) != "$First$")
                        osTable.bAppend(msWriteGroupFooter(oClientInfo, rpt, sParams, vntRptGroupVal, sFontStyle, oHeader, sFontStyleShort));

                lFooterCols = 0;
                // Report footers appear only on the last interactive page or in print mode. The
                // report is called repeatedly: a null footer ends the loop, and a non-empty
                // sOnFooter returned with a footer asks for another footer row.
                if(lPage == lPageNr | lPage == -1)
                {
                    string sOnFooter = string.Empty;
                    while (true)
                    {
                        oFooter = rpt.goGetRptFooter(
                            oClientInfo,
                            sParams,
                            ref sOnFooter);

                        // Reset for each footer row, so the final text below spans the cell count
                        // of the last row.
                        lFooterCols = 0;

                        if(!(oFooter == null))
                        {
                            if (oFooter.gcolGetItems().Count() > 0)
                            {
                                osTable.bAppend(String.Concat("<TR>", StringFunctions.vbCrLf()));
                                bFirstCol = false;

                                int lIdx = 0;
                                foreach(clsRptFooterItem cFooterItem in oFooter.gcolGetItems())
                                {
                                    bFirstCol = false;
                                    // Footer items map onto header items, skipping items hidden by
                                    // the report itself (bit 8 in nCodeStyles). An item whose
                                    // column the user hid (bit 8 only in nStyles) gets no cell.
                                    // Example: headers A, B hidden by the report, and C hidden by
                                    // the user; footer items 1 and 2 map to A and C, and only item
                                    // 1 is written.
                                    while(oHeader.gcolGetItems().Count() > lIdx)
                                    {
                                        var oHeaderItemTemp = (clsRptHeaderItem)(oHeader.gcolGetItems().get_Item(lIdx));

                                        if((oHeaderItemTemp.nCodeStyles & 8) == 0)
                                        {
                                            bFirstCol = (oHeaderItemTemp.nStyles & 8) != 0;
                                            break;
                                        }
                                        lIdx = lIdx + 1;
                                    }
                                    if(!bFirstCol)
                                    {
                                        // A description of checkbox or checkboxckecked, in any
                                        // case, becomes an unchecked or checked checkbox. In print
                                        // mode the cell is written without the input.
                                        if(StringFunctions.LCase(cFooterItem.sDesc) == "checkbox")
                                        {
                                            sDesc = "<TD style=\"padding:0\">";
                                            if(!bHideShadow)
                                                sDesc += "<INPUT id=\"chkFooter\" type=\"CHECKBOX\" >";
                                            sDesc += "</TD>";
                                        } else if(StringFunctions.LCase(cFooterItem.sDesc) == "checkboxckecked")
                                        {
                                            sDesc = "<TD style=\"padding:0\">";

                                            if(!bHideShadow)
                                                sDesc += "<INPUT id=\"chkFooter\" type=\"CHECKBOX\" CHECKED >";
                                            sDesc += "</TD>";
                                        } else
                                        {

                                            switch(cFooterItem.nAlign)
                                            {
                                                case RptEnums.wfEnumAligns.wfEnumAlignsCenter:
                                                    sAlign = " ALIGN=center ";
                                                    break;
                                                case RptEnums.wfEnumAligns.wfEnumAlignsRight:
                                                    sAlign = " ALIGN=right ";
                                                    break;
                                                default:
                                                    sAlign = "";
                                                    break;
                                            }

                                            // Named footer items get the id ctlFoot<name> for
                                            // client code.
                                            if(Extensions.bIsNotNullOrEmpty(cFooterItem.sName))
                                                sAlign = sAlign + " id=\"ctlFoot" + cFooterItem.sName + "\" ";
                                            sDesc = "<TD" + sAlign + sFontStyle + " ><B>" + cFooterItem.sDesc + "</B></TD>";
                                        }

                                        lFooterCols++;
                                        osTable.bAppend(String.Concat(sDesc, StringFunctions.vbCrLf()));
                                    }
                                    lIdx = lIdx + 1;
                                }
                                osTable.bAppend(String.Concat("</TR>", StringFunctions.vbCrLf()));
                            }
                        } else
                        {
                            break;
                        }
                        // An empty sOnFooter ends the loop after this row.
                        if (Extensions.bIsNullOrEmpty(sOnFooter))
                        {
                            break;
                        }
                    }
                }

                // Final text of the last footer object returned, spanning lFooterCols cells.
                if (oFooter != null)
                {
                    if (Extensions.bIsNotNullOrEmpty(oFooter.sFinalText))
                        osTable.bAppend(String.Concat("<TR><TD style=\"padding-top:15px;padding-bottom:15px;", sFontStyleShort, "\" colspan=\"", lFooterCols.ToString(), "\" >", oFooter.sFinalText, "</TD></TR>", StringFunctions.vbCrLf()));
                }

                // The report-wide footer text also closes the last page.
                if (Extensions.bIsNotNullOrEmpty(sFooter))
                        osTable.bAppend(String.Concat("<tr><td style=\"padding-top:5px;padding-bottom:15px;border:0px;", sFontStyleShort, "\" colspan=\"", lColCount2.ToString(), "\">", sFooter, "</td></tr>", StringFunctions.vbCrLf()));
                osTable.bAppend(String.Concat("</TABLE>", StringFunctions.vbCrLf()));

                // Interactive pages repeat the navigation buttons below the data table.
                if(lPage != -1)
                {
                    osTable.bAppend(
                        "<TR><TD class=\"head\">&nbsp</TD></TR><TR>" +
                         StringFunctions.vbCrLf());

                    osTable.bAppend(
                        msWriteNavigationButtons(
                        oClientInfo,
                        lPage,
                        lPageNr,
                        sImagePath,
                    false));

                    osTable.bAppend(
                        "</TR>" +
                         StringFunctions.vbCrLf());
                }

                // The last page is stored. Every page's $RptPageCount$ placeholder then becomes
                // lCurrentPageNr, the final page number, before the pages are joined into osHtml.
                // Example: a three-page print shows page 1 of 3 on its first page.
                oHtmlPages.Add(osTable.sString);
                osTable = null;

                for (int i = 0; i <= oHtmlPages.Count - 1; i++)
                {
                    oHtmlPages[i] = oHtmlPages[i].Replace(
                        "$RptPageCount$",
                        lCurrentPageNr.ToString());

                    osHtml.bAppend(
                        oHtmlPages[i]);
                }

                // The closing tags are added only to the last entry of the page list, for callers
                // that use the list. osHtml gets its own closing tags further down.
                oHtmlPages[oHtmlPages.Count - 1] = 
                    oHtmlPages[oHtmlPages.Count - 1] + 
                    "</TD></TR></TABLE>";
                
                //caching von htmlcode
                if (Extensions.bIsNotNullOrEmpty(sReportName))
                {
                    // Size limit for the cached copy, in thousands of characters, where 0 means no
                    // limit. Example: 500 allows fewer than 500000 characters; a larger report
                    // caches only a translated notice.
                    int cacheSize =
                    dorrador.Sys.Main.GeneralProperties.glGetGeneralProperty(
                        oClientInfo,
                        "MaxReportHTMLClientValueLen",
                        null,
                        0,
                        0);

                    string sCachePageHtml = "";
                    if (cacheSize == 0 || osHtml.sString.Length < cacheSize * 1000)
                    {
                        sCachePageHtml += osHtml.sString;

                        // The cached copy swaps class head and bare TABLE tags for inline styles
                        // matching the layout version, so it renders without the style sheets.
                        if (lLayoutVersion < 60)
                        {
                            sCachePageHtml = StringFunctions.Replace(sCachePageHtml, "<TABLE ", "<TABLE style='border: 1;border-collapse: collapse;' ", false);
                            sCachePageHtml = StringFunctions.Replace(sCachePageHtml, "class=\"head\" ", "style='font-size: 9pt; font-family: arial,sans-serif;padding-left: 3px;padding-right: 3px;border: 1 silver solid;' ", false);
                        }
                        else
                        {
                            sCachePageHtml = StringFunctions.Replace(sCachePageHtml, "<TABLE ", "<TABLE style='border: 0px solid;" + "border-collapse: collapse;font-size: 12px;font-family: helvetica,arial,sans-serif;padding: 3px;' ", false);
                            sCachePageHtml = StringFunctions.Replace(sCachePageHtml, "class=\"head\" ", "style='font-size: 12px; font-family: helvetica,arial,sans-serif;padding: 3px;border: 1 #dddddd solid;' ", false);
                        }
                    } else
                    {
                        // Too large: only the translated notice is cached, inside an opened table
                        // that the next statement closes.
                        sCachePageHtml += "<TABLE><TR><TD>";
                        sCachePageHtml +=
                            Dictionary.gsTranslate(
                                oClientInfo,
                                "Der Bericht kann wegen Größenüberschreitung nicht versendet werden.");
                    }

                    sCachePageHtml += "</TD></TR></TABLE>";
                    
                    // A placeholder value is set first. The memo update below then writes the HTML
                    // into the tsClientValues row matched by ClientID and ValueName.
                    ClientValues.gbSetClientValue(
                        oClientInfo,
                        sReportTitle,
                        "Temp");

                    string sWhere =
                    "ClientID=" + Extensions.gs2Sql(oClientInfo.sClientID) +
                    " AND ValueName=" + Extensions.gs2Sql(sReportTitle);

                    DataMethods2.gbUpdateMemo(
                        oClientInfo,
                        "tsClientValues",
                        "ClientValue",
                        sCachePageHtml,
                        sWhere,
                        DataSources.wfDataSourceCache);
                }

                if (lPage == -1)
                {
                    // Print mode adds mOnAfterPrint, mOnAfterExcel and mOnAfterWord, which forward
                    // to the opener window. When the opener is a workplace window they go through
                    // gExcecuteCurrIFrameCmd; otherwise the opener's function of the same name is
                    // called directly. Errors are ignored.
                    FastString jsOnAfterPrint = new FastString();
                    jsOnAfterPrint.bAppend("<SCRIPT Language=\"JavaScript\">" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("function mOnAfterPrint()" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("{" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    if (window.parent.opener)" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        var oPWin = window.parent.opener; " + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        if (gbIsWorkplaceWindow(oPWin))" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            try {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               oPWin.gExcecuteCurrIFrameCmd('mOnAfterPrint();')" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            catch(e){}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        else" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            try {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               oPWin.mOnAfterPrint();" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            catch(e){}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("function mOnAfterExcel()" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("{" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    if (window.parent.opener)" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        var oPWin = window.parent.opener; " + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        if (gbIsWorkplaceWindow(oPWin))" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            try {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               oPWin.gExcecuteCurrIFrameCmd('mOnAfterExcel();')" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            catch(e){}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        else" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            try {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               oPWin.mOnAfterExcel();" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            catch(e){}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("function mOnAfterWord()" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("{" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    if (window.parent.opener)" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        var oPWin = window.parent.opener; " + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        if (gbIsWorkplaceWindow(oPWin))" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            try {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               oPWin.gExcecuteCurrIFrameCmd('mOnAfterWord();')" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            catch(e){}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        else" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            try {" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               oPWin.mOnAfterWord();" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("               }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("            catch(e){}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("        }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("    }" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("}" + StringFunctions.vbCrLf());
                    jsOnAfterPrint.bAppend("</SCRIPT>");
                    osHtml.bAppend(jsOnAfterPrint.sString);
                }


                // Interactive mode ends with the post-back form that mNavigateReport2 submits. Its
                // fields are read back by the request overload of gbWriteAspReport.
                if(lPage != -1)
                {
                    // When the setting is off, task and assembly are sent empty because the
                    // renderer looks them up again from the report name.
                    if(!bUseAreaFilter)
                    {
                        sRptTask = "";
                        sRptAssembly = "";
                    }

                    var sFormParams = new FastString();
                    sFormParams.bAppend(
                        "<FORM NAME=\"frmReportBody\" " +
                        "ACTION=\"ReportingBody.aspx\" METHOD=\"post\">" + 
                         StringFunctions.vbCrLf());

                    // Left without a value here; mLoadParam fills it from the script literal just
                    // before submission.
                    sFormParams.bAppend(
                        "<INPUT TYPE='HIDDEN' " +
                        "ID='txtReportParam'" + 
                        "NAME='txtReportParam'>" +
                         StringFunctions.vbCrLf());

                    sFormParams.bAppend(
                        "<INPUT TYPE='HIDDEN' " +
                        "ID='txtReportTask'" +
                        "NAME='txtReportTask' VALUE='" + sRptTask + "'>" +
                         StringFunctions.vbCrLf());
            
                    sFormParams.bAppend(
                        "<INPUT TYPE='HIDDEN' " +
                        "ID='txtReportAssembly'" +
                        "NAME='txtReportAssembly' VALUE='" + sRptAssembly + "'>" +
                         StringFunctions.vbCrLf());


                    sFormParams.bAppend(
                        "<INPUT TYPE='HIDDEN' " +
                        "ID='txtReportPage'" +
                        "NAME='txtReportPage' VALUE='" + lPage.ToString() + "'>" +
                        StringFunctions.vbCrLf());

                    // Total page count from glGetRptPageCount, made available to client script.
                    sFormParams.bAppend(
                        "<INPUT TYPE='HIDDEN' " +
                        "ID='txtReportPages'" +
                        "NAME='txtReportPages' VALUE='" + lPageNr.ToString() + "'>" +
                        StringFunctions.vbCrLf());

                    // The client id goes back under the field name ClientID.
                    sFormParams.bAppend(
                        "<INPUT TYPE='HIDDEN' " +
                        "ID='txtClientID'" +
                        "NAME='ClientID' VALUE='" + sClientID + "'>" +
                        StringFunctions.vbCrLf());
                    sFormParams.bAppend(
                        "</FORM>" +
                        StringFunctions.vbCrLf());
                    osHtml.bAppend(sFormParams.sString);
                }


                // Closes the outer cell and table opened at the start, then the BODY opened in the
                // header.
                osHtml.bAppend(
                    "</TD></TR></TABLE>" + 
                     StringFunctions.vbCrLf());

                osHtml.bAppend(
                    "</BODY>" + 
                     StringFunctions.vbCrLf());

                return true;
            }
            
            /// <summary>
            /// gibt an, ob Report-Assemblies über URL-Parameter ermittelt werden sollen
            /// </summary>
            public static bool gbUseReportAssemblyURLParams(ClientInfo oClientInfo)
            {
                // Defaults to false. While it is false the renderer ignores the posted task and
                // assembly and looks them up itself.
                return dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseReportAssemblyURLParams", false, 0, 0);
            }

            /// <summary>
            /// Resolves a report's assembly and fully qualified type from tsReportingPage. It
            /// returns false only when no row exists for the name, leaving both ref strings
            /// unchanged. A fixed report-name prefix maps straight to a built-in pair without any
            /// lookup.
            /// </summary>
            public static bool gbGetReportAssembly(ClientInfo oClientInfo, string sReportName, ref string sAssembly, ref string sBusinessTask)
            {
                // Sonderreport ChiefInfo
                if (Extensions.bIsNotNullOrEmpty(sReportName) && sReportName.StartsWith("ChiefInfoMain_"))
                {
                    sAssembly = "wfRptChiefInfo";
                    sBusinessTask = "dorrador.TalsaLor.Reporting.ChiefInfo.ChiefInfo";
                    return true;
                }

                Recordset rsReport =  DataMethods.grsGetDBRecordset(oClientInfo,
                "BusinessComponent,BusinessTaskFullName,BusinessTask", "tsReportingPage",
                "ReportingName=" + DataTools.gsStr2Sql(sReportName), "", "", DataSources.wfDataSourceSystem);

                if (rsReport.EOF)
                    return false;

                sAssembly = rsReport.get_Item("BusinessComponent").sValue;
                
                // No component means the standard report assembly and type.
                if(Extensions.bIsNullOrEmpty(sAssembly))
                {
                    sAssembly = "wfRptStandard";
                    sBusinessTask = "dorrador.TalsaLor.Reporting.Standard.StdReport";
                }else
                {
                    sBusinessTask = rsReport.get_Item("BusinessTaskFullName").sValue;
                    // Without a stored full type name, the name is built from the fixed reporting
                    // namespace, the component name without a leading wfRpt (compared
                    // case-insensitively) and BusinessTask. Example: wfRptSales with SalesList
                    // ends in .Sales.SalesList, and Invoice with Print ends in .Invoice.Print.
                    if(Extensions.bIsNullOrEmpty(sBusinessTask))
                    {
                        if(StringFunctions.LCase(StringFunctions.Left(sAssembly, 5)) == "wfrpt")
                        {
                            sBusinessTask =
                                "dorrador.TalsaLor.Reporting." +
                                StringFunctions.Mid(sAssembly, 6) +
                                "." +
                                rsReport.get_Item("BusinessTask").sValue;
                        } else
                        {
                            sBusinessTask =
                            "dorrador.TalsaLor.Reporting." +
                               sAssembly + "." + rsReport.get_Item("BusinessTask").sValue;
                        }
                        
                    }
                }

                return true;
            }

            /// <summary>
            /// Reads the default and report-table style sheets from the application's css folder
            /// into one HEAD and STYLE block. The version 60 report sheet is added when the layout
            /// version is 60 or above. A read failure is logged and the text built so far is
            /// returned.
            /// </summary>
            private static string msGetStdCssContent(ClientInfo oClientInfo)
            {
                FastString osHTML = new FastString();

                try
                {
                    osHTML.bAppend("<HEAD><STYLE>");

                    string sStylePath = oClientInfo.sAppPath + "\\css\\wfStyleDefault.css";

                    FileReader rdStyle = FileSystem.OpenTextFile(sStylePath);
                    osHTML.bAppend(rdStyle.ReadAll());

                    sStylePath = oClientInfo.sAppPath + "\\css\\wfStyleReportTable.css";

                    rdStyle = FileSystem.OpenTextFile(sStylePath);
                    osHTML.bAppend(rdStyle.ReadAll());

                    if (MainReporting.glGetReportLayoutVersion(oClientInfo) >= 60)
                    {
                        sStylePath = oClientInfo.sAppPath + "\\css\\wfUIVersion60Reports.css";
                        rdStyle = FileSystem.OpenTextFile(sStylePath);
                        osHTML.bAppend(rdStyle.ReadAll());
                    }

                    osHTML.bAppend("</STYLE></HEAD>");
                }
                catch (Exception exc)
                {
                    oClientInfo.LogSysEvent(exc.Message);
                }

                return osHTML.sString;
            }

            /// <summary>
            /// Opens an HTML document with the report styles and a BODY tag; closing the document
            /// is left to the caller.
            /// </summary>
            public static FastString gsGetStdCssContent(ClientInfo oClientInfo)
            {
                FastString osHTML = new FastString();
                osHTML.bAppend("<HTML>");

                osHTML.bAppend(msGetStdCssContent(oClientInfo));

                osHTML.bAppend("<BODY>");

                return osHTML;
            }

            /// <summary>
            /// Combines the default sheet and the print-variants sheet in one style block. It opens
            /// HTML, HEAD and BODY and leaves them for the caller to close, and failures are logged
            /// as for the report styles.
            /// </summary>
            public static FastString gsGetReportDesignerCssContent(ClientInfo oClientInfo)
            {
                FastString osHTML = new FastString();

                try
                {
                    var sStylePath = oClientInfo.sAppPath + "\\css\\wfStyleDefault.css";
                    FileReader rdStyle;

                    osHTML.bAppend("<HTML><HEAD><STYLE>");

                    rdStyle = FileSystem.OpenTextFile(sStylePath);
                    osHTML.bAppend(rdStyle.ReadAll());

                    sStylePath = oClientInfo.sAppPath + "\\ie50\\system\\printvariants\\wfstylePrintVariants.css";

                    rdStyle = FileSystem.OpenTextFile(sStylePath);
                    osHTML.bAppend(rdStyle.ReadAll());

                    osHTML.bAppend("</STYLE></HEAD><BODY>");
                }
                catch (Exception exc)
                {
                    oClientInfo.LogSysEvent(exc.Message);
                }

                return osHTML;
            }


            /// <summary>
            /// Combines the default, dialog-table and orders-print sheets in one style block, with
            /// the same opening tags and failure handling as the other style helpers.
            /// </summary>
            public static FastString gsGetReminderCssContent(ClientInfo oClientInfo)
            {
                FastString osHTML = new FastString();

                try
                {
                    var sStylePath = oClientInfo.sAppPath + "\\css\\wfStyleDefault.css";
                    FileReader rdStyle;

                    osHTML.bAppend("<HTML><HEAD><STYLE>");

                    rdStyle = FileSystem.OpenTextFile(sStylePath);
                    osHTML.bAppend(rdStyle.ReadAll());

                    sStylePath = oClientInfo.sAppPath + "\\css\\wfStyleDialogTable.css";

                    rdStyle = FileSystem.OpenTextFile(sStylePath);
                    osHTML.bAppend(rdStyle.ReadAll());

                   sStylePath = oClientInfo.sAppPath + "\\css\\wfStyleOrdersPrint.css";

                    rdStyle = FileSystem.OpenTextFile(sStylePath);
                    osHTML.bAppend(rdStyle.ReadAll());

                    osHTML.bAppend("</STYLE></HEAD><BODY>");
                }
                catch (Exception exc)
                {
                    oClientInfo.LogSysEvent(exc.Message);
                }

                return osHTML;
            
            }
            /// <summary>
            /// Takes the report name from the REPORT element, reads that report's CompanyInfo flag
            /// from tsReportingPage, and builds the info header with it. A parse failure is logged
            /// and the lookup runs with an empty name.
            /// </summary>
            public static string gsGetPrintInfoHeader(ClientInfo oClientInfo, string sParams)
            {
                bool bCompanyInfo = false;
                string sReport = "";

                XmlDocument objXMLDoc = new XmlDocument();

                try
                {
                    objXMLDoc.loadXML(sParams);

                    XmlNode objNode = objXMLDoc.selectSingleNode("//*/REPORT");
                    if (!(objNode == null))
                        sReport = objNode.text;
                }
                catch (System.Exception objException)
                {
                    oClientInfo.LogSysEvent(objException.Message);
                }
                
                bCompanyInfo = DataMethods.gbGetDBValue(
                     oClientInfo,
                                            "CompanyInfo",
                                            "tsReportingPage",
                                            "ReportingName=" +
                                            DataTools.gsStr2Sql(sReport),
                                            false,
                                            DataSources.wfDataSourceSystem);

                return gsGetPrintInfoHeader(
                    oClientInfo,
                    sParams,
                    bCompanyInfo);
            }
            /// <summary>
            /// Variant for callers that do not need the selection row count.
            /// </summary>
            public static string gsGetPrintInfoHeader(ClientInfo oClientInfo, string sParams, bool bCompanyInfo)
            {
                int i = 0;
                return gsGetPrintInfoHeader(oClientInfo, sParams, bCompanyInfo, ref i);
            }
            /// <summary>
            /// Builds the info rows shown under a printed caption: print date, time and user; the
            /// division unless all divisions were chosen; the company address when asked; and the
            /// rendered selection dialog when chkShowRptSelection is set. lStartRows is set only in
            /// that last case.
            /// </summary>
            public static string gsGetPrintInfoHeader(ClientInfo oClientInfo, string sParams, bool bCompanyInfo, ref int lStartRows)
            {
                FastString osHTML = new FastString();
                string sVarname;

                bool bAllDivisions = false;
                bool bShowRptSelection = false;

                XmlDocument objXMLDoc = new XmlDocument();
                XmlNode objNode;

                string sReport = "";

                try
                {
                    objXMLDoc.loadXML(sParams);

                    objNode = objXMLDoc.selectSingleNode("//*/REPORT");
                    if (objNode != null)
                        sReport = objNode.text;

                    objNode = objXMLDoc.selectSingleNode("//*/chkAllDivisions");
                    if (objNode != null)
                    {
                        if (DataTypeFunctions.gbCBool(objNode.text))
                            bAllDivisions = true;
                    }

                    objNode = objXMLDoc.selectSingleNode("//*/chkShowRptSelection");
                    if (objNode != null)
                    {
                        if (DataTypeFunctions.gbCBool(objNode.text))
                            bShowRptSelection = true;
                    }

                    // The selection checkbox is saved as the user preference
                    // RptShowSelection_<report> on every call. A parse failure skips the save and
                    // leaves all three flags false.
                    sVarname = "RptShowSelection_" + sReport;
                    dorrador.Sys.Main.User.gbSetUserPreference(
                        oClientInfo,
                        sVarname,
                        bShowRptSelection,
                        false,
                        false);
                }
                catch (System.Exception)
                {
                }

                osHTML.bAppend(
                    "<TR><TD style=\"border:0;" +
                    "font-size:8pt;\">" +
                    Dictionary.gsTranslate(oClientInfo, "Gedruckt am") + " " +
                    System.DateTime.Today.ToShortDateString() + " " +
                     System.DateTime.Now.ToShortTimeString() + " " +
                     Dictionary.gsTranslate(oClientInfo, "von") + " " +
                     dorrador.Sys.Main.User.gsGetUserDesc(oClientInfo));

                // The division comes from the client's current division number. No text is added
                // when that division has no description.
                if (!bAllDivisions)
                {
                    string sDivisionDesc = dorrador.Sys.Data.DataMethods.gsGetDBValue(
                        oClientInfo, 
                        "DivisionDesc",
                        "tdDivisions",
                        "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr.ToString(),
                        "",
                        DataSources.wfDataSourceClient);

                    if (Extensions.bIsNotNullOrEmpty(sDivisionDesc))
                        osHTML.bAppend(
                            ", " +
                            Dictionary.gsTranslate(
                                oClientInfo, 
                                "Betriebsstätte") + 
                            " " + 
                            sDivisionDesc);
                }
                osHTML.bAppend("<BR></TD></TR>" + StringFunctions.vbCrLf());

                //Zeile Firmeninformationen
                if (bCompanyInfo)
                {
                    // Company line built from the general properties: database description,
                    // street, postal code and city.
                    osHTML.bAppend(
                        "<TR><TD style=\"border:0;" +
                        "font-size:8pt;\">" +
                        dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(
                        oClientInfo, 
                        "DatabaseDesc", null, 0, 0) + ", " + 
                        dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(
                            oClientInfo, 
                            "Street", null, 0, 0) +
                        ", " + 
                        dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(
                        oClientInfo, 
                        "PostalCode", null, 0, 0) + " " + 
                        dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(
                        oClientInfo, 
                        "City", null, 0, 0));
                    osHTML.bAppend(
                        "<BR></TD></TR>" + StringFunctions.vbCrLf());
                }
                
                //Zeile Selektionsparameter
                if(bShowRptSelection)
                {
                    // The dialog template is found by report name in tsReportingPageDialogs and
                    // loaded under /ie50/. Filled with the converted parameters, it is rendered in
                    // print mode into a text table.
                    var oXmlDialog = new dorrador.FrontendSystem.AspDialog.XmlDialog();
                    string sFilter = dorrador.Sys.Data.DataMethods.gsGetDBValue(
                        oClientInfo, 
                        "TemplateName", 
                        "tsReportingPageDialogs",
                        "ReportingName=" + 
                        dorrador.Sys.Data.DataTools.gsStr2Sql(
                            sReport),
                        "",
                        DataSources.wfDataSourceSystem);

                    if (oXmlDialog.bInit(oClientInfo, "/ie50/" + sFilter))
                    {
                        // In the renderer each dialog row counts as one line against the page
                        // size.
                        lStartRows = oXmlDialog.Rows.lCount();

                        oXmlDialog.sValues =
                        dorrador.Sys.Xml.XmlFunctions.gsXmlConvertFromDialog(sParams);

                        osHTML.bAppend("<TR><TD style=\"border:0;" +
                            "font-size:8pt;\">");

                        oXmlDialog.bPrintMode = true;
                        oXmlDialog.oLayout.sDialogTable = "tblText";

                        osHTML.bAppend(oXmlDialog.sHTML());

                        osHTML.bAppend("<BR></TD></TR>" + StringFunctions.vbCrLf());
                    }
                }

                // GetPrintInfoHeader handlers receive the FastString itself, so anything they
                // append ends up in the returned header.
                DynamicObject objEventInfo = new DynamicObject();
                objEventInfo.set_Prop("osHTML", osHTML);
                objEventInfo.set_Prop("Params", sParams);
                objEventInfo.set_Prop("ReportName", sReport);
                SysEvents.gbRaiseBeforeEventObject(
                        oClientInfo,
                        "AspReporting",
                        "GetPrintInfoHeader",
                        "",
                        objEventInfo);

                return osHTML.sString;
            }

            /// <summary>
            /// Builds the footer rows for the group just finished. RepeatParam in the session cache
            /// is cleared, then the report is asked for a footer until it leaves that value empty,
            /// so a report can return several rows by setting it. Items map to header items by
            /// position, and an item is skipped when its column was hidden by the user but not by
            /// the report.
            /// </summary>
            private static string msWriteGroupFooter(ClientInfo oClientInfo, dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface oRpt, string sParams, object vntGroupval, string sFontStyle, dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader oHeader, string sFontStyleShort)
            {
                dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter oFooter;
                string sDesc;
                string sAlign;
                string sFooter = "";

                bool bFirstCol = true;
                int lIdx;
                dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeaderItem oHeaderItemTemp;
                int lCols = 0;
                
                oClientInfo.oSessionCache.gbClearValue("ASPReporting", "GroupFooter", "RepeatParam");
                while (true)
                {
                    oFooter = oRpt.goGetRptGroupFooter(oClientInfo, sParams, vntGroupval);

                    if (oFooter != null) {
                        if (oFooter.gcolGetItems().Count() > 0)
                        {
                        sFooter = sFooter + "<TR>" + dorrador.Sys.Tools.StringFunctions.vbCrLf();

                        lIdx = 0;
                            lCols = 0;

                        foreach (dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooterItem oFooterItem in oFooter.gcolGetItems())
                        {
                            bFirstCol = false;
                            if (oHeader.gcolGetItems().Count() > lIdx)
                            {
                                oHeaderItemTemp = (dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeaderItem)oHeader.gcolGetItems().get_Item(lIdx);
                                // Example: an item over a column with bit 8 in nStyles but not in
                                // nCodeStyles gets no cell, while a column hidden by the report
                                // itself still gets one.
                                bFirstCol = ((oHeaderItemTemp.nStyles & 8) != 0) && ((oHeaderItemTemp.nCodeStyles & 8) == 0);
                            }

                            if (!bFirstCol)
                            {
                                if (dorrador.Sys.Tools.StringFunctions.LCase(oFooterItem.sDesc) == "checkbox")
                                    sDesc = "<TD style=\"padding:0\"><INPUT id=\"chkFooter\" type=\"CHECKBOX\" ></TD>";
                                else if (dorrador.Sys.Tools.StringFunctions.LCase(oFooterItem.sDesc) == "checkboxckecked")
                                    sDesc = "<TD style=\"padding:0\"><INPUT id=\"chkFooter\" type=\"CHECKBOX\" CHECKED ></TD>";
                                else
                                {
                                    switch (oFooterItem.nAlign)
                                    {
                                        case dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter:
                                            sAlign = " ALIGN=center ";
                                            break;
                                        case dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight:
                                            sAlign = " ALIGN=right ";
                                            break;
                                        default:
                                            sAlign = "";
                                            break;
                                    }

                                    if (Extensions.bIsNotNullOrEmpty(oFooterItem.sName))
                                        sAlign = sAlign + " id=\"ctlFoot" + oFooterItem.sName + "\" ";
                                    sDesc = "<TD" + sAlign + sFontStyle + " ><B>" + oFooterItem.sDesc + "</B></TD>";
                                }

                                // lCols counts the cells of the latest row and becomes the colspan
                                // of the final text.
                                lCols ++;
                                sFooter += sDesc + StringFunctions.vbCrLf();
                            }
                            lIdx++;
                        }
                        sFooter += "</TR>" + StringFunctions.vbCrLf();
                        }
                    }

                    if (Extensions.bIsNullOrEmpty(oClientInfo.oSessionCache.gsGetValue("ASPReporting", "GroupFooter", "RepeatParam", "")))
                    {
                        break;
                    }
                }

                // Only the final text of the last footer object is written.
                if (oFooter != null)
                {
                    if (Extensions.bIsNotNullOrEmpty(oFooter.sFinalText))
                        sFooter += "<TR><TD style=\"padding-top:15px;padding-bottom:15px;" + sFontStyleShort + "\" colspan=\"" + lCols.ToString() + "\" >" + oFooter.sFinalText + "</TD></TR>" + StringFunctions.vbCrLf();
                }
                return sFooter;
            }

            /// <summary>
            /// Builds the navigation cell with first, previous, page x of y, next and last. Each
            /// button swaps its image on mouse events and calls mNavigateReport with its target
            /// page. bNoPadding removes the right padding when the cell sits in the caption row.
            /// </summary>
            private static string msWriteNavigationButtons(ClientInfo oClientInfo, int lPage, int lPages, string sImagePath, bool bNoPadding)
            {
                FastString osHTML = new FastString();
                string sAttr;
                string sNoPaddingStyle = "";
                if (bNoPadding)  sNoPaddingStyle = "style=\"padding-right:0px;\" ";

                osHTML.bAppend("<TD class=\"head\" " + sNoPaddingStyle + " ><TABLE align=\"right\"><TR>");

                sAttr   = " onmousedown=\"btnFirst.src='" + sImagePath + "/button_first_down.gif'\"  onmouseup  =\"btnFirst.src='" + sImagePath + "/button_first.gif'\"  onmouseout =\"btnFirst.src='" + sImagePath + "/button_first.gif'\"  onclick = \"mNavigateReport(1);\" ";
                osHTML.bAppend(
                    "<td class=\"head\"> <img ID='btnFirst' SRC='" + 
                    sImagePath + "/button_first.gif'" + 
                    sAttr + "> </td>" + 
                    StringFunctions.vbCrLf());

                // A page below 2 has no previous page, so the disabled image is shown without
                // handlers.
                if (lPage < 2) {
                    osHTML.bAppend("<td class=\"head\"> <img ID='btnPrev' SRC='" + sImagePath + "/button_prev_dis.gif'> </td>" + StringFunctions.vbCrLf());
                } else {
                    sAttr =
                        " onmousedown=\"btnPrev.src='" + 
                        sImagePath + 
                        "/button_prev_down.gif'\"  " + 
                        "onmouseup  =\"btnPrev.src='" + 
                        sImagePath + 
                        "/button_prev.gif'\"  " + 
                        "onmouseout =\"btnPrev.src='" + 
                        sImagePath + 
                        "/button_prev.gif'\"  " + 
                        "onclick = \"mNavigateReport(" + 
                        (lPage - 1).ToString() + ");\" ";

                    osHTML
                        .bAppend("<td class=\"head\"> <img ID='btnPrev' SRC='" +
                        sImagePath + "/button_prev.gif'" +
                        sAttr + "> </td>" + StringFunctions.vbCrLf());
                }

                osHTML.bAppend("<td class=\"head\"> " + 
                    Dictionary.gsTranslate(oClientInfo, "Seite") + " " + 
                    lPage.ToString() + " " +
                     Dictionary.gsTranslate(oClientInfo, "von", "", "of") +
                     " " + lPages.ToString() +
                     " </td>" + StringFunctions.vbCrLf());

                // Next is active while lPage is below lPages; last always targets lPages.
                if (lPage < lPages) {
                    sAttr = " onmousedown=\"btnNext.src='" + sImagePath + "/button_next_down.gif'\"  onmouseup  =\"btnNext.src='" + sImagePath + "/button_next.gif'\"  onmouseout =\"btnNext.src='" + sImagePath + "/button_next.gif'\"  onclick = \"mNavigateReport(" + (lPage + 1).ToString() + ");\" ";
                    osHTML.bAppend("<td class=\"head\"> <img ID='btnNext' SRC='" + sImagePath + "/button_next.gif'" + sAttr + "> </td>" + StringFunctions.vbCrLf());
                } else {
                    osHTML.bAppend("<td class=\"head\"> <img ID='btnNext' SRC='" + sImagePath + "/button_next_dis.gif'> </td>" + StringFunctions.vbCrLf());
                }

                sAttr = " onmousedown=\"btnLast.src='" + sImagePath + "/button_last_down.gif'\"  onmouseup  =\"btnLast.src='" + sImagePath + "/button_last.gif'\"  onmouseout =\"btnLast.src='" + sImagePath + "/button_last.gif'\"  onclick = \"mNavigateReport(" + lPages.ToString() + ");\" ";
                osHTML.bAppend("<td class=\"head\"> <img ID='btnLast' SRC='" + sImagePath + "/button_last.gif'" + sAttr + "> </td>" + StringFunctions.vbCrLf());
                osHTML.bAppend("</tr></table></TD>" + StringFunctions.vbCrLf());
                return osHTML.sString;
            }
            /// <summary>
            /// Writes a THEAD with one bold cell per visible header item. Each cell merges the
            /// item's header styles after the font style, named items get the id
            /// ctlHead&lt;name&gt;, and bit 2 keeps the caption on one line. The background follows
            /// the layout version.
            /// </summary>
            private static void mWriteColHeader(ClientInfo oClientInfo, FastString osHTML, dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader oHeader, string sFontStyleShort, int lLayoutVersion)
            {
                string sDesc;
                string sAlign;
                string sTemp;
                string sFontStyleInHeader;

                if (lLayoutVersion < 60)
                    sFontStyleInHeader = " BGCOLOR=#DCDCDC ";
                else
                    sFontStyleInHeader = " style=\"background-Color:#eee;\" ";

                osHTML.bAppend("<THEAD id=\"ctlTableHeader\" " + sFontStyleInHeader + " >" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                foreach (dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeaderItem oHeaderItem in oHeader.gcolGetItems())
                {
                    if ((oHeaderItem.nStyles & 8) == 0)
                    {
                        switch (oHeaderItem.nAlign)
                        {
                            case dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter:
                                sAlign = " ALIGN=center ";
                                break;
                            case dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight:
                                sAlign = " ALIGN=right ";
                                break;
                            default:
                                sAlign = "";
                                break;
                        }

                        if (Extensions.bIsNotNullOrEmpty(oHeaderItem.sHeaderStyles))
                            sTemp = " style=\"" + sFontStyleShort + oHeaderItem.sHeaderStyles + "\" ";
                        else
                            sTemp = " style=\"" + sFontStyleShort + "\" ";

                        if (Extensions.bIsNotNullOrEmpty(oHeaderItem.sName))
                            sAlign = sAlign + " id=\"ctlHead" + oHeaderItem.sName + "\" ";
                        sDesc = "<TD" + sAlign + sTemp + "><B>";

                        if ((oHeaderItem.nStyles & 2) != 0)
                            sDesc += "<NOBR>" + oHeaderItem.sDesc + "</NOBR>";
                        else
                            sDesc += oHeaderItem.sDesc;

                        sDesc += "</B></TD>";
                        osHTML.bAppend(sDesc + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    }
                }

                osHTML.bAppend("</THEAD>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            }
            
            /// <summary>
            /// Writes the page text row with the page number in place of $1 and the $RptPageCount$
            /// placeholder in place of $2. The renderer swaps the placeholder for the final count
            /// once all pages exist.
            /// </summary>
            private static string msPagesText(ClientInfo oClientInfo, int lPageNumber)
            {
                FastString osHTML = new FastString();

                osHTML.bAppend("<TR><TD class=\"head\" align=\"right\">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                string strPageText = Dictionary.gsTranslate(oClientInfo, "Seite $1 von $2");
                strPageText = dorrador.Sys.Tools.StringFunctions.Replace(strPageText, "$1", lPageNumber, true);
                strPageText = dorrador.Sys.Tools.StringFunctions.Replace(strPageText, "$2", "$RptPageCount$", true);

                osHTML.bAppend(strPageText);

                osHTML.bAppend("</TD>");
                osHTML.bAppend("</tr>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                return osHTML.sString;
            }
            // gibt Auskunft, ob für den Aufrufer benutzerdef. Settings angelegt sind
            public static bool gbHasUserSettings(ClientInfo oClientInfo, string sReportName)
            {
                // The setting name comes from the session cache, with the report name as default.
                // The result is true when that setting exists for the current user.
                string sSetting = oClientInfo.oSessionCache.gsGetValue("Reporting", "Settings", "Name", sReportName);

                // Benutzer-Settings laden
                int lSettingsID = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo,
                    "SettingID", "tsReportingSettings",
                    "ReportingSettingName=" +
                    dorrador.Sys.Data.DataTools.gsStr2Sql(sSetting) + " AND UserName=" +
                    dorrador.Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),
                    0,
                    DataSources.wfDataSourceClient);

                return (lSettingsID != 0);

            }

            /// <summary>
            /// Reads only the orientation from the user settings. Passing no parameters and no
            /// header makes mReadUserSettings fall back to the stored ReportParams and skip all
            /// column changes.
            /// </summary>
            public static void gbGetUserSettings(ClientInfo oClientInfo, string sReport,
                ref bool bIsLandscape)
            {
                int itmp = 0;
                bool btmp = false;
                string stmp = "";
                bool btmp2 = false;
                mReadUserSettings(oClientInfo, null, "", sReport, ref itmp, ref btmp,
                    ref stmp, ref btmp2, ref bIsLandscape);
            }

            /// <summary>
            /// Applies per-user settings on top of the page defaults passed in. Each header item
            /// first copies nStyles into nCodeStyles, then bit 512 hides the column by default.
            /// After that, if the report allows user settings and the user has a setting, page
            /// values and column visibility, width and caption are overwritten from
            /// tsReportingSettings and tsReportingSettingCols.
            /// </summary>
            private static void mReadUserSettings(ClientInfo oClientInfo, dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader oHeader, string sParams, string sReportName, ref int lRecordsPerPage, ref bool bCompanyInfo, ref string sFontSize, ref bool bFixedLineHeight, ref bool bIsLandscape)
            {
                bool bGotUserSettings;
                int lSettingsID;
                string sSetting;
                Recordset rsUserSettings;

                // Called without parameters or header, it uses the stored ReportParams when they
                // belong to the same report and requests the report's header once. The returned
                // header is not kept, and any exception is ignored.
                if (Extensions.bIsNullOrEmpty(sParams) && oHeader == null)
                {
                    var sReportParams = dorrador.Sys.Data.ClientValues.gsGetClientValue(oClientInfo, "ReportParams", "");
                    if (Extensions.bIsNotNullOrEmpty(sReportParams))
                    {
                        //Nachweis auf den gleichen Report
                        string sCtrlName = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sReportParams, "Report", "");
                        // The Report element text is compared with the report name; on a mismatch
                        // sParams stays empty and no header is requested.
                        if (sCtrlName == sReportName)
                            sParams = sReportParams;
                    }

                    if (Extensions.bIsNotNullOrEmpty(sParams))
                    {
                        var sReportTable = DataMethods.grsGetDBRecordset(oClientInfo,
                            "BusinessComponent,BusinessTaskFullName,BusinessTask",
                            "tsReportingPage",
                            "ReportingName=" + Extensions.gs2Sql(sReportName),
                            "",
                            "",
                            DataSources.wfDataSourceSystem);

                        // Same type resolution as gbGetReportAssembly, without the fixed-prefix
                        // case.
                        if (!(sReportTable.EOF))
                        {
                            var sAssemblyName = sReportTable.get_Fields("BusinessComponent").sValue;
                            string sBusinessTask;
                            if (Extensions.bIsNullOrEmpty(sAssemblyName))
                            {
                                sAssemblyName = "wfRptStandard";
                                sBusinessTask = "dorrador.TalsaLor.Reporting.Standard.StdReport";
                            }else
                            {
                                if(Extensions.bIsNotNullOrEmpty(
                                    sReportTable.get_Fields("BusinessTaskFullName").sValue))
                                {
                                    sBusinessTask = 
                                        sReportTable.get_Fields(
                                            "BusinessTaskFullName").sValue;
                                } else if(StringFunctions.LCase(
                                        StringFunctions.Left(
                                            sAssemblyName,5)) == "wfrpt")
                                {
                                    sBusinessTask = 
                                        "dorrador.TalsaLor.Reporting." + 
                                        StringFunctions.Mid(sAssemblyName, 6) + 
                                        "." + sReportTable.get_Fields(
                                            "BusinessTask").sValue;
                                } else
                                {
                                    sBusinessTask =
                                        "dorrador.TalsaLor.Reporting." + 
                                        sAssemblyName + "." + 
                                        sReportTable.get_Fields("BusinessTask").sValue;
                                }
                            }
                            try
                            {
                                var oIRpt = (dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface)BasicFunctions.CreateObject(sAssemblyName, sBusinessTask);
                                oIRpt.goGetRptHeader(oClientInfo, sParams);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // The report's UserSettings flag decides whether any user values apply; it
                // defaults to false.
                bGotUserSettings = DataMethods.gbGetDBValue(
                    oClientInfo,
                    "UserSettings",
                    "tsReportingPage",
                    "ReportingName=" + DataTools.gsStr2Sql(sReportName),
                    false,
                    DataSources.wfDataSourceSystem);

                if (oHeader != null)
                {
                    foreach (dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeaderItem oItem in oHeader.gcolGetItems())
                    {
                        // nCodeStyles keeps the styles as the report set them, before default
                        // hiding and user choices. Footer alignment relies on that copy.
                        oItem.nCodeStyles = oItem.nStyles;
                        if ((oItem.nStyles & 512) != 0)
                            oItem.nStyles = oItem.nStyles | 8;
                    }
                }

                // Without the flag only the default hiding above takes effect.
                if (!bGotUserSettings)
                    return;

                // Benutzer-Settings laden
                sSetting = oClientInfo.oSessionCache.gsGetValue("Reporting", "Settings", "Name", sReportName);
                lSettingsID = DataMethods.glGetDBValue(
                    oClientInfo,
                    "SettingID",
                    "tsReportingSettings",
                    "ReportingSettingName=" + DataTools.gsStr2Sql(sSetting) +
                    " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser),
                    0,
                    DataSources.wfDataSourceClient);

                if (lSettingsID == 0)
                    return;

                rsUserSettings = DataMethods.grsGetDBRecordset(
                    oClientInfo,
                    "*",
                    "tsReportingSettings",
                    "SettingID=" + lSettingsID.ToString(),
                    "",
                    "",
                    DataSources.wfDataSourceClient);

                if (!rsUserSettings.EOF)
                {
                    // Overrides apply only to real values: a positive page size, a non-empty font
                    // size and non-NULL flags. Anything else keeps the page default.
                    if (rsUserSettings.get_Item("RecordsPerPage").lValue > 0)
                        lRecordsPerPage = rsUserSettings.get_Item("RecordsPerPage").lValue;
                    if (Extensions.bIsNotNullOrEmpty(rsUserSettings.get_Item("FontSize").sValue))
                        sFontSize = rsUserSettings.get_Item("FontSize").sValue;
                    if (!DataTypeFunctions.IsDBNull(rsUserSettings.get_Item("CompanyInfo").Value))
                        bCompanyInfo = rsUserSettings.get_Item("CompanyInfo").bValue;
                    if (!DataTypeFunctions.IsDBNull(rsUserSettings.get_Item("IsLandscape").Value))
                        bIsLandscape = rsUserSettings.get_Item("IsLandscape").bValue;
                    if (!DataTypeFunctions.IsDBNull(rsUserSettings.get_Item("FixedLineHeight").Value))
                        bFixedLineHeight = rsUserSettings.get_Item("FixedLineHeight").bValue;
                }

                // Column settings need a header, so the orientation-only caller stops here.
                if (oHeader == null)
                    return;

                // Columns are matched by description, one query per header item; items without a
                // matching row keep their state.
                foreach (dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeaderItem oItem in oHeader.gcolGetItems())
                {
                    rsUserSettings = DataMethods.grsGetDBRecordset(
                        oClientInfo,
                        "ShowCol,ColWidth,NewDesc",
                        "tsReportingSettingCols",
                        "SettingID=" + lSettingsID.ToString() +
                        " AND ColDesc=" + DataTools.gsStr2Sql(oItem.sDesc),
                        "",
                        "",
                        DataSources.wfDataSourceClient);

                    if (!rsUserSettings.EOF)
                    {
                        // ShowCol true clears the hidden bit only for columns hidden by default
                        // (bit 512), so a column hidden by the report stays hidden. ShowCol false
                        // hides any column.
                        if (rsUserSettings.get_Item("ShowCol").bValue)
                        {
                            if ((oItem.nStyles & 512) != 0)
                                oItem.nStyles = oItem.nStyles & ~8;
                        }
                        else
                        {
                            oItem.nStyles = oItem.nStyles | 8;
                        }

                        if (Extensions.bIsNotNullOrEmpty(rsUserSettings.get_Item("ColWidth").sValue))
                            oItem.sSize = rsUserSettings.get_Item("ColWidth").sValue;
                        if (Extensions.bIsNotNullOrEmpty(rsUserSettings.get_Item("NewDesc").sValue))
                            oItem.sDesc = rsUserSettings.get_Item("NewDesc").sValue;
                    }
                }
            }

            /// <summary>
            /// Reads the Reporting_LayoutVersion general property and falls back to the UI version
            /// when it is 0.
            /// </summary>
            public static int glGetReportLayoutVersion(ClientInfo oClientInfo)
            {
                int lVersion = dorrador.Sys.Main.GeneralProperties.glGetGeneralProperty(
                    oClientInfo,
                    "Reporting_LayoutVersion",
                    null,
                    0,
                    0);

                if (lVersion == 0)
                    return dorrador.Sys.Main.Tools.glGetUIVersion(oClientInfo);
                else
                    return lVersion;
            }
        }
    }
}
