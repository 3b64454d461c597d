using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;

namespace EvraFen.Core.Windows;

/// <summary>Cross‑process lock via a global named mutex.</summary>
public sealed class NamedMutexEngineLock : IEngineLock
{
    public const string Name = @"Global\SeldeVia.EvraFen.Engine";

    /// <summary>
    /// The caller must dispose the result to release ownership. Release has to happen on the thread
    /// that acquired it.
    /// </summary>
    public IDisposable Acquire(TimeSpan timeout)
    {
        var mutex = new System.Threading.Mutex(false, Name);
        try
        {
            // An abandoned mutex still counts as acquired. Any other failure disposes the handle
            // before rethrowing.
            if (!mutex.WaitOne(timeout)) throw new EngineLockedException();
        }
        catch (AbandonedMutexException)
        {
            // Acquisition still succeeded; the previous holder died while owning the mutex.
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
        return new Releaser(mutex);
    }

    private sealed class Releaser(System.Threading.Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            // Release must come before dispose. Disposing alone would not give up ownership while
            // this thread still holds it.
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
