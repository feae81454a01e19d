/*
 * Reaches the fields, properties, indexers and methods of a Sample and of a few library types
 * through the by-name exports, as a native caller would. A successful call gives 0 or the value
 * read. A failed call gives -1, 0 or the zero handle and leaves a last error naming the exception
 * type and message.
 */
using Interop;
using VellaTro.dotNet.Core;
using static VellaTro.dotNet.Tests.Native;

namespace VellaTro.dotNet.Tests;

public unsafe class MemberTests
{
    /// <summary>
    /// A field initializer: xUnit makes a new class instance for each test, so each test starts
    /// from a fresh Sample with Number 7, Name "sample" and Ratio 0.5.
    /// </summary>
    private readonly IntPtr _sample = New("VellaTro.dotNet.Tests.Sample");

    [Fact]
    public void FieldsAreReadAndWrittenByName()
    {
        delegate* unmanaged<IntPtr, IntPtr, int> getInt32 = &NativeExports.GetInt32Field;
        delegate* unmanaged<IntPtr, IntPtr, int, int> setInt32 = &NativeExports.SetInt32Field;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> getString = &NativeExports.GetStringField;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, int> setObject = &NativeExports.SetObjectField;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> getField = &NativeExports.GetFieldByName;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, int> setField = &NativeExports.SetFieldByName;

        // Number starts at 7. After it is set to 11, the untyped field getter returns it as an
        // Int32 handle.
        Assert.Equal(7, getInt32(_sample, Str("Number")));
        Assert.Equal(0, setInt32(_sample, Str("Number"), 11));
        Assert.Equal(11, AsInt(getField(_sample, Str("Number"))));
        Assert.Equal(0, setObject(_sample, Str("Name"), Str("renamed")));
        Assert.Equal("renamed", Text(getString(_sample, Str("Name"))));
        // Writing an Int32 into the string field Name is refused with an ArgumentException.
        Assert.Equal(-1, setField(_sample, Str("Name"), Int(5)));
        Assert.StartsWith("System.ArgumentException:", LastError());

        // A missing field and a field of the wrong type both give -1, but with different
        // exceptions.
        Assert.Equal(-1, getInt32(_sample, Str("Missing")));
        Assert.Equal("System.MissingFieldException: Field cannot be found: Missing", LastError());
        Assert.Equal(-1, getInt32(_sample, Str("Name")));
        Assert.Equal("System.InvalidCastException: Unable to cast object of type 'System.String' to type 'System.Int32'", LastError());
    }

    /// <summary>
    /// A static object reaches static members and refuses instance ones.
    /// </summary>
    [Fact]
    public void AStaticObjectRefusesInstanceMembers()
    {
        delegate* unmanaged<IntPtr, IntPtr, int> getInt32 = &NativeExports.GetInt32Field;
        delegate* unmanaged<IntPtr, int> asInt32 = &NativeExports.AsInt322;
        // CreateStaticObject wraps the Sample type itself rather than an instance, and
        // ClrObject.CreateInstance turns that into a handle the exports accept.
        IntPtr sampleType = ClrObject.CreateInstance(ClrHost.Instance.CreateStaticObject(typeof(Sample)));

        // The static field Count reads as 3. The instance field Number and the conversion to Int32
        // are both refused with the same InvalidOperationException.
        Assert.Equal(3, getInt32(sampleType, Str("Count")));
        Assert.Equal(-1, getInt32(sampleType, Str("Number")));
        Assert.Equal("System.InvalidOperationException: Operation is not allowed for static type object", LastError());
        Assert.Equal(-1, asInt32(sampleType));
        Assert.Equal("System.InvalidOperationException: Operation is not allowed for static type object", LastError());
    }

    [Fact]
    public void PropertiesAndIndexersAreReadAndWritten()
    {
        delegate* unmanaged<IntPtr, IntPtr, double> getDouble = &NativeExports.GetDoubleProperty;
        delegate* unmanaged<IntPtr, IntPtr, double, int> setDouble = &NativeExports.SetDoubleProperty;
        delegate* unmanaged<IntPtr, IntPtr, int, int> getIndexed = &NativeExports.GetInt32IndexedProperty;
        delegate* unmanaged<IntPtr, IntPtr, int, int, int> setIndexed = &NativeExports.SetInt32IndexedProperty;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int> setTyped = &NativeExports.SetTypedIndexerValue;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> getTyped = &NativeExports.GetTypedIndexedProperty;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, int> setProperty = &NativeExports.SetPropertyByName;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> getProperty = &NativeExports.GetPropertyByName;

        Assert.Equal(0.5, getDouble(_sample, Str("Ratio")));
        Assert.Equal(0, setDouble(_sample, Str("Ratio"), 2.25));
        Assert.Equal(2.25, getDouble(_sample, Str("Ratio")));
        // Setting Length to 3 shortens "abcdef" to "abc".
        IntPtr builder = New("System.Text.StringBuilder", Str("abcdef"));
        Assert.Equal(0, setProperty(builder, Str("Length"), Int(3)));
        Assert.Equal("abc", AsText(builder));
        Assert.Equal(3, AsInt(getProperty(builder, Str("Length"))));

        // The int indexer is reached under the name Item: 9 goes into slot 2 of the four slots and
        // reads back from there.
        Assert.Equal(0, setIndexed(_sample, Str("Item"), 9, 2));
        Assert.Equal(9, getIndexed(_sample, Str("Item"), 2));
        // The typed form selects the string indexer by naming its parameter type. The value 4
        // comes before the key "four", and reading by "four" gives 4 again.
        Assert.Equal(0, setTyped(_sample, Str("Item"), Str("System.String"), Int(4), Str("four")));
        Assert.Equal(4, AsInt(getTyped(_sample, Str("Item"), Str("System.String"), Str("four"))));

        // Index 4 is past the four slots. This getter falls back to 0 rather than -1 and leaves an
        // IndexOutOfRangeException.
        Assert.Equal(0, getIndexed(_sample, Str("Item"), 4));
        Assert.StartsWith("System.IndexOutOfRangeException:", LastError());
    }

    [Fact]
    public void MethodsAreCalledByNameWithTheirOverloadsAndGenerics()
    {
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> invoke = &NativeExports.InvokeMethodByName;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> invokeString = &NativeExports.InvokeStringMethod;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, int> invokeVoid = &NativeExports.InvokeVoidMethod;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> invokeGeneric = &NativeExports.InvokeGenericMethod2;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int> invokeGenericInt32 = &NativeExports.InvokeGenericInt32Method;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> invokeGenericString = &NativeExports.InvokeGenericStringMethod;

        // With no parameter types given, an Int32 argument picks Describe(int). Naming
        // System.Object picks Describe(object), and a string argument fits only the object
        // overload.
        Assert.Equal("int 5", Text(invokeString(_sample, Str("Describe"), IntPtr.Zero, Int(5))));
        Assert.Equal("object 5", Text(invokeString(_sample, Str("Describe"), Str("System.Object"), Int(5))));
        Assert.Equal("object x", Text(invokeString(_sample, Str("Describe"), IntPtr.Zero, Str("x"))));
        IntPtr builder = New("System.Text.StringBuilder", Str("tail"));
        // The parameter types are listed with semicolons to pick the Insert(int, string) overload,
        // and the two arguments travel in one object array.
        Assert.Equal(0, invokeVoid(builder, Str("Insert"), Str("System.Int32;System.String"), Args(Int(0), Str("head-"))));
        Assert.Equal("head-tail", AsText(invoke(builder, Str("ToString"), IntPtr.Zero, IntPtr.Zero)));

        // Echo is static and generic, yet it is reached through the instance handle. Each call
        // names the types to use, and the result comes back as an int, a string handle or an
        // object handle.
        Assert.Equal(9, invokeGenericInt32(_sample, Str("Echo"), Str("System.Int32"), Str("System.Int32"), Int(9)));
        Assert.Equal("echo", Text(invokeGenericString(_sample, Str("Echo"), Str("System.String"), IntPtr.Zero, Str("echo"))));
        Assert.Equal(6, AsInt(invokeGeneric(_sample, Str("Echo"), Str("System.Object"), Str("System.Object"), Int(6))));
    }

    [Fact]
    public void AFailedCallReportsTheMissingMemberOrTheThrownException()
    {
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, int> invokeVoid = &NativeExports.InvokeVoidMethod;

        // The exception Fail throws comes back as its own InvalidOperationException with its
        // message, not as a reflection wrapper.
        Assert.Equal(-1, invokeVoid(_sample, Str("Fail"), IntPtr.Zero, Str("boom")));
        Assert.Equal("System.InvalidOperationException: boom", LastError());
        // An unknown name, and a known name with parameter types that fit no overload, both give a
        // MissingMethodException.
        Assert.Equal(-1, invokeVoid(_sample, Str("Vanish"), IntPtr.Zero, IntPtr.Zero));
        Assert.Equal("System.MissingMethodException: Method cannot be found: Vanish", LastError());
        Assert.Equal(-1, invokeVoid(_sample, Str("Fail"), Str("System.Int32"), Int(1)));
        Assert.Equal("System.MissingMethodException: Method cannot be found: Fail", LastError());
    }
}
