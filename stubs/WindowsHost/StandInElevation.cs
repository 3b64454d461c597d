// Stand-in for the Windows process token's elevation (membership of the local Administrators
// group): this process's own privilege on this machine.
using EvraFen.Core.Abstractions;

namespace EvraFen.WindowsHost;

/// <summary>Administrator rights are this process's own: root here.</summary>
public sealed class StandInElevation : IElevation
{
    public bool IsElevated => Environment.IsPrivilegedProcess;
}
