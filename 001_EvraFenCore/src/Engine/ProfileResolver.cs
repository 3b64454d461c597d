using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Engine;

/// <summary>
/// Selects tweaks by AUTO PROFILE CONDITIONS.
///
/// An auto-profile tweak carries its own conditions, a PURE function of
/// <see cref="SystemProfile"/>: a tweak whose condition set is satisfied (or
/// which has none) is selected, the rest are simply left out.
/// Pure: no I/O.
/// </summary>
public static partial class ProfileResolver
{
    /// <summary>
    /// The auto-profile tweaks to apply <em>or clean</em> for a given system,
    /// minus anything the tweak guardrails reject: detox, debloat and session
    /// tweaks never auto-apply. The denominator is the entire
    /// <paramref name="catalog"/>, narrowed per kind.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> Resolve(
        ProfileKind kind,
        IEnumerable<TweakDefinition> catalog,
        SystemProfile profile)
    {
        // A session tweak with `autoProfile:true` must never flow into the automatic
        // path, so the guardrail predicate is decided HERE, not left to the caller.
        var result = catalog
            .Where(t => t.AutoProfile && !t.IsDetox && !t.IsDebloat && !t.IsSession && Includes(kind, t))
            .Where(t => t.AutoProfileConditions is not { } set
                        || ConditionEvaluator.Evaluate(set, profile, NoTweaks) is null)
            .ToList();
        // The order follows the catalog order, since both filters preserve it.
        return result;
    }

    // Empty set: the resolver does not narrow by tweak exclusion; detox/debloat/session
    // tweaks are already kept out of auto-profile by the guardrail predicate above.
    private static readonly IReadOnlySet<string> NoTweaks = new HashSet<string>();

    // Each kind takes the risk tiers up to its own, in the tiers' order: Safe takes Safe tweaks,
    // Competitive adds Moderate ones, Max takes every tier.
    private static bool Includes(ProfileKind kind, TweakDefinition tweak) => kind switch
    {
        ProfileKind.Safe => tweak.Tier == Tier.Safe,
        ProfileKind.Competitive => tweak.Tier <= Tier.Moderate,
        _ => true,
    };
}

/// <summary>
/// The anti-cheat denylist; it lives in Shared (GuardrailRules) and this delegates.
/// </summary>
public static class ProtectedTargets
{
    /// <summary>Audited, named anti-cheat services (<see
    /// cref="GuardrailRules.AntiCheatServices"/>).</summary>
    public static IReadOnlyCollection<string> AntiCheatServices => GuardrailRules.AntiCheatServices;

    /// <summary>True for the audited, named anti-cheat services.</summary>
    public static bool IsAntiCheatService(string name) =>
        GuardrailRules.AntiCheatServices.Contains(name);
}
