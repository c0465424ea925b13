/*
 * Builds a three-attribute model in memory: Brand with three levels, Color with two, and Price as
 * numeric with values 10, 20 and 30. It then simulates 200 respondents from a seeded generator and
 * passes that one list through three library calls: a tally, a design export to a CSV file in the
 * temp folder, and an interaction search. The search reads respondents through the nested Data
 * adapter and reports through Progress, which prints each report line and chart to the console and
 * never asks to cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC;
using BRASATEC.Analysis.CBC;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;

namespace CBCExample
{
    /// <summary>
    /// A small CBC study made in memory, run through the library's public calls: choice counts, design export and
    /// the interaction search.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            AttributeModel model = new AttributeModel();
            model.AddAttribute("Brand", VariableDataType.Attribute, AttributeCodingMethod.PartWorth, AttributeRankOrder.None);
            model.AddAttribute("Color", VariableDataType.Attribute, AttributeCodingMethod.PartWorth, AttributeRankOrder.None);
            model.AddAttribute("Price", VariableDataType.Numeric, AttributeCodingMethod.Numeric, AttributeRankOrder.Descending);
            foreach (string strBrand in new[] { "Alpha", "Beta", "Gamma" })
            {
                // Levels take their 0-based index in the order added, so Alpha is 0 and Gamma is
                // 2; MakeRespondents stores these as 1-based numbers in its tasks.
                model.AddAttributeLevel(0, strBrand, 0);
            }
            model.AddAttributeLevel(1, "Red", 0);
            model.AddAttributeLevel(1, "Blue", 0);
            foreach (double dPrice in new[] { 10.0, 20.0, 30.0 })
            {
                // The label is built from the double, giving "$10" for 10.0. The value itself is
                // what a numeric coding uses; centred over 10, 20 and 30 it becomes -10, 0 and 10.
                model.AddAttributeLevel(2, "$" + dPrice, dPrice);
            }

            List<CBCRespondent> lstResps = MakeRespondents(200);

            BucketCounter counter = BucketCounter.Create(ChoiceTaskResponseType.SingleChoice, ChoiceTaskNoneOption.None, null);
            // Each respondent is handed to Tally in list order before the report is read.
            lstResps.ForEach(counter.Tally);
            Console.WriteLine(counter.Report);

            string strDesign = Path.Combine(Path.GetTempPath(), "CBCExample-design.csv");
            // The using block disposes the export when the block ends, so it ends before the
            // interaction search starts.
            using (DesignExport export = DesignExport.Create(strDesign, model, null, ChoiceTaskNoneOption.None, BuildRespondentOptions.Reserved,
                VariableCodingMethod.Effects, ChoiceTaskResponseType.SingleChoice, 1.0, null, CultureInfo.InvariantCulture))
            {
                string strResults = string.Empty;
                // Count runs the predicate for every respondent, so each one is offered to
                // AddRespondent. iWritten counts only those for which it returned true; strResults
                // is passed by reference and not read afterwards.
                int iWritten = lstResps.Count(r => export.AddRespondent(r, ref strResults));
                Console.WriteLine("Design of {0} respondents exported to {1}", iWritten, strDesign);
            }

            Console.WriteLine();
            Console.WriteLine("Interaction search");
            // The Data wrapper is created fresh here, so the search reads the same respondents the
            // tally and the export saw.
            InteractionSearch.Search(new Data(lstResps), model, null, 0.05, new Progress());
            return 0;
        }

        /// <summary>
        /// Respondents who like Alpha, blue and low prices, and Beta only in red; 8 tasks of 3 concepts each.
        /// </summary>
        private static List<CBCRespondent> MakeRespondents(int iCount)
        {
            // The fixed seed makes the same respondents on every run with the same Random
            // implementation.
            Random rnd = new Random(7);
            // Utilities are indexed by 0-based level, and each attribute's values sum to zero.
            double[] adBrand = { 0.8, 0.0, -0.8 };
            double[] adColor = { -0.3, 0.3 };
            double[] adPrice = { 0.7, 0.0, -0.7 };
            List<CBCRespondent> lstResps = new List<CBCRespondent>();
            for (int r = 0; r < iCount; r++)
            {
                ChoiceTask[] tasks = new ChoiceTask[8];
                for (int t = 0; t < tasks.Length; t++)
                {
                    double[][] aadConcepts = new double[3][];
                    double[] adExp = new double[3];
                    for (int c = 0; c < 3; c++)
                    {
                        // Each concept's levels are drawn independently, so two concepts in one
                        // task can be identical.
                        int iBrand = rnd.Next(3), iColor = rnd.Next(2), iPrice = rnd.Next(3);
                        aadConcepts[c] = new double[] { iBrand + 1, iColor + 1, iPrice + 1 };
                        // An extra term applies only to Beta (brand index 1): +1.2 in red (color
                        // index 0) and -1.2 in blue.
                        double dBetaRed = iBrand == 1 ? (iColor == 0 ? 1.2 : -1.2) : 0;
                        // For example, Alpha, Blue and $10 give 0.8 + 0.3 + 0.7 = 1.8, and
                        // exp(1.8) ≈ 6.05.
                        adExp[c] = Math.Exp(adBrand[iBrand] + adColor[iColor] + adPrice[iPrice] + dBetaRed);
                    }
                    double dDraw = rnd.NextDouble() * adExp.Sum();
                    // A uniform draw over the summed weights picks concept c with probability
                    // adExp[c] / sum. With weights 6.05, 1 and 1, a draw below 6.05 (about 75% of
                    // 8.05) picks concept 0.
                    int iChosen = dDraw < adExp[0] ? 0 : dDraw < adExp[0] + adExp[1] ? 1 : 2;
                    double[] adResponses = new double[3];
                    // The chosen concept gets 1 and the others keep 0, the single-choice form
                    // ChoiceTask expects.
                    adResponses[iChosen] = 1;
                    tasks[t] = new ChoiceTask(aadConcepts, adResponses);
                }
                // IDs run from "1" to "200"; there are no respondent variables.
                lstResps.Add(new CBCRespondent() { ID = (r + 1).ToString(), Demographics = new double[0], Tasks = tasks });
            }
            return lstResps;
        }

        /// <summary>
        /// Adapts the in-memory list to the sequential reader interface; respondents come back as
        /// the same list objects.
        /// </summary>
        private class Data : ICBCData
        {
            private readonly List<CBCRespondent> lstResps;
            /// <summary>
            /// The cursor starts at 0, and OpenDataFile resets it so the list can be read again.
            /// </summary>
            private int iNext;

            public Data(List<CBCRespondent> lstResps) { this.lstResps = lstResps; }

            public ChoiceTaskResponseType GetResponseType() { return ChoiceTaskResponseType.SingleChoice; }
            public ChoiceTaskNoneOption GetNoneOption() { return ChoiceTaskNoneOption.None; }
            public void OpenDataFile() { iNext = 0; }
            public void CloseDataFile() { }

            public bool ReadNextRespondent(out CBCRespondent resp)
            {
                // The cursor moves only while respondents remain; after the last one, each call
                // returns null and false.
                resp = iNext < lstResps.Count ? lstResps[iNext++] : null;
                return resp != null;
            }
        }

        private class Progress : IInteractionSearchProgress
        {
            public void ShowProgress() { }
            public void AddMessage(string strText, double dProgress) { }
            public bool CheckForCancel() { return false; }

            public void AddReport(string strTitle, int iNumParameters, double dLogLikelihood, double dChiSq, double dPValue, double dPctCert, ReportGridData reportgrid)
            {
                // The chi-square, percent certainty and grid values are not printed; the title is
                // left-aligned in 22 characters.
                Console.WriteLine("{0,-22} parameters {1,2}  log-likelihood {2,10:F3}  p {3:F4}", strTitle, iNumParameters, dLogLikelihood, dPValue);
            }

            public void AddChart(InteractionSearchChart chart)
            {
                Console.WriteLine("  chart: {0} x {1} (p {2:F4})", chart.Attribute1, chart.Attribute2, chart.PValue);
            }
        }
    }
}
