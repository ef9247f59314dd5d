/*
 * Opens a file with its associated program through the Win32 ShellExecute call, or through
 * Process.Start with shell execution when shell32 cannot be loaded. Both paths use
 * DefaultDirectory as the working directory and report success as a bool.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace ALDEREN.KSketch.Util
{
    public class KShell
    {
        [DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStr)] string lpOperation, [MarshalAs(UnmanagedType.LPStr)] string lpFile, [MarshalAs(UnmanagedType.LPStr)] string lpParameters, [MarshalAs(UnmanagedType.LPStr)] string lpDirectory, int nShowCmd);

        /// <summary>
        /// Captured once when the class initializes, so later changes to the process's current
        /// directory are not picked up unless this field is reassigned.
        /// </summary>
        public static string DefaultDirectory = Directory.GetCurrentDirectory();

        /// <summary>
        /// open any file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool Open(String file)
        {
            int res;
            try
            {
                // 5 is SW_SHOW, which activates and shows the opened window.
                res = (int)ShellExecute(IntPtr.Zero, "open", file, "", DefaultDirectory, 5);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Without shell32 (Mono), the file or address is opened through Process.Start.
                return OpenWithProcess(file);
            }

            // ShellExecute returns a value greater than 32 on success; 32 or less is an error
            // code.
            if (res > 32)
            {
                //executed
                return true;
            }
            else
            {
                return false;
            }
        }

        private static bool OpenWithProcess(String file)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(file);
                info.UseShellExecute = true;
                info.WorkingDirectory = DefaultDirectory;
                Process.Start(info);
                return true;
            }
            catch (Exception)
            {
                // Any failure to start the process gives false instead of an exception.
                return false;
            }
        }
    }
}
