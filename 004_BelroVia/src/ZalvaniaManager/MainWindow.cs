/*
 * Builds and tears down the RTN menu, in which each remote CPU reported by a ControlInterface gets
 * its own submenu, and gates commands behind account checks. DoReportRtnEstablished adds one
 * sorted submenu per reported CPU below the first two RtnMenu items; DisableRtnControlInterface,
 * DisconnectRtnControlInterfaces and ClearRTNMenu remove or disable those submenus. The static
 * wrappers pass their work through DoInvoke to the current Instance and do nothing when Instance
 * is null. The Try* helpers ask for other credentials when the session account is too weak, set a
 * request flag on the ControlInterface and then call AMServiceLogin. Shared state includes
 * _rtnConnected, _rtnConnectRequestPending and _cachedCredentials, which is keyed by the control's
 * IP address.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Converters;
using Avalonia.Media.TextFormatting;
using System.Threading.Tasks;
using System.Collections.Generic;
using SecureShell;
using Avalonia.Data;
using System.Net.Sockets;
using System;
using Avalonia.Rendering;
using System.Net.WebSockets;
using System.Timers;
using ControlInterface = ZalvaniaManager.ControlInterface;
using Avalonia.Platform;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using DataTable = System.Data.DataTable;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using Avalonia.Collections;
using ScottPlot;
using ScottPlot.Plottables;
using BelroVia.Views;
using PkiCache;
namespace ZalvaniaManager
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Marks the RTN link as up, then adds a submenu for the reported CPU. The submenu is built
		/// inside a try block, so the header and flags are already updated if building it fails.
		/// </summary>
		private void DoReportRtnEstablished(ControlInterface ci)
		{
			// Read before _rtnConnected is set, so the info box at the end appears only for the
			// first CPU reported after the flags were cleared by a disconnect or a local
			// connection.
			bool isFirstNewRtnCpu = !_rtnConnected;

			_rtnConnected = true;
			_rtnConnectRequestPending = false;

			ToggleRtnConnectionMenuItem.Header = "Close RTN connection";
			ToolTip.SetTip(ToggleRtnConnectionMenuItem, "Close the connection to the RTN CPUs and remove all RTN CPU menu items.");
			RtnSeparator.IsVisible = true;

			try
			{
				// L and R become "left" and "right"; any other enum value is shown through its
				// ToString name.
				string position = ci.RTNCpuPosition switch {
					ControlInterface.RTN_CPU_POS.L => "left",
					ControlInterface.RTN_CPU_POS.R => "right",
					_ => ci.RTNCpuPosition.ToString()
				};
				// For example, chassis 3 in position R gives "(expansion chassis #3, right)".
				string extender = $"(expansion chassis #{ci.ChassisNumber}, {position})";

				string pngPath = Utility.CombinePath(Utility.InstallationFolder(), "Images", "");
				// Icons come from the first folder that exists; GetIcon receives only the folder
				// and the file name.
				if (!Directory.Exists(pngPath)) pngPath = "C:\\Zalvania\\Assets";  // fallback when the installation folder holds no images

				string message;
				Avalonia.Controls.Image icon;
				// The checks run in this order, so a CPU that is both backup and system controller
				// is labelled as backup.
				if (ci.IsBackup)
				{
					message = "Backup RTN CPU" + Environment.NewLine + extender;
					icon = GetIcon(pngPath, "server.png");
				}
				else if (ci.IsSyscon)
				{
					message = "System controller RTN CPU" + Environment.NewLine + extender;
					icon = GetIcon(pngPath, "server_go.png");
				}
				else if (ci.IsGateway)
				{
					message = "Gateway CPU" + Environment.NewLine + extender;
					icon = GetIcon(pngPath, "RadialChartHS.png");
				}
				else
				{
					message = "Connected to unrecognized device";
					icon = GetIcon(pngPath, "Question.png");
				}

				// With chassis 3, position R and control name Line1 the header is 3R, a tab, then
				// "Line1" in quotes. The insertion sort below and DisableRtnControlInterface both
				// depend on this layout.
				MenuItem currentCpuMenu = new() { Header = $"{ci.ChassisNumber}{ci.RTNCpuPosition}\t\"{ci.ControlName}\"", Icon = icon };
				ToolTip.SetTip(currentCpuMenu, message);
				ToolTip.SetShowOnDisabled(currentCpuMenu, true);

				// Insert new menu item sorted by chassis# and position
				bool found = false;
				// Starts at index 2 so the two fixed leading items, which ClearRTNMenu also keeps,
				// never move. Items that are not MenuItems, such as separators, are skipped. An
				// item with a null header compares lower, so the new item is never placed in front
				// of it. For example, a 3R header goes just before an existing 4L header.
				for (int i = 2; i < RtnMenu.Items.Count; i++)
				{
					if (RtnMenu.Items[i] is MenuItem menu && string.Compare(menu.Header?.ToString(), currentCpuMenu.Header.ToString()) > 0)
					{
						RtnMenu.Items.Insert(i, currentCpuMenu);
						found = true;
						break;
					}
				}
				// No existing header compares greater, so the new CPU goes last.
				if (!found) RtnMenu.Items.Add(currentCpuMenu);

				MenuItem menuItem = new() { Header = "Report control CPU information", Icon = GetIcon(pngPath, "ControlInfo.png") };
				menuItem.Click += (s, e) => ci.GetControlInfo(true);
				ToolTip.SetTip(menuItem, $"Report Control CPU information for \"{ci.ControlName}\"");
				currentCpuMenu.Items.Add(menuItem);

				// Depends on the window-wide ConnectedControlIsLinux flag, not on any property of
				// this ci.
				if (ConnectedControlIsLinux)
				{
					menuItem = new() { Header = "Manage certificates...", Icon = GetIcon(pngPath, "document_certificate.png") };
					menuItem.Click += (s, e) => DoManageCertificates(ci);
					ToolTip.SetTip(menuItem, $"Manage the certificate files from \"{ci.ControlName}\"...");
					currentCpuMenu.Items.Add(menuItem);
				}

				menuItem = new() { Header = "Retrieve system log files...", Icon = GetIcon(pngPath, "retrieve.png") };
				menuItem.Click += (s, e) => ci.RetrieveSystemLogfiles(true);
				ToolTip.SetTip(menuItem, $"Retrieve the system log files from \"{ci.ControlName}\" to a designated folder on the PC...");
				currentCpuMenu.Items.Add(menuItem);

				menuItem = new() { Header = "Explore files...", Icon = GetIcon(pngPath, "folder_view.png") };
				menuItem.Click += (s, e) => TryExploreApplicationFolders(ci);
				ToolTip.SetTip(menuItem, $"View / Retrieve / Delete files from \"{ci.ControlName}\"...");
				currentCpuMenu.Items.Add(menuItem);

				menuItem = new() { Header = "Send files...", Icon = GetIcon(pngPath, "AddFiles.png") };
				menuItem.Click += (s, e) => TrySendFiles(ci);
				ToolTip.SetTip(menuItem, $"Send files to the application folder(s) on \"{ci.ControlName}\"...");
				currentCpuMenu.Items.Add(menuItem);

				currentCpuMenu.Items.Add(new Separator());

				menuItem = new() { Header = "Accounts...", Icon = GetIcon(pngPath, "id_cards.png") };
				currentCpuMenu.Items.Add(menuItem);
				AddRtnAccountMenuItems(menuItem, ci, pngPath);

				string moduleMenuText = "Manage modules...";
				string moduleMenuToolTipExtra = $"Open the module explorer window for \"{ci.ControlName}\"...";

				// Modules are only handled by the system controller CPU. On other CPUs the item is
				// still added, but disabled and with a tooltip that gives the reason.
				if (!ci.IsSyscon)
				{
					moduleMenuText += " (disabled)";
					moduleMenuToolTipExtra += $"{Environment.NewLine}(only supported on {ControlInterface.CPU.Type.SystemController} cpu)";
				}
				menuItem = new() { Header = moduleMenuText, Icon = GetIcon(pngPath, "ModuleExplorer.png"), IsEnabled = ci.IsSyscon };
				menuItem.Click += (s, e) => ci.ManageModules();
				ToolTip.SetTip(menuItem, moduleMenuToolTipExtra);
				currentCpuMenu.Items.Add(menuItem);

				currentCpuMenu.Items.Add(new Separator());

				menuItem = new() { Header = "Refresh control interface", Icon = GetIcon(pngPath, "Refresh.png") };
				menuItem.Click += (s, e) => ci.RefreshApplications();
				ToolTip.SetTip(menuItem, $"Refresh interface for \"{ci.ControlName}\"");
				currentCpuMenu.Items.Add(menuItem);

				menuItem = new() { Header = "Apply service pack...", Icon = GetIcon(pngPath, "cd_add.png") };
				menuItem.Click += (s, e) => InstallServicepackCommand(ci);
				ToolTip.SetTip(menuItem, $"Apply CPU service pack to \"{ci.ControlName}\"...");
				currentCpuMenu.Items.Add(menuItem);

				menuItem = new() { Header = "Reboot control", Icon = GetIcon(pngPath, "Reboot.png") };
				menuItem.Click += (s, e) => PromptReboot(ci, "");
				ToolTip.SetTip(menuItem, $"Reboot \"{ci.ControlName}\"");
				currentCpuMenu.Items.Add(menuItem);

				// Shown once per connection. Later CPUs only add menu items.
				if (isFirstNewRtnCpu)
				{
					MessageBox.Show(this, "Connected to remote CPUs.  Commands for exploring and manipulating the status of the remote CPUs are available under the RTN menu.",
						"RTN connection established", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Info);
				}
			}
			catch(Exception e)
			{
				// Errors are only written to the log. A submenu already inserted may be left with
				// only some of its items.
				Utility.AddToApplicationLog("Error building RTN menu: " + e.Message + "." + Environment.NewLine);
			}
		}

		/// <summary>
		/// The RTNAdmin session cannot send files, so the user is asked for other credentials.
		/// These are prefilled from the cache for this IP address when an entry exists. Cancel, or
		/// an empty name or password, ends the method without logging in.
		/// </summary>
		private async void TrySendFiles(ControlInterface ci)
		{
			if (ci.AccountName == "RTNAdmin")
			{
				await MessageBox.Show(this, "Sending files requires write-level credentials for the remote control...", "Send files", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Account);
				string accountName = "";
				string password = "";
				string description = "";

				CachedCredentials? credentials = _cachedCredentials.ContainsKey(ci.IPAddress) ? _cachedCredentials[ci.IPAddress] : null;
				if (credentials != null)
				{
					accountName = credentials.AccountName;
					password = credentials.Password;
				}

				var loginDialog = new LoginDialog(accountName, password, description);
				string title = "Enter credentials for " + ci.ControlName;
				MessageBox.MessageBoxResult dialogResult = await LoginDialog.Show(this, loginDialog, title, true);
				if (dialogResult == MessageBox.MessageBoxResult.Ok && !string.IsNullOrEmpty(loginDialog.AccountName) && !string.IsNullOrEmpty(loginDialog.Password))
				{
					// The flag is set on ci before AMServiceLogin is called, so the send request
					// is already recorded when the login starts.
					ci.SendFilesAfterLoginRequested = true;
					ci.AMServiceLogin(loginDialog.AccountName, loginDialog.Password);
					// The cache is written only when the entry differs from the prefilled values.
					// With nothing cached the prefill is empty, so any accepted entry is stored.
					if (accountName != loginDialog.AccountName || password != loginDialog.Password)
					{
						_cachedCredentials[ci.IPAddress] = new CachedCredentials(loginDialog.AccountName, loginDialog.Password);
					}
				}
			}
			else QueryAndSend(ci, false);
		}

		/// <summary>
		/// Uses the same credential flow as TrySendFiles, with ExploreFilesAfterLoginRequested as
		/// the flag. A non-RTNAdmin session goes straight to the explorer.
		/// </summary>
		private async void TryExploreApplicationFolders(ControlInterface ci)
		{
			if (ci.AccountName == "RTNAdmin")
			{
				await MessageBox.Show(this, "Exploring files requires suitable credentials from the remote control...", "Explore folders", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Account);
				string accountName = "";
				string password = "";
				string description = "";

				CachedCredentials? credentials = null;
				if (_cachedCredentials.ContainsKey(ci.IPAddress))
				{
					credentials = _cachedCredentials[ci.IPAddress];
				}
				if (credentials != null)
				{
					accountName = credentials.AccountName;
					password = credentials.Password;
				}

				var loginDialog = new LoginDialog(accountName, password, description);
				string title = "Enter credentials for " + ci.ControlName;
				MessageBox.MessageBoxResult dialogResult = await LoginDialog.Show(this, loginDialog, title, true);
				if (dialogResult == MessageBox.MessageBoxResult.Ok && !string.IsNullOrEmpty(loginDialog.AccountName) && !string.IsNullOrEmpty(loginDialog.Password))
				{
					ci.ExploreFilesAfterLoginRequested = true;
					ci.AMServiceLogin(loginDialog.AccountName, loginDialog.Password);
					if (accountName != loginDialog.AccountName || password != loginDialog.Password)
					{
						_cachedCredentials[ci.IPAddress] = new CachedCredentials(loginDialog.AccountName, loginDialog.Password);
					}
				}
			}
			else ci.ExploreApplicationFolderCommand(this);
		}

		/// <summary>
		/// Accounts below level 15 are asked for credentials, with "Administrator" prefilled. This
		/// path neither reads nor updates _cachedCredentials.
		/// </summary>
		private async void TryAdministerRtnAccounts(ControlInterface ci, string taskTitle)
		{
			if (ci.AccountLevel < 15)
			{
				await MessageBox.Show(this, $"{taskTitle} requires Administrator credentials...", taskTitle, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Account);
				string accountName = "Administrator";
				string password = "";
				string description = "";

				var loginDialog = new LoginDialog(accountName, password, description);
				string title = "Enter credentials for " + ci.ControlName;
				MessageBox.MessageBoxResult dialogResult = await LoginDialog.Show(this, loginDialog, title, true);
				if (dialogResult == MessageBox.MessageBoxResult.Ok && !string.IsNullOrEmpty(loginDialog.AccountName) && !string.IsNullOrEmpty(loginDialog.Password))
				{
					// The flag is set before the login call, so account administration is already
					// requested on ci when the login starts.
					ci.AdministerAccountsAfterLoginRequested = true;
					ci.AMServiceLogin(loginDialog.AccountName, loginDialog.Password);
				}
			}
			else ci.GetAccountsConfiguration();
		}

		/// <summary>
		/// The dialog receives the current account name and password and the Linux flag. The new
		/// password is applied only when the result is Ok.
		/// </summary>
		private async void TryChangeRtnPassword(ControlInterface ci)
		{
			var changePasswordDialog = new ChangePasswordDialog();
			MessageBox.MessageBoxResult dialogResult = await ChangePasswordDialog.Show(this, changePasswordDialog, "Change \"" + ci.AccountName + "\" password on " + ci.ControlName, ci.AccountName, ci.Password, ConnectedControlIsLinux);
			if (dialogResult == MessageBox.MessageBoxResult.Ok) ci.ChangePassword(changePasswordDialog.NewPassword);
		}

		/// <summary>
		/// Starts with an empty dialog and sets no follow-up flag. The credentials entered are not
		/// cached.
		/// </summary>
		private async void TryRtnReLogin(ControlInterface ci)
		{
			var loginDialog = new LoginDialog();
			MessageBox.MessageBoxResult dialogResult = await LoginDialog.Show(this, loginDialog, "Enter new credentials for " + ci.ControlName, true);
			if (dialogResult == MessageBox.MessageBoxResult.Ok && !string.IsNullOrEmpty(loginDialog.AccountName) && !string.IsNullOrEmpty(loginDialog.Password))
			{
				ci.AMServiceLogin(loginDialog.AccountName, loginDialog.Password);
			}
		}

		/// <summary>
		/// Fills the Accounts submenu with four entries. The last two have no icon.
		/// </summary>
		private void AddRtnAccountMenuItems(MenuItem accountsMenu, ControlInterface ci, string pngPath)
		{
			MenuItem menuItem = new() { Header = "Display current account...", Icon = GetIcon(pngPath, "id_card_view.png") };
			menuItem.Click += (s, e) => new AccountInfo().Show(ci);
			ToolTip.SetTip(menuItem, "Display information about the current logged-in account");
			accountsMenu.Items.Add(menuItem);

			menuItem = new() { Header = "Administer accounts...", Icon = GetIcon(pngPath, "id_cards.png") };
			menuItem.Click += (s, e) => TryAdministerRtnAccounts(ci, ADMINISTER_ACCOUNTS_MENU_TEXT);
			ToolTip.SetTip(menuItem, $"Open the account management window for \"{ci.ControlName}\" (requires Administrator credentials)");
			accountsMenu.Items.Add(menuItem);

			menuItem = new() { Header = "Change password...", };
			menuItem.Click += (s, e) => TryChangeRtnPassword(ci);
			ToolTip.SetTip(menuItem, "Change the password for the current logged-in account");
			accountsMenu.Items.Add(menuItem);

			menuItem = new() { Header = "Login with different credentials..." };
			menuItem.Click += (s, e) => TryRtnReLogin(ci);
			ToolTip.SetTip(menuItem, "Login to a different account");
			accountsMenu.Items.Add(menuItem);
		}

		private void DisableRtnControlInterface(ControlInterface ci)
		{
			// When only one RTN interface is left, the whole RTN connection is closed instead.
			// This check does not test whether that interface is ci.
			if (RtnControlInterfaces.Count == 1) DisconnectRtnControlInterfaces();
			else
			{
				// Disable this RTN current CPU menu (accomodates recent reference to menu item in a message handler)
				foreach (var item in RtnMenu.Items)
				{
					// Every top-level item whose header contains the quoted control name is
					// disabled. The items are left in the menu, so existing references to them
					// stay valid. If two CPUs share a name, both items are disabled.
					if (item is MenuItem menuItem && menuItem.Header is string header && header.Contains($"\"{ci.ControlName}\""))
					{
						menuItem.IsEnabled = false;
						ToolTip.SetTip(menuItem, $"The RTN control interface for \"{ci.ControlName}\" is no longer available.{Environment.NewLine}When the control is ready, you may close and re-open the RTN interface to re-enable this menu item.");
					}
				}
				// Only this interface is dropped. The other remote CPUs stay connected.
				RtnControlInterfaces.Remove(ci);
			}
		}

		public static void DisableRtnInterface(ControlInterface ci) => DoInvoke(() => Instance?.DisableRtnControlInterface(ci));

		public static void ReportRtnEstablished(ControlInterface ci) => DoInvoke(() => Instance?.DoReportRtnEstablished(ci));

		private void ClearRTNMenu()
		{
			ToggleRtnConnectionMenuItem.Header = ExploreRTNMenuHeader;
			ToolTip.SetTip(ToggleRtnConnectionMenuItem, ExploreRTNMenuTooltip);
			RtnSeparator.IsVisible = false;
			// Removes from the end down to index 2, so removals do not shift the items still to be
			// visited. The first two items stay.
			for (int i = RtnMenu.Items.Count-1; i >= 2; i--)
			{
				RtnMenu.Items.RemoveAt(i);
			}
		}

		private void DisconnectRtnControlInterfaces()
		{
			if (RtnControlInterfaces.Count > 0)
			{
				// Each interface is told to disconnect before the list is cleared.
				RtnControlInterfaces.ForEach(ci => ci.Disconnect(false));
				RtnControlInterfaces.Clear();
			}
			ClearRTNMenu();
			// NAT is turned off and the RTN data is cleared on the first local interface, if there
			// is one.
			FirstLocalControlInterface?.EnableNAT(false);
			FirstLocalControlInterface?.ClearRTNData();
			// Clearing both flags makes the next established report count as the first CPU again,
			// so its info box appears.
			_rtnConnected = _rtnConnectRequestPending = false;
		}

		/// <summary>
		/// Updates the window after a local control connects. A null ci leaves everything
		/// unchanged.
		/// </summary>
		private void OnSuccessfulConnection(ControlInterface ci)
		{
			if (ci != null)
			{
				_connectedToControl = true;

				if (VerboseMessages)
				{
					AddTabWindowMessage(ci.StatusString + Environment.NewLine, DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
				}

				UpdateConnectButtons();

				ApplicationsTab.IsEnabled = true;
				ApplicationsTab.Header = ApplicationsTabNameDisplay(Environment.NewLine);
				ApplicationsTab.Foreground = Dark ? Brushes.White : Brushes.Black;     // HACK: for some reason the tab control does no honor a black header value
				DoEnableGuiView(ci.SupportsGuiApplications);
				GuiApplicationsTab.Foreground = Dark ? Brushes.White : Brushes.Black;   // HACK: for some reason the tab control does no honor a black header value
				string cachedIPs = "";
				if (LocalControlInterfaces.Count > 0)
				{
					foreach(var control in LocalControlInterfaces)
					{
						// First throws when no ControlList row has this interface's IP address, so
						// every local interface needs a matching row.
						var row = ControlList.First(r => r.IPAddress == control.IPAddress);
						row.SerializeControlRow = true; // Need to include ipAddress in cachedLoginIPs
						AddToCachedIPs(row.IPAddress);
						cachedIPs += (string.IsNullOrEmpty(cachedIPs) ? "" : ", ") + row.IPAddress;
					}
				}
				IPAddressTextBox.Text = FirstLocalControlInterface?.IPAddress;

				// While a file collection is being configured, tab 0 stays selected. Otherwise the
				// window switches to tab 1 after updating visibility.
				if (ConfiguringFileCollection) Tabs.SelectedIndex = 0;
				else
				{
					UpdateConnectedVisibilityAndEnablement(false);
					Tabs.SelectedIndex = 1;
				}

				ApplicationsTitle.Text = LocalControlInterfaces.Count > 1 ? "Consolidated Applications:" : "Applications:";
				MessagesTitle.Text = LocalControlInterfaces.Count > 1 ? "Consolidated Messages:" : "Messages:";
				// Only the first local interface resets the RTN flags. Extra local connections
				// leave them as they are.
				if (ci == FirstLocalControlInterface) _rtnConnected = _rtnConnectRequestPending = false;
			}
		}

		private void DoReportSamEnablement(bool enabled)
		{
			// On Linux the certificate manager is shown and enabled and the AEF retrieval item is
			// hidden, whatever the value of enabled. On other systems the reverse applies, and
			// enabled sets both visibility and enablement of the retrieval item.
			if (ConnectedControlIsLinux)
			{
				CertificateManagerMenuItem.IsEnabled = CertificateManagerMenuItem.IsVisible = true;
				RetrieveSatCertificatesMenuItem.IsVisible = false;
			}
			else
			{
				CertificateManagerMenuItem.IsVisible = false;
				RetrieveSatCertificatesMenuItem.IsVisible = enabled;
				RetrieveSatCertificatesMenuItem.IsEnabled = enabled;
				// The header is changed only when the item is enabled, so a disabled item keeps
				// its previous header.
				if (enabled) RetrieveSatCertificatesMenuItem.Header = "Retrieve AEF file";
			}
		}

		public static void ReportSamEnablement(bool enabled) => DoInvoke(() => Instance?.DoReportSamEnablement(enabled));

		public void DisconnectCommand(object sender, RoutedEventArgs e)
		{
			// After disconnecting, the window returns to the first tab.
			Disconnect();
			Tabs.SelectedIndex = 0;
		}

		public static void UpdateControlTabName(string newName)
		{
			// A header that is not a string is treated as empty, so it is always replaced.
			if (Instance != null)
			{
				// Only replaces the header when it does not already show the first interface's
				// control name (alone or followed by its address), or when no interface is connected.
				if (Instance.FirstLocalControlInterface == null || !(Instance.ApplicationsTab.Header as string ?? "").Split(Environment.NewLine)[0].Equals(Instance.FirstLocalControlInterface.ControlName))
				{
					Instance.ApplicationsTab.Header = newName;
				}
			}
		}

		/// <summary>
		/// Names ending in .wtoc, in any letter case, are shown bracketed without the extension;
		/// for example Recipe.WTOC becomes "[ Recipe ]". All other names are returned unchanged.
		/// </summary>
		public static string ApplicationNameForDisplay(string applicationName)
		{
			if (applicationName.EndsWith(".wtoc", StringComparison.OrdinalIgnoreCase))
			{
				return "[ " + Path.GetFileNameWithoutExtension(applicationName) + " ]";
			}
			return applicationName;
		}

		/// <summary>
		/// Returns true at once, with no dialog, when MinAccountLevel(ci) reaches minLevel.
		/// Otherwise it shows an access-denied box and returns false. For example, operation "Start
		/// application" with minLevel 11 gives the text "A start application operation requires
		/// account level 11."
		/// </summary>
		private async Task<bool> CheckPrivilege(string operation, int minLevel, ControlInterface? ci = null)
		{
			if (MinAccountLevel(ci) >= minLevel)
			{
				return true;
			}

			string line2 = "";
			// With several local sessions the message gives the lowest level found. With one
			// session it names ci, or the first local interface when ci is null. If both are null
			// the second line is empty.
			if (LocalControlInterfaces.Count > 1) line2 = $"At least one of the connected session accounts has level {MinAccountLevel(ci)}.";
			else
			{
				ci ??= FirstLocalControlInterface;
				if (ci != null) line2 = $"The current account, \"{ci.AccountName}\", has level {ci.AccountLevel}.";
			}
			await MessageBox.Show(this, $"Access denied.{Environment.NewLine}{Environment.NewLine}A {operation.ToLower()} operation requires account level {minLevel}.{Environment.NewLine}{line2}",
				operation, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
			return false;
		}

		/// <summary>
		/// Dereferences Instance without checking it, so it must only be called while a window
		/// instance exists.
		/// </summary>
		public static Task<bool> DoCheckPrivilege(string operation, int minLevel, ControlInterface? ci = null) => Instance!.CheckPrivilege(operation, minLevel, ci);

		/// <summary>
		/// Requires level 11. It starts the selected row only when that row is inactive, and asks
		/// for confirmation first.
		/// </summary>
		public async void StartCommand(object sender, RoutedEventArgs e)
		{
			bool targetApplicationFound = false;
			string operation = "Start application";
			if (await CheckPrivilege(operation, 11))
			{
				ApplicationRow? selectedApplicationRow = SelectedApplicationRow;

				if (selectedApplicationRow != null && !selectedApplicationRow.IsActive)
				{
					targetApplicationFound = true;

					// A primary application cannot start while any application is active. The
					// method returns without the refresh at the end.
					if (selectedApplicationRow.IsPrimary && AnyApplicationIsActive)
					{
						AddTabWindowMessage($"Cannot start an application when another application is already running ({FirstActiveApplication}).{Environment.NewLine}",
							DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
						return;
					}

					MessageBox.MessageBoxResult result = await MessageBox.Show(this, $"Would you like to start \"{ApplicationNameForDisplay(selectedApplicationRow.ApplicationName)}\"?",
						operation, MessageBox.MessageBoxButtons.OkCancel, MessageBox.MessageBoxIcons.Question);

					if (result == MessageBox.MessageBoxResult.Ok)
					{
						if (FirstLocalControlInterface == null)
						{
							AddTabWindowMessage($"Control interface is null!  Please reconnect.{Environment.NewLine}",
								DisplayMessageType.Replace, TargetWindow.Both, TextColorType.Error);
						}
						else
						{
							// The start request goes to every local interface, not only the first.
							LocalControlInterfaces.ForEach(ci => ci.StartApplication(selectedApplicationRow.ApplicationName));
						}
					}
				}
			}

			// Runs when privilege was denied, nothing was selected or the selected row was already
			// active. A cancelled confirmation does not reach this, because the flag was already
			// set.
			if (!targetApplicationFound)
			{
				string verb = "restart";
				AddTabWindowMessage($"No suitable application found to {verb}.  Refreshing application list{Environment.NewLine}",
					DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
				RefreshApplicationsGrid();
			}
		}
	}
}
