/*
 * Exposes reflection over System.Type to native callers as exported functions. Each export turns
 * its handles into objects through ObjectHandles, usually resolving the main type through
 * ResolveType. It then asks the Type a question or derives a new Type, member result or value. The
 * answer goes back as a native bool from BoolConverter, as a string handle from
 * ClrString.CreateInstance, or as a new handle from ObjectHandles.CreateHandle. Any exception is
 * caught, logged through the default ClrSession and turned into 0 or IntPtr.Zero, so no exception
 * reaches native code. ErrorMessages holds message texts and numeric codes as public constants.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using VellaTro.dotNet.Core;

namespace Interop
{
    internal static class TypeExports
    {
        [UnmanagedCallersOnly]
        internal static byte TypeIsVisible(IntPtr typeHandle)
        {
            // For every byte-returning check, 0 is both the false answer and the result after a
            // logged exception, so an unresolvable handle reads as false to the caller.
            try
            {
                Type type = ResolveType(typeHandle);
                // IsVisible also requires every enclosing type of a nested type to be public, so a
                // public class nested in an internal class gives false.
                if (type.IsVisible)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsPublic(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // IsPublic is false for any nested type, even one declared public; nested types
                // are reported by IsNestedPublic instead.
                if (type.IsPublic)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsValueType(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // Enums and structs count as value types, and so does a Nullable<T> type.
                if (type.IsValueType)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsEnum(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // IsEnum is true for concrete enum types but false for System.Enum itself.
                if (type.IsEnum)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsArray(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                if (type.IsArray)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsGenericType(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // True for both open definitions such as List<> and closed ones such as List<int>.
                if (type.IsGenericType)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsByRef(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                if (type.IsByRef)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsPrimitive(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // IsPrimitive covers the built-in numeric types, bool, char, IntPtr and UIntPtr,
                // but not decimal or string.
                if (type.IsPrimitive)
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsSubclassOf(IntPtr typeHandle, IntPtr otherHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // The second handle goes through ObjectHandles.Resolve rather than ResolveType, so
                // it skips ResolveType's zero and null checks. If it yields a null Type,
                // IsSubclassOf throws and the export returns 0.
                Type otherType = ObjectHandles.Resolve<Type>(otherHandle);
                // IsSubclassOf is false when both are the same type and false for interfaces the
                // type implements.
                if (type.IsSubclassOf(otherType))
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsInstanceOf(IntPtr typeHandle, IntPtr objectHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // The object is unwrapped first, so the test runs on the underlying value; if
                // unwrapping yields null, IsInstanceOfType gives false.
                object value = ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(objectHandle));
                if (type.IsInstanceOfType(value))
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static byte TypeIsAssignableFrom(IntPtr typeHandle, IntPtr otherHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                Type otherType = ObjectHandles.Resolve<Type>(otherHandle);
                // The direction is reversed from TypeIsSubclassOf: the first type is the target.
                // For example, object is assignable from string, and any type is assignable from
                // itself.
                if (type.IsAssignableFrom(otherType))
                {
                    return BoolConverter.ToNativeBool(true);
                }
                return BoolConverter.ToNativeBool(false);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetTypeByName(IntPtr typeNameHandle, byte throwOnError, byte ignoreCase)
        {
            try
            {
                string typeName = NativeStrings.GetString(typeNameHandle, "typeName");
                bool throwError = BoolConverter.ToBool(throwOnError);
                bool ignore = BoolConverter.ToBool(ignoreCase);
                // Type.GetType needs an assembly-qualified name for types outside the calling
                // assembly and the core library. With throwOnError at 0, an unknown name yields
                // null, which goes to CreateHandle as it is.
                Type type = Type.GetType(typeName, throwError, ignore);
                return ObjectHandles.CreateHandle(type);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetRuntimeType(IntPtr objectHandle)
        {
            try
            {
                object value = ObjectHandles.GetObject(objectHandle);
                // For an IClrObject the result is the outcome of its GetType call. Other values
                // get ClrReflectionManager.GetUnwrapType's answer, because unWrap is true.
                return ObjectHandles.CreateHandle(ClrHost.Instance.GetType(value, true));
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetBaseType(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // BaseType is null for object and for interfaces, and that null is passed on to
                // CreateHandle.
                Type baseType = type.BaseType;
                return ObjectHandles.CreateHandle(baseType);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyOf(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                Assembly assembly = type.Assembly;
                return ObjectHandles.CreateHandle(assembly);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetFullName(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                string fullName = type.FullName;
                return ClrString.CreateInstance(fullName);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetNamespaceName(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                string namespaceName = type.Namespace;
                return ClrString.CreateInstance(namespaceName);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetTypeName(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                string name = type.Name;
                return ClrString.CreateInstance(name);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetByRefType(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // MakeByRefType throws for a type that is already by-ref, which ends as a logged
                // error and IntPtr.Zero.
                Type byRefType = type.MakeByRefType();
                return ObjectHandles.CreateHandle(byRefType);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetArrayType(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // MakeArrayType gives a one-dimensional, zero-based array type; for example, Int32
                // becomes Int32[].
                Type arrayType = type.MakeArrayType();
                return ObjectHandles.CreateHandle(arrayType);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr MakeGenericType2(IntPtr typeHandle, IntPtr typeArgumentNamesHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // The names arrive as one string handed whole to ClrHost.GetTypes, which turns it
                // into the Type array. MakeGenericType throws when the type is not a generic type
                // definition or the array length differs from its generic parameter count, for
                // example two types for List<>.
                string typeArgumentNames = NativeStrings.GetString(typeArgumentNamesHandle, "typeArgumentNames");
                Type genericType = type.MakeGenericType(ClrHost.Instance.GetTypes(typeArgumentNames));
                return ObjectHandles.CreateHandle(genericType);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetElementTypeOf(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // GetElementType is null for types that are not arrays, pointers or by-ref types,
                // and that null is passed on to CreateHandle.
                Type elementType = type.GetElementType();
                return ObjectHandles.CreateHandle(elementType);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetGenericArgs(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // Gives the type arguments of a closed generic type, the parameters of an open
                // one, and an empty array for a non-generic type.
                Type[] genericArguments = type.GetGenericArguments();
                return ObjectHandles.CreateHandle(genericArguments);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetEnumNamesOf(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // GetEnumNames and GetEnumValues throw ArgumentException for a type that is not an
                // enum, so such a handle ends as IntPtr.Zero.
                string[] names = type.GetEnumNames();
                return ObjectHandles.CreateHandle(names);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetEnumValuesOf(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // Names and values come back in the same order, sorted by the binary values of the
                // constants, so index i of one matches index i of the other.
                Array values = type.GetEnumValues();
                return ObjectHandles.CreateHandle(values);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetEnumNameOf(IntPtr typeHandle, IntPtr valueHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // GetEnumName throws if the unwrapped value is null or is neither the enum type
                // nor its underlying type, and returns null when no constant has that value.
                object value = ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(valueHandle));
                string name = type.GetEnumName(value);
                return ClrString.CreateInstance(name);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr InvokeMemberOf(IntPtr typeHandle, IntPtr nameHandle, BindingFlags bindingFlags, IntPtr targetHandle, IntPtr argumentsHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                string memberName = BoolConverter.ReadString(nameHandle, false);
                object target = ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(targetHandle));
                object[] arguments = (object[])ClrTypeConverter.UnwrapObjectAsArray(ObjectHandles.GetArguments(argumentsHandle));
                // The binding flags come straight from the native caller and decide whether the
                // name means a method, property or field; for example, InvokeMethod | Public |
                // Static calls a public static method. A null binder selects the default binder,
                // and target may be null for static members.
                object result = type.InvokeMember(memberName, bindingFlags, null, target, arguments);
                // Whatever the member returns is handed to CreateHandle, including the null that a
                // void method yields.
                return ObjectHandles.CreateHandle(result);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ToClrObjectOf(IntPtr typeHandle)
        {
            try
            {
                Type type = ResolveType(typeHandle);
                // ToClrObject is an extension on Type, and the new handle wraps the resulting
                // IClrObject, not the Type itself.
                IClrObject clrObject = type.ToClrObject();
                return ObjectHandles.CreateHandle(clrObject);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetTypeObject(IntPtr typeHandle)
        {
            try
            {
                // The handle is resolved without ResolveType's zero and null checks, and the
                // resolved Type is passed back to CreateHandle.
                Type type = ObjectHandles.Resolve<Type>(typeHandle);
                return ObjectHandles.CreateHandle(type);
            }
            catch (Exception exception)
            {
                ClrSession.GetDefault().LogCallBackError(exception);
            }
            return IntPtr.Zero;
        }

        private static Type ResolveType(IntPtr typeHandle)
        {
            // A zero handle fails fast with ArgumentNullException. A handle that yields no Type
            // throws ArgumentException with the text also held in ErrorMessages.CastFailedFormat.
            // Either way, the calling export logs the exception and returns its failure value.
            if (typeHandle == IntPtr.Zero)
            {
                throw new ArgumentNullException("ncType");
            }
            Type type = ObjectHandles.GetObject<Type>(typeHandle);
            if (type == null)
            {
                throw new ArgumentException(string.Format("Unable to cast object to type '{0}'", typeof(Type).FullName));
            }
            return type;
        }
    }

    /// <summary>
    /// Groups message texts with numeric codes and the byte flags TrueFlag 1 and FalseFlag 0. In
    /// the format strings, {0} and {1} take type or parameter names.
    /// </summary>
    internal class ErrorMessages
    {
        public const int DefaultCode = 0;

        public const string StaticTypeOperationMessage = "Operation is not allowed for static type object";

        public const string CannotFindFormat = "{0} cannot be found: {1}";

        public const string NotArrayMessage = "Object is not an array";

        public const string NullInternalObjectMessage = "ClrObject internal object is null. The operation has been terminated.";

        public const string TypeNullMessage = "Type is null";

        public const string TypeNotFoundFormat = "Type cannot be found: {0}";

        public const string GenericConstructorMessage = "The Type is generic and an instance cannot be created using this constructor";

        public const string CastFailedFormat = "Unable to cast object to type '{0}'";

        public const string CastTypeMismatchFormat = "Unable to cast object of type '{0}' to type '{1}'";

        public const string WrapTypeMismatchFormat = "Unable to wrap object of type '{0}' with type '{1}'";

        public const string NullRuntimeObjectMessage = "Runtime Object is null";

        public const string NotGenericTypeMessage = "Object is not a generic type";

        public const string InheritanceMismatchFormat = "Object type '{0}' is not of type or inherited from type '{1}'";

        public const string InvocationTargetMessage = "target of an invocation";

        public const string DeallocatedStringFormat = "string argument has been deallocated. Parameter name: {0}";

        /// <summary>
        /// -1 matches the failure value that the length exports in StringExports return.
        /// </summary>
        public const int ErrorCode = -1;

        public const byte TrueFlag = 1;

        public const byte FalseFlag = 0;
    }
}
