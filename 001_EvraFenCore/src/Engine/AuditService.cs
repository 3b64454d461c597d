/*
 * Builds the data for an audit report without printing anything. It first collects notices about
 * the OS, elevation and data-directory safety, then reads the journal and adds notices for
 * integrity problems, incomplete transactions and drift. Next it plans the whole catalog against
 * the profile and journal state, and runs hardware checks when the profile has hardware. Notices
 * keep the order in which they were added.
 */
using System.Globalization;
using System.Linq;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// The journal's integrity, reported on its own line.
/// </summary>
public sealed record JournalStatus(
    string Location,
    bool Exists,
    int EntryCount,
    JournalIntegrity Integrity,
    string? Problem,
    DataDirectoryInspection? Security);

/// <summary>
/// Everything the CLI prints under <c>audit</c>, before anything is printed.
/// </summary>
public sealed record AuditReport(
    OsInfo Os,
    bool Elevated,
    string InteractiveUserSid,
    bool ProcessIsInteractiveUser,
    JournalStatus Journal,
    IReadOnlyList<TweakInstance> Active,
    IReadOnlyList<TweakInstance> Incomplete,
    IReadOnlyList<DriftItem> Drift,
    BatchPlan Catalog,
    IReadOnlyList<AuditNotice> Notices,
    IReadOnlyList<AuditFinding> Findings);

/// <summary>
/// <c>evrafen audit</c>, minus the printing. Read-only: it loads the journal,
/// probes the live state it is asked for, and touches nothing else.
/// </summary>
public sealed class AuditService
{
    private readonly EngineContext _context;

    public AuditService(EngineContext context)
    {
        _context = context;
    }

    public AuditReport Run(SystemProfile profile, DataDirectoryInspection? dataDirectory = null)
    {
        var notices = new List<AuditNotice>();

        // Any OS that is not Windows 11 gets the end-of-support notice, not only Windows 10.
        if (!_context.Os.IsWindows11)
            notices.Add(new AuditNotice(AuditNoticeCode.Windows10EndOfSupport));

        if (_context.Os.IsInsider)
            notices.Add(new AuditNotice(AuditNoticeCode.InsiderBuild));

        if (!_context.Elevation.IsElevated)
            notices.Add(new AuditNotice(AuditNoticeCode.NotElevated));

        // The property pattern is false when dataDirectory is null, so an uninspected directory
        // adds no notice.
        if (dataDirectory is { Status: DataDirectoryStatus.Insecure })
            notices.Add(new AuditNotice(AuditNoticeCode.JournalUnsafe, dataDirectory.Problem));

        var (loadResult, state) = _context.ReadJournal();
        // Only torn-tail and corrupted journals add a notice. Any other integrity value adds
        // nothing here, though JournalStatus still carries it.
        switch (loadResult.Integrity)
        {
            case JournalIntegrity.TornTail:
                notices.Add(new AuditNotice(AuditNoticeCode.JournalTornTail, loadResult.Problem));
                break;
            case JournalIntegrity.Corrupted:
                notices.Add(new AuditNotice(AuditNoticeCode.JournalCorrupted, loadResult.Problem));
                break;
        }

        // The list is built once so that the notice text and the report share it. For example, ids
        // "a" and "b" give the detail "a, b".
        var incomplete = state.Incomplete.ToList();
        if (incomplete.Count > 0)
            notices.Add(new AuditNotice(AuditNoticeCode.IncompleteTransactions,
                string.Join(", ", incomplete.Select(i => i.TweakId))));

        var drift = new DriftDetector(_context).Detect(state);
        // The detail is the count in invariant format, so 3 becomes "3" in every culture.
        if (drift.Count > 0)
            notices.Add(new AuditNotice(AuditNoticeCode.DriftDetected,
                drift.Count.ToString(CultureInfo.InvariantCulture)));

        // Plans every catalog entry against the profile and the loaded journal state.
        var catalog = new Planner(_context).Plan(_context.Catalog.All, profile, state, null);

        var journalStatus = new JournalStatus(
            _context.Journal.Location, _context.Journal.Exists, loadResult.Entries.Count,
            loadResult.Integrity, loadResult.Problem, dataDirectory);

        // A profile without hardware gets an empty findings list, never null.
        IReadOnlyList<AuditFinding> findings = profile.Hardware is { } hardware
            ? AuditChecks.Run(_context.Os, hardware, _context.Services, _context.Clock.UtcNow)
            : Array.Empty<AuditFinding>();

        // Active is spread into a new collection, while incomplete reuses the list built above.
        return new AuditReport(
            _context.Os,
            _context.Elevation.IsElevated,
            _context.Services.User.InteractiveUserSid,
            _context.Services.User.ProcessIsInteractiveUser,
            journalStatus,
            [.. state.Active],
            incomplete,
            drift,
            catalog,
            notices,
            findings);
    }
}
