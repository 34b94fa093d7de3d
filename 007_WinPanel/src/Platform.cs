/*
 * Resolves the shared program-data folder and the WinPanel folder beneath it. Each read of either
 * property checks the directory and creates it if it is missing. Any failure is written to Trace
 * and rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace WinPanel
{
	public static class Platform
	{
		public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

		public static string ObtanixProgramDataDirectory
		{
			get
			{
				try
				{
					// On Linux the root is a fixed path under /home, and elsewhere it sits under
					// CommonApplicationData.
					string root = IsLinux ? Path.Combine("/home", "Obtanix", "ProgramData") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obtanix");

					if (!Directory.Exists(root))
					{
						Directory.CreateDirectory(root);
					}

					return root;
				}
				catch (Exception ex)
				{
					Trace.WriteLine($"Could not establish Obtanix ProgramDataDirectory {ex}");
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
					// Going through the parent property first makes sure the parent folder exists
					// before this subfolder is created.
					string root = Path.Combine(ObtanixProgramDataDirectory, "WinPanel");

					if (!Directory.Exists(root))
					{
						Directory.CreateDirectory(root);
					}

					return root;
				}
				catch (Exception ex)
				{
					Trace.WriteLine($"Could no establish WinPanel ProgramDataDirectory {ex}");
					throw;
				}
			}
		}
	}
}
