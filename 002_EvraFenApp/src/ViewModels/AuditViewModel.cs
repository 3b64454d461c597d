/*
 * Turns the audit part of a machine state into the lists a page shows: system info lines, notices,
 * and findings split into two groups. Each Update call replaces all four lists through Set, so
 * bindings are notified. Each finding may get commands that call back into the main view model to
 * show its tweak, or into the user interaction service to open its guide link.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>Объяснение поведения ОС.</summary>
public sealed class AuditViewModel : ObservableObject, IPage
{
    public const string PageKey = "audit";

    private readonly MainViewModel _main;
    private readonly IUserInteraction _ui;

    public AuditViewModel(MainViewModel main, IUserInteraction ui) { _main = main; _ui = ui; }

    public string Key => PageKey;

    private IReadOnlyList<InfoLine> _system = [];
    public IReadOnlyList<InfoLine> System { get => _system; private set => Set(ref _system, value); }

    private IReadOnlyList<StatusText> _notices = [];
    public IReadOnlyList<StatusText> Notices { get => _notices; private set => Set(ref _notices, value); }

    private IReadOnlyList<FindingViewModel> _attention = [];
    public IReadOnlyList<FindingViewModel> Attention { get => _attention; private set => Set(ref _attention, value); }

    private IReadOnlyList<FindingViewModel> _details = [];
    public IReadOnlyList<FindingViewModel> Details { get => _details; private set => Set(ref _details, value); }

    public ICommand RefreshCommand => _main.RefreshCommand;

    public void Update(MachineState state)
    {
        AuditReport audit = state.Audit;
        // Rebuilt on each update. The Windows line picks 11 or 10 from IsWindows11 and appends
        // Insider only for insider builds. The user line falls back to a no-user text when the SID
        // is null. The journal line shows integrity and counts only when the journal exists.
        System =
        [
            new InfoLine(UiText.Get("Audit.Windows"),
                $"Windows {(audit.Os.IsWindows11 ? "11" : "10")} {audit.Os.DisplayVersion} · build {audit.Os.BuildLabel} · {audit.Os.Edition}{(audit.Os.IsInsider ? " · Insider" : string.Empty)}"),
            new InfoLine(UiText.Get("Audit.Session"),
                UiText.Get(audit.Elevated ? "Audit.SessionElevated" : "Audit.SessionNotElevated")),
            new InfoLine(UiText.Get("Audit.User"), audit.InteractiveUserSid ?? UiText.Get("Audit.NoUser")),
            new InfoLine(UiText.Get("Audit.Journal"),
                audit.Journal.Exists
                    ? UiText.Format("Audit.JournalState", DomainText.Integrity(audit.Journal.Integrity), audit.Journal.EntryCount, audit.Active.Count)
                    : UiText.Get("Audit.JournalAbsent")),
            new InfoLine(UiText.Get("Audit.JournalPath"), audit.Journal.Location)
        ];

        // Corrupted or unsafe journal notices get Danger tone; every other notice code gets
        // Warning.
        Notices = audit.Notices
            .Select(n => new StatusText(DomainText.Notice(n),
                n.Code is AuditNoticeCode.JournalCorrupted or AuditNoticeCode.JournalUnsafe ? Tone.Danger : Tone.Warning))
            .ToList();

        List<FindingViewModel> findings = audit.Findings.Select(Finding).ToList();
        // Only findings whose level maps to Warning go to Attention, and all other tones go to
        // Details, so each finding lands in exactly one list, kept in report order.
        Attention = findings.Where(f => f.Level.Tone == Tone.Warning).ToList();
        Details = findings.Where(f => f.Level.Tone != Tone.Warning).ToList();
    }

    private FindingViewModel Finding(AuditFinding finding)
    {
        var level = new StatusText(DomainText.Level(finding.Level), Tones.Of(finding.Level));
        string text = DomainText.Finding(finding);

        string key = finding.RelatedTweak;
        // Null when the finding names no related tweak; the guide command below is likewise null
        // without a guide link.
        RelayCommand showTweak = key != null ? new RelayCommand(() => _main.ShowTweak(key)) : null;

        string uri = finding.GuidedUri;
        RelayCommand openGuide = uri != null ? new RelayCommand(() => _ui.OpenUri(uri)) : null;

        return new FindingViewModel(level, text, showTweak, openGuide);
    }
}
