using System;

namespace BRASATEC.Data
{
    public static class Statistics
    {
        private const double dEpsilon = 1e-15;
        private const double dTiny = 1e-300;

        /// <summary>
        /// The upper-tail probability of a chi-square distribution with the given degrees of freedom: the
        /// regularized upper incomplete gamma function Q(df / 2, chiSquare / 2).
        /// </summary>
        public static double ChiSquaredC(double dChiSquare, int iDegreesOfFreedom)
        {
            double a = iDegreesOfFreedom / 2.0;
            double x = dChiSquare / 2.0;
            double dFactor = Math.Exp(-x + a * Math.Log(x) - LogGamma(a));
            if (x < a + 1)
            {
                // series for the lower part P(a, x)
                double dTerm = 1.0 / a;
                double dSum = dTerm;
                for (int n = 1; n < 1000 && Math.Abs(dTerm) > Math.Abs(dSum) * dEpsilon; n++)
                {
                    dTerm *= x / (a + n);
                    dSum += dTerm;
                }
                return 1.0 - dSum * dFactor;
            }

            // continued fraction for Q(a, x), by the modified Lentz method
            double b = x + 1 - a;
            double c = 1.0 / dTiny;
            double d = 1.0 / b;
            double h = d;
            for (int i = 1; i < 1000; i++)
            {
                double an = -i * (i - a);
                b += 2;
                d = an * d + b;
                d = Math.Abs(d) < dTiny ? dTiny : d;
                c = b + an / c;
                c = Math.Abs(c) < dTiny ? dTiny : c;
                d = 1.0 / d;
                h *= d * c;
                if (Math.Abs(d * c - 1.0) < dEpsilon)
                {
                    break;
                }
            }
            return h * dFactor;
        }

        // Lanczos approximation of ln(Gamma(x)), x > 0
        private static double LogGamma(double x)
        {
            double[] adCoefficients = { 76.18009172947146, -86.50532032941677, 24.01409824083091, -1.231739572450155, 0.1208650973866179e-2, -0.5395239384953e-5 };
            double dTmp = x + 5.5;
            dTmp -= (x + 0.5) * Math.Log(dTmp);
            double dSeries = 1.000000000190015;
            double y = x;
            foreach (double dCoefficient in adCoefficients)
            {
                dSeries += dCoefficient / ++y;
            }
            return -dTmp + Math.Log(2.5066282746310005 * dSeries / x);
        }
    }
}
