using Avalonia.Controls;

namespace BelroVia.Views
{
    public partial class AccountManager
    {
        internal DockPanel MainPanel = null!;
        internal Menu MainMenu = null!;
        internal Border AccountManagerBorder = null!;
        internal Border AccountsGridBorder = null!;
        internal DataGrid AccountsGrid = null!;
        internal MenuItem UnlockAccountMenuItem = null!;
        internal MenuItem ResetAccountMenuItem = null!;
        internal MenuItem RemoveAccountMenuItem = null!;
        internal Button AddAccountButton = null!;
        internal Button RemoveAccountButton = null!;
        internal Button ResetAccountButton = null!;
        internal Button UnlockAccountButton = null!;
        internal StackPanel PasswordStrengthPanel = null!;
        internal Label PasswordStrengthRules = null!;
        internal StackPanel AccountLockoutPanel = null!;
        internal Label AccountLockoutRules = null!;
        internal Button CommitButton = null!;
        internal Button CloseButton = null!;
        internal TextBox PasswordLength_TextBox = null!;
        internal Label PasswordLength_Label = null!;
        internal TextBox MinDigits_TextBox = null!;
        internal Label MinDigits_Label = null!;
        internal TextBox MinLowerCase_TextBox = null!;
        internal Label MinLowerCase_Label = null!;
        internal TextBox MinUpperCase_TextBox = null!;
        internal Label MinUpperCase_Label = null!;
        internal TextBox MinSymbols_TextBox = null!;
        internal Label MinSymbols_Label = null!;
        internal TextBox MinLetters_TextBox = null!;
        internal Label MinLetters_Label = null!;
        internal TextBox MinNonLetters_TextBox = null!;
        internal Label MinNonLetters_Label = null!;
        internal TextBox LockTime_TextBox = null!;
        internal Label LockTime_Label = null!;
        internal TextBox FailInterval_TextBox = null!;
        internal Label FailInterval_Label = null!;
        internal TextBox FailCount_TextBox = null!;
        internal Label FailCount_Label = null!;

        /// <summary>
        /// Builds the code layout (InitializeComponent) and binds the named controls to their fields, as
        /// the XAML generator would for a window with a .axaml file.
        /// </summary>
        private void InitializeComponent(bool loadXaml, bool attachDevTools)
        {
            if (loadXaml) InitializeComponent();
            var scope = NameScope.GetNameScope(this)!;
            MainPanel = scope.Find<DockPanel>("MainPanel")!;
            MainMenu = scope.Find<Menu>("MainMenu")!;
            AccountManagerBorder = scope.Find<Border>("AccountManagerBorder")!;
            AccountsGridBorder = scope.Find<Border>("AccountsGridBorder")!;
            AccountsGrid = scope.Find<DataGrid>("AccountsGrid")!;
            UnlockAccountMenuItem = scope.Find<MenuItem>("UnlockAccountMenuItem")!;
            ResetAccountMenuItem = scope.Find<MenuItem>("ResetAccountMenuItem")!;
            RemoveAccountMenuItem = scope.Find<MenuItem>("RemoveAccountMenuItem")!;
            AddAccountButton = scope.Find<Button>("AddAccountButton")!;
            RemoveAccountButton = scope.Find<Button>("RemoveAccountButton")!;
            ResetAccountButton = scope.Find<Button>("ResetAccountButton")!;
            UnlockAccountButton = scope.Find<Button>("UnlockAccountButton")!;
            PasswordStrengthPanel = scope.Find<StackPanel>("PasswordStrengthPanel")!;
            PasswordStrengthRules = scope.Find<Label>("PasswordStrengthRules")!;
            AccountLockoutPanel = scope.Find<StackPanel>("AccountLockoutPanel")!;
            AccountLockoutRules = scope.Find<Label>("AccountLockoutRules")!;
            CommitButton = scope.Find<Button>("CommitButton")!;
            CloseButton = scope.Find<Button>("CloseButton")!;
            PasswordLength_TextBox = scope.Find<TextBox>("PasswordLength_TextBox")!;
            PasswordLength_Label = scope.Find<Label>("PasswordLength_Label")!;
            MinDigits_TextBox = scope.Find<TextBox>("MinDigits_TextBox")!;
            MinDigits_Label = scope.Find<Label>("MinDigits_Label")!;
            MinLowerCase_TextBox = scope.Find<TextBox>("MinLowerCase_TextBox")!;
            MinLowerCase_Label = scope.Find<Label>("MinLowerCase_Label")!;
            MinUpperCase_TextBox = scope.Find<TextBox>("MinUpperCase_TextBox")!;
            MinUpperCase_Label = scope.Find<Label>("MinUpperCase_Label")!;
            MinSymbols_TextBox = scope.Find<TextBox>("MinSymbols_TextBox")!;
            MinSymbols_Label = scope.Find<Label>("MinSymbols_Label")!;
            MinLetters_TextBox = scope.Find<TextBox>("MinLetters_TextBox")!;
            MinLetters_Label = scope.Find<Label>("MinLetters_Label")!;
            MinNonLetters_TextBox = scope.Find<TextBox>("MinNonLetters_TextBox")!;
            MinNonLetters_Label = scope.Find<Label>("MinNonLetters_Label")!;
            LockTime_TextBox = scope.Find<TextBox>("LockTime_TextBox")!;
            LockTime_Label = scope.Find<Label>("LockTime_Label")!;
            FailInterval_TextBox = scope.Find<TextBox>("FailInterval_TextBox")!;
            FailInterval_Label = scope.Find<Label>("FailInterval_Label")!;
            FailCount_TextBox = scope.Find<TextBox>("FailCount_TextBox")!;
            FailCount_Label = scope.Find<Label>("FailCount_Label")!;
        }
    }
}
