using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// "Set displays to the highest supported refresh rate". Observed over
/// "every active display's actual mode"; the desired value is a function of
/// that same current observation (each display's own MaxHz), so there's no
/// static desired value to parse off the action itself.
/// </summary>
internal sealed class DisplayRefreshPrimitive : IActionPrimitive
{
    private readonly DisplayRefreshMaxAction _action;
    private readonly IDisplayManager _displays;

    public DisplayRefreshPrimitive(DisplayRefreshMaxAction action, IDisplayManager displays)
    {
        _action = action;
        _displays = displays;
        // The set is variable per run, so this is only a representative
        // request for the catalog.
        GuardRequest = new GuardRequest(GuardTargetKind.Display, "all");
    }

    public ActionDefinition Definition => _action;

    public string Target => "display:all";

    public Reason? Unavailable => null;

    public GuardRequest GuardRequest { get; }

    public bool RequiresConfirmation => true;

    public PrimitiveState Read()
    {
        var entries = new List<DisplayEntry>();
        // Sorted by device name, ignoring case, so two reads of the same displays line up entry by
        // entry; Matches compares them in sequence and relies on this order.
        entries.AddRange(_displays.GetDisplays()
            .OrderBy(d => d.DeviceName, StringComparer.OrdinalIgnoreCase)
            .Select(d => new DisplayEntry(d.DeviceName, d.Width, d.Height, d.BitsPerPixel, d.Hz, d.MaxHz)));

        return new DisplayState(entries);
    }

    public bool CanApply(PrimitiveState current) => ((DisplayState)current).Entries.Count > 0;

    /// <summary>
    /// No active displays means nothing to apply and nothing to restore.
    /// </summary>
    public bool IsTargetGone(PrimitiveState current) => ((DisplayState)current).Entries.Count == 0;

    // Satisfied means every display is already at (or above) its own max.
    public bool IsSatisfied(PrimitiveState current) =>
        ((DisplayState)current).Entries.All(e => e.Hz >= e.MaxHz);

    /// <summary>
    /// Only device name and Hz are compared, so a change of resolution or colour depth alone still
    /// counts as a match.
    /// </summary>
    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        Key((DisplayState)a).SequenceEqual(Key((DisplayState)b));

    public PrimitiveState Apply(PrimitiveState current)
    {
        // Only for displays that CAN go higher -- re-asking for Hz==MaxHz
        // would be a redundant call.
        foreach (var e in ((DisplayState)current).Entries.Where(e => e.Hz < e.MaxHz))
        {
            // Width, height and colour depth are passed back unchanged, so only the refresh rate
            // moves. For example, 2560x1440 at 60 Hz with MaxHz 144 is asked for 2560x1440 at 144
            // Hz.
            _displays.SetRefresh(e.DeviceName, e.Width, e.Height, e.BitsPerPixel, e.MaxHz);
        }

        // The result is read again, not assumed, because the driver may settle on a rate other
        // than the one requested.
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        var current = ((DisplayState)Read()).Entries.ToDictionary(e => e.DeviceName, StringComparer.OrdinalIgnoreCase);
        var snapshotEntries = ((DisplayState)snapshot).Entries;

        foreach (var displayed in snapshotEntries)
        {
            // A display that has vanished since the snapshot is skipped, and one already back at
            // its old rate is left alone, so no mode change is made that isn't needed.
            if (current.TryGetValue(displayed.DeviceName, out var now) && now.Hz != displayed.Hz)
            {
                _displays.SetRefresh(displayed.DeviceName, displayed.Width, displayed.Height, displayed.BitsPerPixel, displayed.Hz);
            }
        }

        return Read();
    }

    public string Describe(PrimitiveState state) =>
        string.Join(", ", ((DisplayState)state).Entries.Select(e => $"{e.DeviceName} {e.Width}x{e.Height} {e.Hz} Hz"));

    public string DescribeDesired() => "max Hz";

    /// <summary>
    /// Upper-cased so that device names differing only in case compare equal, the same way Read and
    /// Restore match them.
    /// </summary>
    private static IEnumerable<(string DeviceName, uint Hz)> Key(DisplayState state) =>
        state.Entries.Select(e => (e.DeviceName.ToUpperInvariant(), e.Hz));
}
