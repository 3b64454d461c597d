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
    /// The lowest price a reseller may ask for a term (7, 15 or 30 days), in cents. The figures are
    /// the publisher's and do not stand in the sources: until they are filled in here, every term's
    /// minimum lies above what a key can carry, so no reseller price passes.
    /// </summary>
    public static int MinimumCents(int durationDays) => ushort.MaxValue + 1;
}
