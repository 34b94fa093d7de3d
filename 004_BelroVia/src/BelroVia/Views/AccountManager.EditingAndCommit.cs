using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalvaniaManager;

namespace BelroVia.Views
{
    /// <summary>
    /// Grid editing, commit, and the account configuration file (no passwords) of the account
    /// manager. Changes are sent by ControlInterface.PerformAccountUpdates: removals, then
    /// additions; a changed existing account is removed and added again.
    /// </summary>
    public partial class AccountManager
    {
        public static AccountManager? Instance { get; private set; }
        public static string ConfigurationFolder => SecureShell.Utility.AppManagerConfigurationFolder;
        const string XML_ROOT = "AccountConfiguration";
        string _priorConfigurationFile = "";

        #region cells and grid events
        private Control CreateChangeMarkerCell() => new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding(nameof(AccountRow.ChangeMarker))
        };

        private Control CreateFixedPasswordCell() => new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding(nameof(AccountRow.FixedPassword)) { Converter = new FuncValueConverter<bool, string>(b => b ? "✔" : "") }
        };

        private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
        {
            if (e.Row.DataContext is AccountRow row)
            {
                e.Row.Background = row.MarkedForRemoval ? Brushes.IndianRed
                    : MainWindow.IsOddNumber(e.Row.Index) ? MainWindow.AltRowBrush : MainWindow.RowBrush;
                e.Row.Foreground = row.Modified ? ModifiedBrush : MainWindow.ForegroundBrush;
                if (row.ReadOnly) ToolTip.SetTip(e.Row, "This account cannot be changed here");
            }
        }

        /// <summary>
        /// Read-only rows are not edited; the name of an account on the control stays as it is.
        /// </summary>
        private void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            if (e.Row.DataContext is AccountRow row)
            {
                string header = SecureShell.Utility.HeaderAsString(e.Column.Header);
                if (row.ReadOnly || row.MarkedForRemoval || (!row.IsNew && header == "Account Name") || (row.IsAdministrator && header == "Level"))
                {
                    e.Cancel = true;
                    return;
                }
            }
            _editing = true;
        }

        private void OnCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            _editing = false;
            if (e.Row.DataContext is AccountRow row)
            {
                row.AccountName = row.AccountName?.Trim() ?? "";
                row.Level = row.Level?.Trim() ?? "";
            }
            RefreshGrid();
            EnableCommitButton();
        }

        private void OnAccountSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            SelectedAccountRow = AccountsGrid.SelectedItem as AccountRow;
            bool editable = SelectedAccountRow != null && !SelectedAccountRow.ReadOnly;
            RemoveAccountButton.IsEnabled = RemoveAccountMenuItem.IsEnabled = editable && !SelectedAccountRow!.IsAdministrator;
            ResetAccountButton.IsEnabled = ResetAccountMenuItem.IsEnabled = editable && !SelectedAccountRow!.IsNew;
            UnlockAccountButton.IsEnabled = UnlockAccountMenuItem.IsEnabled = SelectedAccountRow != null && !SelectedAccountRow.IsNew;
        }

        public void RefreshGrid()
        {
            var selected = AccountsGrid.SelectedItem;
            AccountsGrid.ItemsSource = null;
            AccountsGrid.ItemsSource = AccountList;
            AccountsGrid.SelectedItem = selected;
        }

        public void RefreshGridCommand(object? sender, RoutedEventArgs e) => RefreshGrid();

        /// <summary>
        /// Commit is possible once a row or a rule differs from what the control reported.
        /// </summary>
        public void EnableCommitButton()
        {
            CommitButton.IsEnabled = AccountList.Any(r => r.Modified) || RulesChanged(out _, out _);
        }
        #endregion

        #region commands
        public void AddAccountCommand(object? sender, RoutedEventArgs e)
        {
            var row = new AccountRow("", DEFAULT_LEVEL, DEFAULT_EXPIRATION_VALUE, "", false, " ", "New account") { IsNew = true };
            AccountList.Add(row);
            RefreshGrid();
            AccountsGrid.SelectedItem = row;
            AccountsGrid.ScrollIntoView(row, null);
            EnableCommitButton();
        }

        /// <summary>
        /// A new row goes away at once; an account on the control is marked and removed on commit
        /// (pressed again, the mark is taken back).
        /// </summary>
        public void RemoveAccountCommand(object? sender, RoutedEventArgs e)
        {
            if (AccountsGrid.SelectedItem is not AccountRow row || row.ReadOnly || row.IsAdministrator) return;
            if (row.IsNew) AccountList.Remove(row);
            else row.MarkedForRemoval = !row.MarkedForRemoval;
            RefreshGrid();
            EnableCommitButton();
        }

        /// <summary>
        /// Takes back every change of the selected account.
        /// </summary>
        public void ResetAccountCommand(object? sender, RoutedEventArgs e)
        {
            if (AccountsGrid.SelectedItem is not AccountRow row || row.IsNew) return;
            int index = AccountList.IndexOf(row);
            AccountList[index] = new AccountRow(row.OriginalAccountName, row.OriginalLevel, row.OriginalDuration, row.OriginalPassword, row.OriginalFixedPassword, " ", row.Description)
            { DaysLeft = row.DaysLeft, ReadOnly = row.ReadOnly, Masked = row.Masked };
            RefreshGrid();
            EnableCommitButton();
        }

        public void UnlockAccountCommand(object? sender, RoutedEventArgs e)
        {
            if (AccountsGrid.SelectedItem is AccountRow row && !row.IsNew)
            {
                _controlInterface?.UnlockAccount(row.AccountName);
            }
        }

        bool RulesChanged(out int[] strength, out int[] lockout)
        {
            int Value(TextBox box) => int.TryParse(box.Text, out int v) ? v : INVALID;
            strength = _controlIsXT
                ? new[] { Value(PasswordLength_TextBox), Value(MinDigits_TextBox), Value(MinLowerCase_TextBox), Value(MinUpperCase_TextBox), Value(MinSymbols_TextBox) }
                : new[] { Value(PasswordLength_TextBox), DONT_USE, DONT_USE, DONT_USE, DONT_USE };
            lockout = new[] { Value(LockTime_TextBox), Value(FailInterval_TextBox), Value(FailCount_TextBox) };
            var current = _controlIsXT
                ? new[] { PasswordRules.MinPasswordLength(true), PasswordRules.MinDigits, PasswordRules.MinLowercase, PasswordRules.MinUppercase, PasswordRules.MinSymbols }
                : new[] { PasswordRules.MinPasswordLength(false), DONT_USE, DONT_USE, DONT_USE, DONT_USE };
            bool strengthChanged = _mayEditAccountRules && !strength.SequenceEqual(current);
            bool lockoutChanged = _mayEditAccountRules && !lockout.SequenceEqual(new[] { PasswordRules.LockTimeSeconds, PasswordRules.FailIntervalSeconds, PasswordRules.FailCount });
            _changedPasswordStrengthRules = strengthChanged;
            _changedAccountLockRules = lockoutChanged;
            return strengthChanged || lockoutChanged;
        }

        /// <summary>
        /// Checks every added or changed account, then hands removals, additions and rule changes
        /// to the control interface.
        /// </summary>
        public async void CommitCommand(object? sender, RoutedEventArgs e)
        {
            if (_controlInterface == null) return;
            RulesChanged(out int[] strength, out int[] lockout);
            if ((_changedPasswordStrengthRules && strength.Any(v => v == INVALID)) || (_changedAccountLockRules && lockout.Any(v => v == INVALID)))
            {
                await MessageBox.Show(this, "The password and lockout rules must be whole numbers.", Title ?? "", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
                return;
            }
            var toRemove = new List<string>();
            var toAdd = new List<AccountRow>();
            var errors = new List<string>();
            foreach (var row in AccountList.Where(r => r.Modified))
            {
                if (row.MarkedForRemoval)
                {
                    toRemove.Add(row.OriginalAccountName);
                    continue;
                }
                foreach (var error in row.Errors(_controlIsXT, AccountList.Where(r => !r.MarkedForRemoval)))
                    errors.Add($"{(string.IsNullOrEmpty(row.AccountName) ? "<new account>" : row.AccountName)}: {error}");
                if (!row.IsNew) toRemove.Add(row.OriginalAccountName);
                toAdd.Add(row);
            }
            if (errors.Count > 0)
            {
                await MessageBox.Show(this, string.Join(Environment.NewLine, errors), "Account errors", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
                return;
            }
            CommitButton.IsEnabled = false;
            _controlInterface.PerformAccountUpdates(toRemove, toAdd,
                _changedPasswordStrengthRules ? strength[0] : DONT_USE, _changedPasswordStrengthRules ? strength[1] : DONT_USE,
                _changedPasswordStrengthRules ? strength[2] : DONT_USE, _changedPasswordStrengthRules ? strength[3] : DONT_USE,
                _changedPasswordStrengthRules ? strength[4] : DONT_USE,
                _changedAccountLockRules ? lockout[0] : DONT_USE, _changedAccountLockRules ? lockout[1] : DONT_USE, _changedAccountLockRules ? lockout[2] : DONT_USE);
        }

        public async void CloseCommand(object? sender, RoutedEventArgs e)
        {
            if (CommitButton.IsEnabled && !_closeConfirmed && !_autoClose)
            {
                var answer = await MessageBox.Show(this, "Discard the account changes that were not committed?", Title ?? "", MessageBox.MessageBoxButtons.YesNo, MessageBox.MessageBoxIcons.Question);
                if (answer != MessageBox.MessageBoxResult.Yes) return;
            }
            _closeConfirmed = true;
            Close();
        }
        #endregion

        #region results from the control
        /// <summary>
        /// End of a commit: removed accounts leave the grid, added ones become ordinary rows.
        /// </summary>
        public static void AccountUpdatesComplete(List<string> removed, List<AccountRow> added, string errors)
        {
            var window = Instance;
            if (window == null) return;
            foreach (var name in removed)
            {
                var row = window.AccountList.FirstOrDefault(r => r.OriginalAccountName == name && !r.IsNew);
                if (row != null && row.MarkedForRemoval) window.AccountList.Remove(row);
                else if (row != null) row.Description = "";
            }
            foreach (var row in added)
            {
                int index = window.AccountList.IndexOf(row);
                var committed = new AccountRow(row.AccountName, row.Level, row.Duration, row.Password, row.FixedPassword, " ", "") { DaysLeft = row.Duration, Masked = true };
                if (index >= 0) window.AccountList[index] = committed;
            }
            window.RefreshGrid();
            window.EnableCommitButton();
            string message = string.IsNullOrEmpty(errors)
                ? $"Account changes committed ({removed.Count} removed, {added.Count} added)."
                : "Some account changes failed:" + Environment.NewLine + errors;
            MainWindow.AddTabWindowMessage(message + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both,
                string.IsNullOrEmpty(errors) ? MainWindow.TextColorType.Default : MainWindow.TextColorType.Error, true);
            if (window._autoClose && string.IsNullOrEmpty(errors)) window.Close();
            else MessageBox.Show(window.IsVisible ? window : null, message, window.Title ?? "", MessageBox.MessageBoxButtons.Ok,
                string.IsNullOrEmpty(errors) ? MessageBox.MessageBoxIcons.Info : MessageBox.MessageBoxIcons.Error);
        }

        public static void SetPasswordStrengthComplete(int length, int digits, int lowerCase, int upperCase, int symbols)
        {
            if (AccountManager.ControlIsXT)
                PasswordRules.ResetXTPasswordRules(length, digits, lowerCase, upperCase, symbols);
            Instance?.EnableCommitButton();
        }

        public static void SetAccountLockoutSettingsComplete(int lockTime, int failInterval, int failCount)
        {
            PasswordRules.ResetAccountLockoutRules(lockTime, failInterval, failCount);
            Instance?.EnableCommitButton();
        }

        public static void ShowUnlockAccountResult(string accountName, AMService.RequestResult result)
        {
            string message = result == AMService.RequestResult.REQ_SUCCESS ? $"Account \"{accountName}\" is unlocked." : $"Unlocking account \"{accountName}\" failed: {result}";
            MainWindow.AddTabWindowMessage(message + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both,
                result == AMService.RequestResult.REQ_SUCCESS ? MainWindow.TextColorType.Default : MainWindow.TextColorType.Error, true);
            if (Instance != null)
                MessageBox.Show(Instance.IsVisible ? Instance : null, message, "Unlock account", MessageBox.MessageBoxButtons.Ok,
                    result == AMService.RequestResult.REQ_SUCCESS ? MessageBox.MessageBoxIcons.Info : MessageBox.MessageBoxIcons.Error);
        }
        #endregion

        #region configuration file
        public async void SaveConfiguration(object? sender, RoutedEventArgs e)
        {
            string? path = await MainWindow.SelectSaveFile(this, "Save account configuration", AccountConfigurationFiles, ConfigurationFolder,
                $"{_controlInterface?.ControlName} accounts.xml");
            if (!string.IsNullOrEmpty(path)) SaveConfigurationFile(path);
        }

        /// <summary>
        /// Writes the rules and the accounts (name, level, duration, fixed password; never a
        /// password).
        /// </summary>
        public void SaveConfigurationFile(string path)
        {
            try
            {
                var settings = new XmlWriterSettings { Indent = true };
                using var writer = XmlWriter.Create(path, settings);
                writer.WriteStartElement(XML_ROOT);
                writer.WriteAttributeString("Control", _controlInterface?.ControlName ?? "");
                writer.WriteAttributeString("IsXT", _controlIsXT.ToString());
                writer.WriteStartElement("PasswordStrength");
                writer.WriteAttributeString("MinPasswordLength", PasswordLength_TextBox.Text ?? "");
                writer.WriteAttributeString("MinDigits", MinDigits_TextBox.Text ?? "");
                writer.WriteAttributeString("MinLowerCase", MinLowerCase_TextBox.Text ?? "");
                writer.WriteAttributeString("MinUpperCase", MinUpperCase_TextBox.Text ?? "");
                writer.WriteAttributeString("MinSymbols", MinSymbols_TextBox.Text ?? "");
                writer.WriteEndElement();
                writer.WriteStartElement("AccountLockout");
                writer.WriteAttributeString("LockTime", LockTime_TextBox.Text ?? "");
                writer.WriteAttributeString("FailInterval", FailInterval_TextBox.Text ?? "");
                writer.WriteAttributeString("FailCount", FailCount_TextBox.Text ?? "");
                writer.WriteEndElement();
                writer.WriteStartElement("Accounts");
                foreach (var row in AccountList.Where(r => !r.IsNew))
                {
                    writer.WriteStartElement("Account");
                    writer.WriteAttributeString("Name", row.OriginalAccountName);
                    writer.WriteAttributeString("Level", row.OriginalLevel);
                    writer.WriteAttributeString("Duration", row.OriginalDuration);
                    writer.WriteAttributeString("FixedPassword", row.OriginalFixedPassword.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                MainWindow.AddTabWindowMessage($"Saved account configuration to \"{path}\"{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
            }
            catch (Exception ex)
            {
                MainWindow.AddTabWindowMessage($"Error saving account configuration to \"{path}\": {ex.Message}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            }
            finally
            {
                // An archive run waits for this file before its next step.
                MainWindow.FinishedWritingAccountConfigFile();
            }
        }

        /// <summary>
        /// Applied when the window first shows (CheckLoadPriorConfiguration) or at once when it
        /// is already up. A restore also removes the accounts the file does not name.
        /// </summary>
        public void LoadConfigurationFile(string path, bool isRestore)
        {
            _isRestoreOperation = isRestore;
            _priorConfigurationFile = path;
            if (_activated) CheckLoadPriorConfiguration();
        }

        private void CheckLoadPriorConfiguration()
        {
            if (string.IsNullOrEmpty(_priorConfigurationFile)) return;
            string path = _priorConfigurationFile;
            _priorConfigurationFile = "";
            try
            {
                var document = new XmlDocument();
                document.Load(path);
                var root = document.DocumentElement;
                if (root == null || root.Name != XML_ROOT) throw new Exception($"the root element is not \"{XML_ROOT}\"");
                string Attribute(XmlNode? node, string name) => node?.Attributes?[name]?.Value ?? "";
                void Rule(TextBox box, string value) { if (_mayEditAccountRules && int.TryParse(value, out _)) box.Text = value; }
                var strength = root.SelectSingleNode("PasswordStrength");
                Rule(PasswordLength_TextBox, Attribute(strength, "MinPasswordLength"));
                if (_controlIsXT)
                {
                    Rule(MinDigits_TextBox, Attribute(strength, "MinDigits"));
                    Rule(MinLowerCase_TextBox, Attribute(strength, "MinLowerCase"));
                    Rule(MinUpperCase_TextBox, Attribute(strength, "MinUpperCase"));
                    Rule(MinSymbols_TextBox, Attribute(strength, "MinSymbols"));
                }
                var lockout = root.SelectSingleNode("AccountLockout");
                Rule(LockTime_TextBox, Attribute(lockout, "LockTime"));
                Rule(FailInterval_TextBox, Attribute(lockout, "FailInterval"));
                Rule(FailCount_TextBox, Attribute(lockout, "FailCount"));

                var names = new List<string>();
                foreach (XmlNode node in root.SelectNodes("Accounts/Account")!)
                {
                    string name = Attribute(node, "Name");
                    if (string.IsNullOrEmpty(name)) continue;
                    names.Add(name);
                    string level = Attribute(node, "Level");
                    string duration = Attribute(node, "Duration");
                    bool.TryParse(Attribute(node, "FixedPassword"), out bool isFixed);
                    var row = AccountList.FirstOrDefault(r => r.OriginalAccountName == name);
                    if (row == null)
                    {
                        AccountList.Add(new AccountRow(name, level, duration, "", isFixed, " ", "Enter a password") { IsNew = true });
                    }
                    else if (!row.ReadOnly && !row.IsAdministrator && (row.Level != level || row.Duration != duration || row.FixedPassword != isFixed))
                    {
                        row.Level = level;
                        row.Duration = duration;
                        row.FixedPassword = isFixed;
                        row.Password = "";
                        row.Description = "Enter a password";
                    }
                }
                if (_isRestoreOperation)
                {
                    foreach (var row in AccountList.Where(r => !r.IsNew && !r.ReadOnly && !r.IsAdministrator && !names.Contains(r.OriginalAccountName)))
                        row.MarkedForRemoval = true;
                }
                RefreshGrid();
                EnableCommitButton();
                MainWindow.AddTabWindowMessage($"Loaded account configuration from \"{path}\"{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
            }
            catch (Exception ex)
            {
                MainWindow.AddTabWindowMessage($"Error loading account configuration from \"{path}\": {ex.Message}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            }
        }

        /// <summary>
        /// A restore's accounts step ends with this window: done when no uncommitted change is left.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (_isRestoreOperation) RestoreDialog.FinishedRestoreAccountsConfiguration(!CommitButton.IsEnabled);
        }
        #endregion
    }
}
