namespace EvraFen.Core.Cleaning;

/// <summary>
/// The platform services the cleaning flow needs, bundled in one record.
/// </summary>
public sealed record CleanerServices(ICleanerFileSystem FileSystem, ICleanerTools Tools, Func<CleanerPaths> Paths, string LogFolder);
