/*
 * IEmpiricalBayesDataProvider extends the settings interface, so one object supplies both the
 * estimation parameters and the per-respondent data. Progress reporting and utility results go
 * through separate interfaces.
 */
using System.Collections.Generic;

using BRASATEC.Data;
using BRASATEC.Data.CBC;

namespace BRASATEC.Analysis.CBC
{
    public interface IEmpiricalBayesDataProvider : IEmpiricalBayesSettings
    {
        BRASATEC.Data.Conjoint.IAttributeModel AttributeModel { get; }
        ChoiceTaskNoneOption NoneOption { get; }
        IEnumerable<string> VariableLabels { get; }
        int VariableCount { get; }
        int RespondentCount { get; }
        BuildRespondent GetRespondent(int idx);
        string GetRespondentID(int idx);
        double[][] GetRespondentRatings(int idx);
    }

    public interface IEmpiricalBayesSettings
    {
        double Lambda { get; }
        double ParameterCutoff { get; }

        double StepValue { get; }
        int MaxIterations { get; }
        double ConvergenceLimit { get; }

        IEnumerable<Constraint> Constraints { get; }
    }

    public interface IEmpiricalBayesProgress
    {
        void ShowProgress();
        void AddMessage(string strText, double dProgress);
        bool CheckForCancel();
    }

    public interface IEmpiricalBayesUtilities
    {
        int RespondentCount { get; }
        /// <summary>
        /// Fit and utilities come back through ref parameters, so the caller supplies the variables
        /// to be filled for respondent idx.
        /// </summary>
        void GetUtilities(int idx, ref double dFit, ref double[] adUtilities);
    }
}
