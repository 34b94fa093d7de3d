/*
 * Asks the user how to handle a requested panel configuration whose IP address may differ from the
 * current one, and returns their choice plus whether to close the current panels. ShowAsync builds
 * the dialog through the private constructor. That constructor fills the labels and checkbox
 * states, then calls UpdateButtons to pick which buttons are visible. Clicking the keep-current-IP
 * checkbox runs UpdateButtons again. Each button handler closes the dialog with a Response.
 * ShowAsync reads the close-panels checkbox only after the dialog has returned.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Threading.Tasks;

namespace WinPanel.Views
{
	public partial class QueryLoadPanelCfgWindow : CenterOwnerWindow
	{
		public enum Response
		{
			Cancel,
			StayDisconected_CurrentIP,
			StayDisconected_NewIP,
			ConnectToCurrentIP,
			ConnectToNewIP,
			KeepConnection,
			ChangeConnection
		}

		private readonly string _currentIP;
		private readonly string _newIP;
		private readonly bool _isConnected;

		public static async Task<(Response Response, bool CloseCurrentPanels)> ShowAsync(string currentIPAddress, string newIPAddress, bool isConnected, Window? owner = null)
		{
			var dialog = new QueryLoadPanelCfgWindow(currentIPAddress, newIPAddress, isConnected);

			// Escape calls Close() without a value, so ShowDialog yields default(Response), which
			// is Cancel because it is the first member.
			var result = await dialog.ShowDialog<Response>(owner ?? MainWindow.Instance);

			return (result, dialog.CloseCurrentPanels);
		}

		/// <summary>
		/// InitializeComponent must run here because the private constructor chains through this
		/// one before it touches the named controls.
		/// </summary>
		public QueryLoadPanelCfgWindow()
		{
			InitializeComponent();

			_currentIP = "<currentIP>";
			_newIP = "<newIP>";
			_isConnected = false;
		}

		private QueryLoadPanelCfgWindow(string currentIPAddress, string newIPAddress, bool isConnected) : this()
		{
			_currentIP = currentIPAddress;
			_newIP = newIPAddress;
			_isConnected = isConnected;

			if (isConnected)
			{
				messageLabel1.Content = "WinPanel is currently connected to " + currentIPAddress;
			}
			else
			{
				messageLabel1.Content = string.IsNullOrEmpty(_currentIP) ?
					"WinPanel is currently not connected" :
					"WinPanel is currently not connected, configured for " + currentIPAddress;
			}

			messageLabel2.Content = string.IsNullOrEmpty(_newIP) ?
				"The requested configuration specifies no IP address" :
				"The requested configuration specifies " + newIPAddress;

			// Closing the current panels is suggested only when the two addresses differ.
			closeCurrentPanelsCheckBox.IsChecked = !SameIP;
			
			keepCurrentIPCheckBox.Content = "Keep current IP address";
			keepCurrentIPCheckBox.IsChecked = SameIP || !NewIPIsValid;
			keepCurrentIPCheckBox.IsEnabled = !SameIP && NewIPIsValid;

			keepButton.Content = "Stay connected to " + _currentIP;
			changeButton.Content = "Change connection to " + _newIP;

			UpdateButtons();
		}

		/// <summary>
		/// A null (indeterminate) checkbox state counts as false.
		/// </summary>
		private bool CloseCurrentPanels => closeCurrentPanelsCheckBox.IsChecked ?? false;
		private bool SameIP => _currentIP == _newIP;
		private bool NewIPIsValid => IP.IsValidAddress(_newIP);
		private bool KeepCurrentIP => keepCurrentIPCheckBox.IsChecked ?? false;

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyModifiers == KeyModifiers.None)
			{
				switch (e.Key)
				{
					case Key.Escape: Close(); break;
					case Key.Left:
					case Key.Up:
					case Key.Right:
					// Any arrow key moves focus between cancelButton and changeButton.
					case Key.Down: if (cancelButton.IsFocused) changeButton.Focus(NavigationMethod.Tab); else cancelButton.Focus(NavigationMethod.Tab); break;
					// Other keys return early so e.Handled stays false and the key event is left
					// unhandled here.
					default: return;
				}
				e.Handled = true;
			}
		}

		private void UpdateButtons()
		{
			if (!_isConnected)
			{
				stayDisconectedButton.IsVisible = true;
				connectButton.IsVisible = true;

				keepButton.IsVisible = false;
				changeButton.IsVisible = false;

				// When not connected, the connect button's label follows the checkbox, so it names
				// the IP the later Connect click will choose.
				connectButton.Content = KeepCurrentIP ?
					"Connect to " + _currentIP :
					"Connect to " + _newIP;
				SetDefaultControl(connectButton);
			}
			else
			{
				stayDisconectedButton.IsVisible = false;
				connectButton.IsVisible = false;

				// Exactly one of keepButton and changeButton is shown. keepButton appears when the
				// addresses match or the user chose to keep the current one.
				keepButton.IsVisible = SameIP || KeepCurrentIP;
				changeButton.IsVisible = !keepButton.IsVisible;

				if (keepButton.IsVisible)
				{
					SetDefaultControl(keepButton);
				}
				else
				{
					SetDefaultControl(changeButton);
				}
			}
		}

		private void KeepCurrentIPCheckBoxClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			UpdateButtons();
		}

		private void ChangeButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			Close(Response.ChangeConnection);
		}

		private void KeepButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			Close(Response.KeepConnection);
		}

		private void ConnectButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// The same checkbox that set the button label decides which address the Response
			// refers to.
			if (KeepCurrentIP)
				Close(Response.ConnectToCurrentIP);
			else
				Close(Response.ConnectToNewIP);
		}

		private void StayDisconnectedButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (KeepCurrentIP)
				Close(Response.StayDisconected_CurrentIP);
			else
				Close(Response.StayDisconected_NewIP);
		}

		private void CancelButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			Close(Response.Cancel);
		}
	}
}
