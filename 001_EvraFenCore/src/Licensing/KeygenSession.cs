/*
 * Runs one issuing session for either the publisher or a reseller. The two factory methods fix the
 * role and the signing material, and Check gates every request by count, term, certificate, sale
 * details and remaining quota. Forge then signs the keys and writes them to the ledger. The
 * publisher side also creates resellers, signs renewal and reset certificates through Sign, issues
 * the 48-hour test key and imports verified monthly reports. The reseller side imports certificate
 * codes into its credential and exports its report. Every date comes from the injectable clock, so
 * Today and the certificate in force follow whatever clock is passed in.
 */
using System.IO;
using System.Security.Cryptography;

namespace EvraFen.Core.Licensing;

/// <summary>
/// One open session of Keygen. Holds the issuing key, which is either the
/// publisher's or the one a reseller's credential unwraps, and the ledger
/// every forged key is recorded in.
/// </summary>
public sealed partial class KeygenSession : IDisposable
{
    /// <summary>
    /// Upper bound of a single Check or Forge request; a count of 0, or of more than 100, is
    /// refused as CountOutOfRange.
    /// </summary>
    public const int MaxCount = 100;

    private readonly ECDsa? _publisher;
    private readonly ResellerCredential? _credential;
    private readonly string? _credentialFile;
    private readonly string? _publicKey;
    /// <summary>
    /// Clock behind Now, Today and the certificate lookup; it defaults to the system clock, and a
    /// supplied function lets a caller fix the date.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    private KeygenSession(KeygenRole role, ECDsa? publisher, ResellerCredential? credential,
        string? credentialFile, KeygenLedger ledger, Func<DateTimeOffset>? now, string? publicKey)
    {
        Role = role;
        _publisher = publisher;
        _credential = credential;
        _credentialFile = credentialFile;
        // For the publisher, the public key is derived from its own signing key as Base64
        // SubjectPublicKeyInfo unless one is passed; for a reseller it stays null unless given.
        // ImportCode and ImportReport pass this key on for checking.
        _publicKey = publicKey ?? (publisher == null ? null :
            Convert.ToBase64String(publisher.ExportSubjectPublicKeyInfo()));
        Ledger = ledger;
        _now = now ?? (static () => DateTimeOffset.Now);
    }

    public KeygenRole Role { get; }
    public KeygenLedger Ledger { get; }

    public string? ResellerName => _credential?.Name;
    public string? ResellerKeyId => _credential?.KeyId;
    /// <summary>
    /// Looked up again on each read against Today, so a session left open past a month's end finds
    /// the next certificate, or none.
    /// </summary>
    public ResellerCertificate? Certificate => _credential?.Current(Today);

    /// <summary>
    /// The date a reseller's certificates run to, or null at the publisher's.
    /// </summary>
    public DateOnly? CoveredUntil => _credential?.CoveredUntil;
    public DateTimeOffset Now => _now();
    /// <summary>
    /// Today is taken in local time, so the day boundary for quotas and certificates follows the
    /// machine's time zone, not UTC.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(Now.LocalDateTime);

    public static KeygenSession ForPublisher(ECDsa publisher, KeygenLedger ledger,
        Func<DateTimeOffset>? now = null) =>
        new(KeygenRole.Publisher, publisher, null, null, ledger, now, null);

    /// <summary>
    /// A reseller's Keygen holds no publisher key. It holds a credential, which
    /// carries the reseller's own signing key, and optionally a public key with
    /// which it checks a certificate code.
    /// </summary>
    public static KeygenSession ForReseller(ResellerCredential credential, KeygenLedger ledger,
        string? credentialFile = null, Func<DateTimeOffset>? now = null, string? publicKey = null) =>
        new(KeygenRole.Reseller, null, credential, credentialFile, ledger, now, publicKey);

    public void Dispose()
    {
        // Disposes the publisher key and the credential, so the session must not be used
        // afterwards.
        _publisher?.Dispose();
        _credential?.Dispose();
    }

    /// <summary>The sheet for one term, or null where no certificate covers today.</summary>
    public QuotaStatus Quota(int durationDays)
    {
        ResellerCertificate? certificate = Certificate;
        // Callers must test for null: it comes back at the publisher's session or when no
        // certificate covers today, and Check tests Certificate before it calls this.
        if (certificate == null) return null!;
        // Pairs the ledger's count of keys already issued under this certificate and term with the
        // certificate's quota for that term.
        return new QuotaStatus(Ledger.Used(certificate.Id, durationDays),
            certificate.QuotaFor(durationDays));
    }

    /// <summary>
    /// Whether a term may be forged at all. The publisher makes any term from
    /// one day to ten years, or a key without a term; a reseller makes only
    /// the terms of 7, 15 and 30 days.
    /// </summary>
    public bool Allows(int? durationDays) => Role switch
    {
        // The publisher: any term, and none at all.
        KeygenRole.Publisher => durationDays is null or (>= 1 and <= 3650),

        // A reseller: only terms he is stocked for.
        _ => durationDays is 7 or 15 or 30,
    };

    /// <summary>Why this would not be forged, or None if it may be.</summary>
    public KeygenRefusal Check(int? durationDays, int count, SaleDetails? sale = null)
    {
        if (count is < 1 or > MaxCount) return KeygenRefusal.CountOutOfRange;
        if (!Allows(durationDays)) return KeygenRefusal.TermNotAllowed;
        // The publisher needs no certificate, sale details or quota, so a valid count and term are
        // enough.
        if (Role == KeygenRole.Publisher) return KeygenRefusal.None;

        // Never null here, because Allows has already limited a reseller to 7, 15 or 30.
        int term = durationDays!.Value;
        if (Certificate == null) return KeygenRefusal.NoCertificate;

        // The sale details are asked for before anything is forged, so that no
        // key ever stands without the record of who it went to and how it was
        // paid for.
        if (string.IsNullOrWhiteSpace(sale?.Client)) return KeygenRefusal.ClientMissing;
        // The previous line already returned when sale was null, so sale is not null from here on.
        if (string.IsNullOrWhiteSpace(sale!.Payment)) return KeygenRefusal.PaymentMissing;
        // The price must reach the term's minimum and must fit in an unsigned 16-bit value.
        if (sale.PriceCents < ResellerPricing.MinimumCents(term) ||
            sale.PriceCents > ushort.MaxValue) return KeygenRefusal.PriceTooLow;

        // Example: a month quota of 15 with 13 used leaves 2, so a request for 3 keys is refused
        // whole rather than filled in part.
        return Quota(term).Remaining >= count ? KeygenRefusal.None : KeygenRefusal.QuotaReached;
    }

    /// <summary>
    /// Signs count keys of one term and records them in the ledger, each with
    /// the note and the sale details.
    /// </summary>
    public ForgeResult Forge(int? durationDays, int count, string? note = null,
        SaleDetails? sale = null)
    {
        KeygenRefusal refusal = Check(durationDays, count, sale);
        if (refusal != KeygenRefusal.None)
            return new ForgeResult(refusal, Array.Empty<ForgedKey>());

        // Read once, so every key in the lot carries the same issue date even if the clock passes
        // midnight during the loop.
        DateOnly today = Today;
        var forged = new List<ForgedKey>(count);
        string issuer;

        if (_credential != null)
        {
            ResellerCertificate certificate = Certificate!;
            int term = durationDays!.Value;
            // Sequence numbers run on per certificate and term. Example: with next at 14 and count
            // 2, keys 14 and 15 are made, and 14 + 2 − 1 = 15 is still within a month quota of 15.
            int next = Ledger.NextSequence(certificate.Id, term);

            // A defensive check: Check already confirms the stock will cover
            // this lot, but the sequence numbers must never run past the
            // certificate's own stock.
            if (next + count - 1 > certificate.QuotaFor(term))
                return new ForgeResult(KeygenRefusal.QuotaReached, Array.Empty<ForgedKey>());

            // Each key is signed with the reseller's own key and carries the certificate, its
            // sequence number and the sale price.
            for (int i = 0; i < count; i++)
                forged.Add(LicenseKey.IssueReseller(_credential.Key, certificate, today, term,
                    next + i, sale!.PriceCents));

            issuer = certificate.Id;
        }
        else
        {
            // Publisher keys carry no sequence or price, and they have no term when durationDays
            // is null.
            for (int i = 0; i < count; i++)
                forged.Add(LicenseKey.IssuePublisher(_publisher!, today, durationDays));
            // ROOT stands in the ledger's issuer column where a reseller key would have its
            // certificate id.
            issuer = "ROOT";
        }

        // A blank note is stored as null and any other note is trimmed.
        string? cleanNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // The ledger is written only after the whole lot is signed. The status defaults to Paid
        // when none is given, and publisher keys get no reseller key id, client or payment.
        Ledger.Add(forged.Select(k => new LedgerKey(
            k.Info.Serial, issuer, k.Info.DurationDays, k.Info.IssuedOn,
            k.Info.Sequence, k.Text, cleanNote)
        { ResellerKeyId = _credential?.KeyId, PriceCents = k.Info.PriceCents,
          Client = sale?.Client.Trim(), Payment = sale?.Payment.Trim(),
          Status = sale?.Status ?? SaleStatus.Paid }));

        return new ForgeResult(KeygenRefusal.None, forged);
    }

    /// <summary>
    /// The Test key. Forged under the publisher's key alone, for a 48-hour
    /// trial: names no one, is signed by the root, and is refused in a
    /// reseller's session.
    /// </summary>
    public ForgeResult ForgeTest(string? note = null)
    {
        if (Role != KeygenRole.Publisher)
            return new ForgeResult(KeygenRefusal.TermNotAllowed, Array.Empty<ForgedKey>());

        // The trial runs 48 hours from issue. Its ledger row has no term or sequence and records
        // the Test edition and the trial hours instead.
        ForgedKey forged = LicenseKey.IssueTest(RequirePublisher(), Today, 48);
        Ledger.Add(new[] { new LedgerKey(forged.Info.Serial, "ROOT", null,
            forged.Info.IssuedOn, null, forged.Text,
            string.IsNullOrWhiteSpace(note) ? null : note.Trim()) { Status = SaleStatus.Paid,
            Edition = LicenseEdition.Test, TrialHours = forged.Info.TrialHours } });
        return new ForgeResult(KeygenRefusal.None, new[] { forged });
    }

    /// <summary>
    /// Creates a reseller's credential, signs their first certificate, which
    /// runs to the end of this month, and returns the pass-phrase that unlocks
    /// the credential.
    /// </summary>
    public ResellerCreation CreateReseller(string name, int weekQuota = 30,
        int halfMonthQuota = 20, int monthQuota = 15)
    {
        ECDsa publisher = RequirePublisher();
        DateTimeOffset now = Now;
        DateOnly today = Today;
        // The pass-phrase is made here, locks the new credential in Create, and is handed back to
        // the caller in ResellerCreation.
        string passphrase = ResellerCredential.NewPassphrase();

        (ResellerCredential created, string handle) = ResellerCredential.Create(publisher, name, now, today,
            ResellerCertificate.EndOfMonth(today), weekQuota, halfMonthQuota, monthQuota, passphrase);
        // The credential is disposed when this block ends; only its name, the handle, the
        // pass-phrase and the first certificate leave the method.
        using (created)
        {
            ResellerCertificate certificate = created.Certificates[0];
            // The reseller row keeps the public point and the three quotas, which Renew and Reset
            // later reuse through Sign.
            Ledger.Add(new LedgerReseller(certificate.KeyId, created.Name, certificate.PublicPoint,
                today, weekQuota, halfMonthQuota, monthQuota));
            Ledger.Add(new LedgerCertificate(certificate.KeyId, certificate.Id, certificate.Kind,
                certificate.ValidFrom, certificate.ValidUntil, certificate.SignedAt));
            return new ResellerCreation(created.Name, handle, passphrase, certificate);
        }
    }

    /// <summary>
    /// The publisher signs a fresh certificate for a whole month. The month
    /// defaults to next month.
    /// </summary>
    public ResellerCertificate Renew(string keyId, DateOnly? month = null)
    {
        LedgerReseller reseller = RequireReseller(keyId);
        DateOnly start = month ?? new DateOnly(Today.Year, Today.Month, 1).AddMonths(1);
        // A given date is cut back to the first day of its month, so any day of a month yields a
        // certificate for that whole month; with no month given, the month after Today is used.
        DateOnly first = new(start.Year, start.Month, 1);
        return Sign(reseller, CertificateKind.Renewal, first, ResellerCertificate.EndOfMonth(first));
    }

    /// <summary>
    /// Signs a reset certificate that runs from today to the end of this month.
    /// </summary>
    public ResellerCertificate Reset(string keyId)
    {
        LedgerReseller reseller = RequireReseller(keyId);
        // Unlike Renew, a reset starts today, so it covers only the rest of the current month.
        return Sign(reseller, CertificateKind.Reset, Today,
            ResellerCertificate.EndOfMonth(Today));
    }

    /// <summary>
    /// Imports a reseller's report file and enters its totals. The file is
    /// checked before anything is taken from it, and the ledger puts the
    /// month's report in place.
    /// </summary>
    public ReportCheck ImportReport(string fileText)
    {
        // Called only for its throw, so importing is refused outside the publisher's session,
        // where _publicKey comes from the publisher's key.
        RequirePublisher();
        ReportCheck checked_ = SalesReport.Verify(fileText, _publicKey);
        // A report that fails verification is returned as it is, and nothing enters the ledger.
        if (!checked_.IsGenuine) return checked_;

        // Only totals are stored: the line count, the price and publisher sums, the anomaly count
        // and today's import date, with the last field starting as false.
        Ledger.Put(new LedgerReport(checked_.KeyId, checked_.ResellerName,
            checked_.Year, checked_.Month, checked_.Lines.Count,
            checked_.PriceCents, checked_.PublisherCents, checked_.Anomalies.Count, Today,
            false));
        return checked_;
    }

    /// <summary>
    /// The reseller adds a certificate code to their credential, and the
    /// credential file is saved where there is one.
    /// </summary>
    public CodeImport ImportCode(string code)
    {
        ResellerCredential credential = _credential ??
            throw new InvalidOperationException("Only a reseller imports a certificate code.");
        CodeImport adopted = credential.Add(code, Now, _publicKey);
        // Nothing is written when the code was not imported or the session has no credential file;
        // the import result is then returned as it is.
        if (adopted != CodeImport.Added || _credentialFile == null) return adopted;

        // The file is replaced only once the certificate has been checked.
        try { File.WriteAllText(_credentialFile, credential.ToFileText()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed write is reported as NotSaved instead of an exception; other exception
            // types still propagate.
            return CodeImport.NotSaved;
        }
        return adopted;
    }

    /// <summary>The report file a reseller gives the publisher.</summary>
    public string ExportReport(int year, int month)
    {
        ResellerCredential credential = _credential ??
            throw new InvalidOperationException("Only a reseller exports a report.");
        // Passes the credential and every key in the ledger; year and month choose the period, and
        // Now stamps the report.
        return SalesReport.Create(credential, Ledger.Keys, year, month, Now);
    }

    private ECDsa RequirePublisher() =>
        _publisher ?? throw new InvalidOperationException("Only the publisher does this.");

    /// <summary>
    /// Key ids match regardless of case, and the first match is taken.
    /// </summary>
    private LedgerReseller RequireReseller(string keyId) =>
        Ledger.Resellers.FirstOrDefault(r =>
            string.Equals(r.KeyId, keyId, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("This reseller is not in the book.");

    private ResellerCertificate Sign(LedgerReseller reseller, CertificateKind kind,
        DateOnly from, DateOnly until)
    {
        // The reseller's public point is stored as hex and decoded here, and the quotas come from
        // the reseller row, not from earlier certificates.
        var certificate = ResellerCertificate.Create(RequirePublisher(),
            Convert.FromHexString(reseller.PublicPoint), kind, Now, from, until,
            reseller.WeekQuota, reseller.HalfMonthQuota, reseller.MonthQuota);
        // Each signed certificate is recorded in the ledger before it is returned.
        Ledger.Add(new LedgerCertificate(reseller.KeyId, certificate.Id, kind,
            from, until, certificate.SignedAt));
        return certificate;
    }
}
