using System;
using Interop;
using VellaTro.dotNet.Caching;

namespace VellaTro.dotNet.Core
{
    /// <summary>
    /// Handle operations under the names that the exports and callbacks use. Each forwards to the
    /// handle table.
    /// </summary>
    internal static class ClrExensions
    {
        internal static object GetPointerDataAsObject(this nint handle) => ObjectHandles.GetObject(handle);

        /// <summary>
        /// The handle must hold a T itself, not a ClrObject wrapper of one.
        /// </summary>
        internal static T GetPointerDataAs<T>(this nint handle) => (T)ObjectHandles.GetObject(handle);

        internal static string GetPointerDataAsString(this nint handle, string paramName) => NativeStrings.GetString(handle, paramName);

        internal static object CreateObjectFromPointerData(this nint handle) => ObjectHandles.GetArguments(handle);

        internal static void Release(this nint handle) => WeakReferenceManager.Instance.FreeHandle(handle);

        /// <summary>
        /// Reads the handle's value as a bool.
        /// </summary>
        internal static bool IsObjType(this nint handle) => Convert.ToBoolean(ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(handle)));

        internal static object ToManagedObject(this nint handle) => ObjectHandles.GetObject(handle);

        internal static void ComPtrRelease(this nint handle) => WeakReferenceManager.Instance.FreeHandle(handle);

        internal static nint CreatePointer(this object value) => ObjectHandles.CreateHandle(value);

        internal static nint ToComPtr(this object value) => ObjectHandles.CreateHandle(value);

        /// <summary>
        /// A ClrObject stays itself, and null gives null.
        /// </summary>
        internal static ClrObject ToClrObject(this object value)
        {
            if (value == null)
            {
                return null;
            }
            return value as ClrObject ?? new ClrObject(value.GetType(), value);
        }

        internal static byte ToByte(this bool value) => BoolConverter.ToNativeBool(value);

        internal static bool ToBool(this byte value) => BoolConverter.ToBool(value);

        internal static bool IsDelegate(this Type type) => typeof(Delegate).IsAssignableFrom(type);

        internal static bool IsEventArgs(this Type type) => typeof(EventArgs).IsAssignableFrom(type);
    }
}
