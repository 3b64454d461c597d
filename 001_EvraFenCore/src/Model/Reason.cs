namespace EvraFen.Core.Model;

/// <summary>An evaluation reason: a code plus optional formatting arguments.</summary>
public sealed record Reason(ReasonCode Code, IReadOnlyList<string> Args)
{
    /// <summary>
    /// Lets callers pass arguments inline; the array itself becomes Args.
    /// </summary>
    public Reason(ReasonCode code, params string[] args) : this(code, (IReadOnlyList<string>)args)
    {
    }

    /// <summary>
    /// With no arguments prints just the code name; otherwise "Code(a, b)".
    /// </summary>
    public override string ToString() => Args.Count == 0
        ? Code.ToString()
        : $"{Code}({string.Join(", ", Args)})";
}
