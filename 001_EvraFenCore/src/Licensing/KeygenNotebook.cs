/*
 * Keeps the operator's notes and per-reseller price sheets together in one JSON document held as
 * the immutable Book record. Every mutation goes through Change, which takes a lock, rereads the
 * file strictly, applies a transform that returns a Book and writes only when a different Book
 * instance comes back. The Notes and Prices properties read leniently and show an empty book when
 * the JSON cannot be parsed, while IsDamaged and all mutations read strictly and throw, so an
 * unreadable file is never replaced. StaleErrors and Ordered are static and work on any note
 * sequence, with the caller supplying the time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraFen.Core.Licensing;

public sealed class KeygenNotebook
{
    public const int MaxTextLength = 4000;
    public const int StaleErrorDays = 7;
    public const int HistoryLength = 50;

    /// <summary>
    /// Indented output, and null properties such as an unset ResolvedAt or an unset price are left
    /// out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The lock belongs to this instance, so it only serializes changes made through the same
    /// object.
    /// </summary>
    private readonly object _gate = new();

    public KeygenNotebook(string file) => File = file;

    public string File { get; }

    /// <summary>
    /// If the ledger path has no directory part, Path.Combine with an empty string yields the
    /// relative name notes.json.
    /// </summary>
    public static KeygenNotebook Beside(KeygenLedger ledger) =>
        new(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(ledger.File)) ?? string.Empty,
            "notes.json"));

    /// <summary>
    /// Each access rereads the file, and an unreadable file yields no notes rather than an
    /// exception.
    /// </summary>
    public IReadOnlyList<KeygenNote> Notes => Read(false).Notes;

    public IReadOnlyList<ResellerPriceSheet> Prices => Read(false).Prices;

    /// True when an existing notebook cannot be read. Such a notebook is left on disk.
    public bool IsDamaged
    {
        get
        {
            try
            {
                // A missing file reads as an empty book and so does not count as damaged.
                Read(true);
                return false;
            }
            catch (InvalidDataException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Reseller ids are compared case-insensitively, so "AB12" finds the sheet for "ab12".
    /// </summary>
    public ResellerPriceSheet? PriceSheet(string keyId) =>
        Prices.FirstOrDefault(p => SameReseller(p.KeyId, keyId));

    /// <summary>Errors still open after <see cref="StaleErrorDays"/> days.</summary>
    public static IReadOnlyList<KeygenNote> StaleErrors(
        IEnumerable<KeygenNote> notes,
        DateTimeOffset now) =>
        notes.Where(n => n.IsOpenError && now - n.CreatedAt > TimeSpan.FromDays(StaleErrorDays))
            .ToArray();

    /// <summary>Pinned first, then open errors, then the most recent.</summary>
    public static IReadOnlyList<KeygenNote> Ordered(IEnumerable<KeygenNote> notes) =>
        notes.OrderByDescending(n => n.Pinned)
            .ThenByDescending(n => n.IsOpenError)
            .ThenByDescending(n => n.CreatedAt)
            .ToArray();

    public KeygenNote Add(NoteKind kind, string text, string? resellerKeyId, DateTimeOffset now)
    {
        // The id is the first 12 of the 32 hex digits of a new GUID.
        var note = new KeygenNote
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Kind = kind,
            Text = Clean(text),
            CreatedAt = now,
            UpdatedAt = now,
            ResellerKeyId = NullIfBlank(resellerKeyId),
        };
        // Clean has already thrown on bad text by this point, so invalid input never reaches the
        // file.
        Change(book => book with { Notes = book.Notes.Append(note).ToArray() });
        return note;
    }

    public void Edit(string id, NoteKind kind, string text, string? resellerKeyId, DateTimeOffset now)
    {
        // The text is validated before the lock and the file read, so a bad edit fails without
        // touching the notebook.
        var clean = Clean(text);
        // An unknown id changes no note, but Select still builds a new Book, so the file is
        // rewritten. A note that stops being an Error loses its resolution.
        Update(id, n => n with
        {
            Kind = kind,
            Text = clean,
            ResellerKeyId = NullIfBlank(resellerKeyId),
            UpdatedAt = now,
            ResolvedAt = kind == NoteKind.Error ? n.ResolvedAt : null,
        });
    }

    public void SetPinned(string id, bool pinned) =>
        Update(id, n => n with { Pinned = pinned });

    /// <summary>
    /// Resolving again keeps the first ResolvedAt. Notes that are not errors come back unchanged.
    /// </summary>
    public void SetResolved(string id, bool resolved, DateTimeOffset now) =>
        Update(id, n => n.Kind == NoteKind.Error
            ? n with { ResolvedAt = resolved ? n.ResolvedAt ?? now : null }
            : n);

    public void Delete(string id) =>
        Change(book => book with { Notes = book.Notes.Where(n => n.Id != id).ToArray() });

    /// <summary>True when the price actually changed; a history entry is kept per change.</summary>
    public bool SetPrice(string keyId, int durationDays, int cents, DateTimeOffset now)
    {
        if (durationDays is not (7 or 15 or 30))
        {
            throw new ArgumentOutOfRangeException(nameof(durationDays), durationDays,
                "A reseller sells 7, 15 or 30-day keys only.");
        }
        // The upper bound is 65535 cents, so 65536 is rejected whatever the minimum for that
        // duration.
        if (cents < ResellerPricing.MinimumCents(durationDays) || cents > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(cents), cents,
                "Below the minimum the App enforces, or above what a key can carry.");
        }

        var changed = false;
        Change(book =>
        {
            // A reseller with no sheet gets a blank one under the key id as passed.
            var sheet = book.Prices.FirstOrDefault(p => SameReseller(p.KeyId, keyId))
                        ?? new ResellerPriceSheet(keyId, null, null, null, Array.Empty<PriceChange>());
            var previous = sheet.CentsFor(durationDays);
            if (previous == cents)
            {
                // Returning the same Book makes Change skip the write, and changed stays false.
                return book;
            }
            changed = true;
            // History is trimmed to the newest 50 entries, so the 51st change drops the oldest.
            var advanced = sheet with
            {
                History = sheet.History.Append(new PriceChange(now, durationDays, previous, cents))
                    .TakeLast(HistoryLength).ToArray(),
            };
            // The default arm can only be 30 because the duration was validated above.
            advanced = durationDays switch
            {
                7 => advanced with { WeekCents = cents },
                15 => advanced with { HalfMonthCents = cents },
                _ => advanced with { MonthCents = cents },
            };
            // All sheets matching the reseller in any letter case are replaced by the single
            // updated one, which moves to the end of the list.
            return book with
            {
                Prices = book.Prices.Where(p => !SameReseller(p.KeyId, keyId)).Append(advanced).ToArray(),
            };
        });
        return changed;
    }

    private static bool SameReseller(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string Clean(string text)
    {
        // A null text is treated as empty and rejected.
        var clean = (text ?? string.Empty).Trim();
        if (clean.Length == 0 || clean.Length > MaxTextLength)
        {
            throw new ArgumentException($"A note holds 1 to {MaxTextLength} characters.", nameof(text));
        }
        return clean;
    }

    private void Update(string id, Func<KeygenNote, KeygenNote> change) =>
        Change(book => book with
        {
            Notes = book.Notes.Select(n => n.Id == id ? change(n) : n).ToArray(),
        });

    private void Change(Func<Book, Book> change)
    {
        lock (_gate)
        {
            // The strict read makes a corrupt file throw here instead of being overwritten by an
            // empty book.
            var current = Read(strict: true);
            var next = change(current);
            if (!ReferenceEquals(current, next))
            {
                Write(next);
            }
        }
    }

    private Book Read(bool strict)
    {
        // A missing file is an empty book, so the first change creates it.
        if (!System.IO.File.Exists(File))
        {
            return Book.Empty;
        }
        try
        {
            // A document holding only the JSON literal null becomes an InvalidDataException.
            var book = JsonSerializer.Deserialize<Book>(System.IO.File.ReadAllText(File), Json)
                       ?? throw new InvalidDataException("The notebook is empty.");
            // Null entries, blank ids and missing history arrays are dropped or defaulted, so
            // later code can rely on them.
            return book with
            {
                Notes = (book.Notes ?? Array.Empty<KeygenNote>()).Where(n => n is not null && !string.IsNullOrEmpty(n.Id)).ToArray(),
                Prices = (book.Prices ?? Array.Empty<ResellerPriceSheet>())
                    .Where(p => p is not null && !string.IsNullOrEmpty(p.KeyId))
                    .Select(p => p with { History = p.History ?? Array.Empty<PriceChange>() })
                    .ToArray(),
            };
        }
        catch (Exception error) when (error is JsonException or InvalidDataException)
        {
            // Only parse failures land here; I/O errors propagate unchanged.
            if (strict)
            {
                throw new InvalidDataException(File + " cannot be read: it is kept as it is.", error);
            }
            return Book.Empty;
        }
    }

    private void Write(Book book)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(File))!);
        var tmp = File + ".tmp";
        // Writing to a temporary file and then moving it over the target means a partly written
        // file never carries the notebook's name.
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(book, Json));
        System.IO.File.Move(tmp, File, overwrite: true);
    }

    private sealed record Book(IReadOnlyList<KeygenNote> Notes, IReadOnlyList<ResellerPriceSheet> Prices)
    {
        /// <summary>
        /// One shared empty instance is used for a missing or unreadable file.
        /// </summary>
        public static Book Empty { get; } = new(Array.Empty<KeygenNote>(), Array.Empty<ResellerPriceSheet>());
    }
}
