using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraFen.Core.Licensing;

/// <summary>
/// What a license key says: its serial and issue date, the token
/// version, who issued it, how long it runs once activated, and when it
/// was activated.
/// </summary>
public sealed record LicenseInfo(string Serial, DateOnly IssuedOn)
{
    /// <summary>
    /// Token format version. Version 1 keys always run three days from
    /// their issue date.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>Who produced this key.</summary>
    public LicenseIssuer Issuer { get; init; }

    /// <summary>
    /// How long the key lets the product run once activated, in days.
    /// Null means no expiry — a lifetime key.
    /// </summary>
    public int? DurationDays { get; init; } = 3;

    /// <summary>The reseller this key was issued to, if any.</summary>
    public string? ResellerId { get; init; }

    /// <summary>
    /// Issuance sequence and its price, carried with the key.
    /// </summary>
    public int? Sequence { get; init; }
    /// <summary>
    /// The price is held in whole cents to avoid fractional amounts. Null means no price is carried
    /// with the key.
    /// </summary>
    public int? PriceCents { get; init; }

    /// <summary>
    /// When activation actually succeeded, if it has. See
    /// <see cref="ExpiresOn"/> for why this drives expiry.
    /// </summary>
    public DateOnly? ActivatedOn { get; init; }

    /// <summary>What the key opens. A version 3 key is a test key.</summary>
    public LicenseEdition Edition { get; init; }

    /// <summary>How many hours a test key runs from its activation instant.</summary>
    public int? TrialHours { get; init; }

    /// <summary>The instant a test or online activation succeeded, if it has.</summary>
    public DateTimeOffset? ActivatedAt { get; init; }

    /// <summary>The fixed end instant of an online activation.</summary>
    public DateTimeOffset? EndsAt { get; init; }

    /// <summary>
    /// The instant the licence stops: the online end, or the test key's activation plus its hours;
    /// null for a key that runs by days.
    /// </summary>
    public DateTimeOffset? ExpiresAt => EndsAt
        ?? (TrialHours is { } hours && ActivatedAt is { } at ? at.AddHours(hours) : null);

    /// <summary>Whether the key ever expires.</summary>
    public bool IsLifetime => DurationDays is null;

    /// <summary>
    /// The end of the activation window: three days after
    /// <see cref="IssuedOn"/>.
    /// </summary>
    public DateOnly ActivationClosesOn => IssuedOn.AddDays(3);

    /// <summary>
    /// The last day the issued features run.
    /// <para>A version 1 key always runs exactly three days from its
    /// issue date.</para>
    /// <para>A later key runs <see cref="DurationDays"/> days from its
    /// start, or forever (<see cref="DateOnly.MaxValue"/>) when
    /// <see cref="DurationDays"/> is null.</para></summary>
    public DateOnly ExpiresOn => Version == 1
        ? IssuedOn.AddDays(3)
        : DurationDays is {} n ? Start.AddDays(n)
            : DateOnly.MaxValue;

    /// <summary>When the key starts running, see
    /// <see cref="ActivatedOn"/></summary>
    /// <remarks>
    /// The activation date, or the issue date when there is none, is
    /// clamped to the activatable window: never before the issue date
    /// and never after the last day before activation closes.
    /// </remarks>
    DateOnly Start
    {
        get
        {
            // An unactivated key counts from its issue date, so a later key's expiry is fixed even
            // before activation.
            var v = ActivatedOn ?? IssuedOn;
            // The window excludes the day activation closes, so the latest start is two days after
            // issue.
            var last = ActivationClosesOn.AddDays(-1);
            // Clamping stops a late or backdated activation from moving expiry. For a key issued
            // on day D with 30 days, an activation on D+5 starts at D+2 and expires on D+32. An
            // activation dated before D starts at D.
            return v < IssuedOn ? IssuedOn
                : v > last ? last
                : v;
        }
    }

    /// <summary>
    /// Whether the key has expired as of <paramref name="today"/>.
    /// </summary>
    public bool IsExpiredOn(DateOnly today) => today >= ExpiresOn;
}
