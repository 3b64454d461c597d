using EvraFen.Core.Journaling;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>Dif dintre starea declarată a sistemului și starea lui reală (M1.2.2).</summary>
/// <remarks>
/// Read-only absolut: primitivele sunt doar citite și comparate cu cele două stări din jurnal —
/// niciun <c>Apply</c>, niciun <c>Revert</c>, niciodată.
///
/// Dif-ul este per-acțiune, nu per-tweak: două acțiuni ale aceluiași tweak au ținte distincte și
/// pot avea drift diferit. Fiecare instanță activă confirmată e re-citită acțiune cu acțiune și
/// produce câte un item pentru fiecare acțiune care nu mai corespunde.
///
/// Verdict-urile (<see cref="DriftKind"/>) sunt decizia pură a primitivei (<c>Matches</c> contra a
/// două <c>PrimitiveState</c>-uri); detectorul orchestrează și înfășoară erorile de citire.
/// </remarks>
public sealed class DriftDetector
{
    private readonly EngineContext _context;

    public DriftDetector(EngineContext context) => _context = context;

    /// <summary>Dif-ul sistemului față de starea declarată de jurnal curent.</summary>
    public IReadOnlyList<DriftItem> Detect() => Detect(_context.ReadJournal().State);

    /// <summary>Variantă pentru o stare citită deja — apelantul care are starea încărcată nu
    /// recitește jurnalul.</summary>
    public IReadOnlyList<DriftItem> Detect(JournalState state)
    {
        var items = new List<DriftItem>();
        // Only committed instances are checked; instances in any other status produce no items.
        foreach (var instance in state.Active.Where(i => i.Status == InstanceStatus.Committed))
        {
            var definition = _context.Catalog.Find(instance.TweakId);
            // Only actions that own their change and recorded an applied state are compared, since
            // without an applied state there is no declared value to test against.
            foreach (var record in instance.Actions.Where(a => a.OwnsChange && a.Applied is not null))
            {
                // A tweak missing from the catalog, an index past its action list or a missing
                // target cannot be rebound, so the action is reported as Unverifiable rather than
                // dropped.
                if (definition is null || record.Index >= definition.Actions.Count || record.Target is null)
                {
                    items.Add(new DriftItem(instance.TweakId, record.Index, record.Target ?? "?",
                        DriftKind.Unverifiable, "?", "?", "?"));
                    continue;
                }
                try
                {
                    IActionPrimitive primitive =
                        _context.Primitives.Rebind(definition.Actions[record.Index], record.Target, record.Snapshot);
                    PrimitiveState before = primitive.Read();
                    // The order decides: a gone target wins over any comparison, matching the
                    // applied state means no drift, matching the snapshot means the change was
                    // undone (Outdated), and anything else is Altered.
                    DriftKind? verdict =
                        primitive.IsTargetGone(before) ? DriftKind.TargetGone
                        : primitive.Matches(before, record.Applied!) ? null
                        : primitive.Matches(before, record.Snapshot!) ? DriftKind.Outdated
                        : DriftKind.Altered;
                    if (verdict is not null)
                    {
                        items.Add(new DriftItem(instance.TweakId, record.Index, primitive.Target, verdict.Value,
                            primitive.Describe(record.Snapshot!), primitive.Describe(record.Applied!),
                            primitive.Describe(before)));
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Read failures, access-denied ones included, become Unverifiable, with the
                    // exception message as the current value; out-of-memory propagates.
                    items.Add(new DriftItem(instance.TweakId, record.Index, record.Target,
                        DriftKind.Unverifiable, "?", "?", ex.Message));
                }
            }
        }
        return items;
    }
}
