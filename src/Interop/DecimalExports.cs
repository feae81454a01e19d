using System;
using System.Runtime.InteropServices;
using VellaTro.dotNet;
using VellaTro.dotNet.Core;

namespace Interop
{
	/// <summary>
	/// Native entry points. No exception may leave an UnmanagedCallersOnly method, so each export
	/// catches, passes the exception to ClrSession and returns zero.
	/// </summary>
	internal static class DecimalExports
	{
		/// <summary>
		/// num, scale0 and scale1 are the low, middle and high 32 bits of the integer, and scale (0
		/// to 28) divides it by that power of ten. For example, 12345, 0, 0 with scale 2 gives
		/// 123.45.
		/// </summary>
		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr CreateDecimalFromParts(Int32 num, Int32 scale0, Int32 scale1, byte sign, byte scale)
		{
			try
			{
				              {
					              return ObjectHandles.CreateHandle(new Decimal(num, scale0, scale1, global::Interop.BoolConverter.ToBool(sign), scale) as object);
				              }
				           }
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static Double DecimalToDouble(IntPtr ncDecimal)
		{
			try
			{
				              {
					              return Convert.ToDouble(GetDecimal(ncDecimal));
				              }
				           }
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return -1;
		}

		/// <summary>
		/// NaN, infinity or a value beyond the decimal range throws OverflowException, which the
		/// catch below handles.
		/// </summary>
		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr CreateDecimalFromDouble(Double d)
		{
			try
			{
				              {
					              return ObjectHandles.CreateHandle(new Decimal(d) as object);
				              }
				           }
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr DecimalToString(IntPtr ncDecimal, IntPtr format)
		{
			try
			{
				              {
					              String text = global::Interop.BoolConverter.ReadString(format, false);
					              Decimal num = GetDecimal(ncDecimal);
					              return (IntPtr)VellaTro.dotNet.Core.ClrString.CreateInstance(num.ToString(text));
				              }
				           }
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr ParseDecimal(IntPtr str)
		{
			try
			{
				              // Parsing uses the current culture's number format.
				              return ObjectHandles.CreateHandle(Decimal.Parse(global::Interop.NativeStrings.GetString(str, "decimalAsString")) as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr DecimalToClrObject(IntPtr ncDecimal)
		{
			try
			{
				              return ObjectHandles.CreateHandle(GetDecimal(ncDecimal).ToClrObject() as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr BoxDecimal(IntPtr ptr)
		{
			try
			{
				              return ObjectHandles.CreateHandle(ObjectHandles.Resolve<Decimal>(ptr) as object);
			}
			catch (Exception exception_B)
			{
				              ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// Decimal is a value type, so the result needs no null check like the other lookup helpers
		/// have.
		/// </summary>
		private static Decimal GetDecimal(IntPtr ptr)
		{
			if (ptr == IntPtr.Zero)
			{
				throw new ArgumentNullException("ncDecimal");
			}
			return ObjectHandles.GetObject<Decimal>(ptr);
		}
	}
}
