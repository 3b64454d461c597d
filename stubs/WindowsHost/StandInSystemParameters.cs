// Stand-in for SystemParametersInfo (mouse, animations, accessibility flags...): each setting's
// numbers are kept in system-parameters.json of the stand-in folder.
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.WindowsHost;

/// <summary>A setting never written reads as unreadable: an empty list.</summary>
public sealed class StandInSystemParameters(StandInFolder folder) : ISystemParameters
{
    private const string File = "system-parameters.json";

    public IReadOnlyList<int> Get(SpiSetting setting) =>
        folder.ReadMap<int[]>(File).TryGetValue(setting.ToString(), out var values) ? values : [];

    public void Set(SpiSetting setting, IReadOnlyList<int> values)
    {
        var settings = folder.ReadMap<int[]>(File);
        settings[setting.ToString()] = [.. values];
        folder.Write(File, settings);
    }
}
