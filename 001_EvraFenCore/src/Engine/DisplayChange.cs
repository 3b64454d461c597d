using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Engine;

/// <summary>One display-mode change, with its outcome recorded — S13.</summary>
public sealed record DisplayChange(
    string DeviceName,
    DisplayModeOption Before,
    DisplayModeOption After,
    DisplayChangeOutcome Outcome);

/// <summary>
/// Display mode through the write policy (SPEC S13): the new mode is set, then kept only if the
/// user confirms it; otherwise the original mode is restored.
/// </summary>
public sealed class DisplayTool(EngineContext context)
{
    // App-owned scope, deliberately not a catalog tweak.
    public const string WriteScopeId = "display.tool";

    public static readonly TimeSpan ConfirmationDelay = TimeSpan.FromSeconds(15);

    private IDisplayManager Displays => context.Services.Displays;

    public IReadOnlyList<DisplayModeEntry> GetDisplays() => Displays.GetDisplays();

    public IReadOnlyList<DisplayModeOption> GetModes(string deviceName) => Displays.GetModes(deviceName);

    /// <summary>
    /// Sets <paramref name="deviceName"/>'s mode: write policy, current-mode capture,
    /// confirmation, and revert when the change isn't confirmed.
    /// </summary>
    public DisplayChange Change(string deviceName, DisplayModeOption target)
    {
        // The policy is checked before anything is read or changed, so a refused write leaves the
        // display untouched.
        var decision = context.WritePolicy.Evaluate(new WriteScope([WriteScopeId], false));
        if (!decision.Allowed)
            throw new WriteNotAllowedException(decision);

        var displays = Displays.GetDisplays();
        // Device names match case-insensitively; a display that isn't attached throws rather than
        // changing anything.
        var current = displays.FirstOrDefault(d => string.Equals(
            d.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Display {deviceName} is not attached.");
        var before = new DisplayModeOption(current.Width, current.Height, current.Hz);

        // An identical mode returns Unchanged without setting or asking for confirmation.
        if (before == target)
            return new DisplayChange(deviceName, before, target, DisplayChangeOutcome.Unchanged);

        Displays.SetMode(deviceName, target);

        // With no confirmation service, or a null answer, this counts as not confirmed and the
        // mode is reverted.
        var acknowledged = context.Confirmation?.Confirm(new ConfirmationRequest(
            WriteScopeId, deviceName, Describe(before), Describe(target), ConfirmationDelay)) ?? false;
        if (acknowledged)
            return new DisplayChange(deviceName, before, target, DisplayChangeOutcome.Kept);

        // Reverting restores the mode captured before the change.
        Displays.SetMode(deviceName, before);
        return new DisplayChange(deviceName, before, target, DisplayChangeOutcome.Reverted);
    }

    public static string Describe(DisplayModeOption mode) => $"{mode.Width} × {mode.Height} · {mode.Hz} Hz";
}
