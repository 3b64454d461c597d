/*
 * Sets or removes one key=value token inside a string registry value, and puts it back on revert
 * while keeping the other tokens. Read parses the value with TokenList and captures key and value
 * existence, kind, full text, the token and the first missing key. Apply rewrites the whole value
 * from that parsed list. Restore either writes back the snapshot value outright or patches just
 * the token. Accessing Key throws when the per-user root had no interactive user, which
 * Unavailable reports.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// A <c>key=value;</c> token inside an existing string-list value (CS2 tutorial
/// flags, DirectX preferences). Owns the token, not the value: unrelated tokens
/// survive verbatim, and removal is token-scoped too.
/// </summary>
internal sealed class RegistryListTokenPrimitive : IActionPrimitive
{
    private readonly RegistryListTokenAction _action;
    private readonly IRegistry _registry;
    private readonly RegistryKeyHelper? _key;

    public RegistryListTokenPrimitive(RegistryListTokenAction action, IRegistry registry, IUserContext user)
    {
        _action = action;
        _registry = registry;
        _key = RegistryKeyHelper.Create(registry, user, action.Root, action.Path, out var unavailable);
        Unavailable = unavailable;
        // With no helper, i.e. no interactive user, an HKCU-style label still gives Target a
        // value.
        var target = _key?.TargetPath ?? $"HKCU\\{action.Path}";
        Target = $"regtoken:{target}!{action.Name}#{action.Token}";
        // Per-user roots are reported to the guardrails as HKCU. Value is null for a removal, and
        // otherwise for example token "A" with value "1" becomes "A=1".
        GuardRequest = new GuardRequest(GuardTargetKind.Registry, action.Name)
        {
            Root = action.Root == RegistryRoot.LocalMachine ? "HKLM" : "HKCU",
            Path = action.Path,
            Value = action.IsRemove ? null : $"{action.Token}={action.Value}",
        };
    }

    public ActionDefinition Definition => _action;
    public string Target { get; }
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    /// <summary>
    /// Throws when Create failed, so Read, Apply and Restore are only usable while Unavailable is
    /// null.
    /// </summary>
    private RegistryKeyHelper Key => _key ?? throw new InvalidOperationException($"Registry target unavailable: {Unavailable}");

    public PrimitiveState Read()
    {
        var keyExists = _registry.KeyExists(Key.Key);
        var data = keyExists ? _registry.GetValue(Key.Key, _action.Name) : null;
        // Only String and ExpandString values are parsed for tokens. A value of another kind
        // yields no token, but its text is still kept as FullValue.
        var text = data is { Kind: RegistryKind.String or RegistryKind.ExpandString } ? data.Text : null;
        var found = TokenList.Parse(text ?? string.Empty).Find(_action.Token);
        // FirstMissingKey is only looked up when the key itself is absent.
        return new RegistryTokenState(keyExists, data != null, data?.Kind, text ?? data?.Text, found != null, found?.Value,
            keyExists ? null : Key.FirstMissingKey());
    }

    public bool CanApply(PrimitiveState current) => true;

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current)
    {
        var s = (RegistryTokenState)current;
        // Token names match case-insensitively, but the token's value must match exactly, case
        // included.
        return _action.IsRemove ? !s.TokenExists : (s.TokenExists && string.Equals(s.TokenValue, _action.Value, StringComparison.Ordinal));
    }

    public bool Matches(PrimitiveState a, PrimitiveState b)
    {
        var x = (RegistryTokenState)a;
        var y = (RegistryTokenState)b;
        // Only the token is compared; changes elsewhere in the value do not count.
        return x.TokenExists == y.TokenExists && string.Equals(x.TokenValue, y.TokenValue, StringComparison.Ordinal);
    }

    public PrimitiveState Apply(PrimitiveState current)
    {
        var s = (RegistryTokenState)current;
        // A value that exists but is not a string is left untouched; an absent value is written as
        // String.
        if (s.ValueExists && s.Kind is not (RegistryKind.String or RegistryKind.ExpandString))
        {
            throw new InvalidOperationException(
                $"{Target} is a {s.Kind} value, not a string list: refusing to change its type.");
        }

        // Other tokens keep their order, e.g. "a=1;b;c=3;" with Set("b","2") becomes
        // "a=1;b=2;c=3;".
        var tokens = TokenList.Parse(s.FullValue ?? string.Empty);
        if (_action.IsRemove) tokens.Remove(_action.Token); else tokens.Set(_action.Token, _action.Value!);

        _registry.SetValue(Key.Key, _action.Name, new RegistryData(s.Kind ?? RegistryKind.String, tokens.ToString()));
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        var snap = (RegistryTokenState)snapshot;
        // The live value is re-read to find out whether anything changed it after Apply.
        var current = (RegistryTokenState)Read();

        // The whole value is still what we last wrote: restore it outright; otherwise
        // only the token is put back, keeping whatever else changed in the value.
        if (applied is RegistryTokenState app && current.ValueExists == app.ValueExists && current.Kind == app.Kind
            && string.Equals(current.FullValue, app.FullValue, StringComparison.Ordinal))
        {
            // Unchanged since Apply, so the snapshot's exact kind and text are written back, or
            // the value is deleted if it did not exist before.
            if (snap.ValueExists) _registry.SetValue(Key.Key, _action.Name, new RegistryData(snap.Kind!.Value, snap.FullValue!));
            else _registry.DeleteValue(Key.Key, _action.Name);
        }
        else
        {
            // Changed since Apply: only our token is reverted, inside the current text.
            var tokens = TokenList.Parse(current.FullValue ?? string.Empty);
            if (snap.TokenExists) tokens.Set(_action.Token, snap.TokenValue ?? string.Empty);
            else tokens.Remove(_action.Token);
            var text = tokens.ToString();
            // If no tokens are left and the value did not exist before, it is deleted instead of
            // being left as an empty string. Otherwise the current kind is kept, then the
            // snapshot's kind, then String.
            if (text.Length == 0 && !snap.ValueExists) _registry.DeleteValue(Key.Key, _action.Name);
            else _registry.SetValue(Key.Key, _action.Name, new RegistryData(current.Kind ?? snap.Kind ?? RegistryKind.String, text));
        }

        // Keys are removed only if the snapshot had neither the key nor the value, and
        // DeleteCreatedKeys stops at any key that still has content.
        if (!snap.KeyExists && snap.FirstMissingKey != null && !snap.ValueExists)
        {
            Key.DeleteCreatedKeys(snap.FirstMissingKey);
        }
        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        var s = (RegistryTokenState)state;
        return s.TokenExists ? $"{_action.Token}={s.TokenValue}" : $"{_action.Token} (absent)";
    }

    public string DescribeDesired() => _action.IsRemove ? $"{_action.Token} (absent)" : $"{_action.Token}={_action.Value}";
}

/// <summary>
/// An ordered list of token names with optional values. Names match case-insensitively, and
/// duplicates survive parsing.
/// </summary>
internal sealed class TokenList
{
    private readonly List<(string Key, string? Value)> _items;

    private TokenList(List<(string Key, string? Value)> items) => _items = items;

    public static TokenList Parse(string text)
    {
        var items = new List<(string Key, string? Value)>();
        // Empty pieces are skipped, so ";;a=1" parses to one token and serializes back as "a=1;".
        foreach (var piece in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = piece.IndexOf('=', StringComparison.Ordinal);
            // The split is at the first '=', so "a=b=c" gives name "a" and value "b=c". A piece
            // with no '=' is a bare flag with a null value.
            items.Add(eq < 0 ? (piece, null) : (piece[..eq], piece[(eq + 1)..]));
        }
        return new TokenList(items);
    }

    /// <summary>
    /// Returns only the first token whose name matches.
    /// </summary>
    public (string Key, string? Value)? Find(string key)
    {
        foreach (var item in _items)
        {
            if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return null;
    }

    public void Set(string key, string value)
    {
        for (var i = 0; i < _items.Count; i++)
        {
            if (string.Equals(_items[i].Key, key, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first match is updated, keeping its original name casing and position.
                _items[i] = (_items[i].Key, value);
                return;
            }
        }
        // A new token is appended at the end.
        _items.Add((key, value));
    }

    /// <summary>
    /// Removes every token with that name, duplicates included.
    /// </summary>
    public void Remove(string key) => _items.RemoveAll(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every token ends with ';'; an empty list gives "".
    /// </summary>
    public override string ToString()
        => string.Concat(_items.Select(item => item.Value == null ? $"{item.Key};" : $"{item.Key}={item.Value};"));
}
