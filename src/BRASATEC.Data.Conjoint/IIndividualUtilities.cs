namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// Each respondent's estimated utilities, expanded (one per level), found by respondent ID.
    /// </summary>
    public interface IIndividualUtilities
    {
        UtilityRecord GetRespondent(string strID);
    }
}
