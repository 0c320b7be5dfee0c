/*
 * Loads a report and its ordered sections, then renders them to HTML by replacing $Name$
 * placeholders. Text sections use their fixed parameters. Data-set sections run their SQL after
 * the same substitution and emit their HTML once per result row, with field values overriding
 * fixed parameters of the same name. bInitReport must run first, because it sets the client info
 * and report id that the HTML, PDF and server-print methods use.
 */
using System.Collections.Generic;
using dorrador.Stubs.PrintServer;
using dorrador.Sys.Data;
using dorrador.Sys.Print.PdfDocument;
using dorrador.Sys.Tools;

namespace dorrador.FrontendSystem.AspReports
{
    /// <summary>Report-Writer-Bericht (tdSmartReports) aus Abschnitten (tdSmartReportSections): Text-Abschnitte mit $Parametern$,
    /// Datensatz-Abschnitte wiederholen ihr HTML je Zeile ihres SQL mit $Feldern$.</summary>
    public class SmartReport
    {
        /// <summary>
        /// Set only by bInitReport; the rendering methods query the database with it.
        /// </summary>
        private ClientInfo moClientInfo;
        public int lReportID { get; private set; }
        public List<ReportSection> ReportSections { get; } = new List<ReportSection>();

        /// <summary>Liest Bericht und Abschnitte; false, wenn der Bericht fehlt.</summary>
        public bool bInitReport(ClientInfo oClientInfo, int lReportID, bool bDesignMode = false)
        {
            moClientInfo = oClientInfo;
            // Sections are cleared before the existence check, so a failed init leaves an empty
            // list.
            ReportSections.Clear();
            if (!DataMethods.gbDBExists(oClientInfo, "ReportID", "tdSmartReports", "ReportID=" + lReportID)) return false;
            this.lReportID = lReportID;
            // Sorting by SortIndex and then SectionID fixes the order in which sections are
            // rendered.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "SectionID, SectionType, SectionSQL, SectionHTML", "tdSmartReportSections", "ReportID=" + lReportID, "", "SortIndex, SectionID");
            while (!rs.EOF)
            {
                // Columns are read by position, matching the order of the select list above.
                ReportSections.Add(new ReportSection { lSectionID = rs[0].lValue, SectionType = (wfReportSectionTypes)rs[1].lValue, sSQL = rs[2].sValue, sHTML = rs[3].sValue });
                rs.MoveNext();
            }
            return true;
        }

        private static string msReplace(string s, Dictionary<string, string> oValues)
        {
            // Every occurrence of each $Key$ is replaced; placeholders without a matching key stay
            // in the text.
            foreach (var o in oValues) s = s.Replace("$" + o.Key + "$", o.Value);
            return s;
        }

        /// <summary>HTML aller Abschnitte.</summary>
        public string gsGetHTML()
        {
            var osHTML = new FastString();
            foreach (var oSec in ReportSections)
            {
                // Any section type other than DataSet is rendered once as text.
                if (oSec.SectionType != wfReportSectionTypes.wfReportSectionDataSet) { osHTML.bAppend(msReplace(oSec.sHTML, oSec.oFixParams)); continue; }
                var rs = DataMethods.grsGetDBRecordsetDirect(moClientInfo, msReplace(oSec.sSQL, oSec.oFixParams));
                while (!rs.EOF)
                {
                    // A fresh copy per row keeps one row's fields out of the next row and leaves
                    // oFixParams unchanged; a field named like a fixed parameter overrides it.
                    var oRow = new Dictionary<string, string>(oSec.oFixParams);
                    foreach (Field f in rs.Fields) oRow[f.Name] = f.sValue;
                    osHTML.bAppend(msReplace(oSec.sHTML, oRow));
                    rs.MoveNext();
                }
            }
            return osHTML.sString;
        }

        /// <summary>Der Bericht als PDF (Seiteneinstellungen und Hintergrund des Berichts).</summary>
        public PDFDocument goGetPDF()
        {
            var oPDF = new PDFDocument();
            // Page settings and background are taken from the report identified by lReportID.
            oPDF.SetPageSettingsStd(moClientInfo, 0, false, lReportID);
            oPDF.bWriteHTML(gsGetHTML());
            return oPDF;
        }

        /// <summary>Druckt den Bericht auf dem Serverdrucker (Setting ServerPrinter); gibt den Titel zurück, "" bei Fehler.</summary>
        public string gsServerPrint()
        {
            string sTitle = DataMethods.gsGetDBValue(moClientInfo, "ReportDesc", "tdSmartReports", "ReportID=" + lReportID, "");
            // Returns "" when printing fails, and also after a successful print of a report whose
            // ReportDesc is empty.
            return ServerPrinter.gbPrint(Sys.Main.Settings.gsGetSetting(moClientInfo, "ServerPrinter", ""), sTitle, goGetPDF().oPDFStream()) ? sTitle : "";
        }
    }
}
