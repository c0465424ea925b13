/*
 * Checks TieDraws end to end: each test builds an attribute model and in-memory utility draws,
 * calls Run to write the two output files to temporary paths, then reads their lines back. It also
 * checks the summary text TieDraws fills in through its ref argument. Expected numbers follow one
 * pattern: a draw that breaks a constraint has the two values set to their mean plus and minus
 * 0.0001, or the one value set to zero. The averages over a respondent's draws are then compared
 * to nine decimals.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    public class TieDrawsTests
    {
        /// <summary>
        /// Serves utilities from a jagged array indexed respondent, draw, utility; every respondent
        /// is assumed to have as many draws, and every draw as many utilities, as the first one.
        /// </summary>
        private class Draws : IUtilityDraws
        {
            public double[][][] aaadUtils;
            /// <summary>
            /// Both counts read element zero, so an empty array, or one with no draws for
            /// respondent zero, throws instead of reporting zero.
            /// </summary>
            public int DrawCount { get { return aaadUtils[0].Length; } }
            public int UtilityCount { get { return aaadUtils[0][0].Length; } }
            public int RespondentCount { get { return aaadUtils.Length; } }
            public UtilityRecord GetDraw(int iRespondent, int iDraw)
            {
                // Respondent IDs start at 101 and every fit is 0.5, which is why the tests expect
                // those values at the head of each output row.
                return new UtilityRecord() { ID = (101 + iRespondent).ToString(), UtilityFit = 0.5, Utilities = aaadUtils[iRespondent][iDraw] };
            }
        }

        /// <summary>
        /// Reports nothing and only answers CheckForCancel with the flag set at construction, so a
        /// run with bCancel true is canceled at the first check.
        /// </summary>
        private class Progress : ITieDrawsProgress
        {
            public bool bCancel;
            public void ShowProgress() { }
            public void AddMessage(string message, double progress) { }
            public bool CheckForCancel() { return bCancel; }
            public void HideProgress() { }
        }

        // Runs TieDraws; returns the legacy and CSV files' lines (null when it failed) and the results text.
        private static string[][] Run(AttributeModel model, bool bNone, double[][][] aaadUtils, Constraint[] constraints, out string strResults, bool bCancel = false)
        {
            // Each call gets its own pair of files, and the finally block removes them even when
            // TieDraws fails or an assertion throws.
            string strHbu = TestData.TempFile(".hbu"), strCsv = TestData.TempFile(".csv");
            try
            {
                // Run assigns the out parameter here so it can be passed on by ref.
                strResults = null;
                bool bOk = TieDraws.Run(model, bNone, new Draws() { aaadUtils = aaadUtils }, new ConstraintInfo(constraints), strHbu, strCsv,
                    CultureInfo.InvariantCulture, new Progress() { bCancel = bCancel }, ref strResults);
                // Both files are read before the finally block deletes them; a failed run never
                // reads them.
                return bOk ? new[] { File.ReadAllLines(strHbu), File.ReadAllLines(strCsv) } : null;
            }
            finally
            {
                File.Delete(strHbu);
                File.Delete(strCsv);
            }
        }

        /// <summary>
        /// Appends iLinears numeric attributes named Lin1, Lin2 and so on, each with three levels
        /// valued 10, 20 and 30, after any part-worth attribute.
        /// </summary>
        private static AttributeModel Model(int iPartWorthLevels, int iLinears)
        {
            AttributeModel model = iPartWorthLevels > 0 ? TestData.PartWorthModel(iPartWorthLevels) : new AttributeModel();
            for (int i = 0; i < iLinears; i++)
            {
                int iAtt = model.AttributeCount;
                model.AddAttribute("Lin" + (i + 1), VariableDataType.Attribute, AttributeCodingMethod.Numeric, AttributeRankOrder.None);
                for (int j = 1; j <= 3; j++)
                {
                    model.AddAttributeLevel(iAtt, "L" + j, j * 10);
                }
            }
            return model;
        }

        /// <summary>
        /// Splits on the given separator, drops the first iSkip fields and parses the rest with the
        /// invariant culture. Quoted or empty fields would make double.Parse throw.
        /// </summary>
        private static double[] Numbers(string strLine, char cSeparator, int iSkip)
        {
            return strLine.Split(cSeparator).Skip(iSkip).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void RunWritesAveragedConstrainedDraws()
        {
            // part-worth 3 levels, a linear attribute, the none; level 1 >= level 2; 3 of the 4 draws violate it
            double[][][] aaadUtils = new[]
            {
                new[] { new[] { 1.0, 2, -3, 0.5, 0.2 }, new[] { 2.0, 1, -3, 0.7, 0.4 } },
                new[] { new[] { 0.0, 1, -1, -1, 1 }, new[] { 0.0, 3, -3, -2, 2 } }
            };
            string strResults;
            string[][] aastrFiles = Run(Model(3, 1), true, aaadUtils, new[] { new LevelConstraint(1, 1, 2) }, out strResults);

            Assert.NotNull(aastrFiles);
            // Respondent 101's first draw has 1 < 2, so it becomes 1.5001 and 1.4999 and is
            // averaged with the untouched 2 and 1. Both of respondent 102's draws break the rule:
            // 0 and 1 tie at 0.5, 0 and 3 tie at 1.5.
            double[][] aadExpected = new[]
            {
                new[] { (1.5001 + 2) / 2, (1.4999 + 1) / 2, -3, 0.6, 0.3 },
                new[] { (0.5001 + 1.5001) / 2, (0.4999 + 1.4999) / 2, -2, -1.5, 1.5 }
            };
            string[] astrHbu = aastrFiles[0], astrCsv = aastrFiles[1];
            Assert.Equal(8, astrHbu.Length);
            Assert.Equal(new[] { "2", "3 3", "1", "A1L1\tA1L2\tA1L3\tLin1\tNONE" }, new[] { astrHbu[0], astrHbu[1], astrHbu[4], astrHbu[5] });
            Assert.Equal("\"Respondent\",\"Fit Statistic (RLH)\",\"A1L1\",\"A1L2\",\"A1L3\",\"Lin1\",\"NONE\"", astrCsv[0]);
            Assert.Equal(3, astrCsv.Length);
            for (int r = 0; r < 2; r++)
            {
                double[] adHbu = Numbers(astrHbu[6 + r], ' ', 0), adCsv = Numbers(astrCsv[1 + r], ',', 0);
                // Legacy rows begin with the ID, the fit and two zero fields, so their utilities
                // start at index 4; CSV rows start theirs at index 2.
                Assert.Equal(new[] { 101.0 + r, 0.5, 0, 0 }, adHbu.Take(4));
                Assert.Equal(new[] { 101.0 + r, 0.5 }, adCsv.Take(2));
                for (int i = 0; i < 5; i++)
                {
                    Assert.Equal(aadExpected[r][i], adHbu[4 + i], 9);
                    Assert.Equal(aadExpected[r][i], adCsv[2 + i], 9);
                }
                // The averaged draws must still keep level 1 at or above level 2.
                Assert.True(adHbu[4] >= adHbu[5]);
            }
            Assert.Contains("There were 2 respondents processed.", strResults);
            // Three of the four draws were tied, so the constraint line reports 75.0 percent.
            Assert.Contains("\n1, 1 > 2\t\t      75.0", strResults);
        }

        [Fact]
        public void RunRulesAndErrors()
        {
            string strResults;

            // a draw source whose utility count does not match the model
            Assert.Null(Run(Model(3, 1), true, new[] { new[] { new[] { 1.0, 2, 3, 4 } } }, new Constraint[0], out strResults));
            // Three part-worth levels, the linear attribute and the none make 5 expected utilities
            // against the 4 supplied.
            Assert.StartsWith("The draw file contains 4 utilities, but the attribute settings would result in 5 expected", strResults);

            // linear-zero: LessThanEqual keeps the utility >= 0, GreaterThan keeps it <= 0
            double[][][] aaadLinear = new[] { new[] { new[] { -1.0 }, new[] { 0.5 } } };
            string[][] aastrFiles = Run(Model(0, 1), false, aaadLinear, new[] { new LinearZeroConstraint(1, ConstraintComparator.LessThanEqual) }, out strResults);
            // The draw -1 breaks the rule and is set to 0, so the average is (0 + 0.5) / 2 = 0.25.
            Assert.Equal(0.25, Numbers(aastrFiles[0][6], ' ', 4)[0], 9);
            Assert.Contains("\n1 > zero\t\t      50.0", strResults);
            aastrFiles = Run(Model(0, 1), false, aaadLinear, new[] { new LinearZeroConstraint(1, ConstraintComparator.GreaterThan) }, out strResults);
            // This time 0.5 is set to 0, so the average is (-1 + 0) / 2 = -0.5.
            Assert.Equal(-0.5, Numbers(aastrFiles[0][6], ' ', 4)[0], 9);
            Assert.Contains("\n1 < zero\t\t      50.0", strResults);

            // two linears: the violation is counted and tied, whether or not the two attributes also interact
            Constraint[] twoLinears = new[] { new TwoLinearsConstraint(1, ConstraintComparator.GreaterThanEqual, 2) };
            aastrFiles = Run(Model(0, 2), false, new[] { new[] { new[] { 1.0, 2 }, new[] { 3.0, 1 } } }, twoLinears, out strResults);
            // The draw (1, 2) is tied at 1.5001 and 1.4999 and averaged with (3, 1), giving
            // 2.25005 and 1.24995.
            Assert.Equal(new[] { 2.25005, 1.24995 }, Numbers(aastrFiles[0][6], ' ', 4).Select(d => System.Math.Round(d, 9)));
            Assert.Contains("\n1 > 2\t\t      50.0", strResults);
            AttributeModel model = Model(0, 2);
            model.AddInteraction(0, 1);
            aastrFiles = Run(model, false, new[] { new[] { new[] { 1.0, 2, 0.3 }, new[] { 3.0, 1, 0.3 } } }, twoLinears, out strResults);
            // The interaction utility 0.3 passes through unchanged.
            Assert.Equal(new[] { 2.25005, 1.24995, 0.3 }, Numbers(aastrFiles[0][6], ' ', 4).Select(d => System.Math.Round(d, 9)));

            // a level constraint on an attribute that interacts, after another interaction: ties the pair sums
            // [[1.1, 1.2], [-0.7, -0.6]] of attributes 3 x 4 column by column, then splits them into mains and interaction
            model = TestData.PartWorthModel(2, 2, 2, 2);
            model.AddInteraction(0, 1);
            model.AddInteraction(2, 3);
            double[] adDraw = { 0, 0, 0, 0, 1, -1, 0, 0, 0.5, 0, 0, 0, 0.1, 0.2, 0.3, 0.4 };
            aastrFiles = Run(model, false, new[] { new[] { adDraw } }, new[] { new LevelConstraint(3, 2, 1) }, out strResults);
            // Tying each column gives cells [[0.1999, 0.2999], [0.2001, 0.3001]]. Their row means
            // 0.2499 and 0.2501 and column means 0.2 and 0.3 become the mains, and each cell minus
            // its two means is -0.25. The first interaction's values stay as they were.
            Assert.Equal(new[] { 0, 0, 0, 0, 0.2499, 0.2501, 0.2, 0.3, 0.5, 0, 0, 0, -0.25, -0.25, -0.25, -0.25 },
                Numbers(aastrFiles[0][6], ' ', 4).Select(d => System.Math.Round(d, 9)));
            // the same, transposed: the constraint is on the second attribute of the pair, whose levels are swapped with it
            double[] adTransposed = { 0, 0, 0, 0, 0, 0, 1, -1, 0.5, 0, 0, 0, 0.1, 0.3, 0.2, 0.4 };
            aastrFiles = Run(model, false, new[] { new[] { adTransposed } }, new[] { new LevelConstraint(4, 2, 1) }, out strResults);
            // Here attribute 3 gets the column means and attribute 4 the row means.
            Assert.Equal(new[] { 0, 0, 0, 0, 0.2, 0.3, 0.2499, 0.2501, 0.5, 0, 0, 0, -0.25, -0.25, -0.25, -0.25 },
                Numbers(aastrFiles[0][6], ' ', 4).Select(d => System.Math.Round(d, 9)));

            // a level constraint on a linear attribute is neither enforced nor counted
            aastrFiles = Run(Model(0, 1), false, aaadLinear, new[] { new LevelConstraint(1, 1, 2) }, out strResults);
            // The average of -1 and 0.5 is unchanged, and the constraint line reports 0.0 percent.
            Assert.Equal(-0.25, Numbers(aastrFiles[0][6], ' ', 4)[0], 9);
            Assert.Contains("\n1, 1 > 2\t\t       0.0", strResults);

            // cancel through the progress: the results keep their "**Canceled"
            Assert.Null(Run(Model(3, 1), true, new[] { new[] { new[] { 1.0, 2, 3, 4, 5 } } }, new Constraint[0], out strResults, true));
            // A canceled run reports failure, so Run returns null and reads neither file.
            Assert.EndsWith("\n**Canceled", strResults);
        }
    }
}
