/*
 * Reads the parameters, arguments and event name of a ClrEventArgs for native callers, or converts
 * the whole object with ClrExensions.ToClrObject. Most accessors resolve the handle through
 * GetClrEventArgs. Each returns either a new ObjectHandles handle or a ClrString pointer. Any
 * exception is logged on the default session and turned into IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;
using VellaTro.dotNet;
using VellaTro.dotNet.Core;

namespace Interop
{
	internal static class EventArgsExports
	{
		[UnmanagedCallersOnly]
		internal static IntPtr GetEventParams(IntPtr ncEventArgs)
		{
			try
			{
				return ObjectHandles.CreateHandle(GetClrEventArgs(ncEventArgs).EventParams);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetEventArgs(IntPtr ncEventArgs)
		{
			try
			{
				return ObjectHandles.CreateHandle(GetClrEventArgs(ncEventArgs).EventArgs);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetEventName(IntPtr ncEventArgs)
		{
			try
			{
				// The event name is copied into a new ClrString instance rather than a handle.
				return ClrString.CreateInstance(GetClrEventArgs(ncEventArgs).EventName);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr EventArgsToClrObject(IntPtr ncEventArgs)
		{
			try
			{
				// Calls ToClrObject in static form; the other export files call the same kind of
				// conversion as an extension method.
				return ObjectHandles.CreateHandle(ClrExensions.ToClrObject(GetClrEventArgs(ncEventArgs)));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// This goes through ObjectHandles.Resolve rather than GetClrEventArgs, so that helper's
		/// zero-handle and type checks do not apply here.
		/// </summary>
		[UnmanagedCallersOnly]
		internal static IntPtr GetEventArgsHandle(IntPtr ptr)
		{
			try
			{
				return ObjectHandles.CreateHandle(ObjectHandles.Resolve<ClrEventArgs>(ptr));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// A zero handle throws ArgumentNullException. A handle that GetObject resolves to null
		/// throws ArgumentException naming the ClrEventArgs type, so the logged message shows which
		/// check failed.
		/// </summary>
		private static ClrEventArgs GetClrEventArgs(IntPtr ptr)
		{
			if (ptr == IntPtr.Zero)
			{
				throw new ArgumentNullException("ncEventArgs");
			}
			ClrEventArgs clrEventArgs = ObjectHandles.GetObject<ClrEventArgs>(ptr);
			if (clrEventArgs == null)
			{
				throw new ArgumentException(string.Format("Unable to cast object to type '{0}'", typeof(ClrEventArgs).FullName));
			}
			return clrEventArgs;
		}
	}
}
