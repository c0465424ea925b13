namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// One respondent's utilities, as estimated or as one draw of an estimation.
    /// </summary>
    public class UtilityRecord
    {
        public string ID { get; set; }
        public double UtilityFit { get; set; }
        public double[] Utilities { get; set; }
    }

    /// <summary>
    /// Draws of individual utilities: DrawCount draws of UtilityCount utilities for each respondent.
    /// </summary>
    public interface IUtilityDraws
    {
        int DrawCount { get; }
        int UtilityCount { get; }
        int RespondentCount { get; }
        UtilityRecord GetDraw(int iRespondent, int iDraw);
    }
}
