using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Search;

namespace EvraFen.Core.Windows;

/// <summary>Keeps Windows Search away from a folder through its crawl scope: user scope rules on SystemIndex,
/// the one catalog Windows Search runs. Scope rules are file: URLs.</summary>
public sealed class WindowsSearchScope : ISearchScope
{
    private const string Catalog = "SystemIndex";
    /// <summary>
    /// Passed as the follow flags of each rule Exclude adds.
    /// </summary>
    private const uint FollowFlagsDefault = 1;   // FF_INDEXCOMPLEXURLS

    /// <summary>
    /// Builds a fresh manager on each read; true means the catalog and its crawl scope manager were
    /// reached.
    /// </summary>
    public bool Available => Open() is not null;

    public unsafe bool IsIndexed(string folder)
    {
        // A folder that does not exist is not indexed.
        if (!System.IO.Directory.Exists(folder))
            return false;
        var manager = Open() ?? throw new InvalidOperationException("Windows Search is not available.");
        fixed (char* url = Url(folder))
            return manager.IncludedInCrawlScope(url);
    }

    public EvraFen.Core.Abstractions.SearchScopeRule? UserRule(string folder)
    {
        var manager = Open() ?? throw new InvalidOperationException("Windows Search is not available.");
        var url = Url(folder);
        var enumerator = manager.EnumerateScopeRules();
        // Rules come up to 16 at a time, and Next sets fetched to the count it filled.
        var batch = new ISearchScopeRule[16];
        while (true)
        {
            uint fetched = 0;
            enumerator.Next(batch, ref fetched);
            // Zero fetched means the enumeration is exhausted with no match.
            if (fetched == 0)
                return null;
            for (int index = 0; index < (int)fetched; index++)
            {
                var rule = batch[index];
                // TakeString copies each pattern and frees its COM allocation.
                string pattern = TakeString(rule.PatternOrURL);
                // Default rules are skipped, so only the folder's own user rule is returned.
                if (!rule.IsDefault && Same(pattern, url))
                    return new EvraFen.Core.Abstractions.SearchScopeRule(pattern, rule.IsIncluded, rule.FollowFlags);
            }
        }
    }

    public unsafe void Exclude(string folder)
    {
        var manager = Open() ?? throw new InvalidOperationException("Windows Search is not available.");
        // Adds a user rule with include false and override-children false; it is committed only by
        // SaveAll.
        fixed (char* url = Url(folder))
            manager.AddUserScopeRule(url, false, false, FollowFlagsDefault);
        manager.SaveAll();
    }

    public unsafe void Restore(string folder, EvraFen.Core.Abstractions.SearchScopeRule? original)
    {
        var manager = Open() ?? throw new InvalidOperationException("Windows Search is not available.");
        if (original is null)
        {
            // The folder had no rule of its own; remove the one Exclude added.
            if (UserRule(folder) is { } added)
                fixed (char* pattern = added.Pattern)
                    manager.RemoveScopeRule(pattern);
        }
        else
        {
            // Re-adds the saved rule with its own pattern, include flag and follow flags.
            fixed (char* pattern = original.Pattern)
                manager.AddUserScopeRule(pattern, original.Included, false, original.FollowFlags);
        }
        manager.SaveAll();
    }

    internal static string Url(string folder) => "file:///" + folder.TrimEnd('\\') + @"\";

    internal static bool Same(string pattern, string url) =>
        string.Equals(pattern, url, StringComparison.OrdinalIgnoreCase)
        || string.Equals(pattern, url + "*", StringComparison.OrdinalIgnoreCase);

    private static unsafe ISearchCrawlScopeManager? Open()
    {
        try
        {
            // Any exception except out-of-memory, a missing COM class included, makes Open return
            // null.
            var searchManager = (ISearchManager)new CSearchManager();
            fixed (char* name = Catalog)
                return searchManager.GetCatalog(name).GetCrawlScopeManager();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    private static unsafe string TakeString(PWSTR value)
    {
        try
        {
            // Copies the native string before the finally frees its CoTaskMem block.
            return value.ToString() ?? string.Empty;
        }
        finally
        {
            Marshal.FreeCoTaskMem((nint)value.Value);
        }
    }
}
