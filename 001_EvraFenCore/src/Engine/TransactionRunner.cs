/*
 * Applies a batch of tweaks under a lock, journaling each step before and after it touches the
 * system. Execute checks write access, takes the lock, runs recovery, may ask for a restore point,
 * writes BatchBegin, runs ExecuteTweak for each planned tweak and closes with BatchEnd.
 * ExecuteTweak walks a tweak's actions in order: build the primitive, check the guardrail, read a
 * snapshot, apply, read back and optionally confirm. On any failure, Fail undoes the collected
 * actions newest first through TryRestore and compares each read-back with its snapshot. A
 * Snapshot entry is appended before any Apply call.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Engine;

/// <summary>
/// The WAL cycle. For every action: guardrail → snapshot (saved before change) →
/// change → read-back verification. Successful tweaks commit; actions of a failed tweak are
/// restored in LIFO order with their own read-back verification.
/// </summary>
public sealed class TransactionRunner
{
    /// <summary>
    /// Only passed along inside each ConfirmationRequest; enforcing it is left to the confirmation
    /// service.
    /// </summary>
    public static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromSeconds(15);

    /// <summary>A restore point only counts while fresh.</summary>
    public static readonly TimeSpan RestorePointMaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Becomes the error message of the failed action and tweak report when confirmation is
    /// refused, missing or throws.
    /// </summary>
    public const string NotConfirmed = "not-confirmed";

    private readonly EngineContext _context;

    public TransactionRunner(EngineContext context)
    {
        _context = context;
    }

    /// <summary>Runs a batch; progress gets one event per settled tweak, in flow order.</summary>
    public BatchReport Execute(BatchPlan plan, IProgress<TweakReport>? progress = null)
    {
        // Checked against the id of every planned tweak before the lock, recovery or journal is
        // touched.
        _context.EnsureCanWrite(plan.ToApply.Select(t => t.Definition.Id));
        // The discard keeps the lock held until Execute returns, covering recovery, the restore
        // point and every tweak.
        using var _ = _context.Lock.Acquire(_context.LockTimeout);

        // Recovery runs under the same lock before the new batch id is journaled, and its result
        // travels in the returned report.
        var recovery = new RecoveryService(_context).RecoverLocked();
        var batch = EngineContext.NewId('b');
        // Only a non-session plan with at least one tweak asks for a restore point; an empty plan
        // or a session gets null, so RequiresRestorePoint has no effect there. A required but
        // stale point throws here, before BatchBegin is written.
        RestorePointStatus? restorePoint = plan.ToApply.Any() && !plan.Session
            ? AskRestorePoint(batch, plan.RequiresRestorePoint)
            : null;

        var journal = _context.Journal;
        // Detail records mode and app, catalog and OS versions; the restore point's creation time
        // is appended in UTC only when a latest point was read back.
        journal.Append(new JournalEntry
        {
            Batch = batch,
            Phase = JournalPhase.BatchBegin,
            Detail = $"{(plan.Session ? "session" : "apply")}; app {_context.AppVersion}; catalog {_context.Catalog.Version}; os {_context.Os.BuildLabel}"
                + (restorePoint?.Latest is { } point ? $"; restore-point {point.CreatedAt.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}" : string.Empty)
        });

        var reports = new List<TweakReport>();
        // Tweaks run in plan order; a failed tweak is rolled back inside ExecuteTweak and
        // reported, and the loop goes on with the next one.
        foreach (var planned in plan.ToApply)
        {
            var report = ExecuteTweak(batch, planned.Definition, planned.Parameters);
            reports.Add(report);
            // Reported only after the tweak has settled, so each event carries its final outcome.
            progress?.Report(report);
        }

        // Reached only when the loop finishes; an exception escaping ExecuteTweak, such as
        // OutOfMemoryException, leaves the batch without this entry.
        journal.Append(new JournalEntry { Batch = batch, Phase = JournalPhase.BatchEnd });
        return new BatchReport(batch, recovery, reports) { RestorePoint = restorePoint };
    }

    /// <summary>
    /// Creates a restore point and reads back the latest one. <paramref name="required"/> makes
    /// a missing/stale point a hard stop — <see cref="RestorePointRequiredException"/> carries the
    /// status.
    /// </summary>
    private RestorePointStatus AskRestorePoint(string batch, bool required)
    {
        var services = _context.Services.RestorePoints;
        // The create outcome is stored but not used for freshness; freshness depends only on what
        // Latest returns.
        var outcome = services.Create("EVRAFEN " + batch, out var output);
        var query = services.Latest();
        // Uses the injected clock: a point 3 hours old counts as fresh, one 25 hours old does not,
        // and no point at all is not fresh either.
        var fresh = query.Latest is { } latest && _context.Clock.UtcNow - latest.CreatedAt <= RestorePointMaxAge;
        var status = new RestorePointStatus(outcome, query.Latest, fresh, output);
        if (required && !fresh) throw new RestorePointRequiredException(status);
        return status;
    }

    /// <summary>One applying tweak's whole WAL cycle → its report.</summary>
    private TweakReport ExecuteTweak(string batch, TweakDefinition tweak, IReadOnlyDictionary<string, string> parameters)
    {
        var journal = _context.Journal;
        var reports = new List<ActionReport>();
        // Holds only actions that passed read-back and confirmation, in apply order; these are
        // what Fail restores.
        var done = new List<Undoable>();

        // Guardrails abbrechen VOR jeder Snapshot-Zeile (Journal bleibt frei von Müll).
        for (var index = 0; index < tweak.Actions.Count; index++)
        {
            IActionPrimitive primitive;
            PrimitiveState before, after;
            // Failures while building, checking availability or guardrails, or taking the first
            // read pass no appliedNow, since nothing at this index changed; earlier actions in
            // done are still rolled back.
            try
            {
                primitive = _context.Primitives.Create(tweak.Actions[index], parameters);
                if (primitive.Unavailable is { } missing)
                {
                    throw new InvalidOperationException($"Action unavailable: {missing}");
                }
                var pre = GuardrailRules.Evaluate(primitive.GuardRequest);
                if (!pre.Allowed)
                {
                    throw new InvalidOperationException($"{pre.RuleId}: {pre.Message}");
                }

                before = primitive.Read();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return Fail(batch, tweak, index, null, exception, done, reports, null);
            }
            // An unusable target on an optional action is journaled as a Noop and reported as
            // Skipped with no Snapshot line; on a required action the tweak fails.
            if (!primitive.CanApply(before))
            {
                if (tweak.Actions[index].Optional)
                {
                    journal.Append(Entry(batch, tweak, index, JournalPhase.Noop, primitive.Target, before, "target-absent"));
                    reports.Add(new ActionReport(index, primitive.Target, primitive.Describe(before), null, ActionOutcome.Skipped));
                }
                else
                {
                    return Fail(batch, tweak, index, primitive.Target, new InvalidOperationException($"Target missing: {primitive.Target}"), done, reports, null);
                }
            }
            else
            {
                journal.Append(Entry(batch, tweak, index, JournalPhase.Snapshot, primitive.Target, before));
                // An action already in the desired state gets Snapshot then Noop and is not added
                // to done, so a later failure never restores it.
                if (primitive.IsSatisfied(before))
                {
                    journal.Append(Entry(batch, tweak, index, JournalPhase.Noop, primitive.Target, null));
                    reports.Add(new ActionReport(index, primitive.Target, primitive.Describe(before), primitive.Describe(before), ActionOutcome.AlreadyDesired));
                }
                else
                {
                    // Applyendes Primitive sofort in die Undo-Historie — wirft es, rollt Fail() es zurück.
                    try
                    {
                        after = primitive.Apply(before);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        // Apply threw, so there is no after state; the Undoable carries a null
                        // Applied and Fail still restores it from the snapshot.
                        return Fail(batch, tweak, index, primitive.Target, exception, done, reports, new Undoable(index, primitive, before, null));
                    }
                    journal.Append(Entry(batch, tweak, index, JournalPhase.Applied, primitive.Target, after));
                    // Read-back check on the state Apply returned; a mismatch rolls back this
                    // action along with the earlier ones.
                    if (!primitive.IsSatisfied(after))
                    {
                        var error = new InvalidOperationException($"Verification failed: read back {primitive.Describe(after)}, expected {primitive.DescribeDesired()}.");
                        return Fail(batch, tweak, index, primitive.Target, error, done, reports, new Undoable(index, primitive, before, after));
                    }

                    if (primitive.RequiresConfirmation && !Confirmed(tweak, primitive, before, after))
                    {
                        // Nicht bestätigt → als Fehlschlag terminieren, Undo dieses Primitivs in die Historie.
                        return Fail(batch, tweak, index, primitive.Target, new InvalidOperationException(NotConfirmed), done, reports, new Undoable(index, primitive, before, after));
                    }

                    // Verified is written only after both the read-back and any required
                    // confirmation have passed.
                    journal.Append(Entry(batch, tweak, index, JournalPhase.Verified, primitive.Target, null));

                    done.Add(new Undoable(index, primitive, before, after));
                    reports.Add(new ActionReport(index, primitive.Target, primitive.Describe(before), primitive.Describe(after), ActionOutcome.Applied));
                }
            }
        }

        // Commits as "noop" with AlreadyOptimal when every action was already desired or skipped;
        // a tweak with no actions also lands here, since All over an empty list is true.
        if (done.Count == 0 && reports.All(r => r.Outcome is ActionOutcome.AlreadyDesired or ActionOutcome.Skipped))
        {
            journal.Append(new JournalEntry { Batch = batch, Tweak = tweak.Id, Phase = JournalPhase.Committed, Detail = "noop" });
            return new TweakReport(tweak.Id, TweakOutcome.AlreadyOptimal, tweak.Activation, reports);
        }

        // Logoff or Reboot activation marks the commit "pending"; the report carries the
        // activation so callers can tell.
        var pending = tweak.Activation is Activation.Logoff or Activation.Reboot;
        journal.Append(new JournalEntry { Batch = batch, Tweak = tweak.Id, Phase = JournalPhase.Committed, Detail = pending ? "pending" : null });
        return new TweakReport(tweak.Id, TweakOutcome.Committed, tweak.Activation, reports);
    }

    /// <summary>Der Bestätigungsdialog. Kein Service/geworfen → nicht bestätigt.</summary>
    private bool Confirmed(TweakDefinition tweak, IActionPrimitive primitive, PrimitiveState before, PrimitiveState applied)
    {
        var confirmation = _context.Confirmation;
        // With no confirmation service, a primitive that requires confirmation always counts as
        // refused and is rolled back.
        if (confirmation is null) return false;
        try
        {
            return confirmation.Confirm(new ConfirmationRequest(
                tweak.Id, primitive.Target, primitive.Describe(before), primitive.Describe(applied), ConfirmationTimeout));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Journals the failure, adds a placeholder report ("?" for unknown target and state), then
    /// restores every applied action and reports the tweak as RolledBack or RollbackFailed.
    /// </summary>
    private TweakReport Fail(string batch, TweakDefinition tweak, int index, string? target, Exception error, List<Undoable> done, List<ActionReport> reports, Undoable? appliedNow)
    {
        var journal = _context.Journal;
        journal.Append(new JournalEntry { Batch = batch, Tweak = tweak.Id, Action = index, Phase = JournalPhase.Failed, Target = target, Detail = error.Message });
        reports.Add(new ActionReport(index, target ?? "?", "?", null, ActionOutcome.Failed, error.Message));

        // Restore in reverse, each with own read-back verification (journal notes every step).
        var undo = new List<Undoable>(done);
        if (appliedNow is not null) undo.Add(appliedNow); // the failing step may have mutated — roll it back too.
        var allBackToSnapshot = true;
        // Newest first: with actions 0 and 1 done and action 2 failing, the restore order is 2, 1,
        // 0.
        for (var index2 = undo.Count - 1; index2 >= 0; index2--)
        {
            var (i, primitive, snapshot, _) = undo[index2];
            var (restored, trouble) = TryRestore(primitive, snapshot, undo[index2].Applied);
            // A null restored state from TryRestore counts as a failed rollback without calling
            // Matches.
            var matches = restored is not null && primitive.Matches(restored, snapshot);
            // One mismatch makes the whole tweak RollbackFailed, but the remaining actions are
            // still restored.
            allBackToSnapshot &= matches;
            journal.Append(Entry(batch, tweak, i, matches ? JournalPhase.RolledBack : JournalPhase.RollbackFailed, primitive.Target, restored, trouble));
            reports.Add(new ActionReport(i, primitive.Target, primitive.Describe(snapshot), restored is null ? null : primitive.Describe(restored), matches ? ActionOutcome.RolledBack : ActionOutcome.RollbackFailed, trouble));
        }

        // The tweak-level entry carries the original failure message, not the per-action rollback
        // trouble.
        journal.Append(new JournalEntry { Batch = batch, Tweak = tweak.Id, Phase = allBackToSnapshot ? JournalPhase.RolledBack : JournalPhase.RollbackFailed, Detail = error.Message });
        return new TweakReport(tweak.Id, allBackToSnapshot ? TweakOutcome.RolledBack : TweakOutcome.RollbackFailed, tweak.Activation, reports, error.Message);
    }

    /// <summary>
    /// Restores one primitive, tolerating a throw. If the restore throws, the outcome is decided by
    /// READ-BACK: a repair that did write the snapshot back but then threw still counts as restored.
    /// </summary>
    internal static (PrimitiveState? Restored, string? Trouble) TryRestore(IActionPrimitive primitive, PrimitiveState snapshot, PrimitiveState applied)
    {
        try
        {
            // On success, the state Restore returns is handed back unchecked; Fail verifies it
            // with Matches.
            return (primitive.Restore(snapshot, applied), null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            try
            {
                var actual = primitive.Read();
                // Restore threw but the read-back equals the snapshot, so it counts as restored
                // with no trouble; otherwise the actual state is returned along with the restore
                // error.
                return primitive.Matches(actual, snapshot) ? (actual, null) : (actual, exception.Message);
            }
            catch (Exception readException) when (readException is not OutOfMemoryException)
            {
                // The target could not even be read back — the restore did NOT verify, so no
                // restored state is claimed. The snapshot stays in the journal for repair.
                return (null, exception.Message);
            }
        }
    }

    /// <summary>
    /// Builds one per-action journal line; batch-level and tweak-level entries are built inline
    /// instead.
    /// </summary>
    private static JournalEntry Entry(string batch, TweakDefinition tweak, int action, JournalPhase phase, string? target, PrimitiveState? state, string? detail = null) => new()
    {
        Batch = batch,
        Tweak = tweak.Id,
        Action = action,
        Phase = phase,
        Target = target,
        State = state,
        Detail = detail
    };

    /// <summary>
    /// Index is the action's position in the tweak; Applied is null when Apply itself threw.
    /// </summary>
    private sealed record Undoable(int Index, IActionPrimitive Primitive, PrimitiveState Snapshot, PrimitiveState? Applied);
}
