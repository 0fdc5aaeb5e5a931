using System;
using System.IO;

namespace IBuEngHost
{
    internal static class IBuEngHostDefs
    {
        private const string kIBuEngDllName = "IBuEng.dll";

        /// <summary>
        /// The folder that holds IBuEngHost.exe; on an install that is
        /// Program.ProgramFilesx86() + AlvovioBackup.kIDPSubPath.
        /// </summary>
        public static string GetBuEngDllPath()
        {
            return Path.GetDirectoryName(typeof(IBuEngHostDefs).Assembly.Location);
        }

        public static string GetIBuEngDllPath()
        {
            return Path.Combine(GetBuEngDllPath(), kIBuEngDllName);
        }

        /// <summary>
        /// The native platform as Windows sets it: PROCESSOR_ARCHITEW6432 for a 32-bit process on
        /// 64-bit Windows, else PROCESSOR_ARCHITECTURE.
        /// </summary>
        public static PlatformVssType GetNativePlatformType()
        {
            string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
            if (string.IsNullOrEmpty(architecture))
            {
                architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            }
            if (string.Equals(architecture, "x86", StringComparison.OrdinalIgnoreCase))
            {
                return PlatformVssType.ARCH_X86;
            }
            if (string.Equals(architecture, "AMD64", StringComparison.OrdinalIgnoreCase))
            {
                return PlatformVssType.ARCH_AMD64;
            }
            return PlatformVssType.ARCH_INVALID;
        }
    }
}
