using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using BelroVia.Views;
using SecureShell;

namespace ZalvaniaManager
{
    /// <summary>
    /// Click handlers of the File collector menu: start and stop the file collection service
    /// (PelteVik) and edit its configuration.
    /// </summary>
    public partial class MainWindow
    {
        public async void StartFileCollectorCommand(object? sender, RoutedEventArgs e)
        {
            ReportMenuSelection(sender, e);
            string message = "";
            bool started = await Task.Run(() => FileCollectionService.StartFileCollectionService(ref message));
            ReportFileCollectorCommand(started, "start", message);
        }

        public async void StopFileCollectorCommand(object? sender, RoutedEventArgs e)
        {
            ReportMenuSelection(sender, e);
            string message = "";
            bool stopped = await Task.Run(() => FileCollectionService.StopFileCollectionService(ref message));
            ReportFileCollectorCommand(stopped, "stop", message);
        }

        /// <summary>
        /// A failure without text was already reported by the service class when messages are verbose.
        /// </summary>
        static void ReportFileCollectorCommand(bool succeeded, string action, string message)
        {
            if (succeeded)
            {
                AddTabWindowMessage($"{FileCollectionService.FriendlyServiceName}: {action} requested.{Environment.NewLine}");
            }
            else if (!string.IsNullOrEmpty(message) || !VerboseMessages)
            {
                AddTabWindowMessage((string.IsNullOrEmpty(message) ? $"Failed to {action} {FileCollectionService.ServiceName} service." : message) + Environment.NewLine,
                    DisplayMessageType.Append, TargetWindow.Both, TextColorType.Error);
            }
        }

        /// <summary>
        /// A control connected in the main window is handed to the dialog, which then leaves its
        /// connection alone.
        /// </summary>
        public async void EditFileCollectionConfigurationCommand(object? sender, RoutedEventArgs e)
        {
            ReportMenuSelection(sender, e);
            var dialog = FirstLocalControlInterface is ControlInterface ci ? new ConfigureFileCollection(ci) : new ConfigureFileCollection();
            await ConfigureFileCollection.Show(this, dialog);
        }
    }
}
