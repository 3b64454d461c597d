namespace EvraFen.Core.Cleaning;

/// <summary>
/// One thing a clean operation wants swept away.
/// </summary>
public abstract record CleanTarget
{
    /// <summary>
    /// Every file directly inside a folder.
    /// </summary>
    /// <param name="Folder">The folder to empty.</param>
    public sealed record Contents(string Folder) : CleanTarget;

    /// <summary>
    /// The files inside a folder that match a pattern.
    /// </summary>
    /// <param name="Folder">Where to look.</param>
    /// <param name="Pattern">A glob such as <c>*.log</c>.</param>
    public sealed record Files(string Folder, string Pattern) : CleanTarget;

    /// <summary>
    /// Every immediate subfolder of a folder, descending to one relative path inside each.
    /// </summary>
    /// <param name="Root">The folder whose subfolders are walked.</param>
    /// <param name="Pattern">A glob matching the subfolders of interest.</param>
    /// <param name="SubPath">What to empty inside each match, taken relative to it.</param>
    public sealed record EachFolder(string Root, string Pattern, string SubPath) : CleanTarget;
}
