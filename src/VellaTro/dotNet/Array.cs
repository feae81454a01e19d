using System;
using VellaTro.dotNet.Core;

namespace VellaTro.dotNet
{
    /// <summary>
    /// Wraps a System.Array so that native code can create and fill arrays of any element type
    /// through one handle type.
    /// </summary>
    public sealed class Array
    {
        private readonly System.Array _array;

        /// <summary>
        /// The element type is looked up by name and must exist.
        /// </summary>
        public Array(string elementTypeName, int length)
            : this(ClrHost.Instance.GetType(elementTypeName, true), length)
        {
        }

        public Array(Type elementType, int length)
        {
            _array = System.Array.CreateInstance(elementType, length);
        }

        private Array(System.Array array)
        {
            _array = array;
        }

        /// <summary>
        /// The wrapper shares the array's storage. A null array gives null.
        /// </summary>
        public static explicit operator Array(System.Array array)
        {
            if (array == null)
            {
                return null;
            }
            return new Array(array);
        }

        public int Length
        {
            get { return _array.Length; }
        }

        /// <summary>
        /// The type of the wrapped array, for example Int32[], not that of this wrapper.
        /// </summary>
        public new Type GetType()
        {
            return _array.GetType();
        }

        public object Unwrap()
        {
            return _array;
        }

        public object GetValue(int index)
        {
            return _array.GetValue(index);
        }

        /// <summary>
        /// The element wrapped in a ClrObject, as a handle hands it out. A null element gives null.
        /// </summary>
        public object GetValue_(int index)
        {
            return GetValue(index).ToClrObject();
        }

        /// <summary>
        /// A value that does not fit the element type throws InvalidCastException.
        /// </summary>
        public void SetValue(object value, int index)
        {
            _array.SetValue(value, index);
        }
    }
}
