using System;
using System.Runtime.InteropServices;

namespace Interop
{
	internal static class DelegateExports
	{
		/// <summary>
		/// ncType must be a handle to a non-generic delegate type whose signature matches the
		/// native function.
		/// </summary>
		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr MarshalDelegateFromPointer(IntPtr ptr, IntPtr ncType)
		{
			try
			{
				return ObjectHandles.CreateHandle(Marshal.GetDelegateForFunctionPointer(ptr, ObjectHandles.Resolve<Type>(ncType)) as object);
			}
			catch (Exception exception_B)
			{
				ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr MarshalPointerFromDelegate(IntPtr ncDelegate)
		{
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
				// The returned pointer stays callable only while the delegate is kept alive on the
				// managed side.
				return Marshal.GetFunctionPointerForDelegate(@delegate);
			}
			catch (Exception exception_B)
			{
				ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}
	}
}
