namespace VellaTro.dotNet.Caching {
  /// <summary>
  /// Frees the handles of the handle table in Interop.ObjectHandles.
  /// </summary>
  internal sealed class WeakReferenceManager {
    private static readonly WeakReferenceManager m_instance = new WeakReferenceManager();

    public static WeakReferenceManager Instance { get { return m_instance; } }

    /// <summary>
    /// The object is no longer held once its last handle is freed. Freeing the zero handle or a
    /// freed handle does nothing.
    /// </summary>
    public void FreeHandle(System.IntPtr handle) {
      global::Interop.ObjectHandles.Handles.TryRemove(handle, out _);
    }
  }
}
