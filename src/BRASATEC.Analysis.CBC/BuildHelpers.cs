/*
 * Converts three enums into short integer codes for the analysis layer. The class is static and
 * keeps no state, so the methods are independent and can be called in any order. Each one maps
 * named values to fixed numbers and throws ArgumentException for any other value instead of
 * returning a default.
 */
using System;
using BRASATEC.Application;

namespace BRASATEC.Analysis.CBC
{
    public static class BuildHelpers
    {
        #region Convenience Methods
        /// <summary>
        /// Returns a C-style integer representation of the constraint type.
        /// </summary>
        public static short ConvertConstraintType(BRASATEC.Data.CBC.ConstraintType enumType)
        {
            // The 0 here is overwritten in every branch that returns, so it never serves as a
            // fallback.
            short NAnalysisType = 0;

            switch (enumType)
            {
                case BRASATEC.Data.CBC.ConstraintType.Normal:
                    NAnalysisType = 0;
                    break;
                case BRASATEC.Data.CBC.ConstraintType.Fixed:
                    NAnalysisType = 1;
                    break;
                case Data.CBC.ConstraintType.Backwater:
                    NAnalysisType = 2;
                    break;
                default:
                    // An integer cast to the enum outside the three cases ends here rather than
                    // quietly becoming 0.
                    throw new ArgumentException("Unknown contraint type");
            }
            return NAnalysisType;
        }

        /// <summary>
        /// Fulltime gives 0 and Partial gives 1; any other value throws.
        /// </summary>
        public static short ConvertMemoryScheme(MemoryManagementScheme enumScheme)
        {
            short NAnalysisType = 0;

            switch (enumScheme)
            {
                case MemoryManagementScheme.Fulltime:
                    NAnalysisType = 0;
                    break;
                case MemoryManagementScheme.Partial:
                    NAnalysisType = 1;
                    break;
                default:
                    throw new ArgumentException("Invalid memory scheme");
            }
            return NAnalysisType;
        }

        /// <summary>
        /// Actual gives 0 and Estimated gives 1. Changing either number changes what every caller
        /// receives.
        /// </summary>
        public static short ConvertGraphData(HB.GraphData enumData)
        {
            short NAnalysisType = 0;

            switch (enumData)
            {
                case HB.GraphData.Actual:
                    NAnalysisType = 0;
                    break;
                case HB.GraphData.Estimated:
                    NAnalysisType = 1;
                    break;
                default:
                    throw new ArgumentException("Invalid graph data");
            }
            return NAnalysisType;
        }
        #endregion
    }
}
