using BRASATEC.Analysis.Conjoint;

namespace BRASATEC.Analysis.HB
{
    /// <summary>
    /// Keeps the fit and utilities of each respondent at each draw in memory.
    /// </summary>
    public class CumulativeDraws : ICumulativeDraws
    {
        private int iDrawCount;
        private double[] adFits;
        private double[][] aadUtilities;

        private CumulativeDraws(int iRespondentCount, int iDrawCount, int iUtilityCount)
        {
            this.iDrawCount = iDrawCount;
            adFits = new double[iRespondentCount * iDrawCount];
            aadUtilities = new double[iRespondentCount * iDrawCount][];
            for (int i = 0; i < aadUtilities.Length; i++)
                aadUtilities[i] = new double[iUtilityCount];
        }

        public static ICumulativeDraws Create(int iRespondentCount, int iDrawCount, int iUtilityCount)
        {
            return new CumulativeDraws(iRespondentCount, iDrawCount, iUtilityCount);
        }

        /// <summary>
        /// Copies the fit and utilities kept for the respondent's draw into dFit and adUtilities (allocated when null).
        /// </summary>
        public void Get(int iResp, int iDraw, ref double dFit, ref double[] adUtilities)
        {
            double[] adKept = aadUtilities[iResp * iDrawCount + iDraw];
            if (adUtilities == null)
                adUtilities = new double[adKept.Length];

            dFit = adFits[iResp * iDrawCount + iDraw];
            adKept.CopyTo(adUtilities, 0);
        }

        public void Set(int iResp, int iDraw, double dFit, double[] adUtilities)
        {
            adFits[iResp * iDrawCount + iDraw] = dFit;
            adUtilities.CopyTo(aadUtilities[iResp * iDrawCount + iDraw], 0);
        }

        public void Dispose()
        {
            adFits = null;
            aadUtilities = null;
        }
    }
}
