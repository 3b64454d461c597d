/*
 * Undoes applied tweaks recorded in the journal by first building a plan and then carrying it out
 * under the engine lock. Planning takes the active instances from the journal state and keeps
 * those the selection matches. It adds any instance whose owned actions target a power plan that a
 * selected instance created. For each owned action it reads the live state and predicts what a
 * revert would do. Execute rebuilds the plan under the lock and writes one journal batch that
 * brackets per-tweak RevertBegin, Reverted or RevertFailed, and final entries, checking each
 * action in the same order the prediction used.
 */
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

public sealed class RevertService
{
    /// <summary>
    /// Detail values that start with this carry the guided-revert URI right after it, and
    /// RevertInstance maps them to ActionOutcome.Guided.
    /// </summary>
    public const string GuidedPrefix = "guided:"; // in ActionReport.Detail
    private readonly EngineContext _context;

    public RevertService(EngineContext context) => _context = context;

    /// <summary>
    /// Public preview that uses an unlocked read of the journal, so the result may differ from what
    /// Execute later does.
    /// </summary>
    public RevertPlan Plan(RevertSelection selection)
    {
        var journal = _context.ReadJournal();
        JournalState state = journal.Item2;
        return Plan(selection, state);
    }

    public RevertReport Execute(
        RevertSelection selection,
        DriftPolicy policy,
        Func<DriftQuestion, bool>? askRestore = null,
        IProgress<TweakReport>? progress = null)
    {
        // The Ask policy calls askRestore for every drifted action, so it is rejected up front
        // rather than failing on the first drift.
        if (policy == DriftPolicy.Ask && askRestore is null)
            throw new ArgumentException("A callback is required with DriftPolicy.Ask.", nameof(askRestore));

        var journalSnapshot = _context.ReadJournal().Item2;
        // Writability is checked against a plan from an unlocked snapshot, before the lock is
        // taken.
        _context.EnsureCanWrite(Plan(selection, journalSnapshot).Items.Select(i => i.Definition.Id));

        using var _lock = _context.Lock.Acquire(_context.LockTimeout);
        // Recovery runs while the lock is held, and only then is the journal re-read and the plan
        // rebuilt, so the work does not rely on the earlier unlocked snapshot.
        var recovery = new RecoveryService(_context).RecoverLocked();
        var journal = _context.ReadJournal().Item2;
        RevertPlan plan = Plan(selection, journal);
        Journal writer = _context.Journal;
        var batch = EngineContext.NewId('r');
        // Every entry this run writes shares this batch id, and the BatchBegin/BatchEnd pair
        // brackets them.
        writer.Append(new JournalEntry { Batch = batch, Phase = JournalPhase.BatchBegin, Detail = "revert; app " + _context.AppVersion });
        var reports = new List<TweakReport>();
        foreach (RevertItem item in plan.Items)
        {
            // A failed tweak does not stop the loop: later tweaks are still reverted, and progress
            // is reported once per tweak.
            TweakReport report = RevertInstance(batch, item, policy, askRestore);
            reports.Add(report);
            progress?.Report(report);
        }
        writer.Append(new JournalEntry { Batch = batch, Phase = JournalPhase.BatchEnd });
        return new RevertReport(batch, recovery, reports);
    }

    private RevertPlan Plan(RevertSelection selection, JournalState state)
    {
        var active = state.Active.ToList();
        // An instance is chosen either by the selection rules or, when Session is set, because its
        // batch is in the current session.
        var selected = active.Where(instance => Selected(instance, selection) ||
            (selection.Session && state.SessionBatches.Contains(instance.Batch))).ToList();
        // Z63: cascade to tweaks that changed settings inside power plans
        // created by the selected tweaks (discovered through pwr: targets).
        foreach (TweakInstance instance in selected.ToList())
        {
            foreach (Guid scheme in CreatedPlans(instance))
            {
                var prefix = $"pwr:{scheme:D}/";
                foreach (TweakInstance other in active.Where(other => !selected.Contains(other)
                    && other.Actions.Any(a => a.OwnsChange
                        && a.Target?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)))
                    selected.Add(other);
            }
        }
        var items = new List<RevertItem>();
        // Newest first by commit sequence, falling back to the first sequence: instances at 9 and
        // 5 are reverted 9 then 5, so later changes are undone before the earlier ones beneath
        // them.
        foreach (TweakInstance instance in selected.OrderByDescending(i => i.CommitSeq ?? i.FirstSeq))
        {
            TweakDefinition definition = _context.Catalog.Find(instance.TweakId)
                ?? throw new JournalIntegrityException($"Applied tweak '{instance.TweakId}' is not in the catalog: refusing to revert from the journal alone.");
            var actions = new List<RevertActionPlan>();
            // Only actions that own their change are reverted, highest index first, which reverses
            // the apply order.
            foreach (ActionRecord record in instance.Actions.Where(a => a.OwnsChange).OrderByDescending(a => a.Index))
            {
                // A record must map to an existing catalog action and have a target, because
                // Rebind needs both.
                if (record.Index >= definition.Actions.Count || record.Target is null)
                    throw new JournalIntegrityException($"Journal action {record.Index} of '{instance.TweakId}' does not exist in the catalog.");
                IActionPrimitive primitive = _context.Primitives.Rebind(definition.Actions[record.Index], record.Target, record.Snapshot);
                PrimitiveState applied = record.Applied;
                PrimitiveState current;
                // A failed read does not stop the whole plan. The action is marked Unreadable and
                // shows "?" for its current state.
                try { current = primitive.Read(); }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    actions.Add(new RevertActionPlan(record.Index, primitive.Target,
                        primitive.Describe(record.Snapshot), applied is null ? "?" : primitive.Describe(applied), "?",
                        RevertPrediction.Unreadable));
                    continue;
                }
                RevertPrediction prediction;
                // These checks must stay in the same order as in RevertAction. A missing applied
                // state can never match, so it ends in Drift.
                if (primitive.IsTargetGone(current))
                    prediction = RevertPrediction.TargetGone;
                else if (primitive.Matches(current, record.Snapshot))
                    prediction = RevertPrediction.AlreadyOriginal;
                else if (primitive.GuidedRevertUri(record.Snapshot) is not null)
                    prediction = RevertPrediction.Guided;
                else if (applied is not null && primitive.Matches(current, applied))
                    prediction = RevertPrediction.WillRestore;
                else
                    prediction = RevertPrediction.Drift;
                actions.Add(new RevertActionPlan(record.Index, primitive.Target,
                    primitive.Describe(record.Snapshot), applied is null ? "?" : primitive.Describe(applied),
                    primitive.Describe(current), prediction));
            }
            items.Add(new RevertItem(instance, definition, actions));
        }
        return new RevertPlan(items);
    }

    /// <summary>
    /// Writes RevertBegin, then one Reverted or RevertFailed entry per action, then RevertCommitted
    /// only if no action failed, otherwise a closing RevertFailed.
    /// </summary>
    private TweakReport RevertInstance(string batch, RevertItem item, DriftPolicy policy, Func<DriftQuestion, bool>? askRestore)
    {
        Journal writer = _context.Journal;
        TweakInstance instance = item.Instance;
        writer.Append(new JournalEntry { Batch = batch, Ref = instance.Batch, Tweak = instance.TweakId, Phase = JournalPhase.RevertBegin });
        var reports = new List<ActionReport>();
        var success = true;
        foreach (RevertActionPlan plannedAction in item.Actions)
        {
            // The planned index came from this same instance's records, so First finds a match.
            ActionRecord record = instance.Actions.First(a => a.Index == plannedAction.Index);
            IActionPrimitive primitive = _context.Primitives.Rebind(item.Definition.Actions[record.Index], record.Target, record.Snapshot);
            ActionRevertResult result = RevertAction(instance.TweakId, primitive, record, policy, askRestore);
            if (result.Error is not null)
            {
                success = false;
                writer.Append(new JournalEntry { Batch = batch, Ref = instance.Batch, Tweak = instance.TweakId,
                    Action = record.Index, Phase = JournalPhase.RevertFailed, Target = primitive.Target, Detail = result.Error });
                reports.Add(new ActionReport(record.Index, primitive.Target, result.Before ?? "?", null, ActionOutcome.RevertFailed, result.Error));
            }
            else
            {
                writer.Append(new JournalEntry { Batch = batch, Ref = instance.Batch, Tweak = instance.TweakId,
                    Action = record.Index, Phase = JournalPhase.Reverted, Target = primitive.Target, State = result.After, Detail = result.Detail });
                // The "target-gone" and "already-original" codes fall to Unchanged.
                ActionOutcome outcome = result.Detail switch
                {
                    "restored" or "drift-restored" => ActionOutcome.Reverted,
                    "drift-kept" => ActionOutcome.Kept,
                    var detail when detail is not null && detail.StartsWith(GuidedPrefix, StringComparison.Ordinal) => ActionOutcome.Guided,
                    _ => ActionOutcome.Unchanged
                };
                reports.Add(new ActionReport(record.Index, primitive.Target, result.Before, primitive.Describe(result.After), outcome, result.Detail));
            }
        }
        writer.Append(new JournalEntry { Batch = batch, Ref = instance.Batch, Tweak = instance.TweakId,
            Phase = success ? JournalPhase.RevertCommitted : JournalPhase.RevertFailed });
        return new TweakReport(instance.TweakId, success ? TweakOutcome.Reverted : TweakOutcome.Failed,
            item.Definition.Activation, reports, null);
    }

    /// <summary>
    /// Returns either an Error or a Detail code. Before stays null if the first read throws, and
    /// the caller then reports "?".
    /// </summary>
    private static ActionRevertResult RevertAction(string tweakId, IActionPrimitive primitive,
        ActionRecord record, DriftPolicy policy, Func<DriftQuestion, bool>? askRestore)
    {
        string? before = null;
        try
        {
            PrimitiveState current = primitive.Read();
            before = primitive.Describe(current);
            if (primitive.IsTargetGone(current))
                return new ActionRevertResult(before, current, "target-gone", null);
            if (primitive.Matches(current, record.Snapshot))
                return new ActionRevertResult(before, current, "already-original", null);
            if (primitive.GuidedRevertUri(record.Snapshot) is { } uri)
                return new ActionRevertResult(before, current, GuidedPrefix + uri, null);
            var applied = record.Applied;
            // Drift means the live state no longer equals what the tweak applied, and that
            // includes having no applied state at all.
            var drift = applied is null || !primitive.Matches(current, applied);
            // Under Keep, or under Ask when the callback answers false, a drifted value is left as
            // it is. Under any other policy it is overwritten.
            if (drift && (policy == DriftPolicy.Keep
                || (policy == DriftPolicy.Ask && askRestore!(new DriftQuestion(
                    tweakId, primitive.Target, primitive.Describe(record.Snapshot),
                    applied is null ? "?" : primitive.Describe(applied), before!)) is false)))
                return new ActionRevertResult(before, current, "drift-kept", null);
            PrimitiveState after = primitive.Restore(record.Snapshot, record.Applied);
            // The restore is verified by reading back the result, and a mismatch is reported as an
            // error even though no exception was thrown.
            if (!primitive.Matches(after, record.Snapshot))
                return new ActionRevertResult(before, after, null,
                    $"Restore not verified: read back {primitive.Describe(after)}, expected {primitive.Describe(record.Snapshot)}.");
            return new ActionRevertResult(before, after, drift ? "drift-restored" : "restored", null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return new ActionRevertResult(before, null, null, e.Message);
        }
    }

    private bool Selected(TweakInstance instance, RevertSelection selection)
    {
        if (selection.All)
            return true;
        // Tweak ids are compared case-sensitively.
        if (selection.Ids.Contains(instance.TweakId, StringComparer.Ordinal))
            return true;
        // The category match needs the tweak to be in the catalog. An unknown id is not selected
        // this way.
        return selection.Category is { } category &&
            _context.Catalog.Find(instance.TweakId)?.Category == category;
    }

    // Z63: the power plans a tweak's instance created (ownership claim).
    private static IEnumerable<Guid> CreatedPlans(TweakInstance instance) =>
        instance.Actions.Where(a => a.OwnsChange).Select(a => a.Applied)
            .OfType<PowerSchemeState>().Select(s => s.Created).OfType<Guid>();

    /// <summary>
    /// A non-null Error means the revert failed. Otherwise Detail holds a code such as "restored"
    /// or a guided-prefixed URI.
    /// </summary>
    private sealed record ActionRevertResult(string? Before, PrimitiveState? After, string? Detail, string? Error);
}
