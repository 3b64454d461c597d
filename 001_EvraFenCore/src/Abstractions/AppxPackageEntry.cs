using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// One AppX package by full name, with its version and framework / system-signed flags.
/// </summary>
public sealed record AppxPackageEntry(
    string FullName,
    string Version,
    bool IsFramework,
    bool SystemSigned);
