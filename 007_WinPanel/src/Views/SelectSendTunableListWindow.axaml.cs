/*
 * Shows a modal picker that returns the tunable list the user chooses to send, or null when
 * cancelled. A static _instance allows only one picker at a time: a second ShowAsync call returns
 * null at once. The constructor fills the list box from the view model and, if that yields no
 * lists, opens the file prompt straight away. The Send button is enabled only while an item is
 * selected.
 */
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WinPanel.Models;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public partial class SelectSendTunableListWindow : CenterOwnerWindow
    {
        private static SelectSendTunableListWindow? _instance;
        private List<TunableListViewModel>? _tunableListViewModels;

        public static async Task<TunableList?> ShowAsync(Window? owner = null)
        {
            if (_instance != null)
            {
                // window is already open
                return null;
            }

            try
            {
                _instance = new SelectSendTunableListWindow();
                // Wait for result
                return await _instance.ShowDialog<TunableList?>(owner ?? MainWindow.Instance);
            }
            finally
            {
                // Cleared in finally so that another picker can open after this one closes, even
                // if ShowDialog throws.
                _instance = null;
            }
        }

        public SelectSendTunableListWindow()
        {
            InitializeComponent();

            sendButton.IsEnabled = false;
            tunableListNamesListBox.SelectionChanged += (o, s) => sendButton.IsEnabled = !(tunableListNamesListBox.SelectedItem == null);

            _tunableListViewModels = TunableWindowViewModel.Instance.UpdateSendListBox(tunableListNamesListBox);
            // With no lists available, the file prompt opens at once; the sender and event
            // arguments here are placeholders.
            if (_tunableListViewModels.Count == 0)
            {
                OpenFileButtonClick(new object(), new RoutedEventArgs());
            }
        }

        public async void OpenFileButtonClick(object sender, RoutedEventArgs e)
        {
            await TunableWindowViewModel.Instance.OpenTunableListsOnly();
            // Refreshing after the load keeps _tunableListViewModels in the same order as the list
            // box items, which SendButtonClick relies on.
            _tunableListViewModels = TunableWindowViewModel.Instance.UpdateSendListBox(tunableListNamesListBox);
        }

        /// <summary>
        /// SelectedIndex is used directly as an index into _tunableListViewModels, so both must
        /// hold the same items in the same order.
        /// </summary>
        public void SendButtonClick(object sender, RoutedEventArgs e) => Close(_tunableListViewModels?[tunableListNamesListBox.SelectedIndex].TunableList);

        /// <summary>
        /// Closing with no value makes ShowAsync return null.
        /// </summary>
        public void CancelButtonClick(object sender, RoutedEventArgs e) => Close();
    }
}
