/*
 * A page of the shell: its navigation key, and the update it takes from each machine snapshot.
 */
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>One navigable page.</summary>
public interface IPage
{
    /// <summary>The navigation key of the page.</summary>
    string Key { get; }

    /// <summary>Refreshes the page from a newly loaded snapshot.</summary>
    void Update(MachineState state);
}
