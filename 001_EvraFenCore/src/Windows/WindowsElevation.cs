using System.Security.Principal;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

/// <summary>
/// Checks membership in the local Administrators group.
/// </summary>
public sealed class WindowsElevation : IElevation
{
    public bool IsElevated
    {
        get
        {
            // Each read re-checks the current token, so the result is never cached.
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
