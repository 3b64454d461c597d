/*
 * Immutable record pairing a device name with resolution, bit depth and two refresh rates.
 */
namespace EvraFen.Core.Abstractions;

public sealed record DisplayModeEntry(string DeviceName, uint Width, uint Height, uint BitsPerPixel, uint Hz, uint MaxHz);
