/*
 * Fits a multinomial logit model to choice-task data by Newton-style iteration and writes a text
 * report of fit statistics and per-parameter estimates. The static Estimate creates a private
 * instance, runs the instance Estimate, and then copies out utilities, standard errors, summary
 * statistics and warning text. The instance Estimate stores the provider, builds a constraint
 * algorithm and calls Initialize for totals and the null log-likelihood. It then loops:
 * ComputeGradient returns a step direction and leaves the inverted information matrix in
 * aadCovariances, and the step is constrained and kept only if ComputeLogLikelihood does not fall.
 * GetStdErrors, the D-efficiency and the covariance report all read the matrix that the last
 * ComputeGradient call left in aadCovariances, so they must run after the iteration.
 */
namespace BRASATEC.Analysis.CBC {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BRASATEC.Data;
    using BRASATEC.Data.CBC;
    using BRASATEC.Data.Conjoint;
    using System.Text;

    /// <summary>
    /// Holds the state of one estimation run; the constructor is private, so each run goes through
    /// the static Estimate and starts from fresh fields.
    /// </summary>
    public class Logit {
        /// <summary>
        /// Length of the standard-error array, set in Initialize from the effect-coded parameter
        /// count with the expanded layout, including the none parameter only when it is present and
        /// estimated.
        /// </summary>
        private int iNumExpandedVariables;
        /// <summary>
        /// Built in Estimate from the provider's constraints; applied to the zero starting vector
        /// and to every trial step, so every accepted utility vector has passed through it.
        /// </summary>
        private ConstraintAlgorithm constraints;
        /// <summary>
        /// Estimated utilities after CBCEstimationHelpers.Expand; this is the array reported and
        /// handed back to the caller.
        /// </summary>
        private double[] adFinalUtilities;
        private double[] adStdErrors;
        private double dBestLogLikelihood;
        /// <summary>
        /// NumVariables square matrix reused by every ComputeGradient call: zeroed, filled with the
        /// weighted information matrix, then replaced by its inverse, which later serves as the
        /// covariance of the estimates.
        /// </summary>
        private double[][] aadCovariances;
        /// <summary>
        /// Counts tasks, adding 1 per task, and is the divisor in the RLH fit statistic.
        /// </summary>
        private double dSumTaskWeights;
        private double dSumRespWeights;
        /// <summary>
        /// Sum of respondent weights divided by NumRespondents; it equals 1 when weights are not
        /// used, and the gradient, information matrix and log-likelihood are all divided by it.
        /// </summary>
        private double dAvgRespWeight;
        /// <summary>
        /// Total of all Y entries over all tasks; used as the sample size in the CAIC, BIC and
        /// adjusted BIC.
        /// </summary>
        private double dSumResponses;
        /// <summary>
        /// Sum over tasks of -ln(number of alternatives), without weights; a task with 3
        /// alternatives adds -1.0986.
        /// </summary>
        private double dNullLogLikelihood;

        private ILogitDataProvider Provider { get; set; }
        /// <summary>
        /// Plain-text warnings returned to the caller through strWarnings; the report grid receives
        /// its own starred copies.
        /// </summary>
        private StringBuilder strbWarnings = new StringBuilder();

        private Logit() {
        }

        /// <summary>
        /// Wraps the build file and settings in a LogitBuildFileDataProvider and forwards to the
        /// provider-based overload.
        /// </summary>
        public static LogitResult Estimate(string strBuildFile,
            ILogitSettings settings,
            ILogitProgress progress,
            IReportGrid reportgrid,
            ref double[] adUtilities,
            ref double[] adStdErrors,
            ref Dictionary<string, double> dicSummaryStats,
            ref string strWarnings) {
            return Estimate(new LogitBuildFileDataProvider(strBuildFile, settings), progress, reportgrid, ref adUtilities, ref adStdErrors, ref dicSummaryStats, ref strWarnings);
        }

        /// <summary>
        /// The ref outputs are assigned only when the result is not Canceled, so after a cancel the
        /// caller's variables keep their old values. Exceptions other than cancellation propagate
        /// to the caller.
        /// </summary>
        public static LogitResult Estimate(ILogitDataProvider provider,
            ILogitProgress progress,
            IReportGrid reportgrid,
            ref double[] adUtilities,
            ref double[] adStdErrors,
            ref Dictionary<string, double> dicSummaryStats,
            ref string strWarnings) {
            Logit logit = new Logit();
            LogitResult result = logit.Estimate(provider, progress, reportgrid);
            if (result != LogitResult.Canceled) {
                adUtilities = logit.adFinalUtilities;
                adStdErrors = logit.adStdErrors;

                dicSummaryStats = new Dictionary<string, double>();
                strWarnings = logit.strbWarnings.ToString();

                double dDEfficiency = 0;
                // The D-efficiency uses only the leading square block of the covariance matrix,
                // sized by this parameter count with both flags false.
                int iNumCodedParameters = logit.Provider.AttributeModel.GetCodedParameterCount(VariableCodingMethod.Effect, false, false);

                // The block is copied into a fresh matrix so that computing the determinant cannot
                // disturb aadCovariances.
                double[][] aaDEffMatrix = (iNumCodedParameters).AllocateMatrix<double>();
                for (int i = 0; i < iNumCodedParameters; i++) {
                    for (int j = 0; j < iNumCodedParameters; j++) {
                        aaDEffMatrix[i][j] = logit.aadCovariances[i][j];
                    }
                }
                // D-efficiency is det^(-1/p); for example, p = 2 and det = 0.04 give 0.04^(-0.5) =
                // 5. A determinant of zero or below is reported as -1.
                double dDet = MatrixMath.Determinant(aaDEffMatrix);
                if (dDet > 0) {
                    dDEfficiency = Math.Pow(dDet, -1.0 / iNumCodedParameters);
                }
                else {
                    dDEfficiency = -1;
                }
                // Any value that the IsValid check rejects is also reported as -1.
                if (!dDEfficiency.IsValid()) {
                    dDEfficiency = -1;
                }
                dicSummaryStats["DEfficiency"] = dDEfficiency;

                dicSummaryStats["LogLikelihood"] = logit.dBestLogLikelihood;
                // Percent certainty is the share of the null log-likelihood recovered; for
                // example, null -100 and best -60 give -100 * 40 / -100 = 40.
                dicSummaryStats["PctCert"] = -100 * (logit.dBestLogLikelihood - logit.dNullLogLikelihood) / logit.dNullLogLikelihood;
            }
            return result;
        }

        /// <summary>
        /// Runs the fit and writes the report, returning Success, IllConditioned, DidNotConverge or
        /// Canceled. A cancel is raised as OperationCanceledException inside the loop and converted
        /// to Canceled, and FinishedWriting runs on every exit path.
        /// </summary>
        private LogitResult Estimate(ILogitDataProvider provider,
            ILogitProgress progress,
            IReportGrid reportgrid) {

            LogitResult result = LogitResult.Success;
            try {
                progress.ShowProgress();
                progress.AddMessage("Initializing...", 0);
                reportgrid.BeginWriting(true, "");

                reportgrid.Write("Number of Respondents");
                reportgrid.Write(provider.NumRespondents, ReportGridAlignment.Right);
                reportgrid.LineFeed(2);

                reportgrid.Write("Iteration", ReportGridAlignment.Right);
                reportgrid.Write("Chi-Square", ReportGridAlignment.Right);
                reportgrid.Write("Fit Statistic (RLH)", ReportGridAlignment.Right);
                reportgrid.LineFeed(1);

                // Provider has to be set before CreateConstraintAlgorithm and Initialize, because
                // both read it through the property.
                Provider = provider;

                constraints = ConstraintAlgorithm.CreateConstraintAlgorithm(Provider.Constraints, VariableCodingMethod.Effect, Provider.AttributeModel, Provider.NumVariables);

                // Must precede the loop: it sets dAvgRespWeight, dSumTaskWeights and
                // dNullLogLikelihood and allocates aadCovariances, all of which the gradient and
                // likelihood code depend on.
                Initialize();

                // Estimation starts from all-zero utilities passed through the constraints.
                double[] adNewUtilities = constraints.Constrain(new double[Provider.NumVariables]);

                double[] adNewBetas = new double[Provider.NumVariables];
                double[] adInc = new double[Provider.NumVariables];

                // Both the previous and the best log-likelihood start at the null value, so the
                // first step is accepted only if it at least matches it.
                double dOldLogLikelihood = dNullLogLikelihood;
                dBestLogLikelihood = dNullLogLikelihood;
                // The step multiplier starts at the provider's value and shrinks by 0.1 on each
                // rejected step; it is never restored, so later iterations keep the smaller step.
                double dStep = Provider.StepValue;
                DateTime dtStart = DateTime.Now;
                int i = 0;
                for (i = 0; i < Provider.MaxIterations; i++) {
                    bool bIllConditioned = false;
                    // Returns inverse information times gradient, a Newton direction, and sets
                    // bIllConditioned when a ridge was added to the diagonal.
                    adInc = ComputeGradient(adNewUtilities, ref bIllConditioned);

                    // Take a step
                    for (int j = 0; j < Provider.NumVariables; j++) {
                        adNewBetas[j] = adNewUtilities[j] + dStep * adInc[j];
                    }
                    // Constraints are applied after stepping, so the trial point evaluated below
                    // is always a constrained one.
                    adNewBetas = constraints.Constrain(adNewBetas);

                    double dNewLogLikelihood = ComputeLogLikelihood(adNewBetas);
                    // A step is kept when the log-likelihood does not fall; ties are accepted.
                    if (dNewLogLikelihood >= dBestLogLikelihood) {
                        dBestLogLikelihood = dNewLogLikelihood;
                        adNewBetas.CopyTo(adNewUtilities, 0);
                    }
                    else {
                        // On a worse step the multiplier drops by 0.1 and the same iteration is
                        // retried, because the i-- cancels the loop increment. Once the multiplier
                        // is at or below 0.1, a further rejection ends the loop. For example, a
                        // start of 1.0 is retried at about 0.9, then 0.8, and so on.
                        if (dStep <= 0.1) {
                            break;
                        }
                        dStep -= 0.1;
                        i--;
                        continue;
                    }

                    // RLH is exp(LL / number of tasks), the geometric mean probability per task;
                    // 100 tasks with LL -69.3 give exp(-0.693) = 0.5. An infinite result is
                    // clamped to double.MaxValue.
                    double dFit = Math.Exp(dBestLogLikelihood / dSumTaskWeights);
                    if (double.IsPositiveInfinity(dFit) || double.IsNegativeInfinity(dFit)) {
                        dFit = double.MaxValue;
                    }
                    progress.AddMessage(string.Format("Iteration {0}  Log-likelihood = {1}", i + 1, dBestLogLikelihood), (double)i / Provider.MaxIterations);
                    reportgrid.Write(i + 1, ReportGridAlignment.Right);
                    // The Chi-Square column is twice the gain over the null log-likelihood.
                    reportgrid.Write(2 * (dBestLogLikelihood - dNullLogLikelihood), ReportGridAlignment.Right);
                    reportgrid.Write(dFit, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);

                    // Converged when the gain since the previous accepted iteration is below the
                    // limit; a rejected retry never reaches this check.
                    if (dBestLogLikelihood - dOldLogLikelihood < Provider.ConvergenceLimit) {
                        break;
                    }
                    dOldLogLikelihood = dBestLogLikelihood;

                    // An RLH above 0.99999 means near-perfect prediction and stops the loop. The
                    // first iteration that needed a ridge stops it with IllConditioned and keeps
                    // that iteration's accepted step. Cancellation is polled only after an
                    // accepted iteration.
                    if (dFit > 0.99999) {
                        break;
                    }
                    else if (bIllConditioned) {
                        reportgrid.Write("*Warning: The data are ill-conditioned.  A ridge adjustment was made.", ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.SpanColumns);
                        reportgrid.LineFeed(1);
                        strbWarnings.AppendLine("The data are ill-conditioned.  A ridge adjustment was made.");
                        result = LogitResult.IllConditioned;
                        break;
                    }
                    else if (progress.CheckForCancel()) {
                        reportgrid.Write("*Canceled by user", ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.SpanColumns);
                        reportgrid.LineFeed(1);
                        throw new OperationCanceledException();
                    }
                }
                // After the loop, i equals MaxIterations only when every iteration ran without a
                // break, and that case alone is treated as non-convergence below.
                progress.AddMessage(string.Format("Converged in {0} iterations", i), 1);
                string strText = string.Empty;
                TimeSpan tsElapsed = DateTime.Now - dtStart;
                // Any break counts as converged here: a small gain, a near-perfect fit, an
                // ill-conditioned stop or a step that could not shrink further.
                if (i < Provider.MaxIterations) {
                    if (tsElapsed.TotalHours > 1) {
                        strText = string.Format("*Converged after {0} hours, {1} minutes.", (int)tsElapsed.TotalHours, tsElapsed.Minutes);
                    }
                    else if (tsElapsed.TotalMinutes > 1) {
                        strText = string.Format("*Converged after {0} minutes, {1} seconds.", tsElapsed.Minutes, tsElapsed.Seconds);
                    }
                    else {
                        strText = string.Format("*Converged after {0:F2} seconds.", tsElapsed.TotalSeconds);
                    }
                }
                else {
                    result = LogitResult.DidNotConverge;
                    if (tsElapsed.TotalDays > 1) {
                        strText = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} days, {1} hours.", tsElapsed.Days, tsElapsed.Hours);
                    }
                    else if (tsElapsed.TotalHours > 1) {
                        strText = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} hours, {1} minutes.", tsElapsed.Hours, tsElapsed.Minutes);
                    }
                    else if (tsElapsed.TotalMinutes > 1) {
                        strText = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} minutes, {1} seconds.", tsElapsed.Minutes, tsElapsed.Seconds);
                    }
                    else {
                        strText = string.Format("*Warning: The data did not converge.  Total elapsed time was {0:F2} seconds.", tsElapsed.TotalSeconds);
                    }
                    strbWarnings.AppendLine("The data did not converge.");
                }
                reportgrid.Write(strText, ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.SpanColumns);
                reportgrid.LineFeed(1);

                // Information criteria use k = NumVariables and n = dSumResponses. For example, LL
                // = -60 and k = 5 give AIC = 120 + 10 = 130.
                if (Provider.ReportDetail != LogitReportDetail.Minimal) {
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Log-likelihood for this model");
                    reportgrid.Write(dBestLogLikelihood, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Log-likelihood for null model");
                    reportgrid.Write(dNullLogLikelihood, ReportGridAlignment.Right, ReportGridFontStyle.Normal, ReportGridCellStyles.Underline);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Difference");
                    reportgrid.Write(dBestLogLikelihood - dNullLogLikelihood, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    double dChiSquare = 2 * (dBestLogLikelihood - dNullLogLikelihood);
                    double dRelativeChiSquare = dChiSquare / Provider.NumVariables;
                    double dAIC = -2 * dBestLogLikelihood + 2 * Provider.NumVariables;
                    double dCAIC = -2 * dBestLogLikelihood + Provider.NumVariables * (Math.Log(dSumResponses) + 1);
                    double dBIC = -2 * dBestLogLikelihood + Provider.NumVariables * Math.Log(dSumResponses);
                    // The adjusted BIC replaces ln(n) with ln((n + 2) / 24).
                    double dAdjBIC = -2 * dBestLogLikelihood + Provider.NumVariables * Math.Log((dSumResponses + 2) / 24.0);
                    double dPctCert = -100 * (dBestLogLikelihood - dNullLogLikelihood) / dNullLogLikelihood;
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Percent Certainty");
                    reportgrid.Write(dPctCert, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Akaike Info Criterion");
                    reportgrid.Write(dAIC, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Consistent Akaike Info Criterion", ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.IndentOnePosition);
                    reportgrid.Write(dCAIC, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Bayesian Information Criterion", ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.IndentOnePosition);
                    reportgrid.Write(dBIC, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Adjusted Bayesian Info Criterion", ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.IndentOnePosition);
                    reportgrid.Write(dAdjBIC, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Chi-Square");
                    reportgrid.Write(dChiSquare, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Relative Chi-Square");
                    reportgrid.Write(dRelativeChiSquare, ReportGridAlignment.Right);
                    reportgrid.LineFeed(1);
                }

                // Maps the estimated vector onto the full expanded layout. The none parameter is
                // included only when it is present and estimated, and the same condition guards
                // the none rows below.
                adFinalUtilities = CBCEstimationHelpers.Expand(adNewUtilities, Provider.AttributeModel, Provider.NoneOption != ChoiceTaskNoneOption.None && Provider.EstimateNoneIfPresent);

                // Standard errors come from the inverse matrix of the last ComputeGradient call,
                // which was evaluated at the utilities that entered that call.
                adStdErrors = GetStdErrors();

                // Labels are indexed in step with adFinalUtilities and adStdErrors.
                string[] astrNames = Provider.VariableLabels.ToArray();

                reportgrid.LineFeed(2);
                reportgrid.Write("Variable");
                reportgrid.Write("Effect", ReportGridAlignment.Right);
                reportgrid.Write("Std Error", ReportGridAlignment.Right);
                reportgrid.Write("t Ratio", ReportGridAlignment.Right);
                reportgrid.LineFeed(1);

                // iUtilityIndex walks the expanded vector in the order GetStdErrors fills it: main
                // effects of each non-bridge attribute, then interactions for each pair with attr1
                // < attr2, then the none parameter.
                int iUtilityIndex = 0;
                for (int attr = 0; attr < Provider.AttributeModel.AttributeCount; attr++) {
                    if (Provider.AttributeModel.GetAttributeCodingMethod(attr) != AttributeCodingMethod.Bridge) {
                        for (int level = 0; level < Provider.AttributeModel.GetCodedParameterCount(attr, VariableCodingMethod.Effect, true); ++level) {
                            reportgrid.Write(astrNames[iUtilityIndex], ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.IndentOnePosition);
                            reportgrid.Write(adFinalUtilities[iUtilityIndex], ReportGridAlignment.Right);
                            // A standard error of 100 or more is printed as asterisks, and its t
                            // ratio is suppressed as well.
                            if (adStdErrors[iUtilityIndex] < 100) {
                                reportgrid.Write(adStdErrors[iUtilityIndex], ReportGridAlignment.Right);
                                reportgrid.Write(adFinalUtilities[iUtilityIndex] / adStdErrors[iUtilityIndex], ReportGridAlignment.Right);
                            }
                            else {
                                reportgrid.Write("*******", ReportGridAlignment.Right);
                                reportgrid.Write("*******", ReportGridAlignment.Right);
                            }
                            reportgrid.LineFeed(1);
                            ++iUtilityIndex;
                        }
                        reportgrid.LineFeed(1);
                    }
                }

                // Each existing interaction contributes as many rows as the product of the two
                // attributes' expanded parameter counts, for example 3 × 4 = 12.
                for (int attr1 = 0; attr1 < Provider.AttributeModel.AttributeCount - 1; ++attr1) {
                    int iAttributeLevel1 = Provider.AttributeModel.GetCodedParameterCount(attr1, VariableCodingMethod.Effect, true);
                    for (int attr2 = attr1 + 1; attr2 < Provider.AttributeModel.AttributeCount; ++attr2) {
                        if (Provider.AttributeModel.DoesInteractionExist(attr1, attr2)) {
                            int iAttributeLevel2 = Provider.AttributeModel.GetCodedParameterCount(attr2, VariableCodingMethod.Effect, true);
                            int iLevelCount = iAttributeLevel1 * iAttributeLevel2;
                            for (int j = 0; j < iLevelCount; ++j) {
                                reportgrid.Write(astrNames[iUtilityIndex], ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.IndentOnePosition);
                                reportgrid.Write(adFinalUtilities[iUtilityIndex], ReportGridAlignment.Right);
                                if (adStdErrors[iUtilityIndex] < 100) {
                                    reportgrid.Write(adStdErrors[iUtilityIndex], ReportGridAlignment.Right);
                                    reportgrid.Write(adFinalUtilities[iUtilityIndex] / adStdErrors[iUtilityIndex], ReportGridAlignment.Right);
                                }
                                else {
                                    reportgrid.Write("*******", ReportGridAlignment.Right);
                                    reportgrid.Write("*******", ReportGridAlignment.Right);
                                }
                                reportgrid.LineFeed(1);
                                ++iUtilityIndex;
                            }
                            reportgrid.LineFeed(1);
                        }
                    }
                }

                // NONE utility
                if (Provider.EstimateNoneIfPresent && Provider.NoneOption != ChoiceTaskNoneOption.None) {
                    reportgrid.Write(astrNames[iUtilityIndex], ReportGridAlignment.Left, ReportGridFontStyle.Normal, ReportGridCellStyles.IndentOnePosition);
                    reportgrid.Write(adFinalUtilities[iUtilityIndex], ReportGridAlignment.Right);
                    if (adStdErrors[iUtilityIndex] < 100) {
                        reportgrid.Write(adStdErrors[iUtilityIndex], ReportGridAlignment.Right);
                        reportgrid.Write(adFinalUtilities[iUtilityIndex] / adStdErrors[iUtilityIndex], ReportGridAlignment.Right);
                    }
                    else {
                        reportgrid.Write("*******", ReportGridAlignment.Right);
                        reportgrid.Write("*******", ReportGridAlignment.Right);
                    }
                    reportgrid.LineFeed(1);
                }

                // Variances and covariances
                if (Provider.ReportDetail == LogitReportDetail.Full) {
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Variances and Covariances of Estimates:");
                    reportgrid.LineFeed(1);
                    for (int i1 = 0; i1 < aadCovariances.RowCount(); i1++) {
                        for (int j1 = 0; j1 < aadCovariances.ColumnCount(); j1++) {
                            reportgrid.Write(aadCovariances[i1][j1], ReportGridAlignment.Right);
                        }
                        reportgrid.LineFeed(1);
                    }
                }
            }
            catch (OperationCanceledException) {
                result = LogitResult.Canceled;
            }
            catch {
                throw;
            }
            finally {
                reportgrid.FinishedWriting();
            }

            return result;
        }

        /// <summary>
        /// Computes the run-wide totals in one pass over respondents. It throws if the weights sum
        /// to zero, before the division that would otherwise fail.
        /// </summary>
        private void Initialize() {
            if (Provider.UseRespondentWeights) {
                dSumRespWeights = 0;
            }
            else {
                // Without weights the sum equals the respondent count, which makes dAvgRespWeight
                // exactly 1 and skips the rescaling in ComputeGradient.
                dSumRespWeights = Provider.NumRespondents;
            }
            dSumTaskWeights = 0;
            dSumResponses = 0;
            dNullLogLikelihood = 0;

            for (int r = 0; r < Provider.NumRespondents; r++) {
                BuildRespondent respondent = Provider.GetRespondent(r);

                if (Provider.UseRespondentWeights) {
                    dSumRespWeights += respondent.Weight;
                }

                double dRespondentSumResponses = 0;
                foreach (var task in respondent.Tasks) {
                    dSumTaskWeights += 1;
                    // The Y entries are summed as response counts; their grand total is the n used
                    // by the information criteria.
                    dRespondentSumResponses += task.Y.Sum();
                    // A task with 4 alternatives adds -ln 4 = -1.386 to the null log-likelihood.
                    dNullLogLikelihood -= Math.Log(task.Y.Length);
                }
                dSumResponses += dRespondentSumResponses;
            }

            if (dSumRespWeights == 0) {
                throw new Exception("The respondent weights sum to zero.  Please adjust the weighting.");
            }

            // For example, weights summing to 150 over 100 respondents give 1.5, and the later
            // divisions by it keep weighted totals on the unweighted scale.
            dAvgRespWeight = dSumRespWeights / Provider.NumRespondents;

            // Sized with the expanded layout and the none parameter, matching the expanded
            // utilities rather than NumVariables.
            iNumExpandedVariables = Provider.AttributeModel.GetCodedParameterCount(VariableCodingMethod.Effect, true, Provider.EstimateNoneIfPresent && Provider.NoneOption != ChoiceTaskNoneOption.None);

            // Allocated once; each ComputeGradient call zeroes and refills it.
            aadCovariances = (Provider.NumVariables).AllocateMatrix<double>();
        }

        /// <summary>
        /// Builds, for each task, softmax probabilities, centres the X rows on their
        /// probability-weighted mean, and accumulates the gradient sum w·(x_i − x̄)·y_i and the
        /// information sum w·(x_i − x̄)(x_i − x̄)ᵀ·p_i. It returns the inverse information times
        /// the gradient and leaves that inverse in aadCovariances.
        /// </summary>
        private double[] ComputeGradient(double[] adUtilities, ref bool bIllConditioned) {
            double[] adGradient = new double[Provider.NumVariables];
            double[] adTmpSum1 = new double[Provider.NumVariables];

            aadCovariances.InitializeZero();

            for (int r = 0; r < Provider.NumRespondents; r++) {
                BuildRespondent respondent = Provider.GetRespondent(r);
                for (int t = 0; t < respondent.Tasks.Length; t++) {

                    // aadX is overwritten by the centring steps below, so the task's X must not be
                    // edited directly here.
                    double[,] aadX = respondent.Tasks[t].X.Copy();
                    double[] adY = (double[])respondent.Tasks[t].Y.Clone();

                    int iTaskNumRows = adY.Length;
                    double[] adXBeta = MatrixMath.Multiply(aadX, adUtilities);
                    // Subtracting the largest utility before exponentiating keeps exp from
                    // overflowing without changing the probabilities; utilities 800 and 801 become
                    // exp(-1) and exp(0), which give 0.269 and 0.731.
                    double dMaxXBeta = adXBeta.Max();
                    double[] adYHat = adXBeta.Select(x => Math.Exp(x - dMaxXBeta)).ToArray();
                    adYHat = adYHat.Select(x => x / adYHat.Sum()).ToArray();

                    // Reset per task; it receives the probability-weighted mean row x̄ of this
                    // task.
                    adTmpSum1.InitializeZero();

                    for (int i = 0; i < iTaskNumRows; ++i) {
                        for (int j = 0; j < Provider.NumVariables; ++j) {
                            adTmpSum1[j] += aadX[i, j] * adYHat[i];
                        }
                    }

                    for (int i = 0; i < iTaskNumRows; ++i) {
                        for (int j = 0; j < Provider.NumVariables; ++j) {
                            // Centring each row on x̄ turns the rows into deviations, which the
                            // gradient and information sums below both use.
                            aadX[i, j] -= adTmpSum1[j];
                        }
                    }

                    for (int i = 0; i < iTaskNumRows; ++i) {
                        for (int j = 0; j < Provider.NumVariables; ++j) {
                            // With one choice per task, this adds the chosen row's deviation from
                            // x̄, scaled by the respondent weight.
                            adGradient[j] += respondent.Weight * aadX[i, j] * adY[i];
                        }
                    }

                    for (int i = 0; i < iTaskNumRows; ++i) {
                        double dYHat = adYHat[i];
                        for (int j = 0; j < Provider.NumVariables; ++j) {
                            for (int k = 0; k < Provider.NumVariables; ++k) {
                                // Probability-weighted outer products of the centred rows give the
                                // information matrix, the negative Hessian of the log-likelihood.
                                aadCovariances[j][k] += respondent.Weight * aadX[i, j] * aadX[i, k] * dYHat;
                            }
                        }
                    }
                }
            }

            // Dividing by the average weight matches the scaling in ComputeLogLikelihood, so the
            // step and the acceptance test use the same objective.
            if (dAvgRespWeight != 1) {
                for (int j = 0; j < Provider.NumVariables; ++j) {
                    adGradient[j] /= dAvgRespWeight;
                    for (int k = 0; k < Provider.NumVariables; ++k) {
                        aadCovariances[j][k] /= dAvgRespWeight;
                    }
                }
            }

            // Check for ill-conditioned data
            for (int i = 0; i < 10000; ++i) {
                double dDet = MatrixMath.Determinant(aadCovariances);
                if (!(dDet < 1e-10)) {
                    break;
                }

                bIllConditioned = true;
                for (int j = 0; j < Provider.NumVariables; ++j) {
                    aadCovariances[j][j] += 1e-5;
                }
            }

            // The inverse replaces the information matrix in the shared field, which is what later
            // makes it usable as the covariance of the estimates.
            aadCovariances = MatrixMath.Inverse(aadCovariances);
            return MatrixMath.Multiply(aadCovariances, adGradient);
        }

        /// <summary>
        /// Weighted sum of task log-likelihoods divided by the average weight; with weights unused
        /// this is the plain sum.
        /// </summary>
        private double ComputeLogLikelihood(double[] adUtilities) {
            double dLL = 0;
            for (int r = 0; r < Provider.NumRespondents; r++) {
                BuildRespondent respondent = Provider.GetRespondent(r);
                for (int t = 0; t < respondent.Tasks.Length; t++) {
                    dLL += ComputeTaskLogLikelihood(respondent.Tasks[t].X, respondent.Tasks[t].Y, adUtilities) * respondent.Weight;
                }
            }
            return (dLL / dAvgRespWeight);
        }

        /// <summary>
        /// Returns the log-probability of the observed responses, sum y_i·(xb_i − max) − ln sum
        /// exp(xb_i − max). For example, shifted utilities (-1.0986, 0) with y = (0, 1) give ln(1 /
        /// (1/3 + 1)) = ln 0.75 = -0.288. A zero y_i contributes a factor of 1.
        /// </summary>
        private double ComputeTaskLogLikelihood(double[,] aadX, double[] adY, double[] adBetas) {
            int iNumTaskRows = aadX.RowCount();
            double[] adXBeta = MatrixMath.Multiply(aadX, adBetas);
            double dMaxXBeta = adXBeta.Max();
            for (int i = 0; i < iNumTaskRows; ++i) {
                adXBeta[i] -= dMaxXBeta;
            }

            double dDenom = 0;
            double dNumer = 1;
            for (int i = 0; i < iNumTaskRows; ++i) {
                dNumer *= Math.Pow(Math.Exp(adXBeta[i]), adY[i]);
                dDenom += Math.Exp(adXBeta[i]);
            }
            return Math.Log(dNumer / dDenom);
        }

        /// <summary>
        /// Walks attributes in the expanded layout, keeping two cursors: iCovarianceIndex over
        /// coded parameters (matrix rows) and iUtilityIndex over expanded slots. Ideal-point and
        /// bridge attributes take no slots here. Stacked, conditionally piecewise and vector
        /// attributes map one coded row to one slot.
        /// </summary>
        private double[] GetStdErrors() {
            int iCovarianceIndex = 0;
            int iUtilityIndex = 0;

            double[] adStdErrors = new double[iNumExpandedVariables];
            for (int attr = 0; attr < Provider.AttributeModel.AttributeCount; attr++) {
                AttributeCodingMethod eCodingMethod = Provider.AttributeModel.GetAttributeCodingMethod(attr);

                switch (eCodingMethod) {
                    case AttributeCodingMethod.IdealPoint:
                        continue;
                    case AttributeCodingMethod.Bridge:
                        continue;
                    // A piecewise attribute with L levels has L−1 coded rows, each with its own
                    // diagonal error. One extra slot gets the square root of the sum of the whole
                    // (L−1)×(L−1) covariance block, that is, the error of the sum of those
                    // parameters. Three levels give 2 coded rows and 3 slots.
                    case AttributeCodingMethod.Piecewise: {
                        double dSum = 0;
                        int iCovarianceSave = iCovarianceIndex;
                        for (int k = 0; k < Provider.AttributeModel.GetAttributeLevelCount(attr) - 1; ++k) {
                            adStdErrors[iUtilityIndex] = Math.Sqrt(aadCovariances[iCovarianceIndex][iCovarianceIndex]);
                            for (int k2 = 0; k2 < Provider.AttributeModel.GetAttributeLevelCount(attr) - 1; ++k2) {
                                dSum += this.aadCovariances[iCovarianceIndex][iCovarianceSave + k2];
                            }
                            ++iUtilityIndex;
                            ++iCovarianceIndex;
                        }
                        adStdErrors[iUtilityIndex++] = Math.Sqrt(dSum);
                        continue;
                    }
                    case AttributeCodingMethod.Stacked:
                    case AttributeCodingMethod.ConditionallyPiecewise:
                    case AttributeCodingMethod.Vector: {
                        adStdErrors[iUtilityIndex++] = Math.Sqrt(aadCovariances[iCovarianceIndex][iCovarianceIndex]);
                        iCovarianceIndex++;
                        continue;
                    }
                    default:
                        continue;
                }
            }

            // Single-parameter codings count as one level in an interaction. The first pass gives
            // every slot that is not a piecewise last level the square root of its own diagonal
            // entry, advancing the covariance cursor only for those slots. The second pass, from
            // the same start, fills the piecewise last-level slots from sums of earlier covariance
            // entries.
            for (int attr1 = 0; attr1 < Provider.AttributeModel.AttributeCount - 1; attr1++) {
                int iLevelCount1 = Provider.AttributeModel.GetAttributeLevelCount(attr1);
                if (Provider.AttributeModel.GetAttributeCodingMethod(attr1) == AttributeCodingMethod.Stacked || Provider.AttributeModel.GetAttributeCodingMethod(attr1) == AttributeCodingMethod.ConditionallyPiecewise || Provider.AttributeModel.GetAttributeCodingMethod(attr1) == AttributeCodingMethod.Vector) {
                    iLevelCount1 = 1;
                }
                for (int attr2 = attr1 + 1; attr2 < Provider.AttributeModel.AttributeCount; attr2++) {
                    if (Provider.AttributeModel.DoesInteractionExist(attr1, attr2)) {
                        int iLevelCount2 = Provider.AttributeModel.GetAttributeLevelCount(attr2);
                        if (Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.Stacked || Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.ConditionallyPiecewise || Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.Vector) {
                            iLevelCount2 = 1;
                        }

                        int iCovarianceSave = iCovarianceIndex;
                        int iUtilitySave = iUtilityIndex;
                        for (int level1 = 0; level1 < iLevelCount1; ++level1) {
                            for (int level2 = 0; level2 < iLevelCount2; ++level2) {
                                bool bWrite4 = true;
                                if (Provider.AttributeModel.GetAttributeCodingMethod(attr1) == AttributeCodingMethod.Piecewise && level1 == iLevelCount1 - 1) {
                                    bWrite4 = false;
                                }
                                if (Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.Piecewise && level2 == iLevelCount2 - 1) {
                                    bWrite4 = false;
                                }
                                if (bWrite4) {
                                    double dVal = aadCovariances[iCovarianceIndex][iCovarianceIndex];
                                    adStdErrors[iUtilityIndex] = Math.Sqrt(dVal);
                                    ++iCovarianceIndex;
                                }
                                ++iUtilityIndex;
                            }
                        }

                        // Both cursors go back to the start of this pair's block for the second
                        // pass.
                        iCovarianceIndex = iCovarianceSave;
                        iUtilityIndex = iUtilitySave;
                        for (int level1 = 0; level1 < iLevelCount1; ++level1) {
                            bool bPiece1 = Provider.AttributeModel.GetAttributeCodingMethod(attr1) == AttributeCodingMethod.Piecewise && level1 == iLevelCount1 - 1;

                            for (int level2 = 0; level2 < iLevelCount2; ++level2) {
                                bool bPiece2 = Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.Piecewise && level2 == iLevelCount2 - 1;
                                if (bPiece1 || bPiece2) {
                                    if (bPiece1 && bPiece2) {
                                        // The corner slot sums the whole coded block; for two
                                        // three-level piecewise attributes the block has 2 × 2 = 4
                                        // rows, so all 16 covariance entries are added.
                                        adStdErrors[iUtilityIndex] = SumError(iCovarianceSave, iCovarianceSave + ((iLevelCount1 - 1) * (iLevelCount2 - 1)) - 1, 1);
                                    }
                                    else if (bPiece2) {
                                        // A last level of the second attribute sums the L2−1 coded
                                        // rows just passed, the current row's cells; with L2 = 3
                                        // that covers two rows.
                                        adStdErrors[iUtilityIndex] = SumError(iCovarianceIndex - iLevelCount2 + 1, iCovarianceIndex - 1, 1);
                                    }
                                    else if (bPiece1) {
                                        if (Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.Piecewise) {
                                            // With both attributes piecewise, a last level of the
                                            // first attribute sums one coded column by stepping
                                            // L2−1 rows. For 3 × 3 levels, column 0 uses rows 0
                                            // and 2 of the block, and column 1 uses rows 1 and 3.
                                            adStdErrors[iUtilityIndex] = SumError(iCovarianceIndex - ((iLevelCount1 - 1) * (iLevelCount2 - 1)), iCovarianceIndex - 1, iLevelCount2 - 1);
                                            ++iCovarianceIndex;
                                        }
                                        else {
                                            adStdErrors[iUtilityIndex] = SumError(iCovarianceIndex - iLevelCount1 + 1, iCovarianceIndex - 1, 1);
                                        }
                                    }
                                }
                                else {
                                    ++iCovarianceIndex;
                                }
                                ++iUtilityIndex;
                            }
                        }

                        if (Provider.AttributeModel.GetAttributeCodingMethod(attr1) == AttributeCodingMethod.Piecewise && Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.Piecewise) {
                            // For two piecewise attributes the cursor is moved past the
                            // (L1−1)×(L2−1) coded block, which is 4 rows for three levels each.
                            iCovarianceIndex = iCovarianceSave + ((iLevelCount1 - 1) * (iLevelCount2 - 1));
                        }
                        else if (Provider.AttributeModel.GetAttributeCodingMethod(attr1) == AttributeCodingMethod.Piecewise) {
                            iCovarianceIndex = iCovarianceSave + (iLevelCount1 - 1);
                        }
                        else if (Provider.AttributeModel.GetAttributeCodingMethod(attr2) == AttributeCodingMethod.Piecewise) {
                            iCovarianceIndex = iCovarianceSave + (iLevelCount2 - 1);
                        }
                    }
                }
            }

            // NONE utility
            if (Provider.EstimateNoneIfPresent && Provider.NoneOption != ChoiceTaskNoneOption.None) {
                // The none parameter occupies the last coded row and the last expanded slot.
                adStdErrors[iUtilityIndex] = Math.Sqrt(aadCovariances[iCovarianceIndex][iCovarianceIndex]);
                ++iUtilityIndex;
            }

            return adStdErrors;
        }

        /// <summary>
        /// Returns the square root of the sum of all covariance entries whose row and column both
        /// run from iStart to iEnd in steps of iStep, which is the standard error of the sum of
        /// those parameters. For example, variances 0.04 and 0.09 with covariance 0.01 give
        /// sqrt(0.04 + 0.09 + 2 × 0.01) = sqrt(0.15) = 0.387. Starting at double.Epsilon, the
        /// smallest positive double, makes an all-zero block give a tiny positive result rather
        /// than 0.
        /// </summary>
        private double SumError(int iStart, int iEnd, int iStep) {
            double sum = double.Epsilon;
            for (int i = iStart; i <= iEnd; i += iStep) {
                for (int j = iStart; j <= iEnd; j += iStep) {
                    sum += aadCovariances[i][j];
                }
            }
            return Math.Sqrt(sum);
        }
    }
}
