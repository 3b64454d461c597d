/*
 * Reads and writes the offline access key. A key is "GALROZA-" followed by Base32 groups of five
 * characters; dashes, spaces and case are ignored when it is read. The decoded bytes are the signed
 * payload followed by the 64-byte ECDSA P-256 signature (r then s) over SHA-256 of the domain and
 * the payload. Payload, big-endian: version (2 for a key that runs by days, 3 for the test key),
 * issuer, the 8-byte serial, the issue day number, the term (days; 0 for a lifetime key; hours for
 * a test key), then for a reseller key its sequence, its price in cents and its certificate.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace EvraFen.Core.Licensing;

/// <summary>Verifies access keys and, in Keygen, signs them.</summary>
public static class LicenseKey
{
    public const string Prefix = "GALROZA-";

    /// <summary>
    /// The publisher's public key (Base64 SubjectPublicKeyInfo) that keys are checked against when
    /// the caller passes none. It is not part of these sources: while it is empty, only a key
    /// passed in verifies anything, and no key is accepted.
    /// </summary>
    public const string PublisherPublicKey = "";

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const int SignatureLength = 64;
    private const int Head = 1 + 1 + 8 + 4 + 2;

    /// <summary>The signed licence a key carries, or null when it is malformed or not genuine.</summary>
    public static LicenseInfo? Verify(string? text, string? publicKey = null)
    {
        var bytes = Decode(Prefix, text);
        var key = publicKey is { Length: > 0 } ? publicKey : PublisherPublicKey;
        if (bytes is null || bytes.Length < Head + SignatureLength || key.Length == 0) return null;
        var payload = bytes.AsSpan(0, bytes.Length - SignatureLength);
        var signature = bytes.AsSpan(bytes.Length - SignatureLength);
        var version = payload[0];
        var issuer = (LicenseIssuer)payload[1];
        if (version is not (2 or 3) || !Enum.IsDefined(issuer) || (version == 3 && issuer != LicenseIssuer.Publisher)) return null;
        try
        {
            using var publisher = ECDsa.Create();
            publisher.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            var digest = Digest(version, payload);
            var issued = DateOnly.FromDayNumber(BinaryPrimitives.ReadInt32BigEndian(payload[10..]));
            int term = BinaryPrimitives.ReadUInt16BigEndian(payload[14..]);
            var info = new LicenseInfo(Convert.ToHexString(payload.Slice(2, 8)), issued)
            {
                Version = version,
                Issuer = issuer,
                Edition = version == 3 ? LicenseEdition.Test : LicenseEdition.Full,
                DurationDays = version == 3 ? null : term == 0 ? null : term,
                TrialHours = version == 3 ? term : null,
            };
            if (issuer == LicenseIssuer.Publisher)
            {
                return payload.Length == Head && publisher.VerifyHash(digest, signature) ? info : null;
            }
            // A reseller key is signed by the reseller's key, which its certificate, signed by the
            // publisher, vouches for on the issue day and up to the term's quota.
            if (payload.Length < Head + 6) return null;
            int sequence = BinaryPrimitives.ReadUInt16BigEndian(payload[Head..]);
            int price = BinaryPrimitives.ReadUInt16BigEndian(payload[(Head + 2)..]);
            int length = BinaryPrimitives.ReadUInt16BigEndian(payload[(Head + 4)..]);
            if (payload.Length != Head + 6 + length) return null;
            var certificate = ResellerCertificate.Decode(payload.Slice(Head + 6, length).ToArray(), publisher);
            if (certificate is null ||
                issued < certificate.ValidFrom || issued > certificate.ValidUntil ||
                term is not (7 or 15 or 30) || sequence < 1 || sequence > certificate.QuotaFor(term))
            {
                return null;
            }
            using var reseller = ResellerCertificate.PublicKeyOf(certificate);
            return reseller.VerifyHash(digest, signature)
                ? info with { ResellerId = certificate.KeyId, Sequence = sequence, PriceCents = price }
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A key the publisher signs: a random serial, any term or none.</summary>
    public static ForgedKey IssuePublisher(ECDsa publisher, DateOnly today, int? durationDays) =>
        Issue(publisher, 2, LicenseIssuer.Publisher, RandomNumberGenerator.GetBytes(8), today, durationDays ?? 0, []);

    /// <summary>The test key: signed by the publisher, runs the given hours from its activation.</summary>
    public static ForgedKey IssueTest(ECDsa publisher, DateOnly today, int hours) =>
        Issue(publisher, 3, LicenseIssuer.Publisher, RandomNumberGenerator.GetBytes(8), today, hours, []);

    /// <summary>
    /// A key a reseller signs under its certificate; its serial is derived from the certificate
    /// and the sequence, so one sequence makes one serial.
    /// </summary>
    public static ForgedKey IssueReseller(ECDsa reseller, ResellerCertificate certificate, DateOnly today,
        int durationDays, int sequence, int priceCents)
    {
        var serial = SHA256.HashData(Encoding.UTF8.GetBytes($"{certificate.Id}:{durationDays}:{sequence}"))[..8];
        var encoded = certificate.Encode();
        var tail = new byte[6 + encoded.Length];
        BinaryPrimitives.WriteUInt16BigEndian(tail, checked((ushort)sequence));
        BinaryPrimitives.WriteUInt16BigEndian(tail.AsSpan(2), checked((ushort)priceCents));
        BinaryPrimitives.WriteUInt16BigEndian(tail.AsSpan(4), checked((ushort)encoded.Length));
        encoded.CopyTo(tail, 6);
        var forged = Issue(reseller, 2, LicenseIssuer.Reseller, serial, today, durationDays, tail);
        return forged with
        {
            Info = forged.Info with { ResellerId = certificate.KeyId, Sequence = sequence, PriceCents = priceCents },
        };
    }

    private static ForgedKey Issue(ECDsa signer, byte version, LicenseIssuer issuer, byte[] serial,
        DateOnly today, int term, byte[] tail)
    {
        var payload = new byte[Head + tail.Length];
        payload[0] = version;
        payload[1] = (byte)issuer;
        serial.CopyTo(payload, 2);
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(10), today.DayNumber);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(14), checked((ushort)term));
        tail.CopyTo(payload, Head);
        var digest = Digest(version, payload);
        var signature = signer.SignHash(digest);
        var text = Encode(Prefix, [.. payload, .. signature]);
        var info = new LicenseInfo(Convert.ToHexString(serial), today)
        {
            Version = version,
            Issuer = issuer,
            Edition = version == 3 ? LicenseEdition.Test : LicenseEdition.Full,
            DurationDays = version == 3 || term == 0 ? null : term,
            TrialHours = version == 3 ? term : null,
        };
        return new ForgedKey(text, info, new ForgeTrace(Convert.ToHexString(serial), Convert.ToHexString(payload),
            Convert.ToHexString(digest), Convert.ToHexString(signature, 0, 32), Convert.ToHexString(signature, 32, 32),
            text.Length));
    }

    private static byte[] Digest(byte version, ReadOnlySpan<byte> payload) =>
        SHA256.HashData([.. Encoding.ASCII.GetBytes(version == 3 ? "GALROZA-KEY-3-TEST" : "GALROZA-KEY-2"), .. payload]);

    /// <summary>
    /// The bytes of a key or code, or null when it does not start with the prefix or is not Base32;
    /// dashes, spaces and case are ignored.
    /// </summary>
    internal static byte[]? Decode(string prefix, string? text)
    {
        if (text is null) return null;
        var clean = new string(text.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        var head = prefix.Replace("-", string.Empty);
        if (!clean.StartsWith(head, StringComparison.Ordinal)) return null;
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in clean.AsSpan(head.Length))
        {
            var value = Alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        return [.. bytes];
    }

    /// <summary>The prefix, then the bytes in Base32 groups of five joined by dashes.</summary>
    internal static string Encode(string prefix, byte[] bytes)
    {
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                text.Append(Alphabet[(buffer >> bits) & 31]);
            }
            buffer &= (1 << bits) - 1;
        }
        if (bits > 0) text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        var groups = Enumerable.Range(0, (text.Length + 4) / 5)
            .Select(i => text.ToString(i * 5, Math.Min(5, text.Length - i * 5)));
        return prefix + string.Join('-', groups);
    }
}
