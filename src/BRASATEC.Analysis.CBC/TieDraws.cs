/*
 * Reads each respondent's utility draws, repairs each draw to satisfy the configured constraints,
 * and writes the per-respondent mean of the repaired draws to a legacy utility file and a CSV
 * file. InitializeMembers turns the attribute model into level counts and an effects matrix that
 * fix where each value sits in a draw's flat vector. For each draw, the values are unpacked into
 * aadDrawPartWorths and tallied by CountViolations, then Constrain repairs them in place before
 * they join running sums. GetEffect and SetEffect locate interaction terms. A text report with
 * counts, file names and violation percentages accumulates in strResults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.IO;
using BRASATEC.Data.Legacy;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Keeps per-run state in instance fields, so each run uses a fresh object created by Run;
    /// iTotalInteractionTerms in particular is only added to and never reset.
    /// </summary>
    public class TieDraws
    {
        /// <summary>
        /// Upper bound on repair sweeps in Constrain and on the inner passes of the interaction
        /// repairs; reaching it raises an exception instead of looping forever.
        /// </summary>
        const int MAXTRIES = 10000;

        /// <summary>
        /// Attribute count from the model; also the index of the interaction row in
        /// aadDrawPartWorths.
        /// </summary>
        int iNumAttributes;
        int[] aiNumLevels;
        /// <summary>
        /// Square matrix over attributes. The diagonal holds 1 for categorical coding and -1 for
        /// linear or quadratic effects coding, and is left unset for other codings. An off-diagonal
        /// 1 marks an interaction between the two attributes. Together these decide how many slots
        /// each attribute takes in a draw's utility vector.
        /// </summary>
        int[][] aaiEffects;
        /// <summary>
        /// Total number of interaction values across all interactions, added to by
        /// InitializeMembers.
        /// </summary>
        int iTotalInteractionTerms = 0;
        /// <summary>
        /// True for each attribute named in any interaction, which sends its constraints to the
        /// interaction-aware repair methods.
        /// </summary>
        bool[] abAttHasInteraction;
        IConstraintInfo Constraints;
        /// <summary>
        /// Per constraint, the number of draws over all respondents whose unrepaired values broke
        /// it.
        /// </summary>
        int[] aiViolations;
        /// <summary>
        /// The current draw, unpacked. There is one row per attribute, holding a value per level
        /// for categorical, a single value for linear, and null for other codings. The last row, at
        /// index iNumAttributes, holds all interaction terms in GetEffect's order.
        /// </summary>
        double[][] aadDrawPartWorths;

        /// <summary>
        /// Creates a fresh TieDraws and runs it, returning true on success. On failure it returns
        /// false with strResults holding the exception message. On cancel it returns false with the
        /// report built so far plus a cancel marker. A null constraints argument falls back to a
        /// new ConstraintInfo.
        /// </summary>
        public static bool Run(IAttributeModel                   model,
                               bool                              bNoneParameter,
                               IUtilityDraws                     draws,
                               IConstraintInfo          constraints,
                               string                           strHbuOut,
                               string                           strCsvOut,
                               CultureInfo                        locale,
                               ITieDrawsProgress               progress,
                           ref string                          strResults)
        {
            TieDraws obj = new TieDraws();
            return obj.DoTieDraws(model, bNoneParameter, draws, constraints, strHbuOut, strCsvOut, locale, progress, ref strResults);
        }

        bool DoTieDraws(IAttributeModel                    model,
                        bool                               bNoneParameter,
                        IUtilityDraws                      draws,
                        IConstraintInfo          constraints,
                        string                            strHbuOut,
                        string                            strCsvOut,
                        CultureInfo                         locale,
                        ITieDrawsProgress                progress,
                    ref string                           strResults)
        {
            LegacyUtilityFileWriter utilityWriter = null;
            CSVFileWriter csvWriter = null;
            try
            {
                this.Constraints = constraints ?? new ConstraintInfo();

                // Must run before anything below reads the level counts, effects matrix or
                // interaction term total.
                InitializeMembers(model);

                strResults = "Enforcing constraints by tying draws\n---------------------------------------------";

                int iDraws = draws.DrawCount;
                strResults += string.Format("\n\nThere are {0} draws per respondent.", iDraws);

                // Draws must match the model's coding exactly: categorical levels, linear values,
                // interaction terms, then the none value when requested. A count mismatch stops
                // the run before either output file is created.
                int codedParameterCountCheck = model.GetCodedParameterCount(VariableCodingMethod.VariableCodingMethod_Coded, true, bNoneParameter);
                if (draws.UtilityCount != codedParameterCountCheck)
                    throw new Exception($"The draw file contains {draws.UtilityCount} utilities, but the attribute settings would result in {codedParameterCountCheck} expected utiliites.  Please check your attribute settings and try again.");

                // Open output files
                utilityWriter = LegacyUtilityFileWriter.Create(strHbuOut);
                utilityWriter.WriteHeader(model, bNoneParameter);

                csvWriter = CSVFileWriter.Create(strCsvOut, locale);
                var columns = new List<string>
                {
                    "Respondent",
                    "Fit Statistic (RLH)"
                };
                // CSV header: respondent, fit, then one label per utility in the same order as the
                // averaged values written for each respondent.
                columns.AddRange(CBCEstimationHelpers.GetExpandedVariableLabels(model, bNoneParameter, false));
                csvWriter.AddLine(columns.ToArray());

                // The report names the draw file only when the draws come from a file provider.
                if (draws is IUtilityFileDataProvider)
                    strResults += "\nDraw file: " + ((IUtilityFileDataProvider)draws).DataFile;
                else
                    strResults += "\nDraws from interface";
                strResults += "\nTiedraws HBU file: " + strHbuOut;
                strResults += "\nTiedraws CSV file: " + strCsvOut;

                // Violation statistics
                int iNumConstraints = this.Constraints.ConstraintCount;
                // One counter per constraint, summed over every draw of every respondent.
                this.aiViolations = new int[iNumConstraints];

                // Running Sums
                this.aadDrawPartWorths = new double[iNumAttributes+1][];
                // Per-respondent sums of the repaired draws, shaped like aadDrawPartWorths; rows
                // for attributes that are neither categorical nor linear stay null and are never
                // touched.
                var accumulatedUtilities = new double[iNumAttributes + 1][];

                // Row sizes follow the effects diagonal: a categorical attribute gets one slot per
                // level, a linear one a single slot. Example: a 3-level categorical attribute and
                // a linear one get rows of length 3 and 1.
                for (int i = 0; i < iNumAttributes; i++)
                {
                    if (aaiEffects[i][i] > 0)
                    {
                        aadDrawPartWorths[i] = new double[aiNumLevels[i]];
                        accumulatedUtilities[i] = new double[aiNumLevels[i]];
                    }
                    else if (aaiEffects[i][i] < 0)
                    {
                        aadDrawPartWorths[i] = new double[1];
                        accumulatedUtilities[i] = new double[1];
                    }
                }
                // The final row holds every interaction term, sized from the total computed in
                // InitializeMembers.
                aadDrawPartWorths[iNumAttributes] = new double[iTotalInteractionTerms];
                accumulatedUtilities[iNumAttributes] = new double[iTotalInteractionTerms];

                // Progress is shown before the respondent loop and hidden after it, or in the
                // catch on failure.
                progress.ShowProgress();

                int iRespIdx;
                for (iRespIdx = 0; iRespIdx < draws.RespondentCount; iRespIdx++)
                {
                    // Sums restart for each respondent because they are divided by that
                    // respondent's draw count when written.
                    accumulatedUtilities.InitializeZero();

                    // The fallback ID is the one-based position. A draw whose ID is a positive
                    // integer overrides it, and the last such draw wins.
                    int iID = iRespIdx + 1; // If respondent ID has missing coding
                    double dEmptyUtil = 0;
                    double dRespNoneSum = 0;
                    // Fit is overwritten by each draw, so the value written is the last draw's
                    // fit.
                    double dFit = 0;
                    for (int iDraw = 0; iDraw < iDraws; iDraw++)
                    {
                        UtilityRecord utilityRecord = draws.GetDraw(iRespIdx, iDraw);

                        if (utilityRecord.ID.IsPositiveInteger())
                            iID = Convert.ToInt32(utilityRecord.ID);

                        dFit = utilityRecord.UtilityFit;
                        double[] dUtils = utilityRecord.Utilities;

                        // Assign draw part-worths to local run matrix
                        int iIdx = 0;
                        // Unpacks the flat vector in the order the coded parameter count assumes:
                        // each attribute's slots, then the interaction terms, then the none value.
                        for (int i = 0; i < iNumAttributes; i++)
                        {
                            if (aaiEffects[i][i] > 0)
                                for (int j = 0; j < aiNumLevels[i]; j++)
                                    aadDrawPartWorths[i][j] = dUtils[iIdx++];
                            else if (aaiEffects[i][i] < 0)
                                aadDrawPartWorths[i][0] = dUtils[iIdx++];
                        }
                        for (int i = 0; i < iTotalInteractionTerms; i++)
                            aadDrawPartWorths[iNumAttributes][i] = dUtils[iIdx++];

                        if (bNoneParameter)
                            dEmptyUtil = dUtils[iIdx++];

                        // Violations are counted on the raw draw, before Constrain changes it, so
                        // the report shows how often the unrepaired draws broke each rule.
                        CountViolations();
                        // Repairs aadDrawPartWorths in place; the none value is outside
                        // aadDrawPartWorths and passes through unchanged.
                        Constrain();

                        // Add to running sum
                        for (int i = 0; i < iNumAttributes; i++)
                        {
                            // Sums the repaired values, not the raw ones.
                            if (aaiEffects[i][i] > 0)
                                for (int j = 0; j < aiNumLevels[i]; j++)
                                    accumulatedUtilities[i][j] += aadDrawPartWorths[i][j];
                            else if (aaiEffects[i][i] < 0)
                                accumulatedUtilities[i][0] += aadDrawPartWorths[i][0];
                        }
                        for (int i = 0; i < iTotalInteractionTerms; i++)
                            accumulatedUtilities[iNumAttributes][i] += aadDrawPartWorths[iNumAttributes][i];

                        if (bNoneParameter)
                            dRespNoneSum += dEmptyUtil;
                    }

                    // Write to files
                    var utilsList = new List<double>();
                    // Writes the mean over draws of each repaired value, in unpacking order.
                    // Example: repaired values 0.9, 1.2 and 1.5 over three draws give 1.2. The
                    // else pairs with the diagonal test, so a linear attribute adds one value and
                    // other codings add none.
                    for (int nAtt = 0; nAtt < iNumAttributes; nAtt++)
                        if (aaiEffects[nAtt][nAtt] > 0)
                            for (int nLevel = 0; nLevel < aiNumLevels[nAtt]; nLevel++)
                                utilsList.Add(accumulatedUtilities[nAtt][nLevel] / Convert.ToDouble(iDraws));
                        else if (aaiEffects[nAtt][nAtt] < 0)
                            utilsList.Add(accumulatedUtilities[nAtt][0] / Convert.ToDouble(iDraws));
                    for (int i = 0; i < iTotalInteractionTerms; i++)
                        utilsList.Add(accumulatedUtilities[iNumAttributes][i] / Convert.ToDouble(iDraws));
                    if (bNoneParameter)
                        utilsList.Add(dRespNoneSum / Convert.ToDouble(iDraws));

                    // The same averaged vector goes to both outputs; the legacy writer is also
                    // told whether a none value is present.
                    utilityWriter.WriteRespondent(iID, dFit, bNoneParameter, utilsList.ToArray());

                    var csvParts = new List<object> { iID, dFit };
                    foreach (var util in utilsList)
                        csvParts.Add(util);
                    csvWriter.AddLine(csvParts.ToArray());

                    // Update progress
                    progress.AddMessage("Processing respondent " + iID + "...", Convert.ToDouble(iRespIdx) / Convert.ToDouble(draws.RespondentCount));
                    // Cancelling throws OperationCanceledException, so the catch keeps the report
                    // text and the finally closes both files.
                    if (progress.CheckForCancel())
                    {
                        strResults += "\n**Canceled";
                        throw (new OperationCanceledException());
                    }
                }
                progress.HideProgress();

                // iRespIdx equals the respondent count here because the loop ran to completion.
                strResults += string.Format("\n\nThere were {0} respondents processed.", iRespIdx);

                if (iNumConstraints > 0)
                {
                    strResults += $"\n\nConstraint\t\tViolations Fixed (%){"\n-----------------------------------------------------"}";

                    int iSumConstraintsViolated = 0;
                    for (int i = 0; i < iNumConstraints; i++)
                    {
                        iSumConstraintsViolated += aiViolations[i];

                        // Share of all draws in which the raw values broke this constraint.
                        // Example: 50 violations over 10 respondents with 100 draws each give
                        // 5.0%.
                        double dPctViolate = aiViolations[i] / Convert.ToDouble(iRespIdx) / Convert.ToDouble(iDraws) * 100.0;
                        // Attribute and level numbers are shown one-based. An unknown constraint
                        // type throws, which the catch turns into a false result carrying that
                        // message.
                        switch (this.Constraints.GetConstraintType(i))
                        {
                            case ConstraintType.ConstraintType_LevelLevel:
                                {
                                    int iAtt = 0, iLevel = 0, iLevel2 = 0;

                                    this.Constraints.GetLevelConstraint(i, ref iAtt, ref iLevel, ref iLevel2);

                                    strResults += string.Format("\n{0}, {1} > {2}\t\t{3,10:F1}", iAtt + 1, iLevel + 1, iLevel2 + 1, dPctViolate);
                                    break;
                                }
                            case ConstraintType.ConstraintType_LinearZero:
                                {
                                    int iAtt = 0;
                                    ConstraintComparator lessGreat = ConstraintComparator.ConstraintComparator_Greater;

                                    this.Constraints.GetLinearZeroConstraint(i, ref iAtt, ref lessGreat);

                                    strResults += string.Format("\n{0} {1} zero\t\t{2,10:F1}", iAtt + 1, lessGreat == ConstraintComparator.ConstraintComparator_Greater ? ">" : "<", dPctViolate);
                                    break;
                                }
                            case ConstraintType.ConstraintType_TwoLinears:
                                {
                                    int iAtt = 0, iAtt2 = 0;
                                    ConstraintComparator lessGreat = ConstraintComparator.ConstraintComparator_Greater;

                                    this.Constraints.GetTwoLinearsConstraint(i, ref iAtt, ref lessGreat, ref iAtt2);

                                    strResults += string.Format("\n{0} {1} {2}\t\t{3,10:F1}", iAtt + 1, lessGreat == ConstraintComparator.ConstraintComparator_Greater ? ">" : "<", iAtt2 + 1, dPctViolate);
                                    break;
                                }
                            default:
                                throw (new Exception("Unknown constraint type"));
                        }
                    }

                    // Average Percent divides the total violations by constraints times
                    // respondents times draws; Average per Draw divides by respondents times draws
                    // only. Example: 2 constraints, 10 respondents, 100 draws and 60 violations
                    // give 3.00 and 0.06.
                    double avgPerc = 0;
                    // The guards keep an empty run from dividing by zero.
                    if (iNumConstraints * iRespIdx * iDraws > 0)
                        avgPerc = 100.0 * Convert.ToDouble(iSumConstraintsViolated) / Convert.ToDouble(iNumConstraints * iRespIdx * iDraws);

                    double avgDraw = 0;
                    if (iRespIdx > 0 && iDraws > 0)
                        avgDraw = Convert.ToDouble(iSumConstraintsViolated) / Convert.ToDouble(iRespIdx) / Convert.ToDouble(iDraws);
                    strResults += string.Format("\n\nAverage Percent  = {0,7:F2}\nAverage per Draw = {1,7:F2}", avgPerc, avgDraw);
                }
            }
            catch (Exception exc)
            {
                // A cancel keeps the report text already built, including the cancel marker; any
                // other error replaces it with the exception message.
                strResults = exc is OperationCanceledException ? strResults : exc.Message;
                progress.HideProgress();
                return false;
            }
            finally
            {
                // Writers are closed on every path, including a failure after only one of them was
                // opened.
                if (utilityWriter != null)
                {
                    utilityWriter.Close();
                    utilityWriter = null;
                }
                if (csvWriter != null)
                {
                    csvWriter.Close();
                    csvWriter = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies level counts and codings from the model, fills the effects matrix and counts
        /// interaction terms. It must run only once per instance, since iTotalInteractionTerms is
        /// only added to.
        /// </summary>
        void InitializeMembers(IAttributeModel model)
        {
            iNumAttributes = model.AttributeCount;

            this.aiNumLevels = new int[iNumAttributes];
            var attributeCodingMethods = new AttributeCodingMethod[iNumAttributes];
            for (int i = 0; i < iNumAttributes; i++)
            {
                attributeCodingMethods[i] = model.GetAttributeCodingMethod(i);
                this.aiNumLevels[i] = model.GetAttributeLevelCount(i);
            }

            // Codings other than categorical and effects coded leave the diagonal unset. Those
            // attributes take no slots in the draw vector, and Constrain skips their constraints.
            this.aaiEffects = CollectionExtensions.AllocateMatrix<int>(iNumAttributes);
            for (int i = 0; i < iNumAttributes; i++)
            {
                switch (attributeCodingMethods[i])
                {
                    case AttributeCodingMethod.ZeroCentered:
                    case AttributeCodingMethod.Random:
                    case AttributeCodingMethod.Randomx_1x:
                        break;
                    case AttributeCodingMethod.Categorical:
                        this.aaiEffects[i][i] = 1;
                        break;
                    case AttributeCodingMethod.EffectsCodeLinear:
                    case AttributeCodingMethod.EffectsCodeQuadratic:
                        this.aaiEffects[i][i] = -1;
                        break;
                    default:
                        break;
                }
            }

            // assign interactions to run interaction array
            this.abAttHasInteraction = new bool[iNumAttributes];
            // Each interaction marks both symmetric cells and both attributes, then adds its term
            // count to the total.
            for (int i = 0; i < model.InteractionCount; i++)
            {
                int iAtt1 = 0;
                int iAtt2 = 0;

                model.GetInteraction(i, ref iAtt1, ref iAtt2);

                this.aaiEffects[iAtt1][iAtt2] = 1;
                this.aaiEffects[iAtt2][iAtt1] = 1;

                this.abAttHasInteraction[iAtt1] = true;
                this.abAttHasInteraction[iAtt2] = true;

                // determine number of terms in the interation
                int iTerms1 = 1;
                // A categorical side contributes its level count; any other side contributes one
                // term. Example: 3-level by 4-level categorical gives 12 terms, 3-level
                // categorical by linear gives 3, and linear by linear gives 1.
                if (this.aaiEffects[iAtt1][iAtt1] == 1)
                    iTerms1 = this.aiNumLevels[iAtt1];
                int iTerms2 = 1;
                if (this.aaiEffects[iAtt2][iAtt2] == 1)
                    iTerms2 = this.aiNumLevels[iAtt2];

                iTotalInteractionTerms += iTerms1 * iTerms2;
            }
        }

        /// <summary>
        /// Adds one to the counter of each constraint the current draw breaks, reading
        /// aadDrawPartWorths without changing it. Ties do not count, since every test is strict.
        /// </summary>
        void CountViolations()
        {
            for (int i = 0; i < this.Constraints.ConstraintCount; i++)
            {
                switch (this.Constraints.GetConstraintType(i))
                {
                    case ConstraintType.ConstraintType_LevelLevel:
                        {
                            int iAtt = 0, iLevel = 0, iLevel2 = 0;

                            this.Constraints.GetLevelConstraint(i, ref iAtt, ref iLevel, ref iLevel2);

                            // A level-level constraint asks level1 to be at least level2 and is
                            // only checked on categorical attributes.
                            if (aaiEffects[iAtt][iAtt] > 0 && aadDrawPartWorths[iAtt][iLevel] < aadDrawPartWorths[iAtt][iLevel2])
                                aiViolations[i]++;
                            break;
                        }
                    case ConstraintType.ConstraintType_LinearZero:
                        {
                            int iAtt = 0;
                            ConstraintComparator lessGreat = ConstraintComparator.ConstraintComparator_Greater;

                            this.Constraints.GetLinearZeroConstraint(i, ref iAtt, ref lessGreat);

                            if (lessGreat == ConstraintComparator.ConstraintComparator_Greater && aadDrawPartWorths[iAtt][0] < 0)
                                aiViolations[i]++;
                            else if (lessGreat == ConstraintComparator.ConstraintComparator_Less && aadDrawPartWorths[iAtt][0] > 0)
                                aiViolations[i]++;
                            break;
                        }
                    case ConstraintType.ConstraintType_TwoLinears:
                        {
                            int iAtt1 = 0, iAtt2 = 0;
                            ConstraintComparator lessGreat = ConstraintComparator.ConstraintComparator_Greater;

                            this.Constraints.GetTwoLinearsConstraint(i, ref iAtt1, ref lessGreat, ref iAtt2);

                            if (lessGreat == ConstraintComparator.ConstraintComparator_Greater && aadDrawPartWorths[iAtt1][0] < aadDrawPartWorths[iAtt2][0])
                                aiViolations[i]++;
                            else if (lessGreat == ConstraintComparator.ConstraintComparator_Less && aadDrawPartWorths[iAtt1][0] > aadDrawPartWorths[iAtt2][0])
                                aiViolations[i]++;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Repeats sweeps over all constraints until a full sweep changes nothing, because fixing
        /// one constraint can break another that shares a value. Throws if MAXTRIES sweeps all
        /// still changed something.
        /// </summary>
        void Constrain()
        {
            int iConstraints = this.Constraints.ConstraintCount;

            int iTry;
            for (iTry = 0; iTry < MAXTRIES; iTry++)
            {
                bool anyEnforced = false;

                for (int i = 0; i < iConstraints; i++)
                {
                    switch (this.Constraints.GetConstraintType(i))
                    {
                        case ConstraintType.ConstraintType_LevelLevel:
                            {
                                int nAtt = 0, nLevel1 = 0, nLevel2 = 0;

                                this.Constraints.GetLevelConstraint(i, ref nAtt, ref nLevel1, ref nLevel2);

                                // Level order applies only to categorical attributes; others are
                                // left alone.
                                if (aaiEffects[nAtt][nAtt] <= 0)
                                    break;

                                // Example without interaction: level1 1.0 and level2 1.4 average
                                // to 1.2 and become 1.2001 and 1.1999. Level1 then ends strictly
                                // above level2, and the next sweep sees no violation.
                                if (aadDrawPartWorths[nAtt][nLevel1] < aadDrawPartWorths[nAtt][nLevel2])
                                {
                                    // With an interaction the order must also hold once
                                    // interaction terms are added, so the repair works on the
                                    // combined values.
                                    if (abAttHasInteraction[nAtt] == true)
                                        ConstrainLevelsWithInteraction(nAtt, nLevel1, nLevel2, ref anyEnforced);
                                    else
                                    {
                                        // Constrain bounded parameters by averaging
                                        var dAvg = (aadDrawPartWorths[nAtt][nLevel1] + aadDrawPartWorths[nAtt][nLevel2]) / 2.0;
                                        aadDrawPartWorths[nAtt][nLevel1] = dAvg + 0.0001;
                                        aadDrawPartWorths[nAtt][nLevel2] = dAvg - 0.0001;

                                        anyEnforced = true;
                                    }
                                }
                                break;
                            }
                        case ConstraintType.ConstraintType_LinearZero:
                            {
                                int nAtt = 0;
                                ConstraintComparator lessGreat = ConstraintComparator.ConstraintComparator_Greater;

                                this.Constraints.GetLinearZeroConstraint(i, ref nAtt, ref lessGreat);

                                // Sign constraints apply only to linear attributes. The value is
                                // clamped to zero, which passes the strict test on the next sweep.
                                if (aaiEffects[nAtt][nAtt] >= 0)
                                    break;

                                if (lessGreat == ConstraintComparator.ConstraintComparator_Greater && aadDrawPartWorths[nAtt][0] < 0)
                                {
                                    if (abAttHasInteraction[nAtt] == true)
                                        ConstrainLinearWithInteraction(nAtt, lessGreat, ref anyEnforced);
                                    else
                                    {
                                        aadDrawPartWorths[nAtt][0] = 0;
                                        anyEnforced = true;
                                    }
                                }
                                else if (lessGreat == ConstraintComparator.ConstraintComparator_Less && aadDrawPartWorths[nAtt][0] > 0)
                                {
                                    if (abAttHasInteraction[nAtt] == true)
                                        ConstrainLinearWithInteraction(nAtt, lessGreat, ref anyEnforced);
                                    else
                                    {
                                        aadDrawPartWorths[nAtt][0] = 0;
                                        anyEnforced = true;
                                    }
                                }
                                break;
                            }
                        case ConstraintType.ConstraintType_TwoLinears:
                            {
                                int nAtt1 = 0, nAtt2 = 0;
                                ConstraintComparator lessGreat = ConstraintComparator.ConstraintComparator_Greater;

                                this.Constraints.GetTwoLinearsConstraint(i, ref nAtt1, ref lessGreat, ref nAtt2);

                                // Both sides must be linear and distinct; a constraint of an
                                // attribute against itself is ignored.
                                if (aaiEffects[nAtt1][nAtt1] >= 0)
                                    break;
                                if (aaiEffects[nAtt2][nAtt2] >= 0)
                                    break;
                                if (nAtt1 == nAtt2)
                                    break;

                                // Greater asks att1 to be at least att2, and Less asks att1 to be
                                // at most att2. Either way the pair is averaged and split by
                                // 0.0001 in the required direction, and interaction terms are not
                                // consulted.
                                if (lessGreat == ConstraintComparator.ConstraintComparator_Greater && aadDrawPartWorths[nAtt1][0] < aadDrawPartWorths[nAtt2][0])
                                {
                                    // Constrain bounded parameters by averaging
                                    var dAvg = (aadDrawPartWorths[nAtt1][0] + aadDrawPartWorths[nAtt2][0]) / 2.0;
                                    aadDrawPartWorths[nAtt1][0] = dAvg + 0.0001;
                                    aadDrawPartWorths[nAtt2][0] = dAvg - 0.0001;
                                    anyEnforced = true;
                                }
                                else if (lessGreat == ConstraintComparator.ConstraintComparator_Less && aadDrawPartWorths[nAtt2][0] < aadDrawPartWorths[nAtt1][0])
                                {
                                    // Constrain bounded parameters by averaging
                                    var dAvg = (aadDrawPartWorths[nAtt1][0] + aadDrawPartWorths[nAtt2][0]) / 2.0;
                                    aadDrawPartWorths[nAtt1][0] = dAvg - 0.0001;
                                    aadDrawPartWorths[nAtt2][0] = dAvg + 0.0001;
                                    anyEnforced = true;
                                }
                                break;
                            }
                    }
                }//i

                // Ends the repair once a sweep enforced nothing, leaving iTry below MAXTRIES.
                if (!anyEnforced) break;
            }// mainloop

            if (iTry == MAXTRIES)
                throw (new Exception("Could not satisfy constraints.  Try using fewer constraints."));
        }

        /// <summary>
        /// Repairs a level-order constraint on an attribute involved in interactions, once per
        /// interacting attribute. It sets bOneEnforced when anything changed, so Constrain runs
        /// another sweep.
        /// </summary>
        void ConstrainLevelsWithInteraction(int att, int level1, int level2, ref bool bOneEnforced)
        {
            for (int iAtt = 0; iAtt < iNumAttributes; iAtt++)
            {
                // Only attributes that share an interaction with att, as marked off the diagonal,
                // are visited.
                if (iAtt != att && aaiEffects[att][iAtt] != 0)
                {
                    // They have an interaction
                    if (aaiEffects[iAtt][iAtt] > 0)
                    {
                        // Both effects
                        var utilities = new double[aiNumLevels[att]][];

                        // Assign utilities to array
                        for (int j = 0; j < aiNumLevels[att]; j++)
                        {
                            // Builds the full table of combined utilities: att level j plus
                            // partner level k plus their interaction term.
                            utilities[j] = new double[aiNumLevels[iAtt]];
                            for (int k = 0; k < aiNumLevels[iAtt]; k++)
                            {
                                utilities[j][k] = GetEffect(att, j, iAtt, k);
                                utilities[j][k] += aadDrawPartWorths[att][j];
                                utilities[j][k] += aadDrawPartWorths[iAtt][k];
                            }
                        }

                        int iTry;
                        // Enforce constraints
                        for (iTry = 0; iTry < MAXTRIES; iTry++)
                        {
                            bool bFixed = false;
                            // Forces level1 above level2 within every partner level k. Each column
                            // is fixed independently and left with a 0.0002 gap.
                            for (int k = 0; k < aiNumLevels[iAtt]; k++)
                            {
                                if (utilities[level1][k] < utilities[level2][k])
                                {
                                    // Constrain bounded parameters by averaging
                                    var avg = (utilities[level1][k] + utilities[level2][k]) / 2.0;
                                    utilities[level1][k] = avg + 0.0001;
                                    utilities[level2][k] = avg - 0.0001;
                                    bFixed = true;
                                    bOneEnforced = bOneEnforced | true;
                                }
                            }

                            if (bFixed == false)
                                break;

                        } //iTry

                        // A failed inner repair throws, which ends the whole run through the catch
                        // in DoTieDraws.
                        if (iTry == MAXTRIES)
                            throw (new Exception("Could not satisfy constraints.  Try using fewer constraints."));

                        // Recompute interactions and main effects
                        for (int j = 0; j < aiNumLevels[att]; j++)
                        {
                            // Splits the repaired table back into parts. Att main effects become
                            // row means, partner main effects become column means, and each
                            // interaction term is the cell minus its row and column means.
                            // Example: [[3,1],[1,1]] gives row means 2 and 1, column means 2 and
                            // 1, and terms [[-1,-2],[-2,-1]].
                            var dSum = 0.0;
                            for (int k = 0; k < aiNumLevels[iAtt]; k++)
                                dSum += utilities[j][k];
                            aadDrawPartWorths[att][j] = dSum / Convert.ToDouble(aiNumLevels[iAtt]);
                        }
                        for (int k = 0; k < aiNumLevels[iAtt]; k++)
                        {
                            var dSum = 0.0;
                            for (int j = 0; j < aiNumLevels[att]; j++)
                                dSum += utilities[j][k];
                            aadDrawPartWorths[iAtt][k] = dSum / Convert.ToDouble(aiNumLevels[att]);
                        }

                        for (int j = 0; j < aiNumLevels[att]; j++)
                        {
                            for (int k = 0; k < aiNumLevels[iAtt]; k++)
                            {
                                // Each cell is kept exactly: the two main effects plus the
                                // interaction term still equal the repaired combined utility.
                                var dEffect = utilities[j][k] - aadDrawPartWorths[att][j] - aadDrawPartWorths[iAtt][k];
                                SetEffect(att, j, iAtt, k, dEffect);
                            }
                        }
                    }
                    else
                    {
                        // The partner is not categorical, so only att's own two levels are
                        // averaged and split; the interaction terms with that partner are left as
                        // they are.
                        if (aadDrawPartWorths[att][level1] < aadDrawPartWorths[att][level2])
                        {
                            // Constrain bounded parameters by averaging
                            var avg = (aadDrawPartWorths[att][level1] + aadDrawPartWorths[att][level2]) / 2.0;
                            aadDrawPartWorths[att][level1] = avg + 0.0001;
                            aadDrawPartWorths[att][level2] = avg - 0.0001;
                            bOneEnforced = bOneEnforced | true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Repairs a sign constraint on a linear attribute involved in interactions, once per
        /// interacting attribute, and sets bOneEnforced when a value was clamped.
        /// </summary>
        void ConstrainLinearWithInteraction(int att, ConstraintComparator comparator, ref bool bOneEnforced)
        {
            for (int iAtt = 0; iAtt < iNumAttributes; iAtt++)
            {
                if (iAtt != att && aaiEffects[att][iAtt] != 0)
                {
                    // They have an interaction
                    if (aaiEffects[iAtt][iAtt] > 0)
                    {
                        // Combined value of att at each partner level: its main effect plus the
                        // interaction term for that level.
                        double[] utilities = new double[aiNumLevels[iAtt]];

                        // Assign utilities to array
                        for (int k = 0; k < aiNumLevels[iAtt]; k++)
                        {
                            utilities[k] = GetEffect(att, 0, iAtt, k);
                            utilities[k] += aadDrawPartWorths[att][0];
                        }

                        int iTry;
                        // Enforce constraints
                        for (iTry = 0; iTry < MAXTRIES; iTry++)
                        {
                            bool bFixed = false;
                            for (int k = 0; k < aiNumLevels[iAtt]; k++)
                            {
                                // Each wrong-signed combined value is clamped to zero; no column
                                // affects another, so one pass does all the work.
                                if (comparator == ConstraintComparator.ConstraintComparator_Greater && utilities[k] < 0)
                                {
                                    utilities[k] = 0;
                                    bOneEnforced = bOneEnforced | true;
                                    bFixed = true;
                                }
                                else if (comparator == ConstraintComparator.ConstraintComparator_Less && utilities[k] > 0)
                                {
                                    utilities[k] = 0;
                                    bOneEnforced = bOneEnforced | true;
                                    bFixed = true;
                                }
                            }

                            if (bFixed == false)
                                break;

                        } //iTry

                        if (iTry == MAXTRIES)
                            throw (new Exception("Could not satisfy constraints.  Try using fewer constraints."));

                        // Recompute interactions and main effects
                        var dMainEffect = 0.0;
                        // The main effect becomes the mean of the clamped values, and the
                        // interaction terms become their deviations; partner main effects are
                        // untouched. Example with Greater: main 0.2 and terms -0.5, 0.1, 0.4 give
                        // combined -0.3, 0.3, 0.6, clamped to 0, 0.3, 0.6. That yields main 0.3
                        // and terms -0.3, 0, 0.3.
                        for (int k = 0; k < aiNumLevels[iAtt]; k++)
                            dMainEffect += utilities[k];
                        dMainEffect /= Convert.ToDouble(aiNumLevels[iAtt]);

                        aadDrawPartWorths[att][0] = dMainEffect;
                        for (int k = 0; k < aiNumLevels[iAtt]; k++)
                        {
                            var dEffect = utilities[k] - dMainEffect;
                            SetEffect(att, 0, iAtt, k, dEffect);
                        }
                    }
                    else
                    {
                        // The partner is not categorical, so only att's main effect is clamped to
                        // zero.
                        if (comparator == ConstraintComparator.ConstraintComparator_Greater && aadDrawPartWorths[att][0] < 0)
                        {
                            aadDrawPartWorths[att][0] = 0.0;
                            bOneEnforced = bOneEnforced | true;
                        }
                        else if (comparator == ConstraintComparator.ConstraintComparator_Less && aadDrawPartWorths[att][0] > 0)
                        {
                            aadDrawPartWorths[att][0] = 0.0;
                            bOneEnforced = bOneEnforced | true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the interaction term for level iLev1 of iAtt1 and level iLev2 of iAtt2 from the
        /// last row of aadDrawPartWorths. Blocks run pair by pair, ordered by the lower attribute
        /// and then the higher. A categorical-by-categorical block runs over the lower attribute's
        /// levels, each holding the higher one's levels. A block with a linear side has one entry
        /// per categorical level.
        /// </summary>
        double GetEffect(int iAtt1, int iLev1, int iAtt2, int iLev2)
        {
            // Swapping puts the lower attribute first, so either argument order finds the same
            // term.
            if (iAtt1 > iAtt2)
            {
                int iTemp = iAtt1;
                iAtt1 = iAtt2;
                iAtt2 = iTemp;
                iTemp = iLev1;
                iLev1 = iLev2;
                iLev2 = iTemp;
            }

            double dVal = 0;

            // Skips every block whose lower attribute comes before iAtt1.
            int iIdx = 0;
            for (int i = 0; i < iAtt1; i++)
            {
                int iTerms = 1;
                if (aaiEffects[i][i] == 1) iTerms = aiNumLevels[i];

                for (int j = i + 1; j < iNumAttributes; j++)
                {
                    if (i != j && aaiEffects[i][j] != 0)
                    {
                        if (aaiEffects[j][j] == 1)
                            iIdx += iTerms * aiNumLevels[j];
                        else if (aaiEffects[j][j] < 0)
                            iIdx += iTerms;
                    }
                }
            }
            // Then skips iAtt1's blocks with partners between iAtt1 and iAtt2. Example: attributes
            // 0 (3-level categorical), 1 (linear) and 2 (2-level categorical) with interactions
            // 0x1 and 0x2 give blocks of 3 and 6 terms. GetEffect(0, 2, 2, 1) skips 3 here and
            // reads index 3 + 2*2 + 1 = 8, the last term.
            for (int j = iAtt1 + 1; j < iAtt2; j++)
            {
                if (aaiEffects[iAtt1][j] == 1)
                {
                    if (aaiEffects[iAtt1][iAtt1] > 0 && aaiEffects[j][j] > 0)
                        iIdx += aiNumLevels[iAtt1] * aiNumLevels[j];
                    else if (aaiEffects[iAtt1][iAtt1] > 0 && aaiEffects[j][j] < 0)
                        iIdx += aiNumLevels[iAtt1];
                    else if (aaiEffects[iAtt1][iAtt1] < 0 && aaiEffects[j][j] > 0)
                        iIdx += aiNumLevels[j];
                    else
                        iIdx += 1;
                }
            }

            // For a linear side only the categorical level selects the entry; the linear side's
            // level index is ignored.
            if (aaiEffects[iAtt1][iAtt1] < 0)
                dVal = aadDrawPartWorths[iNumAttributes][iIdx + iLev2];
            else if (aaiEffects[iAtt2][iAtt2] < 0)
                dVal = aadDrawPartWorths[iNumAttributes][iIdx + iLev1];
            else
                dVal = aadDrawPartWorths[iNumAttributes][iIdx + iLev1 * aiNumLevels[iAtt2] + iLev2];

            return (dVal);
        }

        /// <summary>
        /// Writes to the slot GetEffect reads for the same arguments, so its index walk must stay
        /// identical to GetEffect's.
        /// </summary>
        void SetEffect(int iAtt1, int iLev1, int iAtt2, int iLev2, double dVal)
        {
            if (iAtt1 > iAtt2)
            {
                int iTemp = iAtt1;
                iAtt1 = iAtt2;
                iAtt2 = iTemp;
                iTemp = iLev1;
                iLev1 = iLev2;
                iLev2 = iTemp;
            }

            int iIdx = 0;
            for (int i = 0; i < iAtt1; i++)
            {
                int iTerms = 1;
                if (aaiEffects[i][i] == 1) iTerms = aiNumLevels[i];

                for (int j = i + 1; j < iNumAttributes; j++)
                {
                    if (i != j && aaiEffects[i][j] != 0)
                    {
                        if (aaiEffects[j][j] == 1)
                            iIdx += iTerms * aiNumLevels[j];
                        else if (aaiEffects[j][j] < 0)
                            iIdx += iTerms;
                    }
                }
            }
            for (int j = iAtt1 + 1; j < iAtt2; j++)
            {
                if (aaiEffects[iAtt1][j] == 1)
                {
                    if (aaiEffects[iAtt1][iAtt1] > 0 && aaiEffects[j][j] > 0)
                        iIdx += aiNumLevels[iAtt1] * aiNumLevels[j];
                    else if (aaiEffects[iAtt1][iAtt1] > 0 && aaiEffects[j][j] < 0)
                        iIdx += aiNumLevels[iAtt1];
                    else if (aaiEffects[iAtt1][iAtt1] < 0 && aaiEffects[j][j] > 0)
                        iIdx += aiNumLevels[j];
                    else
                        iIdx += 1;
                }
            }

            if (aaiEffects[iAtt1][iAtt1] < 0)
                aadDrawPartWorths[iNumAttributes][iIdx + iLev2] = dVal;
            else if (aaiEffects[iAtt2][iAtt2] < 0)
                aadDrawPartWorths[iNumAttributes][iIdx + iLev1] = dVal;
            else
                aadDrawPartWorths[iNumAttributes][iIdx + iLev1 * aiNumLevels[iAtt2] + iLev2] = dVal;
        }
    }
}
