using System;
using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// One System Restore checkpoint with its creation time and description.
/// </summary>
public sealed record RestorePointInfo(
    DateTimeOffset CreatedAt,
    string Description);
