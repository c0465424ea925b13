using System.Collections.Generic;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Data.CBC
{
    /// <summary>
    /// Finds parameters in the effects-coded, not expanded, parameter vector of an attribute model: the attributes
    /// in order, then each interaction's parameters row by row, then the none parameter.
    /// </summary>
    public class EffectsParameterIndexHelper
    {
        private int[] aiAttributeOffsets;
        private int[] aiAttributeCounts;
        private Dictionary<long, int> dicInteractionOffsets = new Dictionary<long, int>();

        private EffectsParameterIndexHelper() { }

        public static EffectsParameterIndexHelper Create(IAttributeModel model)
        {
            EffectsParameterIndexHelper helper = new EffectsParameterIndexHelper();
            helper.aiAttributeOffsets = new int[model.AttributeCount];
            helper.aiAttributeCounts = new int[model.AttributeCount];
            int iOffset = 0;
            for (int i = 0; i < model.AttributeCount; i++)
            {
                helper.aiAttributeOffsets[i] = iOffset;
                helper.aiAttributeCounts[i] = model.GetCodedParameterCount(i, VariableCodingMethod.Effects, false);
                iOffset += helper.aiAttributeCounts[i];
            }
            for (int i = 0; i < model.InteractionCount; i++)
            {
                int iAtt1 = 0, iAtt2 = 0;
                model.GetInteraction(i, ref iAtt1, ref iAtt2);
                helper.dicInteractionOffsets[Key(iAtt1, iAtt2)] = iOffset;
                iOffset += helper.aiAttributeCounts[iAtt1] * helper.aiAttributeCounts[iAtt2];
            }
            return helper;
        }

        /// <summary>
        /// The index of a level's parameter, or -1 for a level whose effect is derived from the others.
        /// </summary>
        public int GetIndex(int iAtt, int iLevel)
        {
            return iLevel < aiAttributeCounts[iAtt] ? aiAttributeOffsets[iAtt] + iLevel : -1;
        }

        /// <summary>
        /// The index of an interaction parameter, or -1 where none is stored.
        /// </summary>
        public int GetIndex(int iAtt1, int iLevel1, int iAtt2, int iLevel2)
        {
            if (iAtt1 > iAtt2)
            {
                return GetIndex(iAtt2, iLevel2, iAtt1, iLevel1);
            }
            int iOffset;
            if (!dicInteractionOffsets.TryGetValue(Key(iAtt1, iAtt2), out iOffset) ||
                iLevel1 >= aiAttributeCounts[iAtt1] || iLevel2 >= aiAttributeCounts[iAtt2])
            {
                return -1;
            }
            return iOffset + iLevel1 * aiAttributeCounts[iAtt2] + iLevel2;
        }

        private static long Key(int iAtt1, int iAtt2)
        {
            return ((long)iAtt1 << 32) | (uint)iAtt2;
        }
    }
}
