/*
 * Exports string callbacks for native code: text is read from native memory into a managed string
 * and returned as a handle from ClrString.CreateInstance, string handles are measured or copied
 * into newly allocated unmanaged buffers, and those buffers and handles are released again. A
 * buffer from ToUnicodeHandle or ToAnsiHandle belongs to the caller until it comes back through
 * FreeBuffer or FreeBufferChecked, which free it with FreeHGlobal. Every export catches exceptions
 * so that none crosses into native code. Most of them log the exception through the default
 * ClrSession and return IntPtr.Zero or -1 instead.
 */
using System;
using System.Runtime.InteropServices;
using VellaTro.dotNet.Caching;
using VellaTro.dotNet.Core;

namespace Interop
{
    internal static class StringExports
    {
        [UnmanagedCallersOnly]
        internal static IntPtr CreateStringFromPointer(IntPtr pointer, int length)
        {
            try
            {
                string value;
                // A positive length reads exactly that many UTF-16 chars, embedded nulls included;
                // for example, length 3 over "abcdef" gives "abc". Zero or a negative length reads
                // up to the first null char instead.
                if (length > 0)
                {
                    value = Marshal.PtrToStringUni(pointer, length);
                }
                else
                {
                    value = Marshal.PtrToStringUni(pointer);
                }
                return ClrString.CreateInstance(value);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int GetStringLength(IntPtr handle)
        {
            try
            {
                return ClrString.ToNCString(handle).GetLength();
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            // -1 marks failure, since a real length is never negative.
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ToUnicodeHandle(IntPtr handle)
        {
            try
            {
                // The returned block is allocated by StringToHGlobalUni and must be released by
                // FreeBuffer or FreeBufferChecked, which use FreeHGlobal.
                return Marshal.StringToHGlobalUni(ClrString.ToNCString(handle).Unwrap());
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte FreeBuffer(IntPtr buffer)
        {
            try
            {
                // A zero pointer is accepted and still reports success (1). 0 is returned only
                // when freeing throws, and that exception is not logged.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                buffer = IntPtr.Zero;
                return 1;
            }
            catch
            {
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr CreateStringFromPlatform(IntPtr pointer)
        {
            try
            {
                string s;
#pragma warning disable CA1416
                // On Windows the pointer is read as text in the ANSI code page, on other platforms
                // as UTF-8, in both cases up to the first null byte.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    s = Marshal.PtrToStringAnsi(pointer);
                }
                else
                {
                    s = Marshal.PtrToStringUTF8(pointer);
                }
#pragma warning restore CA1416

                return ClrString.CreateInstance(s);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int GetStringUtf8Length(IntPtr handle)
        {
            try
            {
                return ClrString.ToNCString(handle).GetUTFLength();
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ToAnsiHandle(IntPtr handle)
        {
            try
            {
                // The same ownership rule as ToUnicodeHandle applies: the block comes from
                // StringToHGlobalAnsi and is released through FreeHGlobal.
                return Marshal.StringToHGlobalAnsi(ClrString.ToNCString(handle).Unwrap());
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte FreeBufferChecked(IntPtr buffer)
        {
            try
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                buffer = IntPtr.Zero;
                return 1;
            }
            catch
            {
            }
            return 0;
        }

        private static void ReleaseHandle(IntPtr handle)
        {
            // A zero handle is ignored; any other handle is passed to WeakReferenceManager to be
            // freed.
            if (handle == IntPtr.Zero)
            {
                return;
            }
            WeakReferenceManager.Instance.FreeHandle(handle);
        }

        [UnmanagedCallersOnly]
        internal static void FreeBufferQuietly(IntPtr handle)
        {
            // Unlike the other exports, this one returns nothing and discards exceptions without
            // logging them.
            try
            {
                ReleaseHandle(handle);
            }
            catch
            {
            }
        }
    }
}
