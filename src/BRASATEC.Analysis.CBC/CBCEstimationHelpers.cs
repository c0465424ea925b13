/*
 * Converts effects-coded utility vectors between two layouts that an IAttributeModel defines, and
 * makes the column labels for each layout. Expand takes the estimated parameters and builds a
 * vector with a slot for every level and every interaction cell. The estimated parameters are one
 * fewer than the level count for each nominal attribute, one for each linear-coded attribute,
 * similarly trimmed interaction blocks, then an optional None term. Expand fills the omitted slots
 * so that each nominal effect, and each nominal row or column of an interaction, sums to zero.
 * Compress walks the same order and drops those derived slots again. The two label methods name
 * entries in the same attribute, interaction and None order, so every call must get the same model
 * and None flag for positions to line up.
 */
using System.Collections.Generic;

using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Holds no state; every method reads the layout from the model it is passed.
    /// </summary>
    public static class CBCEstimationHelpers
    {
        /// <summary>
        /// Builds the expanded vector, sized by the model's effects-coded parameter count including
        /// the None flag. iOld walks adUtilities and iNew walks the result, and the two drift apart
        /// wherever a slot is derived rather than copied. FixedQuadratic and Constant attributes
        /// take no slot in either vector here.
        /// </summary>
        public static double[] Expand(double[] adUtilities, IAttributeModel model, bool bNonePresent)
        {
            // A new double array starts at zero, and the interaction passes below rely on that for
            // the cells they have not filled yet.
            double[] aduNew = new double[model.GetCodedParameterCount(VariableCodingMethod.Effects, true, bNonePresent)];
            int iOld = 0;
            int iNew = 0;
            for (int i = 0; i < model.AttributeCount; i++)
            {
                switch (model.GetAttributeCodingMethod(i))
                {
                    case AttributeCodingMethod.FixedQuadratic:
                        continue;
                    case AttributeCodingMethod.Constant:
                        continue;
                    // Copies the k-1 estimated levels and puts their negated sum into the k-th
                    // slot, so the attribute's effects sum to zero. Example: estimates 0.4 and
                    // -0.1 for a three-level attribute give 0.4, -0.1, -0.3.
                    case AttributeCodingMethod.Nominal:
                        {
                            double sum = 0.0;
                            for (int j = 0; j < model.GetAttributeLevelCount(i) - 1; j++)
                            {
                                aduNew[iNew] = adUtilities[iOld];
                                sum -= adUtilities[iOld++];
                                iNew++;
                            }
                            aduNew[iNew++] = sum;
                            continue;
                        }
                    // Linear-coded attributes carry one coefficient, copied unchanged.
                    case AttributeCodingMethod.LinearBWProducts:
                    case AttributeCodingMethod.LinearAE:
                    case AttributeCodingMethod.FixedLinear:
                        aduNew[iNew++] = adUtilities[iOld++];
                        continue;
                }
            }

            // Interaction blocks follow all main effects in the model's interaction order, each
            // laid out row-major with the first attribute's level as the row.
            for (int i = 0; i < model.InteractionCount; i++)
            {
                int iAtt1 = 0;
                int iAtt2 = 0;
                model.GetInteraction(i, ref iAtt1, ref iAtt2);
                // An interaction with a Constant attribute has no slots, matching the main-effects
                // loop.
                if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Constant || model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Constant)
                {
                    continue;
                }
                // Block dimensions are the level count for each side, or 1 for a linear-coded
                // side, which has a single coefficient.
                int iLen1 = model.GetAttributeLevelCount(iAtt1);
                if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.LinearBWProducts || model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.LinearAE || model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.FixedLinear)
                {
                    iLen1 = 1;
                }
                int iLen2 = model.GetAttributeLevelCount(iAtt2);
                if (model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.LinearBWProducts || model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.LinearAE || model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.FixedLinear)
                {
                    iLen2 = 1;
                }
                // Marks the block start so the two later passes can revisit the same cells.
                int iIndexNew1 = iNew;
                int iIndexOld1 = iOld;
                for (int j = 0; j < iLen1; j++)
                {
                    for (int k = 0; k < iLen2; k++)
                    {
                        // The last row of a nominal first attribute and the last column of a
                        // nominal second attribute were not estimated. Those cells are skipped
                        // here and stay zero, while iNew still moves past them.
                        bool bCopy = true;
                        if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Nominal && j == iLen1 - 1)
                        {
                            bCopy = false;
                        }
                        if (model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Nominal && k == iLen2 - 1)
                        {
                            bCopy = false;
                        }
                        if (bCopy)
                        {
                            aduNew[iNew] = adUtilities[iOld];
                            iOld++;
                        }
                        iNew++;
                    }
                }

                // Negated row sums, negated column sums and the plain total of the copied cells.
                // The skipped cells are still zero, so they add nothing.
                double[] adIndependentSums1 = new double[iLen1];
                double[] adIndependentSums2 = new double[iLen2];
                double dOverallSum = 0.0;

                iNew = iIndexNew1;
                for (int j = 0; j < iLen1; j++)
                {
                    for (int k = 0; k < iLen2; k++)
                    {
                        adIndependentSums1[j] += -aduNew[iNew];
                        adIndependentSums2[k] += -aduNew[iNew];
                        dOverallSum += aduNew[iNew];
                        iNew++;
                    }
                }

                // Rewinds to the block start to write the derived cells.
                iNew = iIndexNew1;
                // Nominal by nominal: each row's last cell gets the negated row sum, each column's
                // last cell the negated column sum, and the corner the total of all estimated
                // cells, so every row and column sums to zero. Example: a 2x2 block with the
                // single estimate a becomes a, -a, -a, a.
                if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Nominal && model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Nominal)
                {
                    int i1 = iLen1 - 1;
                    int i2 = iLen2 - 1;
                    for (int j = 0; j < iLen1; j++)
                    {
                        for (int k = 0; k < iLen2; k++)
                        {
                            if (k == i2 && j == i1)
                            {
                                aduNew[iNew] = dOverallSum;
                            }
                            else if (k == i2)
                            {
                                aduNew[iNew] = adIndependentSums1[j];
                            }
                            else if (j == i1)
                            {
                                aduNew[iNew] = adIndependentSums2[k];
                            }
                            iNew++;
                        }
                    }
                }
                else if (model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Nominal)
                {
                    // Linear first attribute, nominal second: iLen1 is 1, so the block is one row,
                    // and its last cell becomes the negated sum of the estimated cells.
                    aduNew[iNew + iLen2 - 1] = adIndependentSums1[0];
                    iNew += iLen2;
                }
                else if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Nominal)
                {
                    // Nominal first attribute, linear second: the block is one column, closed off
                    // with the negated column sum.
                    aduNew[iNew + iLen1 - 1] = adIndependentSums2[0];
                    iNew += iLen1;
                }
                else
                {
                    // Two linear sides: the single cell was copied in the first pass, so only the
                    // position advances.
                    iNew++;
                }
            }

            // The None term, when present, is the final entry in both layouts.
            if(bNonePresent)
            {
                aduNew[iNew] = adUtilities[iOld];
            }
            return aduNew;
        }

        /// <summary>
        /// Extension method that reverses Expand. It walks the expanded vector in the same order
        /// and keeps only the slots Expand copies, skipping the derived last level of each nominal
        /// attribute and the derived last row and column of each interaction block. Example: a
        /// three-level nominal attribute crossed with a two-level nominal one keeps 2 of its 6
        /// cells.
        /// </summary>
        public static double[] Compress(this double[] adExpandedUtilities, IAttributeModel model, bool bNonePresent)
        {
            List<double> listUtilities = new List<double>();

            int iOld = 0;
            for (int i = 0; i < model.AttributeCount; i++)
            {
                switch (model.GetAttributeCodingMethod(i))
                {
                    case AttributeCodingMethod.FixedQuadratic:
                        continue;
                    case AttributeCodingMethod.Constant:
                        continue;
                    case AttributeCodingMethod.Nominal:
                        for (int j = 0; j < model.GetAttributeLevelCount(i) - 1; j++)
                        {
                            listUtilities.Add(adExpandedUtilities[iOld++]);
                        }
                        // Steps over the derived last level.
                        iOld++;
                        continue;
                    case AttributeCodingMethod.LinearBWProducts:
                    case AttributeCodingMethod.LinearAE:
                    case AttributeCodingMethod.FixedLinear:
                        listUtilities.Add(adExpandedUtilities[iOld++]);
                        continue;
                }
            }

            for (int i = 0; i < model.InteractionCount; i++)
            {
                int iAtt1 = 0;
                int iAtt2 = 0;
                model.GetInteraction(i, ref iAtt1, ref iAtt2);
                if (model.GetAttributeCodingMethod(iAtt1) != AttributeCodingMethod.Constant && model.GetAttributeCodingMethod(iAtt2) != AttributeCodingMethod.Constant)
                {
                    if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Nominal && model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Nominal)
                    {
                        // For each of the first L1-1 rows this keeps L2-1 cells and steps over the
                        // derived last column. It then steps over the whole derived last row of L2
                        // cells.
                        for (int j = 0; j < model.GetAttributeLevelCount(iAtt1) - 1; j++)
                        {
                            for (int k = 0; k < model.GetAttributeLevelCount(iAtt2) - 1; k++)
                            {
                                listUtilities.Add(adExpandedUtilities[iOld++]);
                            }
                            iOld++;
                        }
                        iOld += model.GetAttributeLevelCount(iAtt2);
                    }
                    else if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Nominal)
                    {
                        for (int j = 0; j < model.GetAttributeLevelCount(iAtt1) - 1; j++)
                        {
                            listUtilities.Add(adExpandedUtilities[iOld++]);
                        }
                        // The second side is linear here, so the block is a single column whose
                        // last cell is derived.
                        iOld++;
                    }
                    else if (model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Nominal)
                    {
                        for (int k = 0; k < model.GetAttributeLevelCount(iAtt2) - 1; k++)
                        {
                            listUtilities.Add(adExpandedUtilities[iOld++]);
                        }
                        iOld++;
                    }
                    else
                    {
                        // Linear by linear: a single estimated cell.
                        listUtilities.Add(adExpandedUtilities[iOld++]);
                    }
                }
            }

            if (bNonePresent)
            {
                listUtilities.Add(adExpandedUtilities[iOld++]);
            }
            return listUtilities.ToArray();
        }

        /// <summary>
        /// Gives one label per entry of the expanded layout: every level of a Nominal or
        /// FixedQuadratic attribute, one label for a linear-coded attribute, then the interaction
        /// cells, then NONE. With bIncludeIndices, main-effect labels are prefixed by 1-based
        /// attribute and level numbers, with level 1 for a linear attribute. Interaction labels
        /// never carry numbers.
        /// </summary>
        public static IEnumerable<string> GetExpandedVariableLabels(IAttributeModel model, bool bNonePresent, bool bIncludeIndices)
        {
            List<string> listLabels = new List<string>();

            for (int i = 0; i < model.AttributeCount; i++)
            {
                switch (model.GetAttributeCodingMethod(i))
                {
                    case AttributeCodingMethod.Constant:
                        continue;
                    case AttributeCodingMethod.Nominal:
                    case AttributeCodingMethod.FixedQuadratic:
                        for (int j = 0; j < model.GetAttributeLevelCount(i); j++)
                        {
                            if (bIncludeIndices)
                            {
                                listLabels.Add(string.Format("{0} {1} {2}", i + 1,j + 1, model.GetAttributeLevelLabel(i, j)));
                            }
                            else
                            {
                                listLabels.Add(model.GetAttributeLevelLabel(i, j));
                            }
                        }
                        continue;
                    case AttributeCodingMethod.LinearBWProducts:
                    case AttributeCodingMethod.LinearAE:
                    case AttributeCodingMethod.FixedLinear:
                        if (bIncludeIndices)
                        {
                            listLabels.Add(string.Format("{0} 1 {1}", i + 1, model.GetAttributeLabel(i)));
                        }
                        else
                        {
                            listLabels.Add(model.GetAttributeLabel(i));
                        }
                        continue;
                }
            }

            for (int i = 0; i < model.InteractionCount; i++)
            {
                int iAtt1 = 0;
                int iAtt2 = 0;
                model.GetInteraction(i, ref iAtt1, ref iAtt2);
                if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Constant || model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Constant)
                {
                    continue;
                }
                // A side counts as multi-level when its effects-coded parameter count (last
                // argument true) exceeds 1. Such a side contributes one label per level, and a
                // single-parameter side contributes its attribute label.
                if (model.GetCodedParameterCount(iAtt1, VariableCodingMethod.Effects, true) > 1 && model.GetCodedParameterCount(iAtt2, VariableCodingMethod.Effects, true) > 1)
                {
                    for (int j = 0; j < model.GetAttributeLevelCount(iAtt1); j++)
                    {
                        for (int k = 0; k < model.GetAttributeLevelCount(iAtt2); k++)
                        {
                            // Example: levels Red, Blue crossed with Small, Large give Red x
                            // Small, Red x Large, Blue x Small, Blue x Large, the same row-major
                            // order as the expanded block.
                            listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLevelLabel(iAtt1, j), model.GetAttributeLevelLabel(iAtt2, k)));
                        }
                    }
                }
                else if (model.GetCodedParameterCount(iAtt1, VariableCodingMethod.Effects, true) > 1)
                {
                    for (int j = 0; j < model.GetAttributeLevelCount(iAtt1); j++)
                    {
                        listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLevelLabel(iAtt1, j), model.GetAttributeLabel(iAtt2)));
                    }
                }
                else if (model.GetCodedParameterCount(iAtt2, VariableCodingMethod.Effects, true) > 1)
                {
                    for (int j = 0; j < model.GetAttributeLevelCount(iAtt2); j++)
                    {
                        listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLabel(iAtt1), model.GetAttributeLevelLabel(iAtt2, j)));
                    }
                }
                else
                {
                    listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLabel(iAtt1), model.GetAttributeLabel(iAtt2)));
                }
            }

            if (bNonePresent)
            {
                listLabels.Add("NONE");
            }
            return listLabels;
        }

        /// <summary>
        /// Gives one label per estimated column of the effects layout: the first k-1 levels of a
        /// Nominal attribute, k-1 step labels for a FixedQuadratic attribute, one label for a
        /// linear-coded attribute, then interaction columns, then NONE.
        /// </summary>
        public static IEnumerable<string> GetEffectsVariableLabels(IAttributeModel model, bool bNonePresent, bool bIncludeIndices)
        {
            List<string> listLabels = new List<string>();

            for (int i = 0; i < model.AttributeCount; i++)
            {
                switch (model.GetAttributeCodingMethod(i))
                {
                    case AttributeCodingMethod.Constant:
                        continue;
                    case AttributeCodingMethod.Nominal:
                        for (int j = 0; j < model.GetAttributeLevelCount(i) - 1; j++)
                        {
                            if(bIncludeIndices)
                            {
                                listLabels.Add(string.Format("{0} {1} {2}", i+1, j+1,model.GetAttributeLevelLabel(i, j)));
                            }
                            else
                            {
                                listLabels.Add(model.GetAttributeLevelLabel(i, j));
                            }
                        }
                        continue;
                    case AttributeCodingMethod.FixedQuadratic:
                        for (int j = 0; j < model.GetAttributeLevelCount(i) - 1; j++)
                        {
                            if (bIncludeIndices)
                            {
                                // The format reuses argument 1, so step 3 of an attribute labelled
                                // Price at attribute position 2 reads 2 3 Price_Step3; without
                                // indices it reads Price_Step3.
                                listLabels.Add(string.Format("{0} {1} {2}_Step{1}", i+1, j + 1, model.GetAttributeLabel(i)));
                            }
                            else
                            {
                                listLabels.Add(string.Format("{0}_Step{1}", model.GetAttributeLabel(i), j + 1));
                            }
                        }
                        continue;
                    case AttributeCodingMethod.LinearBWProducts:
                    case AttributeCodingMethod.LinearAE:
                    case AttributeCodingMethod.FixedLinear:
                        if (bIncludeIndices)
                        {
                            listLabels.Add(string.Format("{0} 1 {1}", i + 1, model.GetAttributeLabel(i)));
                        }
                        else
                        {
                            listLabels.Add(model.GetAttributeLabel(i));
                        }
                        continue;
                }
            }

            for (int i = 0; i < model.InteractionCount; i++)
            {
                int iAtt1 = 0;
                int iAtt2 = 0;
                model.GetInteraction(i, ref iAtt1, ref iAtt2);
                if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.Constant || model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.Constant)
                {
                    continue;
                }
                // Uses the same multi-level test as the expanded labels, but the loops run to the
                // count returned with the last argument false and take level labels from the first
                // level onward.
                if (model.GetCodedParameterCount(iAtt1, VariableCodingMethod.Effects, true) > 1 && model.GetCodedParameterCount(iAtt2, VariableCodingMethod.Effects, true) > 1)
                {
                    for (int j = 0; j < model.GetCodedParameterCount(iAtt1, VariableCodingMethod.Effects, false); j++)
                    {
                        for (int k = 0; k < model.GetCodedParameterCount(iAtt2, VariableCodingMethod.Effects, false); k++)
                        {
                            listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLevelLabel(iAtt1, j), model.GetAttributeLevelLabel(iAtt2, k)));
                        }
                    }
                }
                else if (model.GetCodedParameterCount(iAtt1, VariableCodingMethod.Effects, true) > 1)
                {
                    for (int j = 0; j < model.GetCodedParameterCount(iAtt1, VariableCodingMethod.Effects, false); j++)
                    {
                        listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLevelLabel(iAtt1, j), model.GetAttributeLabel(iAtt2)));
                    }
                }
                else if (model.GetCodedParameterCount(iAtt2, VariableCodingMethod.Effects, true) > 1)
                {
                    for (int j = 0; j < model.GetCodedParameterCount(iAtt2, VariableCodingMethod.Effects, false); j++)
                    {
                        listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLabel(iAtt1), model.GetAttributeLevelLabel(iAtt2, j)));
                    }
                }
                else
                {
                    listLabels.Add(string.Format("{0} x {1}", model.GetAttributeLabel(iAtt1), model.GetAttributeLabel(iAtt2)));
                }
            }

            if (bNonePresent)
            {
                listLabels.Add("NONE");
            }
            return listLabels;
        }
    }
}
