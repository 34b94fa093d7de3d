using Avalonia;
using Avalonia.ReactiveUI;
using System;
using System.Reflection;

namespace WinPanel
{
    /// <summary>
    /// Build facts read once from assembly attributes at startup.
    /// </summary>
    class Program
    {
        /// <summary>
        /// A missing Version counts as beta. The build's own version string is never null here, so
        /// the null case does not arise.
        /// </summary>
        public static bool IsBeta { get => Version?.ToLower().Contains("beta") ?? true; }
        public static string Product = Assembly.GetExecutingAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "WinPanel";
        public static string Version = Assembly.GetExecutingAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "-unknown version-";
        public static string CopyRight = Assembly.GetExecutingAssembly()?.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "Copyright © Obtanix, Inc. 2024";
        public static string ExpirationDate = Assembly.GetExecutingAssembly()?.GetCustomAttribute<ExpirationDateAttribute>()?.ExpirationDate ?? $"{DateTime.MinValue:yyyy/MM/dd}";
        /// <summary>
        /// Static fields initialize in textual order, so this must stay below Version and
        /// ExpirationDate. Without the attribute, the date is DateTime.MinValue and a beta build
        /// counts as expired at once.
        /// </summary>
        public static bool HasExpired = Program.IsBeta && DateTime.Now > DateTime.Parse(Program.ExpirationDate);

        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();
    }
}
