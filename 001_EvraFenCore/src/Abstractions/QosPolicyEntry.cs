using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// One DSCP QoS policy: its name, the application path it applies to and its DSCP value.
/// </summary>
public sealed record QosPolicyEntry(
    string Name,
    string AppPath,
    int Dscp);
