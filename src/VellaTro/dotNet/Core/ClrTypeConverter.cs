using System;
using Interop;

namespace VellaTro.dotNet.Core
{
    internal static class ClrTypeConverter
    {
        /// <summary>
        /// A ClrObject gives its object, a static one null, and an Array wrapper, bare or in a
        /// ClrObject, its System.Array. Anything else, an ObjectArray included, comes back as it is.
        /// </summary>
        internal static object UnwrapObject(object value)
        {
            ClrObject clrObject = value as ClrObject;
            if (clrObject != null)
            {
                value = clrObject.Value;
            }
            VellaTro.dotNet.Array array = value as VellaTro.dotNet.Array;
            if (array != null)
            {
                return array.Unwrap();
            }
            return value;
        }

        /// <summary>
        /// Like UnwrapObject, and an ObjectArray gives its object[].
        /// </summary>
        internal static object UnwrapObjectAsArray(object value)
        {
            object unwrapped = UnwrapObject(value);
            ObjectArray objects = unwrapped as ObjectArray;
            if (objects != null)
            {
                return objects.UnwrapArray();
            }
            return unwrapped;
        }

        /// <summary>
        /// Converts the unwrapped value to type, for example an Int16 to Int32. Null stays null.
        /// </summary>
        internal static object WrapObject(object value, Type type)
        {
            object unwrapped = UnwrapObject(value);
            if (unwrapped == null || type.IsInstanceOfType(unwrapped))
            {
                return unwrapped;
            }
            try
            {
                return Convert.ChangeType(unwrapped, type);
            }
            catch (InvalidCastException)
            {
                throw new InvalidCastException(string.Format(ErrorMessages.WrapTypeMismatchFormat, unwrapped.GetType().FullName, type.FullName));
            }
        }

        /// <summary>
        /// Casts without converting: the unwrapped value must be a T. Null gives default(T).
        /// </summary>
        internal static T Cast<T>(object value)
        {
            object unwrapped = UnwrapObject(value);
            if (unwrapped == null)
            {
                return default(T);
            }
            if (!(unwrapped is T))
            {
                throw new InvalidCastException(string.Format(ErrorMessages.CastTypeMismatchFormat, unwrapped.GetType().FullName, typeof(T).FullName));
            }
            return (T)unwrapped;
        }
    }
}
