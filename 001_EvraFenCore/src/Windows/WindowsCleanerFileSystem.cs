using EvraFen.Core.Cleaning;

namespace EvraFen.Core.Windows;

/// <summary>
/// The cleaner's file system on Windows: plain System.IO, one file or folder at a time. Listings
/// skip what cannot be read rather than stop, and reparse points are never followed, so a link
/// inside a cache folder can not lead the cleaner out of it.
/// </summary>
public sealed class WindowsCleanerFileSystem : ICleanerFileSystem
{
    private static readonly EnumerationOptions TopLevel = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    private static readonly EnumerationOptions Recursive = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IEnumerable<string> Directories(string path, string pattern) =>
        Directory.EnumerateDirectories(path, pattern, TopLevel);

    public IEnumerable<(string Full, long Bytes)> Files(string path, string pattern) =>
        new DirectoryInfo(path).EnumerateFiles(pattern, TopLevel).Select(f => (f.FullName, f.Length));

    public IEnumerable<(string Relative, long Bytes)> AllFiles(string path) =>
        new DirectoryInfo(path).EnumerateFiles("*", Recursive)
            .Select(f => (Path.GetRelativePath(path, f.FullName), f.Length));

    /// <summary>
    /// Only a rooted path is deleted; a read-only file loses that attribute first.
    /// </summary>
    public void DeleteFile(string path)
    {
        if (!Path.IsPathRooted(path))
            throw new IOException($"Not a full path: {path}");
        var info = new FileInfo(path);
        if (info.Exists && info.IsReadOnly) info.IsReadOnly = false;
        info.Delete();
    }

    /// <summary>
    /// Deepest folders first, so a parent emptied by its children goes too; the root itself stays.
    /// </summary>
    public void RemoveEmptyFolders(string path)
    {
        if (!Directory.Exists(path)) return;
        foreach (var folder in Directory.EnumerateDirectories(path, "*", Recursive)
            .OrderByDescending(f => f.Length).ToList())
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A folder that is in use or locked stays; the next run tries again.
            }
        }
    }

    public void AppendLog(string file, string line)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.AppendAllText(file, line + Environment.NewLine);
    }
}
