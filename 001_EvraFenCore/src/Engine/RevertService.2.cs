using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

public sealed partial class RevertService
{
    // Z63: the power plans a tweak's instance created (ownership claim).
    private static IEnumerable<Guid> CreatedPlans(TweakInstance instance) =>
        instance.Actions.Where(a => a.OwnsChange).Select(a => a.Applied)
            .OfType<PowerSchemeState>().Select(s => s.Created).OfType<Guid>();

    /// <summary>
    /// Each shown return sets exactly one of Detail (success) or Error (failure).
    /// </summary>
    private sealed record ActionRevertResult(string? Before, PrimitiveState? After, string? Detail, string? Error);
}
