/*
 * Sets the GpuPreference token to 2 inside each listed executable's string value under the
 * per-user DirectX preferences key, and puts the earlier text back on restore. The constructor
 * checks the key, the executable list and the guardrail verdict for each path, and records the
 * first failure in Unavailable instead of throwing. Read builds one entry per executable,
 * recording whether the key and value exist, the value kind, the full text and the parsed token.
 * Apply and Restore both end with a fresh Read. Restore weighs the snapshot, the state returned by
 * apply and the live registry, and chooses between an exact put-back and a token-level merge.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// Action game-gpu-preference, for a named list of executables: in
/// <c>HKCU\Software\Microsoft\DirectX\UserGpuPreferences</c>, each value
/// <c>{exe-path}</c> gets its <c>GpuPreference=</c> token set to <c>2</c>,
/// keeping the other tokens of the string. What was there is captured per
/// executable: the whole string value, or the fact that the value (or the
/// key) is missing. <em>Restore</em> puts that back and deletes keys that
/// apply created when no value existed before.
/// <para>
/// Each executable is its own guardrail request (user scope, fragment
/// <c>GpuPreference=2</c>). Constructed from a snapshot, the primitive only
/// restores.
/// </para>
/// </summary>
internal sealed class GpuPreferencePrimitive : IActionPrimitive
{
    public const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    public const string Token = "GpuPreference";
    public const string HighPerformance = "2";

    private readonly GpuPreferenceAction _action;
    private readonly IRegistry _registry;
    private readonly RegistryKeyHelper? _key;
    private readonly IReadOnlyList<string> _executables;
    /// <summary>
    /// When set, Apply throws, IsSatisfied is always false, an empty list is accepted, and guard
    /// requests are marked as deletes that carry no value.
    /// </summary>
    private readonly bool _fromSnapshot;

    /// <summary>
    /// Binds the primitive to the user's registry. With
    /// <paramref name="fromSnapshot"/> set, only Restore may be invoked.
    /// </summary>
    public GpuPreferencePrimitive(
        GpuPreferenceAction action,
        IRegistry registry,
        IUserContext user,
        IReadOnlyList<string>? executables,
        bool fromSnapshot = false)
    {
        _action = action;
        _registry = registry;
        _executables = executables ?? Array.Empty<string>();
        _fromSnapshot = fromSnapshot;

        // Create reports its failure through keyError and leaves _key null, so any later registry
        // call goes through Key and throws.
        _key = RegistryKeyHelper.Create(
            registry, user, RegistryRoot.CurrentUser, KeyPath, out var keyError);
        // GuardRequest is assigned before the first early return, so it has a value on every path.
        // It is built from the first executable, or from the literal path when the list is empty.
        GuardRequest = Request(_executables.FirstOrDefault() ?? @"C:\Games\game.exe", fromSnapshot);
        Unavailable = keyError;
        if (Unavailable is not null)
        {
            return;
        }

        // Outside a snapshot, the list must name at least one executable.
        if (executables is null || (!_fromSnapshot && executables.Count == 0))
        {
            Unavailable = new Reason(ReasonCode.ParameterRequired, action.ExecutablesParameter);
            return;
        }
        // Checking stops at the first bad path or denied verdict. A denied request replaces
        // GuardRequest so the caller sees which executable was refused.
        foreach (var exe in _executables)
        {
            if (!IsValidPath(exe))
            {
                Unavailable = new Reason(ReasonCode.ParameterInvalid, action.ExecutablesParameter, exe);
                return;
            }
            var request = Request(exe, fromSnapshot);
            var verdict = GuardrailRules.Evaluate(request);
            if (!verdict.Allowed)
            {
                Unavailable = new Reason(ReasonCode.GuardrailDenied, verdict.RuleId!, verdict.Message!);
                GuardRequest = request;
                return;
            }
        }
    }

    public ActionDefinition Definition => _action;
    public string Target => "gpupref:usergpupreferences";
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    /// <summary>
    /// The parameter: a line-separated list of full <c>.exe</c> paths —
    /// entries are trimmed and empty / duplicate lines dropped.
    /// </summary>
    public static IReadOnlyList<string>? ParseExecutables(string? parameter) =>
        parameter is null
            ? null
            : [.. parameter.Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>The path accepted by the action: a fully qualified
    /// <c>.exe</c> path of at most 260 characters, without characters the
    /// list form or the token fragment could reinterpret.</summary>
    public static bool IsValidPath(string path) =>
        path.Length is > 4 and <= 260
        && Path.IsPathFullyQualified(path)
        && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        && path.IndexOfAny([';', '=', '\0', '*', '?', '"', '<', '>', '|']) < 0;

    private RegistryKeyHelper Key => _key
        ?? throw new InvalidOperationException($"Registry target unavailable: {Unavailable}");

    public PrimitiveState Read()
    {
        // The key is checked once for all entries. When it is missing, no values are read, and
        // FirstMissingKey is recorded so that Restore can remove the keys that apply creates.
        var keyExists = _registry.KeyExists(Key.Key);
        return new GpuPreferenceState(_executables.Select(exe =>
        {
            var data = keyExists ? _registry.GetValue(Key.Key, exe) : null;
            // Tokens are parsed only from string and expand-string values. A value of another kind
            // reports no token but still keeps its Text as the full value, which Apply later uses
            // to refuse a type change.
            var text = data is { Kind: RegistryKind.String or RegistryKind.ExpandString } ? data.Text : null;
            var token = TokenList.Parse(text ?? string.Empty).Find(Token);
            return new GpuPreferenceEntry(exe, new RegistryTokenState(
                keyExists, data is not null, data?.Kind, text ?? data?.Text,
                token.HasValue, token?.Item2, keyExists ? null : Key.FirstMissingKey()));
        }).ToArray());
    }

    public bool CanApply(PrimitiveState current) => ((GpuPreferenceState)current).Entries.Count > 0;
    /// <summary>
    /// A missing key does not mean the target is gone, because apply writes the values regardless
    /// of whether the key exists.
    /// </summary>
    public bool IsTargetGone(PrimitiveState current) => false;
    // Satisfied when every executable's token is at "2"; a primitive rebound
    // from the journal never is.
    public bool IsSatisfied(PrimitiveState current) =>
        !_fromSnapshot && ((GpuPreferenceState)current).Entries.All(e =>
            e.Value is { TokenExists: true, TokenValue: HighPerformance });

    /// <summary>
    /// Only the executable name (ignoring case), token presence and token value are compared, in
    /// order. Value kind and the other tokens in the string do not matter.
    /// </summary>
    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        ((GpuPreferenceState)a).Entries.Select(e => (e.Executable.ToLowerInvariant(), e.Value.TokenExists, e.Value.TokenValue))
            .SequenceEqual(((GpuPreferenceState)b).Entries.Select(e => (e.Executable.ToLowerInvariant(), e.Value.TokenExists, e.Value.TokenValue)));

    public PrimitiveState Apply(PrimitiveState current)
    {
        if (_fromSnapshot)
        {
            throw new InvalidOperationException("A primitive rebound from the journal only restores.");
        }
        foreach (var entry in ((GpuPreferenceState)current).Entries)
        {
            // A value of another kind, for example a DWORD, stops the whole apply rather than
            // being replaced by a string.
            if (entry.Value is { ValueExists: true, Kind: not RegistryKind.String and not RegistryKind.ExpandString })
            {
                throw new InvalidOperationException(
                    $"{entry.Executable} is a {entry.Value.Kind} value, not a string list: refusing to change its type.");
            }
            // The other tokens in the string are kept, and only GpuPreference is added or updated.
            // A missing value starts from an empty list and is written as a plain string, while an
            // expand-string value keeps its kind.
            var tokens = TokenList.Parse(entry.Value.FullValue ?? string.Empty);
            tokens.Set(Token, HighPerformance);
            _registry.SetValue(Key.Key, entry.Executable, new RegistryData(entry.Value.Kind ?? RegistryKind.String, tokens.ToString()));
        }
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        // The live state is read first because Restore compares it with the state that apply left
        // behind.
        var before = ((GpuPreferenceState)Read()).Entries.ToDictionary(e => e.Executable, e => e.Value, StringComparer.OrdinalIgnoreCase);
        var appliedByExe = (applied as GpuPreferenceState)?.Entries.ToDictionary(e => e.Executable, e => e.Value, StringComparer.OrdinalIgnoreCase);
        var entries = ((GpuPreferenceState)snapshot).Entries;
        var keptValue = false;
        foreach (var entry in entries)
        {
            var target = entry.Value;
            var current = before.GetValueOrDefault(entry.Executable);
            // This is null when the applied state is not a GpuPreferenceState or does not list
            // this executable, and a null value forces the merge path.
            var afterApply = appliedByExe?.GetValueOrDefault(entry.Executable);
            // Put back byte for byte when neither the token (what the
            // primitive set) nor the value (what another change set) moved
            // since apply; otherwise merge.
            if (current is not null
                && afterApply is not null
                && current.ValueExists == afterApply.ValueExists
                && current.Kind == afterApply.Kind
                && string.Equals(current.FullValue, afterApply.FullValue, StringComparison.Ordinal))
            {
                // The exact path: when the live value is unchanged since apply, the snapshot's
                // kind and text are written back, or the value is deleted if none existed before.
                if (target.ValueExists)
                {
                    _registry.SetValue(Key.Key, entry.Executable, new RegistryData(target.Kind!.Value, target.FullValue));
                }
                else
                {
                    _registry.DeleteValue(Key.Key, entry.Executable);
                }
                continue;
            }
            // The merge path starts from the live text, so tokens changed by others survive and
            // only GpuPreference is reset. For example, if the snapshot had no token and the live
            // text holds X=1 and GpuPreference=2, removing the token leaves only X=1 to write.
            var tokens = TokenList.Parse(current?.FullValue ?? string.Empty);
            if (target.TokenExists)
            {
                tokens.Set(Token, target.TokenValue ?? string.Empty);
            }
            else
            {
                tokens.Remove(Token);
            }
            var text = tokens.ToString();
            // If removing the token leaves nothing and no value existed at snapshot time, the
            // value is deleted instead of being written as an empty string.
            if (text.Length == 0 && !target.ValueExists)
            {
                // Nothing is put back that was not there.
                _registry.DeleteValue(Key.Key, entry.Executable);
            }
            else
            {
                // The kind comes from the live value first, then from the snapshot, and otherwise
                // defaults to a plain string.
                _registry.SetValue(Key.Key, entry.Executable,
                    new RegistryData(current?.Kind ?? target.Kind ?? RegistryKind.String, text));
                keptValue = true;
            }
        }
        // Keys missing at snapshot time were created by apply; they go when
        // no value existed before either and none was kept by the merge.
        var firstCreatedRow = entries.FirstOrDefault(e => !e.Value.KeyExists && e.Value.FirstMissingKey is not null);
        if (firstCreatedRow is not null && !keptValue && entries.All(e => !e.Value.ValueExists))
        {
            Key.DeleteCreatedKeys(firstCreatedRow.Value.FirstMissingKey);
        }
        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        var preferences = ((GpuPreferenceState)state).Entries;
        return string.Join(", ", preferences.Select(e =>
            Path.GetFileName(e.Executable) + ": " + (e.Value.TokenExists ? $"{Token}={e.Value.TokenValue}" : $"{Token} (absent)")));
    }

    public string DescribeDesired() => $"{Token}={HighPerformance}";

    /// <summary>
    /// An apply request carries the GpuPreference=2 fragment, while a restore request is marked as
    /// a delete and carries no value.
    /// </summary>
    private static GuardRequest Request(string exe, bool isRestore) => new(GuardTargetKind.Registry, exe)
    {
        Root = "HKCU",
        Path = KeyPath,
        IsDelete = isRestore,
        Value = isRestore ? null : $"{Token}={HighPerformance}",
    };
}
