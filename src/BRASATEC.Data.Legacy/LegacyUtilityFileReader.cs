/*
 * Reads a plain-text utility file back into arrays and returns the values through ref parameters.
 * ReadHeader must run once first: it consumes the six header lines and stores the label count,
 * which limits how many utilities each later ReadNextRespondent call takes from a line. Respondent
 * lines are then read one per call until the end of the file. Close and Dispose release the
 * stream, and both may be called more than once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Data.Legacy
{
    /// <summary>
    /// Reads a utility file as LegacyUtilityFileWriter writes it: the six header lines, then one line per
    /// respondent (number, fit, duration, count of merged variables, the merged variables and one utility per label).
    /// </summary>
    public class LegacyUtilityFileReader : IDisposable
    {
        private StreamReader reader;
        /// <summary>
        /// This is the number of utility labels from the header. It stays 0 until ReadHeader runs,
        /// and until then no utilities are read.
        /// </summary>
        private int iUtilityCount;

        private LegacyUtilityFileReader() { }

        public static LegacyUtilityFileReader Open(string strFile)
        {
            return new LegacyUtilityFileReader() { reader = new StreamReader(strFile) };
        }

        public void ReadHeader(ref int iNumAttributes, ref int[] aiNumLevels, ref AttributeCodingMethod[] aenumCodings, ref int[][] aaiInteractions, ref string[] astrLabels, ref bool bNoneOption)
        {
            iNumAttributes = int.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
            aiNumLevels = ReadIntegers();
            aenumCodings = ReadIntegers().Select(c => (AttributeCodingMethod)c).ToArray();
            int[] aiPairs = ReadIntegers();
            // The interaction line holds flat pairs, so "0 2 1 3" gives {0,2} and {1,3}. An empty
            // line gives no interactions, and the integer division drops an odd trailing number.
            aaiInteractions = Enumerable.Range(0, aiPairs.Length / 2).Select(i => new int[] { aiPairs[2 * i], aiPairs[2 * i + 1] }).ToArray();
            bNoneOption = reader.ReadLine() == "1";
            string strLabels = reader.ReadLine();
            // Splitting an empty string would give one empty label, so an empty line maps to no
            // labels.
            astrLabels = strLabels.Length == 0 ? new string[0] : strLabels.Split('\t');
            iUtilityCount = astrLabels.Length;
        }

        /// <summary>
        /// Reads the next respondent; false at the end of the file.
        /// </summary>
        public bool ReadNextRespondent(ref int iRespNum, ref double dRLH, ref int iDuration, ref double[] adVariables, ref double[] adUtilities)
        {
            string strLine = reader.ReadLine();
            if (strLine == null)
            {
                return false;
            }
            string[] astrValues = strLine.Split(' ');
            iRespNum = int.Parse(astrValues[0], CultureInfo.InvariantCulture);
            dRLH = double.Parse(astrValues[1], CultureInfo.InvariantCulture);
            iDuration = int.Parse(astrValues[2], CultureInfo.InvariantCulture);
            int iVariableCount = int.Parse(astrValues[3], CultureInfo.InvariantCulture);
            adVariables = astrValues.Skip(4).Take(iVariableCount).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // Utilities start after the merged variables. With the line "7 0.85 0 0 1.2 -0.4" and
            // two labels, there are no variables and the utilities are 1.2 and -0.4. Extra tokens
            // are ignored, and missing ones leave a shorter array.
            adUtilities = astrValues.Skip(4 + iVariableCount).Take(iUtilityCount).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return true;
        }

        public void Close()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        private int[] ReadIntegers()
        {
            return reader.ReadLine().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
