/*
 * Tests a search that fits a main-effects logit baseline and then adds each attribute pair's
 * interaction in turn, reporting a chi-square test for each pair. Choices are simulated once into
 * shared static data in which only Att1 and Att2 truly interact. A stub progress object records
 * every report and chart so the tests can check titles, parameter counts, p-values and chart
 * effects. Further cases pass per-respondent main-effect utilities, cancel before the search
 * starts, and chart a linear price attribute by its level values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    // InteractionSearch keeps static state: its tests stay in this one class so that they never run at once.
    public class InteractionSearchTests
    {
        /// <summary>
        /// These are the true main-effect part-worths for three 3-level attributes. Each row sums
        /// to zero, as effects coding requires.
        /// </summary>
        private static readonly double[][] aadPartWorths = { new[] { 0.8, 0.0, -0.8 }, new[] { 0.5, 0.2, -0.7 }, new[] { -0.6, 0.1, 0.5 } };
        /// <summary>
        /// The report titles come in the order the search emits them: the baseline first, then the
        /// pairs in attribute order.
        /// </summary>
        private static readonly string[] astrLabels = { "Main Effects", "+ Att1 x Att2", "+ Att1 x Att3", "+ Att2 x Att3" };

        // part-worths scaled per respondent, plus +1.5 where Att1 level 1 meets Att2 level 1 and -1.5 where it meets level 2
        private static readonly Data dataInteraction = Simulate((a, s) => a.Select((l, i) => aadPartWorths[i][(int)l - 1] * s).Sum()
            + (a[0] == 1 ? (a[1] == 1 ? 1.5 : a[1] == 2 ? -1.5 : 0) : 0));

        // the three attributes, an excluded fourth, and interactions left in the model by an earlier estimation
        private static AttributeModel Model()
        {
            // Expected results show a baseline of 6 parameters and only three pairs. So neither
            // leftover interaction is counted in the baseline, and no pair with Const is tried.
            AttributeModel model = TestData.PartWorthModel(3, 3, 3);
            model.AddAttribute("Const", VariableDataType.Attribute, AttributeCodingMethod.Constant, AttributeRankOrder.None);
            model.AddAttributeLevel(3, "C", 1);
            model.AddInteraction(0, 1);
            model.AddInteraction(1, 2);
            return model;
        }

        /// <summary>
        /// Serves the simulated respondents in list order. OpenDataFile resets the cursor so the
        /// data can be read again from the first respondent.
        /// </summary>
        private class Data : ICBCData
        {
            public List<CBCRespondent> Resps;
            private int iNext;
            public ChoiceTaskResponseType GetResponseType() { return ChoiceTaskResponseType.SingleChoice; }
            public ChoiceTaskNoneOption GetNoneOption() { return ChoiceTaskNoneOption.None; }
            public void OpenDataFile() { iNext = 0; }
            public void CloseDataFile() { }
            public bool ReadNextRespondent(out CBCRespondent resp)
            {
                // Past the last respondent, resp is null and the method returns false.
                resp = iNext < Resps.Count ? Resps[iNext++] : null;
                return resp != null;
            }
        }

        // each respondent's true (main-effect) part-worths, expanded
        private class Utilities : IIndividualUtilities
        {
            public UtilityRecord GetRespondent(string strID)
            {
                // Concatenates the three rows scaled by this respondent's Scale into nine
                // utilities. These hold no interaction term.
                return new UtilityRecord() { ID = strID, Utilities = aadPartWorths.SelectMany(pw => pw.Select(u => u * Scale(strID))).ToArray() };
            }
        }

        /// <summary>
        /// Holds one AddReport call. The percent certainty and grid arguments are not kept.
        /// </summary>
        private class Report
        {
            public string Title;
            public int Parameters;
            public double LogLikelihood, ChiSquare, P;
        }

        private class Progress : IInteractionSearchProgress
        {
            public List<Report> Reports = new List<Report>();
            public List<InteractionSearchChart> Charts = new List<InteractionSearchChart>();
            public void ShowProgress() { }
            public void AddMessage(string strText, double dProgress) { }
            public void AddReport(string strTitle, int iNumParameters, double dLogLikelihood, double dChiSq, double dPValue, double dPctCert, ReportGridData reportgrid)
            {
                Reports.Add(new Report() { Title = strTitle, Parameters = iNumParameters, LogLikelihood = dLogLikelihood, ChiSquare = dChiSq, P = dPValue });
            }
            public void AddChart(InteractionSearchChart chart) { Charts.Add(chart); }
            public bool Cancel;
            public bool CheckForCancel() { return Cancel; }

            /// <summary>
            /// Looks up a report by title. Single throws if the title is missing or repeated, so
            /// each lookup also checks that a pair was reported exactly once.
            /// </summary>
            public Report this[string strTitle]
            {
                get { return Reports.Single(r => r.Title == strTitle); }
            }

            // every pair's p is the chi-square upper tail of its statistic, with its parameters beyond the baseline's
            public void AssertPValues()
            {
                // Reports[0] is the baseline, and each pair model nests it, so its log-likelihood
                // cannot be lower. Its p must equal ChiSquaredC of its statistic, with degrees of
                // freedom equal to the extra parameters, for example 10 - 6 = 4.
                foreach (Report r in Reports.Skip(1))
                {
                    Assert.True(r.LogLikelihood >= Reports[0].LogLikelihood, r.Title);
                    Assert.Equal(Statistics.ChiSquaredC(r.ChiSquare, r.Parameters - Reports[0].Parameters), r.P, 12);
                }
            }
        }

        private static double Scale(string strID)
        {
            // The result is 0.5, 1.0 or 1.5 depending on ID modulo 3. For example, ID 7 gives 0.5
            // + 1 * 0.5 = 1.0, because % and * bind before +.
            return 0.5 + int.Parse(strID) % 3 * 0.5;
        }

        // 300 respondents choosing one of three concepts of three 3-level attributes by the logit rule from fnUtility(levels, scale)
        private static Data Simulate(Func<double[], double, double> fnUtility)
        {
            // The fixed seed makes the simulated choices, and so the asserted significance
            // outcomes, repeatable.
            Random rnd = new Random(8);
            var lstResps = new List<CBCRespondent>();
            for (int r = 1; r <= 300; r++)
            {
                var tasks = new ChoiceTask[8];
                for (int t = 0; t < tasks.Length; t++)
                {
                    // Each concept draws every attribute level uniformly from 1 to 3.
                    double[][] aadConcepts = Enumerable.Range(0, 3).Select(c => new double[] { rnd.Next(3) + 1, rnd.Next(3) + 1, rnd.Next(3) + 1 }).ToArray();
                    double[] adResponses = new double[3];
                    // The response is one-hot at the concept that Pick draws with logit
                    // probabilities of the concept utilities.
                    adResponses[TestData.Pick(rnd, aadConcepts.Select(a => fnUtility(a, Scale(r.ToString()))).ToList())] = 1;
                    tasks[t] = new ChoiceTask(aadConcepts, adResponses);
                }
                lstResps.Add(new CBCRespondent() { ID = r.ToString(), Tasks = tasks });
            }
            return new Data() { Resps = lstResps };
        }

        [Fact]
        public void SearchChartsTheInteractingPairOnly()
        {
            var progress = new Progress();
            // With no individual utilities, the search fits pooled models itself.
            InteractionSearch.Search(dataInteraction, Model(), null, 0.05, progress);

            Assert.Equal(astrLabels, progress.Reports.Select(r => r.Title));
            // The baseline has 3 attributes x 2 effects parameters = 6. Each pair adds 2 x 2 = 4
            // interaction parameters, which gives 10.
            Assert.Equal(new[] { 6, 10, 10, 10 }, progress.Reports.Select(r => r.Parameters));
            Assert.True(progress["+ Att1 x Att2"].P < 0.05);
            Assert.True(progress["+ Att1 x Att3"].P > 0.05 && progress["+ Att2 x Att3"].P > 0.05);
            progress.AssertPValues();

            InteractionSearchChart chart = progress.Charts.Single();
            // The one chart belongs to the significant pair and carries that pair's p-value.
            Assert.Equal(new object[] { "Att1", "Att2", progress["+ Att1 x Att2"].P }, new object[] { chart.Attribute1, chart.Attribute2, chart.PValue });
            Assert.Equal(new[] { "A1L1", "A1L2", "A1L3" }, chart.Levels1);
            double[,] e = chart.Effects;
            // The difference of differences recovers the simulated term. Att1 level 1 gets +1.5 -
            // (-1.5) = 3 and level 2 gets 0 - 0, so the result is 3 and main effects cancel,
            // giving the band 2.5 to 3.5.
            Assert.InRange((e[0, 0] - e[0, 1]) - (e[1, 0] - e[1, 1]), 2.5, 3.5);
        }

        [Fact]
        public void SearchWithIndividualUtilitiesTestsPairsAgainstThem()
        {
            var progress = new Progress();
            // With utilities supplied, the baseline has 1 parameter and each pair adds its 4
            // interaction parameters. No chart is expected in this mode.
            InteractionSearch.Search(dataInteraction, Model(), new Utilities(), 0.05, progress);

            Assert.Equal(astrLabels, progress.Reports.Select(r => r.Title));
            Assert.Equal(new[] { 1, 5, 5, 5 }, progress.Reports.Select(r => r.Parameters));
            Assert.True(progress["+ Att1 x Att2"].P < 0.05);
            Assert.True(progress["+ Att1 x Att3"].P > 0.05 && progress["+ Att2 x Att3"].P > 0.05);
            progress.AssertPValues();
            Assert.Empty(progress.Charts);
        }

        [Fact]
        public void SearchCanceledFromTheStartEndsAfterTheBaseline()
        {
            // Cancel is set before the search starts, and the test runs once in each mode.
            foreach (IIndividualUtilities utils in new IIndividualUtilities[] { null, new Utilities() })
            {
                var progress = new Progress() { Cancel = true };
                InteractionSearch.Search(dataInteraction, TestData.PartWorthModel(3, 3, 3), utils, 0.05, progress);

                Assert.Equal(new[] { "Main Effects" }, progress.Reports.Select(r => r.Title));
                // The canceled baseline reports exactly double.Epsilon as its log-likelihood.
                Assert.Equal(double.Epsilon, progress.Reports[0].LogLikelihood);
            }
        }

        [Fact]
        public void SearchChartsALinearAttributeByItsLevelValues()
        {
            AttributeModel model = TestData.PartWorthModel(3, 3);
            // Price is numeric, so it takes a single coefficient on its level values 10, 20 and
            // 40.
            model.AddAttribute("Price", VariableDataType.Numeric, AttributeCodingMethod.Numeric, AttributeRankOrder.None);
            double[] adValues = { 10, 20, 40 };
            foreach (double d in adValues)
            {
                model.AddAttributeLevel(2, "$" + d, d);
            }
            // price slope -0.05, plus 0.1 at Att1 level 1 and -0.05 at Att1 level 2
            Data data = Simulate((a, s) => aadPartWorths[0][(int)a[0] - 1] + aadPartWorths[1][(int)a[1] - 1]
                + (adValues[(int)a[2] - 1] - 70 / 3.0) * (-0.05 + (a[0] == 1 ? 0.1 : a[0] == 2 ? -0.05 : 0)));

            var progress = new Progress();
            // Price enters centered on its mean 70/3. Its slope is -0.05 + 0.1 = 0.05 at Att1
            // level 1, -0.1 at level 2 and -0.05 at level 3.
            InteractionSearch.Search(data, model, null, 0.05, progress);

            Assert.Equal(new[] { "Main Effects", "+ Att1 x Att2", "+ Att1 x Price", "+ Att2 x Price" }, progress.Reports.Select(r => r.Title));
            // The baseline has 2 + 2 + 1 = 5 parameters. Att1 x Att2 adds 4, giving 9, and each
            // pair with Price adds 2, giving 7.
            Assert.Equal(new[] { 5, 9, 7, 7 }, progress.Reports.Select(r => r.Parameters));
            progress.AssertPValues();

            InteractionSearchChart chart = progress.Charts.Single();
            Assert.Equal(new[] { "Att1", "Price" }, new[] { chart.Attribute1, chart.Attribute2 });
            Assert.Equal(new[] { "$10", "$20", "$40" }, chart.Levels2);
            double[,] e = chart.Effects;
            // A linear effect grows in proportion to the value, so within each Att1 row the
            // 20-to-40 step is twice the 10-to-20 step.
            for (int i = 0; i < 3; i++)
            {
                // steps of 10 and 20 in price
                Assert.Equal(2 * (e[i, 1] - e[i, 0]), e[i, 2] - e[i, 1], 9);
            }
            // Across the 30-unit range, the effect is 30 x 0.05 = 1.5 at Att1 level 1 and 30 x
            // -0.1 = -3 at level 2, each checked within 0.5.
            Assert.InRange(e[0, 2] - e[0, 0], 1.0, 2.0);
            Assert.InRange(e[1, 2] - e[1, 0], -3.5, -2.5);
        }

        [Theory]
        [InlineData(3.84, 1, 0.0500)]
        [InlineData(9.342, 10, 0.5000)]
        public void ChiSquaredCIsTheUpperTail(double dChiSquare, int iDf, double dExpected)
        {
            // ChiSquaredC is the upper tail. A value of 3.84 with 1 df is the 5% point, and 9.342
            // with 10 df is close to the median.
            Assert.Equal(dExpected, Statistics.ChiSquaredC(dChiSquare, iDf), 4);
        }
    }
}
