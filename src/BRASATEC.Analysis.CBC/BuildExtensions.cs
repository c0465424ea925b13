/*
 * Turns one respondent's choice-based conjoint answers into per-task design matrices for
 * estimation. In each matrix, X has one row per alternative and Y holds one response value per
 * row. ToBuildResp picks the included tasks and optionally strips NONE, best or worst answers. It
 * then routes each task by NONE handling and dual-response answer to a CodeTask variant, which
 * calls CodeConcept once per concept to build the rows. NONE always takes the last column: concept
 * rows hold 0 there, and a separate NONE row is all zeros except a 1 there. Best-worst answers
 * become separate tasks, and the worst-choice tasks have X negated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRASATEC;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Extension methods whose only public entry is ToBuildResp; every other member is a private
    /// coding step called from it.
    /// </summary>
    public static class BuildExtensions
    {
        /// <summary>
        /// Returns a new BuildRespondent with its own copies of ID, demographics and coded tasks;
        /// the CBCRespondent passed in is not written to. The flags in options are tested bitwise,
        /// so several can be combined.
        /// </summary>
        public static BuildRespondent ToBuildResp(this CBCRespondent resp, IAttributeModel model, IChoiceTaskListInfo taskfilters, ChoiceTaskResponseType response, ChoiceTaskNoneOption none, VariableCodingMethod varcoding, BuildRespondentOptions options = BuildRespondentOptions.Reserved)
        {
            BuildRespondent buildresp = new BuildRespondent();

            // ID is copied and Demographics cloned rather than shared, so later edits to the built
            // respondent leave the source unchanged.
            buildresp.ID = resp.ID.Copy();

            if (resp.Demographics != null)
                buildresp.Demographics = (double[])resp.Demographics.Clone();

            List<BuildRespondent.Task> tasks = new List<BuildRespondent.Task>();
            for (int i = 0; i < resp.TaskCount; i++) {
                // A null filter includes every task; otherwise task i is kept only when the filter
                // says so. Excluded tasks simply leave no entry, so the output task order follows
                // the kept source order.
                if (taskfilters == null || taskfilters.GetIncludeTask(i)) {
                    ChoiceTask t = resp.Tasks[i];

                    // The three Copy* calls run in order on the same local t, so stripping NONE,
                    // worst and best compound. The worst and best strips apply only when the study
                    // records both best and worst answers.
                    if (none != ChoiceTaskNoneOption.NoneNotSet && (options & BuildRespondentOptions.RemoveNoneOption) == BuildRespondentOptions.RemoveNoneOption)
                        t = t.CopyWithoutNone();

                    if (response == ChoiceTaskResponseType.BestAndWorst && (options & BuildRespondentOptions.RemoveWorstResponses) == BuildRespondentOptions.RemoveWorstResponses)
                        t = t.CopyWithoutWorst();

                    if (response == ChoiceTaskResponseType.BestAndWorst && (options & BuildRespondentOptions.RemoveBestResponses) == BuildRespondentOptions.RemoveBestResponses)
                        t = t.CopyWithoutBest();

                    // Once NONE has been stripped from the task, coding must also treat the study
                    // as having no NONE. Otherwise CodeConcept would still append the trailing
                    // NONE column.
                    ChoiceTaskNoneOption nn = none;
                    if (none != ChoiceTaskNoneOption.NoneNotSet && (options & BuildRespondentOptions.RemoveNoneOption) == BuildRespondentOptions.RemoveNoneOption)
                        nn = ChoiceTaskNoneOption.NoneNotSet;

                    // NoneNotSet and NoneIsConcept code the task directly. Dual-response studies
                    // instead choose a coder from the respondent's answer to the follow-up NONE
                    // question.
                    switch (nn) {
                        case ChoiceTaskNoneOption.NoneNotSet:
                        case ChoiceTaskNoneOption.NoneIsConcept:
                            AddRange(tasks, CodeTask(t, model, nn, varcoding));
                            break;
                        // Every dual-response coder below is reached only with
                        // NoneWithDualResponse, so inside them the NoneIsConcept index is always
                        // -1.
                        case ChoiceTaskNoneOption.NoneWithDualResponse:
                            switch (t.DualResponseChoice) {
                                case DualNoneResponse.IWouldChoose:
                                    AddRange(tasks, CodeTask(t, model, nn, varcoding));
                                    break;
                                case DualNoneResponse.IChoseNone:
                                    AddRange(tasks, CodeTask_DualResponseWouldNotChoose(t, model, nn, varcoding));
                                    break;
                                case DualNoneResponse.IDidNotAnswerDualResponseNone:
                                    AddRange(tasks, CodeTask_DualResponseMissing(t, model, nn, varcoding));
                                    break;
                                default:
                                    //  Do nothing for tasks where no choice was made
                                    break;
                            }
                            break;
                    }
                }
            }

            // After all tasks are coded, RemoveBestResponses negates every attribute column in
            // every task. This puts the remaining worst answers in the same negated form that
            // CodeBestWorstTasks gives worst choices. The column count comes from the first task,
            // so all tasks must share one width.
            if (tasks.Count > 0 && (options & BuildRespondentOptions.RemoveBestResponses) == BuildRespondentOptions.RemoveBestResponses) {
                int columns = tasks[0].X.ColumnCount();
                // The NONE column is the last one, so dropping one column from the count leaves it
                // unnegated. Example: 7 columns with dual-response NONE negates columns 0 to 5
                // only.
                if (none == ChoiceTaskNoneOption.NoneWithDualResponse)
                    columns--;  // Don't reverse sign on the NoneConcept

                for (int i = 0; i < tasks.Count; i++) {
                    for (int r = 0; r < tasks[i].X.RowCount(); r++) {
                        for (int c = 0; c < columns; c++)
                            tasks[i].X[r, c] *= -1;
                    }
                }
            }

            // The coders only ever add non-null task objects; null results from CodeTask are
            // already skipped by AddRange.
            buildresp.Tasks = tasks.Where(t => t != null).ToArray();

            return buildresp;
        }        

        /// <summary>
        /// Adds nothing when col is null, which is how CodeTask's null return for an unanswered
        /// task is dropped.
        /// </summary>
        private static void AddRange<T>(List<T> lst, IEnumerable<T> col)
        {
            if (col != null)
                lst.AddRange(col);
        }

        /// <summary>
        /// Code a single concept for one task according to the experimental design
        /// </summary>
        /// <param name="concept">Attribute levels or values of the concept</param>
        /// <param name="model">Attribute model for the experiment</param>
        /// <param name="varcoding">Coding method for categorical attributes</param>
        /// <param name="enumNone">How the NONE option is handled</param>
        /// <returns>An IEnumerable of doubles that constitute the variables that identify the concept</returns>
        private static IEnumerable<double> CodeConcept(IEnumerable<double> concept, IAttributeModel model, VariableCodingMethod varcoding, ChoiceTaskNoneOption enumNone)
        {
            // Builds a flat row of coded values. It holds the per-attribute codes in attribute
            // order, then each interaction's product terms in interaction order, then one NONE
            // column when the study has NONE. The concept values are indexed by attribute
            // position, so v[i] belongs to attribute i of the model.
            try {
                List<double> x = new List<double>();
                // The concept is materialized once so it can be indexed by attribute position both
                // in the main loop and in the interaction loop.
                List<double> v = concept.ToList();
                //   Code what attribute values we can from the design set
                for (int i = 0; i < model.AttributeCount; i++) {
                    switch (model.GetAttributeCodingMethod(i)) {
                        case AttributeCodingMethod.ConjointExclude:
                            break;     // Do nothing
                        case AttributeCodingMethod.CategoricalCoded:
                            // Level 0 means no level for this attribute and is coded as all zeros
                            // of the usual width, so rows stay aligned. Otherwise the 1-based
                            // level is made 0-based by rounding v-0.9. Example: 3 becomes 2.1,
                            // which rounds to 2; 1 becomes 0.1, which rounds to 0.
                            if (v[i] == 0)
                                x.AddRange(new double[model.GetCodedParameterCount(i, varcoding, false)]);
                            else
                                x.AddRange(VariableCoder.Code(varcoding, model.GetAttributeLevelCount(i), Convert.ToInt32(v[i] - 0.9)).Select(c => (double)c));
                            break;
                        case AttributeCodingMethod.Contextual:
                            throw new NotSupportedException();
                        case AttributeCodingMethod.Numeric:
                            // Numeric attributes store a 1-based level number. The coded value is
                            // that level's value from the model, or 0 when the level is 0 or
                            // negative.
                            int val = Convert.ToInt32(v[i]);
                            x.Add(val > 0 ? model.GetAttributeLevelValue(i, val - 1, true) : 0);
                            break;
                        // Same level lookup as Numeric, but the natural log of the level value is
                        // used. A level of 0 or below gives 0 rather than a log.
                        case AttributeCodingMethod.NumericLog:
                            int vall = Convert.ToInt32(v[i]);
                            x.Add(vall > 0 ? Math.Log(model.GetAttributeLevelValue(i, vall - 1, false)) : 0);
                            break;
                        // The concept value is used as is, with no level lookup.
                        case AttributeCodingMethod.StaticNumeric:
                            x.Add(v[i]);
                            break;
                    }
                }

                //  Add any interactions
                for (int i = 0; i < model.InteractionCount; i++) {
                    // The model fills in the two attribute indexes of interaction i through the
                    // ref parameters.
                    int idx1 = -1, idx2 = -1;
                    model.GetInteraction(i, ref idx1, ref idx2);
                    // An interaction adds columns only when neither attribute is excluded. Each
                    // side is coded exactly as in the main loop, so a 0 level gives a zero vector.
                    if (model.GetAttributeCodingMethod(idx1) != AttributeCodingMethod.ConjointExclude && model.GetAttributeCodingMethod(idx2) != AttributeCodingMethod.ConjointExclude) {
                        double[] v1 = null, v2 = null;
                        switch (model.GetAttributeCodingMethod(idx1)) {
                            case AttributeCodingMethod.CategoricalCoded:
                                if (v[idx1] == 0)
                                    v1 = new double[model.GetCodedParameterCount(idx1, varcoding, false)];
                                else
                                    v1 = VariableCoder.Code(varcoding, model.GetAttributeLevelCount(idx1), Convert.ToInt32(v[idx1] - 0.9)).Select(c => (double)c).ToArray();
                                break;
                            case AttributeCodingMethod.Contextual:
                                throw new NotSupportedException();
                            case AttributeCodingMethod.Numeric:
                                int v1val = Convert.ToInt32(v[idx1]);
                                v1 = new double[] { v1val > 0 ? model.GetAttributeLevelValue(idx1, v1val - 1, true) : 0 };
                                break;
                            case AttributeCodingMethod.NumericLog:
                                int v1log = Convert.ToInt32(v[idx1]);
                                v1 = new double[] { v1log > 0 ? Math.Log(model.GetAttributeLevelValue(idx1, v1log - 1, false)) : 0 };
                                break;
                            case AttributeCodingMethod.StaticNumeric:
                                v1 = new double[] { v[idx1] };
                                break;
                        }

                        switch (model.GetAttributeCodingMethod(idx2)) {
                            case AttributeCodingMethod.CategoricalCoded:
                                if (v[idx2] == 0)
                                    v2 = new double[model.GetCodedParameterCount(idx2, varcoding, false)];
                                else
                                    v2 = VariableCoder.Code(varcoding, model.GetAttributeLevelCount(idx2), Convert.ToInt32(v[idx2] - 0.9)).Select(c => (double)c).ToArray();
                                break;
                            case AttributeCodingMethod.Contextual:
                                throw new NotSupportedException();
                            case AttributeCodingMethod.Numeric:
                                int v2val = Convert.ToInt32(v[idx2]);
                                v2 = new double[] { v2val > 0 ? model.GetAttributeLevelValue(idx2, v2val - 1, true) : 0 };
                                break;
                            case AttributeCodingMethod.NumericLog:
                                int v2log = Convert.ToInt32(v[idx2]);
                                v2 = new double[] { v2log > 0 ? Math.Log(model.GetAttributeLevelValue(idx2, v2log - 1, false)) : 0 };
                                break;
                            case AttributeCodingMethod.StaticNumeric:
                                v2 = new double[] { v[idx2] };
                                break;
                        }

                        // Adds the outer product of the two coded vectors, with the first
                        // attribute's terms in the outer loop. Example: v1 = {1, 0} and v2 = {2.5}
                        // add 2.5 then 0.
                        for (int a = 0; a < v1.Length; a++) {
                            for (int b = 0; b < v2.Length; b++)
                                x.Add(v1[a] * v2[b]);
                        }
                    }

                }

                //  Add 0 for missing NONE variable -- by definition, none of the other variables, including interactions,
                //  can include a variable related to NONE so all of the variables need 0s added
                if (enumNone != ChoiceTaskNoneOption.NoneNotSet)
                    x.Add(0.0);

                // The row width is the same for every concept under one model and coding. The X
                // matrices depend on that, because they take their width from the first row.
                return x;
            }
            catch (ArgumentOutOfRangeException) {
                // An out-of-range index is reported as a bad level or value in the data, for
                // instance a concept with fewer values than attributes. The original exception is
                // not attached.
                throw new Exception("There was a problem coding a concept for a task.  There may be an invalid level or value in the data.");
            }
            catch {
                // Any other exception, including the NotSupportedException for Contextual
                // attributes, is rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// Codes a single-answer task as one task. Y holds each concept's share of the total
        /// response, so counts {2,1,1} become {0.5,0.25,0.25}. Best-worst tasks are handed to
        /// CodeBestWorstTasks instead, and unanswered tasks give null.
        /// </summary>
        private static IEnumerable<BuildRespondent.Task> CodeTask(ChoiceTask task, IAttributeModel model, ChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            if (task.HasBestWorstResponse)
                return CodeBestWorstTasks(task, model, none, varcoding);

            if (!task.HasResponse)
                return null;

            // Only NoneIsConcept has a NONE concept inside the task; for other modes no concept
            // index is skipped.
            int noneIndex = (none == ChoiceTaskNoneOption.NoneIsConcept ? task.NoneConceptIndex : -1);

            List<double[]> vars = new List<double[]>();
            List<double> respdata = new List<double>();

            for (int conceptindex = 0; conceptindex < task.NumConcepts; conceptindex++) {
                if (noneIndex != conceptindex) {
                    vars.Add(CodeConcept(task[conceptindex], model, varcoding, none).ToArray());
                    // Each share divides by the sum of all responses, including the NONE
                    // concept's, so the shares across all rows add up to 1.
                    respdata.Add(task.Responses[conceptindex]/task.Responses.Sum());
                }
            }

            // The NONE concept is moved to the last row whatever its position in the task. Its row
            // is all zeros except a 1 in the final NONE column, and it must match the concept row
            // width.
            if (noneIndex > -1) {
                double[] noneVars = new double[model.GetCodedParameterCount(varcoding, false, true)];
                noneVars[noneVars.Length - 1] = 1;
                vars.Add(noneVars);
                respdata.Add(task.Responses[noneIndex]/task.Responses.Sum());
            }

            // Reached only when the respondent said they would choose, so an extra NONE row is
            // added with response 0.
            if (none == ChoiceTaskNoneOption.NoneWithDualResponse) {
                double[] noneVars = new double[model.GetCodedParameterCount(varcoding, false, true)];
                noneVars[noneVars.Length - 1] = 1;
                vars.Add(noneVars);
                respdata.Add(0);
            }

            BuildRespondent.Task t = new BuildRespondent.Task();

            // Rows come from vars in order, and the width is taken from the first row.
            t.X = new double[vars.Count, vars[0].Count()];
            for (int r = 0; r < vars.Count; r++) {
                for (int c = 0; c < vars[r].Count(); c++)
                    t.X[r, c] = vars[r][c];
            }
            t.Y = respdata.ToArray();

            return new BuildRespondent.Task[] { t };
        }

        /// <summary>
        /// Splits a best-worst answer into up to two tasks over the same rows. The response marked
        /// 1 gives a best task with raw X, and the response marked -1 gives a worst task with
        /// negated X. Negating flips utility, so the least-preferred concept scores highest.
        /// Example: responses {0,1,-1} give Y {0,1,0} on X and Y {0,0,1} on -X.
        /// </summary>
        private static IEnumerable<BuildRespondent.Task> CodeBestWorstTasks(ChoiceTask task, IAttributeModel model, ChoiceTaskNoneOption none, VariableCodingMethod varcoding)            
        {
            int nc = task.NumConcepts;
            int noneIndex = (none == ChoiceTaskNoneOption.NoneIsConcept ? task.NoneConceptIndex : -1);

            List<double[]> vars = new List<double[]>();

            for (int conceptindex = 0; conceptindex < task.NumConcepts; conceptindex++) {
                if (noneIndex != conceptindex)
                    vars.Add(CodeConcept(task[conceptindex], model, varcoding, none).ToArray());
            }

            // A NONE row is appended when NONE is a concept or the study uses dual-response NONE.
            if (noneIndex > -1 || none == ChoiceTaskNoneOption.NoneWithDualResponse) {
                double[] noneVars = new double[model.GetCodedParameterCount(varcoding, false, true)];
                noneVars[noneVars.Length - 1] = 1;
                vars.Add(noneVars);
            }

            // Both indexes are positions in Responses, and the one-hot Y entry is set at those
            // positions.
            int iBest = task.Responses.IndexOf(y => y == 1);
            int iWorst = task.Responses.IndexOf(y => y == -1);
            List<BuildRespondent.Task> tasks = new List<BuildRespondent.Task>();
            // A best pick at or past the concept count is not coded as a best task.
            if (iBest != -1 && iBest < nc) {
                BuildRespondent.Task t = new BuildRespondent.Task();
                t.X = new double[vars.Count, vars[0].Count()];
                for (int ri = 0; ri < vars.Count; ri++) {
                    for (int ci = 0; ci < vars[ri].Count(); ci++)
                        t.X[ri, ci] = vars[ri][ci];
                }                
                t.Y = new double[vars.Count];
                t.Y[iBest] = 1;
                tasks.Add(t);
            }
            if (iWorst < nc) {
                // With dual-response NONE, the worst task leaves out the trailing NONE row, which
                // is always the last row in vars.
                if (none == ChoiceTaskNoneOption.NoneWithDualResponse) {
                    BuildRespondent.Task t2 = new BuildRespondent.Task();
                    t2.X = new double[vars.Count - 1, vars[0].Count()];
                    for (int ri = 0; ri < vars.Count - 1; ri++) {
                        for (int ci = 0; ci < vars[ri].Count(); ci++)
                            t2.X[ri, ci] = vars[ri][ci] * -1;
                    }
                    t2.Y = new double[vars.Count - 1];
                    t2.Y[iWorst] = 1;
                    tasks.Add(t2);
                } else {
                    BuildRespondent.Task t2 = new BuildRespondent.Task();
                    t2.X = new double[vars.Count, vars[0].Count()];
                    for (int ri = 0; ri < vars.Count; ri++) {
                        for (int ci = 0; ci < vars[ri].Count(); ci++)
                            t2.X[ri, ci] = vars[ri][ci] * -1;
                    }
                    t2.Y = new double[vars.Count];
                    t2.Y[iWorst] = 1;
                    tasks.Add(t2);
                }
            }

            return tasks;
        }

        /// <summary>
        /// Handles respondents who said they would not choose any concept. When there are any
        /// responses, the concepts are first coded as a task with their raw responses and no NONE
        /// row. A second task then shows every concept with response 0 plus a NONE row with
        /// response 1. Example: responses {0,1,0} give Y {0,1,0} and then Y {0,0,0,1}.
        /// </summary>
        private static IEnumerable<BuildRespondent.Task> CodeTask_DualResponseWouldNotChoose(ChoiceTask task, IAttributeModel model, ChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            if (task.HasBestWorstResponse)
                return CodeBestWorstTasks_DualResponseWouldNotChoose(task, model, none, varcoding);

            List<BuildRespondent.Task> tasks = new List<BuildRespondent.Task>();

            // A NONE concept, if present, is taken to be the last concept, since only the first
            // nConcepts are coded.
            int nConcepts = task.NumConcepts;
            if (task.HasNoneConcept)
                nConcepts--;

            List<double[]> vars = new List<double[]>();
            List<double> respdata = new List<double>();

            //  First, code all the concepts that are liked
            if (task.Responses.Sum() != 0) {
                // Responses are copied unscaled here, unlike the shares in CodeTask.
                for (int conceptindex = 0; conceptindex < nConcepts; conceptindex++) {
                    vars.Add(CodeConcept(task[conceptindex], model, varcoding, none).ToArray());
                    respdata.Add(task.Responses[conceptindex]);
                }

                BuildRespondent.Task t = new BuildRespondent.Task();

                t.X = new double[vars.Count, vars[0].Count()];
                for (int r = 0; r < vars.Count; r++) {
                    for (int c = 0; c < vars[r].Count(); c++)
                        t.X[r, c] = vars[r][c];
                }
                t.Y = respdata.ToArray();
                tasks.Add(t);
            }

            // The lists are reused for the second task, so they must be cleared first; the coded
            // rows are rebuilt from the concepts.
            vars.Clear();
            respdata.Clear();
            //  Second, add in all the concepts w/ 0 as the response
            for (int conceptindex = 0; conceptindex < nConcepts; conceptindex++) {
                vars.Add(CodeConcept(task[conceptindex], model, varcoding, none).ToArray());
                respdata.Add(0);
            }

            BuildRespondent.Task t2 = new BuildRespondent.Task();

            // The matrix has one more row than vars; that last row stays zero except the NONE
            // column set just below.
            t2.X = new double[vars.Count + 1, vars[0].Count()];
            for (int r = 0; r < vars.Count; r++) {
                for (int c = 0; c < vars[r].Count(); c++)
                    t2.X[r, c] = vars[r][c];
            }

            // Add in the NONE option w/ a 1 (to encode a reverse-choice of NONE)
            t2.X[t2.X.RowCount() - 1, t2.X.ColumnCount() - 1] = 1;
            // The NONE row is the only row with response 1.
            respdata.Add(1);
            t2.Y = respdata.ToArray();
            tasks.Add(t2);

            return tasks;
        }

        /// <summary>
        /// Like CodeBestWorstTasks, this builds a best task on X and a worst task on negated X when
        /// those answers exist. Neither has a NONE row. It always adds a third task in which the
        /// NONE row, appended after the first two are built, is the chosen row.
        /// </summary>
        private static IEnumerable<BuildRespondent.Task> CodeBestWorstTasks_DualResponseWouldNotChoose(ChoiceTask task, IAttributeModel model, ChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            List<BuildRespondent.Task> tasks = new List<BuildRespondent.Task>();

            int i_chooseBestPreference = task.Responses.IndexOf(y => y == 1);
            int i_chooseWorst = task.Responses.IndexOf(y => y == -1);
            int noneIndex = (none == ChoiceTaskNoneOption.NoneIsConcept ? task.NoneConceptIndex : -1);

            List<double[]> vars = new List<double[]>();
            for (int i = 0; i < task.NumConcepts; i++) {
                if (noneIndex != i)
                    vars.Add(CodeConcept(task[i], model, varcoding, none).ToArray());
            }

            if (i_chooseBestPreference != noneIndex && i_chooseBestPreference != -1) {
                //  For Best preferences, what was responded to will have a standard (1) 
                //  response value and all the non-chosen concepts will have a 0
                BuildRespondent.Task t = new BuildRespondent.Task();
                t.X = new double[vars.Count, vars[0].Count()];
                for (int r = 0; r < vars.Count; r++) {
                    for (int c = 0; c < vars[r].Count(); c++)
                        t.X[r, c] = vars[r][c];
                }
                t.Y = new double[vars.Count];
                t.Y[i_chooseBestPreference] = 1;
                tasks.Add(t);
            }

            if (i_chooseWorst != noneIndex && i_chooseWorst != -1) {
                //  For worst responses, the chosen concept is now reversed
                //  and the unchosen now tested for a positive.
                BuildRespondent.Task t = new BuildRespondent.Task();
                t.X = new double[vars.Count, vars[0].Count()];
                for (int r = 0; r < vars.Count; r++) {
                    for (int c = 0; c < vars[r].Count(); c++)
                        t.X[r, c] = vars[r][c] * -1;
                }
                t.Y = new double[vars.Count];
                t.Y[i_chooseWorst] = 1;
                tasks.Add(t);
            }

            //  Now add in a NONE option because we know that the respondent wouldn't choose the 
            //  choices chosen above
            //  For tasks w/ dual responses would not choose that have a best > 0 and
            //  a worst < 0 must have a NONE option chosen.  It cannot be a worst option
            //  chosen because that would contradict the "would not choose" question
            double[] noneVals = new double[model.GetCodedParameterCount(varcoding, false, true)];
            noneVals[noneVals.Length - 1] = 1;
            // The NONE row is added to vars only now, so the best and worst tasks above do not
            // contain it.
            vars.Add(noneVals);
            BuildRespondent.Task t3 = new BuildRespondent.Task();
            t3.X = new double[vars.Count, vars[0].Count()];
            for (int r = 0; r < vars.Count; r++) {
                for (int c = 0; c < vars[r].Count(); c++)
                    t3.X[r, c] = vars[r][c];
            }
            t3.Y = new double[vars.Count];
            t3.Y[vars.Count - 1] = 1;
            tasks.Add(t3);

            return tasks;
        }

        /// <summary>
        /// Handles respondents who skipped the follow-up NONE question. Only the comparison among
        /// concepts is coded, using raw responses and no NONE row. When nothing but NONE was
        /// answered, an empty list is returned.
        /// </summary>
        private static IEnumerable<BuildRespondent.Task> CodeTask_DualResponseMissing(ChoiceTask task, IAttributeModel model, ChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            if (task.HasBestWorstResponse)
                return CodeBestWorstTasks_DualResponseMissing(task, model, none, varcoding);

            List<BuildRespondent.Task> tasks = new List<BuildRespondent.Task>();

            if (task.HasResponseExcludingNone) {
                // As in the would-not-choose coder, a NONE concept is taken to be last and is
                // dropped from the rows.
                int nc = task.NumConcepts;
                if (task.HasNoneConcept)
                    nc--;

                //  Now add only the non-NONE chosen concepts for analysis
                List<double[]> vars = new List<double[]>();
                List<double> respdata = new List<double>();
                for (int i = 0; i < nc; i++) {
                    vars.Add(CodeConcept(task[i], model, varcoding, none).ToArray());
                    respdata.Add(task.Responses[i]);
                }

                BuildRespondent.Task t = new BuildRespondent.Task();

                t.X = new double[vars.Count, vars[0].Count()];
                for (int r = 0; r < vars.Count; r++) {
                    for (int c = 0; c < vars[r].Count(); c++)
                        t.X[r, c] = vars[r][c];
                }
                t.Y = respdata.ToArray();
                tasks.Add(t);
            }

            return tasks;
        }

        /// <summary>
        /// The best-worst form of the missing dual answer gives a best task on X and a worst task
        /// on negated X. Either task is skipped when its answer is absent, and no NONE row or NONE
        /// task is added.
        /// </summary>
        private static IEnumerable<BuildRespondent.Task> CodeBestWorstTasks_DualResponseMissing(ChoiceTask task, IAttributeModel model, ChoiceTaskNoneOption none, VariableCodingMethod varcoding)
        {
            List<BuildRespondent.Task> tasks = new List<BuildRespondent.Task>();

            int iBest = task.Responses.IndexOf(y => y == 1);
            int iWorst = task.Responses.IndexOf(y => y == -1);
            int noneIndex = (none == ChoiceTaskNoneOption.NoneIsConcept ? task.NoneConceptIndex : -1);

            List<double[]> vars = new List<double[]>();
            for (int i = 0; i < task.NumConcepts; i++) {
                if (noneIndex != i)
                    vars.Add(CodeConcept(task[i], model, varcoding, none).ToArray());
            }

            // With dual-response NONE, noneIndex is -1 here, so the test only checks that a best
            // answer exists.
            if(iBest != noneIndex && iBest != -1) {
                BuildRespondent.Task t = new BuildRespondent.Task();
                t.X = new double[vars.Count, vars[0].Count()];
                for (int ri = 0; ri < vars.Count; ri++) {
                    for (int ci = 0; ci < vars[ri].Count(); ci++)
                        t.X[ri, ci] = vars[ri][ci];
                }
                t.Y = new double[vars.Count];
                t.Y[iBest] = 1;
                tasks.Add(t);
            }

            // The worst task negates every value of every row. The trailing NONE column is already
            // 0 in concept rows, so negating leaves it 0.
            if (iWorst != noneIndex && iWorst != -1) {
                BuildRespondent.Task t = new BuildRespondent.Task();
                t.X = new double[vars.Count, vars[0].Count()];
                for (int ri = 0; ri < vars.Count; ri++) {
                    for (int ci = 0; ci < vars[ri].Count(); ci++)
                        t.X[ri, ci] = vars[ri][ci] * -1;
                }
                t.Y = new double[vars.Count];
                t.Y[iWorst] = 1;
                tasks.Add(t);
            }

            return tasks;
        }
    }
}
