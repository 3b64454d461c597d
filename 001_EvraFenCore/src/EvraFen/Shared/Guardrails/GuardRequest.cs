/*
 * Carries the input for one guard check: kind and name are fixed at construction, while root,
 * path, value and the delete flag are set afterwards and default to null or false.
 */
namespace EvraFen.Shared.Guardrails;

internal sealed class GuardRequest(GuardTargetKind kind, string name)
{
    public GuardTargetKind Kind { get; } = kind;
    public string? Root { get; set; }
    public string? Path { get; set; }
    public string Name { get; } = name;
    public bool IsDelete { get; set; }
    public string? Value { get; set; }
}
