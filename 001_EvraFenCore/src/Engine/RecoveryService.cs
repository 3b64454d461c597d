/*
 * Restores system state that an interrupted batch left half-changed, using what the journal
 * recorded. Recover checks that the unfinished tweaks may be written, takes the engine lock, and
 * hands off to RecoverLocked. RecoverLocked repairs a torn journal tail, reloads the journal state
 * and opens a new recovery batch. RecoverInstance rebinds each incomplete instance's actions to
 * their recorded targets and snapshots and restores them newest first, journaling one entry per
 * action and one per instance. The batch is then closed with a BatchEnd entry, and the reports are
 * returned along with whether the tail was torn.
 */
using EvraFen.Core.Journaling;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>Recovery of interrupted batches from the journal.</summary>
public sealed class RecoveryService(EngineContext context)
{
    /// <summary>Tweak-kind journal instances a crash left unfinished.</summary>
    public IReadOnlyList<TweakInstance> FindIncomplete()
    {
        var instances = new List<TweakInstance>();
        instances.AddRange(context.ReadJournal().State.Incomplete);
        return instances;
    }

    public RecoveryReport Recover()
    {
        // The permission check runs before the lock is taken, so it uses a journal read made
        // outside the lock; RecoverLocked reads the journal again once the lock is held.
        context.EnsureCanWrite(FindIncomplete().Select(i => i.TweakId));
        using var scope = context.Lock.Acquire(context.LockTimeout);
        return RecoverLocked();
    }

    /// <summary>Runs with the lock held: repair the torn tail, then restore every
    /// action of every incomplete instance from its snapshot, writing a recovery
    /// entry per action and per instance.</summary>
    internal RecoveryReport RecoverLocked()
    {
        var journal = context.Journal;
        // The tail is repaired before the journal is read, so a partly written last entry does not
        // reach the integrity check or the incomplete list.
        var torn = journal.RepairTornTail();
        var (load, state) = context.ReadJournal();
        if (load.Integrity == JournalIntegrity.Corrupted)
        {
            throw new JournalIntegrityException("Journal corrupted: " + load.Problem);
        }

        var incomplete = state.Incomplete.ToList();
        // With nothing incomplete, no batch entries are written, but the report still says whether
        // a tail was repaired.
        if (incomplete.Count == 0) { return new RecoveryReport(torn, Array.Empty<TweakReport>()); }

        var batch = EngineContext.NewId('x');
        journal.Append(new JournalEntry
        {
            Batch = batch,
            Phase = JournalPhase.BatchBegin,
            Detail = torn ? "recovery; torn tail repaired" : "recovery",
        });

        var reports = new List<TweakReport>();
        foreach (var instance in incomplete)
        {
            reports.Add(RecoverInstance(batch, instance));
        }

        journal.Append(new JournalEntry { Batch = batch, Phase = JournalPhase.BatchEnd });
        return new RecoveryReport(torn, reports);
    }

    private TweakReport RecoverInstance(string batch, TweakInstance instance)
    {
        var journal = context.Journal;
        // A missing catalog entry throws, which ends the recovery run, because the tweak's action
        // definitions are needed to rebind its records.
        var definition = context.Catalog.Find(instance.TweakId)
                         ?? throw new JournalIntegrityException(
                             $"Interrupted tweak '{instance.TweakId}' is not in the catalog: cannot recover it safely.");

        var actionReports = new List<ActionReport>();
        var allRestored = true;
        // Only actions that took a snapshot, were not no-ops and were not already rolled back are
        // restored. Descending index undoes later actions first: records 0, 2 and 3 are restored
        // in the order 3, 2, 0.
        var pending = instance.Actions
            .Where(a => a.Snapshot is not null && !a.Noop && !a.RolledBack)
            .OrderByDescending(a => a.Index)
            .ToList();
        foreach (var record in pending)
        {
            var primitive = context.Primitives.Rebind(
                definition.Actions[record.Index], record.Target, record.Snapshot!);
            var observed = primitive.Read();
            // If the target already reads as its snapshot, nothing is written back and the action
            // counts as rolled back without touching allRestored.
            if (primitive.Matches(observed, record.Snapshot!))
            {
                journal.Append(ActionEntry(batch, instance, record, JournalPhase.RolledBack,
                    primitive.Target, observed, "recovery: unchanged"));
                actionReports.Add(new ActionReport(record.Index, primitive.Target,
                    primitive.Describe(observed), primitive.Describe(observed), ActionOutcome.RolledBack, null));
                continue;
            }

            var (restored, failure) = TransactionRunner.TryRestore(
                primitive, record.Snapshot!, record.Applied);
            // A restore counts only if it returned a state and that state matches the snapshot.
            // One failure makes the whole instance RollbackFailed, but the remaining actions are
            // still attempted.
            var ok = restored is not null && primitive.Matches(restored, record.Snapshot!);
            allRestored &= ok;
            journal.Append(ActionEntry(batch, instance, record,
                ok ? JournalPhase.RolledBack : JournalPhase.Failed, primitive.Target, restored,
                failure is null ? "recovery" : "recovery: " + failure));
            actionReports.Add(new ActionReport(record.Index, primitive.Target,
                primitive.Describe(observed), restored is null ? null : primitive.Describe(restored),
                ok ? ActionOutcome.RolledBack : ActionOutcome.Failed, failure));
        }

        // Ref points the recovery entries back at the interrupted batch, linking the two in the
        // journal.
        journal.Append(new JournalEntry
        {
            Batch = batch,
            Ref = instance.Batch,
            Tweak = instance.TweakId,
            Phase = allRestored ? JournalPhase.RolledBack : JournalPhase.Failed,
            Detail = "recovery",
        });
        return new TweakReport(instance.TweakId,
            allRestored ? TweakOutcome.RolledBack : TweakOutcome.RollbackFailed,
            definition.Activation, actionReports, null);
    }

    private static JournalEntry ActionEntry(string batch, TweakInstance instance, ActionRecord record,
        JournalPhase phase, string target, EvraFen.Core.Primitives.PrimitiveState? state, string detail) =>
        new()
        {
            Batch = batch,
            Ref = instance.Batch,
            Tweak = instance.TweakId,
            Action = record.Index,
            Phase = phase,
            Target = target,
            State = state,
            Detail = detail,
        };
}
