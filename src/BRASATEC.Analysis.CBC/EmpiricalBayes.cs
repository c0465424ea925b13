/*
 * Estimates per-respondent choice utilities in two stages: a pooled multinomial logit over all
 * respondents, then a separate logit for each respondent whose observed choices are first blended
 * with the pooled model's predicted shares. Both stages share one Newton-type search.
 * ComputeGradient builds the weighted score vector and information matrix, ridges and inverts the
 * matrix, and returns a direction; Estimate scales that direction, passes it through the
 * constraint algorithm and keeps it only when the log-likelihood does not fall. The pooled stage
 * writes fit statistics, standard errors and t ratios to one report tab. The per-respondent stage
 * adds level-order constraints derived from ratings, writes each respondent's fit to a second tab,
 * and stores fit and utilities in a per-respondent store that GetUtilities reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using BRASATEC;
using BRASATEC.Analysis;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using BRASATEC.Application;
using BRASATEC.Analysis.Conjoint;
using BRASATEC.Analysis.HB;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Holds the finished per-respondent results. Instances come only from the static Estimate
    /// because the constructor is private, and the finalizer releases the results store.
    /// </summary>
    public class EmpiricalBayes : IEmpiricalBayesUtilities
    {
        /// <summary>
        /// Length of each stored utility vector: the expanded coded-parameter count, including the
        /// None term when present. It is set in Estimate, stays zero until then, and sizes the
        /// array GetUtilities creates when given null.
        /// </summary>
        private int iUtilCount = 0;
        /// <summary>
        /// One row per respondent with a single draw slot (index 0), holding that respondent's fit
        /// and expanded utilities. Created in Estimate and disposed in the finalizer.
        /// </summary>
        private ICumulativeDraws filUtilities;

        #region INTERNAL CLASSES
        /// <summary>
        /// Pooled logit over every respondent's tasks. Estimate is the entry point: it sets
        /// Provider, builds the constraint algorithm and calls Initialize before any gradient or
        /// likelihood call, because those rely on the sums and the covariance buffer Initialize
        /// prepares.
        /// </summary>
        private class Aggregate
        {
            #region MEMBERS

            private IEmpiricalBayesDataProvider Provider;

            /// <summary>
            /// Length of the standard-error vector. It uses the expanded parameter count, so it can
            /// exceed VariableCount where GetStdErrors adds derived entries such as the last level
            /// of a categorical attribute.
            /// </summary>
            private int iNumExpandedVariables = 0;

            private ConstraintAlgorithm constraints = null;
            private double[] adStdErrors = null;
            /// <summary>
            /// Highest log-likelihood accepted so far. It starts at the null value, so the first
            /// step is kept only if it fits at least as well as equal shares.
            /// </summary>
            private double dBestLogLikelihood = 0;
            /// <summary>
            /// Square buffer of VariableCount rows. ComputeGradient zeroes it, accumulates the
            /// weighted information matrix into it, then replaces it with the inverse, so between
            /// calls it holds the inverse that GetStdErrors reads.
            /// </summary>
            private double[][] aadCovariances = null;
            /// <summary>
            /// Incremented by one per task, so it holds the total task count; it is the divisor
            /// inside the RLH exponent.
            /// </summary>
            private double dSumTaskWeights = 0;
            private double dSumRespWeights = 0;
            /// <summary>
            /// Mean respondent weight. The gradient, information matrix and log-likelihood are all
            /// divided by it, so weights act relative to the average and unit weights change
            /// nothing.
            /// </summary>
            private double dAvgRespWeight = 0;
            /// <summary>
            /// Total of every Y entry across all tasks; it is the sample size N in the CAIC
            /// penalty.
            /// </summary>
            private double dSumResponses = 0.0;
            /// <summary>
            /// Log-likelihood when every alternative is equally likely: minus the sum over tasks of
            /// ln(alternative count).
            /// </summary>
            private double dNullLogLikelihood = 0;
            /// <summary>
            /// Plain-text copies of the warnings that are also written to the report grid.
            /// </summary>
            private System.Text.StringBuilder strbWarnings = new System.Text.StringBuilder();

            /// <summary>
            /// Gets the final utilities computed by the aggregate logit model.
            /// </summary>
            public double[] FinalUtilities { get; private set; }

            #endregion

            /// <summary>
            /// Estimate the parameters from the dataset using aggregate logit.
            /// </summary>
            public LogitResult Estimate(IEmpiricalBayesDataProvider provider, IEmpiricalBayesProgress progress, IReportGrid reportgrid)
            {
                // Stays Success unless the loop detects ill-conditioning, the iteration cap is
                // reached, or a cancel is caught below.
                LogitResult lr = LogitResult.Success;
                try
                {
                    progress.AddMessage("Preparing aggregate solution...", 0.0);

                    // Opens the aggregate tab, writes the respondent count, then the header of the
                    // per-iteration table whose rows the loop appends.
                    reportgrid.AddTab("Aggregate Solution");

                    reportgrid.Write("Number of Respondents", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                    reportgrid.Write(provider.RespondentCount, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(2);

                    reportgrid.Write("Iteration", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write("Chi-Square", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write("Fit Statistic (RLH)", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(1);

                    // Provider has to be set before the constraint algorithm and Initialize, which
                    // both read it.
                    Provider = provider;

                    // The pooled model uses the provider's constraints only; rating-derived level
                    // constraints are added only in the per-respondent stage.
                    constraints = ConstraintAlgorithm.CreateConstraintAlgorithm(Provider.Constraints, VariableCodingMethod.Unary, Provider.AttributeModel, Provider.VariableCount);
                    constraints.TyingOffsetValue = 0.01;
                    Initialize();

                    // The search starts from the all-zero vector after constraining, so every
                    // point evaluated meets the constraints from the outset.
                    double[] adUtilities = constraints.Constrain(new double[Provider.VariableCount]);
                    double[] adNewUtilities = new double[Provider.VariableCount];
                    // init array to zero
                    double[] adGradient = new double[Provider.VariableCount];

                    // Both benchmarks start at the null log-likelihood: a step is kept only if it
                    // is at least that good, and convergence is measured as the gain of each kept
                    // step.
                    double dPreviousLogLikelihood = dNullLogLikelihood;
                    dBestLogLikelihood = dNullLogLikelihood;

                    // dStep is never reset inside the loop, so a step shortened after a rejection
                    // stays short for the rest of the run.
                    double dStep = Provider.StepValue;

                    DateTime startTime = DateTime.Now;

                    int iIter;

                    // Each pass computes the Newton direction at the current utilities, takes a
                    // scaled step, constrains it, evaluates it, then keeps it or shrinks the step.
                    // A rejected step decrements iIter before continue, so shrink retries do not
                    // count against MaxIterations; each retry recomputes the same direction
                    // because the utilities did not move.
                    for (iIter = 0; iIter < Provider.MaxIterations; iIter++)
                    {
                        // Set by ComputeGradient when it had to add a ridge to the information
                        // matrix during this pass.
                        bool bIllConditionedPass = false;

                        // 2) Compute the gradient to determine the direction
                        adGradient = ComputeGradient(adUtilities, ref bIllConditionedPass);

                        // Set the new utilities by taking a step beyond the current value in the approximated gradient direction
                        for (int i = 0; i < Provider.VariableCount; i++)
                            adNewUtilities[i] = adUtilities[i] + dStep * adGradient[i];

                        // Constrained values
                        adNewUtilities = constraints.Constrain(adNewUtilities);

                        // Compute the new logLikelihood 
                        double dLogLikelihood = ComputeLogLikelihood(adNewUtilities);

                        // The test uses >=, so a step that leaves the likelihood unchanged is
                        // still kept. The copy writes into adUtilities in place, so the next
                        // gradient is taken at the kept point.
                        if (dLogLikelihood >= dBestLogLikelihood)
                        {
                            dBestLogLikelihood = dLogLikelihood;
                            adNewUtilities.CopyTo(adUtilities, 0);
                        }
                        else if (dStep > 0.1)
                        {
                            // Shrinks the step by 0.1 and retries. Example with StepValue 1.0: a
                            // worse candidate retries at 0.9, then 0.8 and so on; once the step is
                            // no longer above 0.1, a further worse candidate ends the search with
                            // the last kept utilities.
                            dStep -= 0.1;
                            iIter--;
                            continue;
                        }
                        else break;

                        // Root likelihood, the geometric mean of the per-task likelihoods.
                        // Example: a best log-likelihood of -693.1 over 1000 tasks gives
                        // exp(-0.6931) = 0.5. An infinite result is capped at double.MaxValue so
                        // it can still be written to the report.
                        double dAvgFit = Math.Exp(dBestLogLikelihood / dSumTaskWeights);
                        if (double.IsPositiveInfinity(dAvgFit) || double.IsNegativeInfinity(dAvgFit))
                            dAvgFit = double.MaxValue;

                        // Progress fraction is the count of finished passes over MaxIterations, so
                        // it ends below 1 until the final message.
                        progress.AddMessage(string.Format("Iteration {0}  Log-likelihood = {1}", iIter + 1, dBestLogLikelihood), (iIter * 1.0) / Provider.MaxIterations);
                        Trace.WriteLine(string.Format("Iteration {0}  Log-likelihood = {1}", iIter + 1, dBestLogLikelihood));

                        reportgrid.Write(iIter + 1, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                        // Chi-square against the null model, twice the log-likelihood gain.
                        reportgrid.Write(2 * (dBestLogLikelihood - dNullLogLikelihood), ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                        reportgrid.Write(dAvgFit, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                        reportgrid.LineFeed(1);

                        // Stops once a kept step gained less than ConvergenceLimit; otherwise the
                        // new best becomes the baseline for the next gain.
                        if (dBestLogLikelihood - dPreviousLogLikelihood < Provider.ConvergenceLimit)
                            break;
                        else
                            dPreviousLogLikelihood = dBestLogLikelihood;

                        // An RLH this close to 1 means each chosen alternative is already
                        // predicted almost with certainty, so further passes can gain almost
                        // nothing.
                        if (dAvgFit > .99999)
                            break;

                        // The ridge check runs after the step was kept, so the ridged step stays
                        // in adUtilities, the search stops here and the result becomes
                        // IllConditioned.
                        if (bIllConditionedPass) // break out if this pass is ill-conditioned, so results are not messed up too much.
                        {
                            reportgrid.Write("*Warning: The data are ill-conditioned.  A ridge adjustment was made.", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Italic);
                            reportgrid.LineFeed(1);
                            strbWarnings.AppendLine("The data are ill-conditioned.  A ridge adjustment was made.");
                            lr = LogitResult.IllConditioned;
                            break;
                        }

                        // Cancellation is polled once per counted pass. The exception is caught
                        // below and turned into Canceled, which skips every report row after this
                        // point.
                        if (progress.CheckForCancel())
                            throw new OperationCanceledException();
                    }

                    // After a break, iIter equals the number of finished passes and is below
                    // MaxIterations on every break path, the ill-conditioned one included, so
                    // those runs take the converged branch below.
                    progress.AddMessage(string.Format("Converged in {0} iterations", iIter), 1.0);

                    string strMessage = string.Empty;
                    TimeSpan timeSpent = DateTime.Now - startTime;
                    // Only exhausting MaxIterations sets DidNotConverge. The time text uses the
                    // largest unit that exceeds 1; for example 75 seconds prints as 1 minutes, 15
                    // seconds.
                    if (iIter < Provider.MaxIterations)
                    {
                        if (timeSpent.TotalHours > 1)
                            strMessage = string.Format("*Converged after {0} hours, {1} minutes.", (int)timeSpent.TotalHours, timeSpent.Minutes);
                        else if (timeSpent.TotalMinutes > 1)
                            strMessage = string.Format("*Converged after {0} minutes, {1} seconds.", timeSpent.Minutes, timeSpent.Seconds);
                        else
                            strMessage = string.Format("*Converged after {0:F2} seconds.", timeSpent.TotalSeconds);
                    }
                    else
                    {
                        lr = LogitResult.DidNotConverge;
                        if (timeSpent.TotalDays > 1)
                            strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} days, {1} hours.", timeSpent.Days, timeSpent.Hours);
                        else if (timeSpent.TotalHours > 1)
                            strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} hours, {1} minutes.", timeSpent.Hours, timeSpent.Minutes);
                        else if (timeSpent.TotalMinutes > 1)
                            strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} minutes, {1} seconds.", timeSpent.Minutes, timeSpent.Seconds);
                        else
                            strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0:F2} seconds.", timeSpent.TotalSeconds);

                        strbWarnings.AppendLine("The data did not converge.");
                    }

                    reportgrid.Write(strMessage, ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Italic);
                    reportgrid.LineFeed(1);
                    reportgrid.LineFeed(1);

                    reportgrid.Write("Log-likelihood for this model", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write(dBestLogLikelihood, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(1);

                    reportgrid.Write("Log-likelihood for null model", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write(dNullLogLikelihood, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.LineBelow);
                    reportgrid.LineFeed(1);

                    reportgrid.Write("Difference", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write(dBestLogLikelihood - dNullLogLikelihood, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(1);

                    // Example: a null log-likelihood of -1000 and a model log-likelihood of -700
                    // give chi-square 600, percent certainty 30 and, with 10 variables, relative
                    // chi-square 60. CAIC adds VariableCount times (ln N + 1) to -2 times the
                    // log-likelihood, with N the total of all Y entries.
                    double chiSquare = 2 * (dBestLogLikelihood - dNullLogLikelihood);
                    double chiSquareRelative = chiSquare / Provider.VariableCount;
                    double caic = -2 * dBestLogLikelihood + Provider.VariableCount * (Math.Log(dSumResponses) + 1);
                    double dPercent = -100.0 * (dBestLogLikelihood - dNullLogLikelihood) / dNullLogLikelihood;

                    reportgrid.LineFeed(1);
                    reportgrid.Write("Percent Certainty", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write(dPercent, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(1);

                    reportgrid.Write("Consistent Akaike Info Criterion", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                    reportgrid.Write(caic, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                    reportgrid.LineFeed(1);
                    
                    reportgrid.Write("Chi-Square", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write(chiSquare, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(1);

                    reportgrid.Write("Relative Chi-Square", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write(chiSquareRelative, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(1);

                    // FinalUtilities keeps the coded vector, one entry per variable, because the
                    // outer Estimate multiplies it by each task's X. The expanded copy feeds only
                    // the report rows.
                    FinalUtilities = (double[])adUtilities.Clone();
                    double[] adUtilitiesExpanded = CBCEstimationHelpers.Expand(adUtilities, Provider.AttributeModel, Provider.NoneOption != ChoiceTaskNoneOption.None);

                    // Reads aadCovariances, which holds the inverse from the last ComputeGradient
                    // call; that call was evaluated at the utilities in force before that pass's
                    // step.
                    adStdErrors = GetStdErrors();

                    Trace.WriteLine(string.Format("EB: Aggregate solution finished in {0} iterations.", iIter + 1));

                    // write the header
                    string[] astrVariableLabels = Provider.VariableLabels.ToArray();

                    reportgrid.LineFeed(2);

                    // Column header for the parameter table; each row below writes a label,
                    // effect, standard error and t ratio in this order.
                    reportgrid.Write("Variable", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write("Effect", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write("Std Error", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.Write("t Ratio", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                    reportgrid.LineFeed(1);


                    // loop through all the main effects
                    int iCurrentLabelIdx = 0;
                    // One running index walks the labels, the expanded utilities and the standard
                    // errors together, so all three must share the order: main effects, then
                    // interactions by attribute pair, then None. Attributes coded as additivity
                    // constants get no rows here.
                    for (int iAtt = 0; iAtt < Provider.AttributeModel.AttributeCount; iAtt++)
                    {
                        if (Provider.AttributeModel.GetAttributeCodingMethod(iAtt) == AttributeCodingMethod.AdditivityConstant)
                            continue;

                        for (int iColIdx = 0; iColIdx < Provider.AttributeModel.GetCodedParameterCount(iAtt, VariableCodingMethod.Unary, true); iColIdx++)
                        {
                            reportgrid.Write(astrVariableLabels[iCurrentLabelIdx], ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                            reportgrid.Write(adUtilitiesExpanded[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                            // A standard error of 100 or more is shown as asterisks instead of a
                            // value and t ratio. Example: utility 0.6 with standard error 0.2
                            // prints a t ratio of 3.0.
                            if (adStdErrors[iCurrentLabelIdx] < 100)
                            {
                                reportgrid.Write(adStdErrors[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                                reportgrid.Write(adUtilitiesExpanded[iCurrentLabelIdx] / adStdErrors[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                            }
                            else
                            {
                                reportgrid.Write("*******", ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                                reportgrid.Write("*******", ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                            }
                            reportgrid.LineFeed(1);
                            
                            iCurrentLabelIdx++;
                        }
                        reportgrid.LineFeed(1);
                    }

                    // loop through all the interactions
                    for (int iAtt = 0; iAtt < Provider.AttributeModel.AttributeCount - 1; iAtt++)
                    {
                        // Pairs are visited with the lower-numbered attribute first, and each
                        // existing interaction contributes the product of both attributes'
                        // expanded counts; for example 3 by 4 expanded levels gives 12 rows.
                        int iColCount = Provider.AttributeModel.GetCodedParameterCount(iAtt, VariableCodingMethod.Unary, true);

                        for (int iAtt2 = iAtt + 1; iAtt2 < Provider.AttributeModel.AttributeCount; iAtt2++)
                        {
                            if (Provider.AttributeModel.DoesInteractionExist(iAtt, iAtt2))
                            {
                                int iRowCount = Provider.AttributeModel.GetCodedParameterCount(iAtt2, VariableCodingMethod.Unary, true);
                                int iNumInteractions = iColCount * iRowCount;

                                for (int iCol = 0; iCol < iNumInteractions; iCol++)
                                {
                                    reportgrid.Write(astrVariableLabels[iCurrentLabelIdx], ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                                    reportgrid.Write(adUtilitiesExpanded[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                                    if (adStdErrors[iCurrentLabelIdx] < 100)
                                    {
                                        reportgrid.Write(adStdErrors[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                                        reportgrid.Write(adUtilitiesExpanded[iCurrentLabelIdx] / adStdErrors[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                                    }
                                    else
                                    {
                                        reportgrid.Write("*******", ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                                        reportgrid.Write("*******", ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                                    }
                                    reportgrid.LineFeed(1);

                                    iCurrentLabelIdx++;
                                }
                                reportgrid.LineFeed(1);
                            }
                        }
                    }

                    // none parameter... if it exists
                    if (Provider.NoneOption != ChoiceTaskNoneOption.None)
                    {
                        // The None row, when present, comes after every interaction and uses the
                        // same index.
                        reportgrid.Write(astrVariableLabels[iCurrentLabelIdx], ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                        reportgrid.Write(adUtilitiesExpanded[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                        if (adStdErrors[iCurrentLabelIdx] < 100)
                        {
                            reportgrid.Write(adStdErrors[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                            reportgrid.Write(adUtilitiesExpanded[iCurrentLabelIdx] / adStdErrors[iCurrentLabelIdx], ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                        }
                        else
                        {
                            reportgrid.Write("*******", ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                            reportgrid.Write("*******", ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.None);
                        }
                        reportgrid.LineFeed(1);
                    }
                }
                catch (OperationCanceledException )
                {
                    // A cancel ends the method early with Canceled; the partial report rows stay
                    // in the grid.
                    lr = LogitResult.Canceled;
                }
                catch
                {
                    throw;
                }

                return lr;
            }

            /// <summary>
            /// Gathers the weight and response sums and the null log-likelihood over all respondents.
            /// </summary>
            private void Initialize()
            {
                // iterate through the respondents and gather the sums of the weights...
                dSumRespWeights = 0.0;
                // Every sum is reset here so the accumulation below starts from zero.
                dSumTaskWeights = 0.0;
                dSumResponses = 0.0;
                dNullLogLikelihood = 0.0;
                for (int iResp = 0; iResp < Provider.RespondentCount; iResp++)
                {
                    // Each respondent is fetched once to gather its weight, task count, response
                    // total and null contribution.
                    BuildRespondent br = Provider.GetRespondent(iResp);
                    this.dSumRespWeights += br.Weight;

                    double total = 0.0;
                    foreach (BuildRespondent.Task btask in br.Tasks)
                    {
                        dSumTaskWeights++;
                        total += btask.Y.Sum();
                        // Example: 10 respondents with 12 tasks of 4 alternatives give a null
                        // log-likelihood of -120 times ln 4, about -166.36.
                        dNullLogLikelihood -= Math.Log(btask.Y.Length);
                    }
                    dSumResponses += total;
                }

                // Checked before the division below; a zero sum would make dAvgRespWeight zero and
                // every later division by it infinite or NaN.
                if (dSumRespWeights == 0)
                    throw new Exception("The respondent weights sum to zero.  Please adjust the weighting.");
                dAvgRespWeight = dSumRespWeights / Provider.RespondentCount;
                // Expanded count, including None when the task has a None option; it sizes the
                // standard-error vector.
                iNumExpandedVariables = Provider.AttributeModel.GetCodedParameterCount(VariableCodingMethod.Unary, true, Provider.NoneOption != ChoiceTaskNoneOption.None);

                // Allocated once here; ComputeGradient zeroes and refills it on every pass.
                aadCovariances = new double[Provider.VariableCount][];
                for (int i = 0; i < Provider.VariableCount; i++)
                    aadCovariances[i] = new double[Provider.VariableCount];
            }

            /// <summary>
            /// Computes the gradient of the log-likelihood.
            /// </summary>
            /// <param name="adUtilities">A Vector of the utilities.</param>
            /// <returns>A Vector of values, one for each utility.</returns>
            private double[] ComputeGradient(double[] adUtilities, ref bool bIllConditioned)
            {
                // init array to zero
                double[] adGradient = new double[Provider.VariableCount];
                // Reused across tasks and zeroed per task below, so one allocation serves the
                // whole pass.
                double[] adExpectedX = new double[Provider.VariableCount];

                // adGradient will contain the result...
                // adGradient = SUM_RESP SUM_TASK [ W_RESP * (X - E[X]) * Y ]

                // init covariance matrix to zero
                aadCovariances.InitializeZero();

                // Over all tasks this builds g = sum of w times sum over i of y_i(x_i - xbar) and
                // H = sum of w times sum over i of p_i(x_i - xbar)(x_i - xbar)', with xbar the
                // probability-weighted mean row. When each task's Y sums to 1, H is the negative
                // Hessian of the logit log-likelihood and H inverse times g is the Newton step.
                for (int iResp = 0; iResp < Provider.RespondentCount; iResp++)
                {
                    BuildRespondent br = Provider.GetRespondent(iResp);
                    for (int iTask = 0; iTask < br.Tasks.Length; iTask++)
                    {
                        // X and Y are copied because X is centered in place below and the
                        // provider's task data must keep its original values.
                        double[,] aadX = br.Tasks[iTask].X.Copy();
                        double[] adYValues = (double[])br.Tasks[iTask].Y.Clone();

                        int iChoices = adYValues.Length; // includes none, if present

                        // Expected Values of Y
                        double[] adXBeta = MatrixMath.Multiply(aadX, adUtilities);
                        // Shares come from a softmax after subtracting the largest logit, which
                        // leaves the shares unchanged but keeps Exp from overflowing. Example:
                        // logits 2, 1, 0 shift to 0, -1, -2 and give shares 0.665, 0.245, 0.090.
                        double dMaxXBeta = adXBeta.Max();
                        double[] adYHat = adXBeta.Select(x => Math.Exp(x - dMaxXBeta)).ToArray();
                        adYHat = adYHat.Select(x => x / adYHat.Sum()).ToArray();

                        // Expected Values of X across all attribute levels and none

                        // Initialize expected value as sum =  P(C1) * C1 + P(C2) * C2 + ...
                        adExpectedX.InitializeZero();

                        // Expected row xbar: each column's values averaged with the predicted
                        // shares as weights.
                        for (int i = 0; i < iChoices; i++)
                            for (int j = 0; j < Provider.VariableCount; j++)
                                adExpectedX[j] += aadX[i, j] * adYHat[i];

                        // Subtract the expected value of X from the attribute level values
                        for (int i = 0; i < iChoices; i++)
                            for (int j = 0; j < Provider.VariableCount; j++)
                                aadX[i, j] -= adExpectedX[j];

                        // Finally, update the gradient (numerator of probability)
                        for (int i = 0; i < iChoices; i++)
                            for (int j = 0; j < Provider.VariableCount; j++)
                                adGradient[j] += br.Weight * aadX[i, j] * adYValues[i];

                        // Uses the centered rows, so it must run after the subtraction above. Each
                        // outer product is weighted by the predicted share p_i, not by the
                        // observed y_i, which makes it the model-implied covariance.
                        for (int i = 0; i < iChoices; i++)
                        {
                            double d = adYHat[i];
                            for (int par1 = 0; par1 < Provider.VariableCount; par1++)
                                for (int par2 = 0; par2 < Provider.VariableCount; par2++)
                                    aadCovariances[par1][par2] += br.Weight * aadX[i, par1] * aadX[i, par2] * d;
                        }
                    }
                }

                // Dividing g and H by the same average leaves the step H inverse times g
                // unchanged; it rescales only the matrix whose inverse later supplies the standard
                // errors, and the determinant tested below.
                if (dAvgRespWeight != 1.0)
                {
                    for (int i = 0; i < Provider.VariableCount; i++)
                    {
                        adGradient[i] /= dAvgRespWeight;
                        for (int j = 0; j < Provider.VariableCount; j++)
                            aadCovariances[i][j] /= dAvgRespWeight;
                    }
                }

                // ridge the diagonal of the log likelihood hessian matrix if the determinant is too small.
                int iTermCheck = 0;
                // The ridge starts at 1e-5 and grows by a factor of 1.25 each try, so the diagonal
                // gains 1e-5, then 1.25e-5, then 1.5625e-5, about 3.76e-5 in total after three
                // tries. The loop ends once the determinant reaches 1e-10 or after 10000 tries,
                // and any try marks the pass as ill-conditioned.
                double dRidge = 0.00001;
                double dRidgeMultiplier = 1.25;
                // invert the matrix
                for (iTermCheck = 0; iTermCheck < 10000 && MatrixMath.Determinant(aadCovariances) < 0.0000000001; iTermCheck++)
                {
                    bIllConditioned = true;
                    for (int i = 0; i < Provider.VariableCount; i++)
                        aadCovariances[i][i] += dRidge;
                    dRidge *= dRidgeMultiplier;
                }
                Trace.WriteLine(string.Format("Tries={0}", iTermCheck));
                // The inverse replaces the buffer, so after ridging, the matrix GetStdErrors reads
                // is the inverse of the ridged matrix.
                aadCovariances = MatrixMath.Inverse(aadCovariances);

                // Returns the Newton direction, which Estimate scales by dStep and then
                // constrains.
                return MatrixMath.Multiply(aadCovariances, adGradient);
            }

            /// <summary>
            /// Compute the LogLikelihood with the given utilities (variable weights)
            /// </summary>
            /// <param name="adUtilities">An Array of the utilities.</param>
            /// <returns>The log-likelihood value.</returns>
            private double ComputeLogLikelihood(double[] adUtilities)
            {
                // Sums the weighted task log-likelihoods and divides by the average weight,
                // matching the scaling applied to the gradient; with unit weights the result is
                // the plain sum.
                double dLogLike = 0.0;

                // Loop through the tasks
                for (int iResp = 0; iResp < Provider.RespondentCount; iResp++)
                {
                    BuildRespondent br = Provider.GetRespondent(iResp);
                    for (int iTask = 0; iTask < br.Tasks.Length; iTask++)
                        dLogLike += ComputeTaskLogLikelihood(
                            br.Tasks[iTask].X,
                            br.Tasks[iTask].Y,
                            adUtilities) * br.Weight;
                }
                return dLogLike / dAvgRespWeight;
            }

            /// <summary>
            /// Computes the LogLikelihood for the given Task and Utilities (variable weights)
            /// </summary>
            /// <param name="aadX">X is effects coded</param>
            /// <param name="adBetas">Variable Weights (the utilities)</param>
            private double ComputeTaskLogLikelihood(double[,] aadX, double[] adY, double[] adBetas)
            {
                // Number of choice options in the task
                int iChoices = aadX.RowCount();
                int iVariables = aadX.ColumnCount();

                // Compute [X * b]
                double[] adLogit = MatrixMath.Multiply(aadX, adBetas);

                // Shift all logits by subtracting the maximum value
                // All probabilities remain unchanged, but the shifting
                // helps prevent overflow or underflow of log-likelihood
                // calculation
                double dMaxLogit = adLogit.Max();
                // After the shift the largest logit is 0, so its exponent is 1 and the denominator
                // below is at least 1.
                for (int i = 0; i < iChoices; i++)
                    adLogit[i] -= dMaxLogit;

                // Numerator = EXP[x(n) * b]
                double dDenominator = 0;

                // Accumulates the product of exp(logit_i) raised to y_i, which equals exp of the
                // sum of y_i times logit_i. With a single 1 in Y it is the chosen alternative's
                // numerator; with fractional blended Y each alternative's log share is weighted by
                // its Y.
                double dExpLogitSum = 1.0;

                // calculate the sum of the exponents and the exponent of the sum
                for (int i = 0; i < iChoices; i++)
                {
                    // The returned log ratio equals the sum of y_i times logit_i minus the log of
                    // the sum of exp(logit_i). Example: shifted logits 0, -1, -2 with Y = 1, 0, 0
                    // give ln(1 / 1.5032) = -0.408.
                    dExpLogitSum *= Math.Pow(Math.Exp(adLogit[i]), adY[i]); //Math.Exp()=e^x - Exponential function
                    dDenominator += Math.Exp(adLogit[i]);    //sum of e^x
                }

                // return the log of the two values...
                return Math.Log(dExpLogitSum / dDenominator);  
            }

            /// <summary>
            /// Compute the standard error fr each variable in the fitted model.
            /// </summary>
            /// <returns>A Vector of values.</returns>
            private double[] GetStdErrors()
            {
                int i;
                // Two cursors: iCovariance walks the coded parameters, which are the rows of the
                // inverse matrix, while iIdx walks the expanded output, which has extra derived
                // entries. Entries never written stay 0.
                int iCovariance = 0;

                int iIdx = 0;
                double[] adStdErrors = new double[iNumExpandedVariables];

                // get the main effects
                for (i = 0; i < Provider.AttributeModel.AttributeCount; i++)
                {
                    AttributeCodingMethod cm = Provider.AttributeModel.GetAttributeCodingMethod(i);

                    switch (cm)
                    {
                        // Both cursors skip past the attribute, by the coded count for iCovariance
                        // and the expanded count for iIdx, leaving its output entries at 0.
                        case AttributeCodingMethod.PiecewiseLinearSpline:
                        case AttributeCodingMethod.PiecewiseLinearSplineFixedOrigin:
                        case AttributeCodingMethod.AdditivityConstant:
                            iCovariance += Provider.AttributeModel.GetCodedParameterCount(i, VariableCodingMethod.Unary, false);
                            iIdx += Provider.AttributeModel.GetCodedParameterCount(i, VariableCodingMethod.Unary, true);
                            continue;   // no standard error is displayed for these codings...

                        case AttributeCodingMethod.Categorical:
                            double dStdDev = 0;
                            // Remembers where this attribute's coded block starts so the inner
                            // loop can sum whole rows of it.
                            int iBegLevelCol = iCovariance;
                            // With L levels there are L - 1 coded parameters; each gets the root
                            // of its own variance, and dStdDev collects every entry of the (L-1)
                            // by (L-1) block. The last level's error is the root of that block
                            // sum, the variance of the sum of the coded effects. Example with L =
                            // 3: variances 0.04 and 0.05 with covariance -0.02 give 0.04 + 0.05 -
                            // 0.02 - 0.02 = 0.05, so the last level's error is 0.224.
                            for (int j = 0; j < Provider.AttributeModel.GetAttributeLevelCount(i) - 1; j++)
                            {
                                adStdErrors[iIdx] = Math.Sqrt(aadCovariances[iCovariance][iCovariance]);
                                for (int k = 0; k < (Provider.AttributeModel.GetAttributeLevelCount(i) - 1); k++)
                                    dStdDev += aadCovariances[iCovariance][iBegLevelCol + k];

                                iIdx++;
                                iCovariance ++;
                            }

                            // finish off the last category by computing it
                            adStdErrors[iIdx++] = Math.Sqrt(dStdDev);
                            break;

                        case AttributeCodingMethod.ContinuousSpline:
                        case AttributeCodingMethod.ContinuousValue:
                            // A continuous attribute has one coded and one expanded parameter, so
                            // both cursors advance by one.
                            adStdErrors[iIdx++] = Math.Sqrt(aadCovariances[iCovariance][iCovariance]);
                            iCovariance++;
                            break;
                    }
                    
                }

                // Interaction pairs follow the same order as the report. Here att2 is the
                // lower-numbered attribute; its level count, or 1 if continuous, sets iColOffset,
                // the grid's rows, while att1's count sets iRowOffset, the grid's columns.
                for (int att2 = 0; att2 < Provider.AttributeModel.AttributeCount - 1; att2++)
                {
                    int iColOffset = Provider.AttributeModel.GetAttributeLevelCount(att2);
                    if (Provider.AttributeModel.GetAttributeCodingMethod(att2) == AttributeCodingMethod.ContinuousSpline ||
                        Provider.AttributeModel.GetAttributeCodingMethod(att2) == AttributeCodingMethod.ContinuousValue)
                        iColOffset = 1;

                    for (int att1 = att2 + 1; att1 < Provider.AttributeModel.AttributeCount; att1++)
                    {
                        if (Provider.AttributeModel.DoesInteractionExist(att2, att1))
                        {
                            int iRowOffset = Provider.AttributeModel.GetAttributeLevelCount(att1);
                            if (Provider.AttributeModel.GetAttributeCodingMethod(att1) == AttributeCodingMethod.ContinuousSpline ||
                                Provider.AttributeModel.GetAttributeCodingMethod(att1) == AttributeCodingMethod.ContinuousValue)
                                iRowOffset = 1;

                            // get the interaction between the two attributes
                            int iStartCov = iCovariance;
                            // Both cursors are saved because the grid is walked twice.
                            int iIdxSave = iIdx;
                            // The first pass fills each cell backed by a coded parameter with the
                            // root of its variance. Cells in the last row of a categorical att2 or
                            // the last column of a categorical att1 are skipped here and derived
                            // in the second pass. iIdx advances for every cell, iCovariance only
                            // for coded ones.
                            for (int row = 0; row < iColOffset; row++)
                            {
                                for (int col = 0; col < iRowOffset; col++)
                                {
                                    // trim off the unwanted variables	from the last row/col...
                                    bool bInclude = true;

                                    if (Provider.AttributeModel.GetAttributeCodingMethod(att2) == AttributeCodingMethod.Categorical && 
                                        row == iColOffset - 1)
                                        bInclude = false;
                                    if (Provider.AttributeModel.GetAttributeCodingMethod(att1) == AttributeCodingMethod.Categorical &&
                                        col == iRowOffset - 1)
                                        bInclude = false;

                                    if (bInclude == true)
                                    {
                                        adStdErrors[iIdx] = Math.Sqrt(aadCovariances[iCovariance][iCovariance]);
                                        iCovariance++;
                                    }

                                    iIdx++;
                                }
                            }


                            // fixup the covariance count because of the interaction variables
                            iCovariance = iStartCov; iIdx = iIdxSave;
                            // The second pass rewinds both cursors and advances iCovariance the
                            // same way, so at each derived cell the coded entries it depends on
                            // sit at known offsets behind the cursor.
                            for (int row = 0; row < iColOffset; row++)
                            {
                                // do the stderr for the ijK element (last column freq)
                                // if the column is categorical .AND. the last row
                                bool bColLabelCat = Provider.AttributeModel.GetAttributeCodingMethod(att2) ==
                                                AttributeCodingMethod.Categorical && row == iColOffset - 1;

                                for (int col = 0; col < iRowOffset; col++)
                                {
                                    bool bRowLabelCat =  Provider.AttributeModel.GetAttributeCodingMethod(att1) == AttributeCodingMethod.Categorical && 
                                                        col == iRowOffset - 1;

                                    // if either label is categorical...
                                    if (bRowLabelCat || bColLabelCat)
                                    {
                                        // Example with both attributes categorical and 3 levels
                                        // each, so 4 coded entries s to s+3 stored row by row: row
                                        // 0's last cell sums s and s+1; row 1's last cell sums s+2
                                        // and s+3; in the last row, column 0 sums s and s+2 with
                                        // step 2, column 1 sums s+1 and s+3, and the corner sums
                                        // all four.
                                        if (bRowLabelCat == true && bColLabelCat == true)
                                            adStdErrors[iIdx] = SumError(iStartCov, iStartCov + ((iColOffset - 1) * (iRowOffset - 1)) - 1, 1);
                                        else if (bRowLabelCat == true)
                                            adStdErrors[iIdx] = SumError(iCovariance - iRowOffset + 1, iCovariance - 1, 1);
                                        else if (bColLabelCat == true)
                                        {
                                            // In the last row, stepping by iRowOffset - 1 picks
                                            // one column of the coded block, and incrementing
                                            // iCovariance slides that window one column right for
                                            // the next cell. When att1 is not categorical, the
                                            // iColOffset - 1 entries just behind the cursor are
                                            // summed instead.
                                            if (Provider.AttributeModel.GetAttributeCodingMethod(att1) == AttributeCodingMethod.Categorical)
                                            {
                                                adStdErrors[iIdx] = SumError(iCovariance - ((iColOffset - 1) * (iRowOffset - 1)), iCovariance - 1, iRowOffset - 1);
                                                iCovariance ++;
                                            }
                                            else
                                                adStdErrors[iIdx] = SumError(iCovariance - iColOffset + 1, iCovariance - 1, 1);
                                        }
                                    }
                                    else
                                        iCovariance ++;

                                    iIdx ++;
                                }
                            }

                            // Leaves iCovariance at the start of the next term: past the
                            // (C-1)(R-1) block when both attributes are categorical, past C - 1 or
                            // R - 1 entries when only one is; when neither is, the second pass
                            // already moved it past every cell.
                            if (Provider.AttributeModel.GetAttributeCodingMethod(att2) == AttributeCodingMethod.Categorical && 
                                Provider.AttributeModel.GetAttributeCodingMethod(att1) == AttributeCodingMethod.Categorical)
                                iCovariance = iStartCov + ((iColOffset - 1) * (iRowOffset - 1));
                            else
                            {
                                if (Provider.AttributeModel.GetAttributeCodingMethod(att2) == AttributeCodingMethod.Categorical)
                                    iCovariance = iStartCov + (iColOffset - 1);
                                else
                                {
                                    if (Provider.AttributeModel.GetAttributeCodingMethod(att1) == AttributeCodingMethod.Categorical)
                                        iCovariance = iStartCov + (iRowOffset - 1);
                                }
                            }
                        }
                    }
                }

                // std error for None.
                if(Provider.NoneOption != ChoiceTaskNoneOption.None)
                    adStdErrors[iIdx] = Math.Sqrt(aadCovariances[iCovariance][iCovariance]);

                return adStdErrors;
            }

            /// <summary>
            /// Sums every entry of the sub-block whose rows and columns both run from iStart to
            /// iEnd in steps of iStep, then takes the root. Starting from Double.Epsilon keeps an
            /// all-zero block from returning exactly 0, and an empty range (iEnd below iStart)
            /// returns the root of that tiny value.
            /// </summary>
            private double SumError(int iStart, int iEnd, int iStep)
            {
                double dElem = Double.Epsilon;
                for (int par1 = iStart; par1 <= iEnd; par1 += iStep)
                    for (int par2 = iStart; par2 <= iEnd; par2 += iStep)
                        dElem += aadCovariances[par1][par2];

                return Math.Sqrt(dElem);
            }
        }

        /// <summary>
        /// Single-respondent logit with the same Newton step, acceptance test and step shrinking as
        /// Aggregate. Estimate must run first because it sets Respondent and Provider and calls
        /// Initialize.
        /// </summary>
        private class Individual
        {
            #region MEMBERS
            private BuildRespondent Respondent;
            private IEmpiricalBayesDataProvider Provider;

            private ConstraintAlgorithm constraints = null;
            private double[][] aadCovariances = null;
            private double dNullLogLikelihood = 0;

            #endregion
            /// <summary>
            /// Estimate the parameters for a single respondent using individual logit.
            /// </summary>
            public LogitResult Estimate(BuildRespondent resp, IEmpiricalBayesDataProvider provider, IEnumerable<Constraint> constraints, IEmpiricalBayesProgress progress, IReportGrid reportgrid, ref double dFit, ref double[] adFinalUtilities)
            {
                LogitResult lr = LogitResult.Success;
                try
                {
                    Respondent = resp;
                    Provider = provider;

                    // The constraint list passed in already combines the provider's constraints
                    // with the ones derived from this respondent's ratings.
                    this.constraints = ConstraintAlgorithm.CreateConstraintAlgorithm(constraints, VariableCodingMethod.Unary, Provider.AttributeModel, Provider.VariableCount);
                    this.constraints.TyingOffsetValue = 0.01;

                    Initialize();

                    // Each respondent starts from the constrained zero vector, not from the pooled
                    // utilities; the pooled model enters only through the blended Y values.
                    double[] adNewUtilities = this.constraints.Constrain(new double[Provider.VariableCount]);
                    double[] adCandidateUtilities = new double[Provider.VariableCount];

                    // init array to zero
                    double[] adGradient = new double[Provider.VariableCount];

                    double dPreviousLogLikelihood = dNullLogLikelihood;
                    double dBestLogLikelihood = dNullLogLikelihood;

                    // Every respondent starts from the provider's full step, and shrinking
                    // persists across this respondent's passes only.
                    double dStep = Provider.StepValue;

                    int iIter = 0;

                    // A rejected step decrements iIter before continue, so shrink retries are not
                    // counted against MaxIterations.
                    for (iIter = 0; iIter < Provider.MaxIterations; iIter++)
                    {
                        bool bIllConditionedPass = false;

                        // 2) Compute the gradient to determine the direction
                        adGradient = ComputeGradient(adNewUtilities, ref bIllConditionedPass);

                        // Set the new utilities by taking a step beyond the current value in the approximated gradient direction
                        for (int i = 0; i < Provider.VariableCount; i++)
                            adCandidateUtilities[i] = adNewUtilities[i] + dStep * adGradient[i];

                        // Constrained values
                        adCandidateUtilities = this.constraints.Constrain(adCandidateUtilities);

                        // Compute the new logLikelihood 
                        double dLogLikelihood = ComputeLogLikelihood(adCandidateUtilities);

                        // Ties are kept, as in the pooled search; the copy updates adNewUtilities
                        // in place for the next gradient.
                        if (dLogLikelihood >= dBestLogLikelihood)
                        {
                            dBestLogLikelihood = dLogLikelihood;
                            adCandidateUtilities.CopyTo(adNewUtilities, 0);
                        }
                        else
                        {
                            if (dStep > 0.1)
                            {
                                dStep -= 0.1;
                                iIter--;
                                continue;
                            }
                            else
                            {
                                // If even the first pass's smallest step lowers the likelihood,
                                // the worse candidate is still kept, so the respondent does not
                                // end at the start vector. dBestLogLikelihood then stays at the
                                // null value, which gives a reported fit of 0.
                                if (iIter == 0)
                                    adNewUtilities = (double[])adCandidateUtilities.Clone();

                                break;
                            }
                        }

                        // Per-task RLH for this respondent: the best log-likelihood is divided by
                        // the task count before exponentiating, and an infinite value is capped at
                        // double.MaxValue.
                        var dFitStat = Math.Exp(dBestLogLikelihood / Respondent.Tasks.Length);
                        if (double.IsPositiveInfinity(dFitStat) || double.IsNegativeInfinity(dFitStat))
                            dFitStat = double.MaxValue;

                        Trace.WriteLine(string.Format("Resp {2} Iteration {0}  Log-likelihood = {1}", iIter + 1, dBestLogLikelihood, resp.ID));

                        // Stops once a kept step gained less than ConvergenceLimit; otherwise the
                        // new best becomes the baseline for the next gain.
                        if (dBestLogLikelihood - dPreviousLogLikelihood < Provider.ConvergenceLimit)
                        {
                            Trace.WriteLine(string.Format("EB: Respondent {0} converged.", resp.ID));
                            break;
                        }
                        else
                            dPreviousLogLikelihood = dBestLogLikelihood;

                        if (dFitStat > .99999)
                            break;

                        // Stops once any kept utility exceeds ParameterCutoff in absolute value;
                        // the check looks at the vector already kept, so the over-limit values
                        // remain in the result.
                        if (adNewUtilities.Any(d => Math.Abs(d) > Provider.ParameterCutoff))
                        {
                            Trace.WriteLine(string.Format("EB: Respondent {0} broke out because of a parameter greater than {1}", resp.ID, Provider.ParameterCutoff ));
                            break;
                        }

                        // As in the pooled search, the ridge check runs after the step was kept,
                        // so the ridged step stays and the run ends as IllConditioned.
                        if (bIllConditionedPass == true)
                        {
                            lr = LogitResult.IllConditioned;
                            Trace.WriteLine(string.Format("EB: Respondent {0} is ill-conditioned", resp.ID));
                            break;
                        }

                        if (progress.CheckForCancel())
                            throw new OperationCanceledException();
                    }

                    // Only a run that used up MaxIterations is marked DidNotConverge; the outer
                    // Estimate tracks only the IllConditioned outcome from this result.
                    if(iIter >= Provider.MaxIterations)
                        lr = LogitResult.DidNotConverge;

                    // Fit is 1 minus the ratio of the best to the null log-likelihood. Example:
                    // null -16.6 and best -8.3 give 0.5, and a run that never improved on the null
                    // gives 0.
                    dFit = (dNullLogLikelihood - dBestLogLikelihood) / dNullLogLikelihood;
                    // The stored utilities are expanded, with None included when present, which
                    // matches the iUtilCount entries the results store was created with.
                    adFinalUtilities = CBCEstimationHelpers.Expand(adNewUtilities, Provider.AttributeModel, Provider.NoneOption != ChoiceTaskNoneOption.None);

                    string strID = resp.ID;
                    // An asterisk after the ID ties this row to the footnote written after the
                    // respondent loop.
                    if (lr == LogitResult.IllConditioned)
                        strID += "*";

                    reportgrid.Write(strID, ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                    reportgrid.Write(dFit, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                    reportgrid.Write(dBestLogLikelihood, ReportGridAlignment.Right, ReportGridFontStyle.Regular, ReportGridCellStyles.Bold);
                    reportgrid.LineFeed(1);

                    Trace.WriteLine(string.Format("EB: Respondent {0} finished in {1} iterations.", resp.ID, iIter + 1));

                }
                catch
                {
                    throw;
                }

                return lr;
            }

            /// <summary>
            /// Computes the null log-likelihood of the respondent and allocates the covariance matrix.
            /// </summary>
            private void Initialize()
            {
                // iterate through the tasks and gather the null log-likelihood...
                dNullLogLikelihood = 0.0;
                // Starts the null log-likelihood from zero for this respondent; Initialize runs
                // once per Individual.
                double total = 0.0;
                foreach (BuildRespondent.Task btask in Respondent.Tasks)
                {
                    total += btask.Y.Sum();
                    // Example: 12 tasks of 3 alternatives give -12 times ln 3, about -13.18.
                    dNullLogLikelihood -= Math.Log(btask.Y.Length);
                }

                aadCovariances = new double[Provider.VariableCount][];
                for (int i = 0; i < Provider.VariableCount; i++)
                    aadCovariances[i] = new double[Provider.VariableCount];
            }

            /// <summary>
            /// Computes the gradient of the log-likelihood.
            /// </summary>
            /// <param name="adUtilities">A Vector of the utilities.</param>
            /// <returns>A Vector of values, one for each utility.</returns>
            private double[] ComputeGradient(double[] adUtilities, ref bool bIllConditioned)
            {
                // init array to zero
                double[] adGradient = new double[Provider.VariableCount];
                // Reused across tasks and zeroed per task below.
                double[] adExpectedX = new double[Provider.VariableCount];

                // adGradient will contain the result...
                // adGradient = SUM_TASK [ W_RESP * (X - E[X]) * Y ]

                // init covariance matrix to zero
                aadCovariances.InitializeZero();

                // Same accumulation as the pooled version, but over this respondent's tasks only.
                // The weight multiplies both g and H, so apart from the ridge it cancels in H
                // inverse times g, and there is no division by an average weight.
                for (int iTask = 0; iTask < Respondent.Tasks.Length; iTask++)
                {
                    // Copies keep the respondent's blended Y and X intact while X is centered in
                    // place.
                    double[,] aadX = Respondent.Tasks[iTask].X.Copy();
                    double[] adYValues = (double[])Respondent.Tasks[iTask].Y.Clone();

                    int iChoices = adYValues.Length; // includes none, if present

                    // Expected Values of Y
                    double[] adXBeta = MatrixMath.Multiply(aadX, adUtilities);
                    // Max-shifted softmax, as in the pooled gradient, so large utilities do not
                    // overflow Exp.
                    double dMaxXBeta = adXBeta.Max();
                    double[] adYHat = adXBeta.Select(x => Math.Exp(x - dMaxXBeta)).ToArray();
                    adYHat = adYHat.Select(x => x / adYHat.Sum()).ToArray();

                    // Expected Values of X across all attribute levels and none

                    // Initialize expected value as sum =  P(C1) * C1 + P(C2) * C2 + ...
                    adExpectedX.InitializeZero();

                    for (int i = 0; i < iChoices; i++)
                        for (int j = 0; j < Provider.VariableCount; j++)
                            adExpectedX[j] += aadX[i, j] * adYHat[i];

                    // Subtract the expected value of X from the attribute level values
                    for (int i = 0; i < iChoices; i++)
                        for (int j = 0; j < Provider.VariableCount; j++)
                            aadX[i, j] -= adExpectedX[j];

                    // Finally, update the gradient (numerator of probability)
                    for (int i = 0; i < iChoices; i++)
                        for (int j = 0; j < Provider.VariableCount; j++)
                            adGradient[j] += Respondent.Weight * aadX[i, j] * adYValues[i];

                    // Uses the centered rows, so it must follow the subtraction above; each outer
                    // product is weighted by the predicted share.
                    for (int i = 0; i < iChoices; i++)
                    {
                        double d = adYHat[i];
                        for (int par1 = 0; par1 < Provider.VariableCount; par1++)
                            for (int par2 = 0; par2 < Provider.VariableCount; par2++)
                                aadCovariances[par1][par2] += Respondent.Weight * aadX[i, par1] * aadX[i, par2] * d;
                    }
                }

                // ridge the diagonal of the log likelihood hessian matrix if the determinant is too small.
                int iTermCheck = 0;
                // Same ridge schedule as the pooled model: start at 1e-5, grow by 1.25 each try,
                // at most 10000 tries, stopping once the determinant reaches 1e-10.
                double dRidge = 0.00001;
                double dRidgeMultiplier = 1.25;
                // invert the matrix
                for (iTermCheck = 0; iTermCheck < 10000 && MatrixMath.Determinant(aadCovariances) < 0.0000000001; iTermCheck++)
                {
                    bIllConditioned = true;
                    for (int i = 0; i < Provider.VariableCount; i++)
                        aadCovariances[i][i] += dRidge;
                    dRidge *= dRidgeMultiplier;
                }
                Trace.WriteLine(string.Format("Tries={0}", iTermCheck));
                // The inverse replaces the buffer, which the next call zeroes and reuses as its
                // accumulator.
                aadCovariances = MatrixMath.Inverse(aadCovariances);

                // Newton direction for this respondent, scaled by dStep in Estimate.
                return MatrixMath.Multiply(aadCovariances, adGradient);
            }

            /// <summary>
            /// Compute the LogLikelihood with the given utilities (variable weights)
            /// </summary>
            /// <param name="adUtilities">An Array of the utilities.</param>
            /// <returns>The log-likelihood value.</returns>
            private double ComputeLogLikelihood(double[] adUtilities)
            {
                // Each task's log-likelihood is multiplied by the respondent's weight and there is
                // no division by an average, so the result scales with the weight.
                double dLogLike = 0;

                // Loop through the tasks
                for (int i = 0; i < Respondent.Tasks.Length; i++)
                    dLogLike += ComputeTaskLogLikelihood(Respondent.Tasks[i].X, Respondent.Tasks[i].Y, adUtilities) *
                                     Respondent.Weight;

                return dLogLike;
            }

            /// <summary>
            /// Computes the LogLikelihood for the given Task and Utilities (variable weights)
            /// </summary>
            /// <param name="aadX">X is effects coded</param>
            /// <param name="adBetas">Variable Weights (the utilities)</param>
            private double ComputeTaskLogLikelihood(double[,] aadX, double[] adY, double[] adBetas)
            {
                // Number of choice options in the task
                int iChoices = aadX.RowCount();
                int iVariables = aadX.ColumnCount();

                // Compute [X * b]
                double[] adLogit = MatrixMath.Multiply(aadX, adBetas);

                // Shift all logits by subtracting the maximum value
                // All probabilities remain unchanged, but the shifting
                // helps prevent overflow or underflow of log-likelihood
                // calculation
                double dMaxLogit = adLogit.Max();
                // The shift leaves the largest logit at 0, keeping every Exp at or below 1.
                for (int i = 0; i < iChoices; i++)
                    adLogit[i] -= dMaxLogit;

                // Numerator = EXP[x(n) * b]
                double dDenominator = 0;

                // Holds exp of the sum of y_i times logit_i; with fractional blended Y each
                // alternative contributes in proportion to its Y.
                double dExpLogitSum = 1.0;

                // Denominator = SUM[EXP(x(n)*b)]
                // Compute [EXP(x(n) * n )]
                for (int i = 0; i < iChoices; i++)
                {
                    // The returned value is the sum of y_i times logit_i minus the log of the sum
                    // of exp(logit_i); for Y = 1, 0 and shifted logits 0, -1 the result is ln(1 /
                    // 1.368) = -0.313.
                    dExpLogitSum *= Math.Pow(Math.Exp(adLogit[i]), adY[i]); //Math.Exp()=e^x - Exponential function
                    dDenominator += Math.Exp(adLogit[i]);    //sum of e^x
                }

                // return the log of the two values...
                return Math.Log(dExpLogitSum / dDenominator);
            }
        }
        #endregion

        /// <summary>
        /// Private so that instances exist only through the static Estimate, which hands one out
        /// only after a successful run.
        /// </summary>
        private EmpiricalBayes()
        {
        }

        /// <summary>
        /// Releases the results store if Estimate created it, and clears the reference.
        /// </summary>
        ~EmpiricalBayes()
        {
            if (filUtilities != null)
            {
                filUtilities.Dispose();
                filUtilities = null;
            }
        }


        #region PUBLIC METHODS & PROPS
        /// <summary>
        /// Gets the fit and logit parameters for a particular respondent
        /// </summary>
        /// <param name="idx">The index of the respondent (0 based).</param>
        /// <param name="dFit">Fit of the respondent.</param>
        /// <param name="adUtilities">Computed utilities for the respondent.</param>
        public void GetUtilities(int idx, ref double dFit, ref double[] adUtilities)
        {
            // A null array is replaced by one of iUtilCount entries and a supplied array is passed
            // through as is; draw slot 0 is the only slot created.
            if (adUtilities == null)
                adUtilities = new double[iUtilCount];

            filUtilities.Get(idx, 0, ref dFit, ref adUtilities);
        }

        /// <summary>
        /// Gets the number of respondents.
        /// </summary>
        public int RespondentCount { get; private set; }

        /// <summary>
        /// Estimates and returns an IEmpiricalBayesUtilities pointer.
        /// </summary>
        /// <param name="provider">Queries interface for data.</param>
        public static LogitResult Estimate(IEmpiricalBayesDataProvider provider, IEmpiricalBayesProgress progress, IReportGrid reportgrid, ref IEmpiricalBayesUtilities utilities)
        {
            // A fresh instance per call, so no results carry over between runs.
            EmpiricalBayes ce = new EmpiricalBayes();
            LogitResult lr = ce.Estimate(provider, progress,  reportgrid);
            // The private Estimate returns either Success or Canceled, and other failures
            // propagate as exceptions, so a canceled run leaves utilities null.
            if (lr == LogitResult.Success)
            {
                utilities = ce;
                return lr;
            }

            utilities = null;
            return lr;
        }
        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Estimates EB Utilities
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="progress"></param>
        /// <param name="reportgrid"></param>
        private LogitResult Estimate(IEmpiricalBayesDataProvider provider, IEmpiricalBayesProgress progress, IReportGrid reportgrid )
        {
            // Progress is shown before any work so the pooled stage's messages are visible.
            progress.ShowProgress();
            LogitResult logitResult = LogitResult.Success;
            // Without a caller's grid the output goes to a fresh ReportGridData, so the writing
            // code below needs no null checks.
            if (reportgrid == null)
                reportgrid = new ReportGridData();

            try
            {
                // Writing is opened once for both tabs and closed in the finally block.
                reportgrid.BeginWriting(false, "");
                Aggregate agg = new Aggregate();
                // Only a canceled pooled run stops the process; IllConditioned or DidNotConverge
                // still continue with whatever utilities the pooled search reached.
                if (agg.Estimate(provider, progress, reportgrid) == LogitResult.Canceled)
                    throw new OperationCanceledException();

                // Coded pooled utilities, one per variable, used below to predict each task's
                // shares.
                double[] adFinalUtilities = agg.FinalUtilities;

                reportgrid.AddTab("Individual Results");

                // Header of the per-respondent table; each Individual.Estimate call appends one
                // row with ID, fit and log-likelihood.
                reportgrid.Write("Respondent", ReportGridAlignment.Left, ReportGridFontStyle.Bold, ReportGridCellStyles.Bold | ReportGridCellStyles.LineBelow);

                reportgrid.Write("Fit", ReportGridAlignment.Right, ReportGridFontStyle.Bold, ReportGridCellStyles.Bold | ReportGridCellStyles.LineBelow);
                reportgrid.Write("Log-likelihood", ReportGridAlignment.Right, ReportGridFontStyle.Bold, ReportGridCellStyles.Bold | ReportGridCellStyles.LineBelow);
                reportgrid.LineFeed(1);

                // Both counts must be set before the store is created, since the store is sized by
                // respondents, one draw slot, and the expanded utility count.
                RespondentCount = provider.RespondentCount;
                iUtilCount = provider.AttributeModel.GetCodedParameterCount(VariableCodingMethod.Unary, true, provider.NoneOption != ChoiceTaskNoneOption.None);

                filUtilities = CumulativeDraws.Create(provider.RespondentCount, 1, iUtilCount);

                DateTime dtStart = DateTime.Now;

                progress.AddMessage("Estimating individual utilities...", 0);

                bool bIllCond = false;

                // Respondents are processed in index order, and the store row matches the
                // respondent index.
                for (int iResp = 0; iResp < provider.RespondentCount; iResp++)
                {
                    progress.AddMessage(string.Format("Estimating respondent {0} of {1}...", iResp + 1, provider.RespondentCount), (iResp * 1.0) / provider.RespondentCount);

                    BuildRespondent resp = provider.GetRespondent(iResp);

                    // One row of level ratings per attribute for this respondent, turned into
                    // order constraints below.
                    double[][] adRatings = provider.GetRespondentRatings(iResp);

                    List<Constraint> constraints = new List<Constraint>();

                    // Provider constraints are optional; a null or empty list adds none.
                    if (provider.Constraints != null && provider.Constraints.Count() > 0)
                        constraints.AddRange(provider.Constraints);

                    // Rating constraints are appended after the shared ones, so each respondent's
                    // list differs only in this part.
                    constraints.AddRange(ConvertRatingsToConstraints(adRatings, provider.AttributeModel));

                    // Blends each task's observed responses with the pooled model's predicted
                    // shares before the individual fit.
                    for (int iSet = 0; iSet < resp.Tasks.Length; iSet++)
                    {
                        // blend each task's responses with the aggregate probability of each item on the card

                        double[] adProb = MatrixMath.Multiply(resp.Tasks[iSet].X, adFinalUtilities).Select(d => Math.Exp(d)).ToArray();
                        double sumProb = adProb.Sum();
                        adProb = adProb.Select(d => d / sumProb).ToArray();

                        if (adProb.Any(s => double.IsNaN(s)))
                            throw new Exception("An error has occurred in computing the shares.  The absolute magnitude of the product utilities is outside the capability of this estimation method.  Please contact Northwind Analytics for more information.");

                        // Observed responses are first scaled to sum to 1; a task whose Y sums to
                        // zero would turn every entry into NaN here.
                        sumProb = resp.Tasks[iSet].Y.Sum();
                        double[] adY = resp.Tasks[iSet].Y.Select(y => y / sumProb).ToArray();

                        // Adds Lambda times the pooled share to each normalized response, writing
                        // into the task's own Y array that Individual.Estimate reads. Example: Y =
                        // 1, 0, 0, Lambda 0.5 and shares 0.5, 0.3, 0.2 give 1.25, 0.15, 0.10.
                        for (int iCh = 0; iCh < resp.Tasks[iSet].Y.Length; iCh++)
                            resp.Tasks[iSet].Y[iCh] = adY[iCh] + provider.Lambda * adProb[iCh];

                        // Renormalizes so the blended Y sums to 1; the example above sums to 1.5
                        // and becomes 0.833, 0.100, 0.067.
                        sumProb = resp.Tasks[iSet].Y.Sum();
                        resp.Tasks[iSet].Y = resp.Tasks[iSet].Y.Select(y => y / sumProb).ToArray();
                    }

                    // A fresh Individual per respondent, so no state carries over between fits.
                    Individual ind = new Individual();
                    double dFit = 0;
                    double[] adUtilities = null;
                    // bIllCond becomes true if any respondent needed a ridge; it only ever turns
                    // on.
                    bIllCond |= ind.Estimate(resp, provider, constraints, progress, reportgrid, ref dFit, ref adUtilities) == LogitResult.IllConditioned;
                    // Stores the fit and expanded utilities in this respondent's row at draw slot
                    // 0, which GetUtilities reads back.
                    filUtilities.Set(iResp, 0, dFit, adUtilities);

                    // Polled once per respondent, in addition to the polling inside each fit.
                    if (progress.CheckForCancel())
                        throw new OperationCanceledException();
                }

                reportgrid.LineFeed(1);

                // Covers only the individual stage, timed from just before the respondent loop.
                TimeSpan ts = DateTime.Now - dtStart;

                reportgrid.Write(string.Format("Time to estimate individual utilities was {0}", ts.ToHourlyTimeString()), ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Italic);

                // The footnote explains the asterisk added to the IDs of ill-conditioned
                // respondents.
                if (bIllCond == true)
                {
                    reportgrid.LineFeed(2);
                    reportgrid.Write("* Respondent data was ill-conditioned and a ridge adjustment was performed.", ReportGridAlignment.Left, ReportGridFontStyle.Regular, ReportGridCellStyles.Italic);
                }
            }
            catch (OperationCanceledException )
            {
                // A cancel in either stage ends here as Canceled, so the static Estimate returns
                // no utilities.
                logitResult = LogitResult.Canceled;
            }
            catch (Exception )
            {
                throw;
            }
            finally
            {
                // Runs on success, cancel and error alike, pairing with BeginWriting.
                reportgrid.FinishedWriting();
            }

            return logitResult;
        }


        /// <summary>
        /// Converts respondent-estimated rating values to equivalent constraints.
        /// </summary>
        /// <param name="aadLevelRatings">
        /// A two-dimensional jagged array, one row per attribute, with each column containing the estimated rating value.
        /// </param>
        /// <param name="attinfo">The source data</param>
        private IEnumerable<Constraint> ConvertRatingsToConstraints(double[][] aadLevelRatings, IAttributeInfo attinfo)
        {
            // For each attribute, levels are grouped by distinct nonzero rating, and every level
            // in a rating group must rank above every level in the next lower group.
            List<Constraint> constraints = new List<Constraint>();

            // for each attribute
            for (int iAtt = 0; iAtt < attinfo.AttributeCount; iAtt++)
            {
                // Row iAtt holds one rating per level of that attribute, indexed by level
                // position.
                double[] ratingValues = aadLevelRatings[iAtt];

                // find duplicate rating values, and set lower level by default pref constraint
                // ignore true zeros added by tying
                Dictionary<double, List<int>> dictAllLevels = new Dictionary<double, List<int>>();

                // Zero ratings are skipped, so unrated levels get no constraint; each remaining
                // value maps to the level positions that carry it.
                foreach (double pref in ratingValues.Distinct().Where(d => d != 0))
                    dictAllLevels[pref] = ratingValues.IndicesOf(d => d == pref).ToList();

                // Sorted from highest to lowest rating, so adjacent entries are consecutive ranks.
                double[] adLevelList = dictAllLevels.Keys.OrderByDescending(d => d).ToArray();

                // Only adjacent ranks are linked and equal ratings get no constraint between them.
                // Example: ratings 3, 1, 3, 0, 2 give ranks 3, 2, 1, so levels 1 and 3 are placed
                // above level 5, and level 5 above level 2, all as 1-based numbers with the
                // higher-rated level first.
                for (int iIdx = 0; iIdx < adLevelList.Length - 1; iIdx++)//duplicate levels
                {
                    foreach (int iHigh in dictAllLevels[adLevelList[iIdx]])
                        foreach (int iLow in dictAllLevels[adLevelList[iIdx + 1]])
                            constraints.Add(new LevelConstraint(iAtt + 1, iHigh + 1, iLow + 1));
                }
            }
            return constraints;
        } 
        #endregion
    }
}
