/*
 * Builds the contents of one diagnostics page from a `MachineState` snapshot. `Update` turns the
 * OS, BIOS and primary-GPU data into info lines. It keeps only the audit findings listed in
 * `CheckIds` and splits them by warning tone, derives driver rows from the hardware snapshot, and
 * picks the catalog tweaks listed in `TweakIds`. Each list is replaced whole through a setter that
 * raises change notification. Finding and tweak rows carry commands that call back into the main
 * view model to show a tweak, or into the interaction service to open a link.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

public sealed class IntelectViewModel : ObservableObject, IPage
{
    public const string PageKey = "intelect";

    private readonly MainViewModel _main;
    private readonly IUserInteraction _ui;

    private IReadOnlyList<InfoLine> _system = [];
    private IReadOnlyList<FindingViewModel> _attention = [];
    private IReadOnlyList<FindingViewModel> _checks = [];
    private IReadOnlyList<DriverRow> _drivers = [];
    private IReadOnlyList<IntelectTweakRow> _tweaks = [];

    /// <summary>
    /// The array order is the display order of findings, because `Update` sorts by index here;
    /// findings whose id is not listed are dropped.
    /// </summary>
    public static readonly string[] CheckIds =
    [
        "audit.drv.problem",
        "audit.drv.gpu-basic",
        "audit.gpu.driver-age",
        "audit.drv.net-inbox",
        "audit.drv.age",
        "audit.bios.age",
        "audit.storage.bypassio",
        "audit.power.energy-saver",
        "audit.os.amd-branch"
    ];

    /// <summary>
    /// Rows appear in this order; an id with no matching catalog tweak is skipped without error.
    /// </summary>
    public static readonly string[] TweakIds =
    [
        "gpu.pref.highperf",
        "bg.do.httponly",
        "bg.recall.off"
    ];

    public IntelectViewModel(MainViewModel main, IUserInteraction ui)
    {
        _main = main;
        _ui = ui;
    }

    public string Key => PageKey;

    public ICommand RefreshCommand => _main.RefreshCommand;

    public IReadOnlyList<InfoLine> System
    {
        get => _system;
        private set => Set(ref _system, value);
    }

    public IReadOnlyList<FindingViewModel> Attention
    {
        get => _attention;
        private set => Set(ref _attention, value);
    }

    public IReadOnlyList<FindingViewModel> Checks
    {
        get => _checks;
        private set => Set(ref _checks, value);
    }

    public IReadOnlyList<DriverRow> Drivers
    {
        get => _drivers;
        private set
        {
            // `NoDrivers` is computed from `Drivers` and has no setter, so it is re-raised only
            // when `Set` returns true for a new list.
            if (Set(ref _drivers, value))
                Raise(nameof(NoDrivers));
        }
    }

    public bool NoDrivers => Drivers.Count == 0;

    public IReadOnlyList<IntelectTweakRow> Tweaks
    {
        get => _tweaks;
        private set => Set(ref _tweaks, value);
    }

    public void Update(MachineState state)
    {
        var os = state.Profile.Os;
        var hardware = state.Profile.Hardware;
        // With no hardware snapshot `gpu` stays null, so the WDDM line falls back to the unread
        // text.
        var gpu = hardware is null ? null : ProfileBuilder.PrimaryGpu(hardware);

        // Any OS that is not flagged as Windows 11 is labelled 10. A null BIOS version shows "?",
        // and the release date is appended only when present.
        System =
        [
            new InfoLine(UiText.Get("Intelect.Windows"),
                $"Windows {(os.IsWindows11 ? "11" : "10")} {os.DisplayVersion} · build {os.BuildLabel}"),
            new InfoLine(UiText.Get("Intelect.Bios"),
                hardware?.Bios is { } bios
                    ? $"{bios.Manufacturer} · {bios.Version ?? "?"}" +
                      $"{(bios.ReleaseDate is { } biosDate ? " · " + Day(biosDate) : string.Empty)}"
                    : UiText.Get("Intelect.Unread")),
            new InfoLine(UiText.Get("Intelect.Wddm"),
                gpu?.WddmVersion is { } wddm ? $"{gpu.Name} · WDDM {Wddm(wddm)}" : UiText.Get("Intelect.Unread")),
        ];

        // Example: findings "audit.bios.age" and "audit.drv.age" sort at indexes 5 and 4, so the
        // driver-age finding comes first; equal ids keep their source order, since `OrderBy` is
        // stable.
        var findings = state.Audit.Findings
            .Where(f => CheckIds.Contains(f.Code.ToString()))
            .OrderBy(f => Array.IndexOf(CheckIds, f.Code.ToString()))
            .Select(Finding)
            .ToList();
        // Only warning-toned findings go to `Attention`; every other tone, error included, lands
        // in `Checks`.
        Attention = [.. findings.Where(f => f.Level.Tone == Tone.Warning)];
        Checks = [.. findings.Where(f => f.Level.Tone != Tone.Warning)];

        Drivers = hardware is null ? [] : [.. Rows(hardware, state.LoadedAt)];

        // `ToDictionary` throws if two catalog tweaks share an id; the keys compare ordinally, so
        // case must match `TweakIds` exactly.
        var planned = state.Audit.Catalog.Tweaks.ToDictionary(t => t.Definition.Id, StringComparer.Ordinal);
        Tweaks = [.. TweakIds.Where(planned.ContainsKey).Select(id => Tweak(planned[id]))];
    }

    /// <summary>WDDM version as major.minor (2700 ⇒ <c>2.7</c>).</summary>
    public static string Wddm(int version) =>
        string.Create(CultureInfo.InvariantCulture, $"{version / 1000}.{version % 1000 / 100}");

    /// <summary>
    /// Drivers worth showing: any with a problem code, plus PCI graphics adapters,
    /// physical network cards and sound chips.
    /// </summary>
    public static IEnumerable<DriverInfo> Important(HardwareSnapshot hardware)
    {
        // The physical-NIC set is computed once and reused for every driver's NIC test.
        var physicalNics = AuditChecks.PhysicalNicInstances(hardware);
        // A positive problem code alone qualifies a driver; otherwise GPUs qualify only when on
        // PCI, and other classes fall to false. The result is grouped by the `Class` enum order.
        return hardware.Drivers
            .Where(d => (d.ProblemCode is > 0) ||
                        (d.Class switch
                        {
                            DriverClassKind.Display => d.IsPci,
                            DriverClassKind.Network => AuditChecks.IsPhysicalNic(d, physicalNics),
                            DriverClassKind.SoundVideo => AuditChecks.IsSoundChip(d),
                            _ => false,
                        }))
            .OrderBy(d => d.Class);
    }

    private static IEnumerable<DriverRow> Rows(HardwareSnapshot hardware, DateTimeOffset now) =>
        Important(hardware).Select(d =>
        {
            // A date is shown only when `IsInstalledPackage` is exactly true; inbox or unknown
            // drivers show a dash even if a date exists.
            var date = d.Date is { } date2 && d.IsInstalledPackage == true ? Day(date2) : "—";
            var source = d.IsInstalledPackage switch
            {
                true => UiText.Get("Intelect.Source.Installed"),
                false => UiText.Get("Intelect.Source.Inbox"),
                _ => UiText.Get("Intelect.Unread"),
            };
            // Cases are tested in order: 0 and 22 match before the `{ } error` pattern, which
            // catches every other non-null code, negative ones too.
            var state = d.ProblemCode switch
            {
                0 => new StatusText(UiText.Get("Intelect.State.Ok"), Tone.Success),
                // 22: the device is disabled.
                22 => new StatusText(UiText.Get("Intelect.State.Disabled"), Tone.Info),
                { } error => new StatusText(UiText.Format("Intelect.State.Error", error), Tone.Warning),
                null => new StatusText(UiText.Get("Intelect.State.Unknown"), Tone.Neutral),
            };
            // The class label key is built from the enum name, e.g. `DriverClassKind.Nic` gives
            // "Intelect.Class.Nic".
            return new DriverRow(d.Name, UiText.Get($"Intelect.Class.{d.Class}"),
                d.Provider ?? "?", d.Version ?? "?", date, source, state);
        });

    /// <summary>
    /// `Unknown` is treated like `Available`. The same four kinds that get a success or info state
    /// are the actionable ones, so neutral rows carry a reason text and no command, and the rest
    /// carry a command and no reason.
    /// </summary>
    private IntelectTweakRow Tweak(PlannedTweak planned)
    {
        var state = planned.Kind switch
        {
            PertinenceKind.AlreadyApplied or PertinenceKind.AlreadyOptimal =>
                new StatusText(DomainText.Kind(planned.Kind), Tone.Success),
            PertinenceKind.Pertinent or PertinenceKind.NeedsParameter =>
                new StatusText(UiText.Get("Intelect.Tweak.Available"), Tone.Info),
            _ => new StatusText(UiText.Get("Intelect.Tweak.NotConcerned"), Tone.Neutral),
        };

        var actionable = planned.Kind is PertinenceKind.Pertinent or PertinenceKind.AlreadyOptimal
                       or PertinenceKind.AlreadyApplied or PertinenceKind.NeedsParameter;
        return new IntelectTweakRow(
            planned.Definition.Name,
            planned.Definition.What,
            state,
            actionable ? null : UiText.Format("Intelect.Tweak.Why", DomainText.Reason(planned.Reason)),
            actionable ? new RelayCommand(() => _main.ShowTweak(planned.Definition.Id)) : null);
    }

    /// <summary>
    /// The level drives both the label and the tone. A show-tweak command exists only when the
    /// finding names a related tweak, and an open-link command only when it has a guided URI.
    /// </summary>
    private FindingViewModel Finding(AuditFinding finding)
    {
        var tweak = finding.RelatedTweak;
        return new FindingViewModel(
            new StatusText(DomainText.Level(finding.Level), Tones.Of(finding.Level)),
            DomainText.Finding(finding),
            tweak is null ? null : new RelayCommand(() => _main.ShowTweak(tweak)),
            finding.GuidedUri is { } uri ? new RelayCommand(() => _ui.OpenUri(uri)) : null);
    }

    /// <summary>
    /// In a custom format "/" is replaced by the current culture's date separator, so only the
    /// separator varies by culture.
    /// </summary>
    private static string Day(DateTimeOffset date) =>
        date.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
}
