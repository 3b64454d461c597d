using System.Net;

namespace EvraFen.Bench.Network;

/// <summary>One endpoint the network benchmark measures.</summary>
public sealed record PingTarget(string Name, IPAddress Address);
