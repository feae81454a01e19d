using System;
using System.Collections.Concurrent;
using System.Threading;
using VellaTro.dotNet.Core;

namespace Interop
{
    /// <summary>
    /// The handle table behind every export. A handle is a number that stands for one object until
    /// it is freed, so the object stays alive while native code holds the handle. A handle may hold
    /// a raw object or its ClrObject wrapper, and the typed lookups accept both.
    /// </summary>
    internal static class ObjectHandles
    {
        /// <summary>
        /// Handles are never reused, so a freed handle finds nothing instead of another object.
        /// </summary>
        internal static readonly ConcurrentDictionary<IntPtr, object> Handles = new ConcurrentDictionary<IntPtr, object>();
        private static long _lastHandle;

        /// <summary>
        /// A null object gets the zero handle, which every lookup reads back as null.
        /// </summary>
        internal static IntPtr CreateHandle(object value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }
            IntPtr handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            Handles[handle] = value;
            return handle;
        }

        /// <summary>
        /// The zero handle and a handle that was freed give null.
        /// </summary>
        internal static object GetObject(IntPtr handle)
        {
            Handles.TryGetValue(handle, out object value);
            return value;
        }

        /// <summary>
        /// Gives default(T), null for reference types, when the handle holds no T, so callers can
        /// report their own "Unable to cast" error.
        /// </summary>
        internal static T GetObject<T>(IntPtr handle)
        {
            object value = GetObject(handle);
            if (value is T typed)
            {
                return typed;
            }
            if (ClrTypeConverter.UnwrapObject(value) is T unwrapped)
            {
                return unwrapped;
            }
            return default(T);
        }

        /// <summary>
        /// Unlike GetObject&lt;T&gt;, an object of another type throws InvalidCastException. A zero
        /// handle gives default(T).
        /// </summary>
        internal static T Resolve<T>(IntPtr handle)
        {
            object value = GetObject(handle);
            if (!(value is T))
            {
                value = ClrTypeConverter.UnwrapObject(value);
            }
            if (value == null)
            {
                return default(T);
            }
            return (T)value;
        }

        /// <summary>
        /// Reads an arguments handle: an object array or ObjectArray gives object[], a wrapper its
        /// object.
        /// </summary>
        internal static object GetArguments(IntPtr handle)
        {
            return ClrTypeConverter.UnwrapObjectAsArray(GetObject(handle));
        }
    }
}
