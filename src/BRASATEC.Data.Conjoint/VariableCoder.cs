using System;
using System.Linq;
using System.Collections.Generic;

namespace BRASATEC.Data.Conjoint
{
    public static class VariableCoder
    {
        /// <summary>
        /// The coded columns of one 0-based level of an attribute with iLevelCount levels. Effects: one column per
        /// level but the last, the last level -1 in all; dummy: the last level 0 in all; full dummy: one column per level.
        /// </summary>
        public static IEnumerable<int> Code(VariableCodingMethod coding, int iLevelCount, int iLevel)
        {
            if (iLevel < 0 || iLevel >= iLevelCount)
            {
                throw new ArgumentOutOfRangeException(nameof(iLevel));
            }
            int iColumns = coding == VariableCodingMethod.DummyFull ? iLevelCount : iLevelCount - 1;
            if (coding == VariableCodingMethod.Effects && iLevel == iLevelCount - 1)
            {
                return Enumerable.Repeat(-1, iColumns);
            }
            return Enumerable.Range(0, iColumns).Select(c => c == iLevel ? 1 : 0);
        }
    }
}
