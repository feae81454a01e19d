/*
 * Gives subclasses a Dispose(bool) hook that the public Dispose runs once, guarded by a lock and a
 * volatile flag.
 */
namespace VellaTro.dotNet.Caching {
  public abstract class ThreadSafeDisposable : IAdvancedDisposable {
    private readonly object m_disposeLock = new object();
    private volatile bool m_disposed;

    ~ThreadSafeDisposable() {
      Dispose(false);
    }

    public void Dispose() {
      // Only the first caller sets the flag and proceeds; later or concurrent callers return, and
      // Dispose(true) runs outside the lock.
      lock (m_disposeLock) {
        if (m_disposed) {
          return;
        }

        m_disposed = true;
      }

      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
    }

    public bool WasDisposed { get { return m_disposed; } }
    public object DisposeLock { get { return m_disposeLock; } }

    public void CheckUndisposed() {
      if (m_disposed) {
        throw new System.ObjectDisposedException(GetType().FullName);
      }
    }
  }
}
