/*
 * Covers the exports that are not tied to one member: creating and inspecting exceptions, the
 * session's last error, fallback values for bad arguments, and converting between delegates and
 * native function pointers. It also checks runtime information and ThreadSafeDisposable. A failing
 * export gives a fallback value and stores an exception that LastError reads and clears. Each
 * check therefore reads the error right after the call it concerns.
 */
using System.Runtime.InteropServices;
using Interop;
using VellaTro.dotNet.Caching;
using static VellaTro.dotNet.Tests.Native;

namespace VellaTro.dotNet.Tests;

public unsafe class SessionTests
{
    [Fact]
    public void ExceptionsAreCreatedAndInspected()
    {
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> create = &ExceptionExports.CreateClrException;
        delegate* unmanaged<IntPtr, IntPtr, byte> isOfType = &ExceptionExports.IsExceptionOfType;
        delegate* unmanaged<IntPtr, int> hResult = &ExceptionExports.GetHResult;
        delegate* unmanaged<IntPtr, IntPtr> message = &ExceptionExports.GetMessage;
        delegate* unmanaged<IntPtr, IntPtr> text = &ExceptionExports.GetExceptionText;
        delegate* unmanaged<IntPtr, IntPtr> stackTrace = &ExceptionExports.GetStackTrace;
        delegate* unmanaged<IntPtr, IntPtr> inner = &ExceptionExports.GetInnerException;
        delegate* unmanaged<IntPtr, IntPtr> baseException = &ExceptionExports.GetBaseException2;
        delegate* unmanaged<IntPtr, void> throwException = &ExceptionExports.ThrowException;
        delegate* unmanaged<IntPtr, IntPtr, void> raise = &ExceptionExports.RaiseClrException;

        // The exception is created without being thrown, so it has no stack trace and the stack
        // trace export gives the zero handle.
        IntPtr argument = create(Str("System.ArgumentException"), Str("bad value"));

        Assert.Equal("bad value", Text(message(argument)));
        // The type check ignores case but matches the exact type only: the lowercase name matches,
        // while the base type System.Exception does not.
        Assert.Equal(1, isOfType(argument, Str("system.argumentexception")));
        Assert.Equal(0, isOfType(argument, Str("System.Exception")));
        Assert.Equal(new ArgumentException().HResult, hResult(argument));
        Assert.StartsWith("System.ArgumentException: bad value", Text(text(argument)));
        Assert.Equal(IntPtr.Zero, stackTrace(argument));

        // The message-and-inner-exception constructor nests argument, so both the inner exception
        // and the base exception carry its message.
        IntPtr outer = New("System.InvalidOperationException", Str("outer"), argument);
        Assert.Equal("bad value", Text(message(inner(outer))));
        Assert.Equal("bad value", Text(message(baseException(outer))));

        // Neither call throws into the caller; each only sets the last error.
        throwException(argument);
        Assert.Equal("System.ArgumentException: bad value", LastError());
        raise(Str("System.InvalidOperationException"), Str("raised"));
        Assert.Equal("System.InvalidOperationException: raised", LastError());
    }

    [Fact]
    public void TheLastErrorIsHandedOutOnceAndCanBeReset()
    {
        delegate* unmanaged<IntPtr, IntPtr> fullName = &TypeExports.GetFullName;
        delegate* unmanaged<IntPtr> last = &ExceptionExports.GetLastClrException;
        delegate* unmanaged<void> reset = &ExceptionExports.ResetErrorState;
        delegate* unmanaged<int, IntPtr> session = &ExceptionExports.GetSessionObject;

        // A zero type handle fails with an ArgumentNullException. The first LastError read takes
        // it, and the second finds nothing.
        Assert.Equal(IntPtr.Zero, fullName(IntPtr.Zero));
        Assert.Equal("System.ArgumentNullException: Value cannot be null. (Parameter 'ncType')", LastError());
        Assert.Null(LastError());

        fullName(IntPtr.Zero);
        // reset empties a pending error without it ever being read.
        reset();
        Assert.Equal(IntPtr.Zero, last());

        // A session exists for the current managed thread id, while -1 gives the zero handle.
        Assert.NotEqual(IntPtr.Zero, session(Environment.CurrentManagedThreadId));
        Assert.Equal(IntPtr.Zero, session(-1));
    }

    /// <summary>
    /// A zero handle, a handle of the wrong type and a missing string argument each give the
    /// fallback value and leave the error that the export names.
    /// </summary>
    [Fact]
    public void BadArgumentsGiveFallbacksAndNamedErrors()
    {
        delegate* unmanaged<IntPtr, double> toDouble = &DecimalExports.DecimalToDouble;
        delegate* unmanaged<IntPtr, IntPtr> message = &ExceptionExports.GetMessage;
        delegate* unmanaged<IntPtr, IntPtr> parse = &DecimalExports.ParseDecimal;
        delegate* unmanaged<IntPtr, IntPtr> eventName = &EventArgsExports.GetEventName;

        // The decimal conversion falls back to -1, while the exports that return handles fall back
        // to the zero handle.
        Assert.Equal(-1, toDouble(IntPtr.Zero));
        Assert.Equal("System.ArgumentNullException: Value cannot be null. (Parameter 'ncDecimal')", LastError());
        Assert.Equal(IntPtr.Zero, message(Int(1)));
        Assert.Equal("System.ArgumentException: Unable to cast object to type 'System.Exception'", LastError());
        Assert.Equal(IntPtr.Zero, eventName(Str("no event")));
        Assert.Equal("System.ArgumentException: Unable to cast object to type 'VellaTro.dotNet.ClrEventArgs'", LastError());
        // A zero string handle is reported as a deallocated string argument.
        Assert.Equal(IntPtr.Zero, parse(IntPtr.Zero));
        Assert.Equal("System.ArgumentException: string argument has been deallocated. Parameter name: decimalAsString", LastError());
    }

    [UnmanagedCallersOnly]
    private static int Twice(int value) => value * 2;

    [Fact]
    public void DelegatesAndFunctionPointersConvertBothWays()
    {
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> toDelegate = &DelegateExports.MarshalDelegateFromPointer;
        delegate* unmanaged<IntPtr, IntPtr> toPointer = &DelegateExports.MarshalPointerFromDelegate;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, int> invoke = &NativeExports.InvokeInt32Method;
        delegate* unmanaged<int, int> twice = &Twice;

        // Twice is wrapped as an IntOperation delegate, so invoking it with 21 gives 42.
        // Converting the delegate back gives a pointer that doubles 5 to 10.
        IntPtr operation = toDelegate((IntPtr)twice, Type("VellaTro.dotNet.Tests.IntOperation"));
        Assert.Equal(42, invoke(operation, Str("Invoke"), IntPtr.Zero, Int(21)));

        delegate* unmanaged<int, int> back = (delegate* unmanaged<int, int>)toPointer(operation);
        Assert.Equal(10, back(5));

        // System.String is not a delegate type, so no delegate is made and the zero handle comes
        // back.
        Assert.Equal(IntPtr.Zero, toDelegate((IntPtr)twice, Type("System.String")));
        Assert.StartsWith("System.ArgumentException:", LastError());
        Assert.Equal(IntPtr.Zero, toPointer(Str("no delegate")));
        Assert.Equal("System.ArgumentException: Unable to cast object to type 'System.Delegate'", LastError());
    }

    [Fact]
    public void RuntimeInformationNamesTheRuntimeAndTheFileVersion()
    {
        delegate* unmanaged<IntPtr> framework = &RuntimeInfoExports.GetFrameworkDescription;
        delegate* unmanaged<IntPtr> version = &RuntimeInfoExports.GetAssemblyFileVersion;

        // Both expected strings depend on the runtime the tests run on and the file version the
        // assembly is built with.
        Assert.StartsWith(".NET 10", Text(framework()));
        Assert.Equal("1.0.0.0", Text(version()));
    }

    /// <summary>
    /// Counts how many times the disposing path runs. The short sleep keeps that path busy so that
    /// concurrent callers overlap inside it.
    /// </summary>
    private sealed class CountingDisposable : ThreadSafeDisposable
    {
        public int Disposals;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Interlocked.Increment(ref Disposals);
                Thread.Sleep(1);
            }
        }
    }

    [Fact]
    public void ThreadSafeDisposableDisposesOnceUnderConcurrentCallers()
    {
        var disposable = new CountingDisposable();

        // Thirty-two parallel Dispose calls must run the disposing path once. Afterwards the
        // object reports itself disposed and CheckUndisposed throws.
        Parallel.For(0, 32, _ => disposable.Dispose());

        Assert.Equal(1, disposable.Disposals);
        Assert.True(disposable.WasDisposed);
        Assert.Throws<ObjectDisposedException>(disposable.CheckUndisposed);
    }
}
