using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Journaling;

namespace EvraFen.App.ViewModels;

/// <summary>Одна строка подвала: время, этап, его тон, твик и подробность записи журнала.</summary>
public sealed record JournalLine(string Time, string Phase, Tone PhaseTone, string? Tweak, string Detail);

/// <summary>
/// Подвал с последними событиями журнала, не больше <see cref="Capacity"/> строк.
/// Новые записи приходят из потока файлового уведомления и передаются в UI-поток,
/// если он известен.
/// </summary>
public sealed class JournalPanelViewModel : ObservableObject
{
    private const int Capacity = 200;
    /// <summary>Имена этапов кешируются: они нужны на каждой строке подвала.</summary>
    private static readonly ConcurrentDictionary<JournalPhase, string> PhaseNames = new();

    private readonly JournalTail? _tail;
    private SynchronizationContext? _ui;
    private bool _started;
    private bool _isEmpty = true;

    public ObservableCollection<JournalLine> Lines { get; } = [];

    public JournalPanelViewModel(JournalTail? tail)
    {
        _tail = tail;
        if (_tail is not null)
        {
            _tail.Appended += OnAppended;
        }
    }

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

    public string EmptyText => UiText.Get("Journal.Empty");

    public void Start()
    {
        // Start does nothing without a tail, or once lines are loaded. An empty panel can be
        // started again to reload.
        if (_tail is null || (_started && !IsEmpty))
        {
            return;
        }

        // Later appends are posted to the context captured here. If Start runs where there is no
        // context, this is null and lines are added on the notifying thread.
        _ui = SynchronizationContext.Current;
        _started = true;
        Lines.Clear();
        Add(_tail.Start());
    }

    public static JournalLine Line(JournalEntry entry)
    {
        // Время показывается в местном поясе.
        var time = entry.Ts.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // Under contention, Name may run more than once, but it returns the same string each time.
        var phase = PhaseNames.GetOrAdd(entry.Phase, Name);
        var tone = entry.Phase switch
        {
            JournalPhase.Success or JournalPhase.SnapshotRestored or JournalPhase.BackupRestored => Tone.Success,
            JournalPhase.Failure or JournalPhase.Abort or JournalPhase.Rollback or JournalPhase.ServiceLost => Tone.Error,
            JournalPhase.Preview or JournalPhase.SnapshotCreated or JournalPhase.BackupCreated => Tone.Faint,
            _ => Tone.Neutral,
        };
        // Tweak falls back to the batch. Detail falls back to the target, then to an empty string.
        return new JournalLine(time, phase, tone, entry.Tweak ?? entry.Batch, entry.Detail ?? entry.Target ?? string.Empty);
    }

    // Имя этапа — то же, под которым он записан в JSON; без атрибута — имя члена заглавными.
    private static string Name(JournalPhase phase)
        => typeof(JournalPhase).GetField(phase.ToString())?.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name
           ?? phase.ToString().ToUpperInvariant();

    private void OnAppended(IReadOnlyList<JournalEntry> entries)
    {
        if (_ui is null)
        {
            Add(entries);
            return;
        }

        // Before Start, _ui is null, so entries are added directly. Start then clears them.
        _ui.Post(_ => Add(entries), null);
    }

    private void Add(IEnumerable<JournalEntry> entries)
    {
        foreach (var entry in entries)
        {
            Lines.Add(Line(entry));
        }

        // The oldest lines go first. For example, 195 lines plus 10 new ones drop 5 from the top.
        while (Lines.Count > Capacity)
        {
            Lines.RemoveAt(0);
        }

        IsEmpty = Lines.Count == 0;
    }
}
