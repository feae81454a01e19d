using System;
using System.Linq;
using System.Reflection;
using Interop;

namespace VellaTro.dotNet.Core
{
    internal static class ClrActivatorManager
    {
        /// <summary>
        /// Calls the public constructor that fits the arguments; null arguments call the
        /// parameterless one. An exception thrown by the constructor comes through as itself.
        /// </summary>
        internal static ClrObject CreateInstance(Type type, object[] arguments)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type), ErrorMessages.TypeNullMessage);
            }
            if (type.ContainsGenericParameters)
            {
                throw new ArgumentException(ErrorMessages.GenericConstructorMessage);
            }
            object[] values = arguments?.Select(ClrTypeConverter.UnwrapObject).ToArray();
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance | BindingFlags.DoNotWrapExceptions;
            return Activator.CreateInstance(type, flags, null, values, null).ToClrObject();
        }
    }
}
