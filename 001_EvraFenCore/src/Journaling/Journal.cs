/*
 * The write-ahead journal: one JSON entry per line, appended before and after every change, so
 * the original value of each target is on disk before the target is touched. Load reads the whole
 * file and tells an interrupted last append (torn tail) from a damaged file; RepairTornTail cuts
 * the torn bytes off.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Journaling;

/// <summary>One journal line.</summary>
public sealed record JournalEntry
{
    /// <summary>When the entry was appended; set by <see cref="Journal.Append"/>.</summary>
    public DateTimeOffset Ts { get; init; }

    /// <summary>The batch that wrote this entry.</summary>
    public string Batch { get; init; } = string.Empty;

    /// <summary>For revert and recovery entries: the apply batch they act on.</summary>
    public string? Ref { get; init; }

    public string? Tweak { get; init; }

    /// <summary>Index of the action in its tweak; null for batch- and tweak-level entries.</summary>
    public int? Action { get; init; }

    public JournalPhase Phase { get; init; }

    public string? Target { get; init; }

    /// <summary>The state read at this phase: the original for SNAPSHOT, the read-back for APPLIED.</summary>
    public PrimitiveState? State { get; init; }

    public string? Detail { get; init; }
}

/// <summary>What <see cref="Journal.Load"/> read: every intact entry, and where reading stopped.</summary>
public sealed record JournalLoadResult(
    IReadOnlyList<JournalEntry> Entries,
    JournalIntegrity Integrity,
    string? Problem = null);

/// <summary>The JSON form of journal lines, shared by files that store engine state.</summary>
public static class JournalJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>
/// The journal over its storage. Appends are whole lines; nothing is ever rewritten except
/// cutting off a torn tail.
/// </summary>
public sealed class Journal
{
    private static readonly JsonSerializerOptions Json = JournalJson.Options;

    private readonly IJournalStorage _storage;
    private readonly IClock _clock;
    private readonly Lock _gate = new();

    public Journal(IJournalStorage storage, IClock clock)
    {
        _storage = storage;
        _clock = clock;
    }

    public string Location => _storage.Location;

    public bool Exists => _storage.Exists;

    /// <summary>Stamps the entry with the clock and appends it as one line.</summary>
    public void Append(JournalEntry entry)
    {
        var line = JsonSerializer.Serialize(entry with { Ts = _clock.UtcNow }, Json);
        lock (_gate)
            _storage.AppendLine(line);
    }

    /// <summary>
    /// Reads every entry. A last line without its newline that does not parse is a torn tail: the
    /// entries before it still count. Any other line that does not parse makes the file corrupted.
    /// </summary>
    public JournalLoadResult Load()
    {
        if (!_storage.Exists)
            return new JournalLoadResult([], JournalIntegrity.Ok);

        var text = _storage.ReadAll();
        var lines = text.Split('\n');
        var entries = new List<JournalEntry>(lines.Length);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.Length == 0)
                continue;
            var entry = Parse(line, out var error);
            if (entry is not null)
            {
                entries.Add(entry);
                continue;
            }

            // The last piece has no newline after it: an append that never finished.
            if (i == lines.Length - 1)
                return new JournalLoadResult(entries, JournalIntegrity.TornTail,
                    $"Incomplete last entry ({Encoding.UTF8.GetByteCount(lines[i])} bytes).");
            return new JournalLoadResult(entries, JournalIntegrity.Corrupted,
                $"Line {i + 1} cannot be read: {error}");
        }

        return new JournalLoadResult(entries, JournalIntegrity.Ok);
    }

    /// <summary>
    /// Cuts off bytes after the last newline left by an interrupted append. True when something
    /// was cut.
    /// </summary>
    public bool RepairTornTail()
    {
        lock (_gate)
        {
            if (!_storage.Exists)
                return false;
            var text = _storage.ReadAll();
            var end = text.LastIndexOf('\n') + 1;
            if (end == text.Length)
                return false;
            _storage.TruncateTo(Encoding.UTF8.GetByteCount(text.AsSpan(0, end)));
            return true;
        }
    }

    /// <summary>One line as an entry, or null when it does not parse (for a live view of the file).</summary>
    public static JournalEntry? ParseForDisplay(string line) => Parse(line.TrimEnd('\r'), out _);

    private static JournalEntry? Parse(string line, out string? error)
    {
        error = null;
        try
        {
            return JsonSerializer.Deserialize<JournalEntry>(line, Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            error = ex.Message;
            return null;
        }
    }
}
