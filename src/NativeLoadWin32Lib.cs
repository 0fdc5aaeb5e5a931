/*
 * Loads a native DLL and looks up its exported functions through kernel32. A zero result becomes a
 * Win32Exception carrying the error code that Windows set.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;

namespace IBuEngHost
{
    internal static class NativeLoadWin32Lib
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// SetLastError makes the error readable through Marshal.GetLastWin32Error; ExactSpelling
        /// stops a search for A/W variants, since GetProcAddress takes an ANSI name only.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Returns the number of characters copied, or the buffer size needed when lpBuffer is too
        /// small.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDllDirectory", SetLastError = true)]
        public static extern uint GetDllDirectory(uint nBufferLength, StringBuilder lpBuffer);

        public static IntPtr LoadNativeLibrary(string path)
        {
            IntPtr handle = LoadLibrary(path);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "LoadLibrary failed for " + path);
            }
            return handle;
        }

        public static IntPtr GetMethodAddress(IntPtr handle, string name)
        {
            IntPtr address = GetProcAddress(handle, name);
            if (address == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "GetProcAddress failed for " + name);
            }
            return address;
        }
    }
}
