namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Keeps the portable single-file app from running twice at once by a named OS mutex. Two instances would bind
/// the same port and die with a confusing socket error.
/// </summary>
public static class SingleInstanceCheck
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced, and therefore held, for the whole
    /// process lifetime.
    /// </summary>
    private static Mutex? _mutex;

    /// <returns>
    /// True when no other instance of the installation already runs; false instead of blocking on a running
    /// instance.
    /// </returns>
    public static bool IsOnlyInstance(string installationName)
    {
        // The Global\ name is tried first so the check spans all sessions on the machine; the
        // plain name is the fallback when that fails.
        foreach (var name in new[] { @"Global\BestellBar-" + installationName, "BestellBar-" + installationName })
        {
            Mutex? mutex = null;
            try
            {
                mutex = new Mutex(false, name);
                bool acquired;
                try
                {
                    // Zero timeout: only tests ownership and never waits for a running instance.
                    acquired = mutex.WaitOne(TimeSpan.Zero, false);
                }
                catch (AbandonedMutexException)
                {
                    // The old instance was killed without releasing the mutex: taking it over is correct
                    acquired = true;
                }

                if (!acquired)
                {
                    mutex.Dispose();
                    return false;
                }

                // Held for the whole process lifetime; the OS releases it when the process ends
                _mutex = mutex;
                return true;
            }
            catch (Exception)
            {
                // The mutex may be null if its constructor threw; otherwise its handle is released
                // before the next name is tried.
                mutex?.Dispose();
                // The global name may be unavailable – fall back to the plain name
            }
        }

        // Cannot enforce uniqueness on this host: let the app start
        return true;
    }
}
