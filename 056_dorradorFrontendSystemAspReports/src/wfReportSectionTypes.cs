/*
 * Values come from tdSmartReportSections.SectionType; only DataSet sections render once per row.
 */
namespace dorrador.FrontendSystem.AspReports
{
    /// <summary>Art eines Berichtsabschnitts (tdSmartReportSections.SectionType).</summary>
    public enum wfReportSectionTypes
    {
        wfReportSectionText = 0,
        wfReportSectionDataSet = 1
    }
}
