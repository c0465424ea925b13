/*
 * Accumulates per-concept choice counts across respondents and renders them as a text table or
 * into a report grid. Create fixes the response type, none handling, optional task filter and
 * build options. Tally is then called once per respondent, and for each included task picks one of
 * three tally paths by the none option; in each of those paths, best-worst tasks are handed to
 * TallyBestWorst. The counts live in growable lists that the tally and report members share, so
 * Report, ReportToGrid and the array properties reflect everything tallied so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRASATEC.Data.CBC;
using BRASATEC.Data.SO;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Counts number of Best and Worst responses per choicetask, with some options to vary the return type.
    /// </summary>
    public class BucketCounter
    {
        /// <summary>
        /// Settings fixed by Create; NoneOption is already NotPresent here whenever BuildOptions
        /// contains RemoveNoneOption.
        /// </summary>
        private ChoiceTaskResponseType ResponseType;
        private ChoiceTaskNoneOption NoneOption;
        private IChoiceTaskListInfo TaskFilterInfo;
        private BuildRespondentOptions BuildOptions;

        /// <summary>
        /// Fractional choice shares for tasks that are not best-worst. Slot 0 holds the none
        /// concept and slot k holds concept k, so four regular concepts make the list reach length
        /// 5.
        /// </summary>
        private List<double> lstConceptChosen = new List<double>();
        /// <summary>
        /// Best and worst counts per concept for best-worst tasks, using the same layout with slot
        /// 0 for none; each task adds at most one to each list.
        /// </summary>
        private List<double> lstConceptChosenBest = new List<double>();
        private List<double> lstConceptChosenWorst = new List<double>();
        /// <summary>
        /// Dual-response counts indexed from zero by concept position; the three lists are always
        /// extended together, so they keep equal length.
        /// </summary>
        private List<int> lstDualResponseWouldChoose = new List<int>();
        private List<int> lstDualResponseWouldNotChoose = new List<int>();
        private List<int> lstDualResponseMissing = new List<int>();

        /// <summary>
        /// Each property returns a new array from ToArray, so callers cannot alter the running
        /// tallies.
        /// </summary>
        public double[] ConceptChosen { get { return lstConceptChosen.ToArray(); } }
        public double[] ConceptChosenBest { get { return lstConceptChosenBest.ToArray(); } }
        public double[] ConceptChosenWorst { get { return lstConceptChosenWorst.ToArray(); } }
        public int[] DualResponseWouldChoose { get { return lstDualResponseWouldChoose.ToArray(); } }
        public int[] DualResponseWouldNotChoose { get { return lstDualResponseWouldNotChoose.ToArray(); } }
        public int[] DualResponseMissing { get { return lstDualResponseMissing.ToArray(); } }
        /// <summary>
        /// Per-concept sum of the three dual-response buckets, e.g. 3 would choose, 1 would not and
        /// 0 missing give 4; it relies on the three lists sharing one length.
        /// </summary>
        public int[] DualResponseTotal
        {
            get
            {
                int[] ret = new int[lstDualResponseWouldChoose.Count];
                for (int i = 0; i < ret.Length; i++)
                {
                    ret[i] = lstDualResponseWouldChoose[i] + lstDualResponseWouldNotChoose[i] + lstDualResponseMissing[i];
                }
                return ret;
            }
        }

        /// <summary>
        /// Private so that instances come only from Create, which applies the none-option override.
        /// </summary>
        private BucketCounter() { }

        /// <summary>
        /// Builds a counter. When options contain RemoveNoneOption, the none option is forced to
        /// NotPresent, so the tasks Tally strips of their none concept go through the plain tally
        /// path rather than the none-member or dual-response paths.
        /// </summary>
        public static BucketCounter Create(ChoiceTaskResponseType response, ChoiceTaskNoneOption none, IChoiceTaskListInfo taskfilters, BuildRespondentOptions options = BuildRespondentOptions.Reserved)
        {
            if ((options & BuildRespondentOptions.RemoveNoneOption) == BuildRespondentOptions.RemoveNoneOption)
            {
                none = ChoiceTaskNoneOption.NotPresent;
            }
            BucketCounter cnt = new BucketCounter() { ResponseType = response, NoneOption = none, TaskFilterInfo = taskfilters, BuildOptions = options };
            return cnt;
        }

        /// <summary>
        /// Adds one respondent's tasks; a null filter includes every task, otherwise GetIncludeTask
        /// decides by task index. Each included task may be replaced by copies without the none
        /// concept, without worst responses or without best responses, in that order, and the copy
        /// is what gets tallied. The worst and best removals apply only to best-worst response
        /// types. A none option outside the three handled values tallies nothing.
        /// </summary>
        public void Tally(CBCRespondent resp)
        {
            for (int i = 0; i < resp.TaskCount; i++)
            {
                if (TaskFilterInfo == null || TaskFilterInfo.GetIncludeTask(i))
                {
                    // this might create a new choicetask
                    ChoiceTask task = resp.Tasks[i];
                    if ((BuildOptions & BuildRespondentOptions.RemoveNoneOption) == BuildRespondentOptions.RemoveNoneOption) task = task.CopyWithoutNone();
                    if (ResponseType == ChoiceTaskResponseType.BestWorst && (BuildOptions & BuildRespondentOptions.RemoveWorstResponses) == BuildRespondentOptions.RemoveWorstResponses) task = task.CopyWithoutWorst();
                    if (ResponseType == ChoiceTaskResponseType.BestWorst && (BuildOptions & BuildRespondentOptions.RemoveBestResponses) == BuildRespondentOptions.RemoveBestResponses) task = task.CopyWithoutBest();
                    switch (NoneOption)
                    {
                        case ChoiceTaskNoneOption.NotPresent:
                            TallyNoNone(task);
                            break;

                        case ChoiceTaskNoneOption.ConceptMemberWithNone:
                            TallyNone(task);
                            break;

                        case ChoiceTaskNoneOption.TwoResponse:
                            TallyDualResponse(task);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fixed-width text table in one of three layouts. Dual-response buckets are shown
        /// when the none option is TwoResponse, best and worst counts with percentages for
        /// best-worst responses, and a single count and percent column otherwise.
        /// </summary>
        public string Report
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (NoneOption == ChoiceTaskNoneOption.TwoResponse && (BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption)
                {
                    sb.AppendLine("Total number of dual response choices in each response category:\n" +
                                   "Concept      'Would Choose' 'Would Not Choose'       'Missing'           Total");
                    sb.AppendLine("------------------------------------------------------------------------");
                    // Concepts are numbered from 1 in the output, although the dual lists are
                    // indexed from 0.
                    for (int i = 0; i < DualResponseTotal.Length; i++)
                    {
                        int n1 = lstDualResponseWouldChoose[i];
                        int n2 = lstDualResponseWouldNotChoose[i];
                        int n3 = lstDualResponseMissing[i];
                        sb.AppendLine("{0,8} {1,15} {2,15} {3,15} {4,15}", i + 1, n1, n2, n3, DualResponseTotal[i]);
                    }
                }
                else if (ResponseType == ChoiceTaskResponseType.BestWorst)
                {
                    // Adding double.Epsilon keeps an empty tally from dividing by zero: a zero sum
                    // gives 0 / Epsilon = 0 percent instead of NaN, and a sum of one or more
                    // tallies is too large for Epsilon to change it.
                    double totalbest = double.Epsilon + lstConceptChosenBest.Sum();
                    double totalworst = double.Epsilon + lstConceptChosenWorst.Sum();
                    sb.AppendLine("Total number of choices in each response category:");
                    sb.AppendLine("Concept     Number  Percent   Number  Percent");
                    sb.AppendLine("                 Best             Worst");
                    sb.AppendLine("-----------------------------------------------------");
                    // With best responses removed, the best columns are written as zeros and the
                    // values held in lstConceptChosenBest fill the worst columns.
                    if ((BuildOptions & BuildRespondentOptions.RemoveBestResponses) == BuildRespondentOptions.RemoveBestResponses)
                    {
                        // Rows start at index 1 because slot 0 is reserved for the none concept,
                        // which is printed last as its own NONE row.
                        for (int i = 1; i < lstConceptChosenBest.Count; i++)
                        {
                            sb.AppendLine("{0,9}{1,9:F1}{2,8:F2}%{3,9:F1}{4,8:F2}%", i, 0.0, 0.0, lstConceptChosenBest[i], lstConceptChosenBest[i] / totalbest * 100.0);
                        }
                        // The NONE row appears only when none is counted as a concept member.
                        if ((BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption && NoneOption == ChoiceTaskNoneOption.ConceptMemberWithNone)
                        {
                            sb.AppendLine("     NONE{0,9:F1}{1,8:F2}%{2,9:F1}{3,8:F2}%", 0.0, 0.0, lstConceptChosenBest[0], lstConceptChosenBest[0] / totalbest * 100.0);
                        }
                    }
                    else
                    {
                        for (int i = 1; i < lstConceptChosenBest.Count; i++)
                        {
                            sb.AppendLine("{0,9}{1,9:F1}{2,8:F2}%{3,9:F1}{4,8:F2}%", i, lstConceptChosenBest[i], lstConceptChosenBest[i] / totalbest * 100.0, lstConceptChosenWorst[i], lstConceptChosenWorst[i] / totalworst * 100.0);
                        }
                        if ((BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption && NoneOption == ChoiceTaskNoneOption.ConceptMemberWithNone)
                        {
                            sb.AppendLine("     NONE{0,9:F1}{1,8:F2}%{2,9:F1}{3,8:F2}%", lstConceptChosenBest[0], lstConceptChosenBest[0] / totalbest * 100.0, lstConceptChosenWorst[0], lstConceptChosenWorst[0] / totalworst * 100.0);
                        }
                    }
                }
                else
                {
                    // Percent is each concept's share of all tallied choice weight, e.g. shares
                    // 3.0, 1.0 and 0.0 over a total of 4 give 75, 25 and 0 percent.
                    double total = double.Epsilon + lstConceptChosen.Sum();
                    sb.AppendLine("Total number of choices in each response category:");
                    sb.AppendLine("Concept     Number  Percent");
                    sb.AppendLine("-----------------------------------------------------");
                    for (int i = 1; i < lstConceptChosen.Count; i++)
                    {
                        sb.AppendLine("{0,9}{1,9:F1}{2,8:F2}%", i, lstConceptChosen[i], lstConceptChosen[i] / total * 100.0);
                    }
                    if ((BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption && NoneOption == ChoiceTaskNoneOption.ConceptMemberWithNone)
                    {
                        sb.AppendLine("     NONE{0,9:F1}{1,8:F2}%", lstConceptChosen[0], lstConceptChosen[0] / total * 100.0);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes the same three layouts as Report into a grid: a full-row title, a header row,
        /// then one row per concept, with LineFeed closing each row. Percentages are passed as
        /// unrounded doubles, leaving their display to the grid.
        /// </summary>
        public void ReportToGrid(IReportGrid grid)
        {
            if (NoneOption == ChoiceTaskNoneOption.TwoResponse && (BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption)
            {
                grid.Write("Total number of dual response choices in each response category:",
                        ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.EntireRow);
                grid.LineFeed();
                grid.Write("Concept",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("'Would Choose'",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("'Would Not Choose'",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("'Missing'",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("Total",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.LineFeed();
                // Concept numbers are written from 1 while the dual lists are read from index 0.
                for (int i = 0; i < DualResponseTotal.Length; i++)
                {
                    int n1 = lstDualResponseWouldChoose[i];
                    int n2 = lstDualResponseWouldNotChoose[i];
                    int n3 = lstDualResponseMissing[i];
                    grid.Write(i + 1, ReportGridAlignment.Right);
                    grid.Write(n1, ReportGridAlignment.Right);
                    grid.Write(n2, ReportGridAlignment.Right);
                    grid.Write(n3, ReportGridAlignment.Right);
                    grid.Write(DualResponseTotal[i], ReportGridAlignment.Right);
                    grid.LineFeed();
                }
            }
            else if (ResponseType == ChoiceTaskResponseType.BestWorst)
            {
                // Same Epsilon guard as in Report, so empty tallies show 0 percent.
                double totalbest = double.Epsilon + lstConceptChosenBest.Sum();
                double totalworst = double.Epsilon + lstConceptChosenWorst.Sum();
                grid.Write("Total number of choices in each response category:",
                        ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.EntireRow);
                grid.LineFeed();
                grid.Write("Concept",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("Number Best",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("Percent Best",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("Number Worst",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("Percent Worst",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.LineFeed();
                // As in Report, removed best responses give zero best columns and the best-list
                // values go in the worst columns.
                if ((BuildOptions & BuildRespondentOptions.RemoveBestResponses) == BuildRespondentOptions.RemoveBestResponses)
                {
                    for (int i = 1; i < lstConceptChosenBest.Count; i++)
                    {
                        grid.Write(i,
                                ReportGridAlignment.Right);
                        grid.Write(0.0,
                                ReportGridAlignment.Right);
                        grid.Write(0.0,
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[i],
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[i] / totalbest * 100.0,
                                ReportGridAlignment.Right);
                        grid.LineFeed();
                    }
                    if ((BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption && NoneOption == ChoiceTaskNoneOption.ConceptMemberWithNone)
                    {
                        grid.Write("NONE",
                                ReportGridAlignment.Right);
                        grid.Write(0.0,
                                ReportGridAlignment.Right);
                        grid.Write(0.0,
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[0],
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[0] / totalbest * 100.0,
                                ReportGridAlignment.Right);
                        grid.LineFeed();
                    }
                }
                else
                {
                    for (int i = 1; i < lstConceptChosenBest.Count; i++)
                    {
                        grid.Write(i,
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[i],
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[i] / totalbest * 100.0,
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenWorst[i],
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenWorst[i] / totalworst * 100.0,
                                ReportGridAlignment.Right);
                        grid.LineFeed();
                    }
                    if ((BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption && NoneOption == ChoiceTaskNoneOption.ConceptMemberWithNone)
                    {
                        grid.Write("NONE",
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[0],
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenBest[0] / totalbest * 100.0,
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenWorst[0],
                                ReportGridAlignment.Right);
                        grid.Write(lstConceptChosenWorst[0] / totalworst * 100.0,
                                ReportGridAlignment.Right);
                        grid.LineFeed();
                    }
                }
            }
            else
            {
                // Single-column layout for responses that are neither dual-response nor
                // best-worst; slot 0 is again held back for the trailing NONE row.
                double total = double.Epsilon + lstConceptChosen.Sum();
                grid.Write("Total number of choices in each response category:",
                        ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.EntireRow);
                grid.LineFeed();
                grid.Write("Concept",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("Number",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.Write("Percent",
                        ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.RowHead);
                grid.LineFeed();
                for (int i = 1; i < lstConceptChosen.Count; i++)
                {
                    grid.Write(i,
                            ReportGridAlignment.Right);
                    grid.Write(lstConceptChosen[i],
                            ReportGridAlignment.Right);
                    grid.Write(lstConceptChosen[i] / total * 100.0,
                            ReportGridAlignment.Right);
                    grid.LineFeed();
                }
                if ((BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption && NoneOption == ChoiceTaskNoneOption.ConceptMemberWithNone)
                {
                    grid.Write("NONE",
                            ReportGridAlignment.Right);
                    grid.Write(lstConceptChosen[0],
                            ReportGridAlignment.Right);
                    grid.Write(lstConceptChosen[0] / total * 100.0,
                            ReportGridAlignment.Right);
                    grid.LineFeed();
                }
            }
        }

        #region Tally Methods

        /// <summary>
        /// Tallies a task without a none concept. Each response is divided by the task's response
        /// sum, so every answered task contributes a total weight of 1. Responses 0, 1, 0 add 1.0
        /// to concept 2, and responses 2, 0, 2 add 0.5 to concepts 1 and 3. Unanswered tasks return
        /// before the list grows, while a zero sum grows the list but adds nothing.
        /// </summary>
        private void TallyNoNone(ChoiceTask task)
        {
            if (ResponseType == ChoiceTaskResponseType.BestWorst) { this.TallyBestWorst(task); return; }
            if (!task.HasResponse) return;
            int n = task.NumConcepts;
            this.ExtendLength(ref lstConceptChosen, n + 1);
            double total = task.Responses.Sum();
            if (total != 0.0)
            {
                for (int i = 0; i < n; i++)
                {
                    lstConceptChosen[i + 1] += task.Responses[i] / total;
                }
            }
        }

        /// <summary>
        /// Tallies a task whose none alternative is a concept member. The none share goes to slot
        /// 0, and the other concepts fill slots from 1 upward in order, skipping the none position.
        /// With four concepts and none at index 1, indices 0, 2 and 3 go to slots 1, 2 and 3 and
        /// index 1 goes to slot 0. A length of n therefore suffices when the task has a none
        /// concept, and n + 1 otherwise.
        /// </summary>
        private void TallyNone(ChoiceTask task)
        {
            if (ResponseType == ChoiceTaskResponseType.BestWorst) { this.TallyBestWorst(task); return; }
            if (!task.HasResponse) return;
            int n = task.NumConcepts;
            this.ExtendLength(ref lstConceptChosen, task.HasNoneConcept ? n : n + 1);
            double total = task.Responses.Sum();
            if (total != 0.0)
            {
                for (int i = 0, k = 1; i < n; i++)
                {
                    if (i == task.NoneConceptIndex) continue; // skipped none in index iteration also
                    lstConceptChosen[k++] += task.Responses[i] / total;
                }
                // Only a non-negative none index adds a share to slot 0.
                if (task.NoneConceptIndex > -1)
                {
                    lstConceptChosen[0] += task.Responses[task.NoneConceptIndex] / total;
                }
            }
        }

        /// <summary>
        /// Counts dual-response tasks: every concept whose response is exactly 1.0 adds one to the
        /// bucket named by the task's follow-up answer. There is no return after TallyBestWorst, so
        /// best-worst tasks are counted in both the best/worst lists and the dual buckets, and
        /// HasResponse is not checked here. Fractional responses never match 1.0, and a
        /// DualResponseChoice outside the three cases counts nothing.
        /// </summary>
        private void TallyDualResponse(ChoiceTask task)
        {
            if (ResponseType == ChoiceTaskResponseType.BestWorst)
            {
                this.TallyBestWorst(task);
            }
            int n = task.NumConcepts;
            this.ExtendLength(ref lstDualResponseWouldChoose, n);
            this.ExtendLength(ref lstDualResponseWouldNotChoose, n);
            this.ExtendLength(ref lstDualResponseMissing, n);
            DualNoneResponse resp = task.DualResponseChoice;
            switch (resp)
            {
                case DualNoneResponse.WouldChoose:
                    for (int i = 0; i < n; i++)
                    {
                        if (task.Responses[i] == 1.0)
                        {
                            lstDualResponseWouldChoose[i]++;
                        }
                    }
                    break;
                case DualNoneResponse.WouldNotChoose:
                    for (int i = 0; i < n; i++)
                    {
                        if (task.Responses[i] == 1.0)
                        {
                            lstDualResponseWouldNotChoose[i]++;
                        }
                    }
                    break;
                case DualNoneResponse.Missing:
                    for (int i = 0; i < n; i++)
                    {
                        if (task.Responses[i] == 1.0)
                        {
                            lstDualResponseMissing[i]++;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Counts the first response equal to 1.0 as best and the first equal to -1.0 as worst, so
        /// each task adds at most one of each; an IndexOf result of -1 counts nothing.
        /// </summary>
        private void TallyBestWorst(ChoiceTask task)
        {
            // With none as a concept member, indices are remapped as in TallyNone. The none
            // position goes to slot 0, positions after it keep their index, and positions before
            // it shift up by one. For example, with none at index 2, a best at index 3 lands in
            // slot 3 and a best at index 0 lands in slot 1.
            if (NoneOption == ChoiceTaskNoneOption.ConceptMemberWithNone)
            {
                int n = task.NumConcepts;
                this.ExtendLength(ref lstConceptChosenBest, task.HasNoneConcept ? n : n + 1);
                int bestidx = task.Responses.IndexOf(r => r == 1.0);
                if (bestidx != -1)
                {
                    if (bestidx == task.NoneConceptIndex) lstConceptChosenBest[0]++;
                    else lstConceptChosenBest[task.HasNoneConcept && bestidx > task.NoneConceptIndex ? bestidx : bestidx + 1]++;
                }
                this.ExtendLength(ref lstConceptChosenWorst, task.HasNoneConcept ? n : n + 1);
                int worstidx = task.Responses.IndexOf(r => r == -1.0);
                if (worstidx != -1)
                {
                    if (worstidx == task.NoneConceptIndex) lstConceptChosenWorst[0]++;
                    else lstConceptChosenWorst[task.HasNoneConcept && worstidx > task.NoneConceptIndex ? worstidx : worstidx + 1]++;
                }
            }
            else
            {
                // Without a none member, every concept index moves up by one and slot 0 stays
                // zero.
                int n = task.NumConcepts;
                this.ExtendLength(ref lstConceptChosenBest, n + 1);
                int bestidx = task.Responses.IndexOf(r => r == 1.0);
                if (bestidx != -1)
                {
                    lstConceptChosenBest[bestidx + 1]++;
                }
                this.ExtendLength(ref lstConceptChosenWorst, n + 1);
                int worstidx = task.Responses.IndexOf(r => r == -1.0);
                if (worstidx != -1)
                {
                    lstConceptChosenWorst[worstidx + 1]++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Pads the list with zeros up to the requested length and never shrinks it, so each list
        /// ends as long as the largest task seen; tasks with fewer concepts leave the extra slots
        /// untouched.
        /// </summary>
        private void ExtendLength(ref List<double> lst, int length)
        {
            while (lst.Count < length)
            {
                lst.Add(0.0);
            }
        }
        private void ExtendLength(ref List<int> lst, int length)
        {
            while (lst.Count < length)
            {
                lst.Add(0);
            }
        }
    }
}
