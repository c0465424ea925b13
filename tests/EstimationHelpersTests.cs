/*
 * Checks how the CBC estimation helpers convert between the compressed utility vector and the
 * expanded vector that lists every level, and how they label those variables. Each case builds an
 * AttributeModel, expands a known vector, compares it with a result worked out by hand, and
 * compresses it back, so Expand and Compress are tested as inverses. The label tests compare plain
 * labels with the indexed form.
 */
using System.Linq;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.CBC.Tests
{
    public class EstimationHelpersTests
    {
        // part-worths of 3 and 2 levels, a linear attribute, interactions 1 x 2 and 1 x 3
        private static AttributeModel Model()
        {
            // Attributes 0 and 1 are part-worth attributes with 3 and 2 levels. Attribute 2 is
            // linear.
            AttributeModel model = TestData.PartWorthModel(3, 2);
            model.AddAttribute("Lin3", VariableDataType.Attribute, AttributeCodingMethod.LinearAE, AttributeRankOrder.None);
            model.AddAttributeLevel(2, "Low", 1);
            model.AddAttributeLevel(2, "High", 2);
            model.AddInteraction(0, 2);
            // The expected vectors put the Att1 x Att2 block before Att1 x Lin3 and name it A1 x
            // A2. So the pair order given here sets neither the block order nor the label order.
            model.AddInteraction(1, 0);
            return model;
        }

        [Fact]
        public void ExpandDerivesLastLevelsAndCompressRestores()
        {
            AttributeModel model = Model();
            // [a1, a2, b1, lin, ab11, ab21, a1xlin, a2xlin, none]
            double[] adCompressed = { 1, 2, 0.5, 0.7, 0.1, 0.2, 0.3, 0.4, -1 };
            // Each omitted last level is derived as minus the sum of the others. Att1 gets -(1+2)
            // = -3 and Att2 gets -0.5, while the linear 0.7 passes through. The A2L2 cells become
            // -0.1 and -0.2, the A1L3 row becomes -(0.1+0.2) = -0.3 and 0.3, and A1L3 x Lin3
            // becomes -(0.3+0.4) = -0.7. With true, the none value stays last.
            double[] adExpanded = CBCEstimationHelpers.Expand(adCompressed, model, true);
            double[] adExpected =
            {
                1, 2, -3, 0.5, -0.5, 0.7,
                0.1, -0.1, 0.2, -0.2, -0.3, 0.3,
                0.3, 0.4, -0.7,
                -1
            };
            Assert.Equal(adExpected.Length, adExpanded.Length);
            for (int i = 0; i < adExpected.Length; i++)
            {
                // The comparison uses 12 decimals because the derived values are sums of doubles.
                Assert.Equal(adExpected[i], adExpanded[i], 12);
            }
            // Compress must drop exactly the derived values and return the nine inputs unchanged.
            Assert.Equal(adCompressed, CBCEstimationHelpers.Compress(adExpanded, model, true));

            // two linear attributes with their interaction: one utility each, nothing derived
            model = new AttributeModel();
            for (int i = 0; i < 2; i++)
            {
                model.AddAttribute("Lin" + i, VariableDataType.Attribute, AttributeCodingMethod.Numeric, AttributeRankOrder.None);
                model.AddAttributeLevel(i, "Low", 1);
                model.AddAttributeLevel(i, "High", 2);
            }
            model.AddInteraction(0, 1);
            // Numeric attributes and their interaction each give one coefficient, so expansion and
            // compression are both the identity here.
            Assert.Equal(new double[] { 1, 2, 3, 4 }, CBCEstimationHelpers.Expand(new double[] { 1, 2, 3, 4 }, model, true));
            Assert.Equal(new double[] { 1, 2, 3, 4 }, CBCEstimationHelpers.Compress(new double[] { 1, 2, 3, 4 }, model, true));

            // an interaction with a constant attribute has no utilities, nor labels
            model = TestData.PartWorthModel(3, 2);
            model.AddAttribute("Const", VariableDataType.Attribute, AttributeCodingMethod.Constant, AttributeRankOrder.None);
            model.AddAttributeLevel(2, "C1", 1);
            model.AddAttributeLevel(2, "C2", 2);
            model.AddInteraction(0, 2);
            model.AddInteraction(1, 2);
            // The constant attribute adds no coefficient and neither do its two interactions, so
            // four compressed values expand to six.
            adExpanded = CBCEstimationHelpers.Expand(new double[] { 1, 2, 0.5, -1 }, model, true);
            Assert.Equal(new double[] { 1, 2, -3, 0.5, -0.5, -1 }, adExpanded);
            Assert.Equal(new double[] { 1, 2, 0.5, -1 }, CBCEstimationHelpers.Compress(adExpanded, model, true));
            Assert.Equal(new[] { "A1L1", "A1L2", "A1L3", "A2L1", "A2L2", "NONE" }, CBCEstimationHelpers.GetExpandedVariableLabels(model, true, false));
            // Effects labels leave out each part-worth attribute's last level, which matches the
            // compressed layout.
            Assert.Equal(new[] { "A1L1", "A1L2", "A2L1", "NONE" }, CBCEstimationHelpers.GetEffectsVariableLabels(model, true, false));
        }

        [Fact]
        public void LabelsWithAndWithoutIndices()
        {
            AttributeModel model = Model();
            string[] astrExpanded = CBCEstimationHelpers.GetExpandedVariableLabels(model, true, false).ToArray();
            Assert.Equal(new[]
            {
                "A1L1", "A1L2", "A1L3", "A2L1", "A2L2", "Lin3",
                "A1L1 x A2L1", "A1L1 x A2L2", "A1L2 x A2L1", "A1L2 x A2L2", "A1L3 x A2L1", "A1L3 x A2L2",
                "A1L1 x Lin3", "A1L2 x Lin3", "A1L3 x Lin3", "NONE"
            }, astrExpanded);
            // Indexed labels prefix the attribute and level numbers to main effects only.
            // Interaction and NONE labels are the same as in the plain list.
            string[] astrIndexed = CBCEstimationHelpers.GetExpandedVariableLabels(model, true, true).ToArray();
            Assert.Equal(new[] { "1 1 A1L1", "1 2 A1L2", "1 3 A1L3", "2 1 A2L1", "2 2 A2L2", "3 1 Lin3" }, astrIndexed.Take(6));
            Assert.Equal(astrExpanded.Skip(6), astrIndexed.Skip(6));

            // Passing false leaves out NONE. The effects list also drops A1L3, A2L2 and every
            // interaction cell that uses them, which leaves two A1 x A2 cells and two A1 x Lin3
            // cells.
            string[] astrEffects = CBCEstimationHelpers.GetEffectsVariableLabels(model, false, false).ToArray();
            Assert.Equal(new[] { "A1L1", "A1L2", "A2L1", "Lin3", "A1L1 x A2L1", "A1L2 x A2L1", "A1L1 x Lin3", "A1L2 x Lin3" }, astrEffects);
            astrIndexed = CBCEstimationHelpers.GetEffectsVariableLabels(model, false, true).ToArray();
            Assert.Equal(new[] { "1 1 A1L1", "1 2 A1L2", "2 1 A2L1", "3 1 Lin3" }, astrIndexed.Take(4));
            Assert.Equal(astrEffects.Skip(4), astrIndexed.Skip(4));
        }
    }
}
