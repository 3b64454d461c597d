namespace EvraFen.Core.Licensing;

/// <summary>
/// What one reseller charges for each term, with every change of price.
/// A term without a price is null.
/// </summary>
public sealed record ResellerPriceSheet(
    string KeyId,
    int? WeekCents,
    int? HalfMonthCents,
    int? MonthCents,
    IReadOnlyList<PriceChange> History)
{
    /// <summary>What it charges for a term, or null where none was set.</summary>
    public int? CentsFor(int durationDays) => durationDays switch
    {
        7 => WeekCents,
        15 => HalfMonthCents,
        30 => MonthCents,
        _ => null,
    };
}

/// <summary>
/// A change of what a term costs, kept with its date.
/// </summary>
public sealed record PriceChange(
    DateTimeOffset At,
    int DurationDays,
    int? FromCents,
    int ToCents);
