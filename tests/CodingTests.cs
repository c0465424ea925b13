/*
 * Tests that turn CBC respondents into coded design matrices and choice vectors, write them to CSV
 * through DesignExport, and tally choices with BucketCounter. Every test builds respondents from
 * the same helpers. Respondent gives ID "7" and first demographic 1. Task gives three fixed
 * concepts plus an optional none concept at index 3. Code runs ToBuildResp with effects coding
 * against the shared Model. The expected rows and headers are traced by hand from those fixed
 * levels, so changing a helper's concepts or the model changes every expected number below.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    /// <summary>
    /// Coding choice tasks (job 11), design export (job 6) and choice counts (job 8).
    /// </summary>
    public class CodingTests
    {
        /// <summary>
        /// The export headers show what this model gives: attribute 1 has three levels and
        /// attribute 2 has two. Effects coding therefore yields the columns A1L1, A1L2 and A2L1,
        /// and a none column follows them when the none is coded.
        /// </summary>
        private static readonly AttributeModel Model = TestData.PartWorthModel(3, 2);

        private static CBCRespondent Respondent(params ChoiceTask[] tasks)
        {
            // The demographic value 1 is what lets this respondent pass Filter in the export test,
            // because IsQualified checks that the first demographic equals 1.
            return new CBCRespondent() { ID = "7", Demographics = new double[] { 1 }, Tasks = tasks };
        }

        // three concepts (levels 1-based) and a none concept last
        private static ChoiceTask Task(double[] adResponses, DualNoneResponse dual = DualNoneResponse.WouldChoose, bool bNone = true)
        {
            // Levels are 1-based, and the attribute-2 levels alternate so that every coded column
            // takes more than one value.
            var concepts = new List<double[]> { new double[] { 1, 1 }, new double[] { 2, 2 }, new double[] { 3, 1 } };
            if (bNone)
            {
                concepts.Add(new double[] { 0, 0 });
            }
            // The none index is 3 when the none concept was appended and -1 when there is none.
            return new ChoiceTask(concepts.ToArray(), adResponses, bNone ? 3 : -1, dual);
        }

        /// <summary>
        /// The task list is null here, and the tests that use this helper expect their single task
        /// to survive coding.
        /// </summary>
        private static BuildRespondent Code(ChoiceTask task, ChoiceTaskResponseType response, ChoiceTaskNoneOption none, BuildRespondentOptions options = BuildRespondentOptions.Reserved)
        {
            return Respondent(task).ToBuildResp(Model, null, response, none, VariableCodingMethod.Effects, options);
        }

        [Fact]
        public void CodesTaskWithNoneConcept()
        {
            // The response vector picks concept 2, at index 1, out of four including the none.
            BuildRespondent br = Code(Task(new double[] { 0, 1, 0, 0 }), ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.NoneIsConcept);
            var task = Assert.Single(br.Tasks);
            // effects coding: level 1 -> (1,0), level 2 -> (0,1), level 3 -> (-1,-1); the none column last
            Assert.Equal(new double[] { 1, 0, 1, 0 }, Row(task.X, 0));
            // Concept 2 has levels (2,2): attribute 1 level 2 codes as (0,1), attribute 2 level 2
            // codes as -1, and the none column is 0.
            Assert.Equal(new double[] { 0, 1, -1, 0 }, Row(task.X, 1));
            // Concept 3 has levels (3,1): the last level of attribute 1 codes as (-1,-1), and
            // attribute 2 level 1 codes as 1.
            Assert.Equal(new double[] { -1, -1, 1, 0 }, Row(task.X, 2));
            // The none concept's row is zero except in its own column.
            Assert.Equal(new double[] { 0, 0, 0, 1 }, Row(task.X, 3));
            Assert.Equal(new double[] { 0, 1, 0, 0 }, task.Y);
        }

        [Fact]
        public void CodesEachDualResponseAnswer()
        {
            // A task with no none concept and a dual-response answer of "would choose" stays one
            // task, but a fourth zero entry is added to Y for the none.
            var choose = Code(Task(new double[] { 1, 0, 0 }, DualNoneResponse.IWouldChoose, false), ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.NoneWithDualResponse);
            Assert.Equal(new double[] { 1, 0, 0, 0 }, Assert.Single(choose.Tasks).Y);

            // Choosing the none in the second question splits the task in two. The first part is
            // the forced choice among the three concepts. The second part adds a none row, and
            // that row is the chosen one.
            var notChoose = Code(Task(new double[] { 1, 0, 0 }, DualNoneResponse.IChoseNone, false), ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.NoneWithDualResponse);
            Assert.Equal(2, notChoose.Tasks.Length);
            Assert.Equal(new double[] { 1, 0, 0 }, notChoose.Tasks[0].Y);
            Assert.Equal(new double[] { 0, 0, 0, 1 }, notChoose.Tasks[1].Y);
            // Entry [3,3] is the none column of the added none row.
            Assert.Equal(1, notChoose.Tasks[1].X[3, 3]);

            // With no dual-response answer, no none row is added, so only the three concept rows
            // remain.
            var missing = Code(Task(new double[] { 0, 0, 1 }, DualNoneResponse.IDidNotAnswerDualResponseNone, false), ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.NoneWithDualResponse);
            Assert.Equal(3, Assert.Single(missing.Tasks).X.GetLength(0));
        }

        [Fact]
        public void CodesBestWorstWithBestOrWorstRemoved()
        {
            // Here 1 marks the best concept and -1 the worst, so concept 1 is best and concept 3
            // is worst.
            var task = Task(new double[] { 1, 0, -1 }, bNone: false);
            var both = Code(task, ChoiceTaskResponseType.BestAndWorst, ChoiceTaskNoneOption.NoneNotSet);
            Assert.Equal(2, both.Tasks.Length);
            Assert.Equal(new double[] { 1, 0, 0 }, both.Tasks[0].Y);
            Assert.Equal(new double[] { 0, 0, 1 }, both.Tasks[1].Y);
            // The worst task's rows are the negated design. Concept 3 codes as (-1,-1,1) in the
            // best task, so it becomes (1,1,-1) here.
            Assert.Equal(new double[] { 1, 1, -1 }, Row(both.Tasks[1].X, 2));

            var bestOnly = Code(task, ChoiceTaskResponseType.BestAndWorst, ChoiceTaskNoneOption.NoneNotSet, BuildRespondentOptions.RemoveWorstResponses);
            Assert.Equal(new double[] { 1, 0, 0 }, Assert.Single(bestOnly.Tasks).Y);
            // When only the best task is kept, concept 1 keeps its plain coding (1,0,1).
            Assert.Equal(new double[] { 1, 0, 1 }, Row(bestOnly.Tasks[0].X, 0));

            var worstOnly = Code(task, ChoiceTaskResponseType.BestAndWorst, ChoiceTaskNoneOption.NoneNotSet, BuildRespondentOptions.RemoveBestResponses);
            Assert.Equal(new double[] { 0, 0, 1 }, Assert.Single(worstOnly.Tasks).Y);
            // When only the worst task is kept, concept 1's row is negated to (-1,0,-1).
            Assert.Equal(new double[] { -1, 0, -1 }, Row(worstOnly.Tasks[0].X, 0));

            // A best-worst task with no best pick produces only the worst task.
            var noBest = Code(Task(new double[] { 0, 0, -1 }, bNone: false), ChoiceTaskResponseType.BestAndWorst, ChoiceTaskNoneOption.NoneNotSet);
            Assert.Equal(new double[] { 0, 0, 1 }, Assert.Single(noBest.Tasks).Y);
            Assert.Equal(new double[] { -1, 0, -1 }, Row(noBest.Tasks[0].X, 0));
        }

        [Fact]
        public void RemovesNoneAndFilteredTasks()
        {
            // The first task picks the none and the second picks concept 2.
            var resp = Respondent(Task(new double[] { 0, 0, 0, 1 }), Task(new double[] { 0, 1, 0, 0 }));
            // TaskList(1) admits only index 1, and RemoveNoneOption drops the none concept.
            var br = resp.ToBuildResp(Model, new TaskList(1), ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.NoneIsConcept, VariableCodingMethod.Effects, BuildRespondentOptions.RemoveNoneOption);
            var task = Assert.Single(br.Tasks);
            // The surviving task is the one that picked concept 2. With the none row and column
            // gone, it has a three-entry Y and three coded columns.
            Assert.Equal(new double[] { 0, 1, 0 }, task.Y);
            Assert.Equal(3, task.X.GetLength(1));
        }

        [Fact]
        public void RejectsALevelOutsideTheAttribute()
        {
            // Level 4 of attribute 1 lies outside its three levels, and no none index is given.
            var task = new ChoiceTask(new[] { new double[] { 1, 1 }, new double[] { 4, 2 } }, new double[] { 1, 0 });
            // The failure arrives as a plain System.Exception, not a derived type.
            var exc = Assert.Throws<System.Exception>(() => Code(task, ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.NoneNotSet));
            Assert.Contains("There may be an invalid level or value in the data.", exc.Message);
        }

        [Fact]
        public void ExportsDesignHonouringFilters()
        {
            string strFile = TestData.TempFile(".csv");
            try
            {
                // Filter is enabled and admits only a first demographic of 1, so respondent 8
                // below is refused.
                using (DesignExport export = DesignExport.Create(strFile, Model, null, ChoiceTaskNoneOption.NoneIsConcept, BuildRespondentOptions.Reserved,
                    VariableCodingMethod.Effects, ChoiceTaskResponseType.SingleChoice, 1.0, new Filter(), CultureInfo.InvariantCulture))
                {
                    string strResults = string.Empty;
                    Assert.True(export.AddRespondent(Respondent(Task(new double[] { 0, 1, 0, 0 })), ref strResults));
                    var excluded = new CBCRespondent() { ID = "8", Demographics = new double[] { 0 }, Tasks = new[] { Task(new double[] { 1, 0, 0, 0 }) } };
                    // AddRespondent returns false and puts the reason into strResults, replacing
                    // the earlier text.
                    Assert.False(export.AddRespondent(excluded, ref strResults));
                    Assert.Equal("**Respondent '8' was excluded by the respondent filters.", strResults);
                    var noTasks = new CBCRespondent() { ID = "9", Demographics = new double[] { 1 }, Tasks = new ChoiceTask[0] };
                    // A respondent with an empty task array is rejected too.
                    Assert.False(export.AddRespondent(noTasks, ref strResults));
                    Assert.Contains("no eligible tasks", strResults);
                }
                string[] astrLines = File.ReadAllLines(strFile);
                // There are five lines: the header plus respondent 7's four concept rows. Neither
                // refused respondent adds a row.
                Assert.Equal(5, astrLines.Length);
                // Only the header is quoted. The columns are Respondent, Task, Concept, the
                // effects columns, NONE and the choice Y.
                Assert.Equal("\"Respondent\",\"Task\",\"Concept\",\"A1L1\",\"A1L2\",\"A2L1\",\"NONE\",\"Y\"", astrLines[0]);
                // Task and concept numbers are 1-based. Concept 3 codes as (-1,-1,1) and was not
                // chosen.
                Assert.Equal("7,1,3,-1,-1,1,0,0", astrLines[3]);
                // The fourth concept row is the none: only NONE is 1.
                Assert.Equal("7,1,4,0,0,0,1,0", astrLines[4]);
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void ExportsNumbersInTheGivenLocale()
        {
            string strFile = TestData.TempFile(".csv");
            CultureInfo current = System.Threading.Thread.CurrentThread.CurrentCulture;
            // This is a copy of the invariant culture with a comma decimal separator, put on the
            // thread to show that the export formats numbers with the culture passed to Create.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = comma;
                using (DesignExport export = DesignExport.Create(strFile, Model, null, ChoiceTaskNoneOption.NoneIsConcept, BuildRespondentOptions.Reserved,
                    VariableCodingMethod.Effects, ChoiceTaskResponseType.SingleChoice, 1.0, null, CultureInfo.InvariantCulture))
                {
                    string strResults = string.Empty;
                    // Concepts 2 and 3 each get 2 out of a total of 4, so each Y becomes 2/4 =
                    // 0.5.
                    Assert.True(export.AddRespondent(Respondent(Task(new double[] { 0, 2, 2, 0 })), ref strResults));
                }
                // Row 2 is concept 2. Its Y is written "0.5" despite the comma culture on the
                // thread.
                Assert.Equal("7,1,2,0,1,-1,0,0.5", File.ReadAllLines(strFile)[2]);
            }
            finally
            {
                // The thread culture is restored even when an assertion fails, so later tests keep
                // their culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = current;
                File.Delete(strFile);
            }
        }

        [Fact]
        public void ExportNeverDisposedKeepsEveryRow()
        {
            string strFile = TestData.TempFile(".csv");
            try
            {
                // made on a thread of its own, so that no stack keeps the export alive
                var thread = new System.Threading.Thread(() =>
                {
                    // The export is never disposed or closed, so the rows can reach the file only
                    // when the object is finalized.
                    DesignExport export = DesignExport.Create(strFile, Model, null, ChoiceTaskNoneOption.NoneIsConcept, BuildRespondentOptions.Reserved,
                        VariableCodingMethod.Effects, ChoiceTaskResponseType.SingleChoice, 1.0, null, CultureInfo.InvariantCulture);
                    string strResults = string.Empty;
                    export.AddRespondent(Respondent(Task(new double[] { 0, 1, 0, 0 })), ref strResults);
                });
                thread.Start();
                thread.Join();
                // Two rounds of collecting and waiting for finalizers give the finalizer time to
                // run before the file is read.
                for (int i = 0; i < 2; i++)
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                }
                // All five lines are present: the header and four concept rows.
                Assert.Equal(5, File.ReadAllLines(strFile).Length);
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void ExportsFullDummyDesignWithOneColumnPerLevel()
        {
            string strFile = TestData.TempFile(".csv");
            try
            {
                using (DesignExport export = DesignExport.Create(strFile, Model, null, ChoiceTaskNoneOption.NoneIsConcept, BuildRespondentOptions.Reserved,
                    VariableCodingMethod.DummyFull, ChoiceTaskResponseType.SingleChoice, 1.0, null, CultureInfo.InvariantCulture))
                {
                    string strResults = string.Empty;
                    Assert.True(export.AddRespondent(Respondent(Task(new double[] { 0, 1, 0, 0 })), ref strResults));
                }
                string[] astrLines = File.ReadAllLines(strFile);
                // Full dummy coding has one column per level: three for attribute 1 and two for
                // attribute 2.
                Assert.Equal("\"Respondent\",\"Task\",\"Concept\",\"A1L1\",\"A1L2\",\"A1L3\",\"A2L1\",\"A2L2\",\"NONE\",\"Y\"", astrLines[0]);
                // Concept 3 has levels (3,1), so A1L3 and A2L1 are 1.
                Assert.Equal("7,1,3,0,0,1,1,0,0,0", astrLines[3]);
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void CountsSingleChoicesWithNoneConcept()
        {
            var counter = BucketCounter.Create(ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.ConceptMemberWithNone, null);
            // The three tasks pick concept 2, then the none, then a 2/2 tie between concepts 2 and
            // 3.
            counter.Tally(Respondent(Task(new double[] { 0, 1, 0, 0 }), Task(new double[] { 0, 0, 0, 1 }), Task(new double[] { 0, 2, 2, 0 })));
            // Index 0 counts the none, and indexes 1 to 3 count concepts 1 to 3. The tie splits
            // 0.5 and 0.5, so concept 2 gets 1 + 0.5 = 1.5.
            Assert.Equal(new double[] { 1, 0, 1.5, 0.5 }, counter.ConceptChosen);
            // The percentage is a share of the three tasks: 1.0 / 3 = 33.33%.
            Assert.Contains("     NONE      1.0   33.33%", counter.Report);

            var grid = new ReportGridData();
            counter.ReportToGrid(grid);
            // The grid prints tab-separated values with five decimals: 1.5 / 3 = 50%.
            Assert.Contains("2\t1.50000\t50.00000", grid.ToString());
            Assert.Contains("NONE\t1.00000\t33.33333", grid.ToString());

            // a task without its none concept counts its concepts all the same
            var noNone = BucketCounter.Create(ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.ConceptMemberWithNone, null);
            noNone.Tally(Respondent(Task(new double[] { 0, 0, 1 }, bNone: false)));
            // Concept 3 is counted at index 3, and the none slot stays 0.
            Assert.Equal(new double[] { 0, 0, 0, 1 }, noNone.ConceptChosen);

            // best/worst: the none first in one task, absent in the other; concepts counted in order, the none skipped
            var bw = BucketCounter.Create(ChoiceTaskResponseType.BestWorst, ChoiceTaskNoneOption.ConceptMemberWithNone, null);
            // The none is at index 0 here. Concept {1,1} is the worst and concept {3,1} is the
            // best.
            var noneFirst = new ChoiceTask(new[] { new double[] { 0, 0 }, new double[] { 1, 1 }, new double[] { 2, 2 }, new double[] { 3, 1 } }, new double[] { 0, -1, 0, 1 }, 0);
            bw.Tally(Respondent(noneFirst, Task(new double[] { -1, 0, 1 }, bNone: false)));
            // In both tasks the best is the third real concept, so its count is 2 at index 3. The
            // none does not shift positions.
            Assert.Equal(new double[] { 0, 0, 0, 2 }, bw.ConceptChosenBest);
            // In both tasks the worst is the first real concept, so index 1 gets 2.
            Assert.Equal(new double[] { 0, 2, 0, 0 }, bw.ConceptChosenWorst);
        }

        [Fact]
        public void CountsWithoutNoneAndBestWorst()
        {
            var plain = BucketCounter.Create(ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.NotPresent, null);
            plain.Tally(Respondent(Task(new double[] { 0, 0, 1 }, bNone: false)));
            // Without a none, index 0 is an unused slot.
            Assert.Equal(new double[] { 0, 0, 0, 1 }, plain.ConceptChosen);
            Assert.DoesNotContain("NONE", plain.Report);

            var bw = BucketCounter.Create(ChoiceTaskResponseType.BestWorst, ChoiceTaskNoneOption.NotPresent, null);
            // Task 1 has concept 1 best and concept 3 worst. Task 2 has concept 2 best and concept
            // 1 worst.
            bw.Tally(Respondent(Task(new double[] { 1, 0, -1 }, bNone: false), Task(new double[] { -1, 1, 0 }, bNone: false)));
            Assert.Equal(new double[] { 0, 1, 1, 0 }, bw.ConceptChosenBest);
            Assert.Equal(new double[] { 0, 1, 0, 1 }, bw.ConceptChosenWorst);
            // Concept 1's row shows 1.0 best and 1.0 worst, each 50% of the two tasks.
            Assert.Contains("        1      1.0   50.00%      1.0   50.00%", bw.Report);

            // the none concept dropped before tallying: a task where the none was chosen counts for no concept
            var noNone = BucketCounter.Create(ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.ConceptMemberWithNone, null, BuildRespondentOptions.RemoveNoneOption);
            noNone.Tally(Respondent(Task(new double[] { 0, 0, 1, 0 }), Task(new double[] { 0, 0, 0, 1 })));
            // Only the concept-3 pick in the first task is counted. The none pick in the second
            // task lands in no slot, not even index 0.
            Assert.Equal(new double[] { 0, 0, 0, 1 }, noNone.ConceptChosen);

            // only the worst picks kept: reported under "Worst"
            var worst = BucketCounter.Create(ChoiceTaskResponseType.BestWorst, ChoiceTaskNoneOption.NotPresent, null, BuildRespondentOptions.RemoveBestResponses);
            worst.Tally(Respondent(Task(new double[] { 1, 0, -1 }, bNone: false)));
            // Concept 3 shows 0 best and 1.0 worst, which is 100% of the one task.
            Assert.Contains("        3      0.0    0.00%      1.0  100.00%", worst.Report);
        }

        [Fact]
        public void CountsDualResponseAnswers()
        {
            var counter = BucketCounter.Create(ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.TwoResponse, null);
            // In all three tasks the dual-response answer sits beside a single pick: concept 1
            // with "would choose", concept 1 with "would not", and concept 3 with no answer.
            counter.Tally(Respondent(Task(new double[] { 1, 0, 0 }, DualNoneResponse.WouldChoose, false),
                Task(new double[] { 1, 0, 0 }, DualNoneResponse.WouldNotChoose, false),
                Task(new double[] { 0, 0, 1 }, DualNoneResponse.Missing, false)));
            Assert.Equal(new[] { 1, 0, 0 }, counter.DualResponseWouldChoose);
            Assert.Equal(new[] { 1, 0, 0 }, counter.DualResponseWouldNotChoose);
            Assert.Equal(new[] { 0, 0, 1 }, counter.DualResponseMissing);
            // These arrays are indexed by concept from 0, with no none slot. The total sums the
            // three answer kinds, so concept 1 has 1 + 1 = 2.
            Assert.Equal(new[] { 2, 0, 1 }, counter.DualResponseTotal);
            // Concept 1's report row reads 1 would choose, 1 would not, 0 missing and a total of
            // 2.
            Assert.Contains("       1               1               1               0               2", counter.Report);
        }

        private static double[] Row(double[,] aadX, int iRow)
        {
            // Copies one row of the coded matrix so it can be compared as an array.
            return Enumerable.Range(0, aadX.GetLength(1)).Select(c => aadX[iRow, c]).ToArray();
        }

        /// <summary>
        /// A task list that includes only the task whose index equals the one given.
        /// </summary>
        private class TaskList : IChoiceTaskListInfo
        {
            private readonly int iTask;
            public TaskList(int iTask) { this.iTask = iTask; }
            public bool GetIncludeTask(int i) { return i == iTask; }
        }

        /// <summary>
        /// A respondent filter that is always enabled and qualifies only a first demographic of
        /// exactly 1.
        /// </summary>
        private class Filter : IRespondentFilterInfo
        {
            public bool Enabled { get { return true; } }
            public bool IsQualified(double[] adDemographics) { return adDemographics[0] == 1; }
        }
    }
}
