/*
 * Locates the shared program-data directories: a root folder chosen by operating system, and a
 * WinPanel subfolder beneath it. Each read of either property checks the disk and creates a
 * missing folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace WinPanel
{
    public static class Platform
    {
        public static bool IsLinux
        {
            get { return RuntimeInformation.IsOSPlatform(OSPlatform.Linux); }
        }

        /// <summary>
        /// Gets the common program data directory, creating it if it does not exist.
        /// </summary>
        public static string ObtanixProgramDataDirectory
        {
            get
            {
                try
                {
                    // On Linux the root is a fixed path under /home; elsewhere it sits under the
                    // machine-wide application data folder.
                    string rootDir = IsLinux
                     ? Path.Combine("/home", "Obtanix", "ProgramData")
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obtanix");
                    if (!Directory.Exists(rootDir))
                    {
                        Directory.CreateDirectory(rootDir);
                    }
                    return rootDir;
                }
                catch (Exception err)
                {
                    Trace.WriteLine($"Could not establish Obtanix ProgramDataDirectory {err}");
                    // The bare throw keeps the original stack trace after the failure has been
                    // logged.
                    throw;
                }
            }
        }

        public static string WinPanelProgramDataDirectory
        {
            get
            {
                try
                {
                    // Reading the root property here also creates the root folder, so both levels
                    // exist when this returns.
                    string winpanelDir = Path.Combine(ObtanixProgramDataDirectory, "WinPanel");
                    if (!Directory.Exists(winpanelDir))
                    {
                        Directory.CreateDirectory(winpanelDir);
                    }
                    return winpanelDir;
                }
                catch (Exception err)
                {
                    Trace.WriteLine($"Could no establish WinPanel ProgramDataDirectory {err}");
                    throw;
                }
            }
        }
    }
}
