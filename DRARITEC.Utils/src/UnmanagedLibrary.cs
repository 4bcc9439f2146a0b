/*
 * Loads a native library by file name, hands out its exported functions as delegates, and unloads
 * it on Dispose; a handle of zero marks the unloaded state.
 */
using System;
using System.Runtime.InteropServices;

namespace DRARITEC
{
    public class UnmanagedLibrary : IDisposable
    {
        private static class NativeMethods
        {
            private const string KernelLib = "kernel32";

            [DllImport(KernelLib, CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false)]
            public static extern IntPtr LoadLibrary(string fileName);

            [DllImport(KernelLib, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool FreeLibrary(IntPtr hModule);

            [DllImport(KernelLib)]
            public static extern IntPtr GetProcAddress(IntPtr hModule,
                string procname);
        }

        private IntPtr library_handle = IntPtr.Zero;
        private object library_handle_lock = new object();

        /// <summary>
        /// Because of SetLastError, LoadLibrary keeps its Win32 error, so a failed load is turned
        /// into the matching exception here.
        /// </summary>
        public UnmanagedLibrary(string filename)
        {
            library_handle = NativeMethods.LoadLibrary(filename);

            if (library_handle == IntPtr.Zero)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        /// <summary>
        /// T must be a delegate type that matches the export's signature; the cast goes through
        /// object because the class constraint does not let a Delegate be cast straight to T.
        /// </summary>
        public T GetFunction<T>(string function) where T : class
        {
            IntPtr symbol = NativeMethods.GetProcAddress(library_handle, function);
            if (symbol == IntPtr.Zero)
            {
                throw new Exception(string.Format("Could not load function {0}", function));
            }

            return (T)(object)Marshal.GetDelegateForFunctionPointer(
                symbol, typeof(T));
        }


        /// <summary>
        /// The lock and the reset to zero make repeated or concurrent calls free the library only
        /// once.
        /// </summary>
        public void Dispose()
        {
            lock (library_handle_lock)
            {
                if (library_handle != IntPtr.Zero)
                {
                    NativeMethods.FreeLibrary(library_handle);
                    library_handle = IntPtr.Zero;
                }
            }
        }
    }
}
