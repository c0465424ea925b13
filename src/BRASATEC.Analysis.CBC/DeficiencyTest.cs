/*
 * Checks whether a choice design can estimate all its parameters. It reads every respondent's
 * coded tasks from a build file and computes logit choice probabilities with every coefficient
 * fixed at 0.1. From these it sums one information matrix over all tasks. The design is reported
 * deficient when that matrix's determinant falls below 1e-10.
 */
using System;
using System.Collections.Generic;
using BRASATEC.Data;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Runs a deficiency test for a design export.
    /// </summary>
    public class DeficiencyTest
    {
        #region Public Methods

        /// <summary>
        /// Returns true when the design is deficient. iNumVariables must not exceed the column
        /// count of each task matrix, because every loop reads columns 0 to iNumVariables-1.
        /// </summary>
        public static bool Run(string strFile, int iNumVariables)
        {
            // Accumulates over all tasks of all respondents and is never cleared, so the
            // determinant reflects the whole file.
            double[][] info = CollectionExtensions.AllocateMatrix<double>(iNumVariables);

            using (CBCBuildFileReader sr = CBCBuildFileReader.Open(strFile))
            {
                double[] baseline = new double[iNumVariables];
                baseline.Initialize<double>(0);

                for (int iResp = 0; iResp < sr.NumRespondents; iResp++)
                {       
                    double weight = 1.0;
                    List<double[,]> X = new List<double[,]>();
                    List<double[]> Y = new List<double[]>();

                    // X holds one matrix per task, with alternatives as rows and coded variables
                    // as columns.
                    sr.GetRespondent(iResp, ref weight, ref X, ref Y);

                    for (int iTask = 0; iTask < X.Count; iTask++)
                    {
                        int iNumAlternatives = X[iTask].RowCount();
                        double[] prod = new double[iNumAlternatives];
                        double sum = 0;

                        for (int iAlt = 0; iAlt < iNumAlternatives; iAlt++)
                        {
                            for (int iVar = 0; iVar < iNumVariables; iVar++)
                            {
                                // An alternative's utility is 0.1 times the sum of its coded
                                // values, so every parameter shares the same small nonzero value.
                                prod[iAlt] += X[iTask][iAlt, iVar] * 0.1;
                            }

                            prod[iAlt] = Math.Exp(prod[iAlt]);
                            sum += prod[iAlt];
                        }

                        // The probability-weighted mean row is rebuilt for each task, so it is
                        // zeroed here and not just once before the loops.
                        baseline.Initialize<double>(0);
                        for (int iAlt = 0; iAlt < iNumAlternatives; iAlt++)
                        {
                            // Dividing by the sum turns the exponentials into logit probabilities.
                            // For example, utilities 0.1 and 0.3 give 1.105 and 1.350, which sum
                            // to 2.455 and yield probabilities 0.45 and 0.55.
                            prod[iAlt] /= sum;

                            for (int iVar = 0; iVar < iNumVariables; iVar++)
                            {
                                baseline[iVar] += X[iTask][iAlt, iVar] * prod[iAlt];
                            }
                        }

                        for (int iAlt = 0; iAlt < iNumAlternatives; iAlt++)
                        {
                            for (int iVar = 0; iVar < iNumVariables; iVar++)
                            {
                                // Centres each row on the weighted mean, changing the task matrix
                                // in place before the outer products use it.
                                X[iTask][iAlt, iVar] -= baseline[iVar];
                            }
                        }
 
                        for (int iAlt = 0; iAlt < iNumAlternatives; iAlt++)
                        {
                            for (int iVar1 = 0; iVar1 < iNumVariables; iVar1++)
                            {
                                for (int iVar2 = 0; iVar2 < iNumVariables; iVar2++)
                                {
                                    // Adds the probability-weighted outer product of each centred
                                    // row, which is this task's contribution to the logit
                                    // information matrix.
                                    info[iVar1][iVar2] += X[iTask][iAlt, iVar1] * X[iTask][iAlt, iVar2] * prod[iAlt];
                                }
                            }
                        }
                    }
                }
            }

            double det = MatrixMath.Determinant(info);
            // Values below the threshold count as deficient, and so do negative determinants.
            return det < 0.0000000001;
        }     

        #endregion
    }
}
