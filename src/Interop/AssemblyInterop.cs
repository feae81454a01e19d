/*
 * Exposes assembly loading and lookup to native callers: each export reads its native string or
 * handle arguments, calls the matching System.Reflection API, and returns the result either as a
 * new object handle or as a ClrString pointer. Assembly arguments come in as handles and pass
 * through GetAssembly, which turns a zero or unusable handle into an exception. Every export
 * catches all exceptions, stores them as the last error of the calling thread's ClrSession, and
 * returns IntPtr.Zero. A native caller therefore treats a zero result as failure and then asks its
 * own thread's session for the error.
 */
using VellaTro.dotNet.Core;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Interop {
#pragma warning disable

    internal static class AssemblyInterop {
        #region Public Methods

        #region Assembly

        /// <summary>
        /// An exception that escapes an UnmanagedCallersOnly method cannot cross into native code
        /// and ends the process, so each export wraps its whole body in try/catch and reports
        /// failure through the zero return instead.
        /// </summary>
        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyLocation(IntPtr ncAssembly) {
            try {
                // Assembly.Location is an empty string for an assembly loaded from bytes or a
                // stream, so the caller can get a valid but empty string back rather than a zero
                // result.
                return ClrString.CreateInstance(GetAssembly(ncAssembly).Location);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyFullName(IntPtr ncAssembly) {
            try {
                return ClrString.CreateInstance(GetAssembly(ncAssembly).FullName);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadAssemblyFrom(IntPtr ncAssemblyFile) {
            try {
                // Assembly.LoadFrom takes a file path, while LoadAssemblyByName below takes a
                // display name and LoadAssemblyFile uses Assembly.LoadFile on an exact path.
                return ObjectHandles.CreateHandle(Assembly.LoadFrom(NativeStrings.GetString(ncAssemblyFile, "assemblyFile")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr UnsafeLoadAssemblyFrom(IntPtr ncAssemblyFile) {
            try {
                return ObjectHandles.CreateHandle(Assembly.UnsafeLoadFrom(NativeStrings.GetString(ncAssemblyFile, "assemblyFile")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadAssemblyByName(IntPtr ncAssemblyString) {
            try {
                // Assembly.Load expects a display name such as "Name, Version=..., Culture=...,
                // PublicKeyToken=...", not a file path.
                return ObjectHandles.CreateHandle(Assembly.Load(NativeStrings.GetString(ncAssemblyString, "assemblyString")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadAssemblyFile(IntPtr ncAssemblyPath) {
            try {
                return ObjectHandles.CreateHandle(Assembly.LoadFile(NativeStrings.GetString(ncAssemblyPath, "path")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyType(IntPtr ncAssembly, IntPtr ncTypeName, byte throwOnError, byte ignoreCase) {
            try {
                string typeName = NativeStrings.GetString(ncTypeName, "name");
                // BoolConverter.ToBool treats every byte except FalseFlag as true. When
                // throwOnError is true, a missing type raises an exception that is logged, and
                // zero is returned.
                return ObjectHandles.CreateHandle(GetAssembly(ncAssembly).GetType(typeName, BoolConverter.ToBool(throwOnError), BoolConverter.ToBool(ignoreCase)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetClrType(IntPtr ncTypeName) {
            try {
                string typeName = NativeStrings.GetString(ncTypeName, "typeName");
                return ObjectHandles.CreateHandle(ClrHost.Instance.GetType(typeName));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyTypes(IntPtr ncAssembly) {
            try {
                // Assembly.GetTypes throws ReflectionTypeLoadException if any single type fails to
                // load, so one bad type makes the whole call return zero.
                return ObjectHandles.CreateHandle(GetAssembly(ncAssembly).GetTypes());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetClrTypes(IntPtr ncTypeNames) {
            try {
                string typeName = NativeStrings.GetString(ncTypeNames, "typeNames");
                return ObjectHandles.CreateHandle(ClrHost.Instance.GetTypes(typeName));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr CreateAssemblyInstance(IntPtr ncAssembly) {
            try {
                // Returns the pointer made by ClrObject.CreateInstance directly, not a handle from
                // ObjectHandles like the other exports.
                return ClrObject.CreateInstance(GetAssembly(ncAssembly));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ReturnAssemblyHandle(IntPtr ncAssembly) {
            try {
                return ObjectHandles.CreateHandle(ObjectHandles.Resolve<Assembly>(ncAssembly));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Shared argument check for the assembly exports. A zero handle raises
        /// ArgumentNullException, and a handle for which GetObject yields null raises
        /// ArgumentException. Both are caught and logged by the calling export.
        /// </summary>
        private static Assembly GetAssembly(IntPtr ncAssembly) {
            if(ncAssembly == IntPtr.Zero) {
                throw new ArgumentNullException("ncAssembly");
            }

            Assembly assembly = ObjectHandles.GetObject<Assembly>(ncAssembly);

            if(assembly == null) {
                throw new ArgumentException($"Unable to cast object to type '{typeof(Assembly).FullName}'");
            }

            return assembly;
        }

        #endregion
        #endregion
    }
}
