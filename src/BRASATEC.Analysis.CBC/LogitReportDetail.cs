/*
 * Detail levels read through the ReportDetail settings; Minimal is the enum's zero value.
 */
namespace BRASATEC.Analysis.CBC
{
    public enum LogitReportDetail
    {
        Minimal,
        Standard,
        Full
    }
}
