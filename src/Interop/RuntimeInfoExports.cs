/*
 * Reports the runtime's framework description and this assembly's file version to native callers
 * as ClrString pointers.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using VellaTro.dotNet.Core;

namespace Interop
{
	internal static class RuntimeInfoExports
	{
		[UnmanagedCallersOnly]
		internal static IntPtr GetFrameworkDescription()
		{
			// There is no try/catch, so a failure here is not logged on the session.
			return ClrString.CreateInstance(RuntimeInformation.FrameworkDescription);
		}

		[UnmanagedCallersOnly]
		internal static IntPtr GetAssemblyFileVersion()
		{
			try
			{
				// An empty assembly Location makes GetVersionInfo throw. A file without a version
				// resource gives a null FileVersion, so the ToString call throws. Either way the
				// error is logged and zero is returned.
				return ClrString.CreateInstance(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString());
			}
			catch (Exception ex)
			{
				ClrSession.GetDefault().LogCallBackError(ex);
			}
			return IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		internal static Int32 ReservedQuad(IntPtr ncProcessName, IntPtr ncProcessCmdLine, IntPtr ncWorkingDir, IntPtr ncOutput)
		{
			return 0;
		}

		[UnmanagedCallersOnly]
		internal static Int32 ReservedPair(IntPtr ncProcessName, IntPtr ncProcessCmdLine)
		{
			return 0;
		}
	}
}
