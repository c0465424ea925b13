/*
 * Fits an aggregate multinomial logit model to choice-task data by Newton-style iterations and
 * writes the results to a report grid. Estimate first sets up shared state through Initialize. It
 * then repeatedly calls ComputeGradient, which rebuilds and inverts the information matrix held in
 * aadCovariances and returns a step direction. It also calls ComputeLogLikelihood, which scores
 * candidate utilities through ComputeTaskLogLikelihood. After the loop it expands the utilities,
 * derives standard errors from the last inverted matrix through GetStdErrors and SumError, and
 * prints fit statistics and a parameter table. GetPostEstimationData reads those stored results,
 * so it must follow a completed Estimate call.
 */
namespace BRASATEC.Analysis.CBC {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using BRASATEC.Data;
    using BRASATEC.Data.Conjoint;
    using BRASATEC.Data.CBC;
    using System.Linq;

    /// <summary>
    /// Keeps estimation state between Estimate and GetPostEstimationData. Fields are reinitialized
    /// by Initialize on each Estimate call, except strbWarnings, which is never cleared and keeps
    /// accumulating.
    /// </summary>
    internal class LogitImpl {
        #region Properties
        /// <summary>
        /// Assigned at the start of Estimate; every private method reads it, so none of them may
        /// run before that assignment.
        /// </summary>
        private ILogitDataProvider Provider { get; set; }
        #endregion Properties

        #region Fields
        /// <summary>
        /// Collects plain-text warnings during Estimate; GetPostEstimationData hands them back as
        /// one string.
        /// </summary>
        private System.Text.StringBuilder strbWarnings = new System.Text.StringBuilder();
        /// <summary>
        /// Length of the expanded utility and standard error arrays, set in Initialize from the
        /// coded parameter count with interactions, plus the none constant when it is estimated.
        /// </summary>
        private int iNumExpandedVariables;
        /// <summary>
        /// Built once per Estimate; applied to the zero start vector and to every trial step before
        /// it is scored.
        /// </summary>
        private ConstraintAlgorithm constraints;
        private double[] adFinalUtilities;
        private double[] adStdErrors;
        private double dBestLogLikelihood;
        /// <summary>
        /// Shared matrix: ComputeGradient zeroes it, accumulates the information matrix, then
        /// replaces it with its inverse. After Estimate it holds the inverse from the last gradient
        /// call, which GetStdErrors, SumError, the full report and GetPostEstimationData all read.
        /// </summary>
        private double[][] aadCovariances;
        /// <summary>
        /// Despite the name this is a plain task count, since each task adds 1; it divides the log
        /// likelihood when computing RLH.
        /// </summary>
        private double dSumTaskWeights;
        private double dSumRespWeights;
        /// <summary>
        /// Average respondent weight. Gradient, information matrix and log likelihood are divided
        /// by it so weighted totals stay on an unweighted scale; weights 2 and 4 give 3.
        /// </summary>
        private double dAvgRespWeight;
        /// <summary>
        /// Sum of every Y entry over all tasks, used as the sample size inside the CAIC log term.
        /// </summary>
        private double dSumResponses;
        /// <summary>
        /// Log likelihood of the model with all utilities zero: each task adds minus the log of its
        /// number of alternatives.
        /// </summary>
        private double dNullLogLikelihood;
        #endregion Fields

        #region Public Methods
        /// <summary>
        /// Returns Success, IllConditioned, DidNotConverge or Canceled; any other exception
        /// propagates after the report grid is closed in the finally block.
        /// </summary>
        public LogitResult Estimate(ILogitDataProvider provider, ILogitProgress progress, IReportGrid reportgrid) {
            LogitResult rResult = LogitResult.Success;
            try {
                progress.ShowProgress();
                progress.AddMessage("Initializing...", 0.0);

                reportgrid.BeginWriting(true, "");
                reportgrid.Write("Number of Respondents", StringAlignment.Near);
                reportgrid.Write(provider.NumRespondents, StringAlignment.Far);
                reportgrid.LineFeed(2);

                reportgrid.Write("Iteration", StringAlignment.Near);
                reportgrid.Write("Chi-Square", StringAlignment.Near);
                reportgrid.Write("RLH", StringAlignment.Near);
                reportgrid.LineFeed(1);

                Provider = provider;
                constraints = ConstraintAlgorithm.CreateConstraintAlgorithm(Provider.Constraints,
                                      VariableCodingMethod.Standard_One_to_Zero,
                                      Provider.AttributeInfo,
                                      Provider.NumVariables);

                // Must run before the loop: it sets the null log likelihood, the average weight,
                // the expanded length and allocates aadCovariances.
                Initialize();
                // The search starts from a constrained zero vector, and the best log likelihood is
                // seeded with the null value rather than computed from it.
                var adUtilities = constraints.Constrain(new double[Provider.NumVariables]);
                double rLastLogLikelihood = dNullLogLikelihood;
                dBestLogLikelihood = dNullLogLikelihood;
                double dStepValue = Provider.StepValue;
                DateTime timStartDate = DateTime.Now;
                var adStepUtilities = new double[Provider.NumVariables];
                var adGradient = new double[Provider.NumVariables];
                // Perform iterations until RLH no longer improves
                int iIteration = 0;
                for(iIteration = 0; iIteration < Provider.MaxIterations; iIteration++) {
                    // Compute the gradient
                    var bIllConditioned = false;
                    // Returns the inverse information matrix times the gradient, a Newton step
                    // direction, and leaves that inverse in aadCovariances; bIllConditioned is set
                    // if a ridge was needed.
                    adGradient = ComputeGradient(adUtilities, ref bIllConditioned);

                    // Now take a step along gradient direction
                    for (int i = 0; i < Provider.NumVariables; i++) {
                        // Trial point: current utilities plus the step length times the direction;
                        // a step of 1.0 is a full Newton step.
                        adStepUtilities[i] = adUtilities[i] + dStepValue * adGradient[i];
                    }
                    adStepUtilities = constraints.Constrain(adStepUtilities);

                    // Compute log likelihood
                    var rLogLikelihood = ComputeLogLikelihood(adStepUtilities);
                    // Ties are accepted, so a step that leaves the log likelihood unchanged still
                    // moves the utilities.
                    if (rLogLikelihood >= dBestLogLikelihood) {
                        dBestLogLikelihood = rLogLikelihood;
                        adStepUtilities.CopyTo(adUtilities, 0);
                    }
                    else if (dStepValue > 0.1) {
                        // On a worse trial the step shrinks by 0.1 and the same iteration is
                        // retried, since the decrement cancels the loop increment. From a step of
                        // 1.0 the retries go roughly 0.9, 0.8 and on down to about 0.1. The step
                        // length is never restored afterwards.
                        dStepValue -= .1;
                        iIteration--;
                        continue;
                    }
                    else {
                        // No improvement even at the smallest step ends the search; because
                        // iIteration is below MaxIterations this is reported as converged.
                        break;
                    }

                    // RLH, the geometric mean of per-task likelihoods: 100 tasks with a log
                    // likelihood of -69.31 give exp(-0.6931) = 0.5.
                    var dFit = Math.Exp(dBestLogLikelihood / dSumTaskWeights);
                    // A huge positive log likelihood can overflow Exp, so an infinite value is
                    // capped at double.MaxValue for display.
                    if (double.IsPositiveInfinity(dFit) || double.IsNegativeInfinity(dFit)) {
                        dFit = double.MaxValue;
                    }

                    // Progress fraction is the zero-based iteration over MaxIterations, so it
                    // never reaches 1.0 inside the loop.
                    progress.AddMessage(string.Format("Iteration {0}  Log-likelihood = {1}", iIteration + 1, dBestLogLikelihood), 1.0 * iIteration / Provider.MaxIterations);

                    reportgrid.Write(iIteration + 1, StringAlignment.Far);
                    // Chi-square column: twice the gain over the null model.
                    reportgrid.Write(2 * (dBestLogLikelihood - dNullLogLikelihood), StringAlignment.Far);
                    reportgrid.Write(dFit, StringAlignment.Far);
                    reportgrid.LineFeed(1);

                    // Stop when the RLH no longer improved
                    if (dBestLogLikelihood - rLastLogLikelihood < Provider.ConvergenceLimit) {
                        // On the first pass the improvement is measured against the null log
                        // likelihood, because rLastLogLikelihood was seeded with it.
                        break;
                    }
                    rLastLogLikelihood = dBestLogLikelihood;

                    // Converged
                    if (dFit > 0.99999) {
                        // An RLH this close to 1 means the chosen alternatives are predicted
                        // almost with certainty, so further steps cannot gain.
                        break;
                    }
                    // Ill-conditioned data
                    else if (bIllConditioned) {
                        // Checked only after the step is accepted. The run stops with
                        // IllConditioned, and the later converged message is still written because
                        // iIteration stays below MaxIterations.
                        reportgrid.Write("*Warning: The data are ill-conditioned.  A ridge adjustment was made.", StringAlignment.Near, FontStyle.Regular, ReportGridCellStyles.Warning);
                        reportgrid.LineFeed(1);
                        strbWarnings.AppendLine("The data are ill-conditioned.  A ridge adjustment was made.");
                        rResult = LogitResult.IllConditioned;
                        break;
                    }
                    // User canceled
                    else if (progress.CheckForCancel()) {
                        reportgrid.Write("*Canceled by user", StringAlignment.Near, FontStyle.Regular, ReportGridCellStyles.Warning);
                        reportgrid.LineFeed(1);
                        // Caught below and turned into the Canceled result; the finally block
                        // still closes the report.
                        throw new OperationCanceledException();
                    }
                }

                // iIteration is the index at which the loop broke, or MaxIterations if it ran out.
                progress.AddMessage(string.Format("Converged in {0} iterations", iIteration), 1.0);
                var strMessage = string.Empty;
                var ts = DateTime.Now - timStartDate;
                // Converged
                if (iIteration < Provider.MaxIterations) {
                    // Elapsed time is shown in the largest unit it exceeds, using the component
                    // fields of the TimeSpan.
                    if (ts.TotalHours > 1) {
                        strMessage = string.Format("*Converged after {0} hours, {1} minutes.", ts.Hours, ts.Minutes);
                    }
                    else if (ts.TotalMinutes > 1) {
                        strMessage = string.Format("*Converged after {0} minutes, {1} seconds.", ts.Minutes, ts.Seconds);
                    }
                    else {
                        strMessage = string.Format("*Converged after {0:F2} seconds.", ts.TotalSeconds);
                    }
                }
                // Did not converge
                else {
                    // Reaching this branch means the loop used every iteration without any break.
                    rResult = LogitResult.DidNotConverge;
                    if (ts.TotalDays > 1) {
                        strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} days, {1} hours.", ts.Days, ts.Hours);
                    }
                    else if (ts.TotalHours > 1) {
                        strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} hours, {1} minutes.", ts.Hours, ts.Minutes);
                    }
                    else if (ts.TotalMinutes > 1) {
                        strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0} minutes, {1} seconds.", ts.Minutes, ts.Seconds);
                    }
                    else {
                        strMessage = string.Format("*Warning: The data did not converge.  Total elapsed time was {0:F2} seconds.", ts.TotalSeconds);
                    }
                    strbWarnings.AppendLine("The data did not converge.");
                }
                reportgrid.Write(strMessage, StringAlignment.Near, FontStyle.Regular, ReportGridCellStyles.Warning);
                reportgrid.LineFeed(1);
                // Fit statistics are skipped only at minimal detail.
                if (Provider.ReportDetail != LogitReportDetail.Minimal) {
                    reportgrid.LineFeed(1);
                    // Log-Likelihood
                    reportgrid.Write("Log-likelihood for this model");
                    reportgrid.Write(dBestLogLikelihood, StringAlignment.Far);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Log-likelihood for null model");
                    reportgrid.Write(dNullLogLikelihood, StringAlignment.Far, FontStyle.Regular, ReportGridCellStyles.Strikethrough);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Difference");
                    reportgrid.Write((dBestLogLikelihood - dNullLogLikelihood), StringAlignment.Far);
                    reportgrid.LineFeed(1);

                    // Chi-square uses NumVariables as its degrees of freedom; the relative value
                    // divides by them.
                    var rChiSquare = 2 * (dBestLogLikelihood - dNullLogLikelihood);
                    var dChiRatio = rChiSquare / Provider.NumVariables;
                    // Consistent Akaike Information Criteria
                    var rCAIC = -2 * dBestLogLikelihood + (Provider.NumVariables) * (Math.Log(dSumResponses) + 1);
                    // Share of the null log likelihood recovered: null -1000 and model -600 give
                    // -100 × 400 / -1000 = 40.
                    var rPercentCertainty = -100 * (dBestLogLikelihood - dNullLogLikelihood) / dNullLogLikelihood;

                    reportgrid.LineFeed(1);
                    reportgrid.Write("Percent Certainty");
                    reportgrid.Write(rPercentCertainty, StringAlignment.Far);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Consistent Akaike Info Criterion");
                    reportgrid.Write(rCAIC, StringAlignment.Far);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Chi-Square");
                    reportgrid.Write(rChiSquare, StringAlignment.Far);
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Relative Chi-Square");
                    reportgrid.Write(dChiRatio, StringAlignment.Far);
                    reportgrid.LineFeed(1);
                }

                // Store final utilities to calculate variances and covariances of utilities
                adFinalUtilities = CBCEstimationHelpers.Expand(Provider.AttributeInfo, adUtilities, iNumExpandedVariables,
                                                               Provider.EstimateNoneIfPresent, Provider.NoneOption);
                // Standard errors come from aadCovariances and are laid out to match the expanded
                // utilities index for index.
                adStdErrors = GetStdErrors();
                var astrVariableLabels = Provider.VariableLabels.ToArray();
                reportgrid.LineFeed(2);
                reportgrid.Write("Variable");
                reportgrid.Write("Effect");
                reportgrid.Write("Std Error");
                reportgrid.Write("t Ratio");
                reportgrid.LineFeed(1);

                // iVariable walks the expanded labels, utilities and errors across three loops:
                // main effects, then interactions, then the none constant, in the same order
                // GetStdErrors fills them.
                var iVariable = 0;
                for (var iAttribute = 0; iAttribute < Provider.AttributeInfo.AttributeCount; iAttribute++) {
                    if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttribute) != AttributeCodingMethod.NonEstimated) {
                        var iNumParameters = Provider.AttributeInfo.GetCodedParameterCount(iAttribute,
                                           VariableCodingMethod.Standard_One_to_Zero, true);
                        for (var iParameter = 0; iParameter < iNumParameters; iParameter++) {
                            reportgrid.Write(astrVariableLabels[iVariable], StringAlignment.Near, FontStyle.Regular, ReportGridCellStyles.LightShading);
                            reportgrid.Write(adFinalUtilities[iVariable], StringAlignment.Far);
                            // Errors of 100 or more print as asterisks, and so does their t ratio.
                            if (adStdErrors[iVariable] < 100.0) {
                                reportgrid.Write(adStdErrors[iVariable], StringAlignment.Far);
                                reportgrid.Write(adFinalUtilities[iVariable] / adStdErrors[iVariable], StringAlignment.Far);
                            }
                            else {
                                reportgrid.Write("*******", StringAlignment.Far);
                                reportgrid.Write("*******", StringAlignment.Far);
                            }
                            reportgrid.LineFeed(1);
                            iVariable++;
                        }
                        reportgrid.LineFeed(1);
                    }
                }

                // Each attribute pair is visited once, with the first index lower than the second,
                // matching the interaction order in GetStdErrors.
                for (var iAttr1 = 0; iAttr1 < Provider.AttributeInfo.AttributeCount - 1; iAttr1++) {
                    var iNumParameters1 = Provider.AttributeInfo.GetCodedParameterCount(iAttr1,
                                        VariableCodingMethod.Standard_One_to_Zero, true);
                    for (var iAttr2 = iAttr1 + 1; iAttr2 < Provider.AttributeInfo.AttributeCount; iAttr2++) {
                        if (Provider.AttributeInfo.DoesInteractionExist(iAttr1, iAttr2)) {
                            var iNumParameters2 = Provider.AttributeInfo.GetCodedParameterCount(iAttr2,
                                                VariableCodingMethod.Standard_One_to_Zero, true);
                            // One row per combination of both attributes' parameters; 3 and 4
                            // parameters give 12 rows.
                            var iNumInteractionPars = iNumParameters1 * iNumParameters2;
                            for (var iInteractionPar = 0; iInteractionPar < iNumInteractionPars; iInteractionPar++) {
                                reportgrid.Write(astrVariableLabels[iVariable], StringAlignment.Near, FontStyle.Regular, ReportGridCellStyles.LightShading);
                                reportgrid.Write(adFinalUtilities[iVariable], StringAlignment.Far);
                                if (adStdErrors[iVariable] < 100.0) {
                                    reportgrid.Write(adStdErrors[iVariable], StringAlignment.Far);
                                    reportgrid.Write(adFinalUtilities[iVariable] / adStdErrors[iVariable], StringAlignment.Far);
                                }
                                else {
                                    reportgrid.Write("*******", StringAlignment.Far);
                                    reportgrid.Write("*******", StringAlignment.Far);
                                }
                                reportgrid.LineFeed(1);
                                iVariable++;
                            }
                            reportgrid.LineFeed(1);
                        }
                    }
                }

                // None constant
                if (Provider.EstimateNoneIfPresent && Provider.NoneOption != ChoiceTaskNoneOption.NoNone) {
                    // The none constant is the last expanded variable, so iVariable already points
                    // at it here.
                    reportgrid.Write(astrVariableLabels[iVariable], StringAlignment.Near, FontStyle.Regular, ReportGridCellStyles.LightShading);
                    reportgrid.Write(adFinalUtilities[iVariable], StringAlignment.Far);
                    if (adStdErrors[iVariable] < 100.0) {
                        reportgrid.Write(adStdErrors[iVariable], StringAlignment.Far);
                        reportgrid.Write(adFinalUtilities[iVariable] / adStdErrors[iVariable], StringAlignment.Far);
                    }
                    else {
                        reportgrid.Write("*******", StringAlignment.Far);
                        reportgrid.Write("*******", StringAlignment.Far);
                    }
                    reportgrid.LineFeed(1);
                }

                // The printed gradient is the direction returned by the last ComputeGradient call,
                // taken at the utilities that loop pass started from.
                if (Provider.ReportDetail == LogitReportDetail.Full) {
                    reportgrid.LineFeed(1);
                    reportgrid.Write("Gradient:");
                    reportgrid.LineFeed(1);
                    for (var i = 0; i < adGradient.Length; i++) {
                        reportgrid.Write(adGradient[i], StringAlignment.Far);
                    }
                    reportgrid.LineFeed(2);
                    reportgrid.Write("Variances and Covariances of Estimates:");
                    reportgrid.LineFeed(1);
                    // The full NumVariables square inverse from the last gradient call is printed,
                    // not the trimmed one used for D-efficiency.
                    for (var i = 0; i < aadCovariances.RowCount(); i++) {
                        for (var j = 0; j < aadCovariances.ColumnCount(); j++) {
                            reportgrid.Write(aadCovariances[i][j], StringAlignment.Far);
                        }
                        reportgrid.LineFeed(1);
                    }
                }
            }
            catch (OperationCanceledException) {
                rResult = LogitResult.Canceled;
            }
            catch {
                // Other exceptions are rethrown unchanged, after the finally block has closed the
                // report.
                throw;
            }
            finally {
                // Runs on every exit path, so the report grid is always closed after BeginWriting.
                reportgrid.FinishedWriting();
            }

            return rResult;
        }

        /// <summary>
        /// Hands out references to the stored arrays. D-efficiency is computed from the inverse
        /// matrix left by Estimate.
        /// </summary>
        public void GetPostEstimationData(ref double[] adUtilities, ref double[] adStdErrors,
            ref double dDEfficiency, ref double dLogLikelihood, ref string strWarnings) {
            adUtilities = adFinalUtilities;
            adStdErrors = this.adStdErrors;

            // Determinant of information matrix
            var iNumActualVariables = Provider.AttributeInfo.GetCodedParameterCount(
                VariableCodingMethod.Standard_One_to_Zero, false, false);
            // Need to trim matrix first
            var aadCov = new double[iNumActualVariables][];
            // Copies the top-left square block, whose size is the coded parameter count returned
            // with both flags false.
            for (var i = 0; i < iNumActualVariables; i++) {
                aadCov[i] = new double[iNumActualVariables];
                for (var j = 0; j < iNumActualVariables; j++) {
                    aadCov[i][j] = aadCovariances[i][j];
                }
            }
            var rDet = MatrixMath.Determinant(aadCov);
            if (rDet > 0.0) {
                // Determinant to the power -1/n: a determinant of 0.001 with 3 variables gives
                // 0.001^(-1/3) = 10.
                dDEfficiency = Math.Pow(rDet, -1.0 / iNumActualVariables);
            }
            else {
                // -1 marks a determinant that is zero or negative, where the root is undefined.
                dDEfficiency = -1.0;
            }
            dLogLikelihood = dBestLogLikelihood;
            strWarnings = strbWarnings.ToString();
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Initializes weighted responses variables, null log likelihood, and others
        /// </summary>
        private void Initialize() {
            // Sum all of the respondent weights, needed for computing
            // the real log likelihood
            if (Provider.UseRespondentWeights) {
                // With weights the sum is accumulated below; without them each respondent counts
                // as 1, so the average weight becomes exactly 1.
                dSumRespWeights = 0.0;
            }
            else {
                dSumRespWeights = Provider.NumRespondents;
            }
            dSumTaskWeights = 0.0;
            dSumResponses = 0.0;
            dNullLogLikelihood = 0.0;
            for (var iRespondent = 0; iRespondent < Provider.NumRespondents; iRespondent++) {
                var rResp = Provider.GetRespondent(iRespondent);
                // Sum weights
                if (Provider.UseRespondentWeights) {
                    dSumRespWeights += rResp.Weight;
                }
                var dRespondentResponses = 0.0;

                foreach (BuildRespondent.Task t in rResp.Tasks) {
                    // Each task adds 1 to the task count, however many alternatives it has.
                    dSumTaskWeights += 1;
                    dRespondentResponses += t.Y.Sum();
                    // A task with 3 alternatives adds -ln 3 ≈ -1.0986, the log probability of any
                    // choice under equal odds.
                    dNullLogLikelihood -= Math.Log(t.Y.Length);
                }
                dSumResponses += dRespondentResponses;
            }
            if (dSumRespWeights == 0.0) {
                // Guards the division into dAvgRespWeight, which every later likelihood and
                // gradient value is divided by.
                throw new Exception("The respondent weights sum to zero.  Please adjust the weighting.");
            }
            // For example, 4 respondents whose weights sum to 6 give an average of 1.5.
            dAvgRespWeight = dSumRespWeights / Provider.NumRespondents;

            // Set length of coded variables
            iNumExpandedVariables = Provider.AttributeInfo.GetCodedParameterCount(
                                    VariableCodingMethod.Standard_One_to_Zero, 
                                    true, 
                                    Provider.EstimateNoneIfPresent && 
                                    (Provider.NoneOption != ChoiceTaskNoneOption.NoNone)
                                    ); 

            // Allocate space for covariance matrix
            aadCovariances = new double[Provider.NumVariables][];
            // Sized for estimated variables only; ComputeGradient reuses it on each call rather
            // than allocating anew.
            for (var i = 0; i < Provider.NumVariables; i++) {
                aadCovariances[i] = new double[Provider.NumVariables];
            }
        }

        /// <summary>
        /// Builds the gradient and information matrix of the weighted logit log likelihood over all
        /// tasks, scales both by the average weight, ridges the matrix until its determinant
        /// reaches 1E-10, then inverts it into aadCovariances and returns the inverse times the
        /// gradient.
        /// </summary>
        private double[] ComputeGradient(double[] adUtilities, ref bool bIllConditioned) {
            var adGradient = new double[Provider.NumVariables];
            var adp = new double[Provider.NumVariables]; // Probability Partial Derivative

            for (var i = 0; i < Provider.NumVariables; i++) {
                for (var j = 0; j < Provider.NumVariables; j++) {
                    // Clears the inverse left by the previous call so this call's sums start from
                    // zero.
                    aadCovariances[i][j] = 0.0;
                }
            }

            for (var iRespondent = 0; iRespondent < Provider.NumRespondents; iRespondent++) {
                var rResp = Provider.GetRespondent(iRespondent);
                for (var iTask = 0; iTask < rResp.Tasks.Length; iTask++) {
                    var iTaskX = rResp.Tasks[iTask].Y.Length;
                    // Compute probabilities for each single choice task
                    var adYHat = MatrixMath.Multiply(rResp.Tasks[iTask].X, adUtilities).Select(x => Math.Exp(x)).ToArray();
                    adYHat = adYHat.Select(x => x / adYHat.Sum()).ToArray();
                    // Compute weighted means for probabilities
                    for (var i = 0; i < Provider.NumVariables; i++) {
                        adp[i] = 0.0;
                    }
                    for (var j = 0; j < iTaskX; j++) {
                        for (var i = 0; i < Provider.NumVariables; i++) {
                            // Probability-weighted mean of each design column over the task's
                            // alternatives.
                            adp[i] += rResp.Tasks[iTask].X[j, i] * adYHat[j];
                        }
                    }

                    // Center X
                    for (var j = 0; j < iTaskX; j++) {
                        for (var i = 0; i < Provider.NumVariables; i++) {
                            // Centers the task's X in place. Subtracting the same vector from
                            // every row shifts all alternatives' utilities equally, so
                            // probabilities and log likelihood are unchanged.
                            rResp.Tasks[iTask].X[j, i] -= adp[i];
                        }
                    }

                    // Compute gradient
                    for (var j = 0; j < iTaskX; j++) {
                        for (var i = 0; i < Provider.NumVariables; i++) {
                            // Weighted gradient term: centered attributes times the observed
                            // choice.
                            adGradient[i] += rResp.Weight * rResp.Tasks[iTask].X[j, i] * rResp.Tasks[iTask].Y[j];
                        }
                    }

                    // Compute covariance 
                    for (var j = 0; j < iTaskX; j++) {
                        var dYHat = adYHat[j];
                        for (var i = 0; i < Provider.NumVariables; i++) {
                            for (var k = 0; k < Provider.NumVariables; k++) {
                                // Information matrix term: the outer product of each centered row,
                                // weighted by its predicted probability and the respondent weight.
                                aadCovariances[i][k] += rResp.Weight * rResp.Tasks[iTask].X[j, i] *
                                                      rResp.Tasks[iTask].X[j, k] * dYHat;
                            }
                        }
                    }
                }
            }

            // Need to scale in case of unequal response weights
            if (dAvgRespWeight != 1.0) {
                for (var i = 0; i < Provider.NumVariables; i++) {
                    adGradient[i] /= dAvgRespWeight;
                    for (var j = 0; j < Provider.NumVariables; j++) {
                        aadCovariances[i][j] /= dAvgRespWeight;
                    }
                }
            }

            // Ensure a stable covariance matrix is inverted
            for (var iTry = 0; iTry < 10000; iTry++) {
                // Adds 1E-5 to the diagonal until the determinant reaches 1E-10, for at most 10000
                // tries, so the ridge totals at most 0.1 per diagonal entry.
                if (!(MatrixMath.Determinant(aadCovariances) < 1E-10)) break;
                bIllConditioned = true;
                for (var i = 0; i < Provider.NumVariables; i++) {
                    aadCovariances[i][i] += 1E-5; // Keep adding a ridge adjustment
                }
            }

            // Compute variances / covariances
            aadCovariances = MatrixMath.Inverse(aadCovariances);
            // The Newton direction; Estimate scales it by the current step length.
            return MatrixMath.Multiply(aadCovariances, adGradient);
        }

        /// <summary>
        /// Computes aggregated log likelihood
        /// </summary>
        /// <returns>Aggregated log likelihood</returns>
        private double ComputeLogLikelihood(double[] adUtilities) {
            // A local that shadows the field of the same name; the field is not changed here.
            var dBestLogLikelihood = 0.0;
            for (var iRespondent = 0; iRespondent < Provider.NumRespondents; iRespondent++) {
                var rResp = Provider.GetRespondent(iRespondent);
                for (var iTask = 0; iTask < rResp.Tasks.Length; iTask++) {
                    dBestLogLikelihood += ComputeTaskLogLikelihood(rResp.Tasks[iTask].X, rResp.Tasks[iTask].Y, adUtilities) * rResp.Weight;
                }
            }
            // Divided by the average weight to match the scaling of the gradient and information
            // matrix.
            return dBestLogLikelihood / dAvgRespWeight;
        }

        /// <summary>
        /// Computes task log likelihood
        /// </summary>
        /// <param name="aadX"></param>
        /// <param name="adY"></param>
        /// <param name="adBetas"></param>
        /// <returns></returns>
        private double ComputeTaskLogLikelihood(double[,] aadX, double[] adY, double[] adBetas) {
            // Numerically stable log of the chosen alternative's probability. For utilities 1 and
            // 0 with the first chosen: ex = [0, -1], sum = 1.3679, result ln(1 / 1.3679) ≈ -0.313.
            var iNumResponses = aadX.GetLength(0);
            var ex = MatrixMath.Multiply(aadX, adBetas);
            // Subtracting the maximum makes the largest exponential exactly 1, so Exp cannot
            // overflow.
            var dMaxExp = ex.Max();
            for (var i = 0; i < iNumResponses; i++) {
                ex[i] -= dMaxExp;
            }
            var dSumOfLiks = 0.0;
            var dCompoundLikelihood = 1.0;
            for (var i = 0; i < iNumResponses; i++) {
                // Each alternative's exponential is raised to its Y value; zero entries contribute
                // a factor of 1.
                dCompoundLikelihood *= Math.Pow(Math.Exp(ex[i]), adY[i]);
                dSumOfLiks += Math.Exp(ex[i]);
            }
            return Math.Log(dCompoundLikelihood / dSumOfLiks);
        }

        /// <summary>
        /// Gets standard errors for non redundant parameters
        /// Parameters are sqrt of the variance
        /// </summary>
        /// <returns></returns>
        private double[] GetStdErrors() {
            // Get covariances from inverse of covariance matrix
            var aadCovar = aadCovariances;
            
            // Indexed by expanded variables, while iVariableIndex walks the estimated variables in
            // the matrix; the two drift apart by one for each effects-coded attribute and by the
            // omitted cells of interactions.
            var adStdErrors = new double[iNumExpandedVariables];
            var iStdErrorIndex = 0;
            var iVariableIndex = 0;
            for (var iAttribute = 0; iAttribute < Provider.AttributeInfo.AttributeCount; iAttribute++) {
                // If it's non-estimated, do nothing
                if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttribute) == AttributeCodingMethod.NonEstimated) {
                    // Non-estimated attributes own no variables, so neither index moves.
                    continue;
                }

                // If it's effects, then this require more effort
                else if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttribute) == AttributeCodingMethod.Effects) {
                    // For L levels there are L-1 estimated variables; the omitted last level
                    // equals minus their sum, so its variance is the sum of every covariance in
                    // that block.
                    var dSum = 0.0;
                    var iVarStart = iVariableIndex;
                    for (var i = 0; i < (Provider.AttributeInfo.GetAttributeLevelCount(iAttribute) - 1); i++) {
                        adStdErrors[iStdErrorIndex] = Math.Sqrt(aadCovar[iVariableIndex][iVariableIndex]);
                        for (var j = 0; j < (Provider.AttributeInfo.GetAttributeLevelCount(iAttribute) - 1); j++) {
                            // Adds one whole row of the block on each outer pass, so after L-1
                            // passes dSum covers the full square; for L = 3 it is c11 + c12 + c21
                            // + c22.
                            dSum += aadCovar[iVariableIndex][iVarStart + j];
                        }
                        iStdErrorIndex++;
                        iVariableIndex++;
                    }
                    // The extra slot for the omitted level consumes an error index but no variable
                    // index.
                    adStdErrors[iStdErrorIndex++] = Math.Sqrt(dSum);
                }

                // Linear and quadratic attributes have a single variable
                else if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttribute) == AttributeCodingMethod.LinearNumeric ||
                         Provider.AttributeInfo.GetAttributeCodingMethod(iAttribute) == AttributeCodingMethod.Quadratic) {
                    // Linear and quadratic attributes map one variable to one error slot.
                    adStdErrors[iStdErrorIndex++] = Math.Sqrt(aadCovar[iVariableIndex][iVariableIndex]);
                    iVariableIndex++;
                }

                // Standard and binary attributes have a variable for each level
                else {
                    // Every level has its own variable, so both indices advance together.
                    for (var i = 0; i < Provider.AttributeInfo.GetAttributeLevelCount(iAttribute); i++) {
                        adStdErrors[iStdErrorIndex++] = Math.Sqrt(aadCovar[iVariableIndex][iVariableIndex]);
                        iVariableIndex++;
                    }
                }
            }

            // Interaction cells are laid out as a grid of first-attribute levels by
            // second-attribute levels, in the same pair order as the report.
            for (var iAttr1 = 0; iAttr1 < Provider.AttributeInfo.AttributeCount - 1; iAttr1++) {
                var iCodedLevel1 = Provider.AttributeInfo.GetAttributeLevelCount(iAttr1);
                if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr1) == AttributeCodingMethod.LinearNumeric ||
                    Provider.AttributeInfo.GetAttributeCodingMethod(iAttr1) == AttributeCodingMethod.Quadratic) 
                {
                    // A linear or quadratic attribute contributes a single coded level to the
                    // grid.
                    iCodedLevel1 = 1;
                }
                for (var iAttr2 = iAttr1 + 1; iAttr2 < Provider.AttributeInfo.AttributeCount; iAttr2++) {
                    if (Provider.AttributeInfo.DoesInteractionExist(iAttr1, iAttr2)) {
                        var iCodedLevel2 = Provider.AttributeInfo.GetAttributeLevelCount(iAttr2);
                        if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr2) == AttributeCodingMethod.LinearNumeric ||
                            Provider.AttributeInfo.GetAttributeCodingMethod(iAttr2) == AttributeCodingMethod.Quadratic) 
                        {
                            iCodedLevel2 = 1;
                        }

                        // Standard / Standard, Std / Binary, Binary / Std, Binary / Binary
                        var iVariableIndex1Orig = iVariableIndex;
                        // Saves the block start so the second pass can revisit the same cells.
                        var iStdErrorIndex1Orig = iStdErrorIndex;
                        for (var iLevel1 = 0; iLevel1 < iCodedLevel1; iLevel1++) {
                            for (var iLevel2 = 0; iLevel2 < iCodedLevel2; iLevel2++) {
                                var bComp = true;
                                // The last level of an effects-coded attribute has no estimated
                                // variable in the grid.
                                if ((Provider.AttributeInfo.GetAttributeCodingMethod(iAttr1) == AttributeCodingMethod.Effects) && (iLevel1 == iCodedLevel1 - 1)) {
                                    bComp = false;
                                }
                                if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr2) == AttributeCodingMethod.Effects && iLevel2 == iCodedLevel2 - 1) {
                                    bComp = false;
                                }

                                if (bComp) {
                                    var dCovariance = aadCovar[iVariableIndex][iVariableIndex];
                                    adStdErrors[iStdErrorIndex] = Math.Sqrt(dCovariance);
                                    iVariableIndex++;
                                }
                                // The error slot advances even for omitted cells, leaving gaps for
                                // the second pass to fill.
                                iStdErrorIndex++;
                            }
                        }

                        // Standard / Effects, Binary / Effects, Effects / Standard, Effects / Binary
                        iVariableIndex = iVariableIndex1Orig;
                        // Second pass: rewinds both indices and fills only the cells that involve
                        // an omitted effects level.
                        iStdErrorIndex = iStdErrorIndex1Orig;
                        for (var iLevel1 = 0; iLevel1 < iCodedLevel1; iLevel1++) {
                            var bEff1 = (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr1) == AttributeCodingMethod.Effects) && (iLevel1 == iCodedLevel1 - 1);
                            for (var iLevel2 = 0; iLevel2 < iCodedLevel2; iLevel2++) {
                                // atts from 1 != eff and atts from 2 == eff
                                var bEff2 = (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr2) == AttributeCodingMethod.Effects) && (iLevel2 == iCodedLevel2 - 1);
                                if (bEff1 || bEff2) {
                                    // Both atts eff, special case
                                    if (bEff1 && bEff2 != false) {
                                        // Both levels omitted: the cell's variance is the sum over
                                        // the whole estimated block, e.g. four variables for two
                                        // 3-level effects attributes.
                                        adStdErrors[iStdErrorIndex] = SumError(iVariableIndex1Orig, iVariableIndex1Orig + (iCodedLevel1 - 1) * (iCodedLevel2 - 1) - 1, 1);
                                    }
                                    // Eff2
                                    else if (bEff2) {
                                        // Second level omitted: sums the covariances of the
                                        // estimated variables just walked in this row.
                                        adStdErrors[iStdErrorIndex] = SumError(iVariableIndex - iCodedLevel2 + 1, iVariableIndex - 1, 1);
                                    }
                                    // Eff1
                                    else if (bEff1) {
                                        if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr2) == AttributeCodingMethod.Effects) {
                                            // Stepping by iCodedLevel2 - 1 picks one estimated
                                            // variable from each earlier row of the block.
                                            adStdErrors[iStdErrorIndex] = SumError(iVariableIndex - (iCodedLevel1 - 1) * (iCodedLevel2 - 1), iVariableIndex - 1, iCodedLevel2 - 1);
                                            iVariableIndex++;
                                        }
                                        else {
                                            // First level omitted, second not effects-coded: sums
                                            // a run of consecutive variables ending just before
                                            // the current one.
                                            adStdErrors[iStdErrorIndex] = SumError(iVariableIndex - iCodedLevel1 + 1, iVariableIndex - 1, 1);
                                        }
                                    }
                                }
                                else {
                                    iVariableIndex++;
                                }
                                iStdErrorIndex++;
                            }
                        }
                        if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr1) == AttributeCodingMethod.Effects && Provider.AttributeInfo.GetAttributeCodingMethod(iAttr2) == AttributeCodingMethod.Effects) { 
                            // Places iVariableIndex just past the block's estimated variables.
                            // When neither attribute is effects-coded the second pass has already
                            // left it there.
                            iVariableIndex = iVariableIndex1Orig + (iCodedLevel1 - 1) * (iCodedLevel2 - 1);
                        }
                        else if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr1) == AttributeCodingMethod.Effects) {
                            iVariableIndex = iVariableIndex1Orig + (iCodedLevel1 - 1);
                        }
                        else if (Provider.AttributeInfo.GetAttributeCodingMethod(iAttr2) == AttributeCodingMethod.Effects) {
                            iVariableIndex = iVariableIndex1Orig + (iCodedLevel2 - 1);
                        }
                    }
                }
            }

            // None constant
            if (Provider.EstimateNoneIfPresent && Provider.NoneOption != ChoiceTaskNoneOption.NoNone) {
                // The none constant is the last estimated variable and the last error slot.
                adStdErrors[iStdErrorIndex] = Math.Sqrt(aadCovar[iVariableIndex][iVariableIndex]);
                iStdErrorIndex++;
            }

            return adStdErrors;
        }

        /// <summary>
        /// Square root of the sum of the covariance sub-block over the indices from start to end in
        /// strides of iStep. Start 4, end 6, step 2 sums c44 + c46 + c64 + c66.
        /// </summary>
        private double SumError(int iStart, int iEnd, int iStep) {
            // Starts at double.Epsilon, the smallest positive double, so an all-zero block returns
            // a tiny positive value rather than zero.
            var dError = double.Epsilon;
            for (var i = iStart; i <= iEnd; i += iStep) {
                for (var j = iStart; j <= iEnd; j += iStep) {
                    dError += aadCovariances[i][j];
                }
            }
            return Math.Sqrt(dError);
        }
        #endregion Private Methods
    }
}
