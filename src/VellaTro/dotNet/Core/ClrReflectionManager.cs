using System;
using System.Linq;
using Interop;

namespace VellaTro.dotNet.Core
{
    internal static class ClrReflectionManager
    {
        /// <summary>
        /// The trusted platform assemblies are loaded once, before the first lookup, so that a
        /// type of any framework assembly resolves by name.
        /// </summary>
        static ClrReflectionManager()
        {
            AssemblyLoader.LoadTrustedAssemblies();
        }

        /// <summary>
        /// Searches the core library and this assembly, then every loaded assembly. A missing type
        /// gives null, or throws with throwError.
        /// </summary>
        internal static Type GetType(string typeName, bool throwError)
        {
            Type type = null;
            if (!string.IsNullOrEmpty(typeName))
            {
                type = Type.GetType(typeName, false) ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType(typeName, false))
                    .FirstOrDefault(found => found != null);
            }
            if (type == null && throwError)
            {
                throw new TypeLoadException(string.Format(ErrorMessages.TypeNotFoundFormat, typeName));
            }
            return type;
        }

        internal static Type GetUnwrapType(object value)
        {
            return ClrTypeConverter.UnwrapObject(value)?.GetType();
        }

        /// <summary>
        /// Names are separated by ';'. Null or an empty string gives null, and an unknown name
        /// throws.
        /// </summary>
        internal static Type[] GetTypesFromNames(string typeNames)
        {
            if (string.IsNullOrEmpty(typeNames))
            {
                return null;
            }
            return typeNames.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(typeName => GetType(typeName, true))
                .ToArray();
        }
    }
}
