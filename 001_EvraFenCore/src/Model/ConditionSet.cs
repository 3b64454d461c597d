namespace EvraFen.Core.Model;

/// <summary>
/// A machine-evaluable gate expression attached to a <see cref="Condition"/> (<c>04-schema.md
/// §2.3</c>). Deliberately a <i>small closed vocabulary</i> — NOT arbitrary code (the legacy
/// engine has no <c>eval</c>). Every field default is "no constraint". The evaluator
/// (<c>ICombinatorialEngine.EvaluateGate</c>, Phase B) returns <c>GateResult.Indeterminate</c> when
/// a referenced <c>ClassVector</c> field is missing — it never guesses.
/// </summary>
public sealed record ConditionSet
{
    // --- OS / build bounds -----------------------------------------------------
    public int? MinBuild { get; init; }
    /// <summary>
    /// Both bounds are nullable, so either end of the build range can be left open; null on both
    /// means any build.
    /// </summary>
    public int? MaxBuild { get; init; }
    /// <summary>
    /// An empty list here, as on the other list fields, means no constraint rather than "match
    /// nothing", so a default instance gates nothing.
    /// </summary>
    public IReadOnlyList<OsFamily> Os { get; init; } = Array.Empty<OsFamily>();

    // --- hardware class --------------------------------------------------------
    public IReadOnlyList<FormFactor> FormFactor { get; init; } = Array.Empty<FormFactor>();
    public IReadOnlyList<CpuClass> CpuClass { get; init; } = Array.Empty<CpuClass>();
    public IReadOnlyList<GpuVendor> GpuVendor { get; init; } = Array.Empty<GpuVendor>();
    /// <summary>
    /// Null means the field is not checked; true and false each demand that exact value, so false
    /// is a real requirement, not an absence.
    /// </summary>
    public bool? HasWifi { get; init; }
    public bool? HasEthernet { get; init; }
    public int? MinRamGb { get; init; }

    // --- attested environment booleans -----------------------------------------
    public bool? DomainJoined { get; init; }
    /// <summary>
    /// Attested flags follow the same three-state rule: null skips the check, while false requires
    /// the environment to lack the feature.
    /// </summary>
    public bool? XboxGames { get; init; }
    public bool? ThirdPartyAntivirus { get; init; }
    public bool? ModernStandby { get; init; }
    public bool? Insider { get; init; }
    public bool? HybridGpu { get; init; }
    public bool? RecallInstalled { get; init; }

    // --- GPU preflight surface --------------------------------------------------
    public bool? GpuHwSchSupported { get; init; }
    /// <summary>
    /// Kept separate from support, so a condition can require hardware scheduling support without
    /// requiring it to be on by default.
    /// </summary>
    public bool? GpuHwSchEnabledByDefault { get; init; }

    /// <summary>Liveness substring against the NIC's InterfaceDescription / driver package name.</summary>
    public string? NicKeyword { get; init; }

    /// <summary>Existential "this tweak must already be applied" check (by <c>claim.TweakRef</c>).</summary>
    public IReadOnlyList<string> RequiresTweak { get; init; } = Array.Empty<string>();

    /// <summary>Existential "mutually exclusive tweak is present" refusal (by <c>claim.TweakRef</c>).</summary>
    public IReadOnlyList<string> ConflictsWith { get; init; } = Array.Empty<string>();

    /// <summary>The empty constraint set — every field "no constraint". The gate passes vacuously under this.</summary>
    public static ConditionSet None { get; } = new ConditionSet();
}
