using System.Text.Json;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>
/// Exact pre-apply snapshot — one entry per catalog action, in catalog order, with no re-dedup
/// (DATA_CONTRACTS §8). Each entry reads the action once, fault-isolated: an action whose
/// primitive can't be constructed or read gets an error entry instead of the snapshot dying.
/// </summary>
public sealed record Baseline(
    string Schema,
    string Build,
    string App,
    DateTimeOffset CapturedAt,
    IReadOnlyList<BaselineEntry> Entries);

public static class BaselineService
{
    public const string Schema = "evrafen.baseline/1";

    // Two-space indent.
    private static readonly JsonSerializerOptions Json = new(JournalJson.Options) { WriteIndented = true };

    public static Baseline Capture(EngineContext context)
    {
        // One entry per action, so a tweak with three actions yields indexes 0, 1, 2 under the
        // same tweak id, and entry order follows catalog order.
        var entries = new List<BaselineEntry>();
        foreach (var tweak in context.Catalog.All)
            for (var i = 0; i < tweak.Actions.Count; i++)
                entries.Add(Read(context, tweak.Id, i, tweak.Actions[i]));

        return new Baseline(
            Schema,
            context.Os.BuildLabel,
            context.AppVersion,
            context.Clock.UtcNow,
            entries);
    }

    public static string Serialize(Baseline baseline) => JsonSerializer.Serialize(baseline, Json);

    /// <exception cref="JsonException">Malformed JSON or a wrong shape.</exception>
    public static Baseline Parse(string json) => JsonSerializer.Deserialize<Baseline>(json, Json)!;

    private static BaselineEntry Read(EngineContext context, string tweakId, int index, ActionDefinition action)
    {
        IActionPrimitive primitive;
        try
        {
            // Construction failures are caught separately so an action whose primitive can't be
            // built still gets an entry, with no target.
            primitive = context.Primitives.Create(action, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new BaselineEntry(tweakId, index, Target: null, State: null, Description: null,
                Planner.ReadFailure(exception).ToString());
        }

        // An unavailable primitive is reported with its reason and is never read.
        if (primitive.Unavailable is { } reason)
            return new BaselineEntry(tweakId, index, primitive.Target, State: null, Description: null,
                reason.ToString());

        try
        {
            // Read once: the same state value feeds both the stored state and its description, so
            // the two can't disagree.
            var state = primitive.Read();
            return new BaselineEntry(tweakId, index, primitive.Target, state, primitive.Describe(state), null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new BaselineEntry(tweakId, index, primitive.Target, State: null, Description: null,
                Planner.ReadFailure(exception).ToString());
        }
    }
}
