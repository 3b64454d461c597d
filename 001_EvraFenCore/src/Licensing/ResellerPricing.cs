namespace EvraFen.Core.Licensing;

/// <summary>
/// How a reseller's sale price is shared: the publisher takes its percentage of each key, rounded
/// to the nearest cent, and the reseller keeps the rest. Amounts are whole cents.
/// </summary>
public static class ResellerPricing
{
    /// <summary>The publisher's share of each sale, in percent.</summary>
    public const int PublisherPercent = 30;

    public static int PublisherCents(int priceCents) => (int)Math.Round(priceCents * PublisherPercent / 100m, MidpointRounding.AwayFromZero);

    public static int ResellerCents(int priceCents) => priceCents - PublisherCents(priceCents);

    /// <summary>
    /// The lowest price a reseller may ask for each term (7, 15 or 30 days), in cents. The figures
    /// are the publisher's and do not stand in the sources: until they are filled in here, a term's
    /// minimum lies above what a key can carry, so no reseller price passes.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> Minimums = new Dictionary<int, int>();

    public static int MinimumCents(int durationDays) =>
        Minimums.TryGetValue(durationDays, out var cents) ? cents : ushort.MaxValue + 1;
}
