/*
 * Two values for choosing which data to graph: the actual or the estimated.
 */
namespace BRASATEC.Analysis.HB
{
    public enum GraphData
    {
        Actual,
        Estimated
    }
}
