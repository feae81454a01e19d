/*
 * Gives native callers access to managed exceptions and to the default session's last-error slot.
 * Exceptions are created from a type name or a message, then read through GetException for
 * message, text, stack trace, source, type, HResult and inner or base exception. Results come back
 * as ObjectHandles handles or ClrString pointers. Each failure inside a try, including the
 * deliberate throws in ThrowException and RaiseClrException, ends in LogCallBackError.
 * GetLastClrException later hands that error back and clears it.
 */
using System;
using System.Runtime.InteropServices;
using VellaTro.dotNet.Core;

namespace Interop
{
	internal static class ExceptionExports
	{
		[UnmanagedCallersOnly]
		internal static void ResetErrorState()
		{
			// There is no try/catch here, and an exception escaping an UnmanagedCallersOnly method
			// ends the process.
			ClrSession.GetDefault().ClearLastError();
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetSessionObject(Int32 clrObjectId)
		{
			try
			{
				return ObjectHandles.CreateHandle(ClrSession.GetSession(clrObjectId));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr CreateClrException(IntPtr ncTypeName, IntPtr ncArgs)
		{
			try
			{
				String typeName = NativeStrings.GetString(ncTypeName, "typeName");
				// The argument string is unwrapped from a ClrString and passed to
				// ClrCreateInstance with the type name.
				ClrString clrString = ClrString.ToNCString(ncArgs);
				object instance = ClrTypeConverter.UnwrapObject(ClrHost.Instance.ClrCreateInstance(typeName, clrString.Unwrap()));
				// The cast throws InvalidCastException when the created object is not an
				// Exception; that is logged and zero is returned.
				return ObjectHandles.CreateHandle((Exception)instance);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr NewExceptionFromMessage(IntPtr ncMessage)
		{
			try
			{
				return ObjectHandles.CreateHandle(new Exception(ClrString.ToNCString(ncMessage).Unwrap()));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetLastClrException()
		{
			try
			{
				// The host's last exception is cleared before the session's last error is read
				// into a new handle.
				ClrHost.Instance.ClearLastClrException();
				return ObjectHandles.CreateHandle(ClrSession.GetDefault().GetLastError());
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			finally
			{
				// The finally runs after the catch, so even an error logged by this call is
				// cleared. A second call without a new failure does not return the same exception.
				ClrSession.GetDefault().ClearLastError();
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetInnerException(IntPtr ncException)
		{
			try
			{
				return ObjectHandles.CreateHandle(GetException(ncException).InnerException);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetBaseException2(IntPtr ncException)
		{
			try
			{
				// GetBaseException follows the InnerException chain to its end and returns the
				// exception itself when there is no inner exception.
				return ObjectHandles.CreateHandle(GetException(ncException).GetBaseException());
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static byte IsExceptionOfType(IntPtr ncException, IntPtr ncTypeName)
		{
			try
			{
				String typeName = NativeStrings.GetString(ncTypeName, "typeName");
				// The name is matched case-insensitively against the exact runtime type only.
				// "system.argumentnullexception" matches an ArgumentNullException, but
				// "System.ArgumentException" does not. A failure also returns 0, the same as
				// false.
				return BoolConverter.ToNativeBool(typeName.Equals(GetException(ncException).GetType().FullName, StringComparison.InvariantCultureIgnoreCase));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return 0;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetExceptionType(IntPtr ncException)
		{
			try
			{
				return ObjectHandles.CreateHandle(GetException(ncException).GetType());
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static Int32 GetHResult(IntPtr ncException)
		{
			try
			{
				// Returns 0 on failure, so the session error must be checked to tell a real 0
				// apart.
				return ClrSession.GetHResult(GetException(ncException));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return 0;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetMessage(IntPtr ncException)
		{
			try
			{
				return ClrString.CreateInstance(GetException(ncException).Message);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetExceptionText(IntPtr ncException)
		{
			try
			{
				return ClrString.CreateInstance(GetException(ncException).ToString());
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetStackTrace(IntPtr ncException)
		{
			try
			{
				// StackTrace is null for an exception that was never thrown, such as one just
				// built by NewExceptionFromMessage.
				return ClrString.CreateInstance(GetException(ncException).StackTrace);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetSource(IntPtr ncException)
		{
			try
			{
				return ClrString.CreateInstance(GetException(ncException).Source);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static void ThrowException(IntPtr ncException)
		{
			try
			{
				// The exception thrown here becomes the session's last error, as in every
				// other export.
				Exception exception = GetException(ncException);
				// Throws whatever AnalyseException returns for the resolved exception; a zero or
				// unresolved handle logs the lookup error instead.
				throw ClrUtilityManager.AnalyseException(exception);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
		}

		[UnmanagedCallersOnly]
		internal static void RaiseClrException(IntPtr ncTypeName, IntPtr ncMessage)
		{
			try
			{
				// Clearing first means the error state left afterwards comes only from this call.
				ClrSession.GetDefault().ClearLastError();
				String typeName = NativeStrings.GetString(ncTypeName, "typeName");
				String message = BoolConverter.ReadString(ncMessage, true);
				object instance = ClrTypeConverter.UnwrapObject(ClrHost.Instance.ClrCreateInstance(typeName, message));
				Exception exception = (Exception)instance;
				// The created exception is logged here. The analysed exception thrown next is
				// logged again by the catch, so the session receives two LogCallBackError calls in
				// that order.
				ClrSession.GetDefault().LogCallBackError(exception);
				throw ClrUtilityManager.AnalyseException(exception);
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
		}

		[UnmanagedCallersOnly]
		internal static IntPtr ExceptionToClrObject(IntPtr ptr)
		{
			try
			{
				return ObjectHandles.CreateHandle(GetException(ptr).ToClrObject());
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetExceptionObject(IntPtr ptr)
		{
			try
			{
				// Uses Resolve rather than GetException, so neither the zero-handle check nor the
				// null check applies.
				return ObjectHandles.CreateHandle(ObjectHandles.Resolve<Exception>(ptr));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// A zero handle throws ArgumentNullException and a null lookup throws ArgumentException.
		/// Both reach the caller's catch and end as logged errors.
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
