namespace EvraFen.Core.Cleaning;

/// <summary>Identifies an independent cleanup operation.</summary>
public enum CleanOperationId
{
    UserTemp, WindowsTemp, Thumbnails, DnsCache, RecycleBin, WindowsUpdate, ErrorReports,
    CrashDumps, Chrome, Edge, Brave, Firefox, DirectXShaders, NvidiaShaders, AmdShaders,
    Steam, Discord, Epic, ComponentStore,
}

/// <summary>
/// Special operations are not file deletions; they go through ICleanerTools rather than the file
/// system.
/// </summary>
public enum CleanSpecial { None, FlushDns, EmptyRecycleBin, ComponentStore }
public enum CleanerMode { Quick, Full, Gaming, Deep }
/// <summary>
/// Absent and Busy are separate from Failed, so a missing or locked target does not count as an
/// error.
/// </summary>
public enum CleanStatus { Ok, Absent, Busy, Skipped, Failed }

/// <summary>
/// What the cleanup surface needs from the file system. Mutations are per-file and
/// per-folder.
/// </summary>
public interface ICleanerFileSystem
{
    bool DirectoryExists(string path);
    IEnumerable<string> Directories(string path, string pattern);
    /// <summary>
    /// Returns sizes along with the paths, so bytes freed can be summed without asking again.
    /// </summary>
    IEnumerable<(string Full, long Bytes)> Files(string path, string pattern);
    /// <summary>
    /// Relative paths let one log line name a file under its cleanup root.
    /// </summary>
    IEnumerable<(string Relative, long Bytes)> AllFiles(string path);
    void DeleteFile(string path);
    /// <summary>
    /// Removes only folders left empty after the file deletions, so any survivor keeps its folder.
    /// </summary>
    void RemoveEmptyFolders(string path);
    void AppendLog(string file, string line);
}

/// <summary>
/// Non-filesystem actions the cleaner performs: cache flushing,
/// recycle-bin emptying and the component-store cleanup, guarded by a
/// cancellation token.
/// </summary>
public interface ICleanerTools
{
    bool FlushDns();
    bool EmptyRecycleBin();
    /// <summary>
    /// Only this call takes the token, as the only long-running cleanup step. It returns a numeric
    /// result.
    /// </summary>
    int CleanupComponentStore(CancellationToken cancellation);
}
