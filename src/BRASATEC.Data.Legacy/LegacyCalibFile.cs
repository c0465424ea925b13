using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BRASATEC.Data.Legacy
{
    /// <summary>
    /// A calibration file in plain text: one line per calibration concept, holding the respondent number, one
    /// level per attribute and the response, separated by white space, numbers in the invariant culture. A line
    /// holding only a respondent number lists that respondent without calibration concepts.
    /// </summary>
    public class LegacyCalibFile
    {
        public class CalibrationInfo
        {
            public int[] Levels { get; set; }
            public double Response { get; set; }
        }

        public class RespondentInfo
        {
            public CalibrationInfo[] CalibrationInfo { get; set; }
        }

        private Dictionary<int, RespondentInfo> dicRespondents = new Dictionary<int, RespondentInfo>();

        private LegacyCalibFile() { }

        public static LegacyCalibFile Open(string strFile)
        {
            Dictionary<int, List<CalibrationInfo>> dicConcepts = new Dictionary<int, List<CalibrationInfo>>();
            foreach (string strLine in File.ReadAllLines(strFile))
            {
                string[] astrValues = strLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (astrValues.Length == 0)
                {
                    continue;
                }
                int iRespNum = int.Parse(astrValues[0], CultureInfo.InvariantCulture);
                if (!dicConcepts.ContainsKey(iRespNum))
                {
                    dicConcepts[iRespNum] = new List<CalibrationInfo>();
                }
                if (astrValues.Length > 1)
                {
                    dicConcepts[iRespNum].Add(new CalibrationInfo()
                    {
                        Levels = astrValues.Skip(1).Take(astrValues.Length - 2).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray(),
                        Response = double.Parse(astrValues[astrValues.Length - 1], CultureInfo.InvariantCulture)
                    });
                }
            }

            LegacyCalibFile calib = new LegacyCalibFile();
            foreach (KeyValuePair<int, List<CalibrationInfo>> pair in dicConcepts)
            {
                calib.dicRespondents[pair.Key] = new RespondentInfo() { CalibrationInfo = pair.Value.ToArray() };
            }
            return calib;
        }

        /// <summary>
        /// The respondent's calibration concepts; null when the file does not list the respondent.
        /// </summary>
        public RespondentInfo this[int iRespNum]
        {
            get
            {
                RespondentInfo info;
                return dicRespondents.TryGetValue(iRespNum, out info) ? info : null;
            }
        }
    }
}
