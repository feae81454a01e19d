/*
 * Gives the host one shared ClrHost for resolving types by name or from values, creating instances
 * through ClrActivatorManager, making enum values and static-type objects, and reading the last
 * CLR exception. Name lookups always go through ClrReflectionManager with errors off, and each
 * caller decides whether a null result becomes an exception. The last exception lives in one
 * static field. The first-chance handler overwrites it for every exception thrown in the current
 * domain, caught or not, and SetLastClrException and ClearLastClrException also write it.
 */
using System;
using System.Runtime.ExceptionServices;

namespace VellaTro.dotNet.Core
{
    /// <summary>
    /// Provides methods for creating and interacting with CLR objects and types from the host environment.
    /// </summary>
    /// <remarks>ClrHost resolves CLR types, creates instances, static objects and enum values, and keeps the
    /// last first-chance exception raised in the runtime so that the host can retrieve or clear it.</remarks>
    public sealed class ClrHost
    {
        /// <summary>
        /// Shared by all instances and written from any thread, so it holds whichever exception was
        /// raised last, which need not come from the caller's own call.
        /// </summary>
        private static Exception _lastClrException;
        private static readonly ClrHost _instance = new ClrHost();

        /// <summary>
        /// Every instance shares one handler, which writes the static field.
        /// </summary>
        public ClrHost()
        {
            InitFirstChanceException();
        }

        public static ClrHost Instance => _instance;

        private void InitFirstChanceException()
        {
            // The handler is subscribed once, removed first so that another instance does not add
            // it again, and stays subscribed for the life of the process.
            AppDomain.CurrentDomain.FirstChanceException -= OnFirstChanceException;
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
        }

        /// <summary>
        /// Runs before any catch block, so even exceptions that are handled later replace the
        /// stored one.
        /// </summary>
        private static void OnFirstChanceException(object sender, FirstChanceExceptionEventArgs e) => _lastClrException = e.Exception;

        private ClrObject CreateInstance(Type type, params object[] arguments)
        {
            return ClrActivatorManager.CreateInstance(type, arguments);
        }

        private ClrObject CreateInstance(string typeName, params object[] arguments)
        {
            // Uses the non-throwing lookup and sends the not-found error through
            // ClrUtilityManager.AnalyseException before throwing it.
            Type type = GetType(typeName);
            if (type == null)
            {
                throw ClrUtilityManager.AnalyseException(new Exception(string.Format("Type cannot be found: {0}", typeName)));
            }
            return CreateInstance(type, arguments);
        }

        private ClrObject CreateInstance(string typeName, ObjectArray arguments)
        {
            Type type = GetType(typeName);
            if (type == null)
            {
                throw ClrUtilityManager.AnalyseException(new Exception(string.Format("Type cannot be found: {0}", typeName)));
            }
            // A null ObjectArray is passed on as a null argument array.
            return ClrActivatorManager.CreateInstance(type, (object[])arguments?.UnwrapArray());
        }

        public Type GetType(string typeName)
        {
            return ClrReflectionManager.GetType(typeName, false);
        }

        public Type GetType(string typeName, bool throwError)
        {
            // The lookup itself never throws for a missing name; throwError only decides whether
            // null becomes an Exception with the not-found message.
            Type type = ClrReflectionManager.GetType(typeName, false);
            if (throwError && type == null)
            {
                throw new Exception(string.Format("Type cannot be found: {0}", typeName));
            }
            return type;
        }

        public Type GetType(object value, bool unWrap)
        {
            if (value == null)
            {
                return null;
            }
            IClrObject clrObject = value as IClrObject;
            if (clrObject != null)
            {
                return clrObject.GetType();
            }
            // A value that is not an IClrObject gets its runtime type when unWrap is false, and
            // ClrReflectionManager.GetUnwrapType's result when it is true.
            if (unWrap)
            {
                return ClrReflectionManager.GetUnwrapType(value);
            }
            return value.GetType();
        }

        public Type[] GetTypes(string TypeNamesSepBySemiColon)
        {
            return ClrReflectionManager.GetTypesFromNames(TypeNamesSepBySemiColon);
        }

        public ClrObject GetEnumObject(Type enumType, int value)
        {
            // Enum.ToObject boxes the int as the enum type and throws if enumType is not an enum.
            // An undefined number such as 99 still yields a boxed enum value of 99.
            return Enum.ToObject(enumType, value).ToClrObject();
        }

        public ClrObject CreateStaticObject(Type StaticType)
        {
            return new ClrObject(StaticType, IntPtr.Zero);
        }

        public ClrObject ClrCreateInstance(string typename)
        {
            Type type = GetType(typename);
            if (type == null)
            {
                // Unlike the string-based overloads below, this not-found error is thrown without
                // passing through ClrUtilityManager.AnalyseException.
                throw new Exception(string.Format("Type cannot be found: {0}", typename));
            }
            return CreateInstance(type);
        }

        public ClrObject ClrCreateInstance(string typename, object arg0)
        {
            return CreateInstance(typename, new object[] { arg0 });
        }

        public ClrObject ClrCreateInstance(string typename, object arg0, object arg1)
        {
            return CreateInstance(typename, new object[2] { arg0, arg1 });
        }

        public ClrObject ClrCreateInstance(string typename, object arg0, object arg1, object arg2)
        {
            return CreateInstance(typename, new object[3] { arg0, arg1, arg2 });
        }

        public ClrObject ClrCreateInstance(string typename, object arg0, object arg1, object arg2, object arg3)
        {
            return CreateInstance(typename, new object[4] { arg0, arg1, arg2, arg3 });
        }

        public ClrObject ClrCreateInstance(string typename, ObjectArray arguments)
        {
            return CreateInstance(typename, arguments);
        }

        public ClrObject ClrCreateInstance(Type type, ObjectArray arguments)
        {
            // The ObjectArray is cast directly to object[] here, while the name-based overload
            // unwraps it with UnwrapArray.
            return CreateInstance(type, (object[])arguments);
        }

        public Exception GetLastClrError()
        {
            return _lastClrException;
        }

        public void ClearLastClrException()
        {
            // Lets the host reset the stored exception before a call, so a later read shows only
            // exceptions raised after it.
            _lastClrException = null;
        }

        internal static void SetLastClrException(Exception exception)
        {
            _lastClrException = exception;
        }
    }
}
