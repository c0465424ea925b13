using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Enforces level-order, sign and slope-order constraints on effects-coded utilities. In
    /// effects coding an attribute stores one value fewer than it has levels, and the last level is
    /// minus the sum of the stored ones. The caller's array is never modified; an adjusted copy is
    /// returned.
    /// </summary>
    public class EffectsConstraintAlgorithm : ConstraintAlgorithm
    {
        /// <summary>
        /// The interaction tables and the index helper are built once per instance, on the first
        /// call that has constraints. Later calls reuse them, so the model and attribute counts
        /// must not change after that.
        /// </summary>
        private bool bInitialized = false;

        private bool[] abAttHasInteraction;
        /// <summary>
        /// Holds 0-based partner attribute indexes. Both orders of a pair are tested, so each
        /// attribute lists all of its partners.
        /// </summary>
        private int[][] aaiAttInteractions;

        private EffectsParameterIndexHelper oIndexHelper;

        public override string ConstraintCheck
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Attributes and levels on constraints are 1-based and are shifted to 0-based here. The
        /// constraints are enumerated again on every pass, so they must be re-enumerable.
        /// Constraint types other than the three handled here are ignored.
        /// </summary>
        public override double[] Constrain(IEnumerable<Constraint> constraints, double[] adUtils)
        {
            const bool NEEDS_CHANGE = true;

            try
            {
                // All writes go to this copy, so adUtils stays as the caller passed it, even when
                // an exception is thrown.
                double[] adNewUtils = (double[])adUtils.Clone();

                // An empty set returns the copy without building the interaction tables.
                if (constraints.Count() == 0) return adNewUtils;

                //Find any attributes involved in interactions and build list of interactions so we'll know how to constrain them.
                if (!bInitialized)
                {
                    abAttHasInteraction = new bool[iNumAttributes];
                    aaiAttInteractions = new int[iNumAttributes][];
                    for (int i = 0; i < iNumAttributes; i++)
                    {
                        abAttHasInteraction[i] = false;
                        List<int> oInteractions = new List<int>();
                        for (int j = 0; j < iNumAttributes; j++)
                        {
                            if (i == j)
                            {
                                continue;
                            }

                            if (model.DoesInteractionExist(i, j))
                            {
                                abAttHasInteraction[i] = true;
                                oInteractions.Add(j);
                            }
                        }

                        aaiAttInteractions[i] = oInteractions.ToArray();
                    }

                    oIndexHelper = EffectsParameterIndexHelper.Create(this.model);

                    bInitialized = true;
                }

                //Here we use a "brute force" technique to make sure that the constraints get satisifed.  
                //The constraints won't get changed in a single pass through because as an attribute's
                //coefficients are changed, it could impact another constraint.  By looping through
                //it, we find eventually that the constraint is satisified.
                int iNumTries = 0;
                // A pass that changes nothing ends the loop. If every one of the MAXTRIES passes
                // makes a change, the loop runs out and the exception below is thrown.
                for (iNumTries = 0; iNumTries < MAXTRIES; iNumTries++)
                {
                    bool bNeedToConstrainUtils = false;

                    foreach (Constraint con in constraints)
                    {
                        ConstraintType ctype = con.Type;
                        switch (ctype)
                        {
                            case ConstraintType.Level:
                                LevelConstraint conLevel = con as LevelConstraint;
                                // An attribute with any interaction partner is tied on its net
                                // pair sums instead of its main effects alone. The continue skips
                                // the plain check, which would tie the same levels a second time.
                                if (abAttHasInteraction[conLevel.Attribute - 1])
                                {
                                    bNeedToConstrainUtils |= ConstrainLevelsWithInteraction(conLevel, ref adNewUtils);
                                    continue;
                                }
                                // The check is strict, so equal levels already satisfy the
                                // constraint.
                                if (GetEffect(adNewUtils, conLevel.Attribute - 1, conLevel.Level1 - 1) <
                                    GetEffect(adNewUtils, conLevel.Attribute - 1, conLevel.Level2 - 1))
                                {
                                    //determine the tying point and set the attribute levels to equal values.
                                    //We tie by mean.  This is simply a choice.  (You could also tie to one of the two levels, 
                                    //for example, or the min or max or anything in between.)  
                                    double dTyingPoint = (GetEffect(adNewUtils, conLevel.Attribute - 1, conLevel.Level1 - 1) + 
                                                GetEffect(adNewUtils, conLevel.Attribute - 1, conLevel.Level2 - 1)) / 2;
                                    // With a positive dTyingOffsetValue, Level1 ends strictly
                                    // above Level2. Example: 0.2 and 0.6 tie at 0.4, then become
                                    // 0.4+offset and 0.4-offset. SetEffect skips a level that has
                                    // no stored index, so a derived last level moves only through
                                    // the other levels.
                                    SetEffect(adNewUtils, conLevel.Attribute - 1, conLevel.Level1 - 1, dTyingPoint + dTyingOffsetValue);
                                    SetEffect(adNewUtils, conLevel.Attribute - 1, conLevel.Level2 - 1, dTyingPoint - dTyingOffsetValue);
                                    bNeedToConstrainUtils |= NEEDS_CHANGE;                             
                                }
                                break;
                            case ConstraintType.Linear:
                                LinearZeroConstraint conLin = con as LinearZeroConstraint;
                                if (abAttHasInteraction[conLin.Attribute - 1])
                                {
                                    bNeedToConstrainUtils |= ConstrainLinearWithInteraction(conLin, ref adNewUtils);
                                    continue;
                                }
                                // Only the first stored parameter of the attribute is tested here.
                                if (conLin.Comparator == ConstraintComparator.LessThanEqual)
                                {
                                    //Positive linear                                    
                                    if (GetEffect(adNewUtils, conLin.Attribute - 1, 0) < 0)
                                    {
                                        SetEffect(adNewUtils, conLin.Attribute - 1, 0, 0);
                                        bNeedToConstrainUtils |= NEEDS_CHANGE;
                                    }
                                }
                                else if (conLin.Comparator == ConstraintComparator.GreaterThan)
                                {
                                    //Negative linear                                    
                                    if (GetEffect(adNewUtils, conLin.Attribute - 1, 0) > 0)
                                    {
                                        SetEffect(adNewUtils, conLin.Attribute - 1, 0, 0);
                                        bNeedToConstrainUtils |= NEEDS_CHANGE;
                                    }
                                }
                                break;
                            case ConstraintType.TwoLinears:
                                TwoLinearsConstraint conTwoLin = con as TwoLinearsConstraint;
                                // Attribute1's first parameter must not fall below Attribute2's.
                                // Both are moved to their mean with the offset, Attribute1 on top.
                                if (con.Comparator == ConstraintComparator.GreaterThanEqual)
                                {
                                    if (GetEffect(adNewUtils, conTwoLin.Attribute1 - 1, 0) < 
                                        GetEffect(adNewUtils, conTwoLin.Attribute2 - 1, 0))
                                    {
                                        //determine the tying point and set the attribute levels to equal values.
                                        //We tie by mean.  This is simply a choice.  (You could also tie to one of the two levels, 
                                        //for example, or the min or max or anything in between.)  
                                        double dTyingPoint = (GetEffect(adNewUtils, conTwoLin.Attribute1 - 1, 0) + 
                                                    GetEffect(adNewUtils, conTwoLin.Attribute2 - 1, 0))/ 2;

                                        SetEffect(adNewUtils, conTwoLin.Attribute1 - 1, 0, dTyingPoint + dTyingOffsetValue);
                                        SetEffect(adNewUtils, conTwoLin.Attribute2 - 1, 0, dTyingPoint - dTyingOffsetValue);
                                        bNeedToConstrainUtils = NEEDS_CHANGE;
                                    }
                                }
                                else if (con.Comparator == ConstraintComparator.LessThanEqual)
                                {
                                    // This is the mirror case. Attribute2 must not fall below
                                    // Attribute1, so the offset signs are swapped.
                                    if (GetEffect(adNewUtils, conTwoLin.Attribute2 - 1, 0) < GetEffect(adNewUtils, conTwoLin.Attribute1 - 1, 0))
                                    {
                                        //determine the tying point and set the attribute levels to equal values.
                                        //We tie by mean.  This is simply a choice.  (You could also tie to one of the two levels, 
                                        //for example, or the min or max or anything in between.)  
                                        double dTyingPoint = (GetEffect(adNewUtils, conTwoLin.Attribute1 - 1, 0) + 
                                                    GetEffect(adNewUtils, conTwoLin.Attribute2 - 1, 0))/ 2;

                                        SetEffect(adNewUtils, conTwoLin.Attribute1 - 1, 0, dTyingPoint - dTyingOffsetValue);
                                        SetEffect(adNewUtils, conTwoLin.Attribute2 - 1, 0, dTyingPoint + dTyingOffsetValue);
                                        bNeedToConstrainUtils = NEEDS_CHANGE;
                                    }
                                }
                                break;
                        }
                    }

                    //break out if we don't need any adjustments
                    if (!bNeedToConstrainUtils)
                    {
                        break;
                    }
                }

                // The counter equals MAXTRIES only when no pass came out clean.
                if (iNumTries == MAXTRIES)
                {
                    throw new Exception("The contraints could not be satisfied.  Try using fewer constraints.");
                }

                return adNewUtils;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Constrains levels of attributes that have interactions.  This involves some calculations and some searching for violated
        /// constraints since we must do the constraint with the "net" utilities for attributes involved in interactions, which are
        /// spread around in the interaction utilities.
        /// </summary>
        private bool ConstrainLevelsWithInteraction(LevelConstraint con, ref double[] adUtils)
        {
            // Returns true when anything was tied, so that the caller runs another pass.
            // adMainEffects carries over from one partner to the next, and it is written back only
            // once, after all partners.
            int iNumLevels = aiNumLevels[con.Attribute - 1];
            int iLev1 = 0;
            int iLev2 = 0;
            int i = 0;
            double dMean = 0;
            double dTyingPoint = 0;
            bool bConFixed = false;

            //grab this attribute's main effects
            double[] adMainEffects = GetMainEffects(adUtils, con.Attribute - 1);

            //need to do something with all the interactions between this attribute and other attributes
            foreach (int intAttribute in aaiAttInteractions[con.Attribute - 1])
            {
                // A pair-sum matrix is built for non-coded categorical partners. For any other
                // partner, only the main effects are tied.
                if (model.GetAttributeCodingMethod(intAttribute) == AttributeCodingMethod.NonCodedCategorical)
                {
                    //Need the main effects for the non-coded attribute
                    double[] aintMainEffects = GetMainEffects(adUtils, intAttribute);

                    int intNumLevels = aiNumLevels[intAttribute];

                    //Make a matrix with the pair sums.
                    double[,] adPairSums = new double[iNumLevels, intNumLevels];

                    // Cell = interaction + row main effect + column main effect. Example: mains
                    // 0.5 and 0.3 with interaction 0.1 give 0.9.
                    for (iLev1 = 0; iLev1 < iNumLevels; iLev1++)
                    {
                        for (iLev2 = 0; iLev2 < intNumLevels; iLev2++)
                        {
                            //get the interaction parameter
                            adPairSums[iLev1, iLev2] = GetEffect(adUtils, con.Attribute - 1, iLev1, intAttribute, iLev2);

                            //add the main effects since we are concerned with pair sums here
                            adPairSums[iLev1, iLev2] += adMainEffects[iLev1];
                            adPairSums[iLev1, iLev2] += aintMainEffects[iLev2];
                        }
                    }

                    //check if the level constraint has been violated
                    for (i = 0; i < MAXTRIES; i++)
                    {
                        // Only the Level1 and Level2 rows change, one column at a time. With a
                        // positive offset, the first pass fixes every column and the second pass
                        // finds nothing to change.
                        bool bChangeMatrix = false;
                        for (iLev2 = 0; iLev2 < intNumLevels; iLev2++)
                        {

                            // Each column is tied on its own, so the order must hold at every
                            // level of the partner.
                            if (adPairSums[con.Level1 - 1, iLev2] < adPairSums[con.Level2 - 1, iLev2])
                            {
                                dTyingPoint = (adPairSums[con.Level1 - 1, iLev2] + adPairSums[con.Level2 - 1, iLev2]) / 2;

                                adPairSums[con.Level1 - 1, iLev2] = dTyingPoint + dTyingOffsetValue;
                                adPairSums[con.Level2 - 1, iLev2] = dTyingPoint - dTyingOffsetValue;
                                bChangeMatrix = true;
                                bConFixed = true;
                            }
                        }

                        if (!bChangeMatrix)
                        {
                            break;
                        }
                    }

                    // Reaching MAXTRIES means the matrix never settled.
                    if (i == MAXTRIES)
                    {
                        throw new Exception("The contraints could not be satisfied.  Try using fewer constraints.");
                    }

                    //get the new attribute main effects - just the row means
                    for (iLev1 = 0; iLev1 < iNumLevels; iLev1++)
                    {
                        // Effects-coded parts sum to zero across levels, so an unchanged matrix
                        // gives back its original mains. Example: rows [0.9, 0.1] and [-0.3, -0.7]
                        // have row means 0.5 and -0.5.
                        dMean = 0;
                        for (iLev2 = 0; iLev2 < intNumLevels; iLev2++)
                        {
                            dMean += adPairSums[iLev1, iLev2];
                        }
                        adMainEffects[iLev1] = (dMean) / (intNumLevels);
                    }

                    //get the new non-coded attribute main effects - just the column means
                    for (iLev2 = 0; iLev2 < intNumLevels; iLev2++)
                    {
                        // Column means give back the partner mains in the same way. In the example
                        // they are 0.3 and -0.3.
                        dMean = 0;
                        for (iLev1 = 0; iLev1 < iNumLevels; iLev1++)
                        {
                            dMean += adPairSums[iLev1, iLev2];
                        }
                        aintMainEffects[iLev2] = (dMean) / (iNumLevels);
                    }

                    //set the new interaction utilities
                    for (iLev1 = 0; iLev1 < iNumLevels; iLev1++)
                    {
                        for (iLev2 = 0; iLev2 < intNumLevels; iLev2++)
                        {
                            // Interaction = cell - row mean - column mean. Example: 0.9-0.5-0.3
                            // gives back 0.1. Cells without a stored index are not written.
                            SetEffect(adUtils, con.Attribute - 1, iLev1, intAttribute, iLev2,
                                adPairSums[iLev1, iLev2] - adMainEffects[iLev1] - aintMainEffects[iLev2]);
                        }
                    }

                    //set the non-coded attributes new main effects
                    SetMainEffects(adUtils, intAttribute, aintMainEffects);

                }
                else
                {
                    //must handle coded attributes: here, we'll just constrain the main effect and ignore the interaction
                    if (adMainEffects[con.Level1 - 1] < adMainEffects[con.Level2 - 1])
                    {
                        //determine the tying point and set the attribute levels to equal values.
                        //We tie by mean.  This is simply a choice.  (You could also tie to one of the two levels, 
                        //for example, or the min or max or anything in between.)  
                        dTyingPoint = (adMainEffects[con.Level1 - 1] + adMainEffects[con.Level2 - 1]) / 2;
                        // With a coded partner, only the main effects are tied, and the
                        // interaction parameters stay as they were.
                        adMainEffects[con.Level1 - 1] = dTyingPoint + dTyingOffsetValue;
                        adMainEffects[con.Level2 - 1] = dTyingPoint - dTyingOffsetValue;

                        bConFixed = true;
                    }
                }
            }

            //set the new attribute main effects
            SetMainEffects(adUtils, con.Attribute - 1, adMainEffects);

            return bConFixed;
        }


        /// <summary>
        /// Returns true when any net slope was clipped. Once that is true, the main slope and
        /// interaction of every later non-coded partner are rewritten as well.
        /// </summary>
        private bool ConstrainLinearWithInteraction(LinearZeroConstraint con, ref double[] adUtils)
        {
            const bool NEEDS_CHANGE = true;
            int iNumLevels = 0;
            int i = 0;
            double dTyingPoint = 0;
            bool bConFixed = false;           

            //Loop through all the attributes this attribute has an interaction with
            foreach (int intAttribute in aaiAttInteractions[con.Attribute - 1])
            {
                if (model.GetAttributeCodingMethod(intAttribute) == AttributeCodingMethod.NonCodedCategorical)
                {
                    //Handle non-coded attributes by adding the pair sum and just constraining on that
                    dTyingPoint = GetEffect(adUtils, con.Attribute - 1, 0);
                    // Net slope at each partner level = main slope + interaction. Example: slope
                    // 0.2 with interactions -0.5 and 0.5 gives -0.3 and 0.7.
                    iNumLevels = aiNumLevels[intAttribute];
                    double[] aadNonZeroLevels = new double[iNumLevels];
                    for (i = 0; i < iNumLevels; i++)
                    {
                        aadNonZeroLevels[i] = GetEffect(adUtils, con.Attribute - 1, 0, intAttribute, i) + dTyingPoint;
                    }

                    // Under LessThanEqual a net slope below zero becomes zero. Under GreaterThan a
                    // net slope above zero becomes zero.
                    if (con.Comparator == ConstraintComparator.LessThanEqual)
                    {
                        for (i = 0; i < iNumLevels; i++)
                        {
                            if (aadNonZeroLevels[i] < 0)
                            {
                                aadNonZeroLevels[i] = 0;
                                bConFixed |= NEEDS_CHANGE;
                            }
                        }
                    }
                    else if (con.Comparator == ConstraintComparator.GreaterThan)
                    {
                        for (i = 0; i < iNumLevels; i++)
                        {
                            if (aadNonZeroLevels[i] > 0)
                            {
                                aadNonZeroLevels[i] = 0;
                                bConFixed |= NEEDS_CHANGE;
                            }
                        }
                    }

                    // The new main slope is the mean of the clipped net slopes, and each
                    // interaction is the remainder. Example: 0 and 0.7 give slope 0.35 and
                    // interactions -0.35 and 0.35.
                    if (bConFixed)
                    {
                        //Find the new mean
                        dTyingPoint = 0;
                        for (i = 0; i < iNumLevels; i++)
                        {
                            dTyingPoint += aadNonZeroLevels[i];
                        }
                        dTyingPoint = dTyingPoint / iNumLevels;

                        //Write the new main effect
                        SetEffect(adUtils, con.Attribute - 1, 0, dTyingPoint);

                        //Write the new pair-sums
                        for (i = 0; i < iNumLevels; i++)
                        {
                            SetEffect(adUtils, con.Attribute - 1, 0, intAttribute, i, aadNonZeroLevels[i] - dTyingPoint);
                        }
                    }
                }
                else
                {
                    //must handle coded attributes: here, we'll just constrain the main effect and ignore the interaction
                    if (con.Comparator == ConstraintComparator.LessThanEqual)
                    {
                        //Positive linear                                    
                        if (GetEffect(adUtils, con.Attribute - 1, 0) < 0)
                        {
                            SetEffect(adUtils, con.Attribute - 1, 0, 0);
                            bConFixed |= NEEDS_CHANGE;
                        }
                    }
                    else if (con.Comparator == ConstraintComparator.GreaterThan)
                    {
                        //Negative linear                                    
                        if (GetEffect(adUtils, con.Attribute - 1, 0) > 0)
                        {
                            SetEffect(adUtils, con.Attribute - 1, 0, 0);
                            bConFixed |= NEEDS_CHANGE;
                        }
                    }
                }
            }

            return bConFixed;
        }

        /// <summary>
        /// Main-effect parameters of an attribute are read as a contiguous block that starts at
        /// level 0's index.
        /// </summary>
        private double GetEffect(double[] adUtils, int iAtt, int iLev)
        {
            double dTot = 0;

            // An unstored last level is minus the sum of the stored ones. Example: 0.4 and -0.1
            // give -0.3. An unstored level other than the last reads as 0.
            int iIndex = oIndexHelper.GetIndex(iAtt, iLev);

            //this optimizes things reading data quickly at the risk
            //of an exception
            if (iIndex == -1)
            {
                //the last level is derived from the other levels
                int iLastLevel = (aiNumLevels[iAtt] - 1);
                if (iLev == iLastLevel)
                {
                    iIndex = oIndexHelper.GetIndex(iAtt, 0);
                    for (int i = 0; i < iLastLevel; i++)
                    {
                        dTot -= adUtils[iIndex + i];
                    }
                }
            }
            else
            {
                dTot = adUtils[iIndex];
            }

            return dTot;
        }

        private void SetEffect(double[] adUtils, int iAtt, int iLev, double dValue)
        {
            int iIndex = oIndexHelper.GetIndex(iAtt, iLev);

            // Levels with no stored index are left unchanged. A derived last level follows only
            // from the stored levels.
            if (iIndex != -1)
            {
                adUtils[iIndex] = dValue;
            }
        }

        /// <summary>
        /// Interaction cells with a stored index are read directly. Other cells are rebuilt from
        /// the stored ones by effects coding.
        /// </summary>
        private double GetEffect(double[] adUtils, int iAtt1, int iLev1, int iAtt2, int iLev2)
        {
            double dTot = 0;

            int iIndex = oIndexHelper.GetIndex(iAtt1, iLev1, iAtt2, iLev2);
            if (iIndex == -1)
            {
                //deal with the various coding methods
                if (model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.UserSpecified ||
                    model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.NumericLinear ||
                    model.GetAttributeCodingMethod(iAtt1) == AttributeCodingMethod.NumericLinearNonStandard)
                {
                    //these are the main effect parts that are generated for the attribute
                    int iNumParts = Math.Max(model.GetCodedParameterCount(iAtt2, VariableCodingMethod.Integer), 2);
                    // At least two parts are summed, even when the coded parameter count is below
                    // two.
                    for (int i = 0; i < iNumParts; i++)
                    {
                        dTot -= adUtils[oIndexHelper.GetIndex(iAtt1, iLev1, iAtt2, i)];
                    }
                }
                else if (model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.UserSpecified ||
                         model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.NumericLinear ||
                         model.GetAttributeCodingMethod(iAtt2) == AttributeCodingMethod.NumericLinearNonStandard)
                {
                    int iNumParts = Math.Max(model.GetCodedParameterCount(iAtt1, VariableCodingMethod.Integer), 2);
                    for (int i = 0; i < iNumParts; i++)
                    {
                        dTot -= adUtils[oIndexHelper.GetIndex(iAtt1, i, iAtt2, iLev2)];
                    }
                }
                else
                {
                    // The last column of a stored row is minus that row's stored cells. The last
                    // row of a stored column is minus that column's stored cells.
                    if (iLev1 < (aiNumLevels[iAtt1] - 1) && iLev2 == (aiNumLevels[iAtt2] - 1))
                    {
                        for (int i = 0; i < (aiNumLevels[iAtt2] - 1); i++)
                        {
                            dTot -= adUtils[oIndexHelper.GetIndex(iAtt1, iLev1, iAtt2, i)];
                        }
                    }
                    else if ((iLev1 == aiNumLevels[iAtt1] - 1) && iLev2 < (aiNumLevels[iAtt2] - 1))
                    {
                        for (int i = 0; i < ((aiNumLevels[iAtt1] - 1)); i++)
                        {
                            dTot -= adUtils[oIndexHelper.GetIndex(iAtt1, i, iAtt2, iLev2)];
                        }
                    }
                    else
                    {
                        // The corner cell is the sum of every stored cell. Example: a 3x3 table
                        // with stored a, b, c, d has corner a+b+c+d.
                        for (int j = 0; j < (aiNumLevels[iAtt2] - 1); j++)
                        {
                            for (int i = 0; i < ((aiNumLevels[iAtt1] - 1)); i++)
                            {
                                dTot += adUtils[oIndexHelper.GetIndex(iAtt1, i, iAtt2, j)];
                            }
                        }

                    }
                }
            }
            else
            {
                dTot = adUtils[iIndex];
            }

            return dTot;
        }

        private void SetEffect(double[] adUtils, int iAtt1, int iLev1, int iAtt2, int iLev2, double dValue)
        {
            int iIndex = oIndexHelper.GetIndex(iAtt1, iLev1, iAtt2, iLev2);

            if (iIndex != -1)
            {
                adUtils[iIndex] = dValue;
            }
        }

        /// <summary>
        /// Returns every level of the attribute, including the derived last one.
        /// </summary>
        private double[] GetMainEffects(double[] adUtils, int iAtt)
        {
            //find the first parameter count
            int iIndex = oIndexHelper.GetIndex(iAtt, 0);
            double[] adRet = new double[aiNumLevels[iAtt]];

            //copy the known ones back
            for (int i = 0, iLast = aiNumLevels[iAtt] - 1; i < iLast; i++)
            {
                adRet[i] = adUtils[iIndex + i];
                // The last slot starts at 0 and builds up minus the sum of the stored levels.
                adRet[iLast] -= adUtils[iIndex + i];
            }

            return adRet;
        }

        /// <summary>
        /// Only the first n-1 entries are written. The last entry of adEffects is ignored, because
        /// the last level stays implied by the others.
        /// </summary>
        private void SetMainEffects(double[] adUtils, int iAtt, double[] adEffects)
        {
            //find the first parameter count
            int iIndex = oIndexHelper.GetIndex(iAtt, 0);

            for (int i = 0, iLast = aiNumLevels[iAtt] - 1; i < iLast; i++)
            {
                adUtils[iIndex + i] = adEffects[i];
            }
        }
    }
}
