using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SolleTec.Native
{
    /// <summary>Wrapper for PeldanoSystemCheck.dll next to the program.</summary>
    public static class SystemCheckWrapper
    {
        public static bool IsDllAvailable() => NativeDll.Yuklenebilir("PeldanoSystemCheck.dll");
    }

    /// <summary>Wrapper for SystemOptimizer.dll next to the program.</summary>
    public static class SystemOptimizerWrapper
    {
        public static bool IsDllAvailable() => NativeDll.Yuklenebilir("SystemOptimizer.dll");
    }

    internal static class NativeDll
    {
        /// <summary>
        /// Loads the library by full path and frees it again. A missing file, another architecture
        /// or a missing dependency all read as false.
        /// </summary>
        internal static bool Yuklenebilir(string dll)
        {
            IntPtr modul = LoadLibraryW(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll));
            if (modul == IntPtr.Zero) return false;
            FreeLibrary(modul);
            return true;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);
    }
}
