/*
 * Dense linear algebra on jagged and rectangular double matrices. Determinant and Inverse both
 * work on a row-by-row copy of the input, so the caller's matrix is left as it was. In each column
 * they take the largest remaining entry as the pivot and swap row references. The two Multiply
 * overloads form matrix-vector products.
 */
using System;
using System.Linq;

namespace BRASATEC.Data
{
    public static class MatrixMath
    {
        /// <summary>
        /// Determinant of a square matrix, by LU decomposition with partial pivoting. A pivot that is negligible
        /// against the largest entry of the matrix is rounding noise: the matrix is singular and the result 0.
        /// </summary>
        public static double Determinant(double[][] aadMatrix)
        {
            int n = aadMatrix.Length;
            double[][] aadLU = Clone(aadMatrix);
            double dDet = 1.0;
            // The threshold scales with the matrix: a largest entry of 4 gives 4e-10. An empty
            // matrix gives 0, the loop does not run, and the determinant is 1.
            double dNegligible = aadMatrix.SelectMany(adRow => adRow).Select(Math.Abs).DefaultIfEmpty().Max() * 1e-10;
            for (int col = 0; col < n; col++)
            {
                int iPivot = FindPivot(aadLU, col);
                if (Math.Abs(aadLU[iPivot][col]) <= dNegligible)
                {
                    return 0.0;
                }
                if (iPivot != col)
                {
                    SwapRows(aadLU, iPivot, col);
                    // Each row swap flips the sign. For [[2,1],[4,3]], the rows swap (det -1) and
                    // multiplying by pivot 4 gives -4. Row two then becomes [0,-0.5], so det = -4
                    // × -0.5 = 2.
                    dDet = -dDet;
                }
                dDet *= aadLU[col][col];
                for (int row = col + 1; row < n; row++)
                {
                    double dFactor = aadLU[row][col] / aadLU[col][col];
                    // Entries left of col are already zero in the rows below it, so elimination
                    // starts at col.
                    for (int k = col; k < n; k++)
                    {
                        aadLU[row][k] -= dFactor * aadLU[col][k];
                    }
                }
            }
            return dDet;
        }

        /// <summary>
        /// Inverse of a square matrix, by Gauss-Jordan elimination with partial pivoting.
        /// </summary>
        public static double[][] Inverse(double[][] aadMatrix)
        {
            int n = aadMatrix.Length;
            double[][] aadWork = Clone(aadMatrix);
            double[][] aadInverse = n.AllocateMatrix<double>();
            for (int i = 0; i < n; i++)
            {
                aadInverse[i][i] = 1.0;
            }
            for (int col = 0; col < n; col++)
            {
                int iPivot = FindPivot(aadWork, col);
                // Only an exactly zero pivot stops the inversion here. Tiny nonzero pivots go on
                // to the division.
                if (aadWork[iPivot][col] == 0.0)
                {
                    throw new InvalidOperationException("The matrix is singular and cannot be inverted.");
                }
                SwapRows(aadWork, iPivot, col);
                // The identity rows are swapped together with the work rows, so each right-hand
                // row stays paired with its equation.
                SwapRows(aadInverse, iPivot, col);
                double dPivot = aadWork[col][col];
                for (int k = 0; k < n; k++)
                {
                    aadWork[col][k] /= dPivot;
                    aadInverse[col][k] /= dPivot;
                }
                // Clearing the pivot column in every other row, above and below, turns the work
                // copy into the identity and the inverse copy into the result. Rows that are
                // already zero in that column are skipped.
                for (int row = 0; row < n; row++)
                {
                    double dFactor = aadWork[row][col];
                    if (row == col || dFactor == 0.0)
                    {
                        continue;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        aadWork[row][k] -= dFactor * aadWork[col][k];
                        aadInverse[row][k] -= dFactor * aadInverse[col][k];
                    }
                }
            }
            return aadInverse;
        }

        /// <summary>
        /// The inner sum runs over adB's length, so each row of aadA needs at least that many
        /// entries. The result has one entry per row of aadA.
        /// </summary>
        public static double[] Multiply(double[][] aadA, double[] adB)
        {
            double[] adResult = new double[aadA.Length];
            for (int i = 0; i < aadA.Length; i++)
            {
                for (int j = 0; j < adB.Length; j++)
                {
                    adResult[i] += aadA[i][j] * adB[j];
                }
            }
            return adResult;
        }

        public static double[] Multiply(this double[,] aadX, double[] adB)
        {
            int iRows = aadX.GetLength(0);
            double[] adResult = new double[iRows];
            for (int i = 0; i < iRows; i++)
            {
                for (int j = 0; j < adB.Length; j++)
                {
                    adResult[i] += aadX[i, j] * adB[j];
                }
            }
            return adResult;
        }

        private static double[][] Clone(double[][] aadMatrix)
        {
            double[][] aadCopy = new double[aadMatrix.Length][];
            for (int i = 0; i < aadMatrix.Length; i++)
            {
                aadCopy[i] = (double[])aadMatrix[i].Clone();
            }
            return aadCopy;
        }

        /// <summary>
        /// The search runs from row col downward. Because the comparison is strict, the earliest
        /// row wins on a tie.
        /// </summary>
        private static int FindPivot(double[][] aadMatrix, int col)
        {
            int iPivot = col;
            for (int row = col + 1; row < aadMatrix.Length; row++)
            {
                if (Math.Abs(aadMatrix[row][col]) > Math.Abs(aadMatrix[iPivot][col]))
                {
                    iPivot = row;
                }
            }
            return iPivot;
        }

        /// <summary>
        /// Only row references are swapped, so no entries are copied, and swapping a row with
        /// itself changes nothing.
        /// </summary>
        private static void SwapRows(double[][] aadMatrix, int i, int j)
        {
            double[] adTmp = aadMatrix[i];
            aadMatrix[i] = aadMatrix[j];
            aadMatrix[j] = adTmp;
        }
    }
}
