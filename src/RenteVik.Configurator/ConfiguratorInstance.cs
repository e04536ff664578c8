/*
 * Keeps one instance running through a named system mutex that is released on dispose only if this
 * instance acquired it; an elevated restart waits so the previous holder can exit.
 */
using System;
using System.Threading;

namespace RenteVik.Configurator;

public sealed class ConfiguratorInstance : IDisposable {
    private readonly Mutex mutex;
    public bool Acquired { get; }
    public ConfiguratorInstance(string name, bool elevatedRestart, TimeSpan? restartTimeout = null) {
        this.mutex = new Mutex(false, name);
        try {
            // Without an elevated restart the wait is zero, so a held mutex yields false at once;
            // an elevated restart waits 10 seconds unless given a timeout. An abandoned mutex
            // still grants ownership, so it counts as acquired.
            Acquired = mutex.WaitOne(elevatedRestart ? (restartTimeout ?? TimeSpan.FromSeconds(10)) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException) { Acquired = true; }
    }
    public void Dispose() {
        if (Acquired) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
