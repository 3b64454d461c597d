using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Power;

namespace EvraFen.Core.Windows;

/// <summary>
/// Detectors for guided steps. The only one reads whether the effective power mode on AC power
/// is best performance.
/// </summary>
public sealed unsafe class WindowsGuidedChecks : IGuidedChecks
{
    public const string PowerOverlayBestPerformanceAc = "powerOverlayBestPerformanceAc";

    /// <summary>
    /// The effective power mode is delivered with its current value right after registration, so
    /// the detector registers, waits for that first value and unregisters again. The callback
    /// fires on a system thread; the statics carry its value back to the waiting caller.
    /// </summary>
    private static readonly Lock Gate = new();
    private static EFFECTIVE_POWER_MODE? _lastMode;
    private static ManualResetEventSlim? _received;

    // Held in a static so the delegate outlives every native registration.
    private static readonly unsafe EFFECTIVE_POWER_MODE_CALLBACK Callback = OnMode;

    public bool? IsDone(string detector) => detector switch
    {
        PowerOverlayBestPerformanceAc => BestPerformanceOnAc(),
        _ => null,
    };

    // PowerRegisterForEffectivePowerModeNotifications needs Windows 10 build 17763; on earlier
    // builds, off AC power, or without a reported mode the answer is unknown.
    private static bool? BestPerformanceOnAc()
    {
        var status = default(SYSTEM_POWER_STATUS);
        // ACLineStatus 1 means on AC; 0 (battery) and 255 (unknown) both yield null.
        if (!PInvoke.GetSystemPowerStatus(out status) || status.ACLineStatus != 1) return null;
        if (EffectivePowerMode() is not { } mode) return null;
        return mode == EFFECTIVE_POWER_MODE.EffectivePowerModeMaxPerformance;
    }

    private static EFFECTIVE_POWER_MODE? EffectivePowerMode()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return null;

        // The gate serialises callers because the callback reports through shared statics that one
        // probe owns at a time.
        using (Gate.EnterScope())
        using (var mre = new ManualResetEventSlim())
        {
            _received = mre;
            // Cleared so a value left over from an earlier probe cannot be returned.
            _lastMode = null;
            void* rr = null;

            try
            {
                // Version 1 (EFFECTIVE_POWER_MODE_V1).
                var e = PInvoke.PowerRegisterForEffectivePowerModeNotifications(1u, Callback, null, &rr);
                // A timeout of two seconds without a callback yields null instead of a stale or
                // guessed mode.
                return e.Failed ? null : mre.Wait(TimeSpan.FromSeconds(2)) ? _lastMode : null;
            }
            finally
            {
                // Unregistration runs before _received is cleared, so no late callback can reach a
                // disposed event.
                if (rr != null) PInvoke.PowerUnregisterFromEffectivePowerModeNotifications(rr);
                _received = null;
            }
        }
    }

    private static void OnMode(EFFECTIVE_POWER_MODE mode, void* context)
    {
        _lastMode = mode;
        _received?.Set();
    }
}
