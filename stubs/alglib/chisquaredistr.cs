// Stand-in for ALGLIB's chisquaredistr (not served by NuGet): hands on to MathNet.Numerics.
using MathNet.Numerics;

public class chisquaredistr
{
    /// <summary>
    /// The upper tail of the chi-square distribution with v degrees of freedom at x, as 1-pchisq(x, v) in R
    /// </summary>
    public static double chisquarecdistribution(double v, double x)
    {
        // the distribution has no mass below 0, where rounding can put a statistic that is 0
        if (x <= 0)
        {
            return 1;
        }
        return SpecialFunctions.GammaUpperRegularized(v / 2, x / 2);
    }
}
