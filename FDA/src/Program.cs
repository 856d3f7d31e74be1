/*
 * Starts the Windows Forms app: it quits if another process with the same name is running, picks a
 * data folder from the OS version, and passes that folder to the main form.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace FDA
{
    static class Program
    {

        static private string dataDir;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Prevent multiple instances of the app from running.
            Process[] processesByName = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            // The list includes this process, so a length above one means another copy is already
            // running.
            if (processesByName.Length > 1)
            {
                Application.Exit();
                return;
            }

            // Only Windows NT with major version 6 gets the ProgramData folder; any other version,
            // such as 10, gets the D: folder.
            if (Environment.OSVersion.Platform == System.PlatformID.Win32NT &
                    Environment.OSVersion.Version.Major == 6)
                dataDir = @"C:\ProgramData\Northwind\FDA";
            else
                dataDir = @"D:\NORTHWINDDATA\FDA";


            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(dataDir));
        }
    }
}
