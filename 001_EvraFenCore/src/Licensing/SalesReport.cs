/*
 * A reseller's monthly report of the keys it sold: JSON carrying the reseller's certificate codes,
 * its key id and name, the month, one line per key and the reseller's signature (ECDSA P-256 over
 * SHA-256 of the report without its signature). The publisher checks the certificates, then the
 * signature, then each key, and lists what does not add up.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvraFen.Core.Licensing;

public static class SalesReport
{
    /// <summary>The signed report of the reseller's keys issued in the month.</summary>
    public static string Create(ResellerCredential credential, IEnumerable<LedgerKey> keys, int year, int month, DateTimeOffset now)
    {
        var lines = keys
            .Where(k => string.Equals(k.ResellerKeyId, credential.KeyId, StringComparison.OrdinalIgnoreCase)
                && k.IssuedOn.Year == year && k.IssuedOn.Month == month)
            .OrderBy(k => k.DurationDays).ThenBy(k => k.Sequence)
            .Select(k => new Line(k.Key, k.Client ?? string.Empty))
            .ToArray();
        var body = new Body([.. credential.Certificates.Select(c => c.ToCode())], credential.KeyId, credential.Name,
            year, month, now, lines);
        var signature = credential.Key.SignData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Signed(body, Convert.ToBase64String(signature)), new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Checks a report against the publisher's public key and lists its anomalies.</summary>
    public static ReportCheck Verify(string text, string? publicKey)
    {
        Signed? signed;
        try { signed = JsonSerializer.Deserialize<Signed>(text); }
        catch (JsonException) { signed = null; }
        if (signed?.Report is not { Lines: not null, Certificates: not null } body || signed.Signature is null)
            return Refused(ReportProblem.Unreadable);
        var certificates = body.Certificates.Select(code => ResellerCertificate.FromCode(code, publicKey)).ToList();
        if (certificates.Count == 0 || certificates.Any(c => c is null || c.KeyId != body.KeyId))
            return Refused(ReportProblem.NotGenuine);
        try
        {
            using var reseller = ResellerCertificate.PublicKeyOf(certificates[0]!);
            if (!reseller.VerifyData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)),
                    Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
                return Refused(ReportProblem.BadSignature);
        }
        catch (FormatException) { return Refused(ReportProblem.BadSignature); }

        var lines = new List<ReportLine>();
        var anomalies = new List<ReportAnomaly>();
        var serials = new HashSet<string>();
        foreach (var line in body.Lines)
        {
            var info = LicenseKey.Verify(line.Key, publicKey);
            if (info is null) { anomalies.Add(new(AnomalyCode.KeyInvalid, line.Key)); continue; }
            if (!string.Equals(info.ResellerId, body.KeyId, StringComparison.OrdinalIgnoreCase))
                anomalies.Add(new(AnomalyCode.KeyOtherReseller, info.Serial));
            else if (info.IssuedOn.Year != body.Year || info.IssuedOn.Month != body.Month)
                anomalies.Add(new(AnomalyCode.KeyOtherMonth, info.Serial));
            else if (!serials.Add(info.Serial))
                anomalies.Add(new(AnomalyCode.DuplicateSerial, info.Serial));
            else
            {
                var price = info.PriceCents ?? 0;
                lines.Add(new ReportLine(info.Serial, info.DurationDays ?? 0, info.Sequence ?? 0, line.Client, price,
                    ResellerPricing.PublisherCents(price)));
            }
        }
        // Sequences run from 1 per certificate and term; a number skipped in the report is a key
        // sold and left out.
        foreach (var term in lines.GroupBy(l => l.DurationDays))
        {
            var seen = term.Select(l => l.Sequence).ToHashSet();
            foreach (var missing in Enumerable.Range(1, seen.Max()).Where(n => !seen.Contains(n)))
                anomalies.Add(new(AnomalyCode.MissingNumber, $"{term.Key}/{missing}"));
        }
        return new ReportCheck(ReportProblem.None, body.KeyId, body.Name, body.Year, body.Month, lines, anomalies);
    }

    private static ReportCheck Refused(ReportProblem problem) => new(problem, null, null, 0, 0, [], []);

    private sealed record Line(string Key, string Client);

    private sealed record Body(string[]? Certificates, string KeyId, string Name, int Year, int Month,
        DateTimeOffset CreatedAt, Line[]? Lines);

    private sealed record Signed(Body? Report, string? Signature);
}
