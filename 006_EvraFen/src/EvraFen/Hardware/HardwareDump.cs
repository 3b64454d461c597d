using System.Text.Json;
using System.Text.Json.Serialization;
using EvraFen.Core.Model;
using EvraFen.Hardware.Detection;

namespace EvraFen.Hardware;

/// <summary>
/// The <c>hardware dump</c> output: the OS, the snapshot of the last detection and the processor
/// topology, both as parsed and as the raw GetLogicalProcessorInformationEx buffer (base64), so a
/// topology the parser reads wrongly can be examined elsewhere.
/// </summary>
public static class HardwareDump
{
    public const string Schema = "evrafen.hardware-dump/1";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string ToJson(OsInfo os, HardwareSnapshot hardware, byte[]? rawTopology) =>
        JsonSerializer.Serialize(new
        {
            schema = Schema,
            os,
            hardware,
            topology = rawTopology is null ? null : new
            {
                parsed = ProcessorTopologyParser.Parse(rawTopology),
                raw = Convert.ToBase64String(rawTopology),
            },
        }, Json);
}
