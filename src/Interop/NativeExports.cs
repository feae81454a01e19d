/*
 * Exposes ClrObject operations to native code as UnmanagedCallersOnly entry points that take and
 * return opaque nint handles. Most exports resolve their first handle to a ClrObject through
 * GetClrObject and read name strings from further handles. They then call the matching ClrObject,
 * ClrHost or ClrString member and turn the result into a byte, a number or a new handle. Most
 * failures are caught inside the export, passed to ClrSession.Instance.Error, and replaced by a
 * sentinel: 0 or -1 for numbers, nint.Zero for handles, and -1 for setters and void calls, which
 * return 0 on success. Private generic helpers at the end hold the shared try, report and fallback
 * body for the field, property and method families.
 */
using System.Runtime.InteropServices;
using VellaTro.dotNet.Core;

namespace Interop;

/// <summary>
/// Static holder for the exports with no fields of its own, so each call works only from the
/// handles it is given plus the ClrSession and ClrHost singletons.
/// </summary>
internal static class NativeExports
{
    /// <summary>
    /// Reads IsStatic from the wrapped object. bool is not blittable, and UnmanagedCallersOnly
    /// methods may only use blittable parameter and return types, so the flag crosses the boundary
    /// as a byte produced by ToByte.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte IsStaticType(nint o)
    {
        // The try covers handle resolution as well: a zero handle makes GetClrObject throw
        // ArgumentNullException, which is reported and turned into the 0 below.
        try
        {
            return GetClrObject(o).IsStatic.ToByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        // Reached only after a reported exception; the caller cannot tell this 0 from a real false
        // by the return value alone.
        return 0;
    }

    /// <summary>
    /// Same shape as IsStaticType, but IsEnum is called as a method on the ClrObject rather than
    /// read as a property.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte IsEnumType(nint o)
    {
        try
        {
            return GetClrObject(o).IsEnum().ToByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0;
    }

    /// <summary>
    /// IsGenericType and IsArrayType follow the IsStaticType pattern, each returning 0 both for
    /// false and after any reported failure.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte IsGenericType(nint o)
    {
        try
        {
            return GetClrObject(o).IsGeneric.ToByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0;
    }
    
    [UnmanagedCallersOnly]
    internal static byte IsArrayType(nint o)
    {
        try
        {
            return GetClrObject(o).IsArray.ToByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0;
    }

    /// <summary>
    /// Unlike the other readers, o is resolved straight to a Type with GetPointerDataAs&lt;Type&gt;
    /// and never passes through GetClrObject, so its zero-handle check does not apply. s goes to
    /// ClrHost.Instance.GetEnumObject together with that Type, and the result is wrapped as a new
    /// handle.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetEnumValue(nint o, int s)
    {
        try
        {
            return ClrHost.Instance.GetEnumObject(o.GetPointerDataAs<Type>(), s).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// TypeCode is an int-backed enum and so can be returned directly; TypeCode.Empty is the
    /// failure value.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static TypeCode GetTypeCode(nint o)
    {
        try
        {
            return GetClrObject(o).TypeCode;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return TypeCode.Empty;
    }

    /// <summary>
    /// The null-forgiving ! only silences the compiler's nullable warning and does no runtime
    /// check, so whatever ToString yields is handed to ClrString.CreateInstance unchanged.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetStringValue(nint o)
    {
        try
        {
            // nint.Zero comes back only when an exception is caught.
            return ClrString.CreateInstance(GetClrObject(o).ToString()!);
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// The conversion itself is ClrObject.AsBoolean; the result leaves as a byte, like the Is*
    /// flags.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte AsBool(nint o)
    {
        try
        {
            return GetClrObject(o).AsBoolean().ToByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0;
    }

    /// <summary>
    /// The As*2 readers share one shape: resolve, convert with the matching As* method, then report
    /// and fall back on failure. The fallback is 0 for byte and the unsigned types and -1 for the
    /// signed and floating-point types.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte AsByte2(nint o)
    {
        try
        {
            return GetClrObject(o).AsByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0;
    }

    /// <summary>
    /// A value that really converts to -1 returns the same as a failure, so only the report to
    /// ClrSession marks an error.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static sbyte AsSByte2(nint o)
    {
        try
        {
            return GetClrObject(o).AsSByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// DateTime results are not returned by value. CreatePointer wraps them in a new handle, and
    /// nint.Zero marks failure.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint AsDateTime2(nint o)
    {
        try
        {
            return GetClrObject(o).AsDateTime().CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Same handle-returning path as AsDateTime2, for decimal.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint AsDecimal2(nint o)
    {
        try
        {
            return GetClrObject(o).AsDecimal().CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Floating-point readers fall back to -1d and -1f, not NaN.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static double AsDouble2(nint o)
    {
        try
        {
            return GetClrObject(o).AsDouble();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1d;
    }

    [UnmanagedCallersOnly]
    internal static float AsSingle2(nint o)
    {
        try
        {
            return GetClrObject(o).AsSingle();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1f;
    }

    [UnmanagedCallersOnly]
    internal static int AsInt322(nint o)
    {
        try
        {
            return GetClrObject(o).AsInt32();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// Unsigned readers use 0 as the fallback: 0u here, 0ul for UInt64 and 0 for UInt16.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static uint AsUInt322(nint o)
    {
        try
        {
            return GetClrObject(o).AsUInt32();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0u;
    }

    [UnmanagedCallersOnly]
    internal static long AsInt642(nint o)
    {
        try
        {
            return GetClrObject(o).AsInt64();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1L;
    }

    [UnmanagedCallersOnly]
    internal static ulong AsUInt642(nint o)
    {
        try
        {
            return GetClrObject(o).AsUInt64();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0ul;
    }

    [UnmanagedCallersOnly]
    internal static short AsInt162(nint o)
    {
        try
        {
            return GetClrObject(o).AsInt16();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    [UnmanagedCallersOnly]
    internal static ushort AsUInt162(nint o)
    {
        try
        {
            return GetClrObject(o).AsUInt16();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0;
    }

    /// <summary>
    /// The *ToHandle exports wrap a primitive in a new handle through CreateNetCoreObject, which
    /// holds the try and the error report, so these exports add no try of their own. bool arrives
    /// as a byte and is turned back with ToBool before wrapping.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint BoolToHandle(byte o)
    {
        return CreateNetCoreObject<bool>(o.ToBool());
    }

    [UnmanagedCallersOnly]
    internal static nint ByteToHandle(byte o)
    {
        return CreateNetCoreObject(o);
    }

    [UnmanagedCallersOnly]
    internal static nint SByteToHandle(sbyte o)
    {
        return CreateNetCoreObject(o);
    }

    [UnmanagedCallersOnly]
    internal static nint Int16ToHandle(short o)
    {
        return CreateNetCoreObject(o);
    }
    
    [UnmanagedCallersOnly]
    internal static nint UInt16ToHandle(ushort o)
    {
        return CreateNetCoreObject(o);
    }

    [UnmanagedCallersOnly]
    internal static nint Int32ToHandle(int o)
    {
        return CreateNetCoreObject(o);
    }

    [UnmanagedCallersOnly]
    internal static nint UInt32ToHandle(uint o)
    {
        return CreateNetCoreObject(o);
    }

    [UnmanagedCallersOnly]
    internal static nint Int64ToHandle(long o)
    {
        return CreateNetCoreObject(o);
    }

    [UnmanagedCallersOnly]
    internal static nint UInt64ToHandle(ulong o)
    {
        return CreateNetCoreObject(o);
    }

    /// <summary>
    /// Resolves o to its stored object and wraps that object in a new handle through
    /// CreateNetCoreObject&lt;object&gt;. The incoming handle is not released here.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint CopyObjectHandle(nint o)
    {
        return CreateNetCoreObject<object>(o.GetPointerDataAsObject());
    }

    /// <summary>
    /// Same body as CopyObjectHandle.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint DuplicateObjectHandle(nint o)
    {
        return CreateNetCoreObject<object>(o.GetPointerDataAsObject());
    }

    /// <summary>
    /// Same body as CopyObjectHandle.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint PassThroughHandle(nint o)
    {
        return CreateNetCoreObject<object>(o.GetPointerDataAsObject());
    }

    /// <summary>
    /// Same CreateNetCoreObject path as the integer exports, for double; SingleToHandle does the
    /// same for float.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint DoubleToHandle(double o)
    {
        return CreateNetCoreObject(o);
    }

    [UnmanagedCallersOnly]
    internal static nint SingleToHandle(float o)
    {
        return CreateNetCoreObject(o);
    }

    /// <summary>
    /// Same body as CopyObjectHandle.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint ForwardHandle(nint o)
    {
        return CreateNetCoreObject<object>(o.GetPointerDataAsObject());
    }

    /// <summary>
    /// The comparison is ClrObject.Equals given the second resolved wrapper. A zero o still reaches
    /// GetClrObject and ends in a reported ArgumentNullException and 0.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte HandleEquals(nint o, nint s)
    {
        try
        {
            // Checked first, so a missing second handle returns not-equal without any exception or
            // report.
            if (s == nint.Zero)
            {
                return 0;
            }

            return GetClrObject(o).Equals(GetClrObject(s)).ToByte();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return 0;
    }

    /// <summary>
    /// The length comes from ClrObject.GetArrayLength; -1 is returned only after a reported
    /// exception.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int GetArrayLength2(nint o)
    {
        try
        {
            return GetClrObject(o).GetArrayLength();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// s is the element index. The element is wrapped in a new handle, and anything GetArrayElement
    /// throws ends as a reported exception and nint.Zero.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetArrayElement2(nint o, int s)
    {
        try
        {
            return GetClrObject(o).GetArrayElement(s).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static int SetArrayElement2(nint o, int s, nint @as)
    {
        try
        {
            GetClrObject(o).SetArrayElement(s, @as.GetPointerDataAsObject());
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }
    
    /// <summary>
    /// s is a string handle holding the field name. The field's value, whatever its type, comes
    /// back as a new handle.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetFieldByName(nint o, nint s)
    {
        try
        {
            // The ! only suppresses the nullable warning, so a null name is passed on to
            // GetFieldValue as is.
            var f = s.GetPointerDataAsString("fieldName")!;
            return GetClrObject(o).GetFieldValue(f).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Typed field getters hand off to the private GetFieldValue&lt;T&gt; with a type-specific
    /// fallback, so the try and report live in one place. bool leaves as a byte.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte GetBoolField(nint o, nint s)
    {
        return GetFieldValue<bool>(o, s, false).ToByte();
    }

    [UnmanagedCallersOnly]
    internal static byte GetByteField(nint o, nint s)
    {
        return GetFieldValue<byte>(o, s, 0);
    }

    /// <summary>
    /// Reads through GetFieldValue&lt;DateTime&gt; and wraps the result as a handle. This reader
    /// keeps its own try, so a failure yields nint.Zero rather than a fallback value.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetDateTimeField(nint o, nint s)
    {
        try
        {
            var f = s.GetPointerDataAsString("fieldName")!;
            return GetClrObject(o).GetFieldValue<DateTime>(f).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Signed integral and floating-point field getters pass -1 as the fallback. A field that
    /// really holds -1 is returned the same way.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static short GetInt16Field(nint o, nint s)
    {
        return GetFieldValue<short>(o, s, -1);
    }

    [UnmanagedCallersOnly]
    internal static int GetInt32Field(nint o, nint s)
    {
        return GetFieldValue<int>(o, s, -1);
    }

    [UnmanagedCallersOnly]
    internal static long GetInt64Field(nint o, nint s)
    {
        return GetFieldValue<long>(o, s, -1L);
    }

    [UnmanagedCallersOnly]
    internal static float GetSingleField(nint o, nint s)
    {
        return GetFieldValue<float>(o, s, -1f);
    }

    [UnmanagedCallersOnly]
    internal static double GetDoubleField(nint o, nint s)
    {
        return GetFieldValue<double>(o, s, -1d);
    }

    [UnmanagedCallersOnly]
    internal static sbyte GetSByteField(nint o, nint s)
    {
        return GetFieldValue<sbyte>(o, s, -1);
    }

    /// <summary>
    /// GetFieldValue&lt;string&gt; gets null! as its fallback, so after a reported read failure
    /// null is what reaches ClrString.CreateInstance. Anything thrown there is caught by this outer
    /// try.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetStringField(nint o, nint s)
    {
        try
        {
            return ClrString.CreateInstance(GetFieldValue<string>(o, s, null!));
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Mirrors GetDateTimeField: its own try, GetFieldValue&lt;decimal&gt;, and a handle as the
    /// result.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetDecimalField(nint o, nint s)
    {
        try
        {
            var f = s.GetPointerDataAsString("fieldName")!;
            return GetClrObject(o).GetFieldValue<decimal>(f).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static int SetFieldByName(nint o, nint s, nint @as)
    {
        try
        {
            var f = s.GetPointerDataAsString("fieldName")!;
            GetClrObject(o).SetFieldValue(f, @as.GetPointerDataAsObject());
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// Typed setters forward the raw value to SetFieldValue&lt;T&gt;. StoreByteField below has the
    /// same body.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetByteField(nint o, nint s, byte @as)
    {
        return SetFieldValue<byte>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int StoreByteField(nint o, nint s, byte @as)
    {
        return SetFieldValue<byte>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt16Field(nint o, nint s, short @as)
    {
        return SetFieldValue<short>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt32Field(nint o, nint s, int @as)
    {
        return SetFieldValue<int>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt64Field(nint o, nint s, long @as)
    {
        return SetFieldValue(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetSingleField(nint o, nint s, float @as)
    {
        return SetFieldValue(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetSByteField(nint o, nint s, sbyte @as)
    {
        return SetFieldValue(o, s, @as);
    }

    /// <summary>
    /// StoreObjectField, SetObjectField and AssignObjectField share one body: the value handle is
    /// resolved before the helper is called, then stored as object.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int StoreObjectField(nint o, nint s, nint @as)
    {
        return SetFieldValue<object>(o, s, @as.GetPointerDataAsObject());
    }

    [UnmanagedCallersOnly]
    internal static int SetObjectField(nint o, nint s, nint @as)
    {
        return SetFieldValue<object>(o, s, @as.GetPointerDataAsObject());
    }

    [UnmanagedCallersOnly]
    internal static int AssignObjectField(nint o, nint s, nint @as)
    {
        return SetFieldValue<object>(o, s, @as.GetPointerDataAsObject());
    }

    /// <summary>
    /// Same typed path as the other setters, for double.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetDoubleField(nint o, nint s, double @as)
    {
        return SetFieldValue<double>(o, s, @as);
    }

    /// <summary>
    /// Property reads follow the field reads step for step. They read the name from s with
    /// GetPointerDataAsString and call the property members of ClrObject.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetPropertyByName(nint o, nint s)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            return GetClrObject(o).GetPropertyValue(p).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// bool properties fall back to false before leaving as a byte.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte GetBoolProperty(nint o, nint s)
    {
        return GetPropertyValue<bool>(o, s, false).ToByte();
    }

    [UnmanagedCallersOnly]
    internal static byte GetByteProperty(nint o, nint s)
    {
        return GetPropertyValue<byte>(o, s, 0);
    }

    /// <summary>
    /// Signed and floating-point property getters use -1 as the fallback, like their field
    /// counterparts.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static short GetInt16Property(nint o, nint s)
    {
        return GetPropertyValue<short>(o, s, -1);
    }
    
    [UnmanagedCallersOnly]
    internal static int GetInt32Property(nint o, nint s)
    {
        return GetPropertyValue<int>(o, s, -1);
    }

    [UnmanagedCallersOnly]
    internal static long GetInt64Property(nint o, nint s)
    {
        return GetPropertyValue<long>(o, s, -1L);
    }

    [UnmanagedCallersOnly]
    internal static float GetSingleProperty(nint o, nint s)
    {
        return GetPropertyValue<float>(o, s, -1f);
    }

    [UnmanagedCallersOnly]
    internal static sbyte GetSByteProperty(nint o, nint s)
    {
        return GetPropertyValue<sbyte>(o, s, -1);
    }

    /// <summary>
    /// DateTime and decimal properties keep their own try and return handles, as the matching field
    /// readers do.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetDateTimeProperty(nint o, nint s)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            return GetClrObject(o).GetPropertyValue<DateTime>(p).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// The outer try covers ClrString.CreateInstance; after a reported read failure the helper has
    /// already returned null.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetStringProperty(nint o, nint s)
    {
        try
        {
            return ClrString.CreateInstance(GetPropertyValue<string>(o, s, null!));
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static nint GetDecimalProperty(nint o, nint s)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            return GetClrObject(o).GetPropertyValue<decimal>(p).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static double GetDoubleProperty(nint o, nint s)
    {
        return GetPropertyValue<double>(o, s, -1d);
    }

    [UnmanagedCallersOnly]
    internal static nint GetIndexedProperty(nint o, nint s, int @as)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            return GetClrObject(o).GetPropertyIndexValue(p, @as).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Typed indexed getters use GetPropertyIndexValue&lt;T&gt;, whose failure value is default!.
    /// Failure therefore gives 0, false or null here instead of the -1 used by the non-indexed
    /// getters. The int index is boxed into the helper's object? parameter.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte GetBoolIndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<bool>(o, s, @as).ToByte();
    }

    [UnmanagedCallersOnly]
    internal static byte GetByteIndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<byte>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static short GetInt16IndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<short>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int GetInt32IndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<int>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static long GetInt64IndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<long>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static float GetSingleIndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<float>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static sbyte GetSByteIndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<sbyte>(o, s, @as);
    }

    /// <summary>
    /// The helper has already caught any read failure and returned default(DateTime), so
    /// CreatePointer runs on that default and a handle comes back instead of nint.Zero.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetDateTimeIndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<DateTime>(o, s, @as).CreatePointer();
    }

    /// <summary>
    /// The outer try covers only ClrString.CreateInstance; the read itself reports errors and
    /// returns default, which for string is null.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetStringIndexedProperty(nint o, nint s, int @as)
    {
        try
        {
            return ClrString.CreateInstance(GetPropertyIndexValue<string>(o, s, @as));
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// As with DateTime, a failed read still produces a handle, wrapping default(decimal).
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint GetDecimalIndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<decimal>(o, s, @as).CreatePointer();
    }

    [UnmanagedCallersOnly]
    internal static double GetDoubleIndexedProperty(nint o, nint s, int @as)
    {
        return GetPropertyIndexValue<double>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static nint GetTypedIndexedProperty(nint o, nint s, nint @as, nint by)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            var t = @as.GetPointerDataAsString("typeNames")!;
            return GetClrObject(o).GetPropertyIndexValue(p, t, by.CreateObjectFromPointerData()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static int SetPropertyByName(nint o, nint s, nint @as)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            GetClrObject(o).SetPropertyValue(p, @as.GetPointerDataAsObject());
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// Typed property setters go through SetPropertyValue&lt;T&gt;. AssignByteProperty repeats this
    /// body.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetByteProperty(nint o, nint s, byte @as)
    {
        return SetPropertyValue<byte>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int AssignByteProperty(nint o, nint s, byte @as)
    {
        return SetPropertyValue<byte>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt16Property(nint o, nint s, short @as)
    {
        return SetPropertyValue<short>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt32Property(nint o, nint s, int @as)
    {
        return SetPropertyValue<int>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt64Property(nint o, nint s, long @as)
    {
        return SetPropertyValue<long>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetSingleProperty(nint o, nint s, float @as)
    {
        return SetPropertyValue<float>(o, s, @as);
    }

    [UnmanagedCallersOnly]
    internal static int SetSByteProperty(nint o, nint s, sbyte @as)
    {
        return SetPropertyValue<sbyte>(o, s, @as);
    }

    /// <summary>
    /// SetObjectProperty, SetTypedProperty and AssignTypedProperty have the same body: resolve the
    /// value handle, then set it as object.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetObjectProperty(nint o, nint s, nint @as)
    {
        return SetPropertyValue<object>(o, s, @as.GetPointerDataAsObject());
    }

    [UnmanagedCallersOnly]
    internal static int SetTypedProperty(nint o, nint s, nint @as)
    {
        return SetPropertyValue<object>(o, s, @as.GetPointerDataAsObject());
    }

    [UnmanagedCallersOnly]
    internal static int AssignTypedProperty(nint o, nint s, nint @as)
    {
        return SetPropertyValue<object>(o, s, @as.GetPointerDataAsObject());
    }

    [UnmanagedCallersOnly]
    internal static int SetDoubleProperty(nint o, nint s, double @as)
    {
        return SetPropertyValue<double>(o, s, @as);
    }

    /// <summary>
    /// Argument order differs from the native signature's order. The value goes second after the
    /// name and the int index last, as SetPropertyIndexValue takes them.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetIndexedProperty(nint o, nint s, nint @as, int by)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            // The value handle is resolved with GetPointerDataAsObject.
            GetClrObject(o).SetPropertyIndexValue(p, @as.GetPointerDataAsObject(), by);
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// Typed indexed setters pass the raw value and the int index, which is boxed into the helper's
    /// object? parameter. AssignByteIndexedProperty has the same body.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetByteIndexedProperty(nint o, nint s, byte @as, int by)
    {
        return SetPropertyIndexValue<byte>(o, s, @as, by);
    }

    [UnmanagedCallersOnly]
    internal static int AssignByteIndexedProperty(nint o, nint s, byte @as, int by)
    {
        return SetPropertyIndexValue<byte>(o, s, @as, by);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt16IndexedProperty(nint o, nint s, short @as, int by)
    {
        return SetPropertyIndexValue<short>(o, s, @as, by);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt32IndexedProperty(nint o, nint s, int @as, int by)
    {
        return SetPropertyIndexValue<int>(o, s, @as, by);
    }

    [UnmanagedCallersOnly]
    internal static int SetInt64IndexedProperty(nint o, nint s, long @as, int by)
    {
        return SetPropertyIndexValue<long>(o, s, @as, by);
    }

    [UnmanagedCallersOnly]
    internal static int SetSingleIndexedProperty(nint o, nint s, float @as, int by)
    {
        return SetPropertyIndexValue<float>(o, s, @as, by);
    }

    [UnmanagedCallersOnly]
    internal static int SetSByteIndexedProperty(nint o, nint s, sbyte @as, int by)
    {
        return SetPropertyIndexValue<sbyte>(o, s, @as, by);
    }

    /// <summary>
    /// The three object variants share a body and resolve the value handle before the helper runs.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetObjectIndexedProperty(nint o, nint s, nint @as, int by)
    {
        return SetPropertyIndexValue<object>(o, s, @as.GetPointerDataAsObject(), by);
    }

    [UnmanagedCallersOnly]
    internal static int SetTypedIndexedProperty(nint o, nint s, nint @as, int by)
    {
        return SetPropertyIndexValue<object>(o, s, @as.GetPointerDataAsObject(), by);
    }

    [UnmanagedCallersOnly]
    internal static int AssignTypedIndexedProperty(nint o, nint s, nint @as, int by)
    {
        return SetPropertyIndexValue<object>(o, s, @as.GetPointerDataAsObject(), by);
    }

    [UnmanagedCallersOnly]
    internal static int SetDoubleIndexedProperty(nint o, nint s, double @as, int by)
    {
        return SetPropertyIndexValue<double>(o, s, @as, by);
    }

    /// <summary>
    /// Setter counterpart of GetTypedIndexedProperty. by is the value, resolved with
    /// GetPointerDataAsObject, and db holds the index arguments built with
    /// CreateObjectFromPointerData.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int SetTypedIndexerValue(nint o, nint s, nint @as, nint by, nint db)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            var t = @as.GetPointerDataAsString("typeNames")!;
            GetClrObject(o).SetPropertyIndexValue(p, t, by.GetPointerDataAsObject(), db.CreateObjectFromPointerData());
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    [UnmanagedCallersOnly]
    internal static nint InvokeMethodByName(nint o, nint s, nint @as, nint by)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var t = BoolConverter.GetPointerString(@as, false);
            return GetClrObject(o).InvokeMethod_(m, t, by.CreateObjectFromPointerData()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Typed invokers reuse the private InvokeMethod&lt;T&gt;, with the same per-type fallbacks as
    /// the property getters.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte InvokeBoolMethod(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<bool>(o, s, @as, by, false).ToByte();
    }

    [UnmanagedCallersOnly]
    internal static byte InvokeByteMethod(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<byte>(o, s, @as, by, 0);
    }

    [UnmanagedCallersOnly]
    internal static short InvokeInt16Method(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<short>(o, s, @as, by, -1);
    }

    [UnmanagedCallersOnly]
    internal static int InvokeInt32Method(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<int>(o, s, @as, by, -1);
    }

    [UnmanagedCallersOnly]
    internal static long InvokeInt64Method(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<long>(o, s, @as, by, -1L);
    }

    [UnmanagedCallersOnly]
    internal static float InvokeSingleMethod(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<float>(o, s, @as, by, -1f);
    }

    [UnmanagedCallersOnly]
    internal static sbyte InvokeSByteMethod(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<sbyte>(o, s, @as, by, -1);
    }

    /// <summary>
    /// DateTime, decimal and string results have their own try, so a failure becomes nint.Zero
    /// instead of a fallback value.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint InvokeDateTimeMethod(nint o, nint s, nint @as, nint by)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var t = BoolConverter.GetPointerString(@as, false);
            return GetClrObject(o).InvokeMethod<DateTime>(m, t, by.CreateObjectFromPointerData()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static nint InvokeDecimalMethod(nint o, nint s, nint @as, nint by)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var t = BoolConverter.GetPointerString(@as, false);
            return GetClrObject(o).InvokeMethod<decimal>(m, t, by.CreateObjectFromPointerData()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static nint InvokeStringMethod(nint o, nint s, nint @as, nint by)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var t = BoolConverter.GetPointerString(@as, false);
            return ClrString.CreateInstance(GetClrObject(o).InvokeMethod<string>(m, t, by.CreateObjectFromPointerData()));
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static double InvokeDoubleMethod(nint o, nint s, nint @as, nint by)
    {
        return InvokeMethod<double>(o, s, @as, by, -1d);
    }

    /// <summary>
    /// Runs the method through the non-generic InvokeMethod and returns none of its result. Returns
    /// 0 on success and -1 after a reported exception.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int InvokeVoidMethod(nint o, nint s, nint @as, nint by)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var t = BoolConverter.GetPointerString(@as, false);
            GetClrObject(o).InvokeMethod(m, t, by.CreateObjectFromPointerData());
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    [UnmanagedCallersOnly]
    internal static nint InvokeGenericMethod2(nint o, nint s, nint @as, nint by, nint db)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var gt = @as.GetPointerDataAsString("genericTypesNames")!;
            var gts = ClrHost.Instance.GetTypes(gt);
            var t = BoolConverter.GetPointerString(by, false);
            return GetClrObject(o).InvokeGenericMethod(m, gts, t, db.CreateObjectFromPointerData()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Typed generic invokers defer to the private InvokeGenericMethod&lt;T&gt; with per-type
    /// fallbacks.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte InvokeGenericBoolMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<bool>(o, s, @as, by, db, false).ToByte();
    }

    [UnmanagedCallersOnly]
    internal static byte InvokeGenericByteMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<byte>(o, s, @as, by, db, 0);
    }

    [UnmanagedCallersOnly]
    internal static short InvokeGenericInt16Method(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<short>(o, s, @as, by, db, -1);
    }

    [UnmanagedCallersOnly]
    internal static int InvokeGenericInt32Method(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<int>(o, s, @as, by, db, -1);
    }

    [UnmanagedCallersOnly]
    internal static long InvokeGenericInt64Method(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<long>(o, s, @as, by, db, -1L);
    }

    [UnmanagedCallersOnly]
    internal static float InvokeGenericSingleMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<float>(o, s, @as, by, db, -1f);
    }

    [UnmanagedCallersOnly]
    internal static sbyte InvokeGenericSByteMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<sbyte>(o, s, @as, by, db, -1);
    }

    /// <summary>
    /// Both name lists are resolved to Types before InvokeGenericMethod&lt;DateTime&gt;. Anything
    /// thrown while resolving them ends as a reported exception and nint.Zero.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint InvokeGenericDateTimeMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var gt = @as.GetPointerDataAsString("genericTypesNames")!;
            var gts = ClrHost.Instance.GetTypes(gt);
            var t = BoolConverter.GetPointerString(by, false);
            var ts = ClrHost.Instance.GetTypes(t);
            return GetClrObject(o).InvokeGenericMethod<DateTime>(m, gts, ts, db.CreateObjectFromPointerData()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static nint InvokeGenericDecimalMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var gt = @as.GetPointerDataAsString("genericTypesNames")!;
            var gts = ClrHost.Instance.GetTypes(gt);
            var t = BoolConverter.GetPointerString(by, false);
            var ts = ClrHost.Instance.GetTypes(t);
            return GetClrObject(o).InvokeGenericMethod<decimal>(m, gts, ts, db.CreateObjectFromPointerData()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Same two GetTypes resolutions as the DateTime variant; the string result is turned into a
    /// handle by ClrString.CreateInstance.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint InvokeGenericStringMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var gt = @as.GetPointerDataAsString("genericTypesNames")!;
            var gts = ClrHost.Instance.GetTypes(gt);
            var t = BoolConverter.GetPointerString(by, false);
            var ts = ClrHost.Instance.GetTypes(t);
            return ClrString.CreateInstance(GetClrObject(o).InvokeGenericMethod<string>(m, gts, ts, db.CreateObjectFromPointerData()));
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    [UnmanagedCallersOnly]
    internal static double InvokeGenericDoubleMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        return InvokeGenericMethod<double>(o, s, @as, by, db, -1d);
    }

    /// <summary>
    /// Void generic call: InvokeGenericMethodAsObject runs the method and its return is discarded,
    /// so only 0 or -1 reach the caller.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int InvokeGenericVoidMethod(nint o, nint s, nint @as, nint by, nint db)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var gt = @as.GetPointerDataAsString("genericTypesNames")!;
            var gts = ClrHost.Instance.GetTypes(gt);
            var t = BoolConverter.GetPointerString(by, false);
            var ts = ClrHost.Instance.GetTypes(t);
            GetClrObject(o).InvokeGenericMethodAsObject(m, gts, ts, db.CreateObjectFromPointerData());
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    [UnmanagedCallersOnly]
    internal static int RegisterEventCallback(nint o, nint s, nint @as)
    {
        try
        {
            var e = s.GetPointerDataAsString("eventName")!;
            GetClrObject(o).RegisterEventCallBack(e, @as);
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// Mirror of RegisterEventCallback: the same event name and callback pointer go to
    /// UnRegisterEventCallBack.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static int UnregisterEventCallback(nint o, nint s, nint @as)
    {
        try
        {
            var e = s.GetPointerDataAsString("eventName")!;
            GetClrObject(o).UnRegisterEventCallBack(e, @as);
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    [UnmanagedCallersOnly]
    internal static nint RegisterMethodCallback(nint o, nint s, nint @as, nint by)
    {
        try
        {
            var t = s.GetPointerDataAsString("callbackTypeName")!;
            var m = @as.GetPointerDataAsString("methodName")!;
            var cT = ClrHost.Instance.GetType(t);
            return GetClrObject(o).RegisterMethodCallBack(cT, by, m).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }
    
    /// <summary>
    /// Releases a handle. Every exception is swallowed and none is reported to ClrSession, and the
    /// void return gives native code nothing to check.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static void ReleaseHandle(nint o)
    {
        try
        {
            o.Release();
        }
        catch
        {
            // ignored
        }
    }
    
    /// <summary>
    /// s resolves straight to the target Type with GetPointerDataAs&lt;Type&gt;. The result of Cast
    /// is wrapped as a new handle, with nint.Zero after a reported failure.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint CastObject(nint o, nint s)
    {
        try
        {
            return GetClrObject(o).Cast(s.GetPointerDataAs<Type>()).CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }
    
    /// <summary>
    /// Answers 0 for a zero handle and for any exception. Unlike the other exports, it never
    /// reports to ClrSession.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static byte HandleToBool(nint o)
    {
        try
        {
            // Checked before IsObjType, so an empty handle answers 0 without raising anything.
            if (o == nint.Zero)
            {
                return 0;
            }
            
            return o.IsObjType().ToByte();
        }
        catch (Exception)
        {
            // we actively returning zero at the time of unexpected error as caller can't catch exception from unmanaged code
            return 0;
        }
    }
    
    /// <summary>
    /// Resolves o with GetPointerDataAsObject and wraps the result as a new handle. The resolution
    /// sits inside this export's try, so failures are reported.
    /// </summary>
    [UnmanagedCallersOnly]
    internal static nint ResolveHandle(nint o)
    {
        try
        {
            return o.GetPointerDataAsObject().CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }
        
        return nint.Zero;
    }

    /// <summary>
    /// Shared by every *ToHandle export: converts the value with ToClrObject, wraps it via
    /// CreatePointer, and returns nint.Zero after reporting any exception.
    /// </summary>
    private static nint CreateNetCoreObject<T>(T o)
    {
        try
        {
            return o.ToClrObject().CreatePointer();
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return nint.Zero;
    }
    
    /// <summary>
    /// Reads the field name from s, fetches the typed value and returns d if anything throws. d is
    /// how each caller picks its own fallback, for example -1 for GetInt32Field.
    /// </summary>
    private static T GetFieldValue<T>(nint o, nint s, T d)
    {
        try
        {
            var f = s.GetPointerDataAsString("fieldName")!;
            return GetClrObject(o).GetFieldValue<T>(f);
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return d;
    }
    
    /// <summary>
    /// Shared by the typed and object field setters: returns 0 once SetFieldValue&lt;T&gt;
    /// completes and -1 after reporting an exception.
    /// </summary>
    private static int SetFieldValue<T>(nint o, nint s, T @as)
    {
        try
        {
            var f = s.GetPointerDataAsString("fieldName")!;
            GetClrObject(o).SetFieldValue<T>(f, @as);
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    /// <summary>
    /// Property counterpart of GetFieldValue&lt;T&gt;: the name is read from s, and the caller's d
    /// is returned after a reported exception.
    /// </summary>
    private static T GetPropertyValue<T>(nint o, nint s, T d)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            return GetClrObject(o).GetPropertyValue<T>(p);
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return d;
    }

    private static T GetPropertyIndexValue<T>(nint o, nint s, object? @as)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            return GetClrObject(o).GetPropertyIndexValue<T>(p, @as);
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return default!;
    }

    private static int SetPropertyValue<T>(nint o, nint s, T @as)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            GetClrObject(o).SetPropertyValue(p, @as);
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    private static int SetPropertyIndexValue<T>(nint o, nint s, T @as, object? by)
    {
        try
        {
            var p = s.GetPointerDataAsString("propertyName")!;
            GetClrObject(o).SetPropertyIndexValue(p, @as, by);
            return 0;
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return -1;
    }

    private static T InvokeMethod<T>(nint o, nint s, nint @as, nint by, T d)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var t = BoolConverter.GetPointerString(@as, false);
            return GetClrObject(o).InvokeMethod<T>(m, t, by.CreateObjectFromPointerData());
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return d;
    }

    private static T InvokeGenericMethod<T>(nint o, nint s, nint @as, nint by, nint db, T d)
    {
        try
        {
            var m = s.GetPointerDataAsString("methodName")!;
            var gt = @as.GetPointerDataAsString("genericTypesNames")!;
            var gts = ClrHost.Instance.GetTypes(gt);
            var t = BoolConverter.GetPointerString(by, false);
            var ts = ClrHost.Instance.GetTypes(t);
            return GetClrObject(o).InvokeGenericMethod<T>(m, gts, ts, db.CreateObjectFromPointerData());
        }
        catch (Exception ex)
        {
            ClrSession.Instance.Error(ex);
        }

        return d;
    }
    
    /// <summary>
    /// Central handle check for the exports. A zero handle throws ArgumentNullException with the
    /// given parameter name. Otherwise the stored object goes through ToClrObject, and a null
    /// result throws ArgumentException. Every caller invokes this inside a try, so both exceptions
    /// end in that caller's report and sentinel.
    /// </summary>
    private static ClrObject GetClrObject(nint o)
    {
        if (o == nint.Zero)
        {
            throw new ArgumentNullException("ncObject");
        }
        
        var co = o.GetPointerDataAsObject().ToClrObject();

        if (co == null)
        {
            throw new ArgumentException($"Unable to cast object to type '{typeof(ClrObject).FullName}'");
        }

        return co;
    }
}
