/*
 * Closed set of three GPU vendors, with Nvidia (0) as the default value.
 */
namespace EvraFen.Core.Model;

public enum GpuVendor
{
    Nvidia,
    Amd,
    Intel,
}
