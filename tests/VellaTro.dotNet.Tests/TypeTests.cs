/*
 * Tests the type and assembly exports. The tests look up types by name, inspect and build types
 * such as arrays, by-ref, generic and enum types, and call members through InvokeMember. They also
 * load assemblies by path and by name and read their names and types. Each failing call returns
 * zero and leaves an exception text in the last error, which the tests match.
 */
using System.Reflection;
using Interop;
using static VellaTro.dotNet.Tests.Native;

namespace VellaTro.dotNet.Tests;

public unsafe class TypeTests
{
    [Fact]
    public void TypesAreFoundByNameAndInspected()
    {
        delegate* unmanaged<IntPtr, byte, byte, IntPtr> byName = &TypeExports.GetTypeByName;
        delegate* unmanaged<IntPtr, byte> isValueType = &TypeExports.TypeIsValueType;
        delegate* unmanaged<IntPtr, byte> isEnum = &TypeExports.TypeIsEnum;
        delegate* unmanaged<IntPtr, IntPtr, byte> isSubclassOf = &TypeExports.TypeIsSubclassOf;
        delegate* unmanaged<IntPtr, IntPtr, byte> isInstanceOf = &TypeExports.TypeIsInstanceOf;
        delegate* unmanaged<IntPtr, IntPtr> baseType = &TypeExports.GetBaseType;
        delegate* unmanaged<IntPtr, IntPtr> name = &TypeExports.GetTypeName;
        delegate* unmanaged<IntPtr, IntPtr> arrayType = &TypeExports.GetArrayType;
        delegate* unmanaged<IntPtr, IntPtr> elementType = &TypeExports.GetElementTypeOf;
        delegate* unmanaged<IntPtr, IntPtr> byRefType = &TypeExports.GetByRefType;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> makeGeneric = &TypeExports.MakeGenericType2;
        delegate* unmanaged<IntPtr, IntPtr> genericArgs = &TypeExports.GetGenericArgs;
        delegate* unmanaged<IntPtr, IntPtr> enumNames = &TypeExports.GetEnumNamesOf;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> enumName = &TypeExports.GetEnumNameOf;
        delegate* unmanaged<IntPtr, int> arrayLength = &ArrayInterop.GetArrayLength;
        delegate* unmanaged<IntPtr, int, IntPtr> stringElement = &ArrayInterop.GetStringElement;
        delegate* unmanaged<IntPtr, int, IntPtr> arrayValue = &ArrayInterop.GetArrayValue;

        // The two byte arguments are flags; the assemblies it searches are set out on the next
        // test.
        IntPtr builder = byName(Str("System.Text.StringBuilder"), 1, 0);
        Assert.Equal("StringBuilder", Text(name(builder)));
        Assert.Equal("System.Object", TypeName(baseType(builder)));
        Assert.Equal(1, isSubclassOf(builder, Type("System.Object")));
        Assert.Equal(1, isInstanceOf(builder, New("System.Text.StringBuilder")));
        Assert.Equal(0, isValueType(builder));
        // Building the array type and then taking its element type gives back the type the round
        // trip started from.
        Assert.Equal("System.Text.StringBuilder", TypeName(elementType(arrayType(builder))));
        // Reflection names a by-ref type by appending "&" to the element's name.
        Assert.Equal("System.Text.StringBuilder&", TypeName(byRefType(builder)));

        // The open definition keeps its arity suffix, and the type argument is passed as a name
        // string rather than as a type handle.
        IntPtr list = makeGeneric(Type("System.Collections.Generic.List`1"), Str("System.String"));
        // The argument appears assembly-qualified inside double brackets, so only the stable
        // prefix before its assembly details is checked.
        Assert.StartsWith("System.Collections.Generic.List`1[[System.String, ", TypeName(list));
        Assert.Equal(1, arrayLength(genericArgs(list)));
        Assert.Equal("System.String", TypeName(arrayValue(genericArgs(list), 0)));

        IntPtr days = Type("System.DayOfWeek");
        Assert.Equal(1, isEnum(days));
        // Enum names come in value order and DayOfWeek starts at Sunday = 0, so index 1 is Monday.
        Assert.Equal("Monday", Text(stringElement(enumNames(days), 1)));
        // The value 5 maps back to Friday by the same numbering.
        Assert.Equal("Friday", Text(enumName(days, Int(5))));
    }

    /// <summary>
    /// GetTypeByName searches this library and the core library only; the other lookups also find
    /// a type of a framework assembly that nothing has loaded, because the trusted platform
    /// assemblies are loaded first.
    /// </summary>
    [Fact]
    public void AnyFrameworkTypeResolvesByName()
    {
        delegate* unmanaged<IntPtr, byte, byte, IntPtr> byName = &TypeExports.GetTypeByName;
        delegate* unmanaged<IntPtr, IntPtr> types = &AssemblyInterop.GetClrTypes;
        delegate* unmanaged<IntPtr, int> arrayLength = &ArrayInterop.GetArrayLength;

        Assert.Equal(IntPtr.Zero, byName(Str("System.Formats.Tar.TarReader"), 0, 0));
        Assert.Equal("System.Formats.Tar.TarReader", TypeName(Type("System.Formats.Tar.TarReader")));
        // Type names are separated by semicolons, so two names give an array of two types.
        Assert.Equal(2, arrayLength(types(Str("System.Text.Json.JsonDocument;System.Int32"))));

        // One unknown name fails the whole call with zero instead of returning the types that were
        // found, and the error names the missing one.
        Assert.Equal(IntPtr.Zero, types(Str("System.Int32;No.Such.Type")));
        Assert.Equal("System.TypeLoadException: Type cannot be found: No.Such.Type", LastError());
    }

    [Fact]
    public void ATypeHandleIsCheckedBeforeUse()
    {
        delegate* unmanaged<IntPtr, byte> isPublic = &TypeExports.TypeIsPublic;
        delegate* unmanaged<IntPtr, byte, byte, IntPtr> byName = &TypeExports.GetTypeByName;

        // A return of 0 is also a valid "not public" answer, so only the last error tells the
        // failure apart.
        Assert.Equal(0, isPublic(IntPtr.Zero));
        Assert.Equal("System.ArgumentNullException: Value cannot be null. (Parameter 'ncType')", LastError());
        // A live handle of the wrong kind, here a string, is rejected by a cast check rather than
        // a null check.
        Assert.Equal(0, isPublic(Str("System.String")));
        Assert.Equal("System.ArgumentException: Unable to cast object to type 'System.Type'", LastError());
        // A zero name handle is reported as a deallocated string argument.
        Assert.Equal(IntPtr.Zero, byName(IntPtr.Zero, 0, 0));
        Assert.Equal("System.ArgumentException: string argument has been deallocated. Parameter name: typeName", LastError());
    }

    [Fact]
    public void InvokeMemberCreatesInstancesAndCallsMembers()
    {
        // The arguments are the type, the member name, binding flags, the target object and an
        // argument array.
        delegate* unmanaged<IntPtr, IntPtr, BindingFlags, IntPtr, IntPtr, IntPtr> invoke = &TypeExports.InvokeMemberOf;
        delegate* unmanaged<IntPtr, IntPtr> toClrObject = &TypeExports.ToClrObjectOf;
        delegate* unmanaged<IntPtr, IntPtr> typeObject = &TypeExports.GetTypeObject;
        BindingFlags instanceCall = BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance;
        BindingFlags staticCall = BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static;
        IntPtr builderType = Type("System.Text.StringBuilder");

        // An empty member name with the create-instance flag runs a constructor; no target is
        // needed, and the one string argument selects the StringBuilder(string) overload.
        IntPtr builder = invoke(builderType, Str(""), CreateInstance, IntPtr.Zero, Args(Str("native")));
        // The Append result is not checked; the call changes the builder in place, turning
        // "native" into "native42".
        invoke(builderType, Str("Append"), instanceCall, builder, Args(Int(42)));
        // A zero argument array stands for a call with no arguments.
        Assert.Equal("native42", Text(invoke(builderType, Str("ToString"), instanceCall, builder, IntPtr.Zero)));
        // A static call passes a zero target.
        Assert.Equal(5, AsInt(invoke(Type("System.Math"), Str("Abs"), staticCall, IntPtr.Zero, Args(Int(-5)))));
        // The target must be the Type object itself, so the type handle is first turned into an
        // object handle, and get_Name is the Name property's getter.
        Assert.Equal("StringBuilder", AsText(invoke(Type("System.Type"), Str("get_Name"), instanceCall, toClrObject(builderType), IntPtr.Zero)));
        Assert.Equal("System.Text.StringBuilder", TypeName(typeObject(builderType)));
    }

    [Fact]
    public void AssembliesAreLoadedAndRead()
    {
        delegate* unmanaged<IntPtr, IntPtr> loadFrom = &AssemblyInterop.LoadAssemblyFrom;
        delegate* unmanaged<IntPtr, IntPtr> loadByName = &AssemblyInterop.LoadAssemblyByName;
        delegate* unmanaged<IntPtr, IntPtr> location = &AssemblyInterop.GetAssemblyLocation;
        delegate* unmanaged<IntPtr, IntPtr> fullName = &AssemblyInterop.GetAssemblyFullName;
        delegate* unmanaged<IntPtr, IntPtr, byte, byte, IntPtr> getType = &AssemblyInterop.GetAssemblyType;
        delegate* unmanaged<IntPtr, IntPtr> types = &AssemblyInterop.GetAssemblyTypes;
        delegate* unmanaged<IntPtr, IntPtr> assemblyOf = &TypeExports.GetAssemblyOf;
        delegate* unmanaged<IntPtr, int> arrayLength = &ArrayInterop.GetArrayLength;
        // The location of the assembly holding Interop.ObjectHandles is the path that the load
        // below must report back.
        string path = typeof(Interop.ObjectHandles).Assembly.Location;

        IntPtr library = loadFrom(Str(path));
        Assert.Equal(path, Text(location(library)));
        Assert.StartsWith("VellaTro.dotNet, Version=", Text(fullName(library)));
        // With both flags set, the lower-case name still returns the correctly cased type name.
        Assert.Equal("VellaTro.dotNet.Core.ClrHost", TypeName(getType(library, Str("vellatro.dotnet.core.clrhost"), 1, 1)));
        // Only a lower bound is checked, so the count of types in the library may change without
        // failing this test.
        Assert.True(arrayLength(types(library)) > 10);
        // The assembly is loaded by its simple name, which here matches the name of the type then
        // read from it.
        Assert.Equal("System.Web.HttpUtility", TypeName(getType(loadByName(Str("System.Web.HttpUtility")), Str("System.Web.HttpUtility"), 1, 0)));
        // The assembly found from one of its types and the one loaded from the path give the same
        // full name.
        Assert.Equal(Text(fullName(library)), Text(fullName(assemblyOf(Type("VellaTro.dotNet.ObjectArray")))));

        Assert.Equal(IntPtr.Zero, loadByName(Str("No.Such.Assembly")));
        Assert.StartsWith("System.IO.FileNotFoundException:", LastError());
    }
}
