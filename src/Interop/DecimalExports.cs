/*
 * Exposes decimal values to native callers as unmanaged entry points. Each one builds or reads a
 * Decimal through the shared ObjectHandles table and returns a handle, a double or a ClrString
 * pointer. Every entry point catches its own exceptions and records them with the default
 * session's LogCallBackError. It then returns a fallback (IntPtr.Zero, or -1 for the double
 * conversion) so no exception crosses into native code. Readers of an existing value go through
 * GetDecimal, which rejects a zero handle before the lookup.
 */
using System;
using System.Runtime.InteropServices;
using VellaTro.dotNet.Core;

namespace Interop
{
	internal static class DecimalExports
	{
		/// <summary>
		/// lo, mid and hi are the low, middle and high 32 bits of the integer, and scale (0 to 28)
		/// divides it by that power of ten. For example, 12345, 0, 0 with scale 2 gives 123.45.
		/// </summary>
		[UnmanagedCallersOnly]
		internal static IntPtr CreateDecimalFromParts(Int32 lo, Int32 mid, Int32 hi, byte isNegative, byte scale)
		{
			try
			{
				// The native byte flag becomes the sign through BoolConverter.ToBool. The Decimal
				// constructor throws ArgumentOutOfRangeException for a scale above 28, which ends
				// in the catch and a zero handle.
				return ObjectHandles.CreateHandle(new Decimal(lo, mid, hi, BoolConverter.ToBool(isNegative), scale));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static Double DecimalToDouble(IntPtr ncDecimal)
		{
			try
			{
				return Convert.ToDouble(GetDecimal(ncDecimal));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			// A real value can also convert to -1, so only the logged session error tells a
			// failure apart from a stored -1.
			return -1;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr CreateDecimalFromDouble(Double d)
		{
			try
			{
				// new Decimal(double) keeps at most 15 significant digits and throws
				// OverflowException for NaN, infinity or values outside the decimal range.
				return ObjectHandles.CreateHandle(new Decimal(d));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr DecimalToString(IntPtr ncDecimal, IntPtr format)
		{
			try
			{
				String valueFormat = BoolConverter.ReadString(format, false);
				Decimal value = GetDecimal(ncDecimal);
				// Formatting uses the current culture. A null or empty format falls back to the
				// general format, so 123.45 becomes "123.45". An invalid format string throws
				// FormatException, which is logged and returns zero.
				return ClrString.CreateInstance(value.ToString(valueFormat));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr ParseDecimal(IntPtr str)
		{
			try
			{
				// Decimal.Parse uses the current culture, so "1,234.5" parses under a culture
				// whose group separator is a comma. Malformed text throws FormatException and
				// out-of-range text throws OverflowException.
				return ObjectHandles.CreateHandle(Decimal.Parse(NativeStrings.GetString(str, "decimalAsString")));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr DecimalToClrObject(IntPtr ncDecimal)
		{
			try
			{
				return ObjectHandles.CreateHandle(GetDecimal(ncDecimal).ToClrObject());
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static IntPtr BoxDecimal(IntPtr ptr)
		{
			try
			{
				// Goes through ObjectHandles.Resolve rather than GetDecimal, so the zero-handle
				// check does not apply; the resolved value is stored under a new handle.
				return ObjectHandles.CreateHandle(ObjectHandles.Resolve<Decimal>(ptr));
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// Used by DecimalToDouble, DecimalToString and DecimalToClrObject. It throws
		/// ArgumentNullException named after the native parameter, so a zero handle is logged as an
		/// ncDecimal error.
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
