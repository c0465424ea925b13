using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Analysis.CBC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Data.Legacy
{
    /// <summary>
    /// Writes a utility file in plain text. The header has one line each for the attribute count, the level counts,
    /// the coding of each attribute, the interaction pairs (0-based), the none flag and the utility labels (tab
    /// separated); then one line per respondent: number, fit, duration, count of merged variables, the merged
    /// variables and the utilities. Numbers are written in the invariant culture.
    /// </summary>
    public class LegacyUtilityFileWriter : IDisposable
    {
        private StreamWriter writer;

        private LegacyUtilityFileWriter() { }

        public static LegacyUtilityFileWriter Create(string strFile)
        {
            return new LegacyUtilityFileWriter() { writer = new StreamWriter(strFile) };
        }

        public void WriteHeader(IAttributeModel model, bool bNoneParameter)
        {
            int[][] aaiInteractions = new int[model.InteractionCount][];
            for (int i = 0; i < aaiInteractions.Length; i++)
            {
                aaiInteractions[i] = new int[2];
                model.GetInteraction(i, ref aaiInteractions[i][0], ref aaiInteractions[i][1]);
            }
            WriteHeader(model.AttributeCount,
                Enumerable.Range(0, model.AttributeCount).Select(i => model.GetAttributeLevelCount(i)).ToArray(),
                Enumerable.Range(0, model.AttributeCount).Select(i => model.GetAttributeCodingMethod(i)).ToArray(),
                aaiInteractions,
                bNoneParameter,
                CBCEstimationHelpers.GetExpandedVariableLabels(model, bNoneParameter, false).ToArray());
        }

        public void WriteHeader(int iNumAttributes, int[] aiNumLevels, AttributeCodingMethod[] aenumCodings, int[][] aaiInteractions, bool bNoneOption, string[] astrLabels)
        {
            writer.WriteLine(iNumAttributes);
            writer.WriteLine(string.Join(" ", aiNumLevels));
            writer.WriteLine(string.Join(" ", aenumCodings.Select(c => (int)c)));
            writer.WriteLine(string.Join(" ", aaiInteractions.Select(p => p[0] + " " + p[1])));
            writer.WriteLine(bNoneOption ? 1 : 0);
            writer.WriteLine(string.Join("\t", astrLabels));
        }

        public void WriteRespondent(int iRespNum, double dFit, bool bNoneOption, double[] adUtilities)
        {
            writer.WriteLine(string.Join(" ", new[] { iRespNum.ToString(CultureInfo.InvariantCulture), Format(dFit), "0", "0" }.Concat(adUtilities.Select(Format))));
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        private static string Format(double dValue)
        {
            return dValue.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
