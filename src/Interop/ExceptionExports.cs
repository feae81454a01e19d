using System;
using Interop;
using VellaTro.dotNet;
using VellaTro.dotNet.Core;

namespace Interop
{
	/// <summary>
	/// Exports for creating, inspecting and raising exceptions through handles. Most of them catch
	/// failures and return zero.
	/// </summary>
	internal static class ExceptionExports
	{
		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static void ResetErrorState()
		{
			ClrSession.GetDefault().ClearLastError();
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetSessionObject(Int32 clrObjectId)
		{
			try
			{
				              return ObjectHandles.CreateHandle(ClrSession.GetSession(clrObjectId) as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr CreateClrException(IntPtr ncTypeName, IntPtr ncArgs)
		{
			try
			{
				              String text = global::Interop.NativeStrings.GetString(ncTypeName, "typeName");
				              ClrString clrString = ClrString.ToNCString(ncArgs);
				              global::VellaTro.dotNet.Core.ClrHost host = ClrHost.Instance;
				              object obj = ClrTypeConverter.UnwrapObject(host.ClrCreateInstance(text, clrString.Unwrap()));
				              // The instance created from ncTypeName must be an Exception. Any
				              // other type fails this cast with InvalidCastException, which is
				              // caught.
				              return ObjectHandles.CreateHandle((Exception)obj as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr NewExceptionFromMessage(IntPtr ncMessage)
		{
			try
			{
				              // This exception is never thrown, so its StackTrace stays null.
				              return ObjectHandles.CreateHandle(new Exception(ClrString.ToNCString(ncMessage).Unwrap()) as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetLastClrException()
		{
			try
			{
				              // The host's last exception is cleared first, then the session value
				              // is read. The finally call runs both on success and after the catch
				              // block has handled a failure.
				              ClrHost instance = ClrHost.Instance;
				              instance.ClearLastClrException();
				              return ObjectHandles.CreateHandle(ClrSession.GetDefault().GetLastError() as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			finally
			{
				              ClrSession.GetDefault().ClearLastError();
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetInnerException(IntPtr ncException)
		{
			try
			{
				              // InnerException is null when the exception has no cause.
				              return ObjectHandles.CreateHandle(GetException(ncException).InnerException as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetBaseException2(IntPtr ncException)
		{
			try
			{
				              // GetBaseException follows InnerException to the innermost
				              // exception, or returns this one when there is none.
				              return ObjectHandles.CreateHandle(GetException(ncException).GetBaseException() as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static byte IsExceptionOfType(IntPtr ncException, IntPtr ncTypeName)
		{
			try
			{
				              String text = global::Interop.NativeStrings.GetString(ncTypeName, "typeName");
				              // Only the exact runtime type's full name is compared, ignoring
				              // case. Base types do not match, so "System.Exception" gives false
				              // for an ArgumentNullException.
				              return global::Interop.BoolConverter.ToNativeBool(text.Equals(GetException(ncException).GetType().FullName, StringComparison.InvariantCultureIgnoreCase));
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return 0;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetExceptionType(IntPtr ncException)
		{
			try
			{
				              return ObjectHandles.CreateHandle(GetException(ncException).GetType() as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static Int32 GetHResult(IntPtr ncException)
		{
			try
			{
				              return ClrSession.GetHResult(GetException(ncException));
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return 0;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetMessage(IntPtr ncException)
		{
			try
			{
				              return (IntPtr)VellaTro.dotNet.Core.ClrString.CreateInstance(GetException(ncException).Message);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetExceptionText(IntPtr ncException)
		{
			try
			{
				              return (IntPtr)VellaTro.dotNet.Core.ClrString.CreateInstance(GetException(ncException).ToString());
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetStackTrace(IntPtr ncException)
		{
			try
			{
				              // StackTrace is null for an exception that was created but never
				              // thrown.
				              return (IntPtr)VellaTro.dotNet.Core.ClrString.CreateInstance(GetException(ncException).StackTrace);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetSource(IntPtr ncException)
		{
			try
			{
				              return (IntPtr)VellaTro.dotNet.Core.ClrString.CreateInstance(GetException(ncException).Source);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static void ThrowException(IntPtr ncException)
		{
			try
			{
				              // The exception thrown here becomes the session's last error, as in every
				              // other export.
				              Exception exception = GetException(ncException);
				              throw ClrUtilityManager.AnalyseException(exception);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static void RaiseClrException(IntPtr ncTypeName, IntPtr ncMessage)
		{
			try
			{
				              ClrSession.GetDefault().ClearLastError();
				              String text = global::Interop.NativeStrings.GetString(ncTypeName, "typeName");
				              String text2 = global::Interop.BoolConverter.ReadString(ncMessage, true);
				              global::VellaTro.dotNet.Core.ClrHost host = ClrHost.Instance;
				              object obj = ClrTypeConverter.UnwrapObject(host.ClrCreateInstance(text, text2));
				              Exception exception_B = (Exception)obj;
				              ClrSession.GetDefault().LogCallBackError(exception_B);
				              throw ClrUtilityManager.AnalyseException(exception_B);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr ExceptionToClrObject(IntPtr ptr)
		{
			try
			{
				              return ObjectHandles.CreateHandle(GetException(ptr).ToClrObject() as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetExceptionObject(IntPtr ptr)
		{
			try
			{
				              return ObjectHandles.CreateHandle(ObjectHandles.Resolve<Exception>(ptr) as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// A zero handle is reported as ArgumentNullException naming ncException. A null lookup
		/// result is reported as a failed cast to Exception.
		/// </summary>
		private static Exception GetException(IntPtr ptr)
		{
			if (ptr == IntPtr.Zero)
			{
				throw new ArgumentNullException("ncException");
			}
			Exception ex = ObjectHandles.GetObject<Exception>(ptr);
			if (ex == null)
			{
				throw new ArgumentException(string.Format("Unable to cast object to type '{0}'", typeof(Exception).FullName));
			}
			return ex;
		}
	}
}
