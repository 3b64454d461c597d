/*
 * Reads and changes Windows Search crawl-scope rules for folders in the SystemIndex catalog.
 * Available and every method except IsIndexed on a missing folder open a fresh crawl scope manager
 * through Open, which returns null instead of throwing when the service cannot be reached.
 * Available is therefore a probe, and the other members throw when it fails. Folders become file
 * URLs through Url, and UserRule finds the user rule matching a folder. Exclude adds an excluding
 * rule, and Restore either re-adds a given rule or removes the user rule that now matches; both
 * persist with SaveAll.
 */
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Search;

namespace EvraFen.Core.Windows;

public sealed class WindowsSearchScope : ISearchScope
{
    private const string Catalog = "SystemIndex";

    private const uint FollowFlagsDefault = 1;

    public bool Available => Open() is not null;

    public bool IsIndexed(string folder)
    {
        // A folder that does not exist is not indexed.
        if (!Directory.Exists(folder))
        {
            return false;
        }

        ISearchCrawlScopeManager manager = Open()
            ?? throw new InvalidOperationException("Windows Search is not available.");

        unsafe
        {
            fixed (char* url = Url(folder))
            {
                // True means inside the effective crawl scope, not that a user rule exists.
                return manager.IncludedInCrawlScope(new PCWSTR(url));
            }
        }
    }

    public SearchScopeRule? UserRule(string folder)
    {
        ISearchCrawlScopeManager manager = Open()
            ?? throw new InvalidOperationException("Windows Search is not available.");

        string url = Url(folder);
        IEnumSearchScopeRules rules = manager.EnumerateScopeRules();
        // Rules are pulled 16 at a time until Next returns none. The first non-default rule that
        // matches ends the search, so only one rule is reported even if several match.
        var batch = new ISearchScopeRule[16];

        while (true)
        {
            uint fetched = 0;
            rules.Next(batch, ref fetched);
            if (fetched == 0)
            {
                // Absent, not an error: ``restore`` deletes back to this rather than inventing an
                // inclusion the user never had.
                return null;
            }

            for (var i = 0; i < fetched; i++)
            {
                ISearchScopeRule rule = batch[i];
                // Every pattern string is taken and freed, including those of rules that do not
                // match.
                string pattern = TakeString(rule.PatternOrURL);

                // A user rule matches the URL exactly or in its trailing-wildcard form (``<url>*``).
                if (!rule.IsDefault && Same(pattern, url))
                {
                    return new SearchScopeRule(pattern, rule.IsIncluded, rule.FollowFlags);
                }
            }
        }
    }

    public void Exclude(string folder)
    {
        ISearchCrawlScopeManager manager = Open()
            ?? throw new InvalidOperationException("Windows Search is not available.");

        unsafe
        {
            fixed (char* url = Url(folder))
            {
                manager.AddUserScopeRule(new PCWSTR(url), false, false, FollowFlagsDefault);
            }
        }

        manager.SaveAll();
    }

    public void Restore(string folder, SearchScopeRule? original)
    {
        ISearchCrawlScopeManager manager = Open()
            ?? throw new InvalidOperationException("Windows Search is not available.");

        if (original is null)
        {
            // With no rule given, the user rule that now matches the folder is removed by its own
            // stored pattern, so either the plain URL or the trailing-* form is deleted. If none
            // matches, only SaveAll runs.
            SearchScopeRule? current = UserRule(folder);
            if (current is not null)
            {
                unsafe
                {
                    fixed (char* pattern = current.Pattern)
                    {
                        manager.RemoveScopeRule(new PCWSTR(pattern));
                    }
                }
            }
        }
        else
        {
            unsafe
            {
                fixed (char* pattern = original.Pattern)
                {
                    // The given rule is re-added with its exact pattern, inclusion and follow
                    // flags, not rebuilt from the folder path.
                    manager.AddUserScopeRule(new PCWSTR(pattern), original.Included, false, original.FollowFlags);
                }
            }
        }

        manager.SaveAll();
    }

    internal static string Url(string folder) => "file:///" + folder.TrimEnd('\\') + @"\";

    // The returned pattern is a CoTaskMem allocation owned by the caller.
    private static unsafe string TakeString(PWSTR value)
    {
        try
        {
            return value.ToString() ?? string.Empty;
        }
        finally
        {
            Marshal.FreeCoTaskMem((nint)value.Value);
        }
    }

    internal static bool Same(string pattern, string url) =>
        string.Equals(pattern, url, StringComparison.OrdinalIgnoreCase)
        || string.Equals(pattern, url + "*", StringComparison.OrdinalIgnoreCase);

    private static unsafe ISearchCrawlScopeManager? Open()
    {
        // Any failure except running out of memory, whether creating the COM object or reaching
        // the catalog, yields null.
        try
        {
            var search = (ISearchManager)(object)new CSearchManager();
            fixed (char* catalog = Catalog)
            {
                return search.GetCatalog(new PCWSTR(catalog)).GetCrawlScopeManager();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Available is itself the probe, so an unreachable service reads as *not available*
            // rather than as a thrown error.
            return null;
        }
    }
}
