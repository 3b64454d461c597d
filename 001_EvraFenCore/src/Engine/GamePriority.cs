using System.Globalization;
using EvraFen.Core.Journaling;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>
/// Prioritatea proceselor-joc, declarată prin IFEO <c>PerfOptions</c> (<c>CpuPriorityClass</c>).
///
/// <para>Tweak-ul are acțiuni <see cref="IfeoPerfOptionsPrimitive"/> scrise în jurnal; aici stă
/// logica lor: ce e activ, cu ce prioritate (derivată din starea aplicată) și ce listă produce un
/// set nou.</para>
/// </summary>
public sealed record GamePriority(IReadOnlyList<string> Executables, string Priority)
{
    /// <summary>ID-ul tweak-ului de prioritate: lista îi e parametrul <see cref="ExecutablesParameter"/>,
    /// prioritatea <see cref="PriorityParameter"/>.</summary>
    public const string TweakId = "prio.ifeo.cpu";

    public const string ExecutablesParameter = "executables";
    public const string PriorityParameter = "priority";

    public const string High = "High";
    public const string AboveNormal = "AboveNormal";

    /// <summary>Nimic de prioritizat — baseline-ul.</summary>
    public static GamePriority None { get; } = new([], High);

    public bool IsActive => Executables.Count > 0;

    /// <summary>Sesiunea declarată, din replay-ul jurnalului.</summary>
    public static GamePriority Read(JournalState state)
    {
        // If several active instances carry this tweak id, the last one in the Active list
        // decides.
        TweakInstance? instance = state.Active.LastOrDefault(i => i.TweakId == TweakId);
        if (instance is null) return None;

        var entries = instance.Actions.Select(a => a.Applied)
            .OfType<IfeoState>().SelectMany(s => s.Entries).ToList();
        // toate intrările sunt scrise cu aceeași prioritate, deci prima valoare găsită decide
        string? value = entries.Select(e => e.Value.Data?.Text).FirstOrDefault(t => t is not null);
        // The stored text is compared with the invariant string of AboveNormal's code; any other
        // value, including no value at all, reads as High.
        string priority = value == IfeoPerfOptionsPrimitive.ParsePriority(AboveNormal)?.ToString(
            CultureInfo.InvariantCulture) ? AboveNormal : High;
        // Executables are deduplicated case-insensitively, keeping the first spelling found.
        return new GamePriority([.. entries.Select(e => e.Executable).Distinct(StringComparer.OrdinalIgnoreCase)],
            priority);
    }

    /// <summary>Lista fără dubluri a sesiunii noi: intrările curente minus cele scoase, plus cele
    /// noi — în ordine, fără schimbare de caz față de ce e deja scris.</summary>
    public static IReadOnlyList<string> Merge(IEnumerable<string> current, IEnumerable<string> removed,
        IEnumerable<string> added)
    {
        var off = removed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Current entries come first, so their existing case wins: current ["Game.exe"], removed
        // [], added ["game.exe", "x.exe"] gives ["Game.exe", "x.exe"].
        return [.. current.Where(e => !off.Contains(e)).Concat(added).Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
