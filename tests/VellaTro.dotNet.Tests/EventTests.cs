/*
 * Tests how managed events, delegates and assembly load contexts call back into native code, using
 * [UnmanagedCallersOnly] methods of this class as the native functions. Each callback reads its
 * event through the EventArgs exports and appends a line to Seen. The tests then compare Seen with
 * the lines they expect, so entry order is call order. Callbacks with a third IntPtr* parameter
 * write a result handle back for the managed caller, while those without one serve events and void
 * delegates.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Interop;
using static VellaTro.dotNet.Tests.Native;

namespace VellaTro.dotNet.Tests;

/// <summary>
/// The native functions here are the test's own [UnmanagedCallersOnly] methods. They note what they
/// see in Seen, which each test starts empty.
/// </summary>
public unsafe class EventTests
{
    /// <summary>
    /// Static because the callbacks are static functions with no test instance to reach.
    /// </summary>
    private static readonly List<string> Seen = new List<string>();

    public EventTests()
    {
        Seen.Clear();
    }

    /// <summary>
    /// Builds one line from the event name, the number of event parameters, the Action of the
    /// change and the sender's Count. The first Add gives "CollectionChanged 2 Add 1".
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnCollectionChanged(IntPtr sender, IntPtr eventArgs)
    {
        delegate* unmanaged<IntPtr, IntPtr> name = &EventArgsExports.GetEventName;
        delegate* unmanaged<IntPtr, IntPtr> parameters = &EventArgsExports.GetEventParams;
        delegate* unmanaged<IntPtr, IntPtr> args = &EventArgsExports.GetEventArgs;
        delegate* unmanaged<IntPtr, int> length = &ArrayInterop.GetArrayLength;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> getProperty = &NativeExports.GetPropertyByName;
        // args gives the event's own arguments object, here the collection-changed arguments whose
        // Action property is read by name.
        IntPtr changed = args(eventArgs);
        Seen.Add($"{Text(name(eventArgs))} {length(parameters(eventArgs))} {AsText(getProperty(changed, Str("Action")))} {AsText(getProperty(sender, Str("Count")))}");
    }

    [Fact]
    public void AnEventReachesTheNativeFunctionUntilItIsUnregistered()
    {
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, int> register = &NativeExports.RegisterEventCallback;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, int> unregister = &NativeExports.UnregisterEventCallback;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, int> invokeVoid = &NativeExports.InvokeVoidMethod;
        delegate* unmanaged<IntPtr, IntPtr, void> handler = &OnCollectionChanged;
        // The generic type is named in the runtime's backtick form, here an ObservableCollection
        // of strings.
        IntPtr collection = New("System.Collections.ObjectModel.ObservableCollection`1[System.String]");

        // Only the first Add runs while the handler is registered, so Seen gets one line. The Add
        // after unregistering adds nothing.
        Assert.Equal(0, register(collection, Str("CollectionChanged"), (IntPtr)handler));
        invokeVoid(collection, Str("Add"), IntPtr.Zero, Str("one"));
        Assert.Equal(0, unregister(collection, Str("CollectionChanged"), (IntPtr)handler));
        invokeVoid(collection, Str("Add"), IntPtr.Zero, Str("two"));

        Assert.Equal(new[] { "CollectionChanged 2 Add 1" }, Seen);
        // An event name the type does not have gives -1 and a MissingMemberException.
        Assert.Equal(-1, register(collection, Str("Nothing"), (IntPtr)handler));
        Assert.Equal("System.MissingMemberException: Event cannot be found: Nothing", LastError());
    }

    /// <summary>
    /// Serves as a Func of Int32 to Int32. It reads the first event parameter as an Int32 and
    /// writes a handle to three times that value through result, so 7 gives 21.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void Triple(IntPtr sender, IntPtr eventArgs, IntPtr* result)
    {
        delegate* unmanaged<IntPtr, IntPtr> parameters = &EventArgsExports.GetEventParams;
        delegate* unmanaged<IntPtr, int, int> first = &ArrayInterop.GetInt32Element;
        *result = Int(first(parameters(eventArgs), 0) * 3);
    }

    /// <summary>
    /// Serves both as an Action of Int32 and as the Unloading handler. It records only the event
    /// name, which for a registered method is the name given when it was registered.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void NoteEventName(IntPtr sender, IntPtr eventArgs)
    {
        delegate* unmanaged<IntPtr, IntPtr> name = &EventArgsExports.GetEventName;
        Seen.Add(Text(name(eventArgs)));
    }

    [Fact]
    public void ANativeFunctionServesAsADelegateWithOrWithoutAResult()
    {
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> registerMethod = &NativeExports.RegisterMethodCallback;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, int> invokeInt32 = &NativeExports.InvokeInt32Method;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, int> invokeVoid = &NativeExports.InvokeVoidMethod;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr*, void> triple = &Triple;
        delegate* unmanaged<IntPtr, IntPtr, void> count = &NoteEventName;
        IntPtr list = New("System.Collections.Generic.List`1[System.Int32]");
        invokeVoid(list, Str("Add"), IntPtr.Zero, Int(1));
        invokeVoid(list, Str("Add"), IntPtr.Zero, Int(2));

        // The delegate type is given by name and the next string names the callback. The handle
        // returned is a delegate whose Invoke reaches Triple.
        IntPtr tripler = registerMethod(list, Str("System.Func`2[System.Int32,System.Int32]"), Str("Triple"), (IntPtr)triple);
        Assert.Equal(21, invokeInt32(tripler, Str("Invoke"), IntPtr.Zero, Int(7)));
        // List.ForEach calls the Action once for each of the two elements, so Seen gets "Each"
        // twice.
        IntPtr counter = registerMethod(list, Str("System.Action`1[System.Int32]"), Str("Each"), (IntPtr)count);
        Assert.Equal(0, invokeVoid(list, Str("ForEach"), IntPtr.Zero, counter));
        Assert.Equal(new[] { "Each", "Each" }, Seen);

        // An unknown delegate type gives the zero handle and an ArgumentNullException saying the
        // type is null.
        Assert.Equal(IntPtr.Zero, registerMethod(list, Str("No.Such.Delegate"), Str("None"), (IntPtr)count));
        Assert.StartsWith("System.ArgumentNullException: Type is null", LastError());
    }

    /// <summary>
    /// Handles the Resolving event: parameter 1 is read as the assembly name being sought and its
    /// Name is recorded. The zero result means nothing was found.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnResolving(IntPtr sender, IntPtr eventArgs, IntPtr* result)
    {
        delegate* unmanaged<IntPtr, IntPtr> parameters = &EventArgsExports.GetEventParams;
        delegate* unmanaged<IntPtr, int, IntPtr> value = &ArrayInterop.GetArrayValue;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> getProperty = &NativeExports.GetPropertyByName;
        Seen.Add("Resolving " + AsText(getProperty(value(parameters(eventArgs), 1), Str("Name"))));
        *result = IntPtr.Zero;
    }

    [Fact]
    public void LoadContextsLoadAssembliesResolveAndUnload()
    {
        delegate* unmanaged<IntPtr, byte, IntPtr> create = &LoadContextInterop.CreateLoadContext;
        delegate* unmanaged<IntPtr, byte> isCollectible = &LoadContextInterop.IsContextCollectible;
        delegate* unmanaged<IntPtr, IntPtr> name = &LoadContextInterop.GetContextName;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> fromPath = &LoadContextInterop.LoadContextAssemblyFromPath;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> fromStream = &LoadContextInterop.LoadContextAssemblyFromStream;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> byName = &LoadContextInterop.LoadContextAssemblyByName;
        delegate* unmanaged<IntPtr, IntPtr> assemblies = &LoadContextInterop.GetContextAssemblies;
        delegate* unmanaged<IntPtr, IntPtr> contextOf = &LoadContextInterop.GetAssemblyLoadContext;
        delegate* unmanaged<IntPtr> all = &LoadContextInterop.RefreshAllLoadContexts;
        delegate* unmanaged<IntPtr, IntPtr, int> onResolving = &LoadContextInterop.RegisterResolvingCallback;
        delegate* unmanaged<IntPtr, IntPtr, int> onUnloading = &LoadContextInterop.RegisterUnloadingCallback;
        delegate* unmanaged<IntPtr, int> unload = &LoadContextInterop.UnloadContext;
        delegate* unmanaged<IntPtr, int> length = &ArrayInterop.GetArrayLength;
        delegate* unmanaged<IntPtr, IntPtr, byte> equals = &NativeExports.HandleEquals;
        delegate* unmanaged<IntPtr, IntPtr, BindingFlags, IntPtr, IntPtr, IntPtr> invoke = &TypeExports.InvokeMemberOf;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr*, void> resolving = &OnResolving;
        delegate* unmanaged<IntPtr, IntPtr, void> unloading = &NoteEventName;
        // The test assembly's own file is loaded again into new contexts, once by path and once by
        // stream.
        string path = typeof(ObjectHandles).Assembly.Location;

        // The byte 1 makes the context collectible, which the later unload needs; a context made
        // with 0 refuses to unload.
        IntPtr plugins = create(Str("plugins"), 1);
        Assert.Equal(1, isCollectible(plugins));
        Assert.Equal("plugins", Text(name(plugins)));
        IntPtr library = fromPath(plugins, Str(path));
        Assert.Equal(1, equals(contextOf(library), plugins));
        Assert.Equal(1, length(assemblies(plugins)));
        // All contexts include the default one as well as plugins, so there are at least two.
        Assert.True(length(all()) >= 2);

        IntPtr streamed = create(Str("streamed"), 1);
        // File.OpenRead gives a stream handle, and fromStream reads the assembly from it.
        IntPtr file = invoke(Type("System.IO.File"), Str("OpenRead"), BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, IntPtr.Zero, Args(Str(path)));
        Assert.Equal(1, equals(contextOf(fromStream(streamed, file)), streamed));

        Assert.Equal(0, onResolving(plugins, (IntPtr)resolving));
        Assert.Equal(0, onUnloading(plugins, (IntPtr)unloading));
        // Loading a missing name first raises Resolving; its zero result ends in the zero handle
        // and a FileNotFoundException. Unloading then raises Unloading, so Seen holds both entries
        // in that order.
        Assert.Equal(IntPtr.Zero, byName(plugins, New("System.Reflection.AssemblyName", Str("Missing.Plugin"))));
        Assert.StartsWith("System.IO.FileNotFoundException:", LastError());
        Assert.Equal(0, unload(plugins));
        Assert.Equal(new[] { "Resolving Missing.Plugin", "Unloading" }, Seen);

        // A context created with 0 is not collectible, so unloading it gives -1 and an
        // InvalidOperationException.
        Assert.Equal(-1, unload(create(Str("fixed"), 0)));
        Assert.StartsWith("System.InvalidOperationException:", LastError());
    }
}
