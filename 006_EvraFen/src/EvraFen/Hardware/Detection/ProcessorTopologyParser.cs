using System.Buffers.Binary;
using System.Numerics;
using EvraFen.Core.Model;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// The host's processor topology: how many physical cores there are, how many logical processors they
/// schedule, which efficiency class each physical core belongs to, and the cache hierarchy.
/// </summary>
public sealed record ProcessorTopology(int PhysicalCores, int LogicalProcessors,
    IReadOnlyList<int> EfficiencyClasses, IReadOnlyList<CacheInfo> Caches)
{
    /// <summary>The last-level caches, which are what load-balancing decisions usually care about.</summary>
    public IReadOnlyList<CacheInfo> L3Caches => [.. Caches.Where(static cache => cache.Level == 3)];
}

/// <summary>
/// Parses the blob returned by <c>GetLogicalProcessorInformationEx(RelationAll)</c>.
/// </summary>
/// <remarks>
/// Kept separate from the P/Invoke so the layout arithmetic is testable on any machine.
///
/// The entry layout is the documented <c>LOGICAL_PROCESSOR_INFORMATION_EX</c>:
/// <c>Relationship</c> (4), <c>Size</c> (4), then a per-relationship body. A core's body is
/// <c>PROCESSOR_RELATIONSHIP</c> and a cache's body is <c>CACHE_RELATIONSHIP</c>; only their
/// leading fields and group masks are read.
/// </remarks>
public static class ProcessorTopologyParser
{
    private const int RelationProcessorCore = 0;
    private const int RelationCache = 2;

    private const int CacheTypeUnified = 0;
    private const int CacheTypeData = 2;

    // Field offsets within the entry, measured from the start of the entry.
    // PROCESSOR_RELATIONSHIP: 8 Flags | 9 EfficiencyClass | 10..29 Reserved | 30 GroupCount | 32 GroupMask array.
    // CACHE_RELATIONSHIP: 8 Level | 9 Associativity | 10 LineSize | 12 CacheSize | 16 Type | 20..37 Reserved | 38 GroupCount | 40 GroupMask array.
    private const int CoreEfficiencyClass = 9;

    private const int CoreGroupCount = 30;
    private const int CoreGroupMasks = 32;

    private const int CacheLevel = 8;
    private const int CacheSize = 12;
    private const int CacheType = 16;
    private const int CacheGroupCount = 38;
    private const int CacheGroupMasks = 40;

    private const int GroupAffinitySize = 16;

    /// <summary>Parses the buffer returned by <c>GetLogicalProcessorInformationEx(RelationAll)</c>.</summary>
    public static ProcessorTopology Parse(ReadOnlySpan<byte> buffer)
    {
        var physicalCores = 0;
        var logicalProcessors = 0;
        var efficiencyClasses = new SortedSet<int>();
        var caches = new List<CacheInfo>();

        var offset = 0;
        // Eight bytes are needed for the Relationship and Size header before anything else is
        // read.
        while (offset + 8 <= buffer.Length)
        {
            var relationship = BinaryPrimitives.ReadInt32LittleEndian(buffer[offset..]);
            var size = BinaryPrimitives.ReadInt32LittleEndian(buffer[(offset + 4)..]);
            // A zero or negative Size would never advance the offset, and an oversize one would
            // run past the buffer; either ends parsing and keeps what was gathered.
            if (size <= 0 || offset + size > buffer.Length)
            {
                break;
            }

            var entry = buffer.Slice(offset, size);
            switch (relationship)
            {
                case RelationProcessorCore:
                    physicalCores++;
                    // The set holds distinct classes in ascending order; two core types give two
                    // entries however many cores there are.
                    efficiencyClasses.Add(entry[CoreEfficiencyClass]);
                    logicalProcessors += CountProcessors(entry, CoreGroupCount, CoreGroupMasks);
                    break;

                case RelationCache:
                    // Instruction and trace caches are skipped so each level is counted once, not
                    // once per cache type.
                    var cacheType = BinaryPrimitives.ReadInt32LittleEndian(entry[CacheType..]);
                    if (cacheType is CacheTypeUnified or CacheTypeData)
                    {
                        caches.Add(new CacheInfo(
                            entry[CacheLevel],
                            BinaryPrimitives.ReadUInt32LittleEndian(entry[CacheSize..]),
                            CountProcessors(entry, CacheGroupCount, CacheGroupMasks)));
                    }

                    break;
            }

            // Entries vary in length, so the next one starts Size bytes on, never at a fixed
            // stride.
            offset += size;
        }

        return new ProcessorTopology(physicalCores, logicalProcessors, [.. efficiencyClasses], caches);
    }

    /// <summary>A processor set's GroupAffinity array, summed — most entries have a single group.</summary>
    private static int CountProcessors(ReadOnlySpan<byte> entry, int groupCountOffset, int masksOffset)
    {
        // A group count of 0 is read as 1, so the first mask is still counted.
        var groups = Math.Max((int)BinaryPrimitives.ReadUInt16LittleEndian(entry[groupCountOffset..]), 1);

        var count = 0;
        // Stops at the entry's end even when GroupCount claims more groups, so a short entry
        // cannot be read past its Size.
        for (var group = 0; group < groups && masksOffset + (group + 1) * GroupAffinitySize <= entry.Length; group++)
        {
            // Each GROUP_AFFINITY is 16 bytes, a 64-bit mask then group and reserved fields; only
            // the mask's set bits count as processors.
            count += BitOperations.PopCount(BinaryPrimitives.ReadUInt64LittleEndian(entry[(masksOffset + group * GroupAffinitySize)..]));
        }

        return count;
    }
}
