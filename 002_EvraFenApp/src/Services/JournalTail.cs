using System.IO;
using System.Text;
using EvraFen.Core.Journaling;

namespace EvraFen.App.Services;

/// <summary>A tail over the launch-journal file. It parses the records appended since the last read, oldest first, and
/// raises <see cref="Appended"/> when the file grows.</summary>
public sealed class JournalTail : IDisposable
{
    /// <summary>How much of a large existing file to parse: the newest records, not all of them.</summary>
    private const int InitialWindow = 64 * 1024;

    private readonly string _path;
    private readonly Lock _gate = new();
    private FileSystemWatcher? _watcher;
    private long _offset;
    private string _partial = string.Empty;

    public JournalTail(string path) => _path = path;

    public event Action<IReadOnlyList<JournalEntry>>? Appended;

    public bool Exists => File.Exists(_path);

    /// <summary>Reads the existing records and starts watching.</summary>
    public IReadOnlyList<JournalEntry> Start()
    {
        lock (_gate)
        {
            // Start may run again. It drops the old watcher and read position and parses from
            // scratch.
            _watcher?.Dispose();
            _watcher = null;
            _offset = 0;
            _partial = string.Empty;
            if (!File.Exists(_path))
                return [];

            var length = new FileInfo(_path).Length;
            var windowed = length > InitialWindow;
            // Example: a 100,000-byte file starts at offset 34,464, so only the last 65,536 bytes
            // are parsed.
            _offset = windowed ? length - InitialWindow : 0;
            // A window usually begins mid-record, so the piece before its first newline is skipped
            // rather than parsed as a broken entry.
            var existing = ReadNewLocked(skipFirstLine: windowed);

            // FileSystemWatcher needs a directory that exists.
            var dir = Path.GetDirectoryName(_path);
            if (dir != null && Directory.Exists(dir))
            {
                _watcher = new FileSystemWatcher(dir, Path.GetFileName(_path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                _watcher.Changed += (_, _) => OnChanged();
                _watcher.EnableRaisingEvents = true;
            }

            return existing;
        }
    }

    public IReadOnlyList<JournalEntry> ReadNew()
    {
        lock (_gate)
            return ReadNewLocked(skipFirstLine: false);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    private void OnChanged()
    {
        IReadOnlyList<JournalEntry> added;
        try
        {
            added = ReadNew();
        }
        catch (IOException)
        {
            return; // The next notification re-reads from the saved offset, so nothing is lost.
        }

        // This is raised on the watcher's callback thread after the lock is released, and only
        // when at least one record parsed.
        if (added.Count > 0)
            Appended?.Invoke(added);
    }

    private List<JournalEntry> ReadNewLocked(bool skipFirstLine)
    {
        var found = new List<JournalEntry>();
        if (!File.Exists(_path))
            return found;

        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length < _offset)
        {
            _offset = 0; _partial = string.Empty; // The writer rotated the file; start again.
        }

        stream.Seek(_offset, SeekOrigin.Begin);
        var bytes = new byte[stream.Length - _offset];
        var read = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        // The offset moves only past the last complete line. An unfinished last line, which may
        // end mid-character, is read again from the file once its newline arrives.
        var end = bytes.AsSpan(0, read).LastIndexOf((byte)'\n') + 1;
        _offset += end;

        var lines = (_partial + Encoding.UTF8.GetString(bytes, 0, end)).Split('\n');
        _partial = lines[^1]; // The tail is incomplete until its newline arrives — the writer may be mid-record.

        for (var i = skipFirstLine ? 1 : 0; i < lines.Length - 1; i++)
        {
            if (lines[i].Length == 0)
                continue;
            var entry = Core.Journaling.Journal.ParseForDisplay(lines[i]);
            if (entry != null)
                found.Add(entry);
        }
        return found;
    }
}
