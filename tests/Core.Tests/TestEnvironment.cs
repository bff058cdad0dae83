using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Core.Tests
{
    /// <summary>
    /// Points the program's local store (Encrypt.GetAppDataPath, under the user's
    /// application-data folder) at a fresh temporary folder for the whole test run.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string iAppDataRoot = Path.Combine(Path.GetTempPath(), "GalriNixTests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(iAppDataRoot);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", iAppDataRoot);
            Environment.SetEnvironmentVariable("APPDATA", iAppDataRoot);
        }
    }
}
