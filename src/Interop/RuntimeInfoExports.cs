using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using VellaTro.dotNet.Core;

namespace Interop
{
	internal static class RuntimeInfoExports
	{
		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetFrameworkDescription()
		{
			// This names the runtime the process is running on, not the one this assembly was
			// built against.
			return (IntPtr)VellaTro.dotNet.Core.ClrString.CreateInstance(RuntimeInformation.FrameworkDescription);
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static IntPtr GetAssemblyFileVersion()
		{
			try
			{
				// This reads the version resource of the file this assembly was loaded from, not that
				// of the host executable.
				return (IntPtr)VellaTro.dotNet.Core.ClrString.CreateInstance(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString());
			}
			catch (Exception exception_B)
			{
				ClrSession.GetDefault().LogCallBackError(exception_B);
			}
			return IntPtr.Zero;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static Int32 ReservedQuad(IntPtr ncProcessName, IntPtr ncProcessCmdLine, IntPtr ncWorkingDir, IntPtr ncOutput)
		{
			return 0;
		}

		[global::System.Runtime.InteropServices.UnmanagedCallersOnly]		internal static Int32 ReservedPair(IntPtr ncProcessName, IntPtr ncProcessCmdLine)
		{
			return 0;
		}
	}
}
