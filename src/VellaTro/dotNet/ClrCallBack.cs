/*
 * Connects .NET events to native callback function pointers. ClrCallBack holds an event source,
 * the event's delegate type and a native callback, which it turns into a ClrEventHander or
 * ClrEventHanderR delegate. ClrEventProxy reads that callback and picks one of its OnEvent or
 * OnEventR hook methods whose parameter count fits the event's Invoke signature. CreateDelegate
 * then binds that hook as a delegate of the event type. When the event fires, the hook packs its
 * arguments into a ClrEventArgs and passes it, with the source object, to the native callback as
 * COM pointers. For events that return a value, the pointer the callback writes back is converted
 * to the managed return type and released.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using VellaTro.dotNet.Core;

namespace VellaTro.dotNet
{
    /// <summary>
    /// Pairs an event source with the native callback that handles one of its events, plus an
    /// optional hook delegate kept by SetEventHook. The first two constructors convert the function
    /// pointer through InitCallBack. The third takes a ready-made delegate and leaves
    /// CallBackFunction at IntPtr.Zero.
    /// </summary>
    internal sealed class ClrCallBack
    {
        /// <summary>
        /// The delegate that ClrEventProxy invokes: a ClrEventHander when the event returns void, a
        /// ClrEventHanderR otherwise, or null when the pointer unwraps to zero.
        /// </summary>
        private Delegate _funcPtrdelegate;
        /// <summary>
        /// Only SetEventHook and GetEventHook touch it; nothing in this class invokes it.
        /// </summary>
        private Delegate _eventHook;
        /// <summary>
        /// ClrCallBack constructor
        /// </summary>
        /// <param name="target">Event source object</param>
        /// <param name="eventInfo">Source object event info</param>
        /// <param name="callBackFunction">A valid callback function handle which is required to handle the event</param>
        /// <remarks>callBackFunction is an auto-generated native code delegate
        /// of type "function(args: Variant; e: EventArgs) of Variant;" (or "procedure(args: Variant; e: EventArgs);")
        /// in a Delphi class declare block</remarks>
        public ClrCallBack(ClrObject target, EventInfo eventInfo, IntPtr callBackFunction)
        {
            // eventInfo is dereferenced a few lines below, so passing null makes this constructor
            // throw NullReferenceException.
            Target = target;
            EventInfo = eventInfo;
            EventHandlerType = eventInfo.EventHandlerType;
            CallBackFunction = callBackFunction;
            EventName = eventInfo.Name;
            InitCallBack();
        }
        /// <summary>
        /// For callers that have only the delegate type and the event name. EventInfo stays null,
        /// and ClrEventArgs then takes the name from EventName instead.
        /// </summary>
        public ClrCallBack(ClrObject target, Type eventHandlerType, IntPtr callBackFunction, string eventName)
        {
            Target = target;
            CallBackFunction = callBackFunction;
            EventHandlerType = eventHandlerType;
            EventName = eventName;
            InitCallBack();
        }

        /// <summary>
        /// Skips InitCallBack, so the supplied delegate is used as given. ClrEventProxy later
        /// rejects it unless it is a ClrEventHander for a void event or a ClrEventHanderR for an
        /// event that returns a value.
        /// </summary>
        public ClrCallBack(ClrObject target, EventInfo eventInfo, Delegate callBackDelegate)
        {
            Target = target;
            EventInfo = eventInfo;
            EventHandlerType = eventInfo.EventHandlerType;
            CallBackFunction = IntPtr.Zero;
            EventName = eventInfo.Name;
            _funcPtrdelegate = callBackDelegate;
        }

        /// <summary>
        /// Source object
        /// </summary>
        public ClrObject Target { get; set; }
        /// <summary>
        /// Event info
        /// </summary>
        public EventInfo EventInfo { get; set; }
        /// <summary>
        /// Callback function handle requested to handle the source object event
        /// </summary>
        public IntPtr CallBackFunction { get; set; }
        /// <summary>
        /// Event delegate type
        /// </summary>
        public Type EventHandlerType { get; }

        public String EventName { get; }

        /// <summary>
        /// Returns whatever InitCallBack or the third constructor stored; ClrEventProxy casts it to
        /// the handler kind it needs.
        /// </summary>
        public Delegate GetCallBackDelegate()
        {
            return _funcPtrdelegate;
        }

        /// <summary>
        /// Runs from the first two constructors after all properties are set, because it reads both
        /// CallBackFunction and EventHandlerType.
        /// </summary>
        private void InitCallBack()
        {
            // try to convert the unmanaged function pointer to a Delegate instance for internal use
            // clear current callback delegate
            _funcPtrdelegate = null;

            // CallBackFunction is passed through ClrTypeConverter.UnwrapObject first, and the
            // result is unboxed to IntPtr.
            var targetpointer = (IntPtr)ClrTypeConverter.UnwrapObject(CallBackFunction);
            // A zero pointer leaves the delegate null, which later makes ClrEventProxy refuse this
            // callback with its "Invalid function pointer" exception.
            if (targetpointer == IntPtr.Zero)
            {
                return;
            }

            // Only the event's return type decides here. A void delegate such as EventHandler gets
            // a ClrEventHander; a delegate type shaped like Func<int> gets a ClrEventHanderR,
            // which reports its result through an out pointer.
            if (EventHandlerType.GetMethod("Invoke").ReturnType == typeof(void))
            {
                _funcPtrdelegate = Marshal.GetDelegateForFunctionPointer<ClrEventHander>(targetpointer);
            }
            else
            {
                _funcPtrdelegate = Marshal.GetDelegateForFunctionPointer<ClrEventHanderR>(targetpointer);
            }
        }

        /// <summary>
        /// Replaces any earlier hook; passing null clears it.
        /// </summary>
        public void SetEventHook(Delegate eventHook)
        {
            _eventHook = eventHook;
        }

        public Delegate GetEventHook()
        { 
            return _eventHook;
        }
    }


    /// <summary>
    /// The payload handed to the native callback as a COM pointer on each event. It carries the
    /// original EventArgs when the event has the (sender, e) shape, and the raw event arguments in
    /// EventParams.
    /// </summary>
    public class ClrEventArgs
    {
        public ClrEventArgs(EventInfo eventInfo, EventArgs e, params object[] parameters)
        {
            EventArgs = e;
            // A null array, as passed by the zero-parameter hooks, becomes an empty ObjectArray
            // instead of going through the conversion below.
            if (parameters == null)
            {
                EventParams = new ObjectArray(0);
            }
            else
            {
                // Relies on an explicit conversion from object[] that ObjectArray provides.
                EventParams = (ObjectArray)parameters;
            }
            EventInfo = eventInfo;
            // eventInfo may be null for callbacks built from a type and a name, which gives a null
            // EventName here; the internal constructor then overwrites it.
            EventName = eventInfo?.Name;
        }

        /// <summary>
        /// Runs the public constructor first, then copies the callback's pointer, delegate type and
        /// name, so EventName is filled even when callBack.EventInfo is null.
        /// </summary>
        internal ClrEventArgs(ClrCallBack callBack, EventArgs e, params object[] parameters)
            : this(callBack.EventInfo, e, parameters)

        {
            CallBackFunction = callBack.CallBackFunction;
            EventHandlerType = callBack.EventHandlerType;
            EventName = callBack.EventName;
        }

        public EventInfo EventInfo { get; set; }

        public EventArgs EventArgs { get; set; }

        public ObjectArray EventParams { get; set; }
        /// <summary>
        /// Callback function handle requested to handle the source object event
        /// </summary>
        public IntPtr CallBackFunction { get; }
        /// <summary>
        /// Event delegate type
        /// </summary>
        public Type EventHandlerType { get; }

        public string EventName { get; }
    }

    /// <summary>
    /// Wraps one ClrCallBack and produces, through HookMethod and CreateDelegate, a delegate of the
    /// event's type that forwards to the native callback. The constructor either throws or leaves
    /// the proxy with a hook method and a handler that matches whether the event returns a value.
    /// </summary>
    [Serializable]
    internal class ClrEventProxy
    {
        /// <summary>
        /// Only one of these two is assigned, according to whether the event delegate returns void
        /// (_handler) or a value (_handlerR).
        /// </summary>
        private ClrEventHander _handler;
        private ClrEventHanderR _handlerR;
        private readonly ClrCallBack _callBack;
        private MethodInfo _hookMethod;
        /// <summary>
        /// True when any Invoke parameter is a value type. Delegate binding cannot box such
        /// arguments into the hooks' object parameters, so CreateDelegate then builds a converting
        /// wrapper instead.
        /// </summary>
        private bool _hasValueTypeParam;
        /// <summary>
        /// Fills both lookup tables once, before the class is first used, so every proxy shares
        /// them.
        /// </summary>
        static ClrEventProxy()
        {
            InitializeEventMethodInfos();
        }

        /// <summary>
        /// Indexed by parameter count 0 to 10, with slot 11 holding the (object sender, EventArgs
        /// e) form. The R table holds open generic methods, which InitEventProxy closes over the
        /// return type.
        /// </summary>
        public static MethodInfo[] OnEventMethodInfos;
        public static MethodInfo[] OnEventMethodInfosR;

        private static void InitializeEventMethodInfos()
        {
            OnEventMethodInfos = new MethodInfo[12];
            OnEventMethodInfosR = new MethodInfo[12];
            for (int i = 0; i <= 11; i++)
            {
                string ii;
                // Index 11 maps to the bare names OnEvent and OnEventR. For example, i = 3 yields
                // "OnEvent3" and "OnEventR3".
                if (i == 11)
                    ii = string.Empty;
                else
                    ii = i.ToString();
                OnEventMethodInfos[i] = typeof(ClrEventProxy).GetMethod("OnEvent" + ii);
                OnEventMethodInfosR[i] = typeof(ClrEventProxy).GetMethod("OnEventR" + ii);
            }
        }

        /// <summary>
        /// Validation runs here, so a bad delegate type or callback fails when the proxy is created
        /// rather than when the event first fires.
        /// </summary>
        public ClrEventProxy(ClrCallBack callback)
        {
            _callBack = callback;
            InitEventProxy();
        }

        public ClrCallBack CallBackObject
        {
            get { return _callBack; }
        }

        /// <summary>
        /// The method CreateDelegate binds. For events that return a value, it is already closed
        /// over that return type.
        /// </summary>
        public MethodInfo HookMethod
        {
            get
            {
                return _hookMethod;
            }
        }

        /// <summary>
        /// Zero means not yet computed; CallbackTargetPointer fills it on first use.
        /// </summary>
        private IntPtr _callbackTargetPointer;

        /// <summary>
        /// Converts the event source to a COM pointer on the first event and reuses it afterwards.
        /// If ToComPtr returns zero, the next event tries again.
        /// </summary>
        private IntPtr CallbackTargetPointer
        {
            get
            {
                if (_callbackTargetPointer == IntPtr.Zero)
                {
                    _callbackTargetPointer = _callBack.Target.ToComPtr();
                }
                return _callbackTargetPointer;
            }
        }

        private void InitEventProxy()
        {
            Type delType = _callBack.EventHandlerType;
            if (!delType.IsDelegate())
            {
                throw new Exception("The callback type is not a delegate type.");
            }
            // The signature of Invoke defines the event's parameters and return type, which are
            // matched against the hook methods.
            var invokeMethod = delType.GetMethod("Invoke");
            var paraminfos = invokeMethod.GetParameters();
            // The numbered hooks take at most ten parameters, and slot 11 holds the (sender, e)
            // form, so larger signatures are rejected up front.
            if (paraminfos.Length > 10)
            {
                throw new Exception("Function pointer with more than 10 parameters is not allowed.");
            }
            this._hasValueTypeParam = false;
            // One value-type parameter is enough to set the flag for the whole signature.
            foreach (var para in paraminfos)
            {
                if (para.ParameterType.IsValueType)
                {
                    this._hasValueTypeParam = true;
                }
            }
            if (invokeMethod.ReturnType == typeof(void))
            {
                // Both type checks must hold to use slot 11. EventHandler matches, but
                // Action<object, int> goes to OnEvent2 because int fails IsEventArgs.
                if (paraminfos.Length == 2 && paraminfos[0].ParameterType == typeof(object) && paraminfos[1].ParameterType.IsEventArgs())
                {
                    this._hookMethod = OnEventMethodInfos[11];
                }
                else
                {
                    // For example, a void delegate with three parameters of any types is bound to
                    // OnEvent3(object, object, object).
                    this._hookMethod = OnEventMethodInfos[paraminfos.Length];
                }
                _handler = _callBack.GetCallBackDelegate() as ClrEventHander;
            }
            else
            {
                if (paraminfos.Length == 2 && paraminfos[0].ParameterType == typeof(object) && paraminfos[1].ParameterType.IsEventArgs())
                {
                    this._hookMethod = OnEventMethodInfosR[11];
                }
                else
                {
                    this._hookMethod = OnEventMethodInfosR[paraminfos.Length];
                }
                // Closes the generic hook over the delegate's return type so the two return types
                // match exactly. Func<string, int> becomes OnEventR1<int>.
                this._hookMethod = this._hookMethod.MakeGenericMethod(new Type[] { invokeMethod.ReturnType });
                _handlerR = _callBack.GetCallBackDelegate() as ClrEventHanderR;
            }
            // Only the field matching the return kind was assigned above, so this throws when the
            // callback delegate is missing or of the other kind.
            if (_handler == null && _handlerR == null)
            {
                throw new Exception("Invalid function pointer.\nRequired:\tprocedure(sender: OleVariant; e: _CorEventArgs) of Object;\n\nHint: Use RegisterEventCallBackDirect/UnRegisterEventCallBackDirect routine to add/remove functions directly on the object without creating proxy eventhandlers for the callbacks.");
            }
        }

        /// <summary>
        /// Builds and compiles a lambda of delegateType that calls method on instance, inserting a
        /// Convert wherever a parameter or return type differs. For delegate void D(int x) and
        /// OnEvent1(object p1), it yields (int x) =&gt; instance.OnEvent1((object)x), boxing the
        /// int, which Delegate.CreateDelegate cannot do.
        /// </summary>
        internal static Delegate CreateCompatibleDelegate(Type delegateType, object instance, MethodInfo method)
        {
            if (!delegateType.IsDelegate())
            {
                throw new Exception("The supplied type is not a delegate type.");
            }
            var delegateMethod = delegateType.GetMethod("Invoke");
            var delegateMethodParameters =
                   delegateMethod.GetParameters().Select(delegateParam => delegateParam.ParameterType);

            var methodParameters =
                method.GetParameters().Select(methodParam => methodParam.ParameterType);

            // Zip pairs parameters by position and stops at the shorter list. The hook chosen by
            // InitEventProxy has as many parameters as the delegate, so every parameter is paired.
            var parameters = methodParameters.Zip(delegateMethodParameters,
                                                (methodType, delegateType) =>
                                                {
                                                    var evp = System.Linq.Expressions.Expression.Parameter(delegateType);
                                                    return new
                                                    {
                                                        DelegateArgument =
                                                            evp,
                                                        ConvertedArgument =
                                                            methodType ==
                                                            delegateType
                                                                ? (System.Linq.Expressions.Expression)evp
                                                                : System.Linq.Expressions.Expression.Convert(
                                                                    evp, methodType)
                                                    };
                                                }).ToArray();

            // A null instance produces a call with no target, which Expression.Call accepts only
            // for a static method.
            var methodCall = System.Linq.Expressions.Expression.Call(instance == null ? null : System.Linq.Expressions.Expression.Constant(instance),
                                                                     method, parameters.Select(param => param.ConvertedArgument));

            // The OnEventR hooks are already closed over the delegate's return type, and void
            // matches void, so this Convert is not needed for the hooks in this class.
            System.Linq.Expressions.Expression body = delegateMethod.ReturnType == method.ReturnType ?
                                       methodCall :
                                       System.Linq.Expressions.Expression.Convert(methodCall, delegateMethod.ReturnType);
            return System.Linq.Expressions.Expression.Lambda(delegateType, body, parameters.Select(p => p.DelegateArgument)).Compile();
        }

        /// <summary>
        /// The fast path binds the hook directly. If that binding throws for a delegate without
        /// value-type parameters, the compiled wrapper is tried, and if the wrapper also fails, the
        /// first exception is thrown again. With value-type parameters the wrapper is the only
        /// route, and its exception propagates unchanged.
        /// </summary>
        public Delegate CreateDelegate()
        {
            try
            {
                if (!this._hasValueTypeParam)
                {
                    return Delegate.CreateDelegate(_callBack.EventHandlerType, this, this._hookMethod);
                }
                return CreateCompatibleDelegate(_callBack.EventHandlerType, this, this._hookMethod);
            }
            catch (Exception e)
            {
                if (!this._hasValueTypeParam)
                {
                    try
                    {
                        return CreateCompatibleDelegate(_callBack.EventHandlerType, this, this._hookMethod);
                    }
                    catch { throw e; }
                }
                else
                { 
                    throw; 
                }
            }
        }

        #region Event routines with no return value

        /// <summary>
        /// Hook for (sender, e) events. e becomes ClrEventArgs.EventArgs, and sender and e are also
        /// placed in EventParams. The native handler receives the source object and the arguments
        /// as COM pointers. The arguments pointer is released in finally, so it is freed even if
        /// the handler throws.
        /// </summary>
        public void OnEvent(object sender, EventArgs e)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, e, sender, e).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent0()
        {
            if (_handler != null)
            {
                // The literal null binds to the params array itself, so ClrEventArgs sees a null
                // array and stores an empty EventParams.
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, null).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent1(object p1)
        {
            if (_handler != null)
            {
                // p1 is typed object, so even a null p1 is wrapped in a one-element array, unlike
                // the empty list in OnEvent0.
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent2(object p1, object p2)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent3(object p1, object p2, object p3)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent4(object p1, object p2, object p3, object p4)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent5(object p1, object p2, object p3, object p4, object p5)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent6(object p1, object p2, object p3, object p4, object p5, object p6)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent7(object p1, object p2, object p3, object p4, object p5, object p6, object p7)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent8(object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7, p8).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        public void OnEvent9(object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7, p8, p9).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }

        /// <summary>
        /// Highest count a hook accepts; InitEventProxy rejects delegates with more than ten
        /// parameters.
        /// </summary>
        public void OnEvent10(object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10)
        {
            if (_handler != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10).ToComPtr();
                try
                {
                    _handler(CallbackTargetPointer, eventArgsPtr);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
        }
        #endregion

        #region Event routines with return value
        /// <summary>
        /// Turns the pointer written by the native handler into T, then releases it in finally, so
        /// it is freed even when the cast throws. A zero pointer means no result and yields
        /// default(T): 0 for int, null for string.
        /// </summary>
        T DoCastReturnValueAndFree<T>(IntPtr returnValue)
        {
            if (returnValue == IntPtr.Zero)
            {
                return default(T);
            }
            T rtvalue;
            try
            {

                rtvalue = ClrTypeConverter.Cast<T>(returnValue.ToManagedObject());
            }
            finally
            {
                returnValue.ComPtrRelease();
            }
            return rtvalue;
        }
        /// <summary>
        /// Packs the arguments as OnEvent does, but the native handler also writes a result pointer
        /// through its out parameter. That pointer is converted to T and freed before the arguments
        /// pointer is released.
        /// </summary>
        public T OnEventR<T>(object sender, EventArgs e)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, e, sender, e).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                // Without a value-returning handler, no native call happens and callers get
                // default(T).
                return default(T);
            }
            return retValue;
        }

        public T OnEventR0<T>()
        {
            T retValue;
            if (_handlerR != null)
            {
                // A Func<int> event lands here as OnEventR0<int>; as in OnEvent0, the null params
                // array becomes an empty EventParams.
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, null).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        /// <summary>
        /// A delegate such as Func&lt;string, bool&gt; binds here as OnEventR1&lt;bool&gt;, and p1
        /// is the one element of EventParams.
        /// </summary>
        public T OnEventR1<T>(object p1)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR2<T>(object p1, object p2)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR3<T>(object p1, object p2, object p3)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR4<T>(object p1, object p2, object p3, object p4)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR5<T>(object p1, object p2, object p3, object p4, object p5)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR6<T>(object p1, object p2, object p3, object p4, object p5, object p6)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR7<T>(object p1, object p2, object p3, object p4, object p5, object p6, object p7)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR8<T>(object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7, p8).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        public T OnEventR9<T>(object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7, p8, p9).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }

        /// <summary>
        /// Upper bound of the value-returning hooks, matching the ten-parameter limit enforced in
        /// InitEventProxy.
        /// </summary>
        public T OnEventR10<T>(object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10)
        {
            T retValue;
            if (_handlerR != null)
            {
                IntPtr eventArgsPtr = new ClrEventArgs(_callBack, null, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10).ToComPtr();
                try
                {
                    IntPtr returnValue;
                    _handlerR(CallbackTargetPointer, eventArgsPtr, out returnValue);
                    retValue = DoCastReturnValueAndFree<T>(returnValue);
                }
                finally
                {
                    eventArgsPtr.ComPtrRelease();
                }
            }
            else
            {
                return default(T);
            }
            return retValue;
        }
        #endregion
    }
}
