/*
 * Converts between native function pointers and managed delegates. It either stores a new delegate
 * in ObjectHandles and returns its handle, or turns a delegate handle back into a callable
 * pointer. Failures are logged on the default session and reported as IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Interop
{
	internal static class DelegateExports
	{
		[UnmanagedCallersOnly]
		internal static IntPtr MarshalDelegateFromPointer(IntPtr ptr, IntPtr ncType)
		{
			try
			{
				// ncType must resolve to a non-generic delegate Type, otherwise
				// GetDelegateForFunctionPointer throws and the result is zero.
				return ObjectHandles.CreateHandle(Marshal.GetDelegateForFunctionPointer(ptr, ObjectHandles.Resolve<Type>(ncType)));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr MarshalPointerFromDelegate(IntPtr ncDelegate)
		{
			// A zero handle returns zero without logging anything.
			if (ncDelegate == IntPtr.Zero)
			{
				return IntPtr.Zero;
			}
			try
			{
				Delegate @delegate = ObjectHandles.GetObject<Delegate>(ncDelegate);
				if (@delegate == null)
				{
					throw new ArgumentException(string.Format("Unable to cast object to type '{0}'", typeof(Delegate).FullName));
				}
				// The returned pointer is valid only while the delegate stays reachable.
				return Marshal.GetFunctionPointerForDelegate(@delegate);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}
	}
}
