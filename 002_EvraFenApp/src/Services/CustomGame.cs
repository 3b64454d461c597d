/*
 * A game the user added by hand: its name and the executable that starts it.
 */
namespace EvraFen.App.Services;

/// <summary>A user-added game, kept in the local choices file.</summary>
public sealed record CustomGame(string Name, string Path);
