/*
 * Decides whether the desktop licence is in force by checking, in turn, a signed key file, a
 * stored online activation token and a machine-sealed test key. All three are small text files
 * that share the licence file's path and differ only in extension. Every check runs on a clock
 * floored at the latest value already recorded: a day in the .seen file for key expiry, an instant
 * in the .tokenseen file for online tokens, and a fourth line in the .test file for test keys.
 * Check and Current read the licence data and advance only those records. Activate and StoreOnline
 * write new licence data, and ClearOnline removes the three online files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvraFen.Core.Licensing;

/// <summary>
/// Reads and checks the stored license file, the online activation and the test activation.
///
/// A machine's clock is not trustworthy for granting anything: it can be set back. The check here
/// is therefore not for granting a licence (the signature does that) but for refusing a licence
/// that has plainly been put back. The last date the application ran on is recorded; a present
/// date earlier than it is taken as that date; and the record only ever moves forward. Setting
/// the clock back therefore buys nothing.
/// </summary>
public sealed class LicenseStore
{
    /// <summary>
    /// Shared instance whose files sit under the per-user local application data folder, so each
    /// Windows account has its own licence and its own clock records.
    /// </summary>
    public static LicenseStore Default { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SeldeVia", "EvraFen", "license.key"));

    private const string Instant = "O"; // round-trip form: keeps the offset, so instants compare
    /// <summary>
    /// Prefixed to every seal hash, so the digest differs from a SHA-256 taken over the same fields
    /// without it.
    /// </summary>
    private static readonly byte[] SealDomain = "GALROZA-TEST-SEAL"u8.ToArray();
    /// <summary>
    /// Sources for the day, the machine identity and the current instant; when none is passed, the
    /// constructor fills each with the real system source.
    /// </summary>
    private readonly Func<DateOnly> _today;
    private readonly Func<string> _machine;
    private readonly Func<DateTimeOffset> _now;
    private readonly string _activationKey;

    public LicenseStore(string file, Func<DateOnly>? today = null, Func<string>? machine = null,
        Func<DateTimeOffset>? now = null, string? activationPublicKey = null)
    {
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        _machine = machine ?? (() => Windows.MachineIdentity.Read());
        _now = now ?? (() => DateTimeOffset.Now);
        // Public key handed to online token verification when the caller supplies none.
        _activationKey = activationPublicKey ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMVQdIiXE17mmz1tbVXvZJIYe+Kj8UhzG3Lf3TdD0S6CStGSWb6k1JecMVNtSm/j26/LXv971pHrO3DeRcCpj7A==";
        File = file;
    }

    /// <summary>Where the licence lives: a per-user file, writable without elevation.</summary>
    public string File { get; }

    /// <summary>Where the last date the application ran on is kept: beside the licence.</summary>
    private string SeenFile => Path.ChangeExtension(File, ".seen");
    /// <summary>
    /// Every record file comes from File by swapping the extension, so a store built on another
    /// path gets its own full set of records.
    /// </summary>
    private string ActivatedFile => Path.ChangeExtension(File, ".activated");
    private string TestFile => Path.ChangeExtension(File, ".test");
    private string TokenFile => Path.ChangeExtension(File, ".token");
    private string TokenSeenFile => Path.ChangeExtension(File, ".tokenseen");
    private string TokenCheckFile => Path.ChangeExtension(File, ".tokencheck");

    /// <summary>
    /// The most recent date the application has run on, on this account. Before counting any
    /// time it is raised to that, so winding the clock back can neither shorten a run-off nor
    /// restore a licence that has run out.
    /// </summary>
    private DateOnly Today()
    {
        var today = _today();
        var seen = ReadDay(SeenFile);
        // A recorded day later than the clock wins and is returned without a write, so the record
        // never moves backward. Example: the clock says day 10 and the file says day 12, so the
        // result is day 12.
        if (seen is { } last && last > today) return last;
        try
        {
            // Writes only when the day has changed. A failed write is ignored and the clock's day
            // is still used, so an unwritable folder weakens the floor but does not stop the
            // check.
            if (seen != today)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SeenFile)!);
                System.IO.File.WriteAllText(SeenFile, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return today;
    }

    /// <summary>The licence as it stands today. The file is read every time: nothing is cached.</summary>
    public LicenseCheck Check(string? publicKey = null)
    {
        // A valid result wins in the order full key, online token, test key. Only when none is
        // valid is a non-missing failure reported, full before online. Example: full missing,
        // online expired and test expired gives the online Expired result.
        var full = CheckFull(publicKey);
        if (full.State == LicenseState.Valid) return full;
        var online = CheckOnline();
        if (online.State == LicenseState.Valid) return online;
        var test = CheckTest(publicKey);
        // Now() is reached only for a verified test key, and that call also records the instant on
        // the test file's fourth line.
        if (test is not null && Now() < test.ExpiresAt) return new(LicenseState.Valid, test);
        if (full.State != LicenseState.Missing) return full;
        if (online.State != LicenseState.Missing) return online;
        // Here full and online are both Missing, so a verified test key that has run out turns the
        // answer into Expired rather than Missing.
        return test is null ? full : new(LicenseState.Expired, test);
    }

    private LicenseCheck CheckFull(string? publicKey)
    {
        LicenseInfo? info;
        try { info = LicenseKey.Verify(System.IO.File.ReadAllText(File), publicKey); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { info = null; }
        // Version 2 keys count from the activation day recorded beside the licence. When that
        // record is absent or unreadable, they count from the issue day.
        if (info?.Version == 2)
        {
            info = info with { ActivatedOn = ReadDay(ActivatedFile) ?? info.IssuedOn };
        }
        // Version 3 keys count only through the sealed test file, so a version 3 key placed in the
        // licence file reads as Missing.
        return State(info?.Version == 3 ? null : info);
    }

    private LicenseInfo? CheckTest(string? publicKey)
    {
        var rows = ReadTest();
        // The test file's lines are the key, the seal, the activation instant and, optionally, the
        // last instant seen. Fewer than three lines means there is no test activation.
        if (rows.Length < 3) return null;
        var data = LicenseKey.Verify(rows[0], publicKey);
        // The key must be a signed version 3 Test edition, the activation instant must parse in
        // round-trip form, and the stored seal must match one recomputed for this machine.
        // Otherwise the file is ignored, so an edited instant, or a file read on a machine
        // reporting another identity, fails.
        if (data is not { Version: 3, Edition: LicenseEdition.Test } ||
            !DateTimeOffset.TryParseExact(rows[2].Trim(), Instant, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var activated) ||
            !string.Equals(rows[1].Trim(), Seal(data, activated), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return data with
        {
            ActivatedAt = activated,
            ActivatedOn = DateOnly.FromDateTime(activated.LocalDateTime)
        };
    }

    private string[] ReadTest()
    {
        try
        {
            return System.IO.File.Exists(TestFile) ? System.IO.File.ReadAllLines(TestFile) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private string Seal(LicenseInfo info, DateTimeOffset activated)
    {
        var bytes = new List<byte>();
        bytes.AddRange(SealDomain);
        // Hashes the domain, the machine identity (or the machine name when the identity source
        // returns null), the serial's bytes and the activation instant in UTC. The result is
        // upper-case hex and is compared ignoring case.
        bytes.AddRange(Encoding.UTF8.GetBytes(_machine() ?? Environment.MachineName));
        bytes.AddRange(Convert.FromHexString(info.Serial));
        bytes.AddRange(Encoding.UTF8.GetBytes(activated.ToUniversalTime().ToString(Instant, CultureInfo.InvariantCulture)));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes.ToArray()));
    }

    private DateTimeOffset Now()
    {
        var now = _now();
        var rows = ReadTest();
        // With no test file there is nothing to floor against, and nothing is written.
        if (rows.Length < 3) return now;
        // A recorded instant later than the clock wins. Otherwise the first three lines are
        // rewritten with the current instant in UTC, so the fourth line only moves forward and any
        // later lines are dropped. Example: recorded 12:00 with the clock at 11:00 gives 12:00 and
        // no write.
        if (rows.Length > 3 && DateTimeOffset.TryParseExact(rows[3].Trim(), Instant,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var seen) && seen > now)
        {
            return seen;
        }
        try
        {
            System.IO.File.WriteAllLines(TestFile, [.. rows.Take(3), now.ToUniversalTime().ToString(Instant, CultureInfo.InvariantCulture)]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return now;
    }

    /// <summary>The licence in force today, or null when none is valid.</summary>
    public LicenseInfo? Current(string? publicKey = null)
    {
        var local = Check(publicKey);
        // Expired and missing both give null; callers that need the reason use Check.
        return local is { State: LicenseState.Valid, Info: { } info } ? info : null;
    }

    private LicenseCheck CheckOnline()
    {
        var rows = ReadLines(TokenFile);
        // An absent, empty or blank token file reads as Missing, and so does a token that fails
        // verification below.
        if (rows.Length < 1 || string.IsNullOrWhiteSpace(rows[0]))
        {
            return new(LicenseState.Missing, null);
        }
        // The token is checked against this machine's identity hash and the activation key given
        // to the constructor.
        var claims = OnlineActivation.Verify(rows[0].Trim(), null, OnlineActivation.MachineHashOf(_machine()), _activationKey);
        if (claims is null)
        {
            return new(LicenseState.Missing, null);
        }
        var info = ToOnlineInfo(claims);
        // Expiry is judged on the floored online clock, and that call also records the instant.
        return OnlineNow() < claims.ExpiresAt ? new(LicenseState.Valid, info) : new(LicenseState.Expired, info);
    }

    /// <summary>Stores an already verified online activation and returns the licence it grants.</summary>
    public LicenseInfo StoreOnline(string token, string normalizedKey, ActivationToken claims)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
        // A write failure here propagates to the caller, unlike the two marker writes that follow.
        // OnlineNow is called only to seed the clock floor, and MarkOnlineChecked starts the
        // 24-hour revalidation window.
        System.IO.File.WriteAllLines(TokenFile, [token.Trim(), normalizedKey.Trim()]);
        OnlineNow();
        MarkOnlineChecked();
        return ToOnlineInfo(claims);
    }

    /// <summary>This machine's hash, as the activation service and the online token name it.</summary>
    public string MachineHash => OnlineActivation.MachineHashOf(_machine());

    /// <summary>The claims of a token the service returned for this key, checked against the activation key.</summary>
    public ActivationToken? VerifyOnline(string token, string keyHash) =>
        OnlineActivation.Verify(token.Trim(), keyHash, MachineHash, _activationKey);

    public string? OnlineKey()
    {
        var rows = ReadLines(TokenFile);
        // Returns the second token line, the normalized key saved by StoreOnline, or null when
        // that line is absent or blank.
        return rows.Length >= 2 && !string.IsNullOrWhiteSpace(rows[1]) ? rows[1].Trim() : null;
    }

    /// <summary>
    /// Due when no readable check record exists, when the clock sits before the last check, or when
    /// 24 hours have passed. Example: checked at 08:00, the clock at 20:00 the same day gives
    /// false, and a clock set back to 07:00 gives true.
    /// </summary>
    public bool OnlineRevalidationDue() => ReadInstant(TokenCheckFile) is not { } checkedAt ||
        _now() < checkedAt || _now() - checkedAt >= TimeSpan.FromHours(24);

    public void ClearOnline()
    {
        // Each file is deleted on its own and failures are swallowed, so one locked file does not
        // stop the others from being removed.
        foreach (var path in new[] { TokenFile, TokenSeenFile, TokenCheckFile })
        {
            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Online licences take the upper-cased key hash as their serial, the local day of issue as
    /// their issue day, version 4, and a fixed end instant instead of a day count.
    /// </summary>
    private static LicenseInfo ToOnlineInfo(ActivationToken claims) =>
        new(claims.KeyHash.ToUpperInvariant(), DateOnly.FromDateTime(claims.IssuedAt.LocalDateTime))
        {
            Version = 4,
            Issuer = LicenseIssuer.Publisher,
            Edition = LicenseEdition.Full,
            DurationDays = null,
            ActivatedAt = claims.ActivatedAt,
            EndsAt = claims.ExpiresAt
        };

    private DateTimeOffset OnlineNow()
    {
        var now = _now();
        // Uses the same forward-only floor as Now, kept in its own file. The clock value is
        // written on every call where it is not behind the record.
        if (ReadInstant(TokenSeenFile) is { } seen && seen > now) return seen;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenSeenFile)!);
            System.IO.File.WriteAllText(TokenSeenFile, now.ToUniversalTime().ToString(Instant, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return now;
    }

    private void MarkOnlineChecked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenCheckFile)!);
            System.IO.File.WriteAllText(TokenCheckFile, _now().ToUniversalTime().ToString(Instant, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string[] ReadLines(string path)
    {
        try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// A missing, unreadable or unparsable file gives null.
    /// </summary>
    private static DateTimeOffset? ReadInstant(string path)
    {
        try
        {
            return System.IO.File.Exists(path) && DateTimeOffset.TryParseExact(System.IO.File.ReadAllText(path).Trim(), Instant,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant) ? instant : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Stores a key the person typed, if it checks out and is valid today.</summary>
    public LicenseCheck Activate(string key, string? publicKey = null)
    {
        var info = LicenseKey.Verify(key, publicKey);
        // A key that fails verification is reported as Missing, and nothing is stored.
        if (info is null) return new(LicenseState.Missing, null);
        if (info.Version == 3) return ActivateTest(key, info, publicKey);
        if (info.Version == 2)
        {
            var today = Today();
            // Version 2 keys are accepted from the day before their issue day on the floored
            // clock. Example: issued on day 10, day 9 passes and day 8 gives NotYetValid.
            if (today < info.IssuedOn.AddDays(-1)) return new(LicenseState.NotYetValid, info);
            var activated = CheckFull(publicKey).Info;
            // Entering the stored version 2 key again keeps its first activation day, even after
            // it has expired, so a new activation cannot restart its run. Any other key starts
            // today.
            var first = activated?.Version == 2 && activated.Serial == info.Serial
                ? activated.ActivatedOn ?? today
                : today;
            // The first activation day must fall strictly before the closing day.
            if (first >= info.ActivationClosesOn) return new(LicenseState.ActivationClosed, info);
            info = info with { ActivatedOn = first };
        }
        var result = State(info);
        // Nothing is written unless the key is valid today, so a failed activation leaves the
        // earlier licence in place.
        if (result.State != LicenseState.Valid) return result;
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, key.Trim());
        // The activation day is written only when the key carries one. Write failures in these
        // lines propagate to the caller.
        if (info.ActivatedOn is { } written)
            System.IO.File.WriteAllText(ActivatedFile, written.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return result;
    }

    private LicenseCheck ActivateTest(string key, LicenseInfo info, string? publicKey)
    {
        var now = Now();
        // Any test activation already sealed on this account blocks a new one. It is reported
        // Valid while it runs and TrialUsed afterwards, and the new key is not stored.
        if (CheckTest(publicKey) is { } running)
        {
            return now < running.ExpiresAt
                ? new(LicenseState.Valid, running)
                : new(LicenseState.TrialUsed, running);
        }
        if (Today() < info.IssuedOn.AddDays(-1)) return new(LicenseState.NotYetValid, info);
        // Cut to whole seconds with a zero offset, so the text written here, the text parsed back
        // later and the text that is sealed all give the same instant in the same form.
        var activated = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds());
        var value = activated.ToString(Instant, CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Path.GetDirectoryName(TestFile)!);
        // The two instant lines start equal, and the fourth then advances through Now.
        System.IO.File.WriteAllLines(TestFile, [key.Trim(), Seal(info, activated), value, value]);
        return new(LicenseState.Valid, info with { ActivatedAt = activated, ActivatedOn = DateOnly.FromDateTime(activated.LocalDateTime) });
    }

    private static DateOnly? ReadDay(string path)
    {
        try
        {
            return System.IO.File.Exists(path) && DateOnly.TryParseExact(System.IO.File.ReadAllText(path).Trim(),
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Returns Missing when there is no key; otherwise expiry is judged on the floored day.
    /// </summary>
    private LicenseCheck State(LicenseInfo? info) =>
        info is null
            ? new(LicenseState.Missing, null)
            : new(info.IsExpiredOn(Today()) ? LicenseState.Expired : LicenseState.Valid, info);
}

public sealed record OnlineActivationResult(OnlineActivationStatus Status, LicenseInfo? License = null, TimeSpan? RetryAfter = null);
/// <summary>
/// Holds the claims of a verified online token: KeyHash becomes the licence serial, and ExpiresAt
/// becomes the end instant checked against the floored online clock.
/// </summary>
public sealed record ActivationToken(string KeyHash, string MachineHash, DateTimeOffset IssuedAt, DateTimeOffset ActivatedAt, DateTimeOffset ExpiresAt);

/*
 * Online activation of ARXO- keys. The key goes to the activation service with this machine's
 * hash; the service answers with a token, a compact JWS signed ES256 (header.claims.signature in
 * Base64url), whose claims name the key hash, the machine hash and the issue, activation and
 * expiry instants in Unix seconds. A token counts only when its signature checks against the
 * activation public key and it names this key and this machine; the store then keeps it.
 */
public static class OnlineActivation
{
    public const string Prefix = "ARXO-";

    /// <summary>The key with spaces dropped and letters upper-cased.</summary>
    public static string Normalize(string key) =>
        new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>Whether the key is an online one, told by its prefix before any call.</summary>
    public static bool LooksOnline(string? key) =>
        key is not null && Normalize(key) is { Length: > 5 } k && k.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Lower-case hex SHA-256 of the normalized key.</summary>
    public static string KeyHashOf(string key) => Hash(Normalize(key));

    /// <summary>Lower-case hex SHA-256 of the machine identity, or of the machine name without one.</summary>
    public static string MachineHashOf(string? machine) => Hash(machine ?? Environment.MachineName);

    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The token's claims when its signature checks against the public key (Base64
    /// SubjectPublicKeyInfo) and it names this machine and, when given, this key hash; else null.
    /// </summary>
    public static ActivationToken? Verify(string token, string? keyHash, string machineHash, string publicKey)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            using var header = JsonDocument.Parse(Base64Url(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "ES256") return null;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]), HashAlgorithmName.SHA256))
                return null;
            using var body = JsonDocument.Parse(Base64Url(parts[1]));
            var claims = body.RootElement;
            var claimed = new ActivationToken(
                claims.GetProperty("key_hash").GetString()!,
                claims.GetProperty("machine_hash").GetString()!,
                DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("iat").GetInt64()),
                DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("activated_at").GetInt64()),
                DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("exp").GetInt64()));
            return string.Equals(claimed.MachineHash, machineHash, StringComparison.OrdinalIgnoreCase) &&
                   (keyHash is null || string.Equals(claimed.KeyHash, keyHash, StringComparison.OrdinalIgnoreCase))
                ? claimed
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException
            or InvalidOperationException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private static byte[] Base64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

/// <summary>
/// Activates an online key through the activation client and keeps what the service grants in
/// the licence store; the Welcome card and Settings both go through it.
/// </summary>
public sealed class OnlineActivator
{
    private readonly IActivationClient _client;
    private readonly LicenseStore _store;
    private readonly string _appVersion;

    public OnlineActivator(IActivationClient client, LicenseStore store, string appVersion)
    {
        _client = client;
        _store = store;
        _appVersion = appVersion;
    }

    /// <summary>The service's answer; only a verified token is stored, and then the key is Accepted.</summary>
    public async Task<OnlineActivationResult> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        if (!OnlineActivation.LooksOnline(key)) return new(OnlineActivationStatus.Invalid);
        var normalized = OnlineActivation.Normalize(key);
        var response = await _client.ActivateAsync(normalized, _store.MachineHash, _appVersion, cancellationToken)
            .ConfigureAwait(false);
        if (response.HttpStatusCode == 200)
        {
            return response.Token is { } token && _store.VerifyOnline(token, OnlineActivation.KeyHashOf(normalized)) is { } claims
                ? new(OnlineActivationStatus.Accepted, _store.StoreOnline(token, normalized, claims))
                : new(OnlineActivationStatus.Invalid);
        }
        // The service's error text names the refusal; the status code stands in where it does not.
        var status = response.Error?.ToLowerInvariant() switch
        {
            "unknown_key" or "unknown" => OnlineActivationStatus.Unknown,
            "revoked" => OnlineActivationStatus.Revoked,
            "machine_limit" => OnlineActivationStatus.MachineLimit,
            "window_closed" => OnlineActivationStatus.WindowClosed,
            _ => response.HttpStatusCode switch
            {
                0 => OnlineActivationStatus.NetworkUnavailable,
                404 => OnlineActivationStatus.Unknown,
                410 => OnlineActivationStatus.Revoked,
                429 => OnlineActivationStatus.RateLimited,
                >= 500 => OnlineActivationStatus.Unavailable,
                _ => OnlineActivationStatus.Invalid,
            },
        };
        return new(status, null, status == OnlineActivationStatus.RateLimited ? response.RetryAfter : null);
    }
}
