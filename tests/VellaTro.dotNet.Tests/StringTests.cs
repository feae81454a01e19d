/*
 * Tests that string handles carry text in and out of the string exports. Text arrives from a
 * UTF-16 pointer, either with a length or up to its terminator, or from a null-terminated UTF-8
 * buffer. It leaves as a managed string or as an ANSI buffer, and a released handle or a zero
 * handle makes the length export report -1 with the reason left in the last error.
 */
using System.Runtime.InteropServices;
using System.Text;
using Interop;
using static VellaTro.dotNet.Tests.Native;

namespace VellaTro.dotNet.Tests;

public unsafe class StringTests
{
    [Fact]
    public void StringHandlesCarryTextBothWays()
    {
        delegate* unmanaged<IntPtr, int, IntPtr> fromPointer = &StringExports.CreateStringFromPointer;
        delegate* unmanaged<IntPtr, IntPtr> fromPlatform = &StringExports.CreateStringFromPlatform;
        delegate* unmanaged<IntPtr, int> length = &StringExports.GetStringLength;
        delegate* unmanaged<IntPtr, int> utf8Length = &StringExports.GetStringUtf8Length;
        delegate* unmanaged<IntPtr, IntPtr> toAnsi = &StringExports.ToAnsiHandle;
        delegate* unmanaged<IntPtr, byte> freeChecked = &StringExports.FreeBufferChecked;
        delegate* unmanaged<IntPtr, void> release = &StringExports.FreeBufferQuietly;

        IntPtr cut;
        IntPtr terminated;
        // Pinning a C# string gives a pointer to its UTF-16 characters followed by a terminating
        // zero char, which the zero-length call relies on.
        fixed (char* text = "Grüße, world")
        {
            // A length of 5 keeps only "Grüße" from the twelve characters, while the call below
            // passes 0 and reads up to the terminator.
            cut = fromPointer((IntPtr)text, 5);
            terminated = fromPointer((IntPtr)text, 0);
        }
        // The appended zero byte terminates the buffer, since fromPlatform receives only a
        // pointer.
        byte[] utf8 = Encoding.UTF8.GetBytes("Grüße\0");
        IntPtr platform;
        fixed (byte* bytes = utf8)
        {
            platform = fromPlatform((IntPtr)bytes);
        }

        Assert.Equal("Grüße", Text(cut));
        Assert.Equal("Grüße, world", Text(terminated));
        Assert.Equal("Grüße", Text(platform));
        Assert.Equal(5, length(platform));
        // "Grüße" is 5 chars but 7 UTF-8 bytes, because ü and ß take two bytes each.
        Assert.Equal(7, utf8Length(platform));
        IntPtr ansi = toAnsi(Str("plain"));
        Assert.Equal("plain", Marshal.PtrToStringAnsi(ansi));
        Assert.Equal(1, freeChecked(ansi));

        release(cut);
        Assert.Equal(-1, length(cut));
        Assert.Equal("System.ArgumentException: Unable to cast object to type 'System.String'", LastError());
    }

    [Fact]
    public void AZeroStringHandleFailsWithMinusOne()
    {
        delegate* unmanaged<IntPtr, int> length = &StringExports.GetStringLength;

        Assert.Equal(-1, length(IntPtr.Zero));
        Assert.StartsWith("System.ArgumentNullException:", LastError());
    }
}
