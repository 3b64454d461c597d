/*
 * Carries out key generation for one signed-in identity, either the publisher holding its signing
 * key or a reseller holding a credential. Check decides whether a request may go ahead, and Forge
 * repeats that check, issues the keys and records them in the ledger. The publisher also creates
 * resellers, signs renewal and reset certificates, and imports sales reports. A reseller imports
 * certificate codes and exports monthly reports. The ledger is dereferenced without a null check
 * wherever it is used, and the clock given at construction drives every date the session stamps.
 */
using System.Security.Cryptography;

namespace EvraFen.Core.Licensing;

public sealed class KeygenSession : IDisposable
{
    /// <summary>
    /// Upper bound for the number of keys in one request; Check refuses anything outside 1 to
    /// MaxCount.
    /// </summary>
    public const int MaxCount = 100;

    private readonly ECDsa? _publisher;
    private readonly ResellerCredential? _credential;
    private readonly string? _credentialFile;
    private readonly string? _publicKey;
    private readonly Func<DateTimeOffset> _now;

    private KeygenSession(KeygenRole role, ECDsa? publisher, ResellerCredential? credential, string? credentialFile, KeygenLedger? ledger, Func<DateTimeOffset>? now, string? publicKey)
    {
        Role = role;
        _publisher = publisher;
        _credential = credential;
        _credentialFile = credentialFile;
        // When no public key is passed in, it is derived from the publisher key as Base64
        // SubjectPublicKeyInfo. A reseller session without one keeps null.
        _publicKey = publicKey ?? (publisher is null ? null : Convert.ToBase64String(publisher.ExportSubjectPublicKeyInfo()));
        Ledger = ledger;
        // The clock can be injected, so tests can fix Today and every derived certificate date.
        _now = now ?? (() => DateTimeOffset.Now);
    }

    public KeygenRole Role { get; }
    public KeygenLedger? Ledger { get; }

    public string? ResellerName => _credential?.Name;
    public string? ResellerKeyId => _credential?.KeyId;
    public ResellerCertificate? Certificate => _credential?.Current(Today);
    public DateOnly? CoveredUntil => _credential?.CoveredUntil;

    public DateTimeOffset Now => _now();
    /// <summary>
    /// Today uses the local calendar date of Now, not the UTC one.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(Now.LocalDateTime);

    public static KeygenSession ForPublisher(ECDsa publisher, KeygenLedger? ledger, Func<DateTimeOffset>? now = null) =>
        new(KeygenRole.Publisher, publisher, null, null, ledger, now, null);

    public static KeygenSession ForReseller(ResellerCredential credential, KeygenLedger? ledger, string? credentialFile = null, Func<DateTimeOffset>? now = null, string? publicKey = null) =>
        new(KeygenRole.Reseller, null, credential, credentialFile, ledger, now, publicKey);

    /// <summary>
    /// Disposes whichever key material this session holds. A credential handed to ForReseller is
    /// owned by the session from then on.
    /// </summary>
    public void Dispose()
    {
        _publisher?.Dispose();
        _credential?.Dispose();
    }

    /// <summary>
    /// The publisher may issue a null term or any term from 1 to 3650 days. A reseller may only
    /// issue 7, 15 or 30 days, so a null term is refused for resellers.
    /// </summary>
    public bool Allows(int? durationDays) => Role == KeygenRole.Publisher ? durationDays is null or (>= 1 and <= 3650) : durationDays is 7 or 15 or 30;

    /// <summary>
    /// Returns null when the reseller has no certificate valid today; for the publisher,
    /// Certificate is always null.
    /// </summary>
    public QuotaStatus? Quota(int durationDays)
    {
        var certificate = Certificate;
        return certificate is null ? null : new QuotaStatus(Ledger!.Used(certificate.Id, durationDays), certificate.QuotaFor(durationDays));
    }

    /// <summary>
    /// The order of the tests decides which refusal is reported. The publisher is released right
    /// after the term test, so the sale, price and quota tests apply to resellers only.
    /// </summary>
    public KeygenRefusal Check(int? durationDays, int count, SaleDetails? sale = null)
    {
        if (count is < 1 or > MaxCount)
        {
            return KeygenRefusal.CountOutOfRange;
        }

        if (!Allows(durationDays))
        {
            return KeygenRefusal.TermNotAllowed;
        }

        if (Role == KeygenRole.Publisher)
        {
            return KeygenRefusal.None;
        }

        // The term cannot be null here, because Allows rejected a null term for resellers.
        var term = durationDays!.Value;

        if (Certificate is null)
        {
            return KeygenRefusal.NoCertificate;
        }

        if (string.IsNullOrWhiteSpace(sale?.Client))
        {
            return KeygenRefusal.ClientMissing;
        }

        if (string.IsNullOrWhiteSpace(sale!.Payment))
        {
            return KeygenRefusal.PaymentMissing;
        }

        // A price above 65535 cents is also reported as PriceTooLow.
        if (sale.PriceCents < ResellerPricing.MinimumCents(term) || sale.PriceCents > System.UInt16.MaxValue)
        {
            return KeygenRefusal.PriceTooLow;
        }

        // For example, if Remaining is 2 and count is 3, the request is refused as a whole; no
        // partial batch is issued.
        return Quota(term)!.Remaining < count ? KeygenRefusal.QuotaReached : KeygenRefusal.None;
    }

    public ForgeResult Forge(int? durationDays, int count, string? note = null, SaleDetails? sale = null)
    {
        var refusal = Check(durationDays, count, sale);
        if (refusal != KeygenRefusal.None)
        {
            return new ForgeResult(refusal, Array.Empty<ForgedKey>());
        }

        var today = Today;
        var keys = new List<ForgedKey>(count);
        string issuer;

        if (_credential is not null)
        {
            var certificate = Certificate!;
            var term = durationDays!.Value;
            // Check counted distinct sequences, but new numbers continue after the highest one, so
            // gaps can exhaust the quota sooner. With a quota of 15 and next sequence 14, count 2
            // ends at 15 and passes, while count 3 ends at 16 and is refused.
            var nextSequence = Ledger!.NextSequence(certificate.Id, term);
            if (nextSequence + count - 1 > certificate.QuotaFor(term))
            {
                return new ForgeResult(KeygenRefusal.QuotaReached, Array.Empty<ForgedKey>());
            }

            for (var i = 0; i < count; i++)
            {
                keys.Add(LicenseKey.IssueReseller(_credential.Key, certificate, today, term, nextSequence + i, sale!.PriceCents));
            }

            issuer = certificate.Id;
        }
        else
        {
            for (var i = 0; i < count; i++)
            {
                keys.Add(LicenseKey.IssuePublisher(_publisher!, today, durationDays));
            }

            // Publisher keys are recorded with the issuer "ROOT" and without a reseller key id.
            issuer = "ROOT";
        }

        // A blank note is stored as null, any other note trimmed.
        var cleanNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        Ledger!.Add(keys.Select(k => new LedgerKey(k.Info.Serial, issuer, k.Info.DurationDays, k.Info.IssuedOn, k.Info.Sequence, k.Text, cleanNote)
        {
            ResellerKeyId = _credential?.KeyId,
            PriceCents = k.Info.PriceCents,
            Client = sale?.Client.Trim(),
            Payment = sale?.Payment.Trim(),
            Status = sale?.Status ?? SaleStatus.Paid,
        }));
        return new ForgeResult(KeygenRefusal.None, keys);
    }

    /// <summary>
    /// Creates a credential valid until the end of the current month, protected by a newly
    /// generated passphrase. It records the reseller with its quotas, then its first certificate,
    /// in two separate ledger writes. The credential is disposed before returning, so only its file
    /// text, the passphrase and the certificate leave this method.
    /// </summary>
    public ResellerCreation CreateReseller(string name, int weekQuota = 30, int halfMonthQuota = 20, int monthQuota = 15)
    {
        var publisher = RequirePublisher();
        var now = Now;
        var today = Today;
        var passphrase = ResellerCredential.NewPassphrase();
        var (credential, text) = ResellerCredential.Create(publisher, name, now, today, ResellerCertificate.EndOfMonth(today), weekQuota, halfMonthQuota, monthQuota, passphrase);
        using (credential)
        {
            var certificate = credential.Certificates[0];
            Ledger!.Add(new LedgerReseller(certificate.KeyId, credential.Name, certificate.PublicPoint, today, weekQuota, halfMonthQuota, monthQuota));
            Ledger.Add(new LedgerCertificate(certificate.KeyId, certificate.Id, certificate.Kind, certificate.ValidFrom, certificate.ValidUntil, certificate.SignedAt));
            return new ResellerCreation(credential.Name, text, passphrase, certificate);
        }
    }

    public ResellerCertificate Renew(string keyId, DateOnly? month = null)
    {
        var reseller = RequireReseller(keyId);
        // Without a month, the target is the 1st of the following month. A given month is moved to
        // its 1st, so any day of it yields the same whole-month certificate.
        var target = month ?? new DateOnly(Today.Year, Today.Month, 1).AddMonths(1);
        var from = new DateOnly(target.Year, target.Month, 1);
        return Sign(reseller, CertificateKind.Renewal, from, ResellerCertificate.EndOfMonth(from));
    }

    public ResellerCertificate Reset(string keyId)
    {
        var reseller = RequireReseller(keyId);
        // A reset certificate runs from today to the end of the current month.
        return Sign(reseller, CertificateKind.Reset, Today, ResellerCertificate.EndOfMonth(Today));
    }

    /// <summary>
    /// Only a report that verifies as genuine against the publisher key is stored. Its commission
    /// flag starts false, but Put keeps a flag already received for the same key and month.
    /// </summary>
    public ReportCheck ImportReport(string fileText)
    {
        RequirePublisher();
        var check = SalesReport.Verify(fileText, _publicKey);
        if (check.IsGenuine)
        {
            Ledger!.Put(new LedgerReport(check.KeyId!, check.ResellerName!, check.Year, check.Month, check.Lines.Count, check.PriceCents, check.PublisherCents, check.Anomalies.Count, Today, false));
        }

        return check;
    }

    /// <summary>
    /// The file is written only when the code was added and a file path is known. If saving fails,
    /// NotSaved is returned even though the credential in memory already holds the code.
    /// </summary>
    public CodeImport ImportCode(string code)
    {
        var credential = _credential ?? throw new InvalidOperationException("Only a reseller imports a certificate code.");
        var status = credential.Add(code, Now, _publicKey);
        if (status != CodeImport.Added || _credentialFile is null)
        {
            return status;
        }

        try
        {
            File.WriteAllText(_credentialFile, credential.ToFileText());
            return status;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return CodeImport.NotSaved;
        }
    }

    public string ExportReport(int year, int month) =>
        SalesReport.Create(_credential ?? throw new InvalidOperationException("Only a reseller exports a report."),
                           Ledger!.Keys, year, month, Now);

    private ECDsa RequirePublisher() => _publisher ?? throw new InvalidOperationException("Only the publisher does this.");

    /// <summary>
    /// Looks the reseller up by key id without regard to case and throws when it is not in the
    /// book.
    /// </summary>
    private LedgerReseller RequireReseller(string keyId) =>
        Ledger!.Resellers.FirstOrDefault(r => string.Equals(r.KeyId, keyId, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("This reseller is not in the book.");

    /// <summary>
    /// The reseller's public point is stored as hex, and the quotas copied into the certificate are
    /// the ones recorded when the reseller was created. The new certificate is written to the
    /// ledger before it is returned.
    /// </summary>
    private ResellerCertificate Sign(LedgerReseller reseller, CertificateKind kind, DateOnly from, DateOnly until)
    {
        var publisher = RequirePublisher();
        var certificate = ResellerCertificate.Create(publisher, Convert.FromHexString(reseller.PublicPoint), kind, Now, from, until, reseller.WeekQuota, reseller.HalfMonthQuota, reseller.MonthQuota);
        Ledger!.Add(new LedgerCertificate(reseller.KeyId, certificate.Id, kind, from, until, certificate.SignedAt));
        return certificate;
    }
}
