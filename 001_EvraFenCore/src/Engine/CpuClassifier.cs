using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// Le seuil de taille L3 sépare les V-Cache (96 MiB) des autres (32 MiB).
/// Sur un X3D à 2 CCD, les 2 CCD rapportent leur cache : l'un est V-Cache,
/// l'autre non → X3D asymétrique.
/// </summary>
public static class CpuClassifier
{
    public const long VCacheThresholdBytes = 96L * 1024 * 1024;

    public static CpuClass Classify(
        string vendor,
        IReadOnlyList<CacheInfo> l3Caches,
        IReadOnlyList<int> efficiencyClasses)
    {
        // Intel is tested first, so a vendor string naming both maps to an Intel class.
        var isAmd = vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase);
        var isIntel = vendor.Contains("Intel", StringComparison.OrdinalIgnoreCase);

        // More than one distinct efficiency class means mixed core types. An empty list is not
        // hybrid.
        var hybrid = efficiencyClasses.Distinct().Count() > 1;

        if (isIntel)
        {
            return hybrid ? CpuClass.IntelHybrid : CpuClass.IntelStandard;
        }

        if (!isAmd)
        {
            return CpuClass.Other;
        }

        // Hybrid AMD parts do not fit the cache-based classes below.
        if (hybrid)
        {
            return CpuClass.Other;
        }

        // The threshold is inclusive. With no L3 entries the count is 0 and the result is
        // AmdStandard.
        var vcache = l3Caches.Count(c => c.SizeBytes >= VCacheThresholdBytes);

        // One large L3 out of one gives single CCD. Two large out of two gives symmetric. One
        // large out of two gives asymmetric.
        return vcache switch
        {
            0 => CpuClass.AmdStandard,
            1 when l3Caches.Count == 1 => CpuClass.AmdX3dSingleCcd,
            _ when vcache == l3Caches.Count => CpuClass.AmdX3dSymmetric,
            _ => CpuClass.AmdX3dAsymmetric
        };
    }
}
