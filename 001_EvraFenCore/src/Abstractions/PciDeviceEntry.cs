using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// One PCI device by InstanceId, with its description and interrupt support value;
/// null when the value couldn't be read.
/// </summary>
public sealed record PciDeviceEntry(
    string InstanceId,
    string Description,
    uint? InterruptSupport);
