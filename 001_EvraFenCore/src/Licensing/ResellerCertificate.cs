/*
 * The publisher's signature over one reseller's public key for a span of days, with the quota of
 * keys it may sign per term. Encoded, big-endian: kind, the public point (x then y, 32 bytes each),
 * the signing instant in Unix seconds, the first and last day numbers, then the week, half-month
 * and month quotas. The signature is ECDSA P-256 (r then s) over SHA-256 of "GALROZA-CERT-1" and
 * the encoding; a certificate travels as the encoding followed by the signature.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace EvraFen.Core.Licensing;

public sealed record ResellerCertificate(
    CertificateKind Kind,
    string PublicPoint,
    DateTimeOffset SignedAt,
    DateOnly ValidFrom,
    DateOnly ValidUntil,
    int WeekQuota,
    int HalfMonthQuota,
    int MonthQuota,
    string SignatureHex)
{
    /// <summary>How long a reset certificate may be imported after it was signed.</summary>
    public static TimeSpan ResetLifetime { get; } = TimeSpan.FromMinutes(30);

    private static readonly byte[] Domain = "GALROZA-CERT-1"u8.ToArray();
    private const int Length = 1 + 64 + 8 + 4 + 4 + 6;

    /// <summary>The reseller's key id: the start of the digest of its public point.</summary>
    public string KeyId => Convert.ToHexString(SHA256.HashData(Convert.FromHexString(PublicPoint)).AsSpan(0, 8));

    /// <summary>This certificate's id: the start of the digest of its encoding and signature.</summary>
    public string Id => Convert.ToHexString(SHA256.HashData(ToBytes()).AsSpan(0, 8));

    /// <summary>The digest the publisher signed, in hex.</summary>
    public string Digest => Convert.ToHexString(SHA256.HashData([.. Domain, .. Encode()]));

    /// <summary>The last day of the month the day falls in.</summary>
    public static DateOnly EndOfMonth(DateOnly day) => new(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month));

    /// <summary>The quota for a term of 7, 15 or 30 days; 0 for any other.</summary>
    public int QuotaFor(int durationDays) => durationDays switch
    {
        7 => WeekQuota,
        15 => HalfMonthQuota,
        30 => MonthQuota,
        _ => 0,
    };

    /// <summary>Whether the certificate covers the day.</summary>
    public bool Covers(DateOnly day) => day >= ValidFrom && day <= ValidUntil;

    /// <summary>The signed fields, without the signature.</summary>
    public byte[] Encode()
    {
        var bytes = new byte[Length];
        bytes[0] = (byte)Kind;
        Convert.FromHexString(PublicPoint).CopyTo(bytes, 1);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(65), SignedAt.ToUnixTimeSeconds());
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(73), ValidFrom.DayNumber);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(77), ValidUntil.DayNumber);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(81), checked((ushort)WeekQuota));
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(83), checked((ushort)HalfMonthQuota));
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(85), checked((ushort)MonthQuota));
        return bytes;
    }

    /// <summary>The encoding followed by the signature, as a certificate travels.</summary>
    public byte[] ToBytes() => [.. Encode(), .. Convert.FromHexString(SignatureHex)];

    /// <summary>The certificate as a code the reseller imports: Base32 of the encoding and signature.</summary>
    public string ToCode() => LicenseKey.Encode(CodePrefix, ToBytes());

    /// <summary>The certificate a code carries, checked against the publisher; null when it is not genuine.</summary>
    public static ResellerCertificate? FromCode(string code, string? publicKey) =>
        LicenseKey.Decode(CodePrefix, code) is { } bytes ? Decode(bytes, publicKey) : null;

    public const string CodePrefix = "GALROZA-CERT-";

    /// <summary>The publisher signs a certificate for the reseller's public point (x then y).</summary>
    public static ResellerCertificate Create(ECDsa publisher, byte[] publicPoint, CertificateKind kind,
        DateTimeOffset signedAt, DateOnly from, DateOnly until, int weekQuota, int halfMonthQuota, int monthQuota)
    {
        var unsigned = new ResellerCertificate(kind, Convert.ToHexString(publicPoint),
            DateTimeOffset.FromUnixTimeSeconds(signedAt.ToUnixTimeSeconds()), from, until,
            weekQuota, halfMonthQuota, monthQuota, string.Empty);
        var signature = publisher.SignHash(SHA256.HashData([.. Domain, .. unsigned.Encode()]));
        return unsigned with { SignatureHex = Convert.ToHexString(signature) };
    }

    /// <summary>
    /// Reads a certificate and checks the publisher's signature on it; null when it is malformed
    /// or the publisher did not sign it.
    /// </summary>
    public static ResellerCertificate? Decode(byte[] bytes, ECDsa publisher)
    {
        if (bytes.Length != Length + 64 || !Enum.IsDefined((CertificateKind)bytes[0])) return null;
        var body = bytes.AsSpan(0, Length);
        if (!publisher.VerifyHash(SHA256.HashData([.. Domain, .. body]), bytes.AsSpan(Length))) return null;
        return new ResellerCertificate((CertificateKind)bytes[0], Convert.ToHexString(body.Slice(1, 64)),
            DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64BigEndian(body[65..])),
            DateOnly.FromDayNumber(BinaryPrimitives.ReadInt32BigEndian(body[73..])),
            DateOnly.FromDayNumber(BinaryPrimitives.ReadInt32BigEndian(body[77..])),
            BinaryPrimitives.ReadUInt16BigEndian(body[81..]),
            BinaryPrimitives.ReadUInt16BigEndian(body[83..]),
            BinaryPrimitives.ReadUInt16BigEndian(body[85..]),
            Convert.ToHexString(bytes.AsSpan(Length)));
    }

    /// <summary>Decode, with the publisher's key given as Base64 SubjectPublicKeyInfo.</summary>
    public static ResellerCertificate? Decode(byte[] bytes, string? publicKey)
    {
        var key = publicKey is { Length: > 0 } ? publicKey : LicenseKey.PublisherPublicKey;
        if (key.Length == 0) return null;
        try
        {
            using var publisher = ECDsa.Create();
            publisher.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            return Decode(bytes, publisher);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    /// <summary>The reseller's public key the certificate vouches for.</summary>
    public static ECDsa PublicKeyOf(ResellerCertificate certificate)
    {
        var point = Convert.FromHexString(certificate.PublicPoint);
        return ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point[..32], Y = point[32..] },
        });
    }
}
