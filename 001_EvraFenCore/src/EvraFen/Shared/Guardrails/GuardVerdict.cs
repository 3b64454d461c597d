/*
 * Outcome of a guard check: Deny builds a new verdict with a rule id and message, while Allow is
 * one shared instance whose rule id and message are empty strings.
 */
namespace EvraFen.Shared.Guardrails;

internal sealed class GuardVerdict
{
    private GuardVerdict(bool allowed, string ruleId, string message)
    {
        Allowed = allowed;
        RuleId = ruleId;
        Message = message;
    }

    public bool Allowed { get; }
    public string RuleId { get; }
    public string Message { get; }

    public static GuardVerdict Deny(string ruleId, string message) => new(false, ruleId, message);
    public static GuardVerdict Allow { get; } = new(true, string.Empty, string.Empty);
}
