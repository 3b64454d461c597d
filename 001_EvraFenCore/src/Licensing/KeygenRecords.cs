using System.Text.Json.Serialization;

namespace EvraFen.Core.Licensing;

/// <summary>
/// One issued key as the ledger keeps it. Money amounts are whole cents; a publisher key has no
/// reseller key id, client or payment.
/// </summary>
public sealed record LedgerKey(
    string Serial,
    string Issuer,
    int? DurationDays,
    DateOnly IssuedOn,
    int? Sequence,
    string Key,
    string? Note)
{
    public string? ResellerKeyId { get; init; }
    public int? PriceCents { get; init; }
    public string? Client { get; init; }
    public string? Payment { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter<SaleStatus>))]
    public SaleStatus Status { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter<LicenseEdition>))]
    public LicenseEdition Edition { get; init; }

    public int? TrialHours { get; init; }
}

/// <summary>A reseller the publisher created: its key id, name, public point and quotas.</summary>
public sealed record LedgerReseller(
    string KeyId,
    string Name,
    string PublicPoint,
    DateOnly CreatedOn,
    int WeekQuota,
    int HalfMonthQuota,
    int MonthQuota);

/// <summary>Who a reseller's key went to, how it was paid, its price and whether it is paid.</summary>
public sealed record SaleDetails(string Client, string Payment, int PriceCents, SaleStatus Status);

/// <summary>Keys used and allowed under the certificate in force, for one term.</summary>
public sealed record QuotaStatus(int Used, int Limit)
{
    public int Remaining => Math.Max(0, Limit - Used);
}

/// <summary>The keys forged, or why none were.</summary>
public sealed record ForgeResult(KeygenRefusal Refusal, IReadOnlyList<ForgedKey> Keys);

/// <summary>A new reseller: its credential file text, the passphrase that opens it and its first certificate.</summary>
public sealed record ResellerCreation(string Name, string CredentialText, string Passphrase, ResellerCertificate Certificate);

/// <summary>One sale line of a reseller's monthly report.</summary>
public sealed record ReportLine(string Serial, int DurationDays, int Sequence, string Client, int PriceCents, int PublisherCents);

/// <summary>A problem found in a report, with what it concerns.</summary>
public sealed record ReportAnomaly(AnomalyCode Code, string Detail);

/// <summary>The outcome of checking a reseller's report file.</summary>
public sealed record ReportCheck(
    ReportProblem Problem,
    string? KeyId,
    string? ResellerName,
    int Year,
    int Month,
    IReadOnlyList<ReportLine> Lines,
    IReadOnlyList<ReportAnomaly> Anomalies)
{
    public bool IsGenuine => Problem == ReportProblem.None;
    public int PriceCents => Lines.Sum(l => l.PriceCents);
    public int PublisherCents => Lines.Sum(l => l.PublisherCents);
}
