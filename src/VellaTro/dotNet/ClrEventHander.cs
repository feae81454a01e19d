using System;

namespace VellaTro.dotNet
{
    /// <summary>
    /// The native function that handles an event with no return value. sender is a handle to the
    /// ClrObject of the event source and eventArgs a handle to a ClrEventArgs, which is freed when
    /// the function returns.
    /// </summary>
    public delegate void ClrEventHander(IntPtr sender, IntPtr eventArgs);

    /// <summary>
    /// The native function that handles an event with a return value. It hands over a handle to
    /// the value in result, or zero for the default value; that handle is freed after it is read.
    /// </summary>
    public delegate void ClrEventHanderR(IntPtr sender, IntPtr eventArgs, out IntPtr result);
}
