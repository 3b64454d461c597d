/*
 * Drives the login window: it builds four welcome slides from catalogue counts, keeps one dot per
 * slide in step with the current index, and turns a typed key into either a success message or an
 * error text. The constructor picks the mode from the renew flag and the expired licence. It then
 * opens the carousel on the first slide for a first launch and on the last slide otherwise. A key
 * goes to the online delegate when one was given and OnlineActivation.LooksOnline accepts it, and
 * to the offline check in every other case. Both paths end in Succeed or in setting Error, and the
 * window learns of outcomes through the Activated, RestoreRequested, ResellerRequested and
 * LinkRequested events.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Licensing;
using static EvraFen.App.Localization.UiText;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Une slide du mini-carrousel de la fenetre de connexion : un surtitre, un titre,
/// un texte, puis des chiffres ou des points.
/// </summary>
public sealed record WelcomeSlide(
    int Index,
    string Eyebrow,
    string Title,
    string Text,
    IReadOnlyList<WelcomeStat> Stats,
    IReadOnlyList<WelcomePoint> Points)
{
    /// <summary>
    /// BuildSlides fills exactly one of the two lists for each slide: the first slide has only
    /// figures and the other three have only points, so exactly one of these flags is true per
    /// slide.
    /// </summary>
    public bool HasStats => Stats.Count > 0;
    public bool HasPoints => Points.Count > 0;
}

/// <summary>
/// La pastille d'une slide du carrousel : un clic montre cette slide.
/// </summary>
public sealed class SlideDot : ObservableObject
{
    private bool _isCurrent;

    public SlideDot(int index, Action<int> show)
    {
        Index = index;
        // The lambda captures this dot's own index, so every dot's command calls the shared show
        // callback with its slide number.
        ShowCommand = new(() => show(index));
    }

    public int Index { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        // ShowSlide rewrites this flag on every dot after each move, so only the dot whose Index
        // equals SlideIndex is current.
        set => Set(ref _isCurrent, value);
    }

    public RelayCommand ShowCommand { get; }
}

/// <summary>
/// L'etat et les commandes de la fenetre de connexion : presentation, activation
/// hors ligne ou en ligne, restauration et renouvellement.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Offline check of a key; it handles every key when no online delegate exists or when the key
    /// does not look like an online key.
    /// </summary>
    private readonly Func<string, LicenseCheck> _activate;
    /// <summary>
    /// Optional; when it is null, every key takes the offline path.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<OnlineActivationResult>>? _activateOnline;
    /// <summary>
    /// Supplies the catalogue counts shown on the slides and the count of licences active on this
    /// PC; a fresh WelcomeFacts is used when none is passed.
    /// </summary>
    private readonly WelcomeFacts _facts;
    private string? _error;
    private string? _success;
    private bool _busy;
    private int _slideIndex;

    public LoginViewModel(
        Func<string, LicenseCheck> activate,
        LicenseInfo? expired = null,
        WelcomeFacts? facts = null,
        bool renew = false,
        Func<string, CancellationToken, Task<OnlineActivationResult>>? activateOnline = null)
    {
        _activate = activate;
        _activateOnline = activateOnline;
        _facts = facts ?? new(0, 0, null);
        Expired = expired;
        // Renew wins over expiry: with renew true the mode is Renew even if an expired licence is
        // given, and otherwise a null expired means first launch.
        Mode = renew ? WelcomeMode.Renew : expired is null ? WelcomeMode.FirstLaunch : WelcomeMode.Expired;

        Slides = BuildSlides(_facts);
        foreach (var slide in Slides)
        {
            Dots.Add(new(slide.Index, ShowSlide));
        }

        // Activation needs a non-blank key and no earlier success; the key is trimmed only for
        // this test, while ActivateAsync passes the raw Key.
        ActivateCommand = new(
            ActivateAsync,
            () => Key.Trim().Length > 0 && Success is null
        );
        // Restore and reseller stay disabled while a request runs and after a success; IsBusy and
        // Succeed refresh them so these conditions are read again.
        RestoreCommand = new(() => RestoreRequested?.Invoke(), () => Success is null && !IsBusy);
        ResellerCommand = new(() => ResellerRequested?.Invoke(), () => Success is null && !IsBusy);
        TestKeyCommand = new(() => LinkRequested?.Invoke("https://evrafen.example"));
        // Next and Previous disable themselves at the two ends; with four slides, Next is off at
        // index 3 and Previous is off at index 0.
        NextCommand = new(() => ShowSlide(SlideIndex + 1), () => SlideIndex < Slides.Count - 1);
        PreviousCommand = new(() => ShowSlide(SlideIndex - 1), () => SlideIndex > 0);

        // Premier lancement : la presentation depuis le debut ; sinon, directement
        // la derniere slide.
        ShowSlide(Mode is WelcomeMode.FirstLaunch ? 0 : Slides.Count - 1);
    }

    /// <summary>Activation reussie.</summary>
    public event Action? Activated;

    public event Action? RestoreRequested;
    public event Action? ResellerRequested;

    /// <summary>Un lien a ouvrir (la page d'essai).</summary>
    public event Action<string>? LinkRequested;

    public WelcomeMode Mode { get; }
    public bool IsRenew => Mode is WelcomeMode.Renew;
    public LicenseInfo? Expired { get; }
    public bool IsExpired => Expired is not null;

    /// <summary>
    /// A test licence with a known end moment shows its local date and time; any other licence
    /// shows the first eight characters of its serial and its expiry day.
    /// </summary>
    public string? ExpiredText => Expired is { } info
        ? info.Edition is LicenseEdition.Test && info.ExpiresAt is { } expiresAt
            ? Localization.UiText.Format("Login.ExpiredTest", Moment(expiresAt))
            : Localization.UiText.Format("Login.Expired", info.Serial[..8], Day(info.ExpiresOn))
        : null;

    /// <summary>
    /// The trial offer hides in renew mode and when the expired licence was itself a test licence;
    /// with no expired licence the null edition passes the test, so the offer shows.
    /// </summary>
    public bool ShowTestOffer => !IsRenew && Expired?.Edition is not LicenseEdition.Test;
    /// <summary>
    /// The count appears only when ActiveOnThisPc is positive; zero, a negative value or an absent
    /// value falls back to the generic text.
    /// </summary>
    public string? ExpiredDetail => IsExpired
        ? (_facts.ActiveOnThisPc is > 0 and { } count
            ? Localization.UiText.Format("Welcome.ExpiredDetail", count)
            : Localization.UiText.Get("Welcome.ExpiredDetailUnknown"))
        : null;
    /// <summary>
    /// Restore is offered outside renew mode when a licence has expired or when at least one
    /// licence is active on this PC.
    /// </summary>
    public bool CanRestore => !IsRenew && (IsExpired || _facts.ActiveOnThisPc is > 0);
    public bool ShowLock => !IsRenew;
    public string PanelTitle => Get(
        Mode switch
        {
            WelcomeMode.Expired => "Welcome.PanelExpired",
            WelcomeMode.Renew => "Welcome.PanelRenew",
            _ => "Welcome.PanelFirst"
        }
    );

    public IReadOnlyList<WelcomeSlide> Slides { get; }

    public int SlideIndex
    {
        get => _slideIndex;
        private set
        {
            // CurrentSlide is computed from the index, so it is raised by hand, and only when the
            // index really changed.
            if (Set(ref _slideIndex, value))
            {
                Raise(nameof(CurrentSlide));
            }
        }
    }

    /// <summary>La slide courante.</summary>
    public WelcomeSlide CurrentSlide => Slides[SlideIndex];

    public ObservableCollection<SlideDot> Dots { get; } = [];

    public string Key
    {
        get => _key;
        set
        {
            // Any edit clears the previous error and re-checks whether activation may run.
            if (Set(ref _key, value))
            {
                Error = null;
                ActivateCommand.Refresh();
            }
        }
    }

    private string _key = string.Empty;

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public string? Success
    {
        get => _success;
        private set => Set(ref _success, value);
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // BusyText is derived from IsBusy, so its change is raised here, and the three
            // commands are refreshed so their enabled state is read again.
            if (Set(ref _busy, value))
            {
                Raise(nameof(BusyText));
                ActivateCommand.Refresh();
                RestoreCommand.Refresh();
                ResellerCommand.Refresh();
            }
        }
    }

    public string? BusyText => IsBusy ? Get("Login.Activating") : null;

    public AsyncCommand ActivateCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand ResellerCommand { get; }
    public RelayCommand TestKeyCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand PreviousCommand { get; }

    /// <summary>
    /// Le message de succes montre a l'utilisateur pour la licence qu'il vient
    /// d'activer.
    /// </summary>
    public static string Accepted(LicenseInfo info)
    {
        if (info.Edition is LicenseEdition.Test)
        {
            // A test licence without an end moment still formats, with an empty string in place of
            // the moment.
            return Localization.UiText.Format("Login.SuccessTest", info.ExpiresAt.HasValue ? Moment(info.ExpiresAt.Value) : string.Empty);
        }

        // V4 : licence activee en ligne.
        if (info.Version == 4)
        {
            // Online licences return early with only the expiry day, so no serial and no price are
            // shown.
            return Localization.UiText.Format("Login.SuccessOnline", Day(info.ExpiresOn));
        }

        // Offline dated keys show the day before ExpiresOn: an ExpiresOn on the 15th prints the
        // 14th.
        string value = info.IsLifetime
            ? Localization.UiText.Format("Login.SuccessLifetime", info.Serial[..8])
            : Localization.UiText.Format("Login.Success", info.Serial[..8], Day(info.ExpiresOn.AddDays(-1)));

        // A declared price, when present, is appended after a space and formatted from cents by
        // KeygenViewModel.Money.
        if (info.PriceCents is { } price)
        {
            value += " " + Localization.UiText.Format("Login.DeclaredPrice", KeygenViewModel.Money(price));
        }

        return value;
    }

    public void ShowSlide(int index)
    {
        // Borne l'index aux deux extremites du carrousel.
        SlideIndex = Math.Clamp(index, 0, Slides.Count - 1);
        // Because the index is clamped, an out-of-range request lands on an end: ShowSlide(7) with
        // four slides shows index 3 and marks that slide's dot.
        foreach (var dot in Dots)
        {
            dot.IsCurrent = dot.Index == SlideIndex;
        }
        // Next and Previous depend on SlideIndex, so they are refreshed after every call, even
        // when clamping leaves the same slide in place.
        NextCommand.Refresh();
        PreviousCommand.Refresh();
    }

    /// <summary>
    /// Always day first, then month, then year; the culture only supplies the date separator that
    /// replaces the slash.
    /// </summary>
    private static string Day(DateOnly day) =>
        day.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Converts to local time and passes the day and month and the hours and minutes to the
    /// Login.Moment template; the year is left out.
    /// </summary>
    private static string Moment(DateTimeOffset moment) =>
        Localization.UiText.Format("Login.Moment", moment.ToLocalTime().ToString("dd/MM", CultureInfo.CurrentCulture), moment.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture));

    /// <summary>
    /// Les 4 slides de la presentation, avec les compteurs du catalogue.
    /// </summary>
    private static List<WelcomeSlide> BuildSlides(WelcomeFacts facts) => [
        new(
            0,
            Get("Welcome.S1.Eyebrow"),
            Get("Welcome.S1.Title"),
            Get("Welcome.S1.Text"),
            Stats:
            [
                new(facts.Tweaks.ToString(CultureInfo.CurrentCulture), Get("Welcome.S1.StatTweaks")),
                new(facts.Placebos.ToString(CultureInfo.CurrentCulture), Get("Welcome.S1.StatPlacebos")),
                new("0", Get("Welcome.S1.StatData"))
            ],
            Points: []
        ),
        new(
            1,
            Get("Welcome.S2.Eyebrow"),
            Get("Welcome.S2.Title"),
            Get("Welcome.S2.Text"),
            Stats: [],
            Points:
            [
                new("Icon.Optimization", Get("Welcome.S2.Optimization"), Get("Welcome.S2.OptimizationText")),
                new("Icon.Session", Get("Welcome.S2.Modulox"), Get("Welcome.S2.ModuloxText")),
                new("Icon.Library", Get("Welcome.S2.Library"), Get("Welcome.S2.LibraryText")),
                new("Icon.Debloat", Get("Welcome.S2.Debloat"), Get("Welcome.S2.DebloatText")),
                new("Icon.Cleaner", Get("Welcome.S2.Cleaner"), Get("Welcome.S2.CleanerText")),
                new("Icon.Benchmark", Get("Welcome.S2.Bench"), Get("Welcome.S2.BenchText"))
            ]
        ),
        new(
            2,
            Get("Welcome.S3.Eyebrow"),
            Get("Welcome.S3.Title"),
            Get("Welcome.S3.Text"),
            Stats: [],
            Points:
            [
                new("Icon.Benchmark", Get("Welcome.S3.Measured"), Get("Welcome.S3.MeasuredText")),
                new("Icon.Audit", Get("Welcome.S3.Journal"), Get("Welcome.S3.JournalText")),
                new("Icon.Restore", Get("Welcome.S3.Restore"), Get("Welcome.S3.RestoreText")),
                new("Icon.Placebo", Get("Welcome.S3.Placebo"), Localization.UiText.Format("Welcome.S3.PlaceboText", facts.Placebos))
            ]
        ),
        new(
            3,
            Get("Welcome.S4.Eyebrow"),
            Get("Welcome.S4.Title"),
            Get("Welcome.S4.Text"),
            Stats: [],
            Points:
            [
                new("Icon.Keygen", Get("Welcome.S4.Terms"), Localization.UiText.Format("Welcome.S4.TermsText", 3)),
                new("Icon.Optimization", Get("Welcome.S4.Stay"), Get("Welcome.S4.StayText")),
                new("Icon.Session", Get("Welcome.S4.Modulox"), Get("Welcome.S4.ModuloxText")),
                new("Icon.Restore", Get("Welcome.S4.Free"), Get("Welcome.S4.FreeText"))
            ]
        )
    ];

    private async Task ActivateAsync()
    {
        // Clears the old error before either path, so the previous message disappears before the
        // new outcome is applied.
        Error = null;
        // Le format se repere avant le moindre appel au serveur.
        if (_activateOnline is not null && OnlineActivation.LooksOnline(Key))
        {
            // While the server call runs, IsBusy disables restore and reseller, and the finally
            // block resets it even if the call throws.
            IsBusy = true;
            try
            {
                // The token cancels the online call after 20 seconds, and the source is disposed
                // once the result has been applied.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                ApplyOnline(await _activateOnline(Key, timeout.Token));
            }
            finally
            {
                IsBusy = false;
            }
            // Returning here keeps an online key from falling through to the offline check.
            return;
        }

        ApplyOffline(_activate(Key));
    }

    private void Succeed(LicenseInfo info)
    {
        // Success is set before the refreshes because the three commands test Success is null;
        // Activated fires last, once the state is final.
        Success = Accepted(info);
        ActivateCommand.Refresh();
        RestoreCommand.Refresh();
        ResellerCommand.Refresh();
        Activated?.Invoke();
    }

    private void ApplyOffline(LicenseCheck? check)
    {
        // A null check takes the default branch and shows the generic invalid message.
        switch (check?.State)
        {
            case LicenseState.Valid:
                // A Licensed state without licence info counts as invalid rather than as a
                // success.
                if (check.Info is not null)
                {
                    Succeed(check.Info);
                }
                else
                {
                    Error = Get("Login.Invalid");
                }
                break;
            case LicenseState.Expired:
                Error = check.Info is { } expired
                    ? Localization.UiText.Format("Login.KeyExpired", Day(expired.ExpiresOn))
                    : Get("Login.Invalid");
                break;
            case LicenseState.ActivationClosed:
                // Shows the day before ActivationClosesOn, using the same minus-one-day display as
                // Accepted.
                Error = check.Info is { } off
                    ? Localization.UiText.Format("Login.ActivationClosed", Day(off.ActivationClosesOn.AddDays(-1)), 3)
                    : Get("Login.Invalid");
                break;
            case LicenseState.NotYetValid:
                Error = check.Info is { } later
                    ? Localization.UiText.Format("Login.NotYetValid", Day(later.IssuedOn))
                    : Get("Login.Invalid");
                break;
            case LicenseState.TrialUsed:
                Error = Get("Login.TrialUsed");
                break;
            default:
                Error = Get("Login.Invalid");
                break;
        }
    }

    /// <summary>
    /// V4 en ligne : traduit la reponse du serveur en message.
    /// </summary>
    private void ApplyOnline(OnlineActivationResult result)
    {
        switch (result.Status)
        {
            // An Accepted status without a License object falls to the default branch and reads as
            // an invalid key.
            case OnlineActivationStatus.Accepted when result.License is { } info:
                Succeed(info);
                break;
            case OnlineActivationStatus.Unknown:
                Error = Get("Login.Online.Unknown");
                break;
            case OnlineActivationStatus.Revoked:
                Error = Get("Login.Online.Revoked");
                break;
            case OnlineActivationStatus.MachineLimit:
                Error = Get("Login.Online.Machine");
                break;
            case OnlineActivationStatus.WindowClosed:
                Error = Get("Login.Online.WindowClosed");
                break;
            case OnlineActivationStatus.RateLimited:
                // The retry delay is rounded up to whole seconds, with a floor of 1: 2.3 seconds
                // shows 3, and 0.2 seconds or zero shows 1.
                Error = result.RetryAfter is { } retry
                    ? Localization.UiText.Format(
                        "Login.Online.RateLimited",
                        Math.Max(1, (int)Math.Ceiling(retry.TotalSeconds)))
                    : Get("Login.Online.RateLimitedSoon");
                break;
            case OnlineActivationStatus.Unavailable:
                Error = Get("Login.Online.Server");
                break;
            case OnlineActivationStatus.NetworkUnavailable:
                Error = Get("Login.Online.Network");
                break;
            default:
                Error = Get("Login.Online.Invalid");
                break;
        }
    }
}
