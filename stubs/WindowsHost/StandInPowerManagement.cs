// Stand-in for the Windows power schemes (powrprof): the schemes, their names and AC/DC setting
// values and the active scheme are kept in power.json of the stand-in folder.
using System.ComponentModel;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.WindowsHost;

/// <summary>
/// A scheme exists once stored. As powrprof does, asking for a missing scheme's active value,
/// copy or deletion fails with a Win32Exception (file not found); a missing setting reads as null.
/// </summary>
public sealed class StandInPowerManagement(StandInFolder folder) : IPowerManagement
{
    private const string File = "power.json";
    private const int FileNotFound = 2;

    public Guid GetActiveScheme() =>
        Load().Active ?? throw new Win32Exception(FileNotFound, "No active power scheme is stored.");

    public void SetActiveScheme(Guid scheme) => Change(state => state.Active = scheme);

    public bool SchemeExists(Guid scheme) => Load().Schemes.ContainsKey(scheme);

    public string? GetSchemeName(Guid scheme) => Load().Schemes.TryGetValue(scheme, out var stored) ? stored.Name : null;

    public Guid DuplicateScheme(Guid source, string name)
    {
        var created = Guid.NewGuid();
        Change(state => state.Schemes[created] = new PowerScheme
        {
            Name = name,
            Values = new(Existing(state, source).Values),
        });
        return created;
    }

    public void DeleteScheme(Guid scheme) => Change(state =>
    {
        Existing(state, scheme);
        state.Schemes.Remove(scheme);
    });

    public uint? ReadValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side) =>
        Load().Schemes.TryGetValue(scheme, out var stored) && stored.Values.TryGetValue(Key(subgroup, setting, side), out var value)
            ? value
            : null;

    public void WriteValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side, uint value) =>
        Change(state => Existing(state, scheme).Values[Key(subgroup, setting, side)] = value);

    private static PowerScheme Existing(PowerState state, Guid scheme) =>
        state.Schemes.TryGetValue(scheme, out var stored) ? stored : throw new Win32Exception(FileNotFound, $"Power scheme {scheme} does not exist.");

    private static string Key(Guid subgroup, Guid setting, PowerSide side) => $"{subgroup}/{setting}/{side}";

    private PowerState Load() => folder.Read<PowerState>(File) ?? new PowerState();

    private void Change(Action<PowerState> change)
    {
        var state = Load();
        change(state);
        folder.Write(File, state);
    }

    private sealed class PowerState
    {
        public Guid? Active { get; set; }

        public Dictionary<Guid, PowerScheme> Schemes { get; set; } = [];
    }

    private sealed class PowerScheme
    {
        public string? Name { get; set; }

        /// <summary>By "subgroup/setting/side".</summary>
        public Dictionary<string, uint> Values { get; set; } = [];
    }
}
