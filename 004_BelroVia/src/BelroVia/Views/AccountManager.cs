/*
 * Shows a window for managing controller user accounts, along with the password-strength and
 * account-lockout rules. The extended constructor chains to the parameterless one, which builds
 * the window, hooks input handlers and registers the static Instance. It then sets up the rule
 * fields for either controller family and the user's edit rights. Prepare must be called with the
 * controller interface and a packed account string, which it parses into AccountList for the grid.
 * Key presses, grid taps and activation route back into shared helpers such as RefreshGrid and
 * EnableCommitButton.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using BelroVia.ViewModels;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Timers;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Views
{
    public partial class AccountManager : Avalonia.Controls.Window
    {
        /// <summary>
        /// These separators match the packed account string that Prepare splits: accounts are
        /// separated by ';' and fields within an account by ':'.
        /// </summary>
        public const char ColumnSeparator = ':';
        public const char AccountSeparator = ';';
        public const char BackSlash = '\\';
        public const char NewLine = '\n';
        public const char LineFeed = '\r';
        public const char NullChar = '\0';

        /// <summary>
        /// These bounds name the level range for new accounts, 0 through 14; level 15 is kept as
        /// the administrator level.
        /// </summary>
        private const int MinimumNewAccountLevel = 0;
        private const int AdministratorLevel = 15;
        private const int MaximumNewAccountLevel = 14;
        private const int MaxPasswordDuration = 500;
        private const string LEGACY_DEFAULT_PASSWORD = "Default@1";
        private const string HIDDEN_PASSWORD = "<hidden>";
        private const string DEFAULT_EXPIRATION_VALUE = "100";
        private const string NOT_APPLICABLE = "n/a";
        private const string DEFAULT_LEVEL = "1";
        /// <summary>
        /// Prepare normalises an expiration read as the XT value "99999" to "0", so the rest of the
        /// window only has to handle one no-expiration value.
        /// </summary>
        public const string NO_EXPIRATION_VALUE = "0";
        public const string NO_EXPIRATION_VALUE_XT = "99999";
        public const string NO_EXPIRATION_STRING = "No Expiration";
        public const string ADMINISTRATOR_NAME = "Administrator";
        private const int INVALID = -1;
        public const int DONT_USE = -1;
        private const string EMPTY = "";
        private const string ZERO = "0";

        /// <summary>
        /// Filled by Prepare and bound to AccountsGrid as ItemsSource; because it is an
        /// ObservableCollection, rows added later still show up in the grid.
        /// </summary>
        private readonly ObservableCollection<AccountRow> AccountList;

        private ZalvaniaManager.ControlInterface _controlInterface = null;

        /// <summary>
        /// While true, the Delete key does not remove the selected account, so a keystroke inside a
        /// cell being edited can't delete its row.
        /// </summary>
        private bool _editing = false;
        /// <summary>
        /// Defaults to true, so a window built with the parameterless constructor acts as an XT
        /// controller. Only the extended constructor can change this, since the field is readonly.
        /// </summary>
        private readonly bool _controlIsXT = true;
        private readonly bool _mayEditAccountRules = false;
        private readonly bool _correctConstructorCalled = false;   // This is a failsafe - to make sure the correct constructor is called.
        /// <summary>
        /// The restore flags let OnActivated report, just once, that a restore asked for no account
        /// changes.
        /// </summary>
        private bool _isRestoreOperation = false;
        private bool _reportedNoRestoreChanges = false;

        private bool _changedPasswordStrengthRules = false;
        private bool _changedAccountLockRules = false;

        /// <summary>
        /// Makes OnActivated do its one-time work only on the first activation, not each time the
        /// window regains focus.
        /// </summary>
        private bool _activated = false;

        private readonly Avalonia.Platform.Storage.FilePickerFileType AccountConfigurationFiles = new("AppManager account configuration files (*.xml)") { Patterns = new[] { "*.xml" } };
        private readonly Avalonia.Platform.Storage.FilePickerFileType AllFiles = new("All files (*.*)") { Patterns = new[] { "*" } };

        public AccountRow SelectedAccountRow = null;

        private bool _closeConfirmed = false;
        private bool _autoClose = false;

        /// <summary>
        /// With no Instance, callers get XT behaviour: ControlIsXT is true and ControlIsVx is
        /// false. So the two are never both true.
        /// </summary>
        public static bool ControlIsXT => Instance == null || Instance._controlIsXT;
        public static bool ControlIsVx => Instance != null && !Instance._controlIsXT;

        public void OnRulesChanged(object sender, EventArgs e) => EnableCommitButton();

        /// <summary>
        /// Builds the shared parts of the window and sets Instance. The extended constructor runs
        /// this first, then sets the controller type and rule permissions.
        /// </summary>
        public AccountManager()
        {
            InitializeComponent(true, true);

            AccountList = new ObservableCollection<AccountRow>();

            // A tunnel handler on the window sees key presses before the focused child does, so
            // F1, F5 and Delete work wherever focus is.
            AddHandler(KeyDownEvent, OnKeyPressed, RoutingStrategies.Tunnel);
            AccountsGrid.AddHandler(TappedEvent, OnClickedAccountsGrid, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            PointerMoved += OnPointerMoved;

            AccountManagerBorder.Background = MainWindow.BackgroundBrush;
            AccountsGridBorder.Background = MainWindow.BackgroundBrush;
            AccountsGrid.Background = MainWindow.BackgroundBrush;
            AccountsGrid.RowBackground = MainWindow.RowBrush;
            AccountsGrid.Foreground = MainWindow.ForegroundBrush;

            _isRestoreOperation = false;
            _reportedNoRestoreChanges = false;

            // Instance is set before the extended constructor assigns _controlIsXT. ControlIsXT
            // reads Instance._controlIsXT each time it is called, so the visibility settings later
            // in that constructor see the new value.
            Instance = this;

            _closeConfirmed = false;
            Activated += OnActivated;
        }

        /// <summary>
        /// The highlight for edited values depends on the theme: LimeGreen on dark backgrounds,
        /// MediumSeaGreen otherwise.
        /// </summary>
        private static Avalonia.Media.IBrush ModifiedBrush => (MainWindow.Dark ? Avalonia.Media.Brushes.LimeGreen : Avalonia.Media.Brushes.MediumSeaGreen);
        private static void ShowAsModified(Avalonia.Controls.TextBox control, bool modified) => control.Foreground = modified ? ModifiedBrush : MainWindow.ForegroundBrush;

        /// <summary>
        /// Chains to the parameterless constructor, then fills the rule text boxes and sets
        /// visibility and colours for XT or Vx controllers.
        /// </summary>
        public AccountManager(bool isXtControl, bool mayEditAccountRules, bool unlockAccountCommandAvailable) : this()
        {
            _correctConstructorCalled = true;

            _controlIsXT = isXtControl;
            _mayEditAccountRules = mayEditAccountRules;

            // The text boxes are filled here, before their TextChanged handlers are attached
            // below. So setting the starting values does not call EnableCommitButton.
            PasswordLength_TextBox.Text = ZalvaniaManager.PasswordRules.MinPasswordLength(_controlIsXT).ToString();
            // XT controllers show minimum digit, lower-case, upper-case and symbol counts, while
            // Vx controllers show minimum letters and non-letters.
            if (_controlIsXT)
            {
                MinDigits_TextBox.Text = ZalvaniaManager.PasswordRules.MinDigits.ToString();
                MinLowerCase_TextBox.Text = ZalvaniaManager.PasswordRules.MinLowercase.ToString();
                MinUpperCase_TextBox.Text = ZalvaniaManager.PasswordRules.MinUppercase.ToString();
                MinSymbols_TextBox.Text = ZalvaniaManager.PasswordRules.MinSymbols.ToString();
            }
            else
            {
                MinLetters_TextBox.Text = 2.ToString();
                MinNonLetters_TextBox.Text = 2.ToString();
            }

            LockTime_TextBox.Text = ZalvaniaManager.PasswordRules.LockTimeSeconds.ToString();
            FailInterval_TextBox.Text = ZalvaniaManager.PasswordRules.FailIntervalSeconds.ToString();
            FailCount_TextBox.Text = ZalvaniaManager.PasswordRules.FailCount.ToString();

            PasswordLength_TextBox.IsEnabled = _mayEditAccountRules;
            MinDigits_TextBox.IsEnabled = _mayEditAccountRules;
            MinLowerCase_TextBox.IsEnabled = _mayEditAccountRules;
            MinUpperCase_TextBox.IsEnabled = _mayEditAccountRules;
            MinSymbols_TextBox.IsEnabled = _mayEditAccountRules;
            MinLetters_TextBox.IsEnabled = false;
            MinNonLetters_TextBox.IsEnabled = false;

            LockTime_TextBox.IsEnabled = _mayEditAccountRules;
            FailInterval_TextBox.IsEnabled = _mayEditAccountRules;
            FailCount_TextBox.IsEnabled = _mayEditAccountRules;

            // The unlock button and menu item appear only when the user may edit rules and the
            // unlock command is available. The non-short-circuit & gives the same result as &&
            // here.
            UnlockAccountButton.IsVisible = _mayEditAccountRules & unlockAccountCommandAvailable;
            UnlockAccountMenuItem.IsVisible = _mayEditAccountRules & unlockAccountCommandAvailable;

            // and colors...

            PasswordStrengthPanel.Background = MainWindow.BackgroundBrush;
            AccountLockoutPanel.Background = MainWindow.BackgroundBrush;

            PasswordStrengthRules.Foreground = MainWindow.ForegroundBrush;
            AccountLockoutRules.Foreground = MainWindow.ForegroundBrush;

            PasswordLength_TextBox.Foreground = MainWindow.ForegroundBrush;
            PasswordLength_Label.Foreground = MainWindow.ForegroundBrush;

            MinDigits_Label.Foreground = MainWindow.ForegroundBrush;
            MinDigits_TextBox.Foreground = MainWindow.ForegroundBrush;
            MinDigits_Label.IsVisible = ControlIsXT;
            MinDigits_TextBox.IsVisible = ControlIsXT;

            MinLowerCase_Label.Foreground = MainWindow.ForegroundBrush;
            MinLowerCase_TextBox.Foreground = MainWindow.ForegroundBrush;
            MinLowerCase_Label.IsVisible = ControlIsXT;
            MinLowerCase_TextBox.IsVisible = ControlIsXT;

            MinUpperCase_Label.Foreground = MainWindow.ForegroundBrush;
            MinUpperCase_TextBox.Foreground = MainWindow.ForegroundBrush;
            MinUpperCase_Label.IsVisible = ControlIsXT;
            MinUpperCase_TextBox.IsVisible = ControlIsXT;

            MinSymbols_Label.Foreground = MainWindow.ForegroundBrush;
            MinSymbols_TextBox.Foreground = MainWindow.ForegroundBrush;
            MinSymbols_Label.IsVisible = ControlIsXT;
            MinSymbols_TextBox.IsVisible = ControlIsXT;

            MinLetters_Label.Foreground = MainWindow.ForegroundBrush;
            MinLetters_TextBox.Foreground = MainWindow.ForegroundBrush;
            MinLetters_Label.IsVisible = ControlIsVx;
            MinLetters_TextBox.IsVisible = ControlIsVx;

            MinNonLetters_Label.Foreground = MainWindow.ForegroundBrush;
            MinNonLetters_TextBox.Foreground = MainWindow.ForegroundBrush;
            MinNonLetters_Label.IsVisible = ControlIsVx;
            MinNonLetters_TextBox.IsVisible = ControlIsVx;

            LockTime_Label.Foreground = MainWindow.ForegroundBrush;
            LockTime_TextBox.Foreground = MainWindow.ForegroundBrush;

            FailInterval_Label.Foreground = MainWindow.ForegroundBrush;
            FailInterval_TextBox.Foreground = MainWindow.ForegroundBrush;

            FailCount_Label.Foreground = MainWindow.ForegroundBrush;
            FailCount_TextBox.Foreground = MainWindow.ForegroundBrush;

            // only want these event handlers to be collected if we will use them

            if (_mayEditAccountRules)
            {
                PasswordLength_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);
                MinDigits_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);
                MinLowerCase_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);
                MinUpperCase_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);
                MinSymbols_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);

                LockTime_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);
                FailInterval_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);
                FailInterval_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);
                FailCount_TextBox.AddHandler(KeyDownEvent, NetworkSettings.OnIntEditKeyDown, RoutingStrategies.Tunnel);

                PasswordLength_TextBox.TextChanged += OnRulesChanged;
                MinDigits_TextBox.TextChanged += OnRulesChanged;
                MinLowerCase_TextBox.TextChanged += OnRulesChanged;
                MinUpperCase_TextBox.TextChanged += OnRulesChanged;
                MinSymbols_TextBox.TextChanged += OnRulesChanged;

                LockTime_TextBox.TextChanged += OnRulesChanged;
                FailInterval_TextBox.TextChanged += OnRulesChanged;
                FailCount_TextBox.TextChanged += OnRulesChanged;
            }

            // Starts disabled and is enabled only through EnableCommitButton, after a rule edit or
            // a fixed-password toggle.
            CommitButton.IsEnabled = false;
        }

        public void OnPointerMoved(object sender, PointerEventArgs e) => MainWindow.BaseHandlePointerMoved(sender, e);
        /// <summary>
        /// Handles only keys pressed with no modifier: F1 opens help, F5 refreshes the grid, and
        /// Delete removes the selected account if the grid has focus and no cell is being edited.
        /// </summary>
        public void OnKeyPressed(object sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Avalonia.Input.Key.F1:
                        ShowHelp(sender, e);
                        break;
                    case Avalonia.Input.Key.F5:
                        RefreshGrid();
                        break;
                    case Avalonia.Input.Key.Delete:
                        if (AccountsGrid.IsFocused && !_editing) RemoveAccountCommand(sender, e);
                        break;
                }
            }
            // Runs on every key press, modifiers included, so typing in this window counts as
            // session activity on the controller interface.
            _controlInterface?.ResetLastSessionActiveTime();
        }

        /// <summary>
        /// Taps on read-only rows are marked handled and do nothing more. On other rows, a tap in
        /// the fixed-password column flips that flag, but never for the administrator.
        /// </summary>
        public void OnClickedAccountsGrid(object sender, TappedEventArgs e)
        {
            if (AccountsGrid.SelectedItem is AccountRow account)
            {
                if (account.ReadOnly)
                {
                    e.Handled = true;
                }
                else
                {
                    // The column is matched by its header text, including the line break. Renaming
                    // that header in the layout would stop the toggle from working.
                    if (SecureShell.Utility.HeaderAsString(AccountsGrid.CurrentColumn.Header) == "Fixed\nPassword")
                    {
                        if (!account.IsAdministrator)
                        {
                            // After the toggle, the grid is redrawn to show the new value and the
                            // commit button is enabled so the change can be saved.
                            account.FixedPassword = !account.FixedPassword;
                            RefreshGrid();
                            EnableCommitButton();
                        }
                    }
                }
            }
        }
        public void ShowHelp(object sender, RoutedEventArgs e) => MainWindow.GlobalShowHelp((int)ZalvaniaManager.MainWindow.HelpType.AccountManager);
        /// <summary>
        /// Opens a single-file picker, filtered to XML with an all-files fallback, starting in the
        /// configuration folder.
        /// </summary>
        public async void LoadConfiguration(object sender, RoutedEventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                FileTypeFilter = new[] { AccountConfigurationFiles, AllFiles },
                SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(new Uri(ConfigurationFolder)),
                AllowMultiple = false
            });
            // TryGetLocalPath returns null for items with no local file path. Those are dropped,
            // so only real filesystem paths reach LoadConfigurationFile.
            var result = files?.Select(f => Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(f)).Where(p => p != null).ToArray();

            // A cancelled picker, or anything other than exactly one local path, ends here. The
            // message is written only in verbose mode.
            if ((result?.Length != 1) || string.IsNullOrEmpty(result.First()))
            {
                if (MainWindow.VerboseMessages) MainWindow.AddTabWindowMessage("No file selected" + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ControlTabOnly, MainWindow.TextColorType.Default, true);
                return;
            }

            LoadConfigurationFile(result.First(), false);
        }
        /// <summary>
        /// Each account is "name:level:expire:password:fixed". For example, "ops:3:99999:x:0" gives
        /// level "3", expiration "0" (no expiration) and fixed password true. Accounts with fewer
        /// than five fields are skipped, including the empty piece after a trailing ';'. Fields
        /// past the fifth are ignored.
        /// </summary>
        public void Prepare(ZalvaniaManager.ControlInterface controlInterface, string accountsString)
        {
            _controlInterface = controlInterface;

            if (!String.IsNullOrEmpty(accountsString))
            {
                // Rows are appended to AccountList without clearing it first.
                var accounts = accountsString.Split(';');

                foreach (string account in accounts)
                {
                    var entry = account.Split(":");
                    if (entry.Length >= 5)
                    {
                        var name = entry[0];
                        var level = entry[1];
                        var expire = entry[2];
                        if (expire == AccountManager.NO_EXPIRATION_VALUE_XT) expire = AccountManager.NO_EXPIRATION_VALUE;
                        var password = entry[3];
                        // The fixed-password flag is true only when the fifth field is exactly
                        // "0". Any other value, including "1" or an empty field, means the
                        // password is not fixed.
                        var isFixedPassword = entry[4].Trim(';') == "0";

                        // The "root" account, in any letter case, is left out of the grid, and a
                        // note goes to the applications tab instead.
                        if (string.Equals(name, "root", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MainWindow.AddTabWindowMessage("Not displaying system account \"" + name + "\"." + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Default, true);
                        }
                        else
                        {
                            AccountList.Add(new AccountRow(name, level, expire, password, isFixedPassword, " ", ""));
                        }
                    }
                }
            }

            // The grid is bound once every row is in place, so it shows the full list from the
            // start.
            AccountsGrid.ItemsSource = AccountList;
        }
        /// <summary>
        /// Runs once. It first lets CheckLoadPriorConfiguration run. If this is a restore and the
        /// commit button is still disabled, meaning nothing changed, it reports that in both tabs
        /// and in a message box.
        /// </summary>
        private void OnActivated(object sender, EventArgs e)
        {
            if (!_activated)
            {
                _activated = true;
                CheckLoadPriorConfiguration();
                if (!_reportedNoRestoreChanges && _isRestoreOperation && !CommitButton.IsEnabled)
                {
                    var message = "The restore operation did not call for any account changes...";
                    MainWindow.AddTabWindowMessage("  • " + message + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default, true);
                    MessageBox.Show(this, message, "Restore account", ZalvaniaManager.MessageBox.MessageBoxButtons.Ok, ZalvaniaManager.MessageBox.MessageBoxIcons.Info);
                    _reportedNoRestoreChanges = true;
                }
            }
        }
    }
}
