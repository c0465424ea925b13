using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    public class LogitTests
    {
        private static readonly double[][] aadPartWorths = { new[] { 1.0, 0, -1 }, new[] { -0.6, 0.6 } };

        private class Settings : ILogitSettings
        {
            public LogitReportDetail ReportDetail { get; set; } = LogitReportDetail.Standard;
            public double StepValue { get; set; } = 1.0;
            public int MaxIterations { get; set; } = 100;
            public double ConvergenceLimit { get; set; } = 1e-5;
            public bool UseRespondentWeights { get; set; }
            public bool EstimateNoneIfPresent { get; set; }
            public IEnumerable<Constraint> Constraints { get; set; } = new Constraint[0];
        }

        private class Provider : Settings, ILogitDataProvider
        {
            public IAttributeModel AttributeModel { get; set; }
            public ChoiceTaskNoneOption NoneOption { get; set; }
            public IEnumerable<string> VariableLabels { get; set; }
            public int NumVariables { get; set; }
            public List<BuildRespondent> Respondents { get; set; }
            public int NumRespondents
            {
                get { return Respondents.Count; }
            }
            public BuildRespondent GetRespondent(int idx)
            {
                return Respondents[idx];
            }
        }

        private class Progress : ILogitProgress
        {
            public bool Cancel { get; set; }
            public void ShowProgress() { }
            public void AddMessage(string strText, double dProgress) { }
            public bool CheckForCancel()
            {
                return Cancel;
            }
        }

        [Fact]
        public void EstimatesABuildFile()
        {
            AttributeModel model = TestData.PartWorthModel(3, 2);
            string strFile = BuildFileWriter.Write(BuildFileWriter.V5064, model, BuildFileWriter.Code(model, TestData.Simulate(7, 200, 10, 3, aadPartWorths)));
            try
            {
                double[] adUtilities = null, adStdErrors = null;
                Dictionary<string, double> dicStats = null;
                string strWarnings = null;
                ReportGridData grid = new ReportGridData();
                LogitResult result = Logit.Estimate(strFile, new Settings(), new Progress(), grid, ref adUtilities, ref adStdErrors, ref dicStats, ref strWarnings);

                Assert.Equal(LogitResult.Success, result);
                Assert.Equal(new[] { 0, 1, 2 }, new[] { 0, 1, 2 }.OrderByDescending(l => adUtilities[l]));
                Assert.True(adUtilities[4] > adUtilities[3]);
                Assert.Equal(5, adStdErrors.Length);
                Assert.All(adStdErrors, d => Assert.InRange(d, 0.001, 1));
                Assert.InRange(dicStats["DEfficiency"], 1e-6, double.MaxValue);
                Assert.InRange(dicStats["PctCert"], 1, 100);
                Assert.InRange(dicStats["LogLikelihood"], -2000 * System.Math.Log(3) + 1, 0);
                Assert.Equal("", strWarnings);
                string strReport = grid.ToString();
                Assert.All(new[] { "A1L1", "A1L2", "A1L3", "A2L1", "A2L2", "Percent Certainty" }, s => Assert.Contains(s, strReport));
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void ProviderRunsEndAsCanceledIllConditionedNotConvergedOrConstrained()
        {
            AttributeModel model = TestData.PartWorthModel(3, 2);
            List<BuildRespondent> lstResps = BuildFileWriter.Code(model, TestData.Simulate(11, 60, 10, 3, aadPartWorths));

            double[] adUntouched = new double[5];
            string strWarnings = "before";
            Assert.Equal(LogitResult.Canceled, Run(NewProvider(model, lstResps), true, ref adUntouched, ref strWarnings));
            Assert.Equal(new double[5], adUntouched);
            Assert.Equal("before", strWarnings);

            Provider provider = NewProvider(model, lstResps);
            provider.MaxIterations = 1;
            double[] adUtilities = null;
            Assert.Equal(LogitResult.DidNotConverge, Run(provider, false, ref adUtilities, ref strWarnings));
            Assert.Contains("did not converge", strWarnings);

            provider = NewProvider(model, lstResps);
            provider.Constraints = new Constraint[] { new LevelConstraint(1, 3, 1) };
            Assert.Equal(LogitResult.Success, Run(provider, false, ref adUtilities, ref strWarnings));
            Assert.InRange(adUtilities[2] - adUtilities[0], 0, 0.01);

            provider = NewProvider(model, lstResps.Select(r => r.Clone()).ToList());
            provider.Respondents.ForEach(r => r.Tasks.ToList().ForEach(t => Enumerable.Range(0, 3).ToList().ForEach(i => t.X[i, 2] = 0)));
            Assert.Equal(LogitResult.IllConditioned, Run(provider, false, ref adUtilities, ref strWarnings));
            Assert.Contains("ill-conditioned", strWarnings);
        }

        private static Provider NewProvider(AttributeModel model, List<BuildRespondent> lstResps)
        {
            return new Provider()
            {
                AttributeModel = model,
                VariableLabels = CBCEstimationHelpers.GetExpandedVariableLabels(model, false, false),
                NumVariables = model.GetCodedParameterCount(VariableCodingMethod.Effects, false, false),
                Respondents = lstResps
            };
        }

        private static LogitResult Run(Provider provider, bool bCancel, ref double[] adUtilities, ref string strWarnings)
        {
            double[] adStdErrors = null;
            Dictionary<string, double> dicStats = null;
            return Logit.Estimate(provider, new Progress() { Cancel = bCancel }, new ReportGridData(), ref adUtilities, ref adStdErrors, ref dicStats, ref strWarnings);
        }
    }
}
