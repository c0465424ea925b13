using System;
using System.Collections.Generic;

namespace BRASATEC
{
    /// <summary>
    /// Helpers for arrays, matrices and sequences.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Allocates a square jagged matrix of iSize rows and iSize columns.
        /// </summary>
        public static T[][] AllocateMatrix<T>(this int iSize)
        {
            T[][] aaMatrix = new T[iSize][];
            for (int i = 0; i < iSize; i++)
            {
                aaMatrix[i] = new T[iSize];
            }
            return aaMatrix;
        }

        public static int RowCount<T>(this T[,] aaMatrix)
        {
            return aaMatrix.GetLength(0);
        }

        public static int ColumnCount<T>(this T[,] aaMatrix)
        {
            return aaMatrix.GetLength(1);
        }

        public static int RowCount<T>(this T[][] aaMatrix)
        {
            return aaMatrix.Length;
        }

        public static int ColumnCount<T>(this T[][] aaMatrix)
        {
            return aaMatrix.Length == 0 ? 0 : aaMatrix[0].Length;
        }

        public static T[,] Copy<T>(this T[,] aaMatrix)
        {
            return (T[,])aaMatrix.Clone();
        }

        public static void Initialize<T>(this T[] aArray, T value)
        {
            for (int i = 0; i < aArray.Length; i++)
            {
                aArray[i] = value;
            }
        }

        public static void InitializeZero(this double[] adArray)
        {
            Array.Clear(adArray, 0, adArray.Length);
        }

        /// <summary>
        /// Sets every element of every row to zero; rows that are null are skipped.
        /// </summary>
        public static void InitializeZero(this double[][] aadArray)
        {
            foreach (double[] adRow in aadArray)
            {
                if (adRow != null)
                {
                    adRow.InitializeZero();
                }
            }
        }

        /// <summary>
        /// Returns the index of the first element that matches the predicate, or -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            int i = 0;
            foreach (T item in items)
            {
                if (predicate(item))
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Returns the indices of all elements that match the predicate.
        /// </summary>
        public static IEnumerable<int> IndicesOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            int i = 0;
            foreach (T item in items)
            {
                if (predicate(item))
                {
                    yield return i;
                }
                i++;
            }
        }

        /// <summary>
        /// Returns the columns of aadLeft followed by the columns of aadRight, row by row.
        /// </summary>
        public static double[,] ConcatColumns(this double[,] aadLeft, double[,] aadRight)
        {
            int iRows = aadLeft.RowCount();
            int iLeft = aadLeft.ColumnCount();
            int iRight = aadRight.ColumnCount();
            double[,] aadResult = new double[iRows, iLeft + iRight];
            for (int r = 0; r < iRows; r++)
            {
                for (int c = 0; c < iLeft; c++)
                {
                    aadResult[r, c] = aadLeft[r, c];
                }
                for (int c = 0; c < iRight; c++)
                {
                    aadResult[r, iLeft + c] = aadRight[r, c];
                }
            }
            return aadResult;
        }
    }

    public static class ValueExtensions
    {
        public static string Copy(this string str)
        {
            return string.Copy(str);
        }

        public static bool IsPositiveInteger(this string str)
        {
            int iValue;
            return int.TryParse(str, out iValue) && iValue > 0;
        }

        public static bool IsValid(this double dValue)
        {
            return !double.IsNaN(dValue) && !double.IsInfinity(dValue);
        }

        /// <summary>
        /// Formats the time span as hours:minutes:seconds, the hours not limited to a day.
        /// </summary>
        public static string ToHourlyTimeString(this TimeSpan ts)
        {
            return string.Format("{0}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }
    }
}
