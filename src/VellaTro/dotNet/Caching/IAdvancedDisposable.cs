/*
 * Declares a disposable interface that adds no members to System.IDisposable.
 */
namespace VellaTro.dotNet.Caching {
  public interface IAdvancedDisposable : System.IDisposable {
  }
}
