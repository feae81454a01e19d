using System;
using VellaTro.dotNet.Core;

namespace Interop
{
    /// <summary>
    /// Bool values cross the boundary as the bytes TrueFlag and FalseFlag.
    /// </summary>
    internal static class BoolConverter
    {
        internal static bool ToBool(byte value)
        {
            return value != ErrorMessages.FalseFlag;
        }

        internal static byte ToNativeBool(bool value)
        {
            return value ? ErrorMessages.TrueFlag : ErrorMessages.FalseFlag;
        }

        /// <summary>
        /// Reads an optional string argument: a zero handle gives null. With emptyAsNull an empty
        /// string gives null too.
        /// </summary>
        internal static string ReadString(IntPtr handle, bool emptyAsNull)
        {
            string value = ClrString.ToNCString(handle).Unwrap();
            if (emptyAsNull && value == string.Empty)
            {
                return null;
            }
            return value;
        }

        internal static string GetPointerString(IntPtr handle, bool emptyAsNull) => ReadString(handle, emptyAsNull);
    }
}
