/*
 * Defines the licensing ledger's records, which are monthly reseller sales reports and certificate
 * entries, and the per-user paths for the ledger file and a stored reseller credential.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraFen.Core.Licensing;

public sealed record LedgerReport(
    string KeyId,
    string ResellerName,
    int Year,
    int Month,
    int Sales,
    int PriceCents,
    int PublisherCents,
    int Anomalies,
    System.DateOnly ImportedOn,
    // Was an incoming reseller payment recorded against this report.
    bool CommissionReceived);

/// <summary>
/// System.Text.Json stores Kind as its enum member name rather than its number, so renaming a
/// CertificateKind member changes the saved text.
/// </summary>
public sealed record LedgerCertificate(
    string KeyId,
    string CertificateId,
    [property: JsonConverter(typeof(JsonStringEnumConverter<CertificateKind>))] CertificateKind Kind,
    System.DateOnly ValidFrom,
    System.DateOnly ValidUntil,
    System.DateTimeOffset SignedAt);

public static class KeygenPaths
{
    /// <summary>
    /// Evaluated once, on first use of the class.
    /// </summary>
    public static string Folder { get; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "SeldeVia", "EvraFen", "keygen");

    public static string Ledger => System.IO.Path.Combine(Folder, "ledger.json");

    public static string StoredCredential => System.IO.Path.Combine(Folder, "reseller.arxsudo");
}
