using System;

namespace VellaTro.dotNet
{
    /// <summary>
    /// An array of objects, used for argument lists and event parameters.
    /// </summary>
    public sealed class ObjectArray
    {
        private readonly object[] _items;

        public ObjectArray(int length)
        {
            _items = new object[length];
        }

        private ObjectArray(object[] items)
        {
            _items = items;
        }

        /// <summary>
        /// The wrapper shares the array's storage. A null array gives null, and so does the
        /// conversion back.
        /// </summary>
        public static explicit operator ObjectArray(object[] items)
        {
            if (items == null)
            {
                return null;
            }
            return new ObjectArray(items);
        }

        public static explicit operator object[](ObjectArray array)
        {
            return array?._items;
        }

        public object Unwrap()
        {
            return _items;
        }

        public object[] UnwrapArray()
        {
            return _items;
        }
    }
}
