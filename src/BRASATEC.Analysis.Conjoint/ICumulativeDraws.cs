using System;

namespace BRASATEC.Analysis.Conjoint
{
    /// <summary>
    /// The fit and utilities of each respondent at each draw of an estimation.
    /// </summary>
    public interface ICumulativeDraws : IDisposable
    {
        void Get(int iResp, int iDraw, ref double dFit, ref double[] adUtilities);
        void Set(int iResp, int iDraw, double dFit, double[] adUtilities);
    }
}
