/*
 * Tests the calibration of respondents' utilities against the purchase-likelihood answers in a
 * calibration file. Run writes a legacy utility file and the calibration text, calls
 * CBCUtilityCalibrate.Calibrate and reads back the output's fits, utilities and interactions. The
 * tests build calibration answers from a known constant and slope through the logistic function.
 * They then expect the output utilities to equal the inputs times the slope plus half the
 * constant, with a fit of 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Application;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.Legacy;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    public class CalibrationTests
    {
        // Two respondents' utilities: attributes of 3 and 2 levels, then their interaction (3 x 2).
        private static readonly double[][] aadUtilities =
        {
            new[] { 1.0, 0, -1, 0.5, -0.5, 0.3, -0.3, 0, 0, -0.3, 0.3 },
            new[] { -0.4, 0.2, 0.2, -1, 1, 0.1, -0.1, 0.4, -0.4, -0.5, 0.5 },
        };

        [Fact]
        public void CalibratesEachRespondentByItsOwnFit()
        {
            double[] adConstants = { -1, 0.5 };
            double[] adSlopes = { 0.8, 1.5 };
            int[][] aaiConcepts = { new[] { 1, 1 }, new[] { 2, 2 }, new[] { 3, 2 }, new[] { 2, 1 } };
            // Each line of calibration text gives the respondent, the two 1-based levels and 100
            // times the logistic of constant + slope * utility sum. For respondent 1, concept {3,
            // 2} sums indices 2, 4 and 10: -1 - 0.5 + 0.3 = -1.2, so the answer is 100 *
            // Logistic(-1 + 0.8 * -1.2).
            string strCalib = string.Concat(from r in new[] { 0, 1 }
                                            from c in aaiConcepts
                                            let dSum = aadUtilities[r][c[0] - 1] + aadUtilities[r][2 + c[1]] + aadUtilities[r][5 + (c[0] - 1) * 2 + c[1] - 1]
                                            select string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3:R}\n", r + 1, c[0], c[1], 100 * Logistic(adConstants[r] + adSlopes[r] * dSum)));
            Meter meter = new Meter();

            var run = Run(strCalib, false, meter);

            Assert.True(run.OK, run.Results);
            Assert.Contains("Part worths have been calibrated for 2 respondents.", run.Results);
            // The meter must see exactly this sequence of calls, including one step per
            // respondent.
            Assert.Equal(new[] { "Begin", "Reading utility file...", "Max 52", "Reading data file...", "Calibrating respondents...",
                "Calibrating respondent 1...", "Calibrating respondent 2...", "End" }, meter.Log);
            Assert.Equal(new[] { new[] { 0, 1 } }, run.Interactions);
            for (int r = 0; r < 2; r++)
            {
                // The answers are generated exactly from a logistic curve, so the fit must be 1 to
                // nine places.
                Assert.Equal(1.0, run.Fits[r], 9);
                // Every output value, interaction terms included, must equal the input times the
                // slope plus half the constant.
                AssertUtilities(aadUtilities[r].Select(u => u * adSlopes[r] + adConstants[r] / 2), run.Utilities[r]);
            }
        }

        [Fact]
        public void CalibratesALinearAttributeByItsLevelNumber()
        {
            // a 3-level attribute, then a linear Price: one utility, times the level
            AttributeModel model = TestData.PartWorthModel(3);
            model.AddAttribute("Price", VariableDataType.Attribute, AttributeCodingMethod.Numeric, AttributeRankOrder.None);
            for (int l = 1; l <= 3; l++)
            {
                model.AddAttributeLevel(1, "P" + l, l);
            }
            double[][] aadLinear = { new[] { 1.0, 0, -1, -0.5 }, new[] { -0.4, 0.2, 0.2, 0.8 } };
            int[][] aaiConcepts = { new[] { 1, 1 }, new[] { 2, 2 }, new[] { 3, 3 }, new[] { 2, 3 } };
            // Price is numeric, so its single utility is multiplied by the level number c[1]. For
            // example, respondent 1's concept {2, 3} sums 0 + -0.5 * 3 = -1.5.
            string strCalib = string.Concat(from r in new[] { 0, 1 }
                                            from c in aaiConcepts
                                            let dSum = aadLinear[r][c[0] - 1] + aadLinear[r][3] * c[1]
                                            select string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3:R}\n", r + 1, c[0], c[1], 100 * Logistic(0.5 + 2 * dSum)));

            // The output is expected to list 3 levels for the first attribute and 1 for the linear
            // Price.
            var run = Run(strCalib, false, null, model, aadLinear, new[] { 3, 1 });

            Assert.True(run.OK, run.Results);
            for (int r = 0; r < 2; r++)
            {
                Assert.Equal(1.0, run.Fits[r], 9);
                AssertUtilities(aadLinear[r].Select(u => u * 2 + 0.5 / 2), run.Utilities[r]);
            }
        }

        [Theory]
        [InlineData("1 1 1 50\n1 2 2 60\n", "The utility file contains a respondent not present in the calibration file.")]
        [InlineData("1 1 50\n2 1 50\n", "The utility file contains a different number of attributes than the calibration file.")]
        [InlineData("1\n2\n", "There is no calibration concept information in the data file.")]
        public void RejectsCalibrationFilesThatDoNotFit(string strCalib, string strMessage)
        {
            var run = Run(strCalib, false, null);

            Assert.False(run.OK);
            Assert.Equal(strMessage, run.Results);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RespondentsWithTooFewConceptsGetDefaultConceptsOrStayUnchanged(bool bGenerate)
        {
            // Respondent 1 has no calibration concept, respondent 2 only one: neither can be regressed.
            var run = Run("1\n2 1 1 50\n", bGenerate, null);

            Assert.True(run.OK, run.Results);
            for (int r = 0; r < 2; r++)
            {
                // Default concepts: the worst main-effect levels at 0.05, the best at 0.95.
                double[] adU = aadUtilities[r];
                double dMin = adU.Take(3).Min() + adU.Skip(3).Take(2).Min();
                double dMax = adU.Take(3).Max() + adU.Skip(3).Take(2).Max();
                // With defaults, the worst level sum maps to logit(0.05) = -ln 19 and the best to
                // ln 19. For respondent 1, the minimum sum is -1.5 and the maximum is 1.5, so the
                // slope is 2 ln 19 / 3 and the constant is -ln 19 + 1.5 * slope = 0. Without
                // defaults the utilities keep slope 1 and constant 0.
                double dSlope = bGenerate ? 2 * Math.Log(19) / (dMax - dMin) : 1;
                double dConstant = bGenerate ? -Math.Log(19) - dSlope * dMin : 0;
                Assert.Contains(string.Format(bGenerate ? "Calibrating using default calibration concepts for respondent {0}."
                    : "No calibration data is available for respondent {0}.", r + 1), run.Results);
                // A fit of -1 is expected whenever a respondent was not regressed, whether
                // defaults were used or not.
                Assert.Equal(-1, run.Fits[r]);
                AssertUtilities(adU.Select(u => u * dSlope + dConstant / 2), run.Utilities[r]);
            }
        }

        private static double Logistic(double dX)
        {
            return 1 / (1 + Math.Exp(-dX));
        }

        private static void AssertUtilities(IEnumerable<double> adExpected, double[] adActual)
        {
            Assert.Equal(adExpected.Count(), adActual.Length);
            foreach (var pair in adExpected.Zip(adActual, (e, a) => new { e, a }))
            {
                Assert.Equal(pair.e, pair.a, 9);
            }
        }

        // Writes the two respondents' utility file and the calibration text, calibrates on a 0-100 scale and reads the output back.
        // (or the given model and utilities, with the level counts that the output file should have)
        private static (bool OK, string Results, double[] Fits, double[][] Utilities, int[][] Interactions) Run(string strCalib, bool bGenerate, IProgressMeter meter,
            AttributeModel model = null, double[][] aadUtils = null, int[] aiOutLevels = null)
        {
            // The three temporary files are the input utilities, the calibration text and the
            // output utilities.
            string[] astrFiles = { TestData.TempFile(".hbu"), TestData.TempFile(".cal"), TestData.TempFile(".hbu") };
            try
            {
                if (model == null)
                {
                    model = TestData.PartWorthModel(3, 2);
                    model.AddInteraction(0, 1);
                }
                aadUtils = aadUtils ?? aadUtilities;
                using (LegacyUtilityFileWriter writer = LegacyUtilityFileWriter.Create(astrFiles[0]))
                {
                    writer.WriteHeader(model, false);
                    writer.WriteRespondent(1, 0.5, false, aadUtils[0]);
                    writer.WriteRespondent(2, 0.5, false, aadUtils[1]);
                }
                File.WriteAllText(astrFiles[1], strCalib);
                string strResults = null;
                bool bOK = new CBCUtilityCalibrate().Calibrate(astrFiles[1], astrFiles[0], astrFiles[2], 0, 100, bGenerate, meter, ref strResults);

                List<double> lstFits = new List<double>();
                List<double[]> lstUtilities = new List<double[]>();
                int iAttributes = 0, iRespNum = 0, iDuration = 0;
                int[] aiLevels = null;
                AttributeCodingMethod[] aenumCodings = null;
                int[][] aaiInteractions = null;
                string[] astrLabels = null;
                // bNone starts as true, so the Assert.False below passes only if the reader clears
                // it.
                bool bNone = true;
                double dFit = 0;
                double[] adVariables = null, adUtilities = null;
                if (bOK)
                {
                    using (LegacyUtilityFileReader reader = LegacyUtilityFileReader.Open(astrFiles[2]))
                    {
                        reader.ReadHeader(ref iAttributes, ref aiLevels, ref aenumCodings, ref aaiInteractions, ref astrLabels, ref bNone);
                        Assert.Equal(aiOutLevels ?? new[] { 3, 2 }, aiLevels);
                        Assert.False(bNone);
                        // The output must list respondents in order, numbered from 1. The loop
                        // checks each number against the count read so far.
                        while (reader.ReadNextRespondent(ref iRespNum, ref dFit, ref iDuration, ref adVariables, ref adUtilities))
                        {
                            Assert.Equal(lstFits.Count + 1, iRespNum);
                            lstFits.Add(dFit);
                            lstUtilities.Add(adUtilities);
                        }
                    }
                }
                return (bOK, strResults, lstFits.ToArray(), lstUtilities.ToArray(), aaiInteractions);
            }
            finally
            {
                // File.Delete does not throw for a missing file, so the output file is removed
                // safely even when calibration failed before creating it.
                Array.ForEach(astrFiles, File.Delete);
            }
        }

        /// <summary>
        /// Records each progress call as a string so a test can compare the whole sequence.
        /// SetParameters keeps only the maximum.
        /// </summary>
        private class Meter : IProgressMeter
        {
            public List<string> Log = new List<string>();
            public void Begin() { Log.Add("Begin"); }
            public void SetParameters(int iMin, int iMax, int iStep) { Log.Add("Max " + iMax); }
            public void SetPosition(int iPosition, string strText) { Log.Add(strText); }
            public void IncrementPosition(string strText) { Log.Add(strText); }
            public void End() { Log.Add("End"); }
        }
    }
}
