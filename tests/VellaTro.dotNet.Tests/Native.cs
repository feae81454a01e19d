using System.Reflection;
using System.Runtime.InteropServices;
using Interop;

namespace VellaTro.dotNet.Tests;

/// <summary>
/// Calls that most tests share, made as the native host makes them: through function pointers to
/// the exports.
/// </summary>
internal static unsafe class Native
{
    internal const BindingFlags CreateInstance = BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance;

    internal static IntPtr Str(string value)
    {
        delegate* unmanaged<IntPtr, int, IntPtr> create = &StringExports.CreateStringFromPointer;
        fixed (char* text = value)
        {
            return create((IntPtr)text, value.Length);
        }
    }

    /// <summary>
    /// The text of a string handle, copied out as the host copies it; null for the zero handle.
    /// </summary>
    internal static string Text(IntPtr handle)
    {
        delegate* unmanaged<IntPtr, IntPtr> toUnicode = &StringExports.ToUnicodeHandle;
        delegate* unmanaged<IntPtr, byte> free = &StringExports.FreeBuffer;
        IntPtr buffer = toUnicode(handle);
        string text = Marshal.PtrToStringUni(buffer);
        free(buffer);
        return text;
    }

    internal static IntPtr Int(int value)
    {
        delegate* unmanaged<int, IntPtr> toHandle = &NativeExports.Int32ToHandle;
        return toHandle(value);
    }

    internal static IntPtr Type(string name)
    {
        delegate* unmanaged<IntPtr, IntPtr> getType = &AssemblyInterop.GetClrType;
        return getType(Str(name));
    }

    internal static string TypeName(IntPtr type)
    {
        delegate* unmanaged<IntPtr, IntPtr> fullName = &TypeExports.GetFullName;
        return Text(fullName(type));
    }

    /// <summary>
    /// An ObjectArray handle holding the objects of the handles given.
    /// </summary>
    internal static IntPtr Args(params IntPtr[] values)
    {
        delegate* unmanaged<int, IntPtr> newArray = &ArrayInterop.NewObjectArray;
        delegate* unmanaged<IntPtr, int, IntPtr, int> set = &ArrayInterop.SetObjectElement;
        IntPtr array = newArray(values.Length);
        for (int i = 0; i < values.Length; i++)
        {
            set(array, i, values[i]);
        }
        return array;
    }

    /// <summary>
    /// A new instance of the type named, through its constructor that fits the arguments.
    /// </summary>
    internal static IntPtr New(string typeName, params IntPtr[] arguments)
    {
        delegate* unmanaged<IntPtr, IntPtr, BindingFlags, IntPtr, IntPtr, IntPtr> invoke = &TypeExports.InvokeMemberOf;
        return invoke(Type(typeName), Str(""), CreateInstance, IntPtr.Zero, Args(arguments));
    }

    internal static int AsInt(IntPtr handle)
    {
        delegate* unmanaged<IntPtr, int> asInt = &NativeExports.AsInt322;
        return asInt(handle);
    }

    internal static string AsText(IntPtr handle)
    {
        delegate* unmanaged<IntPtr, IntPtr> value = &NativeExports.GetStringValue;
        return Text(value(handle));
    }

    /// <summary>
    /// "Type: message" of the session's last error, which the call clears; null when there is none.
    /// </summary>
    internal static string LastError()
    {
        delegate* unmanaged<IntPtr> last = &ExceptionExports.GetLastClrException;
        delegate* unmanaged<IntPtr, IntPtr> type = &ExceptionExports.GetExceptionType;
        delegate* unmanaged<IntPtr, IntPtr> message = &ExceptionExports.GetMessage;
        IntPtr exception = last();
        return exception == IntPtr.Zero ? null : TypeName(type(exception)) + ": " + Text(message(exception));
    }
}
