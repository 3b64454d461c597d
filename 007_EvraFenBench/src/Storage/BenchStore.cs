using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvraFen.Bench.Model;
using EvraFen.Core.Journaling;

namespace EvraFen.Bench.Storage;

/// <summary>
/// One JSON file per run: measurements are facts written once, the directory is the database,
/// and a file with an unknown schema is skipped rather than parsed.
/// </summary>
public sealed class BenchStore
{
    public const string Schema = "evrafen.bench/1";

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly Action _ensureSecure;

    public BenchStore(GalrozaPaths paths) : this(paths.BenchDirectory, () => SecureDataDirectory.EnsureSecure(paths)) { }

    internal BenchStore(string directory, Action? ensureSecure = null)
    {
        Directory = directory;
        // The internal constructor lets a store use a plain directory with no security step.
        _ensureSecure = ensureSecure ?? (() => { });
    }

    public string Directory { get; }

    /// <summary>
    /// Save one run, and return the path. Written to a temporary file first, then moved into place.
    /// </summary>
    public string Save(BenchRun run)
    {
        // Run before the directory is created, so the security step applies on every save,
        // including the first.
        _ensureSecure();
        System.IO.Directory.CreateDirectory(Directory);

        var path = Path.Combine(Directory, FileName(run));
        var tmp = path + ".tmp";

        System.IO.File.WriteAllText(tmp, Serialize(run));

        // The move replaces any existing file, so a reader never sees a half-written run under the
        // final name.
        System.IO.File.Move(tmp, path, overwrite: true);
        return path;
    }

    /// <summary>
    /// Every parseable run, in the order it was taken – plus the names of the files that would
    /// not read, so the user can be told about them rather than reading wrongly-shaped figures.
    /// </summary>
    public (IReadOnlyList<BenchRun> Runs, IReadOnlyList<string> Bad) Load()
    {
        // A missing directory means no runs yet, not an error, so both lists come back empty.
        if (!System.IO.Directory.Exists(Directory))
            return ((IReadOnlyList<BenchRun>)Array.Empty<BenchRun>(), (IReadOnlyList<string>)Array.Empty<string>());

        var runs = new List<BenchRun>();
        var bad = new List<string>();
        // Only *.json is matched, so leftover .tmp files from an interrupted save are never read.
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            var run = TryRead(file);
            if (run is not null) runs.Add(run);
            else bad.Add(Path.GetFileName(file));
        }
        // Sorted by StartedAt, not by file name or enumeration order.
        return ((IReadOnlyList<BenchRun>)runs.OrderBy(r => r.StartedAt).ToList(), bad);
    }

    public static string Serialize(BenchRun run) => JsonSerializer.Serialize(new BenchFile(Schema, run), Json);

    public static BenchRun? TryRead(string path)
    {
        try
        {
            var file = JsonSerializer.Deserialize<BenchFile>(System.IO.File.ReadAllText(path), Json);
            // A readable file with a different schema, or a null document, lands in the bad list
            // just like one that failed to parse.
            return file?.Schema == Schema ? file.Run : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Twelve hex characters from a new GUID; with the timestamp, kind and phase in the file name,
    /// this keeps two runs in the same second apart.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    private static string FileName(BenchRun run) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{run.StartedAt.UtcDateTime:yyyyMMdd-HHmmss}-{run.Kind.ToString().ToLowerInvariant()}-{run.Phase.ToString().ToLowerInvariant()}-{run.Id}.json");

    /// <summary>
    /// The schema goes first, deliberately: an unknown run is recognised and skipped <em>before</em>
    /// anything inside is read.
    /// </summary>
    private sealed record BenchFile(string Schema, BenchRun Run);
}
