using System.Collections.Generic;

namespace dorrador.FrontendSystem.AspReports
{
    /// <summary>Abschnitt eines SmartReports; oFixParams: feste Parameter ($Name$ in SQL und HTML).</summary>
    public class ReportSection
    {
        public int lSectionID { get; set; }
        public wfReportSectionTypes SectionType { get; set; }
        public string sSQL { get; set; }
        public string sHTML { get; set; }
        public Dictionary<string, string> oFixParams { get; } = new Dictionary<string, string>();
    }
}
