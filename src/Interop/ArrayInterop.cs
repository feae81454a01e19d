using VellaTro.dotNet.Caching;
using VellaTro.dotNet.Core;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Threading.Tasks;

namespace Interop {
#pragma warning disable

    /// <summary>
    /// Every entry point is called from native code. An exception that escaped an
    /// UnmanagedCallersOnly method would end the process, so each one catches, logs through the
    /// default session and returns a failure value. Handle results use IntPtr.Zero, status results
    /// use -1 (0 means success), and element getters use the default given to GetArrayData.
    /// </summary>
    internal static class ArrayInterop {
        #region Public Methods

        #region Array

        [UnmanagedCallersOnly]
        internal static IntPtr NewArrayOfTypeName(IntPtr ncElementTypeName, int length) {
            try {
                return ObjectHandles.CreateHandle(new VellaTro.dotNet.Array(NativeStrings.GetString(ncElementTypeName, "elementTypeName"), length));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewArrayOfType(IntPtr ncElementType, int length) {
            try {
                Type elementType = ObjectHandles.Resolve<Type>(ncElementType);

                // A handle that does not resolve to a Type is turned into an exception here, so it
                // is logged and gives IntPtr.Zero instead of reaching the constructor.
                if(elementType == null) {
                    throw new ArgumentNullException(nameof(elementType));
                }

                return ObjectHandles.CreateHandle(new VellaTro.dotNet.Array(elementType, length));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewObjectArray(int length) {
            try {
                return ObjectHandles.CreateHandle(new VellaTro.dotNet.ObjectArray(length));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewBoolArray(int length) {
            try {
                // The typed array is converted to the wrapper type before a handle is made. A
                // negative length makes the array creation throw, which is logged and gives
                // IntPtr.Zero. A length of zero gives an empty array.
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new bool[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewByteArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new byte[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewSByteArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new sbyte[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewInt32Array(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new int[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewInt16Array(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new short[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewInt64Array(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new long[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewSingleArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new float[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewStringArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new string[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewDoubleArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new double[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewDateTimeArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new DateTime[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewDecimalArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new decimal[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewTypeArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new Type[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewAssemblyArray(int length) {
            try {
                return ObjectHandles.CreateHandle((VellaTro.dotNet.Array)new Assembly[length]);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        #endregion

        #region Array Data

        [UnmanagedCallersOnly]
        internal static int GetArrayLength(IntPtr ncArray) {
            try {
                return GetArrayFromIntPtr(ncArray).Length;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetArrayElementType(IntPtr ncArray) {
            try {
                return ObjectHandles.CreateHandle(GetArrayFromIntPtr(ncArray).GetType().GetElementType());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetArrayValue(IntPtr ncArray, int index) {
            try {
                return ObjectHandles.CreateHandle(GetArrayFromIntPtr(ncArray).GetValue_(index));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte GetBoolElement(IntPtr ncArray, int index) {
            // A failed read returns false, so it cannot be told apart from a stored false.
            return BoolConverter.ToNativeBool(GetArrayData(ncArray, index, false));
        }

        [UnmanagedCallersOnly]
        internal static byte GetByteElement(IntPtr ncArray, int index) {
            // A failed read returns 0, the same as a stored zero byte.
            return GetArrayData(ncArray, index, (byte)0);
        }

        [UnmanagedCallersOnly]
        internal static sbyte GetSByteElement(IntPtr ncArray, int index) {
            return GetArrayData(ncArray, index, (sbyte)-1);
        }

        [UnmanagedCallersOnly]
        internal static int GetInt32Element(IntPtr ncArray, int index) {
            return GetArrayData(ncArray, index, -1);
        }

        [UnmanagedCallersOnly]
        internal static short GetInt16Element(IntPtr ncArray, int index) {
            return GetArrayData(ncArray, index, (short)-1);
        }

        [UnmanagedCallersOnly]
        internal static long GetInt64Element(IntPtr ncArray, int index) {
            return GetArrayData(ncArray, index, -1L);
        }

        [UnmanagedCallersOnly]
        internal static float GetSingleElement(IntPtr ncArray, int index) {
            return GetArrayData(ncArray, index, -1f);
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetStringElement(IntPtr ncArray, int index) {
            return ClrString.CreateInstance(GetArrayData(ncArray, index, default(string)));
        }

        [UnmanagedCallersOnly]
        internal static double GetDoubleElement(IntPtr ncArray, int index) {
            return GetArrayData(ncArray, index, -1d);
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetDateTimeElement(IntPtr ncArray, int index) {
            try {
                // Unlike the primitive getters, DateTime and decimal elements come back as
                // handles, so a failure shows as IntPtr.Zero rather than a sentinel value.
                return ObjectHandles.CreateHandle((DateTime)ClrTypeConverter.WrapObject(GetArrayFromIntPtr(ncArray).GetValue(index), typeof(DateTime)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetDecimalElement(IntPtr ncArray, int index) {
            try {
                return ObjectHandles.CreateHandle((decimal)ClrTypeConverter.WrapObject(GetArrayFromIntPtr(ncArray).GetValue(index), typeof(decimal)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int SetObjectElement(IntPtr ncArray, int index, IntPtr ncData) {
            try {
                GetArrayFromIntPtr(ncArray).SetValue(ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(ncData)), index);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int SetBoolElement(IntPtr ncArray, int index, byte value) {
            return SetArrayData(ncArray, index, (object)BoolConverter.ToBool(value));
        }

        [UnmanagedCallersOnly]
        internal static int SetByteElement(IntPtr ncArray, int index, byte value) {
            return SetArrayData(ncArray, index, (object)value);
        }

        [UnmanagedCallersOnly]
        internal static int SetSByteElement(IntPtr ncArray, int index, sbyte value) {
            return SetArrayData(ncArray, index, (object)value);
        }

        [UnmanagedCallersOnly]
        internal static int SetInt32Element(IntPtr ncArray, int index, int value) {
            return SetArrayData(ncArray, index, (object)value);
        }

        [UnmanagedCallersOnly]
        internal static int SetInt16Element(IntPtr ncArray, int index, short value) {
            return SetArrayData(ncArray, index, (object)value);
        }

        [UnmanagedCallersOnly]
        internal static int SetInt64Element(IntPtr ncArray, int index, long value) {
            return SetArrayData(ncArray, index, (object)value);
        }

        [UnmanagedCallersOnly]
        internal static int SetSingleElement(IntPtr ncArray, int index, float value) {
            return SetArrayData(ncArray, index, (object)value);
        }

        [UnmanagedCallersOnly]
        internal static int SetWrappedElement(IntPtr ncArray, int index, IntPtr ncValue) {
            return SetArrayData(ncArray, index, ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(ncValue)));
        }

        [UnmanagedCallersOnly]
        internal static int SetDoubleElement(IntPtr ncArray, int index, double value) {
            return SetArrayData(ncArray, index, (object)value);
        }

        [UnmanagedCallersOnly]
        internal static int SetDateTimeElement(IntPtr ncArray, int index, IntPtr ncDateTime) {
            try {
                return SetArrayData(ncArray, index, ObjectHandles.Resolve<DateTime>(ncDateTime));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int SetDecimalElement(IntPtr ncArray, int index, IntPtr ncDecimal) {
            try {
                return SetArrayData(ncArray, index, ObjectHandles.Resolve<decimal>(ncDecimal));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr CreateObjectHandle(IntPtr ncArray) {
            try {
                return ClrObject.CreateInstance(GetArrayFromIntPtr(ncArray));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetArrayHandle(IntPtr ncArray) {
            try {
                // A zero input is passed straight back without logging. Any other input gets a new
                // handle to the resolved array, in its unwrapped form.
                return ncArray == IntPtr.Zero ? ncArray : ObjectHandles.CreateHandle(GetArrayFromIntPtr(ncArray));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Turns a handle into the array wrapper. A zero handle and a handle that resolves to null
        /// both throw ArgumentNullException; anything with no array form throws ArgumentException.
        /// Every caller catches these, so a bad handle becomes a failure value rather than an
        /// exception.
        /// </summary>
        private static VellaTro.dotNet.Array GetArrayFromIntPtr(IntPtr ncArray) {
            if(ncArray == IntPtr.Zero) {
                throw new ArgumentNullException("ncArray");
            }

            object resultArray = ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(ncArray));

            if(resultArray == null) {
                throw new ArgumentNullException("ncArray");
            }

            VellaTro.dotNet.Array array = resultArray as VellaTro.dotNet.Array;

            if(array == null) {
                array = (VellaTro.dotNet.Array)(resultArray as System.Array);
            }

            // This check runs last, so for an object array the unwrapped inner array replaces
            // whatever the two earlier steps found.
            VellaTro.dotNet.ObjectArray objectsArray = resultArray as VellaTro.dotNet.ObjectArray;

            if(objectsArray != null) {
                array = (VellaTro.dotNet.Array)(objectsArray.Unwrap() as System.Array);
            }

            if(array == null) {
                throw new ArgumentException($"Unable to cast object to type '{typeof(System.Array).FullName}'");
            }

            return array;
        }

        /// <summary>
        /// The value arrives already boxed as its exact primitive type. Fitting it to the element
        /// type is left to SetValue, and a mismatch or an out-of-range index throws, is logged, and
        /// returns -1.
        /// </summary>
        private static int SetArrayData(IntPtr ncArray, int index, object value) {
            try {
                GetArrayFromIntPtr(ncArray).SetValue(value, index);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        /// <summary>
        /// Returns defaultValue on any failure. For numeric element types that default is also a
        /// value an element can hold (-1 for Int32, 0 for Byte), so the return value alone cannot
        /// tell a stored -1 from a failed read; only the logged error shows it.
        /// </summary>
        private static T GetArrayData<T>(IntPtr ncArray, int index, T defaultValue) {
            try {
                return (T)ClrTypeConverter.WrapObject(GetArrayFromIntPtr(ncArray).GetValue(index), typeof(T));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return defaultValue;
        }

        #endregion
        #endregion
    }
    internal static class DateTimeInterop {
        #region Public Methods

        [UnmanagedCallersOnly]
        internal static IntPtr CreateDateTime(int year, int month, int day, int hour, int minute, int second, int millisecond) {
            try {
                // Components out of range, for example month 13 or day 31 in a 30-day month, throw
                // and give IntPtr.Zero. The result has Kind Unspecified.
                return ObjectHandles.CreateHandle(new DateTime(year, month, day, hour, minute, second, millisecond));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte TryParseDateTime(IntPtr ncDateTimeAsString, IntPtr ncDateTime) {
            try {
                Marshal.WriteIntPtr(ncDateTime, IntPtr.Zero);

                // Parsing uses the current culture, so the same string can parse differently, or
                // fail, depending on the host thread's culture.
                bool result = DateTime.TryParse(NativeStrings.GetString(ncDateTimeAsString, "dateTimeAsString"), out DateTime dateTime);
                Marshal.WriteIntPtr(ncDateTime, ObjectHandles.CreateHandle(dateTime));

                return BoolConverter.ToNativeBool(result);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr FormatDateTime(IntPtr ncDateTime, IntPtr ncDateTimeFormat) {
            try {
                string valueFormat = BoolConverter.ReadString(ncDateTimeFormat, false);
                DateTime dateTime = GetDateTime(ncDateTime);

                // A null or empty format gives the general date-time format. Apart from that, the
                // output also depends on the current culture.
                return ClrString.CreateInstance(dateTime.ToString(valueFormat));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// OA dates count days from 30 December 1899, with the time of day as the fraction. For
        /// example, 1 January 1900 at 00:00 is 2.0, and adding 12 hours adds 0.5.
        /// </summary>
        [UnmanagedCallersOnly]
        internal static double GetDateTimeOADate(IntPtr ncDateTime) {
            try {
                DateTime dateTime = GetDateTime(ncDateTime);
                return dateTime.ToOADate();
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            // -1 doubles as a real OA date, 29 December 1899, so a failure looks like that date to
            // the caller.
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr DateTimeFromOADate(double oaDate) {
            try {
                // Values outside the range FromOADate accepts throw and yield IntPtr.Zero. For
                // example, 0.5 gives 30 December 1899 at 12:00.
                return ObjectHandles.CreateHandle(DateTime.FromOADate(oaDate));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Ticks are 100-nanosecond units counted from 1 January 0001, so one second is 10,000,000
        /// ticks. Real tick counts are never negative, so the -1 returned on failure is
        /// unambiguous.
        /// </summary>
        [UnmanagedCallersOnly]
        internal static long GetDateTimeTicks(IntPtr ncDateTime) {
            try {
                DateTime dateTime = GetDateTime(ncDateTime);
                return dateTime.Ticks;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr DateTimeFromTicks(long ticks) {
            try {
                // Tick counts below zero or above DateTime.MaxValue.Ticks throw. The DateTime
                // built here has Kind Unspecified, so any Kind the value had before it became
                // ticks is lost.
                return ObjectHandles.CreateHandle(new DateTime(ticks));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr WrapDateTime(IntPtr ncDateTime) {
            try {
                return ObjectHandles.CreateHandle(GetDateTime(ncDateTime).ToClrObject());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr UnwrapDateTime(IntPtr ncDateTime) {
            try {
                return ObjectHandles.CreateHandle(ObjectHandles.Resolve<DateTime>(ncDateTime));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ParseDateTime(IntPtr ncDateTimeAsString) {
            try {
                return ObjectHandles.CreateHandle(DateTime.Parse(NativeStrings.GetString(ncDateTimeAsString, "dateTimeAsString")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ParseDateTimeExact(IntPtr ncDateTimeAsString, IntPtr ncDateTimeFormat) {
            try {
                string valueString = NativeStrings.GetString(ncDateTimeAsString, "dateTimeAsString");
                string valueFormat = BoolConverter.ReadString(ncDateTimeFormat, false);

                // A null provider means the current culture, so the string must match valueFormat
                // exactly under that culture's date and time symbols.
                return ObjectHandles.CreateHandle(DateTime.ParseExact(valueString, valueFormat, null));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int WriteDateTimeToSystemTime(IntPtr ncDateTime, IntPtr ncSystemTime) {
            try {
                // Passing true makes the marshaller release what the destination already holds
                // before writing. ncSystemTime must therefore point at memory that already
                // contains a valid ClrSystemTime and not at uninitialised memory.
                Marshal.StructureToPtr((ClrSystemTime)GetDateTime(ncDateTime), ncSystemTime, true);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ReadDateTimeFromSystemTime(IntPtr ncSystemTime) {
            try {
                return ObjectHandles.CreateHandle((DateTime)Marshal.PtrToStructure<ClrSystemTime>(ncSystemTime));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Only the zero handle is checked here. What a handle to a non-DateTime object gives is
        /// left to GetObject.
        /// </summary>
        private static DateTime GetDateTime(IntPtr ncDateTime) {
            if(ncDateTime == IntPtr.Zero) {
                throw new ArgumentNullException("ncDateTime");
            }

            return ObjectHandles.GetObject<DateTime>(ncDateTime);
        }

        #endregion
    }
    internal static class AssemblyInterop {
        #region Public Methods

        #region Assembly

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyLocation(IntPtr ncAssembly) {
            try {
                // Location is an empty string for an assembly loaded from a stream or bytes, and
                // that empty string is what the caller receives.
                return ClrString.CreateInstance(GetAssembly(ncAssembly).Location);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyFullName(IntPtr ncAssembly) {
            try {
                return ClrString.CreateInstance(GetAssembly(ncAssembly).FullName);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadAssemblyFrom(IntPtr ncAssemblyFile) {
            try {
                return ObjectHandles.CreateHandle(Assembly.LoadFrom(NativeStrings.GetString(ncAssemblyFile, "assemblyFile")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr UnsafeLoadAssemblyFrom(IntPtr ncAssemblyFile) {
            try {
                return ObjectHandles.CreateHandle(Assembly.UnsafeLoadFrom(NativeStrings.GetString(ncAssemblyFile, "assemblyFile")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadAssemblyByName(IntPtr ncAssemblyString) {
            try {
                return ObjectHandles.CreateHandle(Assembly.Load(NativeStrings.GetString(ncAssemblyString, "assemblyString")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadAssemblyFile(IntPtr ncAssemblyPath) {
            try {
                // LoadFile gives each distinct path its own isolated context. Types from an
                // assembly loaded here can differ from same-named types loaded into the default
                // context.
                return ObjectHandles.CreateHandle(Assembly.LoadFile(NativeStrings.GetString(ncAssemblyPath, "path")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyType(IntPtr ncAssembly, IntPtr ncTypeName, byte throwOnError, byte ignoreCase) {
            try {
                string typeName = NativeStrings.GetString(ncTypeName, "name");
                // When throwOnError is zero, a missing type yields a null Type, which is handed to
                // CreateHandle as is. When it is nonzero, the exception is logged and IntPtr.Zero
                // is returned.
                return ObjectHandles.CreateHandle(GetAssembly(ncAssembly).GetType(typeName, BoolConverter.ToBool(throwOnError), BoolConverter.ToBool(ignoreCase)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetClrType(IntPtr ncTypeName) {
            try {
                string typeName = NativeStrings.GetString(ncTypeName, "typeName");
                return ObjectHandles.CreateHandle(ClrHost.Instance.GetType(typeName));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyTypes(IntPtr ncAssembly) {
            try {
                // GetTypes throws if any single type in the assembly fails to load. In that case
                // the whole call gives IntPtr.Zero rather than a partial list.
                return ObjectHandles.CreateHandle(GetAssembly(ncAssembly).GetTypes());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetClrTypes(IntPtr ncTypeNames) {
            try {
                string typeName = NativeStrings.GetString(ncTypeNames, "typeNames");
                return ObjectHandles.CreateHandle(ClrHost.Instance.GetTypes(typeName));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr CreateAssemblyInstance(IntPtr ncAssembly) {
            try {
                return ClrObject.CreateInstance(GetAssembly(ncAssembly));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ReturnAssemblyHandle(IntPtr ncAssembly) {
            try {
                return ObjectHandles.CreateHandle(ObjectHandles.Resolve<Assembly>(ncAssembly));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// A zero handle throws ArgumentNullException, and a handle that does not resolve to an
        /// Assembly throws ArgumentException. Callers catch both and return IntPtr.Zero.
        /// </summary>
        private static Assembly GetAssembly(IntPtr ncAssembly) {
            if(ncAssembly == IntPtr.Zero) {
                throw new ArgumentNullException("ncAssembly");
            }

            Assembly assembly = ObjectHandles.GetObject<Assembly>(ncAssembly);

            if(assembly == null) {
                throw new ArgumentException($"Unable to cast object to type '{typeof(Assembly).FullName}'");
            }

            return assembly;
        }

        #endregion
        #endregion
    }
    internal static class LoadContextInterop {
        #region Public Methods

        #region Assemlby Load Context

        [UnmanagedCallersOnly]
        internal static IntPtr CreateLoadContext(IntPtr ncName, byte isCollectible) {
            try {
                // A nonzero isCollectible is what later allows UnloadContext on this context. A
                // context created as non-collectible can never be unloaded.
                return ObjectHandles.CreateHandle(new AssemblyLoadContext(NativeStrings.GetString(ncName, "name"), BoolConverter.ToBool(isCollectible)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetDefaultLoadContext() {
            try {
                // The handle for the default context is made on the first call and the same handle
                // is returned on every later call. The default context lives as long as the
                // process.
                if(_DefaultAssemblyLoadContext == IntPtr.Zero) {
                    _DefaultAssemblyLoadContext = ObjectHandles.CreateHandle(AssemblyLoadContext.Default);
                }
                return _DefaultAssemblyLoadContext;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr RefreshAllLoadContexts() {
            try {
                if(_AllAssemblyLoadContext != IntPtr.Zero) {
                    //free handle first then create new
                    WeakReferenceManager.Instance.FreeHandle(_AllAssemblyLoadContext);
                }
                // The array is a snapshot of the contexts alive at this moment. Contexts created
                // or unloaded afterwards only show up after the next refresh, and the field keeps
                // this handle so that call can free it.
                return _AllAssemblyLoadContext = ObjectHandles.CreateHandle(AssemblyLoadContext.All.ToArray());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte IsContextCollectible(IntPtr ncAssemblyLoadContext) {
            try {
                // Failure returns 0, which reads the same as "not collectible".
                return BoolConverter.ToNativeBool(ResolveLoadContext(ncAssemblyLoadContext).IsCollectible);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetContextAssemblies(IntPtr ncAssemblyLoadContext) {
            try {
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).Assemblies.ToArray());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetContextName(IntPtr ncAssemblyLoadContext) {
            try {
                return ClrString.CreateInstance(ResolveLoadContext(ncAssemblyLoadContext).Name);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int RegisterUnmanagedDllResolving(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                // The event name string must match the AssemblyLoadContext event name exactly,
                // because it is looked up by name. Renaming it here breaks registration at run
                // time rather than at compile time.
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .RegisterEventCallBack("ResolvingUnmanagedDll", onResolvingCallBack);

                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int UnregisterUnmanagedDllResolving(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                // This uses the same event name as the matching register call. Keep the two in
                // step when either one changes.
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .UnRegisterEventCallBack("ResolvingUnmanagedDll", onResolvingCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int RegisterUnloadingCallback(IntPtr ncAssemblyLoadContext, IntPtr onUnLoadCallBack) {
            try {
                // "Unloading" is the AssemblyLoadContext event raised when this context begins to
                // unload.
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .RegisterEventCallBack("Unloading", onUnLoadCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int UnregisterUnloadingCallback(IntPtr ncAssemblyLoadContext, IntPtr onUnLoadCallBack) {
            try {
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .UnRegisterEventCallBack("Unloading", onUnLoadCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int RegisterResolvingCallback(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                // "Resolving" is the AssemblyLoadContext event raised when this context cannot
                // find an assembly by itself.
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .RegisterEventCallBack("Resolving", onResolvingCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int UnregisterResolvingCallback(IntPtr ncAssemblyLoadContext, IntPtr onResolvingCallBack) {
            try {
                ResolveLoadContext(ncAssemblyLoadContext)
                    .ToClrObject()
                    .UnRegisterEventCallBack("Resolving", onResolvingCallBack);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetAssemblyLoadContext(IntPtr ncAssembly) {
            try {
                return ObjectHandles.CreateHandle(AssemblyLoadContext.GetLoadContext(ObjectHandles.Resolve<Assembly>(ncAssembly)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyByName(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyName) {
            try {
                // The zero check comes before Resolve, so a missing name is reported as
                // ArgumentNullException naming this argument.
                if(ncAssemblyName == IntPtr.Zero) {
                    throw new ArgumentNullException("ncAssemblyName");
                }

                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromAssemblyName(ObjectHandles.Resolve<AssemblyName>(ncAssemblyName)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyFromPath(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyPath) {
            try {
                string assemblyPath = NativeStrings.GetString(ncAssemblyPath, "assemblyPath");
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromAssemblyPath(assemblyPath));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextFromNativeImage(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyNativeImagePath, IntPtr ncAssemblyPath) {
            try {
                string nativeImagePath = NativeStrings.GetString(ncAssemblyNativeImagePath, "nativeImagePath");
                string assemblyPath = BoolConverter.ReadString(ncAssemblyPath, false);
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromNativeImagePath(nativeImagePath, assemblyPath));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyFromStream(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyStream) {
            try {
                // The assembly stream is required. It is checked before the context is resolved,
                // so its error is reported first.
                if(ncAssemblyStream == IntPtr.Zero) {
                    throw new ArgumentNullException("ncAssemblyAsStream");
                }

                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext).LoadFromStream(ObjectHandles.Resolve<Stream>(ncAssemblyStream)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr LoadContextAssemblyFromStreams(IntPtr ncAssemblyLoadContext, IntPtr ncAssemblyStream, IntPtr ncAssemblySymbolStream) {
            try {
                if(ncAssemblyStream == IntPtr.Zero) {
                    throw new ArgumentNullException("ncAssemblyAsStream");
                }

                // The symbol stream is not checked here, unlike the assembly stream.
                return ObjectHandles.CreateHandle(ResolveLoadContext(ncAssemblyLoadContext)
                    .LoadFromStream(ObjectHandles.Resolve<Stream>(ncAssemblyStream),
                                    ObjectHandles.Resolve<Stream>(ncAssemblySymbolStream)));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int UnloadContext(IntPtr ncAssemblyLoadContext) {
            try {
                // Unloading a non-collectible context, including the default one, throws and
                // returns -1. On success this call only starts the unload: the context is released
                // later, once nothing references its assemblies.
                ResolveLoadContext(ncAssemblyLoadContext).Unload();
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr CreateLoadContextObject(IntPtr ncAssemblyLoadContext) {
            try {
                return ClrObject.CreateInstance(ResolveLoadContext(ncAssemblyLoadContext));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ReturnLoadContextHandle(IntPtr ncAssemblyLoadContext) {
            try {
                return ObjectHandles.CreateHandle(ObjectHandles.Resolve<AssemblyLoadContext>(ncAssemblyLoadContext));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// A zero handle throws ArgumentNullException, and a handle that does not resolve to a load
        /// context throws ArgumentException. Every caller catches these and returns its failure
        /// value.
        /// </summary>
        private static AssemblyLoadContext ResolveLoadContext(IntPtr ncAssemblyLoadContext) {
            if(ncAssemblyLoadContext == IntPtr.Zero) {
                throw new ArgumentNullException("ncAssemblyLoadContext");
            }

            AssemblyLoadContext alc = ObjectHandles.GetObject<AssemblyLoadContext>(ncAssemblyLoadContext);

            if(alc == null) {
                throw new ArgumentException($"Unable to cast object to type '{typeof(AssemblyLoadContext).FullName}'");
            }

            return alc;
        }

        #endregion

        #endregion

        #region Private Fields

        /// <summary>
        /// Zero means the default context has not been handed out yet. Once set, it never changes.
        /// </summary>
        private static IntPtr _DefaultAssemblyLoadContext = IntPtr.Zero;
        /// <summary>
        /// Holds the handle from the latest refresh only. Each refresh frees the previous handle,
        /// so a handle from an earlier refresh must not be used after another refresh.
        /// </summary>
        private static IntPtr _AllAssemblyLoadContext = IntPtr.Zero;
        #endregion
    }
}
