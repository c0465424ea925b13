/*
 * Rescales each respondent's part-worth utilities so that the predicted utilities of its concepts
 * line up with the responses it gave. Calibrate first reads the utility file into the header
 * fields and dicRespondents, then reads the calibration file to attach concepts and responses.
 * This order is required because ReadDataFile looks up respondents by the numbers already read.
 * For each respondent, the concept utility sums from GetUtilitySum and the responses rescaled to
 * 0..1 go to UtilityCalibrate.Calibrate, which yields a constant and a linear coefficient. Every
 * utility is then multiplied by the linear coefficient, shifted by a share of the constant, and
 * written after the original header to the output file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRASATEC.Application;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.Legacy;

namespace BRASATEC.Analysis.CBC
{
    public class CBCUtilityCalibrate
    {
        /// <summary>
        /// One respondent's record, filled from the utility file and then given CalibrationInfo if
        /// the calibration file holds concepts for it.
        /// </summary>
        internal class RespondentInfo
        {
            public int RespNum { get; set; }
            public int InterviewDuration { get; set; }
            public double[] MergedVariables { get; set; }
            public CalibrationInfo[] CalibrationInfo { get; set; }
            public double[] Utilities { get; set; }

            /// <summary>
            /// Builds a fresh array on each read, so a caller may change it in place without
            /// touching the stored responses. Returns null when the respondent has no concepts.
            /// </summary>
            public double[] Responses
            {
                get
                {
                    if (CalibrationInfo == null)
                    {
                        return null;
                    }
                    double[] dataResponses = new double[CalibrationInfo.Length];
                    for (int i = 0; i < CalibrationInfo.Length; i++)
                    {
                        dataResponses[i] = CalibrationInfo[i].Response;
                    }
                    return dataResponses;
                }
            }
        }

        /// <summary>
        /// One calibration concept: the level for each attribute and the respondent's response to
        /// it. GetUtilitySum reads a level as 1-based, or as a numeric value for a single-level
        /// attribute.
        /// </summary>
        internal class CalibrationInfo
        {
            public int[] Levels { get; set; }
            public double Response { get; set; }
        }

        /// <summary>
        /// Respondents keyed by respondent number, filled by ReadUtilityFile and never cleared in
        /// this class.
        /// </summary>
        Dictionary<int, RespondentInfo> dicRespondents = new Dictionary<int, RespondentInfo>();

        /// <summary>
        /// Set once any respondent in the calibration file has at least one concept.
        /// </summary>
        bool bAnyCalibrationData;

        // header values/input values
        int iNumAttributes;
        /// <summary>
        /// After ReadUtilityFile, LinearBWProducts and LinearAE attributes hold 1 here, which makes
        /// the index math give them one slot.
        /// </summary>
        int[] aiNumLevels;
        AttributeCodingMethod[] aenumAttCodings;
        int[][] aaiInteractions;
        string[] astrLabels;
        bool bNoneOption;

        /// <summary>
        /// Returns true on success, with a report in strResults. On any exception, strResults holds
        /// only the exception message and the method returns false. dScaleMin and dScaleMax are the
        /// response scale ends used to map responses onto 0..1. When bGenerateDefaultConcepts is
        /// set, respondents with too few concepts are calibrated against two synthetic concepts
        /// instead.
        /// </summary>
        public bool Calibrate(string strCalibrationFile, string strHbu, string strOutput, double dScaleMin, double dScaleMax, bool bGenerateDefaultConcepts, IProgressMeter progress, ref string strResults)
        {
            strResults = "Utility Calibration\n=====================================================";
            strResults += string.Format("\nUtility file:  {0}", strHbu);
            strResults += string.Format("\nData file:     {0}", strCalibrationFile);
            strResults += string.Format("\nOutput file:   {0}", strOutput);

            // Calibrate and write utility file.
            bool bOK = true;
            try
            {
                if (progress != null) progress.Begin();

                // Utility file
                if (progress != null) progress.IncrementPosition("Reading utility file...");
                ReadUtilityFile(strHbu);

                // Data file
                if(progress != null) 
                {
                    // The range is one step per respondent plus 50: positions 25 and 50 mark the
                    // two file reads, and each respondent then increments once.
                    progress.SetParameters(0, dicRespondents.Count + 50, 1); // allow for data and other reads
                    progress.SetPosition(25, "Reading data file...");
                }
                ReadDataFile(strCalibrationFile);

                if(progress != null) progress.SetPosition(50, "Calibrating respondents...");
                // With no concepts for any respondent and no fallback, there is nothing to
                // calibrate against.
                if (!bAnyCalibrationData && !bGenerateDefaultConcepts)
                {
                    throw new Exception("There is no calibration concept information in the data file.");
                }

                // Recalibrate data and create new hb file.
                using (LegacyUtilityFileWriter writer = LegacyUtilityFileWriter.Create(strOutput))
                {
                    writer.WriteHeader(iNumAttributes, aiNumLevels, aenumAttCodings, aaiInteractions, bNoneOption, astrLabels);

                    foreach (RespondentInfo resp in dicRespondents.Values)
                    {
                        if(progress != null) progress.IncrementPosition(string.Format("Calibrating respondent {0}...", resp.RespNum));
                        double[] adUtilitySums = GetUtilitySums(resp);
                        double[] adResponses = resp.Responses;

                        // Identity coefficients, so a respondent that cannot be calibrated is
                        // written with unchanged utilities.
                        double dConstantCoef = 0;
                        double dLinearCoef = 1;

                        double dCalibratedError = 0.0;
                        bool bCalibrated = false;

                        // At least two concepts are needed; a respondent with one concept or none
                        // falls through to the fallback or is reported.
                        if (adUtilitySums.Length > 1)
                        {
                            for (int i = 0; i < adResponses.Length; i++)
                            {
                                // Example: on a 1 to 5 scale, a response of 4 becomes (4-1)/(5-1)
                                // = 0.75.
                                adResponses[i] = (adResponses[i] - dScaleMin) / (dScaleMax - dScaleMin);
                            }
                            UtilityCalibrate.Calibrate(adUtilitySums, adResponses, ref dConstantCoef, ref dLinearCoef, ref dCalibratedError);
                            bCalibrated = true;

                            // A negative error is written as 0, and any other error is squared, so
                            // 0.3 becomes 0.09.
                            if (dCalibratedError < 0.0)
                            {
                                dCalibratedError = 0.0;
                            }
                            else
                            {
                                dCalibratedError *= dCalibratedError;
                            }
                        }
                        else if (bGenerateDefaultConcepts)
                        {
                            strResults += string.Format("\nCalibrating using default calibration concepts for respondent {0}.", resp.RespNum);
                            // The default concepts already carry 0.05 and 0.95, so no rescaling
                            // applies. bCalibrated stays false, and the written error is -1 even
                            // though the coefficients are used.
                            CreateDefaultConcepts(resp.Utilities, ref adUtilitySums, ref adResponses);
                            UtilityCalibrate.Calibrate(adUtilitySums, adResponses, ref dConstantCoef, ref dLinearCoef, ref dCalibratedError);
                        }
                        else
                        {
                            strResults += string.Format("\nNo calibration data is available for respondent {0}.", resp.RespNum);
                        }

                        // Every entry, including interaction and None terms, gets dConstantCoef /
                        // iNumAttributes, so a concept summing one level per attribute gains the
                        // whole constant. Example: a constant of 0.6 over 3 attributes adds 0.2 to
                        // each entry.
                        double[] adUtilities = new double[resp.Utilities.Length];
                        for (int i = 0; i < resp.Utilities.Length; i++)
                        {
                            adUtilities[i] = resp.Utilities[i] * dLinearCoef;
                            adUtilities[i] += dConstantCoef / iNumAttributes;
                        }

                        // -1 marks a respondent whose error was not computed.
                        writer.WriteRespondent(resp.RespNum, bCalibrated ? dCalibratedError : -1, bNoneOption, adUtilities);
                    }
                }
                strResults += string.Format("\n\nPart worths have been calibrated for {0} respondents.", dicRespondents.Count);
            }
            catch (Exception ex)
            {
                strResults = ex.Message;
                bOK = false;
            }
            finally
            {
                if (progress != null) progress.End();
            }
            return bOK;
        }

        /// <summary>
        /// One predicted utility per concept. Returns an empty array when the respondent has no
        /// concepts, and the caller treats that as not calibratable.
        /// </summary>
        double[] GetUtilitySums(RespondentInfo resp)
        {
            if (resp.CalibrationInfo == null)
            {
                return new double[0];
            }
            double[] adUtilitySums = new double[resp.CalibrationInfo.Length];
            for (int i = 0; i < adUtilitySums.Length; i++)
            {
                adUtilitySums[i] = GetUtilitySum(resp.CalibrationInfo[i].Levels, resp.Utilities);
            }
            return adUtilitySums;
        }

        /// <summary>
        /// Assumes one block of aiNumLevels[att] entries per attribute, then one row-major block of
        /// L1*L2 entries per interaction. A multi-level attribute picks the entry for its 1-based
        /// level, and a single-level attribute multiplies its one coefficient by the concept's
        /// value. Example: a 3-level attribute at level 2 crossed with a single-level attribute at
        /// value 4 reads offset 1*1+0 of the interaction block and multiplies it by 4.
        /// </summary>
        double GetUtilitySum(int[] aiLevels, double[] adUtilities)
        {
            double dUtilSum = 0.0;

            int index = 0;
            for (int att = 0; att < iNumAttributes; att++)
            {
                dUtilSum += aiNumLevels[att] == 1 ? adUtilities[index] * aiLevels[att] : adUtilities[index + aiLevels[att] - 1];
                index += aiNumLevels[att];
            }

            if (aaiInteractions.Length > 0)
            {
                for (int iInt = 0; iInt < aaiInteractions.Length; iInt++)
                {
                    int iAtt1 = aaiInteractions[iInt][0];
                    int iAtt2 = aaiInteractions[iInt][1];
                    int iAttLevel1 = aiNumLevels[iAtt1] == 1 ? 0 : aiLevels[iAtt1] - 1;
                    int iAttLevel2 = aiNumLevels[iAtt2] == 1 ? 0 : aiLevels[iAtt2] - 1;
                    dUtilSum += adUtilities[index + iAttLevel1 * aiNumLevels[iAtt2] + iAttLevel2] * (aiNumLevels[iAtt1] == 1 ? aiLevels[iAtt1] : 1) * (aiNumLevels[iAtt2] == 1 ? aiLevels[iAtt2] : 1);
                    index += aiNumLevels[iAtt1] * aiNumLevels[iAtt2];
                }
            }

            return dUtilSum;
        }

        /// <summary>
        /// Reads the header into the shared fields, then reads respondents until ReadNextRespondent
        /// returns false. A repeated respondent number replaces the earlier entry, and the RLH
        /// value read here is not kept.
        /// </summary>
        void ReadUtilityFile(string strHbu)
        {
            using (LegacyUtilityFileReader reader = LegacyUtilityFileReader.Open(strHbu))
            {
                reader.ReadHeader(ref iNumAttributes, ref aiNumLevels, ref aenumAttCodings, ref aaiInteractions, ref astrLabels, ref bNoneOption);

                for (int i = 0; i < iNumAttributes; i++)
                {
                    if (aenumAttCodings[i] == AttributeCodingMethod.LinearBWProducts || aenumAttCodings[i] == AttributeCodingMethod.LinearAE)
                    {
                        aiNumLevels[i] = 1;
                    }
                }

                // Read and store away the individual respondents.
                while (true)
                {
                    int iRespNum = 0;
                    double dRLH = 0.0;
                    int iDuration = 0;
                    double[] adVariables = null;
                    double[] adUtilities = null;
                    if (!reader.ReadNextRespondent(ref iRespNum, ref dRLH, ref iDuration, ref adVariables, ref adUtilities))
                    {
                        return;
                    }
                    RespondentInfo resp = new RespondentInfo();
                    resp.RespNum = iRespNum;
                    resp.InterviewDuration = iDuration;
                    resp.MergedVariables = adVariables;
                    resp.Utilities = adUtilities;
                    dicRespondents[iRespNum] = resp;
                }
            }
        }

        /// <summary>
        /// Attaches each respondent's concepts from the calibration file. Throws if a respondent in
        /// the utility file is missing there, or if its first concept has a different attribute
        /// count. Respondents with no concepts keep CalibrationInfo null, and every level array is
        /// sized from the respondent's first concept.
        /// </summary>
        void ReadDataFile(string strCalibrationFile)
        {
            LegacyCalibFile calib = LegacyCalibFile.Open(strCalibrationFile);

            foreach (int iRespNum in dicRespondents.Keys)
            {
                LegacyCalibFile.RespondentInfo info = calib[iRespNum];
                if (info == null)
                {
                    throw new Exception("The utility file contains a respondent not present in the calibration file.");
                }
                if (info.CalibrationInfo.Length >= 1 && info.CalibrationInfo[0].Levels.Length != iNumAttributes)
                {
                    throw new Exception("The utility file contains a different number of attributes than the calibration file.");
                }
                RespondentInfo resp = dicRespondents[iRespNum];
                if (info.CalibrationInfo.Length >= 1)
                {
                    resp.CalibrationInfo = new CalibrationInfo[info.CalibrationInfo.Length];
                    for (int i = 0; i < info.CalibrationInfo.Length; i++)
                    {
                        resp.CalibrationInfo[i] = new CalibrationInfo();
                        resp.CalibrationInfo[i].Levels = new int[info.CalibrationInfo[0].Levels.Length];
                        for (int j = 0; j < info.CalibrationInfo[0].Levels.Length; j++)
                        {
                            resp.CalibrationInfo[i].Levels[j] = info.CalibrationInfo[i].Levels[j];
                        }
                        resp.CalibrationInfo[i].Response = info.CalibrationInfo[i].Response;
                    }
                    bAnyCalibrationData = true;
                }
            }
        }

        /// <summary>
        /// Builds a worst concept from the lowest level utility of each attribute and a best
        /// concept from the highest, paired with responses 0.05 and 0.95. Only main-effect blocks
        /// are scanned. Example: attributes with utilities (-1, 0, 1) and (0.5, -0.5) give sums
        /// -1.5 and 1.5.
        /// </summary>
        void CreateDefaultConcepts(double[] adUtilities, ref double[] adUtilitySums, ref double[] adResponses)
        {
            adUtilitySums = new double[2];
            adResponses = new double[] { 0.05, 0.95 };

            int iIndex = 0;
            for (int i = 0; i < iNumAttributes; i++)
            {
                double dMin = adUtilities[iIndex];
                double dMax = adUtilities[iIndex];
                for (int j = 0; j < aiNumLevels[i]; j++)
                {
                    dMin = Math.Min(dMin, adUtilities[iIndex + j]);
                    dMax = Math.Max(dMax, adUtilities[iIndex + j]);
                }
                adUtilitySums[0] += dMin;
                adUtilitySums[1] += dMax;
                iIndex += aiNumLevels[i];
            }
        }
    }
}
