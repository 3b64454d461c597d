/*
 * Where the tool keeps its data (journal, bench runs, session settings), how that folder is kept
 * out of reach of other local users, and the journal's file storage inside it. The journal
 * decides what a revert writes back, so a folder others can write to is refused, not used.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;

namespace EvraFen.Core.Journaling;

/// <summary>The data directory and the files in it.</summary>
/// <param name="Root">The data directory.</param>
public sealed record GalrozaPaths(string Root)
{
    /// <summary>
    /// Machine-wide on Windows (ProgramData), since the changes are machine-wide; elsewhere the
    /// user's local data folder.
    /// </summary>
    public static GalrozaPaths Default { get; } = new(Path.Combine(Environment.GetFolderPath(
        OperatingSystem.IsWindows() ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.DoNotVerify), "EvraFen"));

    /// <summary>The undo journal, one JSON entry per line.</summary>
    public string JournalFile => Path.Combine(Root, "journal.jsonl");

    public string BenchDirectory => Path.Combine(Root, "bench");
}

/// <summary>What an inspection of the data directory found.</summary>
public sealed record DataDirectoryInspection(string Path, DataDirectoryStatus Status, string? Problem = null);

/// <summary>
/// Creates the data directory closed to other users, and tells whether an existing one is.
/// </summary>
public static class SecureDataDirectory
{
    /// <summary>Well-known SID of TrustedInstaller.</summary>
    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    public static DataDirectoryInspection Inspect(GalrozaPaths paths)
    {
        var root = paths.Root;
        if (!Directory.Exists(root))
            return new DataDirectoryInspection(root, DataDirectoryStatus.NotFound);

        string? problem;
        try
        {
            problem = OperatingSystem.IsWindows()
                ? CheckSecurity(new DirectoryInfo(root).GetAccessControl(), root)
                : CheckMode(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = ex.Message;
        }

        return new DataDirectoryInspection(root,
            problem is null ? DataDirectoryStatus.Secure : DataDirectoryStatus.Insecure, problem);
    }

    /// <summary>
    /// Creates the directory when missing, closed to everyone but the system, administrators and
    /// this user. Throws <see cref="JournalUnsafeException"/> when it exists and others can write
    /// to it.
    /// </summary>
    public static void EnsureSecure(GalrozaPaths paths)
    {
        var root = paths.Root;
        if (!Directory.Exists(root))
        {
            if (OperatingSystem.IsWindows())
                new DirectoryInfo(root).Create(ClosedSecurity());
            else
                Directory.CreateDirectory(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var inspection = Inspect(paths);
        if (inspection.Status != DataDirectoryStatus.Secure)
            throw new JournalUnsafeException($"{root}: {inspection.Problem ?? inspection.Status.ToString()}");
    }

    /// <summary>
    /// Null when only the system, administrators, TrustedInstaller, the creator-owner and the
    /// current user may write; otherwise names the first other account that can.
    /// </summary>
    public static string? CheckSecurity(FileSystemSecurity security, string path)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        using var identity = WindowsIdentity.GetCurrent();
        var trusted = new HashSet<SecurityIdentifier>
        {
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null),
            new(WellKnownSidType.CreatorOwnerSid, null),
            new(TrustedInstaller),
        };
        if (identity.User is { } user)
            trusted.Add(user);

        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & WriteRights) != 0
                && rule.IdentityReference is SecurityIdentifier sid && !trusted.Contains(sid))
                return $"{path} is writable by {Account(sid)}.";
        }

        return null;
    }

    private static string Account(SecurityIdentifier sid)
    {
        try { return sid.Translate(typeof(NTAccount)).Value; }
        catch (IdentityNotMappedException) { return sid.Value; }
    }

    private static string? CheckMode(string root) =>
        (File.GetUnixFileMode(root) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) != 0
            ? $"{root} is writable by other users."
            : null;

    private static DirectorySecurity ClosedSecurity()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        using var identity = WindowsIdentity.GetCurrent();
        foreach (var sid in new[]
                 {
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                     identity.User!,
                 })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inherit,
                PropagationFlags.None, AccessControlType.Allow));
        return security;
    }
}

/// <summary>The journal as a file in the data directory.</summary>
public sealed class FileJournalStorage : IJournalStorage
{
    private readonly GalrozaPaths _paths;
    private bool _secured;

    public FileJournalStorage(GalrozaPaths paths) => _paths = paths;

    public string Location => _paths.JournalFile;

    public bool Exists => File.Exists(Location);

    public string ReadAll()
    {
        if (!Exists)
            return string.Empty;
        using var stream = new FileStream(Location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Writes the line and its newline in one write, flushed to disk before returning.</summary>
    public void AppendLine(string line)
    {
        if (!_secured)
        {
            SecureDataDirectory.EnsureSecure(_paths);
            _secured = true;
        }

        using var stream = new FileStream(Location, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
        stream.Flush(flushToDisk: true);
    }

    public void TruncateTo(long byteLength)
    {
        using var stream = new FileStream(Location, FileMode.Open, FileAccess.Write, FileShare.Read);
        stream.SetLength(byteLength);
        stream.Flush(flushToDisk: true);
    }
}
