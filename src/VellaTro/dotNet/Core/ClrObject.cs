using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Interop;

namespace VellaTro.dotNet.Core
{
    /// <summary>
    /// A reflection wrapper over one object, or over a type alone for its static members. Members
    /// are found by name on the wrapper's type. A static object refuses instance members and every
    /// operation on a value, and an exception thrown by a called member comes through as itself.
    /// </summary>
    public sealed class ClrObject : IClrObject
    {
        private const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// The event callbacks registered through any wrapper, so that another wrapper of the same
        /// object can find one again to remove it.
        /// </summary>
        private static readonly List<ClrCallBack> EventCallBacks = new List<ClrCallBack>();

        private readonly Type _type;

        /// <summary>
        /// instance is a handle to the object. The zero handle makes a static object of type.
        /// </summary>
        internal ClrObject(Type type, IntPtr instance)
            : this(type, ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(instance)))
        {
        }

        /// <summary>
        /// type is the type whose members are used. Cast passes a base type or interface of the
        /// value here.
        /// </summary>
        internal ClrObject(Type type, object value)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type), ErrorMessages.TypeNullMessage);
            }
            _type = type;
            Value = value;
        }

        internal object Value { get; }

        public bool IsStatic => Value == null;

        public bool IsGeneric => _type.IsGenericType;

        public bool IsArray => Value is System.Array || Value is VellaTro.dotNet.Array || Value is ObjectArray;

        public TypeCode TypeCode => Type.GetTypeCode(_type);

        public bool IsEnum() => _type.IsEnum;

        /// <summary>
        /// A handle to the wrapper of value.
        /// </summary>
        public static IntPtr CreateInstance(object value) => ObjectHandles.CreateHandle(value.ToClrObject());

        Type IClrObject.GetType() => _type;

        public override string ToString() => IsStatic ? _type.ToString() : Value.ToString();

        /// <summary>
        /// Wrappers are equal when their values are; static objects when their types are.
        /// </summary>
        public override bool Equals(object obj)
        {
            ClrObject other = obj as ClrObject;
            if (other == null)
            {
                return false;
            }
            if (IsStatic)
            {
                return other.IsStatic && _type == other._type;
            }
            return Equals(Value, other.Value);
        }

        public override int GetHashCode() => (Value ?? _type).GetHashCode();

        public bool AsBoolean() => Convert.ToBoolean(Target);

        public byte AsByte() => Convert.ToByte(Target);

        public sbyte AsSByte() => Convert.ToSByte(Target);

        public short AsInt16() => Convert.ToInt16(Target);

        public ushort AsUInt16() => Convert.ToUInt16(Target);

        public int AsInt32() => Convert.ToInt32(Target);

        public uint AsUInt32() => Convert.ToUInt32(Target);

        public long AsInt64() => Convert.ToInt64(Target);

        public ulong AsUInt64() => Convert.ToUInt64(Target);

        public float AsSingle() => Convert.ToSingle(Target);

        public double AsDouble() => Convert.ToDouble(Target);

        public decimal AsDecimal() => Convert.ToDecimal(Target);

        public DateTime AsDateTime() => Convert.ToDateTime(Target);

        /// <summary>
        /// The same value seen as type, which must be its type, a base type or an interface of it.
        /// </summary>
        public ClrObject Cast(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type), ErrorMessages.TypeNullMessage);
            }
            if (!type.IsAssignableFrom(_type))
            {
                throw new InvalidCastException(string.Format(ErrorMessages.InheritanceMismatchFormat, _type.FullName, type.FullName));
            }
            return new ClrObject(type, Value);
        }

        public int GetArrayLength() => GetArray().Length;

        public object GetArrayElement(int index) => GetArray().GetValue(index);

        public void SetArrayElement(int index, object value) => GetArray().SetValue(ClrTypeConverter.UnwrapObject(value), index);

        public object GetFieldValue(string name)
        {
            FieldInfo field = GetField(name);
            return field.GetValue(GetTarget(field.IsStatic));
        }

        public T GetFieldValue<T>(string name) => ClrTypeConverter.Cast<T>(GetFieldValue(name));

        public void SetFieldValue(string name, object value)
        {
            FieldInfo field = GetField(name);
            field.SetValue(GetTarget(field.IsStatic), ClrTypeConverter.UnwrapObject(value));
        }

        public void SetFieldValue<T>(string name, T value) => SetFieldValue(name, (object)value);

        public object GetPropertyValue(string name) => GetPropertyIndexValue(name, null, null);

        public T GetPropertyValue<T>(string name) => ClrTypeConverter.Cast<T>(GetPropertyValue(name));

        public void SetPropertyValue(string name, object value) => SetPropertyIndexValue(name, null, value, null);

        public object GetPropertyIndexValue(string name, object index) => GetPropertyIndexValue(name, null, index);

        public T GetPropertyIndexValue<T>(string name, object index) => ClrTypeConverter.Cast<T>(GetPropertyIndexValue(name, index));

        /// <summary>
        /// index is one index value or an object[] of them. Without indexTypeNames the index
        /// parameters are matched against the types of the index values.
        /// </summary>
        public object GetPropertyIndexValue(string name, string indexTypeNames, object index)
        {
            object[] indexes = ToArguments(index);
            PropertyInfo property = GetProperty(name, indexTypeNames, indexes);
            return property.GetValue(GetTarget(property.GetAccessors()[0].IsStatic), BindingFlags.DoNotWrapExceptions, null, indexes, null);
        }

        public void SetPropertyIndexValue(string name, object value, object index) => SetPropertyIndexValue(name, null, value, index);

        public void SetPropertyIndexValue(string name, string indexTypeNames, object value, object index)
        {
            object[] indexes = ToArguments(index);
            PropertyInfo property = GetProperty(name, indexTypeNames, indexes);
            property.SetValue(GetTarget(property.GetAccessors()[0].IsStatic), ClrTypeConverter.UnwrapObject(value), BindingFlags.DoNotWrapExceptions, null, indexes, null);
        }

        /// <summary>
        /// parameterTypeNames ("System.Int32;System.String") picks the overload. Without them the
        /// overload that fits the arguments is called. arguments is one argument or an object[] of
        /// them.
        /// </summary>
        public object InvokeMethod(string name, string parameterTypeNames, object arguments)
        {
            return InvokeGenericMethodAsObject(name, null, ClrReflectionManager.GetTypesFromNames(parameterTypeNames), arguments);
        }

        public object InvokeMethod_(string name, string parameterTypeNames, object arguments) => InvokeMethod(name, parameterTypeNames, arguments);

        public T InvokeMethod<T>(string name, string parameterTypeNames, object arguments) => ClrTypeConverter.Cast<T>(InvokeMethod(name, parameterTypeNames, arguments));

        public object InvokeGenericMethod(string name, Type[] genericTypes, string parameterTypeNames, object arguments)
        {
            return InvokeGenericMethodAsObject(name, genericTypes, ClrReflectionManager.GetTypesFromNames(parameterTypeNames), arguments);
        }

        public T InvokeGenericMethod<T>(string name, Type[] genericTypes, Type[] parameterTypes, object arguments)
        {
            return ClrTypeConverter.Cast<T>(InvokeGenericMethodAsObject(name, genericTypes, parameterTypes, arguments));
        }

        /// <summary>
        /// Calls the method with as many generic parameters as genericTypes, closed over them; null
        /// genericTypes call a non-generic method. Null parameterTypes pick the overload by the
        /// arguments.
        /// </summary>
        public object InvokeGenericMethodAsObject(string name, Type[] genericTypes, Type[] parameterTypes, object arguments)
        {
            object[] values = ToArguments(arguments);
            int genericCount = genericTypes?.Length ?? 0;
            MethodBase[] candidates = _type.GetMethods(MemberFlags)
                .Where(method => method.Name == name && method.GetParameters().Length == values.Length && method.GetGenericArguments().Length == genericCount)
                .Select(method => genericCount == 0 ? method : method.MakeGenericMethod(genericTypes))
                .ToArray<MethodBase>();
            MethodBase selected = null;
            if (candidates.Length > 0)
            {
                selected = parameterTypes == null
                    ? Type.DefaultBinder.BindToMethod(MemberFlags, candidates, ref values, null, null, null, out _)
                    : Type.DefaultBinder.SelectMethod(MemberFlags, candidates, parameterTypes, null);
            }
            if (selected == null)
            {
                throw new MissingMethodException(string.Format(ErrorMessages.CannotFindFormat, "Method", name));
            }
            return selected.Invoke(GetTarget(selected.IsStatic), BindingFlags.DoNotWrapExceptions, null, values, null);
        }

        /// <summary>
        /// Attaches the native function callBackFunction to the event. The native function gets a
        /// handle to this wrapper and one to the ClrEventArgs of each raise.
        /// </summary>
        public void RegisterEventCallBack(string eventName, IntPtr callBackFunction)
        {
            EventInfo eventInfo = GetEvent(eventName);
            ClrEventProxy proxy = new ClrEventProxy(new ClrCallBack(this, eventInfo, callBackFunction));
            Delegate eventHook = proxy.CreateDelegate();
            eventInfo.AddEventHandler(GetTarget(eventInfo.AddMethod.IsStatic), eventHook);
            proxy.CallBackObject.SetEventHook(eventHook);
            lock (EventCallBacks)
            {
                EventCallBacks.Add(proxy.CallBackObject);
            }
        }

        /// <summary>
        /// Detaches the registration of callBackFunction on this object's event, which may have
        /// been made through another wrapper. Nothing registered means nothing to do.
        /// </summary>
        public void UnRegisterEventCallBack(string eventName, IntPtr callBackFunction)
        {
            EventInfo eventInfo = GetEvent(eventName);
            lock (EventCallBacks)
            {
                ClrCallBack callBack = EventCallBacks.Find(registered => ReferenceEquals(registered.Target.Value, Value)
                    && registered.CallBackFunction == callBackFunction
                    && registered.EventInfo.HasSameMetadataDefinitionAs(eventInfo));
                if (callBack != null)
                {
                    eventInfo.RemoveEventHandler(GetTarget(eventInfo.RemoveMethod.IsStatic), callBack.GetEventHook());
                    EventCallBacks.Remove(callBack);
                }
            }
        }

        /// <summary>
        /// A delegate of callBackType that calls the native function callBackFunction. Its
        /// ClrEventArgs carry methodName as the event name.
        /// </summary>
        public Delegate RegisterMethodCallBack(Type callBackType, IntPtr callBackFunction, string methodName)
        {
            if (callBackType == null)
            {
                throw new ArgumentNullException(nameof(callBackType), ErrorMessages.TypeNullMessage);
            }
            return new ClrEventProxy(new ClrCallBack(this, callBackType, callBackFunction, methodName)).CreateDelegate();
        }

        private object Target
        {
            get
            {
                if (IsStatic)
                {
                    throw new InvalidOperationException(ErrorMessages.StaticTypeOperationMessage);
                }
                return Value;
            }
        }

        private object GetTarget(bool isStaticMember) => isStaticMember ? null : Target;

        private VellaTro.dotNet.Array GetArray()
        {
            object value = Target;
            ObjectArray objects = value as ObjectArray;
            if (objects != null)
            {
                value = objects.Unwrap();
            }
            VellaTro.dotNet.Array array = value as VellaTro.dotNet.Array ?? (VellaTro.dotNet.Array)(value as System.Array);
            if (array == null)
            {
                throw new ArgumentException(ErrorMessages.NotArrayMessage);
            }
            return array;
        }

        private FieldInfo GetField(string name)
        {
            return _type.GetField(name, MemberFlags) ?? throw new MissingFieldException(string.Format(ErrorMessages.CannotFindFormat, "Field", name));
        }

        private EventInfo GetEvent(string name)
        {
            return _type.GetEvent(name, MemberFlags) ?? throw new MissingMemberException(string.Format(ErrorMessages.CannotFindFormat, "Event", name));
        }

        private PropertyInfo GetProperty(string name, string indexTypeNames, object[] indexes)
        {
            Type[] indexTypes = ClrReflectionManager.GetTypesFromNames(indexTypeNames) ?? indexes.Select(index => index?.GetType() ?? typeof(object)).ToArray();
            return _type.GetProperty(name, MemberFlags, null, null, indexTypes, null) ?? throw new MissingMemberException(string.Format(ErrorMessages.CannotFindFormat, "Property", name));
        }

        /// <summary>
        /// One argument, an object[] or an ObjectArray of them, each unwrapped. Null gives none.
        /// </summary>
        private static object[] ToArguments(object arguments)
        {
            object[] values = ClrTypeConverter.UnwrapObjectAsArray(arguments) as object[];
            if (values == null)
            {
                values = arguments == null ? new object[0] : new object[] { arguments };
            }
            return values.Select(ClrTypeConverter.UnwrapObject).ToArray();
        }
    }
}
