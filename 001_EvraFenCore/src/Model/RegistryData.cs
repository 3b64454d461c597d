/*
 * Stores a registry value as its kind plus a text form, so every kind compares and prints as a
 * string. The factory methods encode numbers as invariant-culture decimals, join multi-strings
 * with newlines and write binary as hex. The As methods decode these forms back, and ParseKind
 * maps a catalog type name to a RegistryKind.
 */
using System.Globalization;

namespace EvraFen.Core.Model;

/// <summary>
/// A registry value's kind and data as text. MultiString values are joined with '\n'.
/// </summary>
public sealed record RegistryData(RegistryKind Kind, string Text)
{
    public static RegistryData DWord(uint value) => new(RegistryKind.DWord, value.ToString(CultureInfo.InvariantCulture));

    public static RegistryData QWord(ulong value) => new(RegistryKind.QWord, value.ToString(CultureInfo.InvariantCulture));

    public static RegistryData String(string value) => new(RegistryKind.String, value);

    public static RegistryData ExpandString(string value) => new(RegistryKind.ExpandString, value);

    public static RegistryData MultiString(IEnumerable<string> values) => new(RegistryKind.MultiString, string.Join('\n', values));

    public static RegistryData Binary(ReadOnlySpan<byte> bytes) => new(RegistryKind.Binary, Convert.ToHexString(bytes));

    /// <summary>
    /// NumberStyles.None accepts digits only, so a sign, whitespace or hex letters make Parse
    /// throw; "4294967295" parses, " 1" does not.
    /// </summary>
    public uint AsDWord() => uint.Parse(Text, NumberStyles.None, CultureInfo.InvariantCulture);

    public ulong AsQWord() => ulong.Parse(Text, NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty text returns an empty array, not one empty entry.
    /// </summary>
    public string[] AsMultiString() => Text.Length == 0 ? [] : Text.Split('\n');

    /// <summary>
    /// Reverses Binary: ToHexString writes uppercase pairs, so bytes 0x0A 0xFF become "0AFF";
    /// FromHexString throws on odd-length text.
    /// </summary>
    public byte[] AsBinary() => Convert.FromHexString(Text);

    public override string ToString() => Kind switch
    {
        RegistryKind.DWord => $"DWORD {Text}",
        RegistryKind.QWord => $"QWORD {Text}",
        RegistryKind.String => $"SZ \"{Text}\"",
        RegistryKind.ExpandString => $"EXPAND_SZ \"{Text}\"",
        RegistryKind.MultiString => $"MULTI_SZ [{string.Join(", ", AsMultiString())}]",
        RegistryKind.Binary => $"BINARY {Text}",
        _ => Text,
    };

    /// <summary>
    /// Names match the labels ToString writes; any other string, including a different letter case,
    /// throws.
    /// </summary>
    public static RegistryKind ParseKind(string catalogType) => catalogType switch
    {
        "DWORD" => RegistryKind.DWord,
        "QWORD" => RegistryKind.QWord,
        "SZ" => RegistryKind.String,
        "EXPAND_SZ" => RegistryKind.ExpandString,
        "MULTI_SZ" => RegistryKind.MultiString,
        "BINARY" => RegistryKind.Binary,
        _ => throw new ArgumentOutOfRangeException(nameof(catalogType), catalogType, "Unknown registry type."),
    };
}
