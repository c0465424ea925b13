/*
 * Tests logit estimation in two ways: from a build file written to disk, and from an in-memory
 * provider. Respondents are simulated from known part-worths and coded into build records. The
 * records are then either written with BuildFileWriter and estimated by path, or passed through
 * Provider, which joins the settings with the model, labels and records. The tests check recovered
 * level order, standard errors, fit statistics and report text. They also cover a user-specified
 * attribute with its interaction, when weights count, and the canceled, non-converged, constrained
 * and ill-conditioned outcomes.
 */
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
        /// <summary>
        /// True part-worths for a 3-level and a 2-level attribute. Each row sums to zero.
        /// </summary>
        private static readonly double[][] aadPartWorths = { new[] { 1.0, 0, -1 }, new[] { -0.6, 0.6 } };

        private class Settings : ILogitSettings
        {
            /// <summary>
            /// These are the defaults each test starts from. A test overrides only the setting it
            /// probes.
            /// </summary>
            public LogitReportDetail ReportDetail { get; set; } = LogitReportDetail.Standard;
            public double StepValue { get; set; } = 1.0;
            public int MaxIterations { get; set; } = 100;
            public double ConvergenceLimit { get; set; } = 1e-5;
            public bool UseRespondentWeights { get; set; }
            public bool EstimateNoneIfPresent { get; set; }
            public IEnumerable<Constraint> Constraints { get; set; } = new Constraint[0];
        }

        /// <summary>
        /// Because Provider inherits Settings, one object serves Logit.Estimate as both the
        /// settings and the data source.
        /// </summary>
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
            // Uses seed 7, 200 respondents and 10 tasks of 3 concepts. The file is deleted in
            // finally even if estimation throws.
            string strFile = BuildFileWriter.Write(BuildFileWriter.V5064, model, BuildFileWriter.Code(model, TestData.Simulate(7, 200, 10, 3, aadPartWorths)));
            try
            {
                double[] adUtilities = null, adStdErrors = null;
                Dictionary<string, double> dicStats = null;
                string strWarnings = null;
                ReportGridData grid = new ReportGridData();
                // Utilities, standard errors, statistics and warnings all come back through the
                // ref parameters.
                LogitResult result = Logit.Estimate(strFile, new Settings(), new Progress(), grid, ref adUtilities, ref adStdErrors, ref dicStats, ref strWarnings);

                Assert.Equal(LogitResult.Success, result);
                // A1 was simulated at 1, 0 and -1, so sorting its three levels by estimated
                // utility must give 0, 1, 2.
                Assert.Equal(new[] { 0, 1, 2 }, new[] { 0, 1, 2 }.OrderByDescending(l => adUtilities[l]));
                // Index 4 is A2L2, simulated at 0.6, and index 3 is A2L1, simulated at -0.6.
                Assert.True(adUtilities[4] > adUtilities[3]);
                // The 3 + 2 expanded levels give 5 values, and no none value is estimated.
                Assert.Equal(5, adStdErrors.Length);
                Assert.All(adStdErrors, d => Assert.InRange(d, 0.001, 1));
                Assert.InRange(dicStats["DEfficiency"], 1e-6, double.MaxValue);
                Assert.InRange(dicStats["PctCert"], 1, 100);
                // The upper bound is 0. The lower bound sits 1 above the null model's -2000 ln 3
                // (2000 tasks with 3 equally likely concepts), so the fit must beat chance.
                Assert.InRange(dicStats["LogLikelihood"], -2000 * System.Math.Log(3) + 1, 0);
                // A clean run returns an empty warning string, not null.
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
        public void EstimatesAUserSpecifiedAttributeAndItsInteraction()
        {
            // Brand (part-worth) x Price (user-specified: the design holds the value 1, 2 or 3 itself)
            AttributeModel model = TestData.PartWorthModel(3);
            model.AddAttribute("Price", VariableDataType.Attribute, AttributeCodingMethod.UserSpecified, AttributeRankOrder.None);
            new[] { 1, 2, 3 }.ToList().ForEach(v => model.AddAttributeLevel(1, "$" + v, v));
            model.AddInteraction(0, 1);
            // The price part-worths -0.5, -1.0 and -1.5 are linear in the value 1, 2, 3 with slope
            // -0.5. adUtilities[3] must recover that slope within 0.2.
            List<CBCRespondent> lstResps = TestData.Simulate(3, 200, 10, 3, new[] { aadPartWorths[0], new[] { -0.5, -1.0, -1.5 } });
            double[] adUtilities = null, adStdErrors = null;
            Dictionary<string, double> dicStats = null;
            Assert.Equal(LogitResult.Success, EstimateFile(model, BuildFileWriter.Code(model, lstResps), new Settings(), ref adUtilities, ref adStdErrors, ref dicStats));

            // Brand 1-3, Price, Brand x Price 1-3
            Assert.Equal(7, adUtilities.Length);
            Assert.InRange(adUtilities[3], -0.7, -0.3);
            Assert.All(adStdErrors, d => Assert.InRange(d, 0.001, 1));
            // Recomputes the log-likelihood from the estimates. c[0] is the brand level and c[1]
            // the price value, and a concept's utility is the brand part-worth plus (price + that
            // brand's interaction) times the price. Each task adds the chosen utility minus the
            // log of the summed exponentials.
            double dLL = lstResps.SelectMany(r => r.Tasks).Sum(t =>
            {
                double[] adU = Enumerable.Range(0, t.NumConcepts).Select(c => t[c].ToArray()).Select(c => adUtilities[(int)c[0] - 1] + (adUtilities[3] + adUtilities[4 + (int)c[0] - 1]) * c[1]).ToArray();
                return adU[System.Array.IndexOf(t.Responses, 1.0)] - System.Math.Log(adU.Sum(System.Math.Exp));
            });
            Assert.Equal(dicStats["LogLikelihood"], dLL, 6);
        }

        [Fact]
        public void WeightsCountOnlyWhenTheSettingsSaySo()
        {
            AttributeModel model = TestData.PartWorthModel(3, 2);
            List<BuildRespondent> lstResps = BuildFileWriter.Code(model, TestData.Simulate(7, 100, 10, 3, aadPartWorths));
            // Every second respondent (demographic value 1) gets weight 3, and the rest get 1.
            lstResps.ForEach(r => r.Weight = r.Demographics[0] == 1 ? 3 : 1);
            double[] adUtilities = null, adStdErrors = null;
            Dictionary<string, double> dicStats = null;
            // With UseRespondentWeights false, the uneven weights must leave the estimates
            // unchanged.
            Assert.Equal(LogitResult.Success, EstimateFile(model, lstResps, new Settings() { UseRespondentWeights = false }, ref adUtilities, ref adStdErrors, ref dicStats));
            Assert.InRange(adUtilities[0], 0.5, 1.5);

            // Clones of the records with weight 1 go through the provider. Its
            // UseRespondentWeights defaults to false, so both runs must agree to 9 decimals.
            Provider provider = NewProvider(model, lstResps.Select(r => { BuildRespondent c = r.Clone(); c.Weight = 1; return c; }).ToList());
            double[] adUnweighted = null;
            string strWarnings = null;
            Run(provider, false, ref adUnweighted, ref strWarnings);
            Assert.Equal(adUnweighted.Select(u => System.Math.Round(u, 9)), adUtilities.Select(u => System.Math.Round(u, 9)));
        }

        [Fact]
        public void ProviderRunsEndAsCanceledIllConditionedNotConvergedOrConstrained()
        {
            AttributeModel model = TestData.PartWorthModel(3, 2);
            List<BuildRespondent> lstResps = BuildFileWriter.Code(model, TestData.Simulate(11, 60, 10, 3, aadPartWorths));

            // A cancel requested from the start must leave the ref array and the warnings exactly
            // as they were passed in.
            double[] adUntouched = new double[5];
            string strWarnings = "before";
            Assert.Equal(LogitResult.Canceled, Run(NewProvider(model, lstResps), true, ref adUntouched, ref strWarnings));
            Assert.Equal(new double[5], adUntouched);
            Assert.Equal("before", strWarnings);

            Provider provider = NewProvider(model, lstResps);
            // One iteration is too few, which gives DidNotConverge and a matching warning.
            provider.MaxIterations = 1;
            double[] adUtilities = null;
            Assert.Equal(LogitResult.DidNotConverge, Run(provider, false, ref adUtilities, ref strWarnings));
            Assert.Contains("did not converge", strWarnings);

            provider = NewProvider(model, lstResps);
            provider.Constraints = new Constraint[] { new LevelConstraint(1, 3, 1) };
            Assert.Equal(LogitResult.Success, Run(provider, false, ref adUtilities, ref strWarnings));
            // The asserted gap puts A1L3 at or just above A1L1, although they were simulated at -1
            // and 1.
            Assert.InRange(adUtilities[2] - adUtilities[0], 0, 0.01);

            provider = NewProvider(model, lstResps.Select(r => r.Clone()).ToList());
            // Zeroing Att2's only coded column in every concept removes its variation, so
            // estimation reports IllConditioned. The records are cloned first, which leaves the
            // shared lstResps untouched.
            provider.Respondents.ForEach(r => r.Tasks.ToList().ForEach(t => Enumerable.Range(0, 3).ToList().ForEach(i => t.X[i, 2] = 0)));
            Assert.Equal(LogitResult.IllConditioned, Run(provider, false, ref adUtilities, ref strWarnings));
            Assert.Contains("ill-conditioned", strWarnings);
        }

        private static Provider NewProvider(AttributeModel model, List<BuildRespondent> lstResps)
        {
            // NumVariables counts effects-coded parameters without none, here 2 + 1 = 3. The
            // labels are the expanded ones.
            return new Provider()
            {
                AttributeModel = model,
                VariableLabels = CBCEstimationHelpers.GetExpandedVariableLabels(model, false, false),
                NumVariables = model.GetCodedParameterCount(VariableCodingMethod.Effects, false, false),
                Respondents = lstResps
            };
        }

        // Writes the respondents to a build file and estimates it with the given settings.
        private static LogitResult EstimateFile(AttributeModel model, List<BuildRespondent> lstResps, Settings settings, ref double[] adUtilities, ref double[] adStdErrors, ref Dictionary<string, double> dicStats)
        {
            string strFile = BuildFileWriter.Write(BuildFileWriter.V5064, model, lstResps);
            try
            {
                string strWarnings = null;
                return Logit.Estimate(strFile, settings, new Progress(), new ReportGridData(), ref adUtilities, ref adStdErrors, ref dicStats, ref strWarnings);
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        private static LogitResult Run(Provider provider, bool bCancel, ref double[] adUtilities, ref string strWarnings)
        {
            double[] adStdErrors = null;
            Dictionary<string, double> dicStats = null;
            // A new Progress carries the cancel flag for this run.
            return Logit.Estimate(provider, new Progress() { Cancel = bCancel }, new ReportGridData(), ref adUtilities, ref adStdErrors, ref dicStats, ref strWarnings);
        }
    }
}
