/*
 * Immutable record holding one IPv4 and one IPv6 DNS server string.
 */
namespace EvraFen.Core.Abstractions;

public sealed record DnsServers(string IPv4, string IPv6);
