namespace UsbAuswerfen;

/// <summary>
/// Ownership of a named mutex: one running instance per name.
/// </summary>
internal sealed class InstanceGuard : IDisposable
{
    private Mutex? mutex;

    private InstanceGuard(Mutex mutex) => this.mutex = mutex;

    /// <summary>
    /// Waits up to timeoutMs for the mutex; returns null while another owner keeps it. A mutex left
    /// behind by an ended owner is taken over.
    /// </summary>
    public static InstanceGuard? Acquire(string name, int timeoutMs)
    {
        var mutex = new Mutex(false, name);
        bool owned;
        try { owned = mutex.WaitOne(timeoutMs); }
        catch (AbandonedMutexException) { owned = true; }
        if (owned) return new InstanceGuard(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Releases on the first call only, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        var owned = Interlocked.Exchange(ref mutex, null);
        if (owned == null) return;
        owned.ReleaseMutex();
        owned.Dispose();
    }
}
