/*
 * Resolves a root plus a backslash path into a RegistryLocation, either under HKLM or under the
 * interactive user's hive in HKU, and tracks which keys on that path are missing so a revert can
 * delete only keys that were created. Create is the only way to build one. It returns null with a
 * NoInteractiveUser reason when a per-user root is asked for but no interactive SID is known. A
 * caller records FirstMissingKey in its state and later hands it to DeleteCreatedKeys.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.Core.Primitives;

internal sealed class RegistryKeyHelper
{
    private readonly IRegistry _registry;
    private readonly RegistryLocation _base;
    private readonly string[] _segments;

    public string RootLabel { get; private init; } = string.Empty;

    private RegistryKeyHelper(IRegistry registry, RegistryLocation @base, string relativePath)
    {
        _registry = registry;
        _base = @base;
        // Empty segments are dropped, so "A\\\\B\\" gives A and B, and an empty path leaves Key
        // equal to the base location.
        _segments = relativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        Key = _segments.Aggregate(_base, (location, segment) => location.Child(segment));
    }

    public RegistryLocation Key { get; }

    public static RegistryKeyHelper? Create(
        IRegistry registry, IUserContext user, RegistryRoot root, string path, out Reason? unavailable)
    {
        unavailable = null;
        // Any root other than LocalMachine is resolved under HKU for the interactive user's SID.
        if (root == RegistryRoot.LocalMachine)
        {
            return new RegistryKeyHelper(registry, new RegistryLocation(RegistryHiveRoot.LocalMachine, string.Empty), path) { RootLabel = "HKLM" };
        }
        var sid = user.InteractiveUserSid;
        if (sid == null)
        {
            unavailable = new Reason(ReasonCode.NoInteractiveUser);
            return null;
        }
        return new RegistryKeyHelper(registry, new RegistryLocation(RegistryHiveRoot.Users, sid), path) { RootLabel = $"HKU\\{sid}" };
    }

    /// <summary>
    /// For example, HKLM with path "Software\\X" gives "HKLM\\Software\\X"; an empty path gives
    /// just the label.
    /// </summary>
    public string TargetPath => _segments.Length == 0
        ? RootLabel
        : $"{RootLabel}\\{string.Join('\\', _segments)}";

    /// <summary>The first key on the path that does not exist yet, or null if all exist. Used to remove only what we created on revert.</summary>
    public string? FirstMissingKey()
    {
        // The walk starts at the base and checks ancestors top-down, so the result is the
        // shallowest missing key. Every key below it is missing too.
        var current = _base;
        foreach (var segment in _segments)
        {
            current = current.Child(segment);
            if (!_registry.KeyExists(current))
            {
                return current.Path;
            }
        }
        return null;
    }

    /// <summary>Deletes the keys we created, bottom-up, stopping at the first non-empty one.</summary>
    public void DeleteCreatedKeys(string firstMissingKey)
    {
        // Walks up from the full key by trimming the last segment each step, e.g. Key
        // "Software\\A\\B" with firstMissingKey "Software\\A" visits B, then A, then stops.
        for (var key = Key; key.Path.Length >= firstMissingKey.Length; key = key with { Path = key.Path[..key.Path.LastIndexOf('\\')] })
        {
            // A key that still has content ends the walk, which leaves it and every ancestor in
            // place; a key already gone is passed over.
            if (_registry.KeyExists(key) && !_registry.DeleteKeyIfEmpty(key))
            {
                break;
            }
            // Stops at firstMissingKey, so keys that existed before are never visited.
            if (string.Equals(key.Path, firstMissingKey, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }
    }
}
