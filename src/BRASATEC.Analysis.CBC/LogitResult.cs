/*
 * Four result values; Success is the zero value any unassigned LogitResult holds.
 */
namespace BRASATEC.Analysis.CBC
{
    public enum LogitResult
    {
        Success,
        DidNotConverge,
        IllConditioned,
        Canceled
    }
}
