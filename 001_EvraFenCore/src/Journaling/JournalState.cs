/*
 * The declared state of the machine, replayed from the journal: one TweakInstance per tweak of an
 * apply or session batch, with one ActionRecord per action holding the original (snapshot) and the
 * written (applied) state. Revert and recovery entries point back at the instance through Ref and
 * move it on; the journal is the only source of originals, never the catalog.
 */
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Journaling;

/// <summary>What the journal holds about one action of one applied tweak.</summary>
public sealed class ActionRecord
{
    internal ActionRecord(int index) => Index = index;

    public int Index { get; }

    public string? Target { get; internal set; }

    /// <summary>The state read before the change (SNAPSHOT); null when none was taken.</summary>
    public PrimitiveState? Snapshot { get; internal set; }

    /// <summary>The state read back after the change (APPLIED); null when nothing was written.</summary>
    public PrimitiveState? Applied { get; internal set; }

    /// <summary>The target was already as wanted, or absent and optional: nothing was written.</summary>
    public bool Noop { get; internal set; }

    public bool Verified { get; internal set; }

    /// <summary>Put back to its snapshot after a failure or by recovery.</summary>
    public bool RolledBack { get; internal set; }

    /// <summary>Settled by a revert (restored, already original, gone or drift kept).</summary>
    public bool Reverted { get; internal set; }

    /// <summary>The change on the target is still ours to undo.</summary>
    public bool OwnsChange => Snapshot is not null && !Noop && !RolledBack && !Reverted;
}

/// <summary>One tweak as applied by one batch, and what happened to it since.</summary>
public sealed class TweakInstance
{
    private readonly SortedList<int, ActionRecord> _actions = [];

    internal TweakInstance(string batch, string tweakId, long firstSeq, DateTimeOffset firstTs)
    {
        Batch = batch;
        TweakId = tweakId;
        FirstSeq = firstSeq;
        FirstTs = firstTs;
    }

    /// <summary>The apply or session batch that applied it.</summary>
    public string Batch { get; }

    public string TweakId { get; }

    public InstanceStatus Status { get; internal set; } = InstanceStatus.InProgress;

    /// <summary>Position of its first journal entry.</summary>
    public long FirstSeq { get; }

    /// <summary>Position of its COMMITTED entry; null when it never committed.</summary>
    public long? CommitSeq { get; internal set; }

    public DateTimeOffset FirstTs { get; }

    /// <summary>Committed, but the change takes effect only after a logoff or reboot not yet seen.</summary>
    public bool EffectivePending { get; internal set; }

    /// <summary>Its actions, by index.</summary>
    public IReadOnlyList<ActionRecord> Actions => [.. _actions.Values];

    internal ActionRecord Action(int index)
    {
        if (!_actions.TryGetValue(index, out var record))
            _actions.Add(index, record = new ActionRecord(index));
        return record;
    }
}

/// <summary>The journal replayed: which tweaks stand applied, which were cut off mid-way.</summary>
public sealed class JournalState
{
    private JournalState(IReadOnlyList<TweakInstance> instances, IReadOnlySet<string> sessionBatches)
    {
        Instances = instances;
        SessionBatches = sessionBatches;
        Active = [.. instances.Where(i => i.Status is InstanceStatus.Committed
            or InstanceStatus.RevertFailed or InstanceStatus.RollbackFailed)];
        ActiveTweakIds = Active.Select(i => i.TweakId).ToHashSet(StringComparer.Ordinal);
        Incomplete = [.. instances.Where(i => i.Status is InstanceStatus.InProgress or InstanceStatus.Reverting)];
    }

    /// <summary>Every instance, in journal order.</summary>
    public IReadOnlyList<TweakInstance> Instances { get; }

    /// <summary>Instances whose change still stands (committed, or not fully put back), in journal order.</summary>
    public IReadOnlyList<TweakInstance> Active { get; }

    public IReadOnlySet<string> ActiveTweakIds { get; }

    /// <summary>Instances whose apply or revert never recorded an outcome (a crash).</summary>
    public IReadOnlyList<TweakInstance> Incomplete { get; }

    /// <summary>The batches a game session applied.</summary>
    public IReadOnlySet<string> SessionBatches { get; }

    /// <summary>Active instances applied by a game session.</summary>
    public IEnumerable<TweakInstance> ActiveSession => Active.Where(i => SessionBatches.Contains(i.Batch));

    public static JournalState Replay(IReadOnlyList<JournalEntry> entries)
    {
        var instances = new List<TweakInstance>();
        var byKey = new Dictionary<(string Batch, string Tweak), TweakInstance>();
        var sessions = new HashSet<string>(StringComparer.Ordinal);

        for (var seq = 0; seq < entries.Count; seq++)
        {
            var entry = entries[seq];
            if (entry.Phase == JournalPhase.BatchBegin && entry.Detail?.StartsWith("session", StringComparison.Ordinal) == true)
                sessions.Add(entry.Batch);
            if (entry.Tweak is null)
                continue;

            // Revert and recovery entries act on the apply batch named by Ref.
            var key = (entry.Ref ?? entry.Batch, entry.Tweak);
            if (!byKey.TryGetValue(key, out var instance))
            {
                if (entry.Ref is not null)
                    continue;
                instance = new TweakInstance(entry.Batch, entry.Tweak, seq, entry.Ts);
                byKey.Add(key, instance);
                instances.Add(instance);
            }

            if (entry.Action is { } index)
                ReplayAction(instance.Action(index), entry);
            else
                ReplayTweak(instance, entry, seq);
        }

        return new JournalState(instances, sessions);
    }

    private static void ReplayAction(ActionRecord record, JournalEntry entry)
    {
        record.Target ??= entry.Target;
        switch (entry.Phase)
        {
            case JournalPhase.Snapshot:
                record.Target = entry.Target;
                record.Snapshot = entry.State;
                break;
            case JournalPhase.Noop:
                record.Noop = true;
                break;
            case JournalPhase.Applied:
                record.Applied = entry.State;
                break;
            case JournalPhase.Verified:
                record.Verified = true;
                break;
            case JournalPhase.RolledBack:
                record.RolledBack = true;
                break;
            case JournalPhase.Reverted:
                record.Reverted = true;
                break;
        }
    }

    private static void ReplayTweak(TweakInstance instance, JournalEntry entry, long seq)
    {
        switch (entry.Phase)
        {
            case JournalPhase.Committed:
                instance.Status = entry.Detail == "noop" ? InstanceStatus.NoChange : InstanceStatus.Committed;
                instance.CommitSeq = seq;
                instance.EffectivePending = entry.Detail == "pending";
                break;
            case JournalPhase.Effective:
                instance.EffectivePending = false;
                break;
            case JournalPhase.RolledBack or JournalPhase.Recovered:
                instance.Status = InstanceStatus.RolledBack;
                break;
            case JournalPhase.RollbackFailed or JournalPhase.Failed:
                instance.Status = InstanceStatus.RollbackFailed;
                break;
            case JournalPhase.RevertBegin:
                instance.Status = InstanceStatus.Reverting;
                break;
            case JournalPhase.Reverted:
                instance.Status = InstanceStatus.Reverted;
                break;
            case JournalPhase.RevertFailed:
                instance.Status = InstanceStatus.RevertFailed;
                break;
        }
    }
}
