/*
 * Maps each cleaner mode to an ordered list of operation ids, and builds every operation from the
 * machine paths the caller passes in. ForMode calls All, indexes the result by id, then picks the
 * mode's ids in the order Ids gives them. Ids builds each mode from three fixed groups, and any
 * mode not named in the switch falls through to all three groups plus ComponentStore. Each
 * operation carries an id, the processes that block it, its targets and a special kind, which
 * Cleaner uses to choose between deleting files and running a tool.
 */
namespace EvraFen.Core.Cleaning;

/// <summary>
/// The categories the cleaner knows, and what each one means.
/// </summary>
/// <remarks>
/// Where a category lives and which browsers it covers is knowledge; the cleaner only looks it
/// up. Nothing here reads the disk: the host answers for the machine, so the catalogue runs the
/// same under a test.
/// </remarks>
public static class CleanerCatalog
{
    /// <summary>The categories a mode clears, in the order they are cleared.</summary>
    public static IReadOnlyList<CleanOperation> ForMode(
        CleanerMode mode, CleanerPaths paths)
    {
        // ToDictionary throws on a duplicate id, so All must yield each id once; it yields all
        // nineteen ids exactly once.
        var all = All(paths).ToDictionary(o => o.Id);
        // The order comes from Ids, not All: Gaming gives DirectXShaders, NvidiaShaders,
        // AmdShaders, Steam, Discord, Epic.
        return [.. Ids(mode).Select(id => all[id])];
    }

    /// <summary>The identifiers a mode clears, in order.</summary>
    public static IReadOnlyList<CleanOperationId> Ids(CleanerMode mode) => mode switch
    {
        CleanerMode.Quick => System,
        CleanerMode.Full => [.. System, .. Sweep],
        CleanerMode.Gaming => Applications,
        _ => [.. System, .. Sweep, .. Applications, CleanOperationId.ComponentStore],
    };

    /// <summary>
    /// Quick mode is exactly these five; DnsCache and RecycleBin have no folders and run through
    /// tools instead.
    /// </summary>
    private static readonly CleanOperationId[] System =
    [
        CleanOperationId.UserTemp, CleanOperationId.WindowsTemp, CleanOperationId.Thumbnails,
        CleanOperationId.DnsCache, CleanOperationId.RecycleBin,
    ];

    /// <summary>
    /// Full mode is System followed by this group, twelve operations in all.
    /// </summary>
    private static readonly CleanOperationId[] Sweep =
    [
        CleanOperationId.WindowsUpdate, CleanOperationId.ErrorReports, CleanOperationId.CrashDumps,
        CleanOperationId.Chrome, CleanOperationId.Edge, CleanOperationId.Brave, CleanOperationId.Firefox,
    ];

    /// <summary>
    /// Epic appears here but not in AnalysisCategories, so Analyze reports no size for it.
    /// </summary>
    private static readonly CleanOperationId[] Applications =
    [
        CleanOperationId.DirectXShaders, CleanOperationId.NvidiaShaders, CleanOperationId.AmdShaders,
        CleanOperationId.Steam, CleanOperationId.Discord, CleanOperationId.Epic,
    ];

    /// <summary>The cache folders in each profile of a Chromium browser.</summary>
    private static readonly string[] ChromiumProfileCaches =
        ["Cache", "Code Cache", "GPUCache", @"Service Worker\CacheStorage"];

    /// <summary>
    /// Each name becomes a sub-path looked up inside every Firefox profile folder.
    /// </summary>
    private static readonly string[] FirefoxProfileCaches = ["cache2", "thumbnails", "startupCache"];

    /// <summary>The categories whose size the cleaner reports: what they hold now.</summary>
    public static IReadOnlyList<CleanOperationId> AnalysisCategories { get; } =
    [
        CleanOperationId.UserTemp, CleanOperationId.WindowsTemp, CleanOperationId.WindowsUpdate,
        CleanOperationId.ErrorReports, CleanOperationId.CrashDumps, CleanOperationId.Chrome,
        CleanOperationId.Edge, CleanOperationId.Brave, CleanOperationId.Firefox,
        CleanOperationId.DirectXShaders, CleanOperationId.NvidiaShaders, CleanOperationId.AmdShaders,
        CleanOperationId.Discord, CleanOperationId.Steam,
    ];

    /// <summary>Every known category.</summary>
    public static IEnumerable<CleanOperation> All(CleanerPaths p)
    {
        var local = p.LocalAppData;
        var windows = p.WindowsDirectory;

        // A Contents target has a null pattern, so Cleaner deletes every file beneath it and then
        // removes the empty folders.
        yield return new CleanOperation(CleanOperationId.UserTemp, [],
            [new CleanTarget.Contents(p.UserTemp)], CleanSpecial.None);

        yield return new CleanOperation(CleanOperationId.WindowsTemp, [],
            [new CleanTarget.Contents(Path.Combine(windows, "Temp"))], CleanSpecial.None);

        // A Files target deletes only files that match the pattern, and Cleaner leaves the folders
        // of a patterned target in place.
        yield return new CleanOperation(CleanOperationId.Thumbnails, [],
            [new CleanTarget.Files(Path.Combine(local, "Microsoft", "Windows", "Explorer"), "thumbcache_*.db")],
            CleanSpecial.None);

        // The target list is empty: Cleaner switches on the special kind before it checks targets,
        // so this category is never reported Absent.
        yield return new CleanOperation(CleanOperationId.DnsCache, [], [], CleanSpecial.FlushDns);

        yield return new CleanOperation(CleanOperationId.RecycleBin, [], [], CleanSpecial.EmptyRecycleBin);

        yield return new CleanOperation(CleanOperationId.WindowsUpdate, [],
            [new CleanTarget.Contents(Path.Combine(windows, "SoftwareDistribution", "Download"))],
            CleanSpecial.None);

        // The category counts as present if any one of these three folders exists.
        yield return new CleanOperation(CleanOperationId.ErrorReports, [],
        [
            new CleanTarget.Contents(Path.Combine(p.ProgramData, "Microsoft", "Windows", "WER", "ReportArchive")),
            new CleanTarget.Contents(Path.Combine(p.ProgramData, "Microsoft", "Windows", "WER", "ReportQueue")),
            new CleanTarget.Contents(Path.Combine(local, "Microsoft", "Windows", "WER")),
        ], CleanSpecial.None);

        // MEMORY.DMP is matched as a file pattern in the Windows folder, so nothing else in that
        // folder is touched.
        yield return new CleanOperation(CleanOperationId.CrashDumps, [],
        [
            new CleanTarget.Contents(Path.Combine(windows, "Minidump")),
            new CleanTarget.Contents(Path.Combine(local, "CrashDumps")),
            new CleanTarget.Files(windows, "MEMORY.DMP"),
        ], CleanSpecial.None);

        // If chrome.exe is running, Cleaner returns Busy for this category without deleting
        // anything.
        yield return Chromium(CleanOperationId.Chrome, "chrome.exe",
            Path.Combine(local, "Google", "Chrome", "User Data"));
        yield return Chromium(CleanOperationId.Edge, "msedge.exe",
            Path.Combine(local, "Microsoft", "Edge", "User Data"));
        yield return Chromium(CleanOperationId.Brave, "brave.exe",
            Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"));

        // With profiles a and b, the three cache names give up to six folders, and each one is
        // kept only if it exists.
        yield return new CleanOperation(CleanOperationId.Firefox, ["firefox.exe"],
        [
            .. FirefoxProfileCaches.Select(c => new CleanTarget.EachFolder(
                Path.Combine(local, "Mozilla", "Firefox", "Profiles"), "*", c)),
        ], CleanSpecial.None);

        // Shaders: true sets ShadersCleared on the report when this category finishes Ok.
        yield return new CleanOperation(CleanOperationId.DirectXShaders, [],
            [new CleanTarget.Contents(Path.Combine(local, "D3DSCache"))], CleanSpecial.None, Shaders: true);

        yield return new CleanOperation(CleanOperationId.NvidiaShaders, [],
        [
            new CleanTarget.Contents(Path.Combine(local, "NVIDIA", "DXCache")),
            new CleanTarget.Contents(Path.Combine(local, "NVIDIA", "GLCache")),
            new CleanTarget.Contents(Path.Combine(local, "NVIDIA Corporation", "NV_Cache")),
            new CleanTarget.Contents(Path.Combine(p.ProgramData, "NVIDIA Corporation", "NV_Cache")),
        ], CleanSpecial.None, Shaders: true);

        yield return new CleanOperation(CleanOperationId.AmdShaders, [],
        [
            new CleanTarget.Contents(Path.Combine(local, "AMD", "DxCache")),
            new CleanTarget.Contents(Path.Combine(local, "AMD", "DxcCache")),
            new CleanTarget.Contents(Path.Combine(local, "AMD", "GLCache")),
            new CleanTarget.Contents(Path.Combine(local, "AMD", "VkCache")),
        ], CleanSpecial.None, Shaders: true);

        // When SteamFolder is null, only htmlcache remains; the cast gives the empty collection a
        // type so it can be spread.
        yield return new CleanOperation(CleanOperationId.Steam, ["steam.exe", "steamwebhelper.exe"],
        [
            new CleanTarget.Contents(Path.Combine(local, "Steam", "htmlcache")),
            .. p.SteamFolder is null
                ? (CleanTarget[])[]
                :
                [
                    new CleanTarget.Contents(Path.Combine(p.SteamFolder, "appcache", "httpcache")),
                    new CleanTarget.Contents(Path.Combine(p.SteamFolder, "logs")),
                ],
        ], CleanSpecial.None);

        // Discord's caches sit under RoamingAppData, not LocalAppData.
        yield return new CleanOperation(CleanOperationId.Discord, ["discord.exe"],
        [
            new CleanTarget.Contents(Path.Combine(p.RoamingAppData, "discord", "Cache")),
            new CleanTarget.Contents(Path.Combine(p.RoamingAppData, "discord", "Code Cache")),
            new CleanTarget.Contents(Path.Combine(p.RoamingAppData, "discord", "GPUCache")),
        ], CleanSpecial.None);

        // An empty SubPath makes Join return each matched webcache folder itself.
        yield return new CleanOperation(CleanOperationId.Epic,
            ["EpicGamesLauncher.exe", "EpicWebHelper.exe"],
        [
            new CleanTarget.EachFolder(Path.Combine(local, "EpicGamesLauncher", "Saved"), "webcache*", string.Empty),
            new CleanTarget.Contents(Path.Combine(local, "EpicGamesLauncher", "Saved", "Logs")),
        ], CleanSpecial.None);

        // Only the fall-through mode includes this, and it runs only when options.ComponentStore
        // is set.
        yield return new CleanOperation(CleanOperationId.ComponentStore, [], [], CleanSpecial.ComponentStore);
    }

    /// <summary>
    /// For a browser with profiles Default and Profile 1, the four cache names give up to eight
    /// per-profile folders, plus the two shader folders at the root of User Data.
    /// </summary>
    private static CleanOperation Chromium(CleanOperationId id, string process, string userData) =>
        new(id, [process],
        [
            .. ChromiumProfileCaches.Select(c => new CleanTarget.EachFolder(userData, "*", c)),
            new CleanTarget.Contents(Path.Combine(userData, "ShaderCache")),
            new CleanTarget.Contents(Path.Combine(userData, "GrShaderCache")),
        ], CleanSpecial.None);
}
