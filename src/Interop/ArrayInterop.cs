/*
 * Lets native code create .NET arrays and read or write their elements through static
 * UnmanagedCallersOnly entry points that take and return handles (IntPtr) or plain values.
 * Creation methods build a typed array, wrap it as VellaTro.dotNet.Array and return a new handle
 * from ObjectHandles. Access methods resolve the array handle through GetArrayFromIntPtr, and most
 * typed getters and setters pass through the shared GetArrayData and SetArrayData helpers, which
 * convert values with ClrTypeConverter. Exceptions are never thrown back to native code: they are
 * logged through the default ClrSession and a sentinel is returned instead, such as IntPtr.Zero
 * for handles, -1 for status codes or a per-method default for primitive reads.
 */
using VellaTro.dotNet.Core;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Interop {
#pragma warning disable

    /// <summary>
    /// Has no fields and keeps no state, so each call depends only on its arguments and on whatever
    /// the handles currently resolve to.
    /// </summary>
    internal static class ArrayInterop {
        #region Public Methods

        #region Array

        [UnmanagedCallersOnly]
        internal static IntPtr NewArrayOfTypeName(IntPtr ncElementTypeName, int length) {
            // The body is wrapped in try because an exception cannot propagate out of an
            // UnmanagedCallersOnly method into native code and would end the process instead. The
            // same catch-log-return pattern appears below, either directly or inside a helper.
            try {
                // Reads the element type name from the native string and builds the array from
                // that name, so a name that cannot be resolved fails inside this try and yields
                // IntPtr.Zero.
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

                // A null handle or one that resolves to no Type is turned into an exception here,
                // so the caller sees IntPtr.Zero and a logged error rather than an array built
                // from a null type.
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
                // Builds the object-element variant. GetArrayFromIntPtr later unwraps this
                // ObjectArray back to its inner System.Array before any element access.
                return ObjectHandles.CreateHandle(new VellaTro.dotNet.ObjectArray(length));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr NewBoolArray(int length) {
            try {
                // The typed creators differ only in element type. A negative length makes the
                // array allocation throw OverflowException, so NewBoolArray(-1) logs that error
                // and returns IntPtr.Zero.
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
                // Because the success path returns Length, -1 is used as the failure value; a zero
                // handle lands here through the ArgumentNullException thrown by
                // GetArrayFromIntPtr.
                return GetArrayFromIntPtr(ncArray).Length;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetArrayElementType(IntPtr ncArray) {
            try {
                // Takes the element type from the runtime type of the resolved array object and
                // returns it as a new handle.
                return ObjectHandles.CreateHandle(GetArrayFromIntPtr(ncArray).GetType().GetElementType());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetArrayValue(IntPtr ncArray, int index) {
            try {
                // Returns the element as a handle to the object from GetValue_, with no conversion
                // to a requested type, unlike the typed getters below.
                return ObjectHandles.CreateHandle(GetArrayFromIntPtr(ncArray).GetValue_(index));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte GetBoolElement(IntPtr ncArray, int index) {
            // Reads through GetArrayData as a bool with false as the fallback, then converts it to
            // a native byte. A failed read therefore looks the same as a stored false.
            return BoolConverter.ToNativeBool(GetArrayData(ncArray, index, false));
        }

        [UnmanagedCallersOnly]
        internal static byte GetByteElement(IntPtr ncArray, int index) {
            // Every primitive getter relies on GetArrayData to catch and log errors. The value
            // passed in is only returned on failure, so here a stored 0 and a failed read produce
            // the same byte.
            return GetArrayData(ncArray, index, (byte)0);
        }

        [UnmanagedCallersOnly]
        internal static sbyte GetSByteElement(IntPtr ncArray, int index) {
            // The signed getters fall back to -1 of their own width. A stored -1 is therefore
            // indistinguishable from a failure except through the logged error.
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
            // A failed read gives null, the default string, and that null is passed on to
            // ClrString.CreateInstance like any other value.
            return ClrString.CreateInstance(GetArrayData(ncArray, index, default(string)));
        }

        [UnmanagedCallersOnly]
        internal static double GetDoubleElement(IntPtr ncArray, int index) {
            return GetArrayData(ncArray, index, -1d);
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetDateTimeElement(IntPtr ncArray, int index) {
            try {
                // DateTime and decimal are returned as handles rather than by value. The element
                // is converted with WrapObject and cast back to the struct before a handle is made
                // for it.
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
                // Resolves the value handle and unwraps it before storing. This mirrors
                // SetArrayData but keeps its own try, so a bad value handle is also logged and
                // reported as -1.
                GetArrayFromIntPtr(ncArray).SetValue(ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(ncData)), index);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static int SetBoolElement(IntPtr ncArray, int index, byte value) {
            // Turns the native byte into a bool before storing, so the element keeps the bool type
            // of the target array.
            return SetArrayData(ncArray, index, BoolConverter.ToBool(value));
        }

        [UnmanagedCallersOnly]
        internal static int SetByteElement(IntPtr ncArray, int index, byte value) {
            return SetArrayData(ncArray, index, value);
        }

        [UnmanagedCallersOnly]
        internal static int SetSByteElement(IntPtr ncArray, int index, sbyte value) {
            return SetArrayData(ncArray, index, value);
        }

        [UnmanagedCallersOnly]
        internal static int SetInt32Element(IntPtr ncArray, int index, int value) {
            return SetArrayData(ncArray, index, value);
        }

        [UnmanagedCallersOnly]
        internal static int SetInt16Element(IntPtr ncArray, int index, short value) {
            return SetArrayData(ncArray, index, value);
        }

        [UnmanagedCallersOnly]
        internal static int SetInt64Element(IntPtr ncArray, int index, long value) {
            return SetArrayData(ncArray, index, value);
        }

        [UnmanagedCallersOnly]
        internal static int SetSingleElement(IntPtr ncArray, int index, float value) {
            return SetArrayData(ncArray, index, value);
        }

        [UnmanagedCallersOnly]
        internal static int SetWrappedElement(IntPtr ncArray, int index, IntPtr ncValue) {
            // The value handle is resolved and unwrapped while the arguments are evaluated, which
            // happens before SetArrayData's own try begins.
            return SetArrayData(ncArray, index, ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(ncValue)));
        }

        [UnmanagedCallersOnly]
        internal static int SetDoubleElement(IntPtr ncArray, int index, double value) {
            return SetArrayData(ncArray, index, value);
        }

        [UnmanagedCallersOnly]
        internal static int SetDateTimeElement(IntPtr ncArray, int index, IntPtr ncDateTime) {
            // This separate try is needed because Resolve<DateTime> runs before SetArrayData is
            // entered, so its errors would not be caught by the helper.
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
                // Wraps the resolved array with ClrObject.CreateInstance, not ObjectHandles,
                // giving the native side a general object handle for the same array.
                return ClrObject.CreateInstance(GetArrayFromIntPtr(ncArray));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr GetArrayHandle(IntPtr ncArray) {
            try {
                // A zero handle is passed back unchanged without logging. Any other handle is
                // resolved and given a fresh handle that refers to the same array.
                return ncArray == IntPtr.Zero ? ncArray : ObjectHandles.CreateHandle(GetArrayFromIntPtr(ncArray));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Turns an incoming handle into the array the other methods work on. It throws on a zero
        /// handle, on a handle that unwraps to null, and on an object that is not an array; callers
        /// catch and log these.
        /// </summary>
        private static VellaTro.dotNet.Array GetArrayFromIntPtr(IntPtr ncArray) {
            if(ncArray == IntPtr.Zero) {
                throw new ArgumentNullException("ncArray");
            }

            object resultArray = ClrTypeConverter.UnwrapObject(ObjectHandles.GetObject(ncArray));

            if(resultArray == null) {
                throw new ArgumentNullException("ncArray");
            }

            // First tries the object as the wrapper type. If that fails, it falls back to an
            // explicit conversion from a raw System.Array, so a handle to a plain int[] still
            // resolves.
            VellaTro.dotNet.Array array = resultArray as VellaTro.dotNet.Array;

            if(array == null) {
                array = (VellaTro.dotNet.Array)(resultArray as System.Array);
            }

            VellaTro.dotNet.ObjectArray objectsArray = resultArray as VellaTro.dotNet.ObjectArray;

            // This check runs last and replaces any earlier result, so an ObjectArray is always
            // accessed through its unwrapped System.Array.
            if(objectsArray != null) {
                array = (VellaTro.dotNet.Array)(objectsArray.Unwrap() as System.Array);
            }

            if(array == null) {
                throw new ArgumentException($"Unable to cast object to type '{typeof(System.Array).FullName}'");
            }

            return array;
        }

        /// <summary>
        /// Shared setter returning 0 on success and -1 on failure. SetValue receives the boxed
        /// value, so a value whose type does not match the array's element type fails here and is
        /// logged.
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
        /// Shared typed reader: fetches the element, converts it with WrapObject to T and casts it.
        /// For example, GetInt32Element on an int[] holding 7 at index 2 returns 7. An out-of-range
        /// index, a bad handle or a failed cast returns defaultValue after logging.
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
}
