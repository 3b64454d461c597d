/*
 * Computes the mean, sample deviation, interpolated percentiles and a two-sided Welch t-test
 * p-value. WelchPValue turns per-side variance over count into t and Welch–Satterthwaite degrees
 * of freedom. StudentTwoSided maps those to I_x(df/2, 1/2) with x = df/(df+t²).
 * RegularizedIncompleteBeta builds that value from a LogGamma prefactor and a Lentz continued
 * fraction. Only read-only constants are shared.
 */
namespace EvraFen.Bench.Analysis;

/// <summary>Descriptive statistics and the Welch t-test used by the comparison.</summary>
public static class Statistics
{
    /// <summary>
    /// Tiny stands in for near-zero denominators in the continued fraction, so no division hits
    /// zero; the iteration cap and Epsilon bound its loop.
    /// </summary>
    private const double Tiny = 1e-300;
    private const int MaxIterations = 300;
    private const double Epsilon = 1e-14;

    private static readonly double[] LanczosCoefficients =
    [
        0.9999999999998099, 676.5203681218851, -1259.1392167224028, 771.3234287776531,
        -176.6150291621406, 12.507343278686905, -0.13857109526572012, 9.984369578019572e-06,
        1.5056327351493116e-07,
    ];

    /// <summary>The arithmetic mean; NaN for an empty list.</summary>
    public static double Mean(IReadOnlyList<double> values)
        => values.Count == 0 ? double.NaN : values.Average();

    /// <summary>The sample standard deviation; 0 below two values.</summary>
    public static double StdDev(IReadOnlyList<double> values)
    {
        if (values.Count < 2)
        {
            return 0;
        }
        double mean = Mean(values);
        // Divides by n−1, not n: for {1, 3} the mean is 2, the squared deviations sum to 2, and 2
        // / 1 gives √2 ≈ 1.414.
        return Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
    }

    /// <summary>The linearly interpolated percentile of an ascending list; NaN when empty.</summary>
    public static double Percentile(IReadOnlyList<double> sorted, double percent)
    {
        if (sorted.Count == 0)
        {
            return double.NaN;
        }
        // Clamping the percent keeps both indices inside the list; for four values at 50 the rank
        // is 1.5, so the result lies halfway between sorted[1] and sorted[2].
        double rank = Math.Clamp(percent, 0, 100) / 100 * (sorted.Count - 1);
        int lower = (int)Math.Floor(rank);
        int upper = (int)Math.Ceiling(rank);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
    }

    /// <summary>The linearly interpolated percentile of the first <paramref name="count"/> ascending values.</summary>
    public static double Percentile(float[] sorted, int count, double percent)
    {
        // Only the first count entries are read; anything after them in the array is ignored.
        if (count == 0)
        {
            return double.NaN;
        }
        double rank = Math.Clamp(percent, 0, 100) / 100 * (count - 1);
        int lower = (int)Math.Floor(rank);
        int upper = (int)Math.Ceiling(rank);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
    }

    /// <summary>The two-sided p-value of Welch's t-test; null when either side has fewer than two values.</summary>
    public static double? WelchPValue(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        if (a.Count < 2 || b.Count < 2)
        {
            return null;
        }
        double errorA = Variance(a) / a.Count;
        double errorB = Variance(b) / b.Count;
        double difference = Mean(a) - Mean(b);
        double pooled = errorA + errorB;
        // A zero pooled error means both sides are constant, so equal means give p = 1 and any gap
        // gives p = 0 instead of dividing by zero.
        if (pooled == 0)
        {
            return difference == 0 ? 1 : 0;
        }
        double t = difference / Math.Sqrt(pooled);
        // For two sides of five values with equal error e, df = 4e² / (2e²/4) = 8.
        double df = pooled * pooled / (errorA * errorA / (a.Count - 1) + errorB * errorB / (b.Count - 1));
        return StudentTwoSided(t, df);
    }

    /// <summary>The two-sided tail probability of Student's t distribution.</summary>
    public static double StudentTwoSided(double t, double df)
        => RegularizedIncompleteBeta(df / (df + t * t), df / 2, 0.5);

    /// <summary>The regularized incomplete beta function I_x(a, b).</summary>
    public static double RegularizedIncompleteBeta(double x, double a, double b)
    {
        if (x <= 0)
        {
            return 0;
        }
        if (x >= 1)
        {
            return 1;
        }
        double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
        // The fraction converges fast below (a+1)/(a+b+2); above it, the symmetry I_x(a,b) = 1 −
        // I_{1−x}(b,a) is used instead.
        if (x < (a + 1) / (a + b + 2))
        {
            return front * ContinuedFraction(x, a, b) / a;
        }
        return 1 - front * ContinuedFraction(1 - x, b, a) / b;
    }

    private static double Variance(IReadOnlyList<double> values)
    {
        double deviation = StdDev(values);
        return deviation * deviation;
    }

    private static double Guard(double value) => Math.Abs(value) < Tiny ? Tiny : value;

    // Lentz's method for the incomplete beta continued fraction.
    private static double ContinuedFraction(double x, double a, double b)
    {
        double sum = a + b;
        double plusOne = a + 1;
        double minusOne = a - 1;
        double c = 1;
        // Each pass applies one even-indexed and one odd-indexed term of the fraction, guarding
        // every denominator.
        double d = 1 / Guard(1 - sum * x / plusOne);
        double result = d;
        for (int m = 1; m <= MaxIterations; m++)
        {
            int twoM = 2 * m;
            double step = m * (b - m) * x / ((minusOne + twoM) * (a + twoM));
            d = Guard(1 + step * d);
            c = Guard(1 + step / c);
            d = 1 / d;
            result *= d * c;

            step = -(a + m) * (sum + m) * x / ((a + twoM) * (plusOne + twoM));
            d = Guard(1 + step * d);
            c = Guard(1 + step / c);
            d = 1 / d;
            double change = d * c;
            result *= change;
            // Convergence is judged only on the odd term's factor; after MaxIterations the current
            // estimate is returned without any signal.
            if (Math.Abs(change - 1) < Epsilon)
            {
                break;
            }
        }
        return result;
    }

    // Lanczos approximation (g = 7) with reflection below 0.5.
    private static double LogGamma(double x)
    {
        if (x < 0.5)
        {
            // Applies Γ(x)Γ(1−x) = π / sin(πx) in log form, with the absolute value keeping the
            // logarithm defined.
            return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LogGamma(1 - x);
        }
        x -= 1;
        double series = LanczosCoefficients[0];
        for (int i = 1; i < LanczosCoefficients.Length; i++)
        {
            series += LanczosCoefficients[i] / (x + i);
        }
        double shifted = x + 7.5;
        // Evaluated at x−1 after the shift above, so this yields ln Γ of the caller's original
        // argument.
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(shifted) - shifted + Math.Log(series);
    }
}
