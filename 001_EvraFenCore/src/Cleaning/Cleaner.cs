namespace EvraFen.Core.Cleaning;

using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;

/// <summary>
/// The cleaner: analyses what each category holds and clears the chosen ones. Each cleared
/// category is written to a named log in the workspace.
/// </summary>
/// <remarks>
/// It goes through the engine rather than straight to the disk: it refuses to run unless the caller
/// is elevated, asks the write policy before the first deletion, and cancels between files.
/// </remarks>
public sealed class Cleaner
{
    /// <summary>What the cleaner may write to.</summary>
    public const string WriteScopeId = "cleaner";

    private readonly EngineContext context;
    private readonly CleanerServices services;

    /// <summary>Creates a cleaner.</summary>
    /// <param name="context">The engine context.</param>
    /// <param name="services">The services binding.</param>
    public Cleaner(EngineContext context, CleanerServices services)
    {
        this.context = context;
        this.services = services;
    }

    private ICleanerFileSystem Fs => services.FileSystem;

    /// <summary>Measures each category. Nothing is removed.</summary>
    /// <returns>One estimate per analysed category.</returns>
    public CleanAnalysis Analyze()
    {
        // Keyed by id so each analysis category finds its operation; a duplicate id in the
        // catalogue would throw here.
        var operations = CleanerCatalog.All(services.Paths()).ToDictionary(o => o.Id);
        var items = new List<CleanEstimate>();
        items.AddRange(CleanerCatalog.AnalysisCategories.Select(id =>
        {
            // Only folders that exist are walked, so a missing cache adds nothing rather than
            // failing. Files are listed once and summed; nothing is deleted.
            var files = Targets(operations[id]).SelectMany(Files).ToList();
            // The size and the presence flag are separate: a category can be present with zero
            // bytes, for example an empty temp folder.
            return new CleanEstimate(id, files.Sum(f => f.SizeBytes),
                operations[id].Targets.Any(Present));
        }));

        return new CleanAnalysis(items);
    }

    /// <summary>Clears a mode, and the categories chosen with it.</summary>
    /// <param name="mode">What to clear.</param>
    /// <param name="options">The user's choices within the mode.</param>
    /// <param name="progress">Where the report goes.</param>
    /// <param name="cancellation">Checked between files.</param>
    /// <returns>What was cleared, and where the log went.</returns>
    /// <exception cref="NotElevatedException">The caller is not elevated. No cleaning happens.</exception>
    /// <exception cref="WriteNotAllowedException">The policy refused the scope. No cleaning happens.</exception>
    /// <exception cref="OperationCanceledException">The run was cancelled between two files.</exception>
    /// <remarks>
    /// The policy is asked once, up front, and the answer covers every deletion in the run: the
    /// destination is committed before anything is written.
    /// </remarks>
    public CleanReport Run(
        CleanerMode mode, CleanOptions options,
        IProgress<CleanProgress>? progress, CancellationToken cancellation = default)
    {
        // Elevation is checked before the policy and before the log exists, so a refused run
        // leaves no file behind.
        if (!context.Elevation.IsElevated)
        {
            throw new NotElevatedException();
        }
        // One decision covers the whole run; later deletions do not ask again.
        var decision = context.WritePolicy.Evaluate(
            new WriteScope([WriteScopeId], HardwareTest: false));
        if (!decision.Allowed) throw new WriteNotAllowedException(decision);

        var operations = CleanerCatalog.ForMode(mode, services.Paths());
        // The name uses local time to the second, so two runs in the same second share one log and
        // append to it.
        var logPath = Path.Combine(services.LogFolder,
            $"Cleaner_{context.Clock.UtcNow.ToLocalTime():yyyyMMdd_HHmmss}.log");
        // The header stamps UTC in round-trip form, while the file name is local time.
        Fs.AppendLog(logPath, $"EVRAFEN {context.AppVersion} - GALROZA Cleaner - {mode} - {context.Clock.UtcNow:O}");

        // Process names are gathered once, before any category runs. An app opened during the run
        // is not seen, and the names compare without regard to case.
        var running = context.Services.Processes.Running()
            .Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var results = new List<CleanResult>();

        for (var i = 0; i < operations.Count; i++)
        {
            // Cancellation is checked before each category as well as between files, so a
            // cancelled run stops without starting the next category.
            cancellation.ThrowIfCancellationRequested();
            var operation = operations[i];
            // Reported before the work, with a null status and zero bytes, so a listener can show
            // which category is in progress; index i counts the categories already done.
            progress?.Report(new CleanProgress(i, operations.Count, operation.Id, null, 0));

            var result = RunOne(operation, options, running, cancellation);
            results.Add(result);
            Fs.AppendLog(logPath, $"{operation.Id}: {result.Status} - {result.BytesFreed} B, "
                + $"{result.FilesDeleted} file(s), {result.FilesInUse} in use"
                + (result.Error is null ? string.Empty : " - " + result.Error));
            progress?.Report(new CleanProgress(i + 1, operations.Count, operation.Id, result.Status,
                result.BytesFreed));
        }

        Fs.AppendLog(logPath, $"Total: {results.Sum(r => r.BytesFreed)} B");
        // Any one shader category that finished Ok sets the flag, even if it freed nothing.
        return new CleanReport(mode, results, logPath)
        {
            ShadersCleared = results.Any(r => r.Status == CleanStatus.Ok
                && operations.First(o => o.Id == r.Id).Shaders),
        };
    }

    private CleanResult RunOne(
        CleanOperation operation, CleanOptions options, IReadOnlySet<string> running,
        CancellationToken cancellation)
    {
        // If one listed process is running, the whole category is left alone and nothing is
        // counted.
        if (operation.BlockingProcesses.Any(running.Contains))
        {
            return new CleanResult(operation.Id, CleanStatus.Busy, 0, 0, 0);
        }

        try
        {
            switch (operation.Special)
            {
                // Special categories return before the presence check, because they have no
                // targets.
                case CleanSpecial.FlushDns:
                    return new CleanResult(operation.Id,
                        services.Tools.FlushDns() ? CleanStatus.Ok : CleanStatus.Failed, 0, 0, 0);
                case CleanSpecial.EmptyRecycleBin:
                    return !options.EmptyRecycleBin
                        ? new CleanResult(operation.Id, CleanStatus.Skipped, 0, 0, 0)
                        : new CleanResult(operation.Id,
                            services.Tools.EmptyRecycleBin() ? CleanStatus.Ok : CleanStatus.Failed,
                            0, 0, 0);
                case CleanSpecial.ComponentStore:
                    if (!options.ComponentStore)
                    {
                        return new CleanResult(operation.Id, CleanStatus.Skipped, 0, 0, 0);
                    }
                    // Only exit code 0 counts as success; any other code is logged as text on the
                    // result.
                    var exit = services.Tools.CleanupComponentStore(cancellation);
                    return new CleanResult(operation.Id,
                        exit == 0 ? CleanStatus.Ok : CleanStatus.Failed, 0, 0, 0,
                        exit == 0 ? null : $"exit {exit}");
            }

            // A category whose targets are all missing is reported as Absent, not Ok with zero
            // bytes.
            if (!operation.Targets.Any(Present))
            {
                return new CleanResult(operation.Id, CleanStatus.Absent, 0, 0, 0);
            }

            long freed = 0;
            int deleted = 0, inUse = 0;
            foreach (var target in Targets(operation))
            {
                foreach (var (path, size) in Files(target))
                {
                    // Checked per file, so cancellation can cut a category off midway. The
                    // exception leaves this method, and the run reports no result for that
                    // category.
                    cancellation.ThrowIfCancellationRequested();
                    try
                    {
                        Fs.DeleteFile(path);
                        // Bytes come from the listing taken before deletion, so a file that grew
                        // or shrank since is counted at its listed size.
                        freed += size;
                        deleted++;
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // A file that cannot be deleted is counted as in use and the loop moves
                        // on. Only an error outside a single delete fails the whole category.
                        inUse++;
                    }
                }
                // Empty folders are pruned only when the target clears the whole folder's
                // contents, never after a pattern match.
                if (target.Pattern is null) Fs.RemoveEmptyFolders(target.Folder);
            }
            return new CleanResult(operation.Id, CleanStatus.Ok, freed, deleted, inUse);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A failure reports zero freed, even if files were already deleted before it.
            return new CleanResult(operation.Id, CleanStatus.Failed, 0, 0, 0, e.Message);
        }
    }

    /// <summary>Whether there is anything at the target to clear.</summary>
    private bool Present(CleanTarget target) => target switch
    {
        CleanTarget.Contents c => Fs.DirectoryExists(c.Folder),
        CleanTarget.Files f => Fs.DirectoryExists(f.Folder) && Fs.Files(f.Folder, f.Pattern).Any(),
        CleanTarget.EachFolder e => Fs.DirectoryExists(e.Root)
            && Fs.Directories(e.Root, e.Pattern).Any(d => Fs.DirectoryExists(Join(d, e.SubPath))),
        _ => false,
    };

    /// <summary>The folders a target covers, as (folder, pattern) pairs.</summary>
    private IEnumerable<(string Folder, string? Pattern)> Targets(CleanOperation operation)
    {
        foreach (var target in operation.Targets)
        {
            switch (target)
            {
                // Missing folders are skipped silently, so one absent path does not stop the
                // others in the same category.
                case CleanTarget.Contents c when Fs.DirectoryExists(c.Folder):
                    yield return (c.Folder, null);
                    break;
                case CleanTarget.Files f when Fs.DirectoryExists(f.Folder):
                    yield return (f.Folder, f.Pattern);
                    break;
                case CleanTarget.EachFolder e when Fs.DirectoryExists(e.Root):
                    // The subfolder list is materialised before yielding, so folders removed
                    // during deletion do not disturb the enumeration.
                    foreach (var folder in Fs.Directories(e.Root, e.Pattern)
                        .Select(d => Join(d, e.SubPath)).Where(Fs.DirectoryExists).ToList())
                    {
                        yield return (folder, null);
                    }
                    break;
            }
        }
    }

    /// <summary>The files under a target, sized, each with its full path.</summary>
    private IEnumerable<(string Path, long SizeBytes)> Files((string Folder, string? Pattern) target) =>
        target.Pattern is null ? Fs.AllFiles(target.Folder).Select(f => (Path.Combine(target.Folder, f.Relative), f.Bytes)).ToList() : Fs.Files(target.Folder, target.Pattern).ToList();

    /// <summary>
    /// An empty sub-path means the matched folder itself is the target, as in the Epic webcache
    /// entries.
    /// </summary>
    private static string Join(string folder, string sub) =>
        sub.Length == 0 ? folder : Path.Combine(folder, sub);
}
