/*
 * Checks a condition set against a system profile and the set of present tweaks in a fixed order,
 * returning the first failing reason or null. OS build bounds, OS family and insider status come
 * first, then hardware and environment fields, where a profile value that is null yields
 * DetectionUnavailable naming the field, and last the tweak dependency and conflict lists. The
 * order decides which reason is reported when several conditions fail.
 */
using System.Globalization;
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// Evaluates a <see cref="ConditionSet"/> against a <see cref="SystemProfile"/> (offline,
/// side-effect free — INVARIANTS I1). Pure function of its inputs: same conditions + same
/// profile → same verdict (I5).
/// </summary>
/// <remarks>
/// <para>
/// The <i>null</i> result is the single Eligible signal; the first condition that fails returns
/// its reason. <c>requiresTweak</c>/<c>conflictsWith</c> are checked against
/// <paramref name="presentTweaks"/>.
/// </para>
/// <para>
/// <b>Unknown → refuse:</b> a required field the profile couldn't determine yields
/// <see cref="ReasonCode.DetectionUnavailable"/>, never a silent pass.
/// </para>
/// </remarks>
public static class ConditionEvaluator
{
    /// <summary>
    /// Each condition left null, or given as an empty list, places no constraint. If a profile
    /// fails both the build bound and wifi, BuildTooLow is returned because it is checked first.
    /// </summary>
    public static Reason? Evaluate(
        ConditionSet c, SystemProfile p, IReadOnlySet<string> presentTweaks)
    {
        // Both bounds are inclusive: MinBuild 22000 against build 22000 passes, and 21999 fails
        // with detail "22000".
        if (c.MinBuild is { } minBuild && p.Os.Build < minBuild)
            return new Reason(ReasonCode.BuildTooLow, minBuild.ToString(CultureInfo.InvariantCulture));

        if (c.MaxBuild is { } maxBuild && p.Os.Build > maxBuild)
            return new Reason(ReasonCode.BuildTooHigh, maxBuild.ToString(CultureInfo.InvariantCulture));

        // The detail lists every allowed family joined by '|'.
        if (c.Os is { Count: > 0 } osFamily && !osFamily.Contains(p.Os.Family))
            return new Reason(ReasonCode.OsMismatch, string.Join('|', osFamily));

        if (c.Insider is { } insider && p.Os.IsInsider != insider)
            return new Reason(ReasonCode.InsiderMismatch);

        if (c.FormFactor is { Count: > 0 } formFactors)
        {
            if (p.FormFactor is not { } form) return Unknown("formFactor");
            if (!formFactors.Contains(form))
                return new Reason(ReasonCode.FormFactorMismatch, form.ToString());
        }

        if (c.CpuClass is { Count: > 0 } cpuClasses)
        {
            if (p.CpuClass is not { } cpu) return Unknown("cpuClass");
            if (!cpuClasses.Contains(cpu))
                return new Reason(ReasonCode.CpuClassMismatch, cpu.ToString());
        }

        if (c.GpuVendor is { Count: > 0 } gpuVendors)
        {
            if (p.GpuVendors is not { } vendors) return Unknown("gpuVendor");
            // Passes when any required vendor is among the detected ones, so two detected vendors
            // and one matching requirement is enough; on failure the detail lists the detected
            // vendors, not the required ones.
            if (!gpuVendors.Any(vendors.Contains))
                return new Reason(ReasonCode.GpuVendorMismatch, string.Join('|', vendors));
        }

        // Flag-style conditions go through Check, so a missing profile value refuses rather than
        // passing.
        if (Check(c.HasWifi, p.HasWifi, "hasWifi", ReasonCode.NoWifi) is { } wifi) return wifi;
        if (Check(c.HasEthernet, p.HasEthernet, "hasEthernet", ReasonCode.NoEthernet) is { } ethernet) return ethernet;

        if (c.MinRamGb is { } needed)
        {
            if (p.RamGb is not { } installed) return Unknown("minRamGb");
            // Equal amounts pass; only installed below needed fails, with the needed amount as
            // detail.
            if (installed < needed)
                return new Reason(
                    ReasonCode.NotEnoughRam,
                    needed.ToString(CultureInfo.InvariantCulture));
        }

        if (Check(c.DomainJoined, p.DomainJoined, "domainJoined", ReasonCode.DomainJoinedMismatch) is { } domain) return domain;
        if (Check(c.XboxGames, p.XboxGames, "xboxGames", ReasonCode.XboxGamesMismatch) is { } xbox) return xbox;
        if (Check(c.ThirdPartyAntivirus, p.ThirdPartyAntivirus, "thirdPartyAntivirus", ReasonCode.ThirdPartyAntivirusMismatch) is { } av) return av;
        if (Check(c.ModernStandby, p.ModernStandby, "modernStandby", ReasonCode.ModernStandbyMismatch) is { } standby) return standby;
        // Both GPU capability checks share one reason code with no detail, so a mismatch does not
        // say which capability failed; only an unknown value names its field.
        if (Check(c.GpuHwSchSupported, p.GpuHwSchSupported, "gpuCaps.hwSchSupported", ReasonCode.GpuCapabilityMissing) is { } hwsch) return hwsch;
        if (Check(c.GpuHwSchEnabledByDefault, p.GpuHwSchEnabledByDefault, "gpuCaps.hwSchEnabledByDefault", ReasonCode.GpuCapabilityMissing) is { } hwschDefault) return hwschDefault;

        if (c.NicKeyword is { } keyword)
        {
            if (p.NicKeywords is not { } keywords) return Unknown("nicKeyword");
            if (!keywords.Contains(keyword))
                return new Reason(ReasonCode.NicKeywordMissing, keyword);
        }

        // The first required tweak missing from presentTweaks, in list order, is reported; these
        // lists are enumerated without a null check.
        foreach (var required in c.RequiresTweak)
            if (!presentTweaks.Contains(required))
                return new Reason(ReasonCode.RequiresTweak, required);

        foreach (var conflict in c.ConflictsWith)
            if (presentTweaks.Contains(conflict))
                return new Reason(ReasonCode.ConflictsWith, conflict);

        return null;
    }

    /// <summary>
    /// An unset expectation passes, a set expectation with an unknown value refuses, and otherwise
    /// the values must be equal; expected true with observed false gives the mismatch code without
    /// detail.
    /// </summary>
    private static Reason? Check(bool? expected, bool? actual, string field, ReasonCode mismatch)
    {
        if (expected is not { } wanted) return null;
        if (actual is not { } observed) return Unknown(field);
        return observed == wanted ? null : new Reason(mismatch);
    }

    private static Reason Unknown(string field) => new(ReasonCode.DetectionUnavailable, field);
}
