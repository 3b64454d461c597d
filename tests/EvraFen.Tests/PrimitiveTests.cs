using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Tests;

public class PrimitiveTests
{
    private const string Path = @"SOFTWARE\EvraFenTest\Sub\Leaf";

    [Fact]
    public void Registry_value_restore_deletes_the_new_value_and_only_the_keys_apply_created()
    {
        var registry = new MemoryRegistry();
        registry.SetValue(Key(@"SOFTWARE\EvraFenTest"), "Other", RegistryData.DWord(7));
        var primitive = new RegistryValuePrimitive(
            new RegistryValueAction(RegistryRoot.LocalMachine, Path, "Value", RegistryData.DWord(1)), registry, new User());

        var snapshot = primitive.Read();
        var applied = primitive.Apply(snapshot);
        Assert.True(primitive.IsSatisfied(applied));

        var restored = primitive.Restore(snapshot, applied);
        Assert.True(primitive.Matches(snapshot, restored));
        Assert.False(registry.KeyExists(Key(@"SOFTWARE\EvraFenTest\Sub")));
        Assert.Equal(RegistryData.DWord(7), registry.GetValue(Key(@"SOFTWARE\EvraFenTest"), "Other"));
    }

    [Fact]
    public void Registry_value_restore_keeps_a_created_key_that_others_wrote_into()
    {
        var registry = new MemoryRegistry();
        registry.SetValue(Key(@"SOFTWARE\EvraFenTest"), "Other", RegistryData.DWord(7));
        var primitive = new RegistryValuePrimitive(
            new RegistryValueAction(RegistryRoot.LocalMachine, Path, "Value", RegistryData.DWord(1)), registry, new User());

        var snapshot = primitive.Read();
        var applied = primitive.Apply(snapshot);
        registry.SetValue(Key(@"SOFTWARE\EvraFenTest\Sub"), "Theirs", RegistryData.String("x"));
        primitive.Restore(snapshot, applied);

        Assert.False(registry.KeyExists(Key(Path)));
        Assert.Equal(RegistryData.String("x"), registry.GetValue(Key(@"SOFTWARE\EvraFenTest\Sub"), "Theirs"));
    }

    [Fact]
    public void List_token_restore_keeps_tokens_changed_by_others_after_apply()
    {
        var registry = new MemoryRegistry();
        registry.SetValue(Key(Path), "Flags", RegistryData.String("a=1;"));
        var primitive = new RegistryListTokenPrimitive(
            new RegistryListTokenAction(RegistryRoot.LocalMachine, Path, "Flags", "t", "2"), registry, new User());

        var snapshot = primitive.Read();
        var applied = primitive.Apply(snapshot);
        Assert.Equal("a=1;t=2;", registry.GetValue(Key(Path), "Flags")!.Text);

        registry.SetValue(Key(Path), "Flags", RegistryData.String("a=1;t=2;b=3;"));
        primitive.Restore(snapshot, applied);
        Assert.Equal("a=1;b=3;", registry.GetValue(Key(Path), "Flags")!.Text);
    }

    private static RegistryLocation Key(string path) => new(RegistryHiveRoot.LocalMachine, path);

    private sealed class User : IUserContext
    {
        public string? InteractiveUserSid => "S-1-5-21-1";
        public bool ProcessIsInteractiveUser => true;
    }

    /// <summary>Keys by full path; writing a value creates the key and its parents.</summary>
    private sealed class MemoryRegistry : IRegistry
    {
        private readonly Dictionary<string, Dictionary<string, RegistryData>> _keys = new(StringComparer.OrdinalIgnoreCase);

        public bool KeyExists(RegistryLocation key) => _keys.ContainsKey(key.ToString());

        public RegistryData? GetValue(RegistryLocation key, string name) =>
            _keys.TryGetValue(key.ToString(), out var values) ? values.GetValueOrDefault(name) : null;

        public void SetValue(RegistryLocation key, string name, RegistryData data)
        {
            var path = key.ToString();
            for (var i = path.IndexOf('\\', 5); i > 0; i = path.IndexOf('\\', i + 1))
                _keys.TryAdd(path[..i], new(StringComparer.OrdinalIgnoreCase));
            _keys.TryAdd(path, new(StringComparer.OrdinalIgnoreCase));
            _keys[path][name] = data;
        }

        public void DeleteValue(RegistryLocation key, string name)
        {
            if (_keys.TryGetValue(key.ToString(), out var values)) values.Remove(name);
        }

        public bool DeleteKeyIfEmpty(RegistryLocation key)
        {
            var path = key.ToString();
            if (_keys[path].Count > 0 || _keys.Keys.Any(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
                return false;
            return _keys.Remove(path);
        }
    }
}
