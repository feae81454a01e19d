/*
 * Calls the array exports through unmanaged function pointers, the way a native host would, and
 * checks the handles they return with the helpers in Native. One test makes typed and object
 * arrays and reads and writes their elements. Another passes a byte array into a reflected static
 * call. The last checks that a bad index, a wrong element type or a handle that is not an array
 * gives the -1 fallback and leaves a matching last error.
 */
using System.Reflection;
using Interop;
using static VellaTro.dotNet.Tests.Native;

namespace VellaTro.dotNet.Tests;

public unsafe class ArrayTests
{
    [Fact]
    public void TypedAndObjectArraysAreMadeAndFilled()
    {
        delegate* unmanaged<int, IntPtr> newInt32 = &ArrayInterop.NewInt32Array;
        delegate* unmanaged<IntPtr, int, IntPtr> newOfTypeName = &ArrayInterop.NewArrayOfTypeName;
        delegate* unmanaged<IntPtr, int, IntPtr> newOfType = &ArrayInterop.NewArrayOfType;
        delegate* unmanaged<IntPtr, int> length = &ArrayInterop.GetArrayLength;
        delegate* unmanaged<IntPtr, IntPtr> elementType = &ArrayInterop.GetArrayElementType;
        delegate* unmanaged<IntPtr, int, int, int> setInt32 = &ArrayInterop.SetInt32Element;
        delegate* unmanaged<IntPtr, int, int> getInt32 = &ArrayInterop.GetInt32Element;
        delegate* unmanaged<IntPtr, int, double> getDouble = &ArrayInterop.GetDoubleElement;
        delegate* unmanaged<IntPtr, int, IntPtr, int> setWrapped = &ArrayInterop.SetWrappedElement;
        delegate* unmanaged<IntPtr, int, IntPtr> getString = &ArrayInterop.GetStringElement;
        delegate* unmanaged<IntPtr, int, IntPtr> getValue = &ArrayInterop.GetArrayValue;
        delegate* unmanaged<IntPtr, IntPtr> objectHandle = &ArrayInterop.CreateObjectHandle;
        delegate* unmanaged<IntPtr, int> length2 = &NativeExports.GetArrayLength2;
        delegate* unmanaged<IntPtr, int, IntPtr> getElement2 = &NativeExports.GetArrayElement2;
        delegate* unmanaged<IntPtr, int, IntPtr, int> setElement2 = &NativeExports.SetArrayElement2;

        // Setting index 1 returns 0 for success. The Int32 element then reads back as 42, both as
        // an int and widened to a double.
        IntPtr numbers = newInt32(3);
        Assert.Equal(0, setInt32(numbers, 1, 42));
        Assert.Equal(42, getInt32(numbers, 1));
        Assert.Equal(42d, getDouble(numbers, 1));
        Assert.Equal(3, length(numbers));
        Assert.Equal("System.Int32", TypeName(elementType(numbers)));

        // Here the element type comes from a type name given as a string handle, while newOfType
        // takes a Type handle instead.
        IntPtr names = newOfTypeName(Str("System.String"), 2);
        Assert.Equal(0, setWrapped(names, 0, Str("first")));
        Assert.Equal("first", Text(getString(names, 0)));
        // An unset slot of a string array holds null, which comes back as the zero handle.
        Assert.Equal(IntPtr.Zero, getValue(names, 1));
        Assert.Equal("System.Type", TypeName(elementType(newOfType(Type("System.Type"), 1))));

        IntPtr objects = Args(Int(1), Str("two"));
        Assert.Equal(2, length(objects));
        Assert.Equal("two", AsText(getValue(objects, 1)));
        // wrapped is a second handle over the same Int32 array, so the 8 written through it at
        // index 2 shows up when the original handle is read.
        IntPtr wrapped = objectHandle(numbers);
        Assert.Equal(3, length2(wrapped));
        Assert.Equal(0, setElement2(wrapped, 2, Int(8)));
        Assert.Equal(8, AsInt(getElement2(wrapped, 2)));
        Assert.Equal(8, getInt32(numbers, 2));
        Assert.Equal(2, length2(objects));
    }

    [Fact]
    public void ATypedArrayReachesAMethodAsItsSystemArray()
    {
        delegate* unmanaged<int, IntPtr> newByte = &ArrayInterop.NewByteArray;
        delegate* unmanaged<IntPtr, int, byte, int> setByte = &ArrayInterop.SetByteElement;
        delegate* unmanaged<IntPtr, IntPtr, BindingFlags, IntPtr, IntPtr, IntPtr> invoke = &TypeExports.InvokeMemberOf;

        // The loop stores 1, 2 and 3, and Args passes the whole byte array as the single argument
        // of Convert.ToBase64String.
        IntPtr bytes = newByte(3);
        for (int i = 0; i < 3; i++)
        {
            setByte(bytes, i, (byte)(i + 1));
        }
        BindingFlags staticMethod = BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public;
        Assert.Equal("AQID", Text(invoke(Type("System.Convert"), Str("ToBase64String"), staticMethod, IntPtr.Zero, Args(bytes))));
    }

    [Fact]
    public void ABadIndexValueOrHandleGivesTheFallback()
    {
        delegate* unmanaged<int, IntPtr> newInt32 = &ArrayInterop.NewInt32Array;
        delegate* unmanaged<int, IntPtr> newString = &ArrayInterop.NewStringArray;
        delegate* unmanaged<IntPtr, int, int, int> setInt32 = &ArrayInterop.SetInt32Element;
        delegate* unmanaged<IntPtr, int, int> getInt32 = &ArrayInterop.GetInt32Element;
        delegate* unmanaged<IntPtr, int, IntPtr, int> setDateTime = &ArrayInterop.SetDateTimeElement;
        delegate* unmanaged<IntPtr, int> length = &ArrayInterop.GetArrayLength;
        delegate* unmanaged<IntPtr, int> length2 = &NativeExports.GetArrayLength2;

        // Index 2 of a two-element array is past its end.
        Assert.Equal(-1, getInt32(newInt32(2), 2));
        Assert.StartsWith("System.IndexOutOfRangeException:", LastError());
        // An Int32 written into a string array is refused, and so is text that is not a date
        // written as a DateTime into an Int32 array.
        Assert.Equal(-1, setInt32(newString(1), 0, 5));
        Assert.StartsWith("System.InvalidCastException:", LastError());
        Assert.Equal(-1, setDateTime(newInt32(1), 0, Str("no date")));
        Assert.StartsWith("System.InvalidCastException:", LastError());
        // Both length exports refuse an Int32 handle, but each gives its own ArgumentException
        // message.
        Assert.Equal(-1, length(Int(3)));
        Assert.Equal("System.ArgumentException: Unable to cast object to type 'System.Array'", LastError());
        Assert.Equal(-1, length2(Int(3)));
        Assert.Equal("System.ArgumentException: Object is not an array", LastError());
    }
}
