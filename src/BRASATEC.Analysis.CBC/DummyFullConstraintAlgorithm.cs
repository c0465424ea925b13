using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Same constraint handling as the dummy version, but every level of a categorical attribute
    /// carries its own value. Nothing is derived on the way in, and nothing is subtracted on the
    /// way out.
    /// </summary>
    public class DummyFullConstraintAlgorithm : ConstraintAlgorithm
    {
        /// <summary>
        /// One row per attribute, sized on the first call and reused afterwards. The attribute
        /// layout must not change between calls.
        /// </summary>
        private double[][] aadRespondentPartWorths;

        /// <summary>
        /// An empty string means the constraints can be applied. Constraint attributes are 1-based
        /// and interaction attributes 0-based, hence the "- 1".
        /// </summary>
        public override string ConstraintCheck
        {
            get
            {
                for (int i = 0; i < model.InteractionCount; i++)
                {
                    int iAtt1 = 0;
                    int iAtt2 = 0;
                    model.GetInteraction(i, ref iAtt1, ref iAtt2);

                    foreach (Constraint con in aoConstraints)
                    {
                        bool bInt = false;
                        ConstraintType ctype = con.Type;

                        switch (ctype)
                        {
                            case ConstraintType.Level:
                                LevelConstraint conLevel = con as LevelConstraint;
                                if (conLevel.Attribute - 1 == iAtt1 || conLevel.Attribute - 1 == iAtt2)
                                {
                                    bInt = true;
                                }
                                break;
                            case ConstraintType.Linear:
                                LinearZeroConstraint conLin = con as LinearZeroConstraint;
                                if (conLin.Attribute - 1 == iAtt1 || conLin.Attribute - 1 == iAtt2)
                                {
                                    bInt = true;
                                }
                                break;
                            case ConstraintType.TwoLinears:
                                TwoLinearsConstraint conTwoLin = con as TwoLinearsConstraint;
                                if (conTwoLin.Attribute1 - 1 == iAtt1 || conTwoLin.Attribute1 - 1 == iAtt2 ||
                                    conTwoLin.Attribute2 - 1 == iAtt1 || conTwoLin.Attribute2 - 1 == iAtt2)
                                {
                                    bInt = true;
                                }
                                break;

                            default:
                                break;
                        }

                        if (bInt)
                        {
                            return "Variables involved in interactions cannot be constrained when using dummy coding.";
                        }
                    }
                }

                return string.Empty;
            }
        }

        public override double[] Constrain(IEnumerable<Constraint> constraints, double[] adUtils)
        {
            const bool NEEDS_CHANGE = true;

            if (aadRespondentPartWorths == null)
            {
                //get the number of coded params in addition to the global intercept of the model
                aadRespondentPartWorths = new double[iNumAttributes][];
                for (int i = 0; i < iNumAttributes; i++)
                {
                    // For a multi-parameter attribute this count must be at least the level count,
                    // since all L levels are stored.
                    aadRespondentPartWorths[i] = new double[model.GetCodedParameterCount(i, VariableCodingMethod.DummyFull)];
                }
            }

            //The utils are already fully dummy coded
            int iCoefIndex = 0;
            for (int i = 0; i < iNumAttributes; i++)
            {
                // An attribute with more than one coded parameter takes one value per level, all L
                // of them. An attribute with one parameter takes a single value. An attribute with
                // none consumes nothing from adUtils.
                if (model.GetCodedParameterCount(i, VariableCodingMethod.DummyFull) > 1)
                {
                    for (int iLev = 0; iLev < aiNumLevels[i]; iLev++)
                    {
                        aadRespondentPartWorths[i][iLev] = adUtils[iCoefIndex++];
                    }
                }
                else if (model.GetCodedParameterCount(i, VariableCodingMethod.DummyFull) != 0)
                {                
                    aadRespondentPartWorths[i][0] = adUtils[iCoefIndex++];
                }
            }

            //Here we use a "brute force" technique to make sure that the constraints get satisifed.  
            //The constraints won't get changed in a single pass through because as an attribute's
            //coefficients are changed, it could impact another constraint.  By looping through
            //it, we find eventually that the constraint is satisified.
            int iNumTries = 0;           
            for (iNumTries = 0; iNumTries < MAXTRIES; iNumTries++)
            {
                // One pass applies every constraint once, and a pass with no change ends the loop.
                // If all MAXTRIES passes changed something, the exception below is thrown.
                bool bNeedToConstrainUtils = false;

                foreach (Constraint con in constraints)
                {
                    ConstraintType ctype = con.Type;
                    switch (ctype)
                    {
                        case ConstraintType.Level:
                            LevelConstraint conLevel = con as LevelConstraint;
                            if (aadRespondentPartWorths[conLevel.Attribute - 1][conLevel.Level1 - 1] <
                                aadRespondentPartWorths[conLevel.Attribute - 1][conLevel.Level2 - 1])
                            {
                                //determine the tying point and set the attribute levels to equal values.
                                //We tie by mean.  This is simply a choice.  (You could also tie to one of the two levels, 
                                //for example, or the min or max or anything in between.)  
                                double dTyingPoint = (aadRespondentPartWorths[conLevel.Attribute - 1][conLevel.Level1 - 1] +
                                            aadRespondentPartWorths[conLevel.Attribute - 1][conLevel.Level2 - 1]) / 2;

                                // Leaves Level1 above Level2 by twice the offset. Example: 1.0 and
                                // 2.0 with an offset of 0.01 become 1.51 and 1.49. Levels are
                                // 1-based.
                                aadRespondentPartWorths[conLevel.Attribute - 1][conLevel.Level1 - 1] = dTyingPoint + dTyingOffsetValue;
                                aadRespondentPartWorths[conLevel.Attribute - 1][conLevel.Level2 - 1] = dTyingPoint - dTyingOffsetValue;
                                bNeedToConstrainUtils |= NEEDS_CHANGE;
                            }
                            break;
                        case ConstraintType.Linear:
                            LinearZeroConstraint conLin = con as LinearZeroConstraint;
                            // Only index 0 is examined. LessThanEqual raises a negative
                            // coefficient to 0, GreaterThan lowers a positive one to 0, and other
                            // comparators do nothing.
                            if (conLin.Comparator == ConstraintComparator.LessThanEqual)
                            {
                                //Check to see if it's positive linear
                                if (aadRespondentPartWorths[conLin.Attribute - 1][0] < 0)
                                {
                                    aadRespondentPartWorths[conLin.Attribute - 1][0] = 0;
                                    bNeedToConstrainUtils |= NEEDS_CHANGE;
                                }
                            }
                            else if (conLin.Comparator == ConstraintComparator.GreaterThan)
                            {
                                //Ok - check to see if it's a negative linear constraint
                                if (aadRespondentPartWorths[conLin.Attribute - 1][0] > 0)
                                {
                                    aadRespondentPartWorths[conLin.Attribute - 1][0] = 0;
                                    bNeedToConstrainUtils |= NEEDS_CHANGE;
                                }
                            }
                            break;
                        case ConstraintType.TwoLinears:
                            TwoLinearsConstraint conTwoLin = con as TwoLinearsConstraint;
                            // GreaterThanEqual keeps Attribute1 at or above Attribute2, and
                            // LessThanEqual keeps it at or below. Example for GreaterThanEqual:
                            // 0.2 and 0.6 become 0.41 and 0.39.
                            if (conTwoLin.Comparator == ConstraintComparator.GreaterThanEqual)
                            {
                                if (aadRespondentPartWorths[conTwoLin.Attribute1 - 1][0] <
                                    aadRespondentPartWorths[conTwoLin.Attribute2 - 1][0])
                                {
                                    //determine the tying point and set the attribute levels to equal values.
                                    //We tie by mean.  This is simply a choice.  (You could also tie to one of the two levels, 
                                    //for example, or the min or max or anything in between.)  
                                    double dTyingPoint = (aadRespondentPartWorths[conTwoLin.Attribute1 - 1][0] +
                                                aadRespondentPartWorths[conTwoLin.Attribute2 - 1][0]) / 2;

                                    aadRespondentPartWorths[conTwoLin.Attribute1 - 1][0] = dTyingPoint + dTyingOffsetValue;
                                    aadRespondentPartWorths[conTwoLin.Attribute2 - 1][0] = dTyingPoint - dTyingOffsetValue;
                                    bNeedToConstrainUtils |= NEEDS_CHANGE;
                                }
                            }
                            else if (conTwoLin.Comparator == ConstraintComparator.LessThanEqual)
                            {
                                if (aadRespondentPartWorths[conTwoLin.Attribute2 - 1][0] <
                                    aadRespondentPartWorths[conTwoLin.Attribute1 - 1][0])
                                {
                                    //determine the tying point and set the attribute levels to equal values.
                                    //We tie by mean.  This is simply a choice.  (You could also tie to one of the two levels, 
                                    //for example, or the min or max or anything in between.)  
                                    double dTyingPoint = (aadRespondentPartWorths[conTwoLin.Attribute1 - 1][0] +
                                                aadRespondentPartWorths[conTwoLin.Attribute2 - 1][0]) / 2;

                                    // Reversed offsets put Attribute2 above Attribute1.
                                    aadRespondentPartWorths[conTwoLin.Attribute1 - 1][0] = dTyingPoint - dTyingOffsetValue;
                                    aadRespondentPartWorths[conTwoLin.Attribute2 - 1][0] = dTyingPoint + dTyingOffsetValue;
                                    bNeedToConstrainUtils |= NEEDS_CHANGE;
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

            if (iNumTries == MAXTRIES)
            {
                throw new Exception("The contraints could not be satisfied.  Try using fewer constraints.");
            }

            //convert the utils back from dummy coding
            double[] adNewUtils = (double[])adUtils.Clone();
            // The output starts as a copy of the input, so positions not written below keep their
            // incoming values.
            iCoefIndex = 0;
            for (int i = 0; i < iNumAttributes; i++)
            {
                if (model.GetCodedParameterCount(i, VariableCodingMethod.DummyFull, true) > 1)
                {
                    //NCU (no coded param = 0, numeric = 2)
                    //note - full dummy coding keeps every part worth, as it was read
                    for (int iLev = 0; iLev < aiNumLevels[i]; iLev++)
                    {
                        // Values go back as they were read, apart from constraint adjustments. No
                        // reference level is subtracted.
                        adNewUtils[iCoefIndex++] = aadRespondentPartWorths[i][iLev];
                    }
                }
                else if (model.GetCodedParameterCount(i, VariableCodingMethod.DummyFull, true) == 1)
                {
                    //must be NCO or NL (>= 1)                
                    adNewUtils[iCoefIndex++] = aadRespondentPartWorths[i][0];
                }
            }

            return adNewUtils;
        }
    }
}
