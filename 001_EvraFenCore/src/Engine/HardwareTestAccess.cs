using System.Globalization;
using System.Text.Json;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Engine;

/// <summary>One read of the authorization file's state.</summary>
/// <param name="Exists">The file was present.</param>
/// <param name="Secure">Its path, ancestors and ACL checked out; Problem says why not.</param>
/// <param name="Json">The contents, or null when they could not be read.</param>
/// <param name="Problem">Why the file is not usable, for the diagnostic.</param>
public sealed record HardwareTestFile(bool Exists, bool Secure, string? Json, string? Problem = null);

/// <summary>
/// The hardware-test authorization (report 15 §16.10): the file carries SFD-security
/// rule 11's conditions — present, on an administrators-or-system-only ancestor chain,
/// holding one exact tweak id, and independent of environment variables — and the
/// mutation under it is that one tweak alone.
/// </summary>
/// <remarks>
/// Evaluate is pure: the orchestrator reads the file (its platform concern), parses it
/// here, and asks with both answers in hand.
/// </remarks>
public static class HardwareTestAuthorization
{
    /// <summary>The recognised format number.</summary>
    public const int Format = 1;

    public static WriteDecision Evaluate(WriteScope scope, HardwareTestFile file, string path)
    {
        // The order of the checks matters: missing, then insecure, then unparsable, then scope.
        // The first failure gives the denial code.
        if (!file.Exists)
        {
            return WriteDecision.Deny(
                WriteDenialCode.HardwareTestFileMissing, path);
        }

        if (!file.Secure)
        {
            return WriteDecision.Deny(
                WriteDenialCode.HardwareTestFileUnsafe, file.Problem ?? path);
        }

        var authorized = Parse(file.Json);
        if (authorized is null)
        {
            return WriteDecision.Deny(
                WriteDenialCode.HardwareTestFileInvalid, path);
        }

        // A hardware test mutates exactly one tweak (§16.10) — never a set, never an
        // absent scope: the authorization names a tweak, and the scope must be that
        // one tweak. A multi-tweak batch under the authorization is a multi-tweak
        // mutation, which the rule forbids outright.
        var ids = scope.TweakIds.Distinct(StringComparer.Ordinal).ToList();
        // Zero ids, which is an empty scope, is also denied, with detail "0".
        if (ids.Count != 1)
        {
            return WriteDecision.Deny(
                WriteDenialCode.HardwareTestSingleTweak, ids.Count.ToString(CultureInfo.InvariantCulture));
        }

        return !authorized.Contains(ids[0])
            ? WriteDecision.Deny(WriteDenialCode.HardwareTestNotListed, ids[0])
            : new WriteDecision(true, null, ids[0], true);
    }

    /// <summary>
    /// The expected shape: <c>{ "format": 1, "tweaks": ["effect.x"] }</c>. Anything
    /// else — another format, another type, a wildcard-looking string — is not
    /// recognized, and an unrecognized file is not an authorization.
    /// </summary>
    public static IReadOnlySet<string>? Parse(string? json)
    {
        // Null, empty or whitespace-only contents are never an authorization.
        if (string.IsNullOrWhiteSpace(json)) { return null; }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var format)
                || format.ValueKind is not JsonValueKind.Number
                || format.GetInt32() != Format
                || !root.TryGetProperty("tweaks", out var tweaks)
                || tweaks.ValueKind is not JsonValueKind.Array)
            {
                return null;
            }

            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in tweaks.EnumerateArray())
            {
                if (id.ValueKind is not JsonValueKind.String
                    || string.IsNullOrWhiteSpace(id.GetString()))
                {
                    // A single bad entry rejects the whole file rather than being skipped.
                    return null;
                }
                // Exact ids — duplicates collapse: they authorize one tweak each.
                ids.Add(id.GetString()!);
            }

            // An empty "tweaks" array parses to an empty set, which authorizes nothing.
            return ids;
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }
}
