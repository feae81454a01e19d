using System;

namespace Interop
{
    /// <summary>
    /// Manual preload of the trusted platform assemblies before resolving types.
    /// </summary>
    internal static class AssemblyLoader
    {
        internal static void LoadTrustedAssemblies()
        {
            string trustedAssembliesString = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")?.ToString();

            if (string.IsNullOrEmpty(trustedAssembliesString))
            {
                return;
            }

            // The runtime separates trusted assembly paths with ';' on Windows and ':' elsewhere.
            char sep = ';';
            if (!OperatingSystem.IsWindows())
            {
                sep = ':';
            }

            string[] trustedAssemblies = trustedAssembliesString.Split(sep);

            foreach (string assemblyPath in trustedAssemblies)
            {
                try
                {
                    // Each load is isolated, so one unloadable path doesn't stop the rest from
                    // loading.
                    System.Reflection.Assembly.LoadFrom(assemblyPath);
                }
                catch (Exception)
                {
                    // nothing to do, go to the next one
                }
            }
        }
    }
}
