using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BelroVia.Views
{
    public partial class AccountManager
    {
        /// <summary>
        /// One account of the grid. Level, Duration and the password travel as the strings the
        /// control sends and takes ([60] GetAccounts, [56] AddAccount).
        /// </summary>
        public class AccountRow : INotifyPropertyChanged
        {
            public const int MinimumNameLength = 4;
            public const int MaximumNameLength = 30;
            static readonly char[] InvalidAccountCharacters = { ColumnSeparator, AccountSeparator, BackSlash };

            public event PropertyChangedEventHandler? PropertyChanged;

            string _accountName;
            string _password;
            string _level;
            string _duration;
            bool _fixedPassword;

            /// <summary>
            /// A row read from the control keeps the reported days left; a new row (no days left
            /// known) shows "n/a".
            /// </summary>
            public AccountRow(string name, string level, string expire, string password, bool isFixed, string changeMarker, string description)
            {
                _accountName = name;
                _level = level;
                _duration = expire;
                _password = password;
                _fixedPassword = isFixed;
                _changeMarker = changeMarker;
                Description = description;
                OriginalAccountName = name;
                OriginalPassword = password;
                OriginalLevel = level;
                OriginalDuration = expire;
                OriginalFixedPassword = isFixed;
            }

            public string AccountName { get => _accountName; set { _accountName = value; Changed(nameof(AccountName)); } }
            public string Password { get => _password; set { _password = value; Changed(nameof(Password)); Changed(nameof(PasswordDisplay)); } }
            /// <summary>
            /// The grid's text: a committed row (Masked) shows its unchanged password as
            /// HIDDEN_PASSWORD, which typed back leaves the password as it is.
            /// </summary>
            public string PasswordDisplay
            {
                get => Masked && _password == OriginalPassword ? HIDDEN_PASSWORD : _password;
                set { if (value != HIDDEN_PASSWORD) Password = value; }
            }
            public bool Masked { get; init; }
            public string Level { get => _level; set { _level = value; Changed(nameof(Level)); } }
            /// <summary>
            /// Days the password may be kept; "0" means no expiration.
            /// </summary>
            public string Duration { get => _duration; set { _duration = value; Changed(nameof(Duration)); Changed(nameof(DurationDisplay)); } }
            public string DurationDisplay
            {
                get => (_duration == NO_EXPIRATION_VALUE || _duration == NO_EXPIRATION_VALUE_XT) ? NO_EXPIRATION_STRING : _duration;
                set => Duration = (string.Equals(value?.Trim(), NO_EXPIRATION_STRING, StringComparison.OrdinalIgnoreCase)) ? NO_EXPIRATION_VALUE : (value ?? "").Trim();
            }
            public string DaysLeft { get; set; } = "";
            public string DaysLeftDisplay => string.IsNullOrEmpty(DaysLeft) ? NOT_APPLICABLE : DaysLeft;
            public bool FixedPassword { get => _fixedPassword; set { _fixedPassword = value; Changed(nameof(FixedPassword)); } }
            string _changeMarker;
            /// <summary>
            /// "+" new, "✖" to be removed, "✱" changed, else the marker given at construction.
            /// </summary>
            public string ChangeMarker
            {
                get => MarkedForRemoval ? "✖" : IsNew ? "+" : Modified ? "✱" : _changeMarker;
                set => _changeMarker = value;
            }
            public string Description { get; set; }
            public bool IsNew { get; set; }
            public bool MarkedForRemoval { get; set; }

            public string OriginalAccountName { get; }
            public string OriginalPassword { get; }
            public string OriginalLevel { get; }
            public string OriginalDuration { get; }
            public bool OriginalFixedPassword { get; }

            public bool IsAdministrator => string.Equals(AccountName, ADMINISTRATOR_NAME, StringComparison.OrdinalIgnoreCase) || Level == AdministratorLevel.ToString();
            /// <summary>
            /// The administrator and the account in use cannot be edited in the grid.
            /// </summary>
            public bool ReadOnly { get; set; }
            public bool Modified => IsNew || MarkedForRemoval || AccountName != OriginalAccountName || Password != OriginalPassword || Level != OriginalLevel || Duration != OriginalDuration || FixedPassword != OriginalFixedPassword;

            void Changed(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

            /// <summary>
            /// Adds a message for each rule the name breaks; returns true when one was added.
            /// </summary>
            public static bool CheckForAccountNameError(string name, ref List<string> errors)
            {
                int count = errors.Count;
                int foundIndex;
                if (string.IsNullOrEmpty(name))
                {
                    errors.Add("Account name may not be empty");
                }
                else if ((foundIndex = name.IndexOfAny(InvalidAccountCharacters)) >= 0)
                {
                    errors.Add($"Account name contains an invalid character: \"{name[foundIndex]}\"");
                }
                else if (name.Length < MinimumNameLength)
                {
                    errors.Add($"Account name must be at least {MinimumNameLength} characters in length");
                }
                else if (name.Length > MaximumNameLength)
                {
                    errors.Add($"Account name may be at most {MaximumNameLength} characters in length");
                }
                return errors.Count > count;
            }

            /// <summary>
            /// Errors of a row that is to be added: name, password (PasswordRules), level and duration.
            /// </summary>
            public List<string> Errors(bool isXt, IEnumerable<AccountRow> others)
            {
                var errors = new List<string>();
                if (!CheckForAccountNameError(AccountName, ref errors) && others.Any(o => o != this && o.AccountName == AccountName))
                {
                    errors.Add($"Account name \"{AccountName}\" already in use");
                }
                string passwordError = "";
                if (ZalvaniaManager.PasswordRules.CheckPasswordValueErrors(AccountName, Password, isXt, ref passwordError))
                {
                    errors.Add(passwordError);
                }
                if (!int.TryParse(Level, out int level) || level < MinimumNewAccountLevel || level > MaximumNewAccountLevel)
                {
                    errors.Add(level == AdministratorLevel ? $"Administer level accounts ({AdministratorLevel}) may not be added"
                                                           : $"Account level must be an integer between {MinimumNewAccountLevel} and {MaximumNewAccountLevel}");
                }
                if (!int.TryParse(Duration, out int duration) || duration < 0 || duration > MaxPasswordDuration)
                {
                    errors.Add($"Password duration must be an integer between 0 and {MaxPasswordDuration} or \"{NO_EXPIRATION_STRING}\"");
                }
                return errors;
            }
        }
    }
}
