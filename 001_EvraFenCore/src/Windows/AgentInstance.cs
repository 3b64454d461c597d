namespace EvraFen.Core.Windows;

/// <summary>
/// Single-instance guard for the tray agent.
///
/// A named mutex under the session namespace (plain mutexes are per-session already, so the
/// explicit "Local\" prefix documents intent). The daemon spawns the agent at logon; if the
/// user also double-clicks the exe, the second one must exit instead of fighting the first
/// over the tray icon and the coalescer timer.
/// </summary>
public static class AgentInstance
{
    public const string Name = @"Local\SeldeVia.EvraFen.Agent";

    /// <summary>
    /// Acquires exclusive ownership of the instance slot, or returns null when an agent is
    /// already running.
    /// The returned disposable owns the mutex: dispose it on exit so the next agent can start.
    /// </summary>
    public static IDisposable? TryClaim()
    {
        // initiallyOwned is true, so when owned comes back true this thread already holds the
        // mutex and no WaitOne is needed.
        var mutex = new Mutex(true, Name, out bool owned);
        if (!owned)
        {
            // Another agent holds the slot; the handle is dropped at once so this process keeps no
            // reference to the mutex.
            mutex.Dispose();
            return null;
        }
        return new Claim(mutex);
    }

    /// <summary>
    /// Whether an agent currently holds the instance slot, without claiming it.
    ///
    /// A second process opening a mutex that a live owner has is permitted, so probing for it
    /// cannot strand anyone. A mutex whose owner has exited reads as not running.
    /// </summary>
    public static bool IsRunning()
    {
        try
        {
            // Opening the mutex only obtains a handle and never waits for ownership, so probing
            // cannot block.
            if (!Mutex.TryOpenExisting(Name, out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // A live owner under another account's DACL still counts as running.
            return true;
        }
    }

    /// <summary>
    /// ReleaseMutex must run on the thread that claimed the slot, otherwise it throws
    /// ApplicationException.
    /// </summary>
    private sealed class Claim(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
