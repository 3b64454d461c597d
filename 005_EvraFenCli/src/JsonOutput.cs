using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvraFen.Core.Engine;

namespace EvraFen.Cli;

/// <summary>
/// La sortie --json : un seul document indenté, clés en camelCase, énumérations en texte, sans
/// texte additionnel. Les valeurs nulles restent écrites (null), elles ne disparaissent pas.
/// </summary>
internal static class JsonOutput
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static void Write(TextWriter output, object document) =>
        output.WriteLine(JsonSerializer.Serialize(document, Options));

    /// <summary>The rows of a plan: each tweak, its decision and its planned actions.</summary>
    public static object Plan(BatchPlan plan) => plan.Tweaks.Select(t => new
    {
        id = t.Definition.Id,
        kind = t.Kind,
        reason = t.Reason,
        parameters = t.Parameters,
        actions = t.Actions,
    });

    /// <summary>The versioned document of one executed batch.</summary>
    public static object Batch(BatchReport report) => new
    {
        schema = "evrafen.batch/1",
        batchId = report.BatchId,
        restorePoint = report.RestorePoint,
        hasFailures = report.HasFailures,
        tweaks = report.Tweaks,
    };
}
