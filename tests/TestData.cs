using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRASATEC.Data.CBC;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.CBC.Tests
{
    /// <summary>
    /// Makes small studies for the tests: attribute models, and respondents whose choices follow known part-worths.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// A model of part-worth attributes with the given level counts; level values are 1, 2, 3, ...
        /// </summary>
        public static AttributeModel PartWorthModel(params int[] aiLevels)
        {
            AttributeModel model = new AttributeModel();
            for (int i = 0; i < aiLevels.Length; i++)
            {
                model.AddAttribute("Att" + (i + 1), VariableDataType.Attribute, AttributeCodingMethod.PartWorth, AttributeRankOrder.None);
                for (int j = 0; j < aiLevels[i]; j++)
                {
                    model.AddAttributeLevel(i, "A" + (i + 1) + "L" + (j + 1), j + 1);
                }
            }
            return model;
        }

        /// <summary>
        /// Respondents who each answer iTasks tasks of iConcepts random concepts, choosing by the logit rule from
        /// aadPartWorths[attribute][level] (plus adNone for a none concept placed last when bNone).
        /// </summary>
        public static List<CBCRespondent> Simulate(int iSeed, int iRespondents, int iTasks, int iConcepts, double[][] aadPartWorths, double? dNone = null)
        {
            // A fixed seed gives each test the same respondents on every run.
            Random rnd = new Random(iSeed);
            List<CBCRespondent> lstResps = new List<CBCRespondent>();
            for (int r = 0; r < iRespondents; r++)
            {
                ChoiceTask[] tasks = new ChoiceTask[iTasks];
                for (int t = 0; t < iTasks; t++)
                {
                    List<double[]> concepts = new List<double[]>();
                    List<double> utilities = new List<double>();
                    for (int c = 0; c < iConcepts; c++)
                    {
                        // Levels are drawn uniformly and stored 1-based, as the model's level
                        // values, so subtracting one indexes the part-worths.
                        double[] adLevels = aadPartWorths.Select(pw => (double)(rnd.Next(pw.Length) + 1)).ToArray();
                        concepts.Add(adLevels);
                        utilities.Add(adLevels.Select((l, a) => aadPartWorths[a][(int)l - 1]).Sum());
                    }
                    if (dNone.HasValue)
                    {
                        // The none concept has every level at 0 and carries the utility dNone.
                        concepts.Add(new double[aadPartWorths.Length]);
                        utilities.Add(dNone.Value);
                    }
                    double[] adResponses = new double[concepts.Count];
                    adResponses[Pick(rnd, utilities)] = 1;
                    tasks[t] = new ChoiceTask(concepts.ToArray(), adResponses, dNone.HasValue ? concepts.Count - 1 : -1);
                }
                // Demographics[0] alternates 0, 1, so tests can split the respondents in half.
                lstResps.Add(new CBCRespondent() { ID = (r + 1).ToString(), Demographics = new double[] { r % 2 }, Tasks = tasks });
            }
            return lstResps;
        }

        /// <summary>
        /// Draws an index with logit probabilities of the utilities.
        /// </summary>
        public static int Pick(Random rnd, IList<double> adUtilities)
        {
            // Inverse-CDF draw. With utilities 0 and ln 3 the exponentials are 1 and 3, the draw
            // falls in [0, 4), and index 0 comes back for draws up to 1, so with chance 1/4.
            double[] adExp = adUtilities.Select(Math.Exp).ToArray();
            double dDraw = rnd.NextDouble() * adExp.Sum();
            for (int i = 0; i < adExp.Length; i++)
            {
                dDraw -= adExp[i];
                if (dDraw <= 0)
                {
                    return i;
                }
            }
            // Reached only when rounding leaves the draw just above zero after the last
            // subtraction.
            return adExp.Length - 1;
        }

        public static string TempFile(string strExtension)
        {
            // A GUID name keeps parallel tests from sharing a file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + strExtension);
        }
    }
}
