/*
 * Declares the callbacks an interaction search reports through: progress text with a fraction,
 * per-model statistics with a report grid, charts, and a cancel check.
 */
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.IO;
using BRASATEC.Data.Legacy;

namespace BRASATEC.Analysis.CBC
{
    public interface IInteractionSearchProgress
    {
        void ShowProgress();
        void AddMessage(string strText, double dProgress);
        void AddReport(string strTitle, int iNumParameters, double dLogLikelihood, double dChiSq, double dPValue, double dPctCert, ReportGridData reportgrid);
        void AddChart(InteractionSearchChart chart);
        bool CheckForCancel();
    }
}
