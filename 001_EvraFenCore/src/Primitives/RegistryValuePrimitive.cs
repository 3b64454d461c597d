/*
 * Sets or deletes one named registry value and restores it from a snapshot. Read captures key
 * existence, the value's data and the first missing key. IsSatisfied decides from that state
 * whether Apply has work to do. Apply writes or deletes the configured value, and Restore writes
 * back the snapshot data or deletes the value along with any keys it created.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

internal sealed class RegistryValuePrimitive : IActionPrimitive
{
    private readonly RegistryValueAction _action;
    private readonly IRegistry _registry;
    private readonly RegistryKeyHelper? _key;

    public RegistryValuePrimitive(RegistryValueAction action, IRegistry registry, IUserContext user)
    {
        _action = action;
        _registry = registry;
        _key = RegistryKeyHelper.Create(registry, user, action.Root, action.Path, out var unavailable);
        Unavailable = unavailable;
        // With no helper, i.e. no interactive user, an HKCU-style label still gives Target a
        // value.
        var target = _key?.TargetPath ?? $"HKCU\\{action.Path}";
        Target = $"reg:{target}!{action.Name}";
        GuardRequest = new GuardRequest(GuardTargetKind.Registry, action.Name)
        {
            Root = action.Root == RegistryRoot.LocalMachine ? "HKLM" : "HKCU",
            Path = action.Path,
            IsDelete = action.IsDelete,
            Value = action.Value?.Text,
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
        return new RegistryValueState(keyExists, data != null, data, keyExists ? null : Key.FirstMissingKey());
    }

    public bool CanApply(PrimitiveState current) => true;

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current)
    {
        // With a When list, a missing value, or one not in the list, counts as satisfied, so Apply
        // is skipped.
        var s = (RegistryValueState)current;
        // The change only targets the listed current values: anything else is left alone.
        if (_action.When is { } when && (!s.ValueExists || !when.Contains(s.Data!)))
        {
            return true;
        }
        if (_action.IsDelete)
        {
            return !s.ValueExists;
        }
        if (!s.ValueExists)
        {
            // SatisfiedIfAbsent lets a missing value count as done without writing one.
            return _action.SatisfiedIfAbsent;
        }
        // Accept lists other values that also count as satisfied besides the configured Value.
        return s.Data == _action.Value || _action.Accept.Contains(s.Data!);
    }

    public bool Matches(PrimitiveState a, PrimitiveState b)
    {
        var x = (RegistryValueState)a;
        var y = (RegistryValueState)b;
        // Compares only existence and data; key existence and FirstMissingKey are ignored.
        return x.ValueExists == y.ValueExists && x.Data == y.Data;
    }

    public PrimitiveState Apply(PrimitiveState current)
    {
        if (_action.IsDelete)
        {
            _registry.DeleteValue(Key.Key, _action.Name);
        }
        else
        {
            _registry.SetValue(Key.Key, _action.Name, _action.Value!);
        }
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        var s = (RegistryValueState)snapshot;
        // The applied state is not consulted: the snapshot always overwrites whatever is there
        // now.
        if (s.ValueExists)
        {
            _registry.SetValue(Key.Key, _action.Name, s.Data!);
        }
        else
        {
            _registry.DeleteValue(Key.Key, _action.Name);
            // Created keys are removed only when the key itself was absent in the snapshot.
            if (!s.KeyExists && s.FirstMissingKey != null)
            {
                Key.DeleteCreatedKeys(s.FirstMissingKey);
            }
        }
        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        var s = (RegistryValueState)state;
        return s.ValueExists ? s.Data!.ToString()! : "(absent)";
    }

    public string DescribeDesired() => _action.IsDelete ? "(absent)" : _action.Value!.ToString();
}
