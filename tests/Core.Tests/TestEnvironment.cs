using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Core.Tests
{
    /// <summary>
    /// Set up once for the whole test run: the program's local store (Encrypt.GetAppDataPath, under the
    /// user's application-data folder) and the current user's certificate stores (on Linux under $HOME) point at a
    /// fresh temporary folder, and the brokers' native DLLs,
    /// named by their Windows paths in Core, resolve to the stand-ins built beside the tests.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// The GUID keeps each run's store apart, so no run reads data left by an earlier one.
        /// </summary>
        public static readonly string iAppDataRoot = Path.Combine(Path.GetTempPath(), "GalriNixTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A module initializer runs before any test in this assembly, so every path lookup sees
        /// the redirected folders.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(iAppDataRoot);
            // On Linux, .NET derives application data from XDG_CONFIG_HOME or HOME. On Windows it
            // uses APPDATA.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", iAppDataRoot);
            Environment.SetEnvironmentVariable("APPDATA", iAppDataRoot);
            Environment.SetEnvironmentVariable("HOME", iAppDataRoot);
            // Only imports declared in OrderService's assembly go through this resolver.
            NativeLibrary.SetDllImportResolver(typeof(OrderService).Assembly, ResolveNativeStandIn);
        }

        private static IntPtr ResolveNativeStandIn(string aLibraryName, Assembly aAssembly, DllImportSearchPath? aSearchPath)
        {
            // Example: a name ending in \Foo.dll becomes libFoo.so. Returning zero hands the
            // import back to the default search.
            string tFileName = aLibraryName.Replace('\\', '/');
            tFileName = tFileName.Substring(tFileName.LastIndexOf('/') + 1);
            string tStandIn = Path.Combine(AppContext.BaseDirectory, "lib" + Path.GetFileNameWithoutExtension(tFileName) + ".so");
            return File.Exists(tStandIn) ? NativeLibrary.Load(tStandIn) : IntPtr.Zero;
        }
    }
}
