using System.Buffers.Binary;

namespace EvraFen.Bench.Dpc;

/// <summary>One DPC/ISR observation taken off the kernel trace stream.</summary>
/// <param name="Kind">Which delivery kind this is; see <see cref="LatencyKind"/>.</param>
/// <param name="Timestamp">Raw event timestamp, uncorrected.</param>
/// <param name="InitialTime">When the routine was first requested, for the same clock.</param>
/// <param name="Routine">Address of the handler that just finished.</param>
public readonly record struct LatencyEvent(LatencyKind Kind, long Timestamp, long InitialTime, ulong Routine);

/// <summary>One mapped driver image, recovered from an image event.</summary>
/// <param name="Base">Load address. A DPC routine inside this range belongs to this image.</param>
/// <param name="Size">Image length in bytes.</param>
/// <param name="Name">File name only — the directory is dropped.</param>
public sealed record KernelImage(ulong Base, ulong Size, string Name);

/// <summary>
/// Field decoding for the two kernel-logger event classes this harness uses.
/// </summary>
public static class KernelEventDecoder
{
    /// <summary>PerfInfo — opcodes 66, 68 and 69 (DPC) and 67 (ISR).</summary>
    public static readonly Guid PerfInfo = new("ce1dbfb4-137e-4da6-87b0-3f59aa102cbc");

    /// <summary>Image group — opcodes 3, 4 and 10.</summary>
    public static readonly Guid Image = new("2cb15d1d-5fc1-11d2-abe1-00a0c911f518");

    /// <summary>Reads one DPC or ISR latency event.</summary>
    /// <returns>False for another provider, an opcode that is not a latency kind, or a payload too short.</returns>
    public static bool TryDecodeLatency(Guid provider, byte opcode, bool pointer64,
        long timestamp, ReadOnlySpan<byte> data, out LatencyEvent result)
    {
        // The out value is reset first so every false return hands back a default event.
        result = default;
        if (provider != PerfInfo)
            return false;

        LatencyKind? kind = opcode switch
        {
            66 or 68 or 69 => LatencyKind.Dpc,
            67 => LatencyKind.Isr,
            _ => null,
        };
        // A payload needs an 8-byte initial time followed by one pointer: 16 bytes on a 64-bit
        // trace, 12 on a 32-bit one.
        int ptrSize = pointer64 ? 8 : 4;
        if (kind is null || data.Length < 8 + ptrSize)
            return false;

        long initial = BinaryPrimitives.ReadInt64LittleEndian(data);
        // On a 32-bit trace the routine is a 4-byte value, zero-extended so both widths compare
        // against image ranges the same way.
        ulong routine = pointer64 ? BinaryPrimitives.ReadUInt64LittleEndian(data[8..])
                                  : BinaryPrimitives.ReadUInt32LittleEndian(data[8..]);
        result = new(kind.Value, timestamp, initial, routine);
        return true;
    }

    /// <summary>Reads one image record.</summary>
    /// <returns>False for another provider or opcode, a payload too short, or an image of size zero.</returns>
    public static bool TryDecodeImage(Guid provider, byte opcode, bool pointer64,
        ReadOnlySpan<byte> data, out KernelImage? image)
    {
        image = null;
        if (provider != Image || opcode is not (3 or 4 or 10))
            return false;

        int ptr = pointer64 ? 8 : 4;
        // Three pointers plus two 16-byte blocks come before the path: 56 bytes on a 64-bit trace,
        // 44 on a 32-bit one.
        int fixedLen = 3 * ptr + 16 + 16;
        if (data.Length < fixedLen)
            return false;

        ulong @base = pointer64 ? BinaryPrimitives.ReadUInt64LittleEndian(data)
                                : BinaryPrimitives.ReadUInt32LittleEndian(data);
        ulong size  = pointer64 ? BinaryPrimitives.ReadUInt64LittleEndian(data[ptr..])
                                : BinaryPrimitives.ReadUInt32LittleEndian(data[ptr..]);
        // The path starts right after the fixed part; an unterminated path runs to the end of the
        // payload.
        string path = ReadNullTerminated(data[fixedLen..]);
        image = new KernelImage(@base, size, ShortName(path));
        // The image is still filled in when the size is zero, but callers get false for it.
        return size != 0;
    }

    /// <summary>
    /// File name from a possibly device-prefixed NT image path; <c>?</c> when
    /// nothing follows the last separator.
    /// </summary>
    public static string ShortName(string path)
    {
        // Both separators are accepted, so a path with either slash style still yields its leaf
        // name.
        int slash = path.LastIndexOfAny(['\\', '/']);
        string leaf = slash >= 0 ? path[(slash + 1)..] : path;
        return leaf.Length == 0 ? "?" : leaf;
    }

    private static string ReadNullTerminated(ReadOnlySpan<byte> utf16)
    {
        int len = 0;
        // Scans in UTF-16 code units, stopping on a two-byte zero or when fewer than two bytes
        // remain, so a trailing odd byte is never read.
        while (len + 1 < utf16.Length && (utf16[len] != 0 || utf16[len + 1] != 0))
            len += 2;
        return System.Text.Encoding.Unicode.GetString(utf16[..len]);
    }
}
