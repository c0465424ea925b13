using System;

namespace BRASATEC.Data.Conjoint
{
    public static class UtilityCalibrate
    {
        /// <summary>
        /// Responses are kept within [MinResponse, 1 - MinResponse] so that their logits are finite.
        /// </summary>
        public const double MinResponse = 0.001;

        /// <summary>
        /// Fits logit(response) = constant + slope * utility sum by least squares, the responses being 0-1
        /// probabilities; r is the correlation of the utility sums with the logits.
        /// </summary>
        public static void Calibrate(double[] adUtilitySums, double[] adResponses, ref double dConstant, ref double dSlope, ref double dR)
        {
            int iCount = adUtilitySums.Length;
            double[] adLogits = new double[iCount];
            double dMeanSum = 0.0;
            double dMeanLogit = 0.0;
            for (int i = 0; i < iCount; i++)
            {
                double dResponse = Math.Min(Math.Max(adResponses[i], MinResponse), 1.0 - MinResponse);
                adLogits[i] = Math.Log(dResponse / (1.0 - dResponse));
                dMeanSum += adUtilitySums[i] / iCount;
                dMeanLogit += adLogits[i] / iCount;
            }

            double dSxx = 0.0;
            double dSxy = 0.0;
            double dSyy = 0.0;
            for (int i = 0; i < iCount; i++)
            {
                double dX = adUtilitySums[i] - dMeanSum;
                double dY = adLogits[i] - dMeanLogit;
                dSxx += dX * dX;
                dSxy += dX * dY;
                dSyy += dY * dY;
            }

            dSlope = dSxy / dSxx;
            dConstant = dMeanLogit - dSlope * dMeanSum;
            dR = dSxy / Math.Sqrt(dSxx * dSyy);
        }
    }
}
