using System;
using System.Text;
using Interop;

namespace VellaTro.dotNet.Core
{
    /// <summary>
    /// A string as native code sees it. A string handle holds the string itself, so any handle to
    /// a string, or to its ClrObject wrapper, reads as a string handle.
    /// </summary>
    public sealed class ClrString
    {
        private readonly string _value;

        private ClrString(string value)
        {
            _value = value;
        }

        /// <summary>
        /// A null string gives the zero handle.
        /// </summary>
        public static IntPtr CreateInstance(string value)
        {
            return ObjectHandles.CreateHandle(value);
        }

        /// <summary>
        /// The zero handle reads as a null string. A handle to anything other than a string
        /// throws.
        /// </summary>
        public static ClrString ToNCString(IntPtr handle)
        {
            string value = ObjectHandles.GetObject<string>(handle);
            if (value == null && handle != IntPtr.Zero)
            {
                throw new ArgumentException(string.Format(ErrorMessages.CastFailedFormat, typeof(string).FullName));
            }
            return new ClrString(value);
        }

        /// <summary>
        /// The length in UTF-16 chars.
        /// </summary>
        public int GetLength()
        {
            return Value.Length;
        }

        /// <summary>
        /// The length in UTF-8 bytes, without a terminator.
        /// </summary>
        public int GetUTFLength()
        {
            return Encoding.UTF8.GetByteCount(Value);
        }

        public string Unwrap()
        {
            return _value;
        }

        private string Value
        {
            get { return _value ?? throw new ArgumentNullException("handle"); }
        }
    }
}
