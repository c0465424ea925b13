/*
 * Tests ConstraintAlgorithm, which adjusts a coded utility vector so it meets level-order,
 * linear-versus-zero and linear-versus-linear constraints. Each case is built from a constraint
 * set, a coding method, the model and the parameter count, then Constrain is applied and the
 * result compared to hand-traced values. Level and linear pairs that violate a rule are moved to
 * their mean and split 0.0002 apart, which is why the expected values end in 0001 or 9999.
 * Constraint attribute numbers are 1-based. The none utility at the end is never touched, and
 * dummy coding rejects constraints on attributes inside interactions.
 */
using System;
using System.Linq;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    public class ConstraintTests
    {
        // part-worth attributes with the given level counts, then iLinears linear attributes
        private static AttributeModel Model(int iLinears, params int[] aiLevels)
        {
            // Part-worth attributes come first, so the linear attributes take the next indexes.
            AttributeModel model = TestData.PartWorthModel(aiLevels);
            for (int i = 0; i < iLinears; i++)
            {
                // The current count is the 0-based index the new attribute will get.
                int iAtt = model.AttributeCount;
                model.AddAttribute("Lin" + iAtt, VariableDataType.Attribute, AttributeCodingMethod.Numeric, AttributeRankOrder.None);
                // Each linear attribute has numeric levels 1 and 2 and contributes one utility to
                // the coded vectors below.
                model.AddAttributeLevel(iAtt, "Low", 1);
                model.AddAttributeLevel(iAtt, "High", 2);
            }
            return model;
        }

        private static void AssertNear(double[] adExpected, double[] adActual)
        {
            Assert.Equal(adExpected.Length, adActual.Length);
            for (int i = 0; i < adExpected.Length; i++)
            {
                // Values are compared to nine decimals, which is tight enough to see the 0.0001
                // margins.
                Assert.Equal(adExpected[i], adActual[i], 9);
            }
        }

        [Fact]
        public void ConstrainsLevelLinearZeroAndTwoLinearsInEachCoding()
        {
            // attribute 1: part-worth, 3 levels; attributes 2-4 linear; then the none, which no constraint touches
            AttributeModel model = Model(3, 3);
            // Tracing setA: level 1 (1) is raised over level 2 (2) around their mean 1.5. The
            // linear -0.3 is moved to 0 under LessThanEqual. The linear pair 0.1 and 0.5 is turned
            // into 0.3001 >= 0.2999.
            Constraint[] setA = { new LevelConstraint(1, 1, 2), new LinearZeroConstraint(2, ConstraintComparator.LessThanEqual), new TwoLinearsConstraint(3, ConstraintComparator.GreaterThanEqual, 4) };
            // Tracing setB: level 3 must reach level 1. The linear 0.3 is moved to 0 under
            // GreaterThan. The pair 0.5 and 0.1 becomes 0.2999 <= 0.3001.
            Constraint[] setB = { new LevelConstraint(1, 3, 1), new LinearZeroConstraint(2, ConstraintComparator.GreaterThan), new TwoLinearsConstraint(3, ConstraintComparator.LessThanEqual, 4) };
            var cases = new[]
            {
                // effects: level 3 is derived (-3); tying 3 >= 1 can only move level 1 (-1.0001), leaving level 3 at -0.9999
                (VariableCodingMethod.Effects, setA, new[] { 1.0, 2, -0.3, 0.1, 0.5, 0.7 }, new[] { 1.5001, 1.4999, 0, 0.3001, 0.2999, 0.7 }),
                (VariableCodingMethod.Effects, setB, new[] { 1.0, 2, 0.3, 0.5, 0.1, 0.7 }, new[] { -1.0001, 2, 0, 0.2999, 0.3001, 0.7 }),
                // dummy: level 3 is 0, tied to 0.5001 with level 1 at 0.4999, then written back relative to level 3
                (VariableCodingMethod.Dummy, setA, new[] { 1.0, 2, -0.3, 0.1, 0.5, 0.7 }, new[] { 1.5001, 1.4999, 0, 0.3001, 0.2999, 0.7 }),
                (VariableCodingMethod.Dummy, setB, new[] { 1.0, 2, 0.3, 0.5, 0.1, 0.7 }, new[] { -0.0002, 1.4999, 0, 0.2999, 0.3001, 0.7 }),
                // full dummy: one utility per level, written back in that layout
                (VariableCodingMethod.DummyFull, setA, new[] { 1.0, 2, 0.5, -0.3, 0.1, 0.5, 0.7 }, new[] { 1.5001, 1.4999, 0.5, 0, 0.3001, 0.2999, 0.7 }),
                (VariableCodingMethod.DummyFull, setB, new[] { 1.0, 2, 0.5, 0.3, 0.5, 0.1, 0.7 }, new[] { 0.7499, 2, 0.7501, 0, 0.2999, 0.3001, 0.7 })
            };
            foreach (var c in cases)
            {
                // The parameter count passed in is the input length: six coded values for effects
                // and dummy, seven for full dummy.
                ConstraintAlgorithm algorithm = ConstraintAlgorithm.CreateConstraintAlgorithm(c.Item2, c.Item1, model, c.Item3.Length);
                AssertNear(c.Item4, algorithm.Constrain(c.Item3));
            }
        }

        [Fact]
        public void DummyCodingReadsAUserSpecifiedAttributeInPlace()
        {
            // a user-specified Price (one parameter) before a three-level Brand: Brand 1 >= 2 ties 0.2 and 0.9, Price stays
            AttributeModel model = new AttributeModel();
            model.AddAttribute("Price", VariableDataType.Attribute, AttributeCodingMethod.UserSpecified, AttributeRankOrder.None);
            model.AddAttributeLevel(0, "$1", 1);
            model.AddAttributeLevel(0, "$2", 2);
            model.AddAttribute("Brand", VariableDataType.Attribute, AttributeCodingMethod.PartWorth, AttributeRankOrder.None);
            new[] { 1, 2, 3 }.ToList().ForEach(v => model.AddAttributeLevel(1, "B" + v, v));
            // Attribute 2 is Brand. Its dummy levels 1 and 2 sit at indexes 1 and 2, after Price's
            // single value.
            ConstraintAlgorithm algorithm = ConstraintAlgorithm.CreateConstraintAlgorithm(new[] { new LevelConstraint(2, 1, 2) }, VariableCodingMethod.Dummy, model, 3);
            // Brand 1 (0.2) and Brand 2 (0.9) meet around 0.55. Price's -0.7 is returned
            // unchanged.
            AssertNear(new[] { -0.7, 0.5501, 0.5499 }, algorithm.Constrain(new[] { -0.7, 0.2, 0.9 }));
        }

        [Fact]
        public void EffectsConstrainsPairSumsOfInteraction()
        {
            // 3 x 2 part-worths with their interaction: [a1, a2, b1, i11, i21]
            AttributeModel model = Model(0, 3, 2);
            // Attributes 0 and 1 here are the 0-based indexes of the two part-worth attributes.
            model.AddInteraction(0, 1);
            // Rebuilds the full effects-coded utility of every level pair. Each omitted level is
            // the negative sum of the others. The interaction column for attribute-2 level 2 is
            // the negation of its level-1 column.
            Func<double[], double[,]> pairSums = u =>
            {
                double[] adA = { u[0], u[1], -u[0] - u[1] }, adB = { u[2], -u[2] };
                double[] adI = { u[3], u[4], -u[3] - u[4] };
                double[,] aadSums = new double[3, 2];
                for (int j = 0; j < 3; j++)
                {
                    aadSums[j, 0] = adA[j] + adB[0] + adI[j];
                    aadSums[j, 1] = adA[j] + adB[1] - adI[j];
                }
                return aadSums;
            };
            // pair sums [[-0.5, 0.5], [0.7, 0.3], [-0.2, -0.8]]: level 1 < level 2 only beside level 1 of attribute 2
            ConstraintAlgorithm algorithm = ConstraintAlgorithm.CreateConstraintAlgorithm(new[] { new LevelConstraint(1, 1, 2) }, VariableCodingMethod.Effects, model, 5);
            // The constraint asks for level 1 at or above level 2 of attribute 1 for every level
            // of attribute 2. Only the pair beside attribute-2 level 1 breaks it, since -0.5 <
            // 0.7.
            double[,] aadSums = pairSums(algorithm.Constrain(new[] { 0, 0.5, 0, -0.5, 0.2 }));
            // Only the broken pair moves: -0.5 and 0.7 meet at 0.1, giving 0.1001 and 0.0999. The
            // already-satisfied pair (0.5 > 0.3) and level 3 keep their sums.
            double[,] aadExpected = { { 0.1001, 0.5 }, { 0.0999, 0.3 }, { -0.2, -0.8 } };
            for (int j = 0; j < 3; j++)
            {
                for (int k = 0; k < 2; k++)
                {
                    Assert.Equal(aadExpected[j, k], aadSums[j, k], 9);
                }
            }
        }

        [Fact]
        public void DummyCodingRefusesConstrainedAttributesInInteractions()
        {
            // Attributes 2 and 3 (0-based 1 and 2) form the interaction. Six parameters are passed
            // to Create.
            AttributeModel model = Model(0, 3, 2, 2);
            model.AddInteraction(1, 2);
            foreach (VariableCodingMethod coding in new[] { VariableCodingMethod.Dummy, VariableCodingMethod.DummyFull })
            {
                // attribute 1 is outside the interaction; attribute 3 is in it
                Assert.NotNull(ConstraintAlgorithm.CreateConstraintAlgorithm(new[] { new LevelConstraint(1, 1, 2) }, coding, model, 6));
                // The refusal comes from CreateConstraintAlgorithm itself, before any utilities
                // are constrained.
                Exception exc = Assert.Throws<Exception>(() => ConstraintAlgorithm.CreateConstraintAlgorithm(new[] { new LevelConstraint(3, 1, 2) }, coding, model, 6));
                Assert.Equal("Variables involved in interactions cannot be constrained when using dummy coding.", exc.Message);
            }
        }
    }
}
