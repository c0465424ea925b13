/*
 * Tests EmpiricalBayes.Estimate against an in-memory provider whose respondents are simulated from
 * known part-worths and coded with effects coding and no none. A progress stub records each
 * message and requests cancellation once a message starts with a chosen prefix. The checks cover
 * the recovered order of levels, the report grid, the standard errors after a Price attribute,
 * ratings and given constraints that outweigh the choices, and a canceled run that leaves the
 * utilities null.
 */
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    public class EmpiricalBayesTests
    {
        private class Provider : IEmpiricalBayesDataProvider
        {
            public AttributeModel Model;
            public List<BuildRespondent> Resps = new List<BuildRespondent>();
            public List<double[][]> Ratings = new List<double[][]>();
            public List<Constraint> Given = new List<Constraint>();

            // Each respondent answers 40 tasks of 3 concepts by its own part-worths [attribute][level].
            public Provider(AttributeModel model, params double[][][] aaadPartWorths)
            {
                Model = model;
                for (int r = 0; r < aaadPartWorths.Length; r++)
                {
                    // The first argument differs for each respondent. The single simulated
                    // respondent is taken from the returned array.
                    CBCRespondent resp = TestData.Simulate(r + 7, 1, 40, 3, aaadPartWorths[r])[0];
                    resp.ID = "R" + (r + 1);
                    Resps.Add(resp.ToBuildResp(model, null, ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.None, VariableCodingMethod.Effects));
                    // The ratings mirror the shape of the part-worths and start at all zeros,
                    // which the ratings test treats as unrated.
                    Ratings.Add(aaadPartWorths[r].Select(ad => new double[ad.Length]).ToArray());
                }
            }

            public IAttributeModel AttributeModel { get { return Model; } }
            public ChoiceTaskNoneOption NoneOption { get { return ChoiceTaskNoneOption.None; } }
            public IEnumerable<string> VariableLabels { get { return CBCEstimationHelpers.GetExpandedVariableLabels(Model, false, false); } }
            public int VariableCount { get { return Model.GetCodedParameterCount(VariableCodingMethod.Effects, false, false); } }
            public int RespondentCount { get { return Resps.Count; } }
            /// <summary>
            /// Each call hands out a Clone rather than the stored respondent.
            /// </summary>
            public BuildRespondent GetRespondent(int idx) { return Resps[idx].Clone(); }
            public string GetRespondentID(int idx) { return Resps[idx].ID; }
            public double[][] GetRespondentRatings(int idx) { return Ratings[idx]; }
            public double Lambda { get { return 0.5; } }
            public double ParameterCutoff { get { return 10; } }
            public double StepValue { get { return 1; } }
            public int MaxIterations { get { return 100; } }
            public double ConvergenceLimit { get { return 0.00001; } }
            /// <summary>
            /// Constraints are the Given list, so a test can add to it after construction.
            /// </summary>
            public IEnumerable<Constraint> Constraints { get { return Given; } }
        }

        private class Progress : IEmpiricalBayesProgress
        {
            public string CancelAt;
            public List<string> Messages = new List<string>();
            public void ShowProgress() { }
            public void AddMessage(string strText, double dProgress) { Messages.Add(strText); }
            /// <summary>
            /// With CancelAt null this never cancels. Otherwise it cancels once any recorded
            /// message starts with the prefix, and keeps cancelling from then on.
            /// </summary>
            public bool CheckForCancel() { return CancelAt != null && Messages.Any(m => m.StartsWith(CancelAt)); }
        }

        private static double[][] Utilities(IEmpiricalBayesUtilities utils, int iResp, out double dFit)
        {
            dFit = -1;
            double[] adUtils = null;
            // GetUtilities fills both values through ref. The fit is preset to -1, so a value left
            // unwritten would fail the range check.
            utils.GetUtilities(iResp, ref dFit, ref adUtils);
            // The split assumes one utility per level, with three levels on the first attribute
            // followed by the second attribute's levels.
            return new[] { adUtils.Take(3).ToArray(), adUtils.Skip(3).ToArray() };
        }

        [Fact]
        public void EstimatesEachRespondentsOwnPreferences()
        {
            // The three respondents disagree on level order, so one pooled answer could not match
            // all of them.
            double[][][] aaadPartWorths =
            {
                new[] { new[] { 2.0, 0, -2 }, new[] { 1.5, 0, -1.5 } },
                new[] { new[] { -2.0, 0, 2 }, new[] { 1.5, 0, -1.5 } },
                new[] { new[] { 0.0, 2, -2 }, new[] { -1.5, 0, 1.5 } },
            };
            Provider provider = new Provider(TestData.PartWorthModel(3, 3), aaadPartWorths);
            ReportGridData grid = new ReportGridData();
            IEmpiricalBayesUtilities utils = null;

            Assert.Equal(LogitResult.Success, EmpiricalBayes.Estimate(provider, new Progress(), grid, ref utils));

            Assert.Equal(3, utils.RespondentCount);
            for (int r = 0; r < 3; r++)
            {
                double dFit;
                double[][] aadUtils = Utilities(utils, r, out dFit);
                Assert.InRange(dFit, 0.0, 1.0);
                for (int a = 0; a < 2; a++)
                {
                    // Only the rank order of the levels is compared, not their values. For
                    // respondent 1's first attribute, the true order from lowest to highest is
                    // level 3, level 2, level 1.
                    int[] aiExpected = Enumerable.Range(0, 3).OrderBy(l => aaadPartWorths[r][a][l]).ToArray();
                    Assert.Equal(aiExpected, Enumerable.Range(0, 3).OrderBy(l => aadUtils[a][l]).ToArray());
                }
                // The grid holds a line for each respondent that starts with its ID followed by
                // its fit to five decimals.
                Assert.Contains("\nR" + (r + 1) + "\t" + dFit.ToString("F5"), grid.ToString());
            }
        }

        [Fact]
        public void ReportsTheStandardErrorOfEachVariableAfterAUserSpecifiedAttribute()
        {
            // a user-specified Price (the value in the design) before a part-worth Brand
            AttributeModel model = new AttributeModel();
            // Price is numeric with a piecewise-linear fixed-origin coding, and it is added before
            // Brand.
            model.AddAttribute("Price", VariableDataType.Numeric, AttributeCodingMethod.PiecewiseLinearSplineFixedOrigin, AttributeRankOrder.None);
            model.AddAttribute("Brand", VariableDataType.Attribute, AttributeCodingMethod.PartWorth, AttributeRankOrder.None);
            for (int l = 1; l <= 3; l++)
            {
                model.AddAttributeLevel(0, "$" + l, l);
                model.AddAttributeLevel(1, "B" + l, l);
            }
            double[][] aadPartWorths = { new[] { 0.5, 0, -0.5 }, new[] { 1.0, 0, -1 } };
            // Three respondents share the same part-worths.
            Provider provider = new Provider(model, aadPartWorths, aadPartWorths, aadPartWorths);
            ReportGridData grid = new ReportGridData();
            IEmpiricalBayesUtilities utils = null;

            Assert.Equal(LogitResult.Success, EmpiricalBayes.Estimate(provider, new Progress(), grid, ref utils));

            string[] astrLines = grid.ToString().Split('\n');
            // Price gets no standard error (its coding shows none); Brand's follow it
            foreach (string strLabel in new[] { "B1", "B2", "B3" })
            {
                // The third cell of each Brand row is its standard error, which must land between
                // 0.01 and 1.
                string[] astrCells = astrLines.First(l => l.StartsWith(strLabel + "\t")).Split('\t');
                Assert.InRange(double.Parse(astrCells[2], System.Globalization.CultureInfo.InvariantCulture), 0.01, 1);
            }
        }

        [Fact]
        public void RatingsAndGivenConstraintsHoldAgainstTheChoices()
        {
            // Choices put level 3 first and level 2 above level 1 on both attributes.
            double[][] aadPartWorths = { new[] { -1.5, 0, 1.5 }, new[] { -1.5, 0, 1.5 } };
            Provider provider = new Provider(TestData.PartWorthModel(3, 3), aadPartWorths);
            // Rated level 1 above level 2; level 3 unrated (0), so it stays free.
            provider.Ratings[0][0] = new[] { 5.0, 3, 0 };
            // The given constraint puts attribute 2's level 1 at or above level 2, again against
            // the choices.
            provider.Given.Add(new LevelConstraint(2, 1, 2));
            IEmpiricalBayesUtilities utils = null;

            Assert.Equal(LogitResult.Success, EmpiricalBayes.Estimate(provider, new Progress(), null, ref utils));

            double dFit;
            double[][] aadUtils = Utilities(utils, 0, out dFit);
            foreach (double[] adAtt in aadUtils)
            {
                // Both attributes must keep level 1 at or above level 2. On the first this comes
                // from the rating, on the second from the given constraint.
                Assert.True(adAtt[0] >= adAtt[1], string.Join(" ", adAtt));
                // Level 3 is left free, so the choices still put it well above level 1.
                Assert.True(adAtt[2] > adAtt[0] + 1, string.Join(" ", adAtt));
            }
        }

        [Theory]
        [InlineData("Preparing aggregate")]
        [InlineData("Estimating respondent 2")]
        public void CanceledRunHandsBackNoUtilities(string strCancelAt)
        {
            Provider provider = new Provider(TestData.PartWorthModel(3, 3),
                new[] { new[] { 1.0, 0, -1 }, new[] { 1.0, 0, -1 } }, new[] { new[] { -1.0, 0, 1 }, new[] { 1.0, 0, -1 } });
            IEmpiricalBayesUtilities utils = null;
            // A first run that succeeds makes utils non-null, so the null check below shows that a
            // canceled run resets it.
            Assert.Equal(LogitResult.Success, EmpiricalBayes.Estimate(provider, new Progress(), null, ref utils));

            Progress progress = new Progress() { CancelAt = strCancelAt };
            Assert.Equal(LogitResult.Canceled, EmpiricalBayes.Estimate(provider, progress, null, ref utils));
            Assert.Null(utils);
            // Cancelling at the aggregate stage stops before any per-respondent message.
            // Cancelling at respondent 2 lets respondent 1's message through. The trailing space
            // keeps a match from counting respondent numbers such as 10.
            Assert.Equal(strCancelAt.StartsWith("Estimating"), progress.Messages.Any(m => m.StartsWith("Estimating respondent 1 ")));
        }
    }
}
