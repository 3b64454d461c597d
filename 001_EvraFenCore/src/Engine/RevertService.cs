/*
 * Plans and performs the undo of applied tweaks, using the journal's active instances. Plan picks
 * instances from the selection and adds any instance that wrote under a power scheme created by a
 * picked one. Then, for each owned action, it rebinds the catalog action to the recorded target
 * and snapshot, reads the live state and predicts the outcome. Execute plans once without the lock
 * to check write permission. It then takes the lock, runs recovery, replans from a fresh journal
 * read and reverts item by item inside a new journal batch. RevertAction decides, in the same
 * order of checks the plan uses, whether to skip, guide, keep drift or restore and verify.
 */
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>
/// Reverts. The journal - not the current catalog - is the source of the previously
/// observed state: a revert must never need the bundled version that introduced the tweak.
/// </summary>
public sealed class RevertService
{
    /// <summary>
    /// RevertInstance maps any result detail that starts with this prefix to ActionOutcome.Guided,
    /// and the text after the prefix is the guided revert URI.
    /// </summary>
    public const string GuidedPrefix = "guided:";

    private readonly EngineContext _context;

    public RevertService(EngineContext context)
    {
        _context = context;
    }

    public RevertPlan Plan(RevertSelection selection)
    {
        var (_, state) = _context.ReadJournal();
        return Plan(selection, state);
    }

    private RevertPlan Plan(RevertSelection selection, JournalState state)
    {
        var active = state.Active.ToList();
        // An active instance is picked when Selected accepts it, or when the selection asks for
        // the session and the instance's batch is one of the session batches.
        var selected = active.Where(instance => Selected(instance, selection)
                || (selection.Session && state.SessionBatches.Contains(instance.Batch)))
            .ToList();

        // Reverting a tweak that created a power scheme must also revert the other tweaks
        // that wrote into that scheme, or deleting the created scheme strands their records.
        foreach (var instance in selected.ToList())
        {
            // The outer loop walks a copy of the list, so instances can be added here without
            // breaking the enumeration. Instances added this way are not themselves searched for
            // created schemes.
            foreach (var created in CreatedPlans(instance))
            {
                // Targets under a created scheme start with "pwr:" followed by the GUID in
                // hyphenated D format and a slash, compared ignoring case. The Contains check
                // keeps an instance from being added twice.
                var prefix = $"pwr:{created:D}/";
                foreach (var other in active.Where(other =>
                             !selected.Contains(other) && other.Actions.Any(a =>
                                 a.OwnsChange && (a.Target?.StartsWith(prefix,
                                     StringComparison.OrdinalIgnoreCase) ?? false))))
                    selected.Add(other);
            }
        }

        var items = new List<RevertItem>();
        // Newest instance first, ordered by commit sequence, or by first sequence when the
        // instance has no commit.
        foreach (var instance in selected.OrderByDescending(i => i.CommitSeq ?? i.FirstSeq))
        {
            // Rebinding to a tweak that is no longer in the catalog would mean trusting an
            // offline copy: refuse instead.
            var definition = _context.Catalog.Find(instance.TweakId)
                ?? throw new JournalIntegrityException(
                    $"Applied tweak '{instance.TweakId}' is not in the catalog: refusing to revert from the journal alone.");

            var actions = new List<RevertActionPlan>();
            // Only owned actions are undone, highest index first, so later changes are unwound
            // before earlier ones. RevertInstance walks item.Actions in this same order.
            foreach (var record in instance.Actions.Where(a => a.OwnsChange).OrderByDescending(a => a.Index))
            {
                // An index past the catalog's action count, or a record without a target, cannot
                // be rebound, so planning stops for the whole selection.
                if (record.Index >= definition.Actions.Count || record.Target is null)
                    throw new JournalIntegrityException(
                        $"Journal action {record.Index} of '{instance.TweakId}' does not exist in the catalog.");

                // Binding to the recorded target and snapshot makes the primitive act on what was
                // actually changed, not on what the catalog would resolve today.
                var primitive = _context.Primitives.Rebind(definition.Actions[record.Index],
                    record.Target, record.Snapshot);

                var applied = record.Applied;
                PrimitiveState actual;
                try
                {
                    // A failed read does not stop planning: the action is listed as Unreadable,
                    // with "?" for the live state.
                    actual = primitive.Read();
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    actions.Add(new RevertActionPlan(record.Index, primitive.Target,
                        primitive.Describe(record.Snapshot), applied is null ? "?" : primitive.Describe(applied), "?",
                        RevertPrediction.Unreadable));
                    continue;
                }

                RevertPrediction prediction;
                // Order matters: a match with the snapshot wins over guided, and guided wins over
                // a match with the applied state. Example: snapshot 0, applied 1. Live 1 gives
                // WillRestore, live 0 gives AlreadyOriginal, live 2 gives Drift.
                if (primitive.IsTargetGone(actual))
                    prediction = RevertPrediction.TargetGone;
                else if (primitive.Matches(actual, record.Snapshot))
                    prediction = RevertPrediction.AlreadyOriginal;
                else if (primitive.GuidedRevertUri(record.Snapshot) is not null)
                    prediction = RevertPrediction.Guided;
                else if (applied is not null && primitive.Matches(actual, applied))
                    prediction = RevertPrediction.WillRestore;
                else
                    prediction = RevertPrediction.Drift;

                actions.Add(new RevertActionPlan(record.Index, primitive.Target,
                    primitive.Describe(record.Snapshot), applied is null ? "?" : primitive.Describe(applied),
                    primitive.Describe(actual), prediction));
            }

            items.Add(new RevertItem(instance, definition, actions));
        }

        return new RevertPlan(items);
    }

    /// <summary>Replans under the lock and executes that plan; instances newest first.</summary>
    public RevertReport Execute(RevertSelection selection, DriftPolicy policy,
        Func<DriftQuestion, bool>? askRestore = null, IProgress<TweakReport>? progress = null)
    {
        // RevertAction calls the callback with a null-forgiving operator under Ask, so it is
        // checked here up front.
        if (policy == DriftPolicy.Ask && askRestore is null)
            throw new ArgumentException("A callback is required with DriftPolicy.Ask.", nameof(askRestore));

        // This first plan serves only to check that the involved tweaks may be written; its
        // predictions are discarded.
        var plannedItems = Plan(selection, _context.ReadJournal().Item2);
        _context.EnsureCanWrite(plannedItems.Items.Select(i => i.Definition.Id));

        // The lock is held until the method returns, covering recovery, replanning and every
        // journal write of the batch.
        using var _ = _context.Lock.Acquire(_context.LockTimeout);
        // Recovery runs before the journal is read again, so the replan reads the journal after
        // recovery has run.
        var recovery = new RecoveryService(_context).RecoverLocked();

        // Always replan under the lock and execute the replanned facts.
        var (_, state) = _context.ReadJournal();
        var plan = Plan(selection, state);

        var journal = _context.Journal;
        var batch = EngineContext.NewId('r');
        journal.Append(new JournalEntry
        {
            Batch = batch,
            Phase = JournalPhase.BatchBegin,
            Detail = $"revert; app {_context.AppVersion}",
        });

        var reports = new List<TweakReport>();
        // Items are reverted in plan order, newest instance first, and progress is reported after
        // each one. A failed action inside an item does not stop the following items.
        foreach (var item in plan.Items)
        {
            var report = RevertInstance(batch, item, policy, askRestore);
            reports.Add(report);
            progress?.Report(report);
        }

        journal.Append(new JournalEntry { Batch = batch, Phase = JournalPhase.BatchEnd });
        return new RevertReport(batch, recovery, reports);
    }

    private TweakReport RevertInstance(string batch, RevertItem item, DriftPolicy policy,
        Func<DriftQuestion, bool>? askRestore)
    {
        var journal = _context.Journal;
        var instance = item.Instance;
        // Ref points at the instance's original batch, which links each revert entry to the apply
        // batch it undoes.
        journal.Append(new JournalEntry
        {
            Batch = batch,
            Ref = instance.Batch,
            Tweak = instance.TweakId,
            Phase = JournalPhase.RevertBegin,
        });

        var actions = new List<ActionReport>();
        var allOk = true;

        // Newest action first (crossing rule).
        foreach (var plannedAction in item.Actions)
        {
            // The planned actions came from this instance's owned records, so a record with the
            // same index exists.
            var record = instance.Actions.First(a => a.Index == plannedAction.Index);
            var definitionAction = item.Definition.Actions[record.Index];
            var primitive = _context.Primitives.Rebind(definitionAction, record.Target, record.Snapshot);
            var result = RevertAction(instance.TweakId, primitive, record, policy, askRestore);

            // A failed action marks the whole instance as not reverted, but the remaining actions
            // are still attempted.
            if (result.Error is not null)
            {
                allOk = false;
                journal.Append(new JournalEntry
                {
                    Batch = batch,
                    Ref = instance.Batch,
                    Tweak = instance.TweakId,
                    Action = record.Index,
                    Phase = JournalPhase.RevertFailed,
                    Target = primitive.Target,
                    Detail = result.Error,
                });
                actions.Add(new ActionReport(record.Index, primitive.Target, result.Before ?? "?", null,
                    ActionOutcome.RevertFailed, result.Error));
                continue;
            }

            journal.Append(new JournalEntry
            {
                Batch = batch,
                Ref = instance.Batch,
                Tweak = instance.TweakId,
                Action = record.Index,
                Phase = JournalPhase.Reverted,
                Target = primitive.Target,
                State = result.After,
                Detail = result.Detail,
            });

            // "target-gone" and "already-original" fall through to Unchanged. Guided details are
            // matched by prefix because they carry the URI.
            var outcome = result.Detail switch
            {
                "restored" or "drift-restored" => ActionOutcome.Reverted,
                "drift-kept" => ActionOutcome.Kept,
                not null when result.Detail.StartsWith(GuidedPrefix, StringComparison.Ordinal) => ActionOutcome.Guided,
                _ => ActionOutcome.Unchanged,
            };
            actions.Add(new ActionReport(record.Index, primitive.Target, result.Before,
                primitive.Describe(result.After), outcome, result.Detail));
        }

        // Reverted only when every action succeeded; otherwise RevertFailed records that the
        // instance is still partly applied.
        journal.Append(new JournalEntry
        {
            Batch = batch,
            Ref = instance.Batch,
            Tweak = instance.TweakId,
            Phase = allOk ? JournalPhase.Reverted : JournalPhase.RevertFailed,
        });

        return new TweakReport(instance.TweakId, allOk ? TweakOutcome.Reverted : TweakOutcome.RevertFailed,
            item.Definition.Activation, actions);
    }

    /// <summary>
    /// Before describes the live state before the revert, After is the read-back state, Detail is a
    /// result code on success, and Error is set only on failure.
    /// </summary>
    private sealed record ActionRevertResult(string? Before, PrimitiveState? After, string? Detail, string? Error);

    private static ActionRevertResult RevertAction(string tweakId, IActionPrimitive primitive,
        ActionRecord record, DriftPolicy policy, Func<DriftQuestion, bool>? askRestore)
    {
        // Declared outside the try, so an error after the read still reports the prior state. It
        // stays null if Read itself throws, and the caller shows that as "?".
        string? before = null;
        try
        {
            var actual = primitive.Read();
            before = primitive.Describe(actual);

            if (primitive.IsTargetGone(actual))
                return new ActionRevertResult(before, actual, "target-gone", null);

            if (primitive.Matches(actual, record.Snapshot))
                return new ActionRevertResult(before, actual, "already-original", null);

            // A guided action is never restored automatically: the user is handed the place
            // where it can be undone.
            var guided = primitive.GuidedRevertUri(record.Snapshot);
            if (guided is not null)
                return new ActionRevertResult(before, actual, GuidedPrefix + guided, null);

            // Drift means no applied state was recorded, or the live state differs from it. Only
            // Restore, or Ask with a yes from the callback, restores a drifted value;
            // every other policy keeps it.
            var diverged = record.Applied is null || !primitive.Matches(actual, record.Applied);
            if (diverged && policy != DriftPolicy.Restore && policy != DriftPolicy.Ask)
                return new ActionRevertResult(before, actual, "drift-kept", null);

            if (diverged && policy == DriftPolicy.Ask
                && !askRestore!(new DriftQuestion(tweakId, primitive.Target,
                    primitive.Describe(record.Snapshot), record.Applied is null ? "?" : primitive.Describe(record.Applied),
                    before)))
                return new ActionRevertResult(before, actual, "drift-kept", null);

            // The returned state is checked against the snapshot, and a mismatch is reported as an
            // error result rather than thrown.
            var restored = primitive.Restore(record.Snapshot, record.Applied);
            if (!primitive.Matches(restored, record.Snapshot))
                return new ActionRevertResult(before, restored, null,
                    $"Restore not verified: read back {primitive.Describe(restored)}, expected " +
                    $"{primitive.Describe(record.Snapshot)}.");

            var detail = diverged ? "drift-restored" : "restored";
            return new ActionRevertResult(before, restored, detail, null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException becomes an error result carrying its
            // message, which RevertInstance journals as RevertFailed.
            return new ActionRevertResult(before, null, null, e.Message);
        }
    }

    private bool Selected(TweakInstance instance, RevertSelection selection)
    {
        // Checks run in order: All, then exact ordinal id, then category through the catalog. With
        // a category selection, an instance missing from the catalog is not picked.
        if (selection.All)
            return true;
        if (selection.Ids.Contains(instance.TweakId, StringComparer.Ordinal))
            return true;
        if (selection.Category is { } category)
            return _context.Catalog.Find(instance.TweakId)?.Category == category;
        return false;
    }

    /// <summary>The perf plans a tweak had the tool make (created power schemes).</summary>
    private static IEnumerable<Guid> CreatedPlans(TweakInstance instance) =>
        instance.Actions.Where(a => a.OwnsChange).Select(a => a.Applied)
            .OfType<PowerSchemeState>()
            .Select(s => s.Created)
            .OfType<Guid>();
}
