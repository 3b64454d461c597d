/*
 * A reseller's credential: its name, its own signing key kept as a passphrase-encrypted PKCS#8 PEM,
 * and the certificates the publisher signed for that key, as codes. The file is JSON. It opens
 * only with the passphrase, and only when every certificate carries the publisher's signature over
 * this very key.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace EvraFen.Core.Licensing;

public sealed class ResellerCredential : IDisposable
{
    private static readonly PbeParameters Protection = new(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000);
    private readonly string _lockedKey;
    private readonly List<ResellerCertificate> _certificates;

    private ResellerCredential(string name, ECDsa key, string lockedKey, List<ResellerCertificate> certificates)
    {
        Name = name;
        Key = key;
        _lockedKey = lockedKey;
        _certificates = certificates;
    }

    public string Name { get; }

    /// <summary>The reseller's signing key, unwrapped by the passphrase.</summary>
    public ECDsa Key { get; }

    public IReadOnlyList<ResellerCertificate> Certificates => _certificates;

    public string KeyId => _certificates[0].KeyId;

    /// <summary>The last day any certificate runs to.</summary>
    public DateOnly? CoveredUntil => _certificates.Count == 0 ? null : _certificates.Max(c => c.ValidUntil);

    /// <summary>The certificate covering the day, the latest signed first; null when none does.</summary>
    public ResellerCertificate? Current(DateOnly today) =>
        _certificates.Where(c => c.Covers(today)).OrderByDescending(c => c.SignedAt).FirstOrDefault();

    /// <summary>A passphrase of five groups of random Base32 characters.</summary>
    public static string NewPassphrase() => LicenseKey.Encode(string.Empty, RandomNumberGenerator.GetBytes(15));

    /// <summary>
    /// The publisher makes a reseller: a new signing key, locked with the passphrase, and its first
    /// certificate. Returns the credential and its file text.
    /// </summary>
    public static (ResellerCredential Credential, string Text) Create(ECDsa publisher, string name, DateTimeOffset now,
        DateOnly from, DateOnly until, int weekQuota, int halfMonthQuota, int monthQuota, string passphrase)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var point = key.ExportParameters(false).Q;
        var certificate = ResellerCertificate.Create(publisher, [.. point.X!, .. point.Y!], CertificateKind.Access,
            now, from, until, weekQuota, halfMonthQuota, monthQuota);
        var credential = new ResellerCredential(name.Trim(), key, key.ExportEncryptedPkcs8PrivateKeyPem(passphrase, Protection), [certificate]);
        return (credential, credential.ToFileText());
    }

    public static CredentialStatus Open(string text, string passphrase, out ResellerCredential? credential, string? publicKey = null)
    {
        credential = null;
        string? name, locked;
        string[] codes;
        try
        {
            var file = JsonSerializer.Deserialize<FileForm>(text);
            (name, locked, codes) = (file?.Name, file?.Key, file?.Certificates ?? []);
        }
        catch (JsonException) { return CredentialStatus.Unreadable; }
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(locked)) return CredentialStatus.Unreadable;

        var key = ECDsa.Create();
        try { key.ImportFromEncryptedPem(locked, passphrase); }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            key.Dispose();
            return CredentialStatus.WrongPassphrase;
        }
        var point = key.ExportParameters(false).Q;
        var own = Convert.ToHexString([.. point.X!, .. point.Y!]);
        var certificates = codes.Select(code => ResellerCertificate.FromCode(code, publicKey)).ToList();
        if (certificates.Count == 0 || certificates.Any(c => c is null || c.PublicPoint != own))
        {
            key.Dispose();
            return CredentialStatus.NotGenuine;
        }
        credential = new ResellerCredential(name, key, locked, certificates!);
        return CredentialStatus.Opened;
    }

    /// <summary>Adds a certificate code the publisher sent, once it checks out.</summary>
    public CodeImport Add(string code, DateTimeOffset now, string? publicKey)
    {
        if (ResellerCertificate.FromCode(code, publicKey) is not { } certificate) return CodeImport.NotGenuine;
        if (certificate.PublicPoint != _certificates[0].PublicPoint) return CodeImport.OtherReseller;
        if (certificate.Kind == CertificateKind.Reset && now > certificate.SignedAt + ResellerCertificate.ResetLifetime)
            return CodeImport.ResetExpired;
        if (_certificates.Any(c => c.Id == certificate.Id)) return CodeImport.AlreadyKnown;
        _certificates.Add(certificate);
        return CodeImport.Added;
    }

    /// <summary>The credential file: the key stays locked with the passphrase it was made with.</summary>
    public string ToFileText() => JsonSerializer.Serialize(
        new FileForm(Name, _lockedKey, [.. _certificates.Select(c => c.ToCode())]),
        new JsonSerializerOptions { WriteIndented = true });

    public void Dispose() => Key.Dispose();

    private sealed record FileForm(string? Name, string? Key, string[]? Certificates);
}
