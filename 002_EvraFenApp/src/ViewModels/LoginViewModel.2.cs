using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// Uma página da apresentação de boas-vindas.
public sealed record WelcomeSlide(int Index, string Eyebrow, string Title, string Text,
    IReadOnlyList<WelcomeStat> Stats, IReadOnlyList<WelcomePoint> Points)
{
    public bool HasStats => Stats.Count > 0;
    public bool HasPoints => Points.Count > 0;
}

/// Pontinho de navegação de uma página da apresentação.
public sealed class SlideDot : ObservableObject
{
    private bool _isCurrent;

    public SlideDot(int index, Action<int> show)
    {
        Index = index;
        // The command captures this dot's index and passes it to the callback on every click.
        ShowCommand = new RelayCommand(() => show(index));
    }

    public int Index { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => Set(ref _isCurrent, value);
    }

    public RelayCommand ShowCommand { get; }
}

/// Slide de boas-vindas / tela de ativação (`LoginView`).
/// <param name="activate">Resolve a chave digitada num <see cref="LicenseCheck"/>.</param>
/// <param name="expired">Licença guardada fora do prazo com esta chave; <see langword="null"/> na primeira vez.</param>
/// <param name="facts">Totais já contados da própria máquina; <see langword="null"/> quando não há nada registado ainda.</param>
/// <param name="renew">Abre direto na página de renovação, para quem já tem licença.</param>
public sealed class LoginViewModel : ObservableObject
{
    private readonly Func<string, LicenseCheck> _activate;
    private readonly WelcomeFacts _facts;
    private string? _error;
    private string? _success;
    private int _slideIndex;
    private string _key = string.Empty;

    public LoginViewModel(Func<string, LicenseCheck> activate, LicenseInfo? expired = null,
        WelcomeFacts? facts = null, bool renew = false)
    {
        _activate = activate;
        // Without facts, both counts are zero and ActiveOnThisPc is null. CanRestore then depends
        // only on IsExpired, and ExpiredDetail falls back to the generic sentence.
        _facts = facts ?? new WelcomeFacts(0, 0, null);
        Expired = expired;
        // Renew takes precedence, even when an expired licence is also passed.
        Mode = renew ? WelcomeMode.Renew : expired is null ? WelcomeMode.FirstRun : WelcomeMode.Expired;
        Slides = BuildSlides(_facts);
        foreach (WelcomeSlide slide in Slides)
        {
            Dots.Add(new SlideDot(slide.Index, ShowSlide));
        }

        // A blank or whitespace-only key keeps activation disabled. Success is set only by
        // Activate and never cleared here, so after acceptance activate, restore and reseller stay
        // disabled.
        ActivateCommand = new RelayCommand(Activate, () => Key.Trim().Length > 0 && Success is null);
        RestoreCommand = new RelayCommand(() => RestoreRequested?.Invoke(), () => Success is null);
        ResellerCommand = new RelayCommand(() => ResellerRequested?.Invoke(), () => Success is null);
        NextCommand = new RelayCommand(() => ShowSlide(SlideIndex + 1),
            () => SlideIndex < Slides.Count - 1);
        PreviousCommand = new RelayCommand(() => ShowSlide(SlideIndex - 1), () => SlideIndex > 0);

        // First run starts on slide 0. Expired and renew open on the last slide, index 3.
        ShowSlide(Mode == WelcomeMode.FirstRun ? 0 : Slides.Count - 1);
    }

    /// Chave aceita.
    public event Action? Activated;
    public event Action? RestoreRequested;
    public event Action? ResellerRequested;

    /// O que esta janela veio mostrar: a primeira vez, uma licença expirada ou a renovação.
    public WelcomeMode Mode { get; }
    public bool IsRenew => Mode == WelcomeMode.Renew;

    /// Registo com a mesma chave, fora do prazo; <see langword="null"/> quando não há licença expirada.
    public LicenseInfo? Expired { get; }
    public bool IsExpired => Expired is not null;
    /// Linha de estado do topo da página: a chave cortada e a data em que acabou.
    public string? ExpiredText => Expired is null ? null :
        UiText.Format("Login.Expired", Expired.Serial[..8], Day(Expired.ExpiresOn));
    /// Subtítulo do aviso de expirado: com total conhecido, cita o que a própria máquina registou;
    /// sem ele, mantém a frase genérica.
    public string? ExpiredDetail => !IsExpired ? null :
        _facts.ActiveOnThisPc is > 0 and var n ? UiText.Format("Welcome.ExpiredDetail", n) :
        UiText.Get("Welcome.ExpiredDetailUnknown");

    /// Oferece a restauração fora da renovação, quando a licença expirou ou a máquina já tem registos.
    public bool CanRestore => !IsRenew && (IsExpired ||
        (_facts.ActiveOnThisPc is { } n && n > 0));
    public bool ShowLock => !IsRenew;

    /// Título grande do painel de ativação: muda com o estado em que a janela abriu.
    public string PanelTitle => UiText.Get(Mode switch {
        WelcomeMode.Expired => "Welcome.PanelExpired",
        WelcomeMode.Renew => "Welcome.PanelRenew",
        _ => "Welcome.PanelFirst"
    });

    public IReadOnlyList<WelcomeSlide> Slides { get; }

    public int SlideIndex
    {
        get => _slideIndex;
        private set
        {
            // CurrentSlide depends on SlideIndex, so it is raised only when Set reports an actual
            // change.
            if (Set(ref _slideIndex, value))
            {
                Raise(nameof(CurrentSlide));
            }
        }
    }

    public WelcomeSlide CurrentSlide => Slides[SlideIndex];

    /// Um pontinho por página; o da página atual fica marcado.
    public ObservableCollection<SlideDot> Dots { get; } = [];

    public string Key
    {
        get => _key;
        set
        {
            if (Set(ref _key, value))
            {
                // Editing the key clears the previous error and re-evaluates whether activation is
                // allowed.
                Error = null;
                ActivateCommand.Refresh();
            }
        }
    }

    /// Erro da última tentativa: a chave não bate, está fora do prazo, ou ainda não está válida.
    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// Confirmação mostrada logo abaixo da chave depois de ativar.
    public string? Success
    {
        get => _success;
        private set => Set(ref _success, value);
    }

    public RelayCommand ActivateCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand ResellerCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand PreviousCommand { get; }

    /// Linha do sucesso depois de ativar: quanto tempo a chave vale e, quando o revendedor a anotou, quanto ele cobrou.
    public static string Accepted(LicenseInfo info)
    {
        // The shown end day is one before ExpiresOn, so an ExpiresOn on the 10th prints the 9th.
        // ExpiredText prints ExpiresOn unchanged.
        string text = !info.IsLifetime
            ? UiText.Format("Login.Success", info.Serial[..8], Day(info.ExpiresOn.AddDays(-1)))
            : UiText.Format("Login.SuccessLifetime", info.Serial[..8]);

        // When PriceCents is null, the price sentence is left out entirely.
        return info.PriceCents is int cents
            ? text + " " + UiText.Format("Login.DeclaredPrice", KeygenViewModel.Money(cents))
            : text;
    }

    /// Leva a página de boas-vindas para <paramref name="index"/>, acertando o indicativo, as setas e os pontos.
    public void ShowSlide(int index)
    {
        // Out-of-range requests snap to the nearest end, e.g. 5 becomes 3 and -1 becomes 0.
        // BuildSlides always returns four slides, so the clamp range is never empty.
        SlideIndex = Math.Clamp(index, 0, Slides.Count - 1);
        foreach (SlideDot dot in Dots)
        {
            // This works only because each dot's Index matches its slide's position in Slides.
            dot.IsCurrent = dot.Index == SlideIndex;
        }
        NextCommand.Refresh();
        PreviousCommand.Refresh();
    }

    private static string Day(DateOnly day) => day.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);

    private static List<WelcomeSlide> BuildSlides(WelcomeFacts facts)
    {
        const int count = 4;
        List<WelcomeSlide> slides = new(count);
        // SetCount fills the list with four null entries. Every slot must be assigned below, or
        // CurrentSlide can return null.
        CollectionsMarshal.SetCount(slides, count);
        Span<WelcomeSlide> span = CollectionsMarshal.AsSpan(slides);

        // The first argument must equal the slot position, because CurrentSlide indexes by
        // position and the dots compare against Index.
        span[0] = new WelcomeSlide(0,
            UiText.Get("Welcome.S1.Eyebrow"),
            UiText.Get("Welcome.S1.Title"),
            UiText.Get("Welcome.S1.Text"),
            [
                new WelcomeStat(facts.Tweaks.ToString(CultureInfo.CurrentCulture), UiText.Get("Welcome.S1.StatTweaks")),
                new WelcomeStat(facts.Placebos.ToString(CultureInfo.CurrentCulture), UiText.Get("Welcome.S1.StatPlacebos")),
                new WelcomeStat("0", UiText.Get("Welcome.S1.StatData"))
            ],
            []);
        span[1] = new WelcomeSlide(1,
            UiText.Get("Welcome.S2.Eyebrow"),
            UiText.Get("Welcome.S2.Title"),
            UiText.Get("Welcome.S2.Text"),
            [],
            [
                new WelcomePoint("Icon.Optimization", UiText.Get("Welcome.S2.Optimization"), UiText.Get("Welcome.S2.OptimizationText")),
                new WelcomePoint("Icon.Session", UiText.Get("Welcome.S2.Modulox"), UiText.Get("Welcome.S2.ModuloxText")),
                new WelcomePoint("Icon.Library", UiText.Get("Welcome.S2.Library"), UiText.Get("Welcome.S2.LibraryText")),
                new WelcomePoint("Icon.Debloat", UiText.Get("Welcome.S2.Debloat"), UiText.Get("Welcome.S2.DebloatText")),
                new WelcomePoint("Icon.Cleaner", UiText.Get("Welcome.S2.Cleaner"), UiText.Get("Welcome.S2.CleanerText")),
                new WelcomePoint("Icon.Benchmark", UiText.Get("Welcome.S2.Bench"), UiText.Get("Welcome.S2.BenchText"))
            ]);
        span[2] = new WelcomeSlide(2,
            UiText.Get("Welcome.S3.Eyebrow"),
            UiText.Get("Welcome.S3.Title"),
            UiText.Get("Welcome.S3.Text"),
            [],
            [
                new WelcomePoint("Icon.Benchmark", UiText.Get("Welcome.S3.Measured"), UiText.Get("Welcome.S3.MeasuredText")),
                new WelcomePoint("Icon.Audit", UiText.Get("Welcome.S3.Journal"), UiText.Get("Welcome.S3.JournalText")),
                new WelcomePoint("Icon.Restore", UiText.Get("Welcome.S3.Restore"), UiText.Get("Welcome.S3.RestoreText")),
                new WelcomePoint("Icon.Placebo", UiText.Get("Welcome.S3.Placebo"), UiText.Format("Welcome.S3.PlaceboText", facts.Placebos))
            ]);
        span[3] = new WelcomeSlide(3,
            UiText.Get("Welcome.S4.Eyebrow"),
            UiText.Get("Welcome.S4.Title"),
            UiText.Get("Welcome.S4.Text"),
            [],
            [
                new WelcomePoint("Icon.Keygen", UiText.Get("Welcome.S4.Terms"),
                    UiText.Format("Welcome.S4.TermsText", 3)),
                new WelcomePoint("Icon.Optimization", UiText.Get("Welcome.S4.Stay"), UiText.Get("Welcome.S4.StayText")),
                new WelcomePoint("Icon.Session", UiText.Get("Welcome.S4.Modulox"), UiText.Get("Welcome.S4.ModuloxText")),
                new WelcomePoint("Icon.Restore", UiText.Get("Welcome.S4.Free"), UiText.Get("Welcome.S4.FreeText"))
            ]);
        return slides;
    }

    private void Activate()
    {
        // A null result, or any state whose Info is null, falls through to the generic invalid-key
        // message.
        LicenseCheck? result = _activate(Key);
        switch (result?.State)
        {
            case LicenseState.Valid when result.Info is { } info:
                Success = Accepted(info);
                // Success is now set, so the three commands must be refreshed for their buttons to
                // disable. This happens before Activated is raised.
                ActivateCommand.Refresh();
                RestoreCommand.Refresh();
                ResellerCommand.Refresh();
                Activated?.Invoke();
                break;

            case LicenseState.Expired when result.Info is { } expired:
                Error = UiText.Format("Login.KeyExpired", Day(expired.ExpiresOn));
                break;

            case LicenseState.ActivationClosed when result.Info is { } closed:
                Error = UiText.Format("Login.ActivationClosed",
                    Day(closed.ActivationClosesOn.AddDays(-1)), 3);
                break;

            case LicenseState.NotYetValid when result.Info is { } pending:
                Error = UiText.Format("Login.NotYetValid", Day(pending.IssuedOn));
                break;

            default:
                Error = UiText.Get("Login.Invalid");
                break;
        }
    }
}
