/*
 * Shows a modal report of retrieving tunables from a named control at a given IP address, and lets
 * the user either run a supplied callback to open the list or dismiss the dialog. ShowAsync builds
 * the window through the private constructor and awaits it until it closes. Escape closes the
 * window, and Left or Right moves focus between the two buttons.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using WinPanel.Models;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public partial class RetrieveTunablesReportWindow : CenterOwnerWindow
    {
        private readonly Action _openList;
        /// <summary>
        /// With no owner given, the dialog is parented to MainWindow.Instance; the returned task
        /// completes when the dialog closes and carries no result.
        /// </summary>
        public static async Task ShowAsync(string controlID, string IPAddress, string report, Action openList, Window? owner = null)
        {
            var dialog = new RetrieveTunablesReportWindow(controlID, IPAddress, report, openList);

            // Wait for result
            await dialog.ShowDialog(owner ?? MainWindow.Instance);
        }

        /// <summary>
        /// Windows built through this constructor alone leave _openList null, which is why
        /// OpenButtonClick invokes it with a null check.
        /// </summary>
        public RetrieveTunablesReportWindow()
        {
            InitializeComponent();
        }

        private RetrieveTunablesReportWindow(string controlID, string IPAddress, string report, Action openList)
            : this()
        {
            Title = $"Retrieve tunables from '{controlID}' at IP {IPAddress}";
            reportTextBlock.Text = report;
            _openList = openList;
            SetDefaultControl(openButton);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A key pressed with any modifier returns at once and is not marked handled.
            if (e.KeyModifiers != KeyModifiers.None)
                return;

            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                case Key.Left:
                case Key.Right:
                    // Left and Right act the same: each press swaps focus to whichever of the two
                    // buttons is not focused.
                    if (cancelButton.IsFocused)
                        openButton.Focus(NavigationMethod.Tab);
                    else
                        cancelButton.Focus(NavigationMethod.Tab);
                    break;
                default:
                    // Other keys return here so that e.Handled stays false for them.
                    return;
            }
            e.Handled = true;
        }

        public void OpenButtonClick(object sender, RoutedEventArgs e)
        {
            // The callback runs before the window closes.
            _openList?.Invoke();
            Close();
        }

        public void CancelButtonClick(object sender, RoutedEventArgs e) => Close();
    }
}
