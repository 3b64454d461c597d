/*
 * Immutable record pairing a launcher name with a library path and media kind.
 */
namespace EvraFen.Core.Model;

public sealed record GameLibraryInfo(string Launcher, string Path, DiskMediaKind Media);
