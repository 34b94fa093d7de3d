using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using WinPanel.Views;

namespace WinPanel
{
    public partial class App : Application
    {
        /// <summary>
        /// True while the light theme variant is in effect (the colours of the browse tree's
        /// connect state and the datalog rows depend on it).
        /// </summary>
        public static bool IsLightThemeSelected => Current?.ActualThemeVariant != ThemeVariant.Dark;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow(desktop.Args);
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
