/*
 * Keeps a single JSON file as the book of issued keys, resellers, certificates and imported sales
 * reports. Every property read loads the file again, so nothing is cached between calls. Every
 * change runs through Change, which reads the book, applies a copy-with edit and writes the whole
 * book back while holding a per-instance lock. The write goes to a temporary file that then
 * replaces the book, so the file on disk is never left half written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraFen.Core.Licensing;

public sealed class KeygenLedger
{
    /// <summary>
    /// Null members are left out of the file, and Read turns missing lists back into empty arrays.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly object _gate = new();

    public KeygenLedger(string? file)
    {
        File = file;
    }

    public string? File { get; }

    /// <summary>
    /// Each of these four properties loads the file separately, so two of them can see different
    /// states if a write happens in between.
    /// </summary>
    public IReadOnlyList<LedgerKey> Keys => Read().Keys;
    public IReadOnlyList<LedgerReseller> Resellers => Read().Resellers;
    public IReadOnlyList<LedgerCertificate> Certificates => Read().Certificates;
    public IReadOnlyList<LedgerReport> Reports => Read().Reports;

    /// <summary>
    /// Counts distinct sequence numbers rather than keys, so two keys sharing a sequence count
    /// once.
    /// </summary>
    public int Used(string certificateId, int durationDays) => Sequences(certificateId, durationDays).Count;

    /// <summary>
    /// Takes the highest sequence used plus one rather than the count, so gaps are never refilled.
    /// For sequences {1, 2, 5} this gives 6, while Used gives 3. With no keys, DefaultIfEmpty(0)
    /// makes the first sequence 1.
    /// </summary>
    public int NextSequence(string certificateId, int durationDays) => Sequences(certificateId, durationDays).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Matches ResellerKeyId against the id passed in, for one term only, and skips keys without a
    /// sequence.
    /// </summary>
    private List<int> Sequences(string certificateId, int durationDays) =>
        Read().Keys
            .Where(k => k.ResellerKeyId == certificateId && k.DurationDays == durationDays && k.Sequence is not null)
            .Select(k => k.Sequence!.Value)
            .Distinct()
            .ToList();

    /// <summary>
    /// The whole batch is appended in one read-modify-write, so a batch costs a single file write.
    /// </summary>
    public void Add(IEnumerable<LedgerKey> keys) => Change(book => book with { Keys = [.. book.Keys, .. keys] });
    public void Add(LedgerReseller reseller) => Change(book => book with { Resellers = [.. book.Resellers, reseller] });
    public void Add(LedgerCertificate certificate) => Change(book => book with { Certificates = [.. book.Certificates, certificate] });

    /// <summary>
    /// Replaces any report for the same key id, year and month, and appends the new one at the end.
    /// A received commission stays recorded: if the earlier report had CommissionReceived true and
    /// the new one false, the merged report keeps true.
    /// </summary>
    public void Put(LedgerReport report) => Change(book =>
    {
        var earlier = book.Reports.FirstOrDefault(r => Same(r, report.KeyId, report.Year, report.Month));
        var merged = report with { CommissionReceived = report.CommissionReceived || (earlier?.CommissionReceived ?? false) };
        return book with { Reports = [.. book.Reports.Where(r => !Same(r, report.KeyId, report.Year, report.Month)), merged] };
    });

    /// <summary>
    /// Updates every key with this serial, using ordinal, case-sensitive equality. An unknown
    /// serial still rewrites the file unchanged.
    /// </summary>
    public void SetStatus(string serial, SaleStatus status) => Change(book => book with
    {
        Keys = [.. book.Keys.Select(k => k.Serial == serial ? k with { Status = status } : k)],
    });

    /// <summary>
    /// Unlike Put, this sets the flag exactly as given, so it can also clear it.
    /// </summary>
    public void SetCommissionReceived(string keyId, int year, int month, bool received) => Change(book => book with
    {
        Reports = [.. book.Reports.Select(r => Same(r, keyId, year, month) ? r with { CommissionReceived = received } : r)],
    });

    /// <summary>
    /// The key id is compared without regard to case, while year and month must match exactly.
    /// </summary>
    private static bool Same(LedgerReport report, string keyId, int year, int month) =>
        string.Equals(report.KeyId, keyId, StringComparison.OrdinalIgnoreCase) &&
        report.Year == year &&
        report.Month == month;

    /// <summary>
    /// Reading inside the lock keeps two changes from this instance from both starting with the
    /// same book and losing one another's edits.
    /// </summary>
    private void Change(Func<Book, Book> change)
    {
        lock (_gate)
        {
            Write(change(Read()));
        }
    }

    /// <summary>
    /// A null File, a missing file or JSON that fails to parse all give the empty book. Other
    /// errors, such as I/O failures, propagate to the caller.
    /// </summary>
    private Book Read()
    {
        try
        {
            var book = File is not null && System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Book>(System.IO.File.ReadAllText(File), Json) : null;
            return book is null
                ? Book.Empty
                : new Book(book.Keys ?? Array.Empty<LedgerKey>(),
                           book.Resellers ?? Array.Empty<LedgerReseller>(),
                           book.Certificates ?? Array.Empty<LedgerCertificate>(),
                           book.Reports ?? Array.Empty<LedgerReport>());
        }
        catch (JsonException)
        {
            return Book.Empty;
        }
    }

    private void Write(Book book)
    {
        // Creates the folder first, so the first write into a fresh location succeeds.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File!)!);
        var temp = File + ".tmp";
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(book, Json));
        System.IO.File.Move(temp, File!, overwrite: true);
    }

    private sealed record Book(
        IReadOnlyList<LedgerKey> Keys,
        IReadOnlyList<LedgerReseller> Resellers,
        IReadOnlyList<LedgerCertificate> Certificates,
        IReadOnlyList<LedgerReport> Reports)
    {
        public static Book Empty { get; } = new(Array.Empty<LedgerKey>(), Array.Empty<LedgerReseller>(), Array.Empty<LedgerCertificate>(), Array.Empty<LedgerReport>());
    }
}
