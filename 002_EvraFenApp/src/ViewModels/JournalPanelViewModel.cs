/*
 * Keeps a bounded, bindable list of journal lines fed by a `JournalTail`. `Start` records the
 * current synchronization context and loads the tail's initial entries. Later batches arrive
 * through `Appended` and are posted to that context, or added on the raising thread if none was
 * captured. Each entry becomes a `JournalLine` with local time, cached phase name, tone and masked
 * detail; the list keeps the newest 200 and `IsEmpty` follows its count.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Serialization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Journaling;

namespace EvraFen.App.ViewModels;

/// <summary>One displayed line of the journal panel.</summary>
public sealed record JournalLine(string Time, string Phase, Tone PhaseTone, string Tweak, string Detail);

/// <summary>
/// Live view of the journal: follows <see cref="JournalTail"/> and keeps the last
/// <see cref="Capacity"/> lines.
/// </summary>
public sealed partial class JournalPanelViewModel : ObservableObject
{
    private const int Capacity = 200;
    /// <summary>
    /// The cache is shared by all instances, so reflection runs about once per phase; `GetOrAdd`
    /// may call `Name` more than once under a race, which is harmless here.
    /// </summary>
    private static readonly ConcurrentDictionary<JournalPhase, string> PhaseNames = new();
    private readonly JournalTail? _tail;
    private SynchronizationContext? _ui;
    private bool _started;
    private bool _isEmpty = true;

    public ObservableCollection<JournalLine> Lines { get; } = new();

    public JournalPanelViewModel(JournalTail? tail)
    {
        _tail = tail;
        // The subscription starts before `Start`, so batches raised earlier find `_ui` null and
        // are added directly.
        if (_tail is not null)
            _tail.Appended += OnAppended;
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => Set(ref _isEmpty, value);
    }

    public string EmptyText => UiText.Get("Journal.Empty");

    /// <summary>Starts following the journal; does nothing if already started with lines shown.</summary>
    public void Start()
    {
        // A started panel that is still empty may start again: it clears and reloads from the
        // tail.
        if (_tail is null || (_started && !IsEmpty)) return;
        _ui = SynchronizationContext.Current;
        _started = true;
        Lines.Clear();
        Add(_tail.Start());
    }

    public static JournalLine Line(JournalEntry entry)
    {
        // The timestamp is shifted to the machine's zone, and the invariant culture keeps the
        // pattern fixed.
        var time = entry.Ts.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        var phase = PhaseNames.GetOrAdd(entry.Phase, Name);

        var tone = entry.Phase switch
        {
            JournalPhase.Committed or JournalPhase.Verified or JournalPhase.Reverted => Tone.Success,
            JournalPhase.Failed or JournalPhase.RollbackFailed or JournalPhase.RolledBack
                or JournalPhase.RevertFailed => Tone.Error,
            JournalPhase.Noop or JournalPhase.Snapshot => Tone.Faint,
            _ => Tone.Neutral,
        };

        // The tweak column falls back to the batch. The detail falls back to the target, then to
        // an empty string, and is masked before display.
        return new JournalLine(time, phase, tone, entry.Tweak ?? entry.Batch,
            TargetLabel.Mask(entry.Detail ?? entry.Target ?? string.Empty));
    }

    /// <summary>Phase name as written in the JSON journal, else the upper-cased enum name.</summary>
    private static string Name(JournalPhase phase) =>
        typeof(JournalPhase).GetField(phase.ToString())?.GetCustomAttributes(typeof(JsonStringEnumMemberNameAttribute), false).FirstOrDefault() is JsonStringEnumMemberNameAttribute json
            ? json.Name
            : phase.ToString().ToUpperInvariant();

    private void OnAppended(IReadOnlyList<JournalEntry> entries)
    {
        // With no captured context the lines are added on whatever thread raised the event.
        if (_ui is null) Add(entries);
        else _ui.Post(_ => Add(entries), null);
    }

    private void Add(IEnumerable<JournalEntry> entries)
    {
        foreach (var entry in entries)
            Lines.Add(Line(entry));
        // The oldest lines are removed from the front, e.g. 195 lines plus a batch of 10 gives
        // 205, then 5 removals.
        while (Lines.Count > Capacity)
            Lines.RemoveAt(0);
        IsEmpty = Lines.Count == 0;
    }
}
