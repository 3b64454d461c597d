using EvraFen.Bench.Model;

namespace EvraFen.Bench.Analysis;

/// <summary>Outcome verdict of comparing a baseline metric against an after-optimization metric.</summary>
public enum Verdict
{
    /// <summary>After mean is significantly better (per metric direction) and beyond normal run-to-run noise.</summary>
    Improved,

    /// <summary>No statistically significant or meaningful change.</summary>
    WithinNoise,

    /// <summary>After mean is significantly worse and beyond normal run-to-run noise.</summary>
    Regressed,

    /// <summary>Too few runs to assess; the comparison is reported as indicative only.</summary>
    Indicative
}
