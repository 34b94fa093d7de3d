/*
 * Starts the Avalonia desktop app. Once the framework is ready, it sends trace output to the
 * console error stream and shows the main window. It then creates the shared SecuredApp and puts
 * the current project file next to the per-user config file. Other code reads both through static
 * properties.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using System;
using Obtanix.Sat;
using System.Diagnostics;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Obtanix.Sat
{
    public class App : Application
    {
        public static SecuredApp SecuredApp { get; private set; }
        public static FileInfo ProjectFile { get; private set; }

        private string PrjFileName = "curr_prj.sat";

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            ConsoleTraceListener debugListener = new ConsoleTraceListener(useErrorStream: true);
            Trace.Listeners.Add(debugListener);

            SAT.Views.MainWindow mainWindow = new SAT.Views.MainWindow();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                desktop.MainWindow = mainWindow;
            }

            base.OnFrameworkInitializationCompleted();

            SecuredApp = new SecuredApp();

            // If locating the settings path fails, the error is swallowed and ProjectFile stays
            // null.
            try {
                var settingsfile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                string f = settingsfile.Substring(0, settingsfile.Length - "user.config".Length) + PrjFileName;
                ProjectFile = new FileInfo(f);
            } catch { }
        }

        public static string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
