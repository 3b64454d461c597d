using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// Snapshot of the kernel's global timer-resolution state: coarsest, finest and current resolution.
/// </summary>
public sealed record TimerResolution(
    uint Coarsest,
    uint Finest,
    uint Current);
