using System;
using VellaTro.dotNet.Core;

namespace Interop
{
    internal static class NativeStrings
    {
        /// <summary>
        /// Reads a required string argument. A zero handle, or one that holds no string, fails
        /// naming the parameter.
        /// </summary>
        internal static string GetString(IntPtr handle, string paramName)
        {
            string value = ClrString.ToNCString(handle).Unwrap();
            if (value == null)
            {
                throw new ArgumentException(string.Format(ErrorMessages.DeallocatedStringFormat, paramName));
            }
            return value;
        }
    }
}
