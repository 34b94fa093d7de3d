/*
 * Starts the Avalonia application by loading its XAML and, when running under a classic desktop
 * lifetime, creating the main window with a fresh view model as its data context. It also exposes
 * the executing assembly's version and a display string that combines the assembly name with that
 * version.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BelroVia.ViewModels;

namespace BelroVia
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Only a classic desktop lifetime gets a main window from this method.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.MainWindow = new ZalvaniaManager.MainWindow
                {
                    DataContext = new MainWindowViewModel(),
                };
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Returns the current executing assembly version.
        /// </summary>
        public static System.Version AssemblyVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Returns the current executing assembly name and version.
        /// </summary>
        public static string AssemblyNameString
        {
            get
            {
                var assemblyVersion = AssemblyVersion;
                var version = $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name} {assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
                return version;
            }
        }
    }
}
