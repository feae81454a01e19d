/*
 * Exposes AssemblyLoadContext to native callers: creating contexts, finding the default and all
 * live contexts, loading assemblies into a context from a name, path, native image or stream,
 * reading its assemblies and name, wiring native callbacks to its events, and unloading it.
 * Context arguments arrive as handles and are checked by ResolveLoadContext. Results go back as
 * new handles or ClrString pointers. Two static fields keep handles across calls: one for the
 * default context, created once, and one for the latest snapshot of all contexts, which is
 * replaced on each refresh. Failures are logged in the calling thread's ClrSession. The export
 * then returns IntPtr.Zero, -1 for int status codes, or 0 for the collectible flag.
 */
using VellaTro.dotNet.Caching;
using VellaTro.dotNet.Core;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Interop {
#pragma warning disable

    internal static class LoadContextInterop {
        #region Public Methods

        #region Assembly Load Context

        /// <summary>
        /// A context created with isCollectible true can later be released with UnloadContext. A
        /// non-collectible one stays for the life of the process.
        /// </summary>
        [UnmanagedCallersOnly]
        internal static IntPtr CreateLoadContext(IntPtr ncName, byte isCollectible) {
            try {
                return ObjectHandles.CreateHandle(new AssemblyLoadContext(NativeStrings.GetString(ncName, "name"), BoolConverter.ToBool(isCollectible)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetDefaultLoadContext() {
            try {
                // The handle to AssemblyLoadContext.Default is created on the first call and then
                // returned from the field. Repeated calls therefore give the same handle instead
                // of a new one each time.
                if(_DefaultAssemblyLoadContext == IntPtr.Zero) {
                    _DefaultAssemblyLoadContext = ObjectHandles.CreateHandle(AssemblyLoadContext.Default);
                }
                return _DefaultAssemblyLoadContext;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr RefreshAllLoadContexts() {
            try {
                if(_AllAssemblyLoadContext != IntPtr.Zero) {
                    //free handle first then create new
                    WeakReferenceManager.Instance.FreeHandle(_AllAssemblyLoadContext);
                }
                // AssemblyLoadContext.All is enumerated into an array, so the handle holds a
                // snapshot. Contexts created or unloaded afterwards appear only after another
                // refresh, which frees the previous snapshot's handle and stores the new one.
                return _AllAssemblyLoadContext = ObjectHandles.CreateHandle(AssemblyLoadContext.All.ToArray());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte IsContextCollectible(IntPtr ncAssemblyLoadContext) {
            try {
                // Returns the TrueFlag or FalseFlag byte. Zero is also what the catch block
                // returns, so a failed lookup should be confirmed through the session's last
                // error.
                return BoolConverter.ToNativeBool(ResolveLoadContext(ncAssemblyLoadContext).IsCollectible);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetContextAssemblies(IntPtr ncAssemblyLoadContext) {
            try {
                // Assemblies is copied into an array, so later loads into the context do not
                // change the returned collection.
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).Assemblies.ToArray());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetContextName(IntPtr ncAssemblyLoadContext) {
            try {
                return ClrString.CreateInstance(ResolveLoadContext(ncAssemblyLoadContext).Name);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int RegisterUnmanagedDllResolving(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                // The context is wrapped by ToClrObject, and the event name and native function
                // pointer are passed to RegisterEventCallBack. The strings match the
                // AssemblyLoadContext events ResolvingUnmanagedDll, Unloading and Resolving.
                // Returns 0 on success, or -1 with the error logged.
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .RegisterEventCallBack("ResolvingUnmanagedDll", onResolvingCallBack);

                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int UnregisterUnmanagedDllResolving(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                // The unregister call must use the same event name and callback pointer that were
                // given to the matching register call.
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .UnRegisterEventCallBack("ResolvingUnmanagedDll", onResolvingCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int RegisterUnloadingCallback(IntPtr ncAssemblyLoadContext, IntPtr onUnLoadCallBack) {
            try {
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .RegisterEventCallBack("Unloading", onUnLoadCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int UnregisterUnloadingCallback(IntPtr ncAssemblyLoadContext, IntPtr onUnLoadCallBack) {
            try {
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .UnRegisterEventCallBack("Unloading", onUnLoadCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int RegisterResolvingCallback(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .RegisterEventCallBack("Resolving", onResolvingCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int UnregisterResolvingCallback(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .UnRegisterEventCallBack("Resolving", onResolvingCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyLoadContext(IntPtr ncAssembly) {
            try {
                // Unlike the context exports, the assembly handle goes through
                // ObjectHandles.Resolve here rather than a local zero check, and the context that
                // owns it is returned as a new handle.
                return ObjectHandles.CreateHandle(AssemblyLoadContext.GetLoadContext(ObjectHandles.Resolve<Assembly>(ncAssembly)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyByName(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyName) {
            try {
                // The name handle is checked here because it is passed straight to
                // ObjectHandles.Resolve and must refer to an AssemblyName object, not a string.
                if(ncAssemblyName == IntPtr.Zero) {
                    throw new ArgumentNullException("ncAssemblyName");
                }

                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromAssemblyName(ObjectHandles.Resolve<AssemblyName>(ncAssemblyName)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyFromPath(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyPath) {
            try {
                string assemblyPath = NativeStrings.GetString(ncAssemblyPath, "assemblyPath");
                // AssemblyLoadContext.LoadFromAssemblyPath requires a fully qualified path. A
                // relative path throws ArgumentException and yields zero.
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromAssemblyPath(assemblyPath));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextFromNativeImage(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyNativeImagePath, IntPtr ncAssemblyPath) {
            try {
                string nativeImagePath = NativeStrings.GetString(ncAssemblyNativeImagePath, "nativeImagePath");
                // The IL assembly path is optional, so it is read with ReadString rather than
                // NativeStrings.GetString. LoadFromNativeImagePath accepts a null path.
                string assemblyPath = BoolConverter.ReadString(ncAssemblyPath, false);
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromNativeImagePath(nativeImagePath, assemblyPath));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyFromStream(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyStream) {
            try {
                // Only the assembly stream is checked here. The stream is read by LoadFromStream
                // from its current position.
                if(ncAssemblyStream == IntPtr.Zero) {
                    throw new ArgumentNullException("ncAssemblyAsStream");
                }

                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromStream(ObjectHandles.Resolve<Stream>(ncAssemblyStream)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyFromStreams(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyStream, IntPtr ncAssemblySymbolStream) {
            try {
                if(ncAssemblyStream == IntPtr.Zero) {
                    throw new ArgumentNullException("ncAssemblyAsStream");
                }

                // The second stream carries the symbols that go with the assembly stream.
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext)
                    .LoadFromStream(ObjectHandles.Resolve<Stream>(ncAssemblyStream),
                                    ObjectHandles.Resolve<Stream>(ncAssemblySymbolStream)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int UnloadContext(IntPtr ncAssemblyLoadContext) {
            try {
                // AssemblyLoadContext.Unload throws InvalidOperationException for a
                // non-collectible context, such as the default one, so those calls return -1.
                // Unloading only starts here, and it finishes after the runtime no longer
                // references the context's assemblies.
                ResolveLoadContext(ncAssemblyLoadContext).Unload();
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr CreateLoadContextObject(IntPtr ncAssemblyLoadContext) {
            try {
                // Like CreateAssemblyInstance, this returns the ClrObject pointer itself rather
                // than an ObjectHandles handle.
                return ClrObject.CreateInstance(ResolveLoadContext(ncAssemblyLoadContext));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ReturnLoadContextHandle(IntPtr ncAssemblyLoadContext) {
            try {
                // Resolves the handle as an AssemblyLoadContext and hands back a new handle to the
                // same context object.
                return ObjectHandles.CreateHandle(ObjectHandles.Resolve<AssemblyLoadContext>(ncAssemblyLoadContext));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Turns a zero handle into ArgumentNullException and a handle for which GetObject yields
        /// null into ArgumentException. Every context export except GetAssemblyLoadContext and
        /// ReturnLoadContextHandle relies on these checks.
        /// </summary>
        private static AssemblyLoadContext ResolveLoadContext(IntPtr ncAssemblyLoadContext) {
            if(ncAssemblyLoadContext == IntPtr.Zero) {
                throw new ArgumentNullException("ncAssemblyLoadContext");
            }

            AssemblyLoadContext alc = ObjectHandles.GetObject<AssemblyLoadContext>(ncAssemblyLoadContext);

            if(alc == null) {
                throw new ArgumentException($"Unable to cast object to type '{typeof(AssemblyLoadContext).FullName}'");
            }

            return alc;
        }

        #endregion

        #endregion

        #region Private Fields

        /// <summary>
        /// Lazily set by GetDefaultLoadContext and never reset, so all later calls share this
        /// handle.
        /// </summary>
        private static IntPtr _DefaultAssemblyLoadContext = IntPtr.Zero;
        /// <summary>
        /// Holds the handle to the latest AssemblyLoadContext.All snapshot. RefreshAllLoadContexts
        /// frees the old handle through WeakReferenceManager before replacing it.
        /// </summary>
        private static IntPtr _AllAssemblyLoadContext = IntPtr.Zero;
        #endregion
    }
}
