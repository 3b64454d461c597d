/*
 * Reads the journal to find which startup entries the startup-items tweak disabled, decides which
 * startup rows may be toggled, and formats a chosen set of entries into that tweak's items
 * parameter text.
 */
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>
/// Reads back which startup entries the bg.startup.items tweak turned off, and decides
/// which startup rows can be switched.
/// </summary>
public static class StartupManager
{
    public const string TweakId = "bg.startup.items";
    public const string ItemsParameter = "items";

    /// <summary>What Galroza itself turned off: scope and name per entry.</summary>
    public static IReadOnlyList<(StartupLocation Scope, string Name)> DisabledByGalroza(JournalState state)
    {
        // Only the last active instance of the tweak counts, and with none the result is empty.
        // Distinct drops scope and name pairs that repeat across actions.
        var last = state.Active.LastOrDefault(i => i.TweakId == TweakId);
        return last is null
            ? Array.Empty<(StartupLocation Scope, string Name)>()
            : last.Actions.Select(a => a.Applied).OfType<StartupState>()
                .SelectMany(s => s.Entries)
                .Select(e => (e.Location, e.Name)).Distinct().ToList();
    }

    /// <summary>
    /// A switchable row: not protected and in a location the tool can toggle.
    /// </summary>
    public static bool CanSwitch(StartupItemInfo item) =>
        !item.Protected
        && item.Location is StartupLocation.UserRun or StartupLocation.MachineRun or StartupLocation.MachineRun32
            or StartupLocation.UserStartupFolder or StartupLocation.CommonStartupFolder
        && !StartupItemsPrimitive.IsProtected(item.Name);

    /// <summary>
    /// Each entry becomes the enum name of its scope, a pipe and its name, with entries separated
    /// by newlines: for example, Run and Foo give "Run|Foo".
    /// </summary>
    public static string Parameter(IEnumerable<(StartupLocation Scope, string Name)> items) =>
        string.Join('\n', items.Select(i => $"{i.Scope}|{i.Name}"));
}
