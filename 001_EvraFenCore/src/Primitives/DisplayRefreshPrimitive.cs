/*
 * Reads every display's current mode into a list sorted by name, raises each display that is below
 * its maximum refresh rate to that maximum, and on restore sets back the snapshotted rate of each
 * display still connected. Read is the only source of state: Apply and Restore both read again
 * after writing, so the caller gets what the display manager reports rather than what was
 * requested. States are compared by device name (ignoring case) and rate alone, so a change of
 * resolution by itself is not a difference.
 */
using System.Linq;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// Action max-display-refresh: every display currently below its maximum
/// refresh rate goes to it at its current resolution and depth. No parameter.
/// Restore puts back the snapshotted rate of each display that is still
/// present. Applying always asks for confirmation.
/// </summary>
internal sealed class DisplayRefreshPrimitive : IActionPrimitive
{
    private readonly DisplayRefreshMaxAction _action;
    private readonly IDisplayManager _displays;

    public DisplayRefreshPrimitive(DisplayRefreshMaxAction action, IDisplayManager displays)
    {
        _action = action;
        _displays = displays;
        // One guardrail request covers all displays, because a single apply may change any of
        // them.
        GuardRequest = new GuardRequest(GuardTargetKind.Display, "all");
    }

    public ActionDefinition Definition => _action;
    public string Target => "display:all";
    public Reason? Unavailable { get; } = null;
    public GuardRequest GuardRequest { get; }
    public bool RequiresConfirmation => true;

    /// <summary>
    /// Sorting by device name, ignoring case, keeps entries in the same order on every read;
    /// Matches depends on that order because it compares the sequences position by position.
    /// </summary>
    public PrimitiveState Read() => new DisplayState(_displays.GetDisplays()
        .OrderBy(d => d.DeviceName, StringComparer.OrdinalIgnoreCase)
        .Select(d => new DisplayEntry(d.DeviceName, d.Width, d.Height, d.BitsPerPixel, d.Hz, d.MaxHz))
        .ToArray());

    /// <summary>
    /// With no displays reported there is nothing to apply, and the same empty list makes
    /// IsTargetGone true.
    /// </summary>
    public bool CanApply(PrimitiveState current) => ((DisplayState)current).Entries.Count > 0;
    public bool IsTargetGone(PrimitiveState current) => ((DisplayState)current).Entries.Count == 0;
    /// <summary>
    /// The test is &gt;=, so a display already above its reported maximum also counts as done. An
    /// empty list is satisfied too, because All is true on no entries.
    /// </summary>
    public bool IsSatisfied(PrimitiveState current) =>
        ((DisplayState)current).Entries.All(e => e.Hz >= e.MaxHz);

    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        Key((DisplayState)a).SequenceEqual(Key((DisplayState)b));

    public PrimitiveState Apply(PrimitiveState current)
    {
        foreach (var entry in ((DisplayState)current).Entries.Where(e => e.Hz < e.MaxHz))
        {
            // Only the rate changes, and the display keeps its own width, height and depth. For
            // example, 1920x1080 at 32 bits and 60 Hz with a maximum of 144 is set to 1920x1080 at
            // 32 bits and 144 Hz.
            _displays.SetRefresh(entry.DeviceName, entry.Width, entry.Height, entry.BitsPerPixel, entry.MaxHz);
        }
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        // Restore what is still there: a display unplugged since the snapshot
        // cannot re-apply its rate (nor change it by accident).
        var current = ((DisplayState)Read()).Entries.ToDictionary(d => d.DeviceName, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in ((DisplayState)snapshot).Entries)
        {
            // A display is written only when its live rate differs from the snapshot. A snapshot
            // of 60 Hz with a display now at 60 Hz makes no call.
            if (current.TryGetValue(entry.DeviceName, out var here) && here.Hz != entry.Hz)
            {
                _displays.SetRefresh(entry.DeviceName, entry.Width, entry.Height, entry.BitsPerPixel, entry.Hz);
            }
        }
        return Read();
    }

    public string Describe(PrimitiveState state) => string.Join(", ",
        ((DisplayState)state).Entries.Select(e => $"{e.DeviceName} {e.Width}x{e.Height} {e.Hz} Hz"));

    public string DescribeDesired() => "max Hz";

    /// <summary>
    /// Uppercasing the name makes the comparison case-insensitive, in line with the
    /// OrdinalIgnoreCase lookups used elsewhere in this class.
    /// </summary>
    private static IEnumerable<(string Device, uint Hz)> Key(DisplayState state) =>
        state.Entries.Select(e => (e.DeviceName.ToUpperInvariant(), e.Hz));
}
