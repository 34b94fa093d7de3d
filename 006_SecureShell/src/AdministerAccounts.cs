/*
 * Shows a control's accounts in a grid where the user marks rows to add, delete or reset. Edited
 * rows are validated, and Commit sends the changes through native add and remove callbacks passed
 * in as function pointers. The form can also run a text file of connect, add and remove commands
 * through the same callbacks and log each outcome next to that file. Each row's state is held in
 * its image cell, compared by reference against the static bitmaps, and the row Tag records
 * whether the row came from the control or was added here. The _suspendUpdates flag keeps
 * programmatic cell writes from re-entering validation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SecureShell.Properties;

namespace SecureShell
{
    /// <summary>
    /// Displays the accounts of a control and lets the user add, delete or reset them,
    /// then commits the changes to the control.
    /// Can also apply account changes listed in a configuration file.
    /// </summary>
    public class AdministerAccounts : Form
    {
        /// <summary>
        /// These bitmaps are loaded once and shared by every row, so the state checks below can
        /// compare image cells to them by reference instead of by pixels.
        /// </summary>
        private static Bitmap addAccountImage = Resources.id_card_add;
        private static Bitmap removeAccountImage = Resources.id_card_delete;
        private static Bitmap existingAccountImage = Resources.id_card;
        private static Bitmap editAccountImage = Resources.id_card_edit;
        private static Bitmap administratorImage = Resources.id_card2;
        private static Bitmap okImage = Resources.check;
        private static Bitmap errorImage = Resources.delete;
        private static Bitmap warningImage = Resources.warning;

        /// <summary>
        /// Row Tag values are the same objects as the matching images. They record where a row came
        /// from, not its pending action, so a row marked for deletion still carries existingAccount
        /// in its Tag.
        /// </summary>
        private static object newAccount = addAccountImage;
        private static object existingAccount = existingAccountImage;
        private static object administratorAccount = administratorImage;
        /// <summary>
        /// Replaced in the account-list constructor by the designer text of the delete button, so
        /// toggling back from Re-Add restores whatever caption the button started with.
        /// </summary>
        private static string deleteButtonText = "Delete";

        private const string reAddButtonText = "Re-Add";
        private const string noExpirationText = "No Expiration";
        /// <summary>
        /// Shown in place of real passwords for accounts read from the control, and written into
        /// log lines in place of the password field of AddAccount commands.
        /// </summary>
        private const string hiddenPassword = "<hidden>";
        private const string defaultPassword = "default@1";
        /// <summary>
        /// An empty error text is the only value SetError shows with the OK icon, and the only
        /// value UpdateCommitEnablement treats as valid.
        /// </summary>
        private const string noErrors = "";
        /// <summary>
        /// Placed on a freshly added row so it counts as invalid, which keeps Commit disabled,
        /// until the user edits a cell and the row is validated.
        /// </summary>
        private const string incomplete = "Not complete";

        private ModuleExplorer.FinishedDelegate FinishedFunction;
        private ConnectTcpDelegate ConnectTcpFunction;
        private ConnectSshDelegate ConnectSshFunction;
        private AddAccountDelegate AddAccountFunction;
        private RemoveAccountDelegate RemoveAccountFunction;

        public static AdministerAccounts Instance = null;

        /// <summary>
        /// The parameter lists must match the native functions whose pointers are passed to the
        /// constructors, because calls go straight through the marshalled delegates.
        /// </summary>
        private delegate bool ConnectTcpDelegate(string IPAddress, string accountName, string accountPassword);
        private delegate bool ConnectSshDelegate(string IPAddress, string accountName, string accountPassword);
        private delegate bool AddAccountDelegate(string accountName, string password, int level, int expireDays, int passwordChangeable, StringBuilder errorMessage);
        private delegate bool RemoveAccountDelegate(string accountName, StringBuilder errorMessage);

        /// <summary>
        /// The values match the order of the columns added to accountList in InitializeComponent,
        /// so any column reorder has to change both places.
        /// </summary>
        private enum ColumnIndex
        {
            Image = 0,
            Name = 1,
            Password = 2,
            Level = 3,
            Duration = 4,
            FixedPassword = 5,
            ErrorIcon = 6,
            Errors = 7,
        }

        /// <summary>
        /// Used for the config-file path: it binds the connect, add and remove callbacks that
        /// ApplyConfigFile needs, but does not fill the grid or bind the finished callback.
        /// </summary>
        public AdministerAccounts(string configFilename, string password, string defaultIP, IntPtr pConnectTcpFunction, IntPtr pConnectSshFunction, IntPtr pAddAccountFunction, IntPtr pRemoveAccountFunction)
        {
            Instance = this;
            // Set before InitializeComponent so that cell writes during setup do not reach the
            // validation in accountList_CellValueChanged.
            _suspendUpdates = true;
            InitializeComponent();

            // Wraps each unmanaged function pointer as a callable delegate of the declared
            // signature.
            ConnectTcpFunction = (ConnectTcpDelegate)Marshal.GetDelegateForFunctionPointer(pConnectTcpFunction, typeof(ConnectTcpDelegate));
            ConnectSshFunction = (ConnectSshDelegate)Marshal.GetDelegateForFunctionPointer(pConnectSshFunction, typeof(ConnectSshDelegate));
            AddAccountFunction = (AddAccountDelegate)Marshal.GetDelegateForFunctionPointer(pAddAccountFunction, typeof(AddAccountDelegate));
            RemoveAccountFunction = (RemoveAccountDelegate)Marshal.GetDelegateForFunctionPointer(pRemoveAccountFunction, typeof(RemoveAccountDelegate));
        }

        /// <summary>
        /// Appends to a file named after the config file with ".results" added, creating it if
        /// needed. Each entry starts with the short date, and callers supply their own line breaks.
        /// </summary>
        private void ReportConfigFileResult(string configFilename, string errorMessage)
        {
            System.IO.File.AppendAllText(configFilename + ".results", DateTime.Now.ToShortDateString() + ": " + errorMessage);
        }

        /// <summary>
        /// Runs the file line by line as colon-separated commands, for example "ConnectTcp:%ip" or
        /// "AddAccount:name:pass:level:days:flag". Each command's outcome is appended to the
        /// results file, and a summary follows the last line.
        /// </summary>
        public bool ApplyConfigFile(string configFilename, string password, string defaultIP)
        {
            int errorCount = 0;
            StringBuilder errorMessage = new StringBuilder("");
            string ip = "";
            // Both connect commands always log in as this account, using the password given to
            // ApplyConfigFile.
            string accountName = "Administrator";
            // Add and remove commands run only after the most recent connect command succeeded; a
            // failed connect turns this back off for the lines that follow.
            bool isConnected = false;

            try
            {
                foreach (string line in System.IO.File.ReadAllLines(configFilename))
                {
                    // Only leading whitespace is removed, so command names must start the line but
                    // may be indented.
                    string cline = line.TrimStart(Array.Empty<char>());
                    string[] data = cline.Split(new char[] { ':' });

                    if (cline.StartsWith("ConnectTcp", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ip = data[1].Trim();
                        // A "%ip" placeholder is replaced by defaultIP when one is given;
                        // otherwise the field is used as written.
                        if (!string.IsNullOrEmpty(defaultIP) && ip.StartsWith("%ip", StringComparison.CurrentCultureIgnoreCase))
                            ip = defaultIP;

                        if (!ConnectTcpFunction(ip, accountName, password))
                        {
                            ReportConfigFileResult(configFilename, "xxx Unable to use TCP to connect with \"" + ip + "\".\r\n");
                            isConnected = false;
                            errorCount += 1;
                        }

                        else
                        {
                            isConnected = true;
                            ReportConfigFileResult(configFilename, "=>Successfully connected to \"" + ip + "\" using TCP.\r\n");
                        }
                    }
                    else if (cline.StartsWith("ConnectSsh", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ip = data[1];

                        if (!string.IsNullOrEmpty(defaultIP) && ip.StartsWith("%ip", StringComparison.CurrentCultureIgnoreCase))
                            ip = defaultIP;

                        if (!ConnectSshFunction(ip, accountName, password))
                        {
                            ReportConfigFileResult(configFilename, "xxx Unable to use SSH to connect with \"" + ip + "\".\r\n");
                            isConnected = false;
                            errorCount += 1;
                        }
                        else
                        {
                            isConnected = true;
                            ReportConfigFileResult(configFilename, "=>Successfully connected to \"" + ip + "\" using SSH.\r\n");
                        }
                    }
                    else if (cline.StartsWith("RemoveAccount", StringComparison.CurrentCultureIgnoreCase))
                    {

                        if (isConnected)
                        {
                            // errorMessage is filled by the callback on failure and written into
                            // the results line.
                            if (!RemoveAccountFunction(data[1], errorMessage))
                            {
                                ReportConfigFileResult(configFilename, "xxx The control rejected the request to remove account \"" + data[1] + "\" from " + ip + ":  " + errorMessage.ToString() + ".\r\n");
                                errorCount += 1;
                            }
                            else
                            {
                                ReportConfigFileResult(configFilename, "Successfully removed account \"" + data[1] + "\" from " + ip + ".\r\n");
                            }
                        }
                        else
                        {
                            ReportConfigFileResult(configFilename, "xxx Unable to execute \"" + cline + "\" without a connection.\r\n");
                            errorCount += 1;
                        }
                    }
                    else if (cline.StartsWith("AddAccount", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Logs use a copy of the fields with the password field masked. For
                        // example "AddAccount:bob:pw:3:0:1" is logged as
                        // "AddAccount:bob:<hidden>:3:0:1".
                        string[] logData = (string[])data.Clone();
                        if (logData.Length > 2)
                            logData[2] = hiddenPassword;
                        string logLine = string.Join(":", logData);

                        if (isConnected)
                        {
                            bool foundError = false;

                            int hasExpiration = 0;
                            // The sixth field must be "0" or "1" and is inverted before it is
                            // passed on: "0" sends 1 and "1" sends 0.
                            if (data[5] == "0") //==changeable, but 0 in control parlance
                                hasExpiration = 1; //true
                            else if (data[5] == "1")
                                hasExpiration = 0; //false
                            else
                            {
                                ReportConfigFileResult(configFilename, "xxx Error: The last argument of \"" + logLine + "\" must be a \"0\" or \"1\".\r\n");
                                foundError = true;
                                errorCount += 1;
                            }

                            // A non-numeric days or level field throws here or in the add call.
                            // The outer catch then logs the failure and stops processing the rest
                            // of the file without writing a summary.
                            int minimumDaysBetweenChange = Convert.ToInt32(data[4]);
                            if (minimumDaysBetweenChange < 0)
                            {
                                ReportConfigFileResult(configFilename, "xxx Error: The 2nd to last argument of \"" + logLine + "\" must be a positive number.\r\n");
                                foundError = true;
                                errorCount += 1;
                            }

                            // Both argument checks run before this point, so a line with several
                            // bad fields is counted once per problem but never sent to the
                            // control.
                            if (!foundError)
                            {
                                if (!AddAccountFunction(data[1], data[2], Convert.ToInt32(data[3]), minimumDaysBetweenChange, hasExpiration, errorMessage))
                                {
                                    ReportConfigFileResult(configFilename, "xxx The control rejected the \"" + logLine + "\" request for " + ip + ":  " + errorMessage.ToString() + ".\r\n");
                                    foundError = true;
                                    errorCount += 1;
                                }
                                else
                                {
                                    ReportConfigFileResult(configFilename, "Successfully performed the \"" + logLine + "\" request for " + ip + ".\r\n");
                                }
                            }
                        }
                        else
                        {
                            ReportConfigFileResult(configFilename, "xxx Unable to execute \"" + logLine + "\" without a connection.\r\n");
                            errorCount += 1;
                        }
                    }
                    else if (!string.IsNullOrEmpty(cline) && !cline.StartsWith("#"))
                    {
                        errorCount += 1;
                        throw new Exception("xxx Invalid line: \"" + cline + "\"");
                    }
                }
                if (errorCount == 0)
                {
                    ReportConfigFileResult(configFilename, "Successfully applied requested changes in \"" + configFilename + "\".\r\n===\r\n\r\n");
                }
                else
                {
                    ReportConfigFileResult(configFilename, $"Encountered {errorCount} errors when applying changes in \"{configFilename}\".\r\n===\r\n\r\n");
                }
            }
            catch (Exception ex)
            {
                ReportConfigFileResult(configFilename, "xxx Failed to read and execute " + configFilename + ": " + ex.Message + ".\r\n===\r\n\r\n");
            }
            return false;
        }

        /// <summary>
        /// Used for the interactive grid. Each account string is "name:level:duration:?:fixed"
        /// split on ColumnSeparator; field 3 is not read.
        /// </summary>
        public AdministerAccounts(string[] accountStrings, string controlName, IntPtr pFinishedFunction, IntPtr pAddAccountFunction, IntPtr pRemoveAccountFunction)
        {
            Instance = this;
            _suspendUpdates = true;
            InitializeComponent();

            // Captured so that removeButton_Click and accountList_SelectionChanged can restore the
            // original caption after showing Re-Add.
            deleteButtonText = deleteButton.Text;

            Text = " Administer Accounts on " + controlName;

            FinishedFunction = (ModuleExplorer.FinishedDelegate)Marshal.GetDelegateForFunctionPointer(pFinishedFunction, typeof(ModuleExplorer.FinishedDelegate));

            AddAccountFunction = (AddAccountDelegate)Marshal.GetDelegateForFunctionPointer(pAddAccountFunction, typeof(AddAccountDelegate));
            RemoveAccountFunction = (RemoveAccountDelegate)Marshal.GetDelegateForFunctionPointer(pRemoveAccountFunction, typeof(RemoveAccountDelegate));

            accountList.RowCount = (accountStrings.Length - 1);

            for (int r = 0; r < accountStrings.Length; r++)
            {
                string[] node = accountStrings[r].Split(new char[] { ColumnSeparator });
                // Strings with fewer than five fields leave their row's cells unset.
                if (node.Length >= 5)
                {
                    accountList[(int)ColumnIndex.Name, r].Value = node[0];
                    accountList[(int)ColumnIndex.Password, r].Value = hiddenPassword;
                    accountList[(int)ColumnIndex.Level, r].Value = Convert.ToInt32(node[1]);
                    // A duration of "0" is shown as the no-expiration text, which GetDuration
                    // turns back into 0.
                    accountList[(int)ColumnIndex.Duration, r].Value = (node[2] == "0") ? noExpirationText : node[2];
                    // A flag of "0" is shown as a checked Fixed Password box. Commit turns the box
                    // back into 0 when checked and 1 when not.
                    accountList[(int)ColumnIndex.FixedPassword, r].Value = (node[4] == "0");
                    // Level 15 marks the Administrator. Such rows get their own image and Tag, and
                    // delete and reset refuse them.
                    if (GetLevel(r) == 15)
                    {
                        accountList.Rows[r].Tag = administratorAccount;
                        SetImage(r, administratorImage);
                        accountList.Rows[r].ReadOnly = true; // Administrator may not be modified
                    }
                    else
                    {
                        accountList.Rows[r].Tag = existingAccount;
                        SetImage(r, existingAccountImage);
                        accountList.Rows[r].ReadOnly = true; // Existing accounts may not be modified, but may be (re-)deleted
                    }
                    SetError(r, noErrors);
                }
            } // for
        }

        /// <summary>
        /// Returns the current row's index only while that row is selected, and -1 otherwise.
        /// </summary>
        int SelectedRow
        {
            get
            {
                if (!accountList.CurrentRow.Selected)
                    return -1;
                return accountList.CurrentRow.Index;
            }
        }

        void SetImage(int row, Bitmap image)
        {
            accountList[(int)ColumnIndex.Image, row].Value = image;
        }

        Bitmap GetImage(int row)
        {
            return (Bitmap)accountList[(int)ColumnIndex.Image, row].Value;
        }

        /// <summary>
        /// Reference comparisons: a row's pending action is whichever static bitmap SetImage last
        /// stored in its image cell.
        /// </summary>
        bool AccountToAdd(int row)
        {
            return (GetImage(row) == (object)addAccountImage);
        }

        bool AccountToDelete(int row)
        {
            return (GetImage(row) == (object)removeAccountImage);
        }

        bool AccountToModify(int row)
        {
            return (GetImage(row) == (object)editAccountImage);
        }

        /// <summary>
        /// Uses a non-short-circuit OR, so the image is read twice; the result is the same as with
        /// ||.
        /// </summary>
        bool EstablishedAccount(int row)
        {
            return ((GetImage(row) == (object)existingAccountImage) | (GetImage(row) == (object)administratorImage));
        }

        string GetName(int row)
        {
            return (string)accountList[(int)ColumnIndex.Name, row].Value;
        }

        string GetPassword(int row)
        {
            return (string)accountList[(int)ColumnIndex.Password, row].Value;
        }

        /// <summary>
        /// Level cells hold a boxed int once validated, but a new row starts with "". Unboxing that
        /// string throws, so the method returns 0 for it.
        /// </summary>
        int GetLevel(int row)
        {
            try
            {
                return (int)accountList[(int)ColumnIndex.Level, row].Value;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// "No Expiration" gives 0 and "30" gives 30. An empty or non-numeric value such as "abc"
        /// throws inside Convert and gives -1, which UpdateRowErrorStatus reports as an error. "-5"
        /// parses and gives -5, which is also rejected.
        /// </summary>
        int GetDuration(int row)
        {
            try
            {
                string value = (string)accountList[(int)ColumnIndex.Duration, row].Value;
                if (value == noExpirationText)
                    return 0;
                return Convert.ToInt32(value); // may throw if the value is not a number
            }
            catch
            {
                return -1;
            }
        }

        bool IsAdministratorAccount(int row)
        {
            return (GetLevel(row) == 15);
        }

        bool GetIsPasswordFixed(int row)
        {
            return (bool)accountList[(int)ColumnIndex.FixedPassword, row].Value;
        }

        string GetErrors(int row)
        {
            return (string)accountList[(int)ColumnIndex.Errors, row].Value;
        }

        void SetErrorColumnValues(int row, string value, Bitmap image)
        {
            accountList[(int)ColumnIndex.Errors, row].Value = value;
            accountList[(int)ColumnIndex.ErrorIcon, row].Value = image;
        }

        /// <summary>
        /// Picks the icon from the text: only the empty no-errors string shows the OK image, and
        /// any other text shows the error image.
        /// </summary>
        void SetError(int row, string value)
        {
            SetErrorColumnValues(row, value, ((value == noErrors) ? okImage : errorImage));
        }

        /// <summary>
        /// Warnings show their own icon but still put text in the Errors column.
        /// UpdateCommitEnablement reads that text as an error whenever the row is not an
        /// established account.
        /// </summary>
        void SetWarning(int row, string value)
        {
            SetErrorColumnValues(row, value, warningImage);
        }

        /// <summary>
        /// Runs after construction has filled the grid. It clears the default selection of the
        /// first row, starts with Commit disabled, and only now lets cell edits trigger validation.
        /// </summary>
        private void AdministerAccounts_Load(object sender, EventArgs e)
        {
            accountList.Rows[0].Selected = false;
            commitButton.Enabled = false;
            _suspendUpdates = false;
        } // AdministerAccount_Load

        /// <summary>
        /// Appends an editable row marked for adding, with blank name, level and duration, the
        /// default password, and an unchecked Fixed Password box. Updates are suspended so these
        /// writes skip validation, and the row starts as "Not complete".
        /// </summary>
        private void addAccountButton_Click(object sender, EventArgs e)
        {
            _suspendUpdates = true;
            // Read before Rows.Add, so it is the index the new row receives.
            int row = accountList.RowCount;

            accountList.Rows.Add();
            SetImage(row, addAccountImage);
            accountList.Rows[row].Tag = newAccount;
            accountList[(int)ColumnIndex.Name, row].Value = "";
            accountList[(int)ColumnIndex.FixedPassword, row].Value = false;
            accountList[(int)ColumnIndex.Password, row].Value = defaultPassword;
            accountList[(int)ColumnIndex.Password, row].Tag = "";
            accountList[(int)ColumnIndex.Level, row].Value = "";
            accountList[(int)ColumnIndex.Duration, row].Value = "";
            SetError(row, incomplete);
            accountList.Rows[row].ReadOnly = false;

            commitButton.Enabled = false;
            _suspendUpdates = false;
        } // addButton_Click

        /// <summary>
        /// Delay used on Commit before every add after the first success, and between the remove
        /// and re-add of a modified account.
        /// </summary>
        const int SleepBetweenAccountAdditions = 500; // 500 ms = 1/2 second

        /// <summary>
        /// Walks every row once and calls the control for each pending action. New rows are added,
        /// marked rows are removed, and reset rows are removed and then re-added with their edited
        /// values. If any call fails, the failed rows stay visible with their marks and the form
        /// stays open. If all succeed, the form closes.
        /// </summary>
        private void commitButton_Click(object sender, EventArgs e)
        {
            bool errorFound = false;
            bool anyAccountAdded = false;
            List<int> toBeRemoved = new List<int>();

            StringBuilder errorMessage = new StringBuilder(256);
            Cursor = Cursors.WaitCursor;
            for (int r = 0; r < accountList.Rows.Count; r++)
            {
                if (AccountToAdd(r))
                {
                    if (anyAccountAdded) // apparently both of these commands will not fit within a single second
                        Thread.Sleep(SleepBetweenAccountAdditions);
                    if (AddAccountFunction(GetName(r), GetPassword(r), GetLevel(r), GetDuration(r), GetIsPasswordFixed(r) ? 0 : 1, errorMessage))
                    {
                        // Successfully added rows become ordinary existing rows right away, so a
                        // later Commit after a failure elsewhere does not add them again.
                        anyAccountAdded = true;
                        SetImage(r, existingAccountImage);
                        accountList.Rows[r].Tag = existingAccount;
                    }
                    else
                    {
                        MessageBox.Show("The control rejected the request to add account \"" + GetName(r) + "\":    \r\n\r\n" + errorMessage.ToString());
                        errorFound = true;
                    }
                }
                else if (AccountToDelete(r))
                {
                    if (!RemoveAccountFunction(GetName(r), errorMessage))
                    {
                        MessageBox.Show("The control rejected the request to remove account \"" + GetName(r) + "\":    \r\n\r\n" + errorMessage.ToString());
                        errorFound = true;
                    }
                    else
                    {
                        // Removed rows are only collected here. Deleting them inside the loop
                        // would shift the indexes that r is still walking.
                        toBeRemoved.Add(r);
                    }
                }
                else if (AccountToModify(r))
                {
                    if (anyAccountAdded) // apparently both of these commands will not fit within a single second
                        Thread.Sleep(SleepBetweenAccountAdditions);
                    if (!RemoveAccountFunction(GetName(r), errorMessage))
                    {
                        MessageBox.Show("The control rejected the request to remove account \"" + GetName(r) + "\" ...thus unable to update:    \r\n\r\n" + errorMessage.ToString());
                        errorFound = true;
                    }
                    else
                    {
                        // This wait always separates the remove from the re-add of the same
                        // account, even when nothing was added earlier.
                        Thread.Sleep(SleepBetweenAccountAdditions);
                        if (AddAccountFunction(GetName(r), GetPassword(r), GetLevel(r), GetDuration(r), GetIsPasswordFixed(r) ? 0 : 1, errorMessage))
                        {
                            anyAccountAdded = true;
                        }
                        else
                        {
                            MessageBox.Show("The control rejected the request to re-add account \"" + GetName(r) + "\":    \r\n\r\n" + errorMessage.ToString());
                            errorFound = true;
                        }
                    }
                }
            } // for
            Cursor = Cursors.Default;
            if (errorFound)
            {
                // Runs backwards so that each RemoveAt leaves the lower indexes still in the list
                // valid. Rows are only taken out of the grid when the form stays open because of
                // an error.
                for (int x = toBeRemoved.Count - 1; x >= 0; x--)
                {
                    accountList.Rows.RemoveAt(toBeRemoved[x]);
                }
            }
            else
            {
                Close();
            }
        } // commitButton_Click

        /// <summary>
        /// Acts on every selected row. The Administrator gets a warning. In Re-Add mode, rows
        /// marked for deletion become existing again. Existing rows are marked for deletion and the
        /// button becomes Re-Add. New rows are removed from the grid at once.
        /// </summary>
        private void removeButton_Click(object sender, EventArgs e)
        {
            // The mode is read once before the loop, so changes to the caption inside the loop do
            // not switch the branch taken for later rows.
            bool DeleteButtonIsReadd = (deleteButton.Text == reAddButtonText);
            List<int> toBeRemoved = new List<int>();

            for (int r = 0; r < accountList.Rows.Count; r++)
            {
                if (accountList.Rows[r].Selected)
                {
                    if (IsAdministratorAccount(r)) // from control's static tour: Can't delete Administrator
                    {
                        SetWarning(r, "The Administrator account may not be deleted");
                    }
                    else if (DeleteButtonIsReadd)
                    {
                        // The selected rows transition from "To Be Deleted" back to existing accounts
                        if (AccountToDelete(r))
                        {
                            SetImage(r, existingAccountImage);
                        }
                        deleteButton.Text = deleteButtonText;
                    }
                    else if (accountList.Rows[r].Tag == existingAccount)
                    {
                        SetImage(r, removeAccountImage);
                        deleteButton.Text = reAddButtonText;
                    }
                    else // is NEW account
                    {
                        toBeRemoved.Add(r);
                    }
                } // row is selected
            } // for each row
            // Reversed so rows are removed from the highest index down and the remaining indexes
            // stay correct.
            toBeRemoved.Reverse();
            foreach (int row in toBeRemoved)
            {
                accountList.Rows.RemoveAt(row);
            } // delete rows

            UpdateCommitEnablement();
        } // removeButton_Click

        /// <summary>
        /// Recomputes the Reset and Delete buttons from the selection, ignoring Administrator rows.
        /// Suppose two rows are selected, both already marked for deletion: anyDeleted is true and
        /// anyDelete false, so the button reads Re-Add. Add a new row to the selection and
        /// anyDelete turns true, so the button reads Delete.
        /// </summary>
        private void accountList_SelectionChanged(object sender, EventArgs e)
        {
            bool anyDelete = false;
            bool anyDeleted = false;
            bool anyExist = false;
            for (int r = 0; r < accountList.Rows.Count; r++)
            {
                if ((accountList.Rows[r].Selected) && !IsAdministratorAccount(r))
                {
                    if (AccountToDelete(r))
                    {
                        anyDeleted = true;
                    }
                    else
                    {
                        anyDelete = true;
                        if (EstablishedAccount(r))
                        {
                            anyExist = true;
                        }
                    }
                } // check dirty standing of this selected account
            } // for each row

            // Reset is offered only when an established, non-Administrator row is selected.
            resetButton.Enabled = anyExist;

            // Any Delete -> Delete             (all "Old" rows will have become "To Be Deleted")
            // All Deleted -> Re-Add            (old rows NOT removed - may be re-added, and there are no NEW rows)
            // else Delete                      (include NEW rows selected)

            deleteButton.Enabled = anyDelete || anyDeleted;
            if (!anyDelete && anyDeleted)
            {
                deleteButton.Text = reAddButtonText;
            }
            else
            {
                deleteButton.Text = deleteButtonText;
            }
        } // accountList_SelectionChanged

        /// <summary>
        /// Scans rows in order and lets the first row that is not an established account decide. If
        /// its Errors text is empty, Commit is enabled; if it has any text, Commit is disabled.
        /// With no such rows, Commit stays disabled.
        /// </summary>
        private bool UpdateCommitEnablement()
        {
            bool haveNew = false;
            for (int r = 0; !haveNew && (r < accountList.RowCount); r++)
            {
                if (!EstablishedAccount(r))
                {
                    if (GetErrors(r) != noErrors)
                    {
                        haveNew = false;
                        break;
                    }
                    else
                    {
                        haveNew = true;
                    }
                }
            } // for each row
            commitButton.Enabled = haveNew;
            return haveNew;
        } // UpdateCommitEnablement

        const int MinimumNameLength = 4;
        const int MaximumNameLength = 30;
        const int MinimumPasswordLength = 6;
        const int MaximumPasswordLength = 30;
        const int MinimumLetterPasswordCharacters = 2;
        const int MinimumNonLetterPasswordCharacters = 2;
        /// <summary>
        /// Public so the code that builds the account strings can share them. All three are
        /// rejected in names and passwords, which keeps a value from breaking the field and account
        /// splitting.
        /// </summary>
        public static char ColumnSeparator = ':';
        public static char AccountSeparator = ';';
        public static char BackSlash = '\\';
        static char[] InvalidAccountCharacters = { ColumnSeparator, AccountSeparator, BackSlash };

        /// <summary>
        /// Exact, case-sensitive comparison against every other row, including rows marked for
        /// deletion.
        /// </summary>
        bool NameAlreadyExists(string name, int excludeRow)
        {
            for (int r = 0; r < accountList.RowCount; r++)
            {
                if ((r != excludeRow) && (name == GetName(r)))
                {
                    return true;
                }
            }
            return false;
        } // NameAlreadyExists

        /// <summary>
        /// New accounts may use levels 0 through 14, because 15 is kept for the Administrator.
        /// </summary>
        const int MinimumNewAccountLevel = 0;
        const int AdministratorLevel = 15;
        const int MaximumNewAccountLevel = (AdministratorLevel - 1);

        /// <summary>
        /// Returns true and sets errorMessage to the first rule that fails, checking in order:
        /// invalid character, minimum length, non-letters, letters, maximum length. For example
        /// "abcdef" has 6 letters, and 6+2 &gt; 6 gives the non-letter error. "12345x" has 1 letter
        /// and fails the letter count. "ab1234" passes every rule.
        /// </summary>
        public static bool GetPasswordErrors(string password, ref string errorMessage)
        {
            errorMessage = string.Empty;
            int foundIndex;
            int letterCount = 0;
            // char.IsLetter counts letters from any script, not only ASCII letters.
            for (int x = 0; x < password.Length; x++)
            {
                if (char.IsLetter(password[x]))
                {
                    letterCount++;
                }
            }
            if ((foundIndex = password.IndexOfAny(InvalidAccountCharacters)) >= 0)
            {
                errorMessage = "Password contains an invalid character: \"" + password[foundIndex].ToString() + "\"";
            }
            else if (password.Length < MinimumPasswordLength)
            {
                errorMessage = "Account password must be at least " + MinimumPasswordLength.ToString() + " characters in length";
            }
            else if ((letterCount + MinimumLetterPasswordCharacters) > password.Length)
            {
                errorMessage = "Account password must contain at least " + MinimumNonLetterPasswordCharacters.ToString() + " non-letter characters";
            }
            else if (letterCount < MinimumLetterPasswordCharacters)
            {
                errorMessage = "Account password must contain at least " + MinimumLetterPasswordCharacters.ToString() + " letters";
            }
            else if (password.Length > MaximumPasswordLength)
            {
                errorMessage = "Account password may be at most " + MaximumPasswordLength.ToString() + " characters in length";
            }

            return (errorMessage.Length > 0);
        }

        /// <summary>
        /// Writes one error per row: the first failing check among name characters, name length,
        /// duplicate name, password rules, level range and duration. The empty text is written only
        /// when all of them pass.
        /// </summary>
        void UpdateRowErrorStatus(int row)
        {
            int foundIndex;

            string name = GetName(row);
            if ((foundIndex = name.IndexOfAny(InvalidAccountCharacters)) >= 0)
            {
                SetError(row, "Account name contains an invalid character: \"" + name[foundIndex].ToString() + "\"");
            }
            else if (name.Length < MinimumNameLength)
            {
                SetError(row, "Account name must be at least " + MinimumNameLength.ToString() + " characters in length");
            }
            else if (name.Length > MaximumNameLength)
            {
                SetError(row, "Account name may be at most " + MaximumNameLength.ToString() + " characters in length");
            }
            else if (NameAlreadyExists(name, row))
            {
                SetError(row, "Account name already in use");
            }
            else
            {
                string errorMessage = "";
                if (GetPasswordErrors(GetPassword(row), ref errorMessage))
                {
                    SetError(row, errorMessage);
                }
                else
                {
                    int level = GetLevel(row);
                    if ((level < MinimumNewAccountLevel) || (level > MaximumNewAccountLevel))
                    {
                        // Level 15 gets its own message; every other out-of-range level gets the
                        // general range message.
                        if (level == AdministratorLevel)
                        {
                            SetError(row, "Administer level accounts (" + AdministratorLevel.ToString() + ") may not be added");
                        }
                        else
                        {
                            SetError(row, "Account level must be an integer between " + MinimumNewAccountLevel.ToString() + " and " + MaximumNewAccountLevel.ToString());
                        }
                    }
                    else if (GetDuration(row) < 0)
                    {
                        SetError(row, "Password Duration must be a non-negative integer or the string \"" + noExpirationText + "\"");
                    }
                    else
                    {
                        SetError(row, noErrors);
                    }
                }
            }
        }

        /// <summary>
        /// Validation must come first, because the commit check reads the Errors text it writes.
        /// </summary>
        void UpdateRow(int row)
        {
            UpdateRowErrorStatus(row);
            UpdateCommitEnablement();
        }

        /// <summary>
        /// Runs on every cell edit but acts only for rows being added or reset. Updates are
        /// suspended while it normalizes the edited cell, because the value writes below raise this
        /// event again. The row is then validated and the Commit state refreshed.
        /// </summary>
        private void accountList_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_suspendUpdates)
            {
                return;
            }
            if (!AccountToAdd(e.RowIndex) && !AccountToModify(e.RowIndex))
            {
                return;
            }
            _suspendUpdates = true;

            if (e.ColumnIndex == (int)ColumnIndex.FixedPassword)
            {
                // Toggling Fixed Password on a row with an empty password puts the default
                // password back.
                if (GetPassword(e.RowIndex).Length < 1)
                {
                    accountList[(int)ColumnIndex.Password, e.RowIndex].Value = defaultPassword;
                }
            }
            else if (e.ColumnIndex == (int)ColumnIndex.Duration)
            {
                // A duration that reads as 0, including "0", is rewritten to the no-expiration
                // text so display and storage agree.
                if (GetDuration(e.RowIndex) == 0)
                {
                    accountList[(int)ColumnIndex.Duration, e.RowIndex].Value = noExpirationText;
                }
            }
            else if (e.ColumnIndex == (int)ColumnIndex.Level)
            {
                int level = 0;
                try
                {
                    // The user's edit arrives as a string. It is stored back as an int so GetLevel
                    // can unbox it, and anything that does not parse becomes 0. For example "7" is
                    // stored as 7 and "x" as 0.
                    level = Convert.ToInt32((string)accountList[(int)ColumnIndex.Level, e.RowIndex].Value);
                }
                catch { } //catch and ignore
                accountList[(int)ColumnIndex.Level, e.RowIndex].Value = level;
            }

            _suspendUpdates = false;
            UpdateRow(e.RowIndex);
        } // cell_ValueChanged

        bool _suspendUpdates;

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Marks selected existing rows for reset. The image is changed first so that the password
        /// write below, which raises CellValueChanged while updates are live, finds an edit row and
        /// validates it.
        /// </summary>
        private void resetAccount_Click(object sender, EventArgs e)
        {
            for (int r = 0; r < accountList.Rows.Count; r++)
            {
                if (accountList.Rows[r].Selected)
                {
                    if (IsAdministratorAccount(r)) // from control's static tour: Can't reset value of Administrator's password
                    {
                        SetWarning(r, "The Administrator account may not be reset");
                    }
                    else if (accountList.Rows[r].Tag == existingAccount)
                    {
                        SetImage(r, editAccountImage);
                        accountList.Rows[r].ReadOnly = false;
                        // The name stays locked because Commit removes and re-adds the account
                        // under the same name.
                        accountList[(int)ColumnIndex.Name, r].ReadOnly = true;
                        accountList[(int)ColumnIndex.Password, r].Value = defaultPassword;
                    }
                }
            }
            UpdateCommitEnablement();
        }

        /// <summary>
        /// Clears the static Instance and reports to the host through the finished callback on
        /// every close, whether from Commit, Cancel or the window frame.
        /// </summary>
        void AdministerAccounts_FormClosing(object sender, FormClosingEventArgs e)
        {
            AdministerAccounts.Instance = null;
            FinishedFunction(60, 0);
        }


        void AdministerAccounts_HelpButtonClicked(object sender, CancelEventArgs e)
        {
            Utility.ShowHelp(this, "Administer Accounts");
        }

        /// <summary>
        /// Holds components created by the designer, if any; Dispose releases them.
        /// </summary>
        private IContainer components = null;
        private DataGridView accountList;
        private Button addAccountButton;
        private Button commitButton;
        private Button cancelButton;
        private Button deleteButton;
        private Button resetButton;
        private DataGridViewImageColumn AccountType;
        private DataGridViewTextBoxColumn AccountName;
        private DataGridViewTextBoxColumn Password;
        private DataGridViewTextBoxColumn Level;
        private DataGridViewTextBoxColumn PasswordDuration;
        private DataGridViewCheckBoxColumn FixedPassword;
        private DataGridViewImageColumn ErrorIcon;
        private DataGridViewTextBoxColumn Errors;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the grid with eight columns in the order ColumnIndex expects, with full-row
        /// selection and no user-added or user-deleted rows. It also places the buttons and wires
        /// the grid, button and form events to the handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle accountNameStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle levelStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle durationStyle = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AdministerAccounts));
            this.accountList = new DataGridView();
            this.AccountType = new DataGridViewImageColumn();
            this.AccountName = new DataGridViewTextBoxColumn();
            this.Password = new DataGridViewTextBoxColumn();
            this.Level = new DataGridViewTextBoxColumn();
            this.PasswordDuration = new DataGridViewTextBoxColumn();
            this.FixedPassword = new DataGridViewCheckBoxColumn();
            this.ErrorIcon = new DataGridViewImageColumn();
            this.Errors = new DataGridViewTextBoxColumn();
            this.addAccountButton = new Button();
            this.commitButton = new Button();
            this.cancelButton = new Button();
            this.deleteButton = new Button();
            this.resetButton = new Button();
            ((ISupportInitialize)(this.accountList)).BeginInit();
            this.SuspendLayout();
            // 
            // accountList
            // 
            this.accountList.AllowUserToAddRows = false;
            this.accountList.AllowUserToDeleteRows = false;
            this.accountList.AllowUserToResizeRows = false;
            this.accountList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.accountList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.accountList.Columns.AddRange(new DataGridViewColumn[] {
                this.AccountType,
                this.AccountName,
                this.Password,
                this.Level,
                this.PasswordDuration,
                this.FixedPassword,
                this.ErrorIcon,
                this.Errors});
            this.accountList.Location = new Point(12, 12);
            this.accountList.Name = "accountList";
            this.accountList.RowHeadersVisible = false;
            this.accountList.RowTemplate.Resizable = DataGridViewTriState.False;
            this.accountList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.accountList.Size = new Size(812, 249);
            this.accountList.TabIndex = 0;
            this.accountList.CellValueChanged += new DataGridViewCellEventHandler(this.accountList_CellValueChanged);
            this.accountList.SelectionChanged += new EventHandler(this.accountList_SelectionChanged);
            // 
            // AccountType
            // 
            this.AccountType.Description = "Indication of whether the account is Administrator, Existing, New or About to be deleted";
            this.AccountType.HeaderText = "";
            this.AccountType.Name = "AccountType";
            this.AccountType.ReadOnly = true;
            this.AccountType.SortMode = DataGridViewColumnSortMode.Automatic;
            this.AccountType.ToolTipText = "Indication of whether the account is Administrator, Existing, New or About to be deleted";
            this.AccountType.Width = 30;
            // 
            // AccountName
            // 
            accountNameStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            this.AccountName.DefaultCellStyle = accountNameStyle;
            this.AccountName.HeaderText = "Account Name";
            this.AccountName.Name = "AccountName";
            this.AccountName.ToolTipText = "Name of user or role.  Required for login.";
            this.AccountName.Width = 170;
            // 
            // Password
            // 
            this.Password.HeaderText = "Password";
            this.Password.Name = "Password";
            this.Password.ToolTipText = "Password required for account login.  Changeable passwords are automatically assigned the value \"default@1\" which the account owner will change.  Fixed passwords must be assigned by the administrator.";
            this.Password.Width = 170;
            // 
            // Level
            // 
            this.Level.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            levelStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            levelStyle.Format = "N0";
            levelStyle.NullValue = null;
            this.Level.DefaultCellStyle = levelStyle;
            this.Level.HeaderText = "Level";
            this.Level.Name = "Level";
            this.Level.ToolTipText = "The permission level for this account (1-15).  The larger the number, the greater the privilege";
            this.Level.Width = 40;
            // 
            // PasswordDuration
            // 
            durationStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.PasswordDuration.DefaultCellStyle = durationStyle;
            this.PasswordDuration.HeaderText = "Password Duration (days)";
            this.PasswordDuration.Name = "PasswordDuration";
            this.PasswordDuration.Resizable = DataGridViewTriState.True;
            this.PasswordDuration.ToolTipText = "Number of days the user may continue to use the same password.  If this value is set to zero, the password will not expire.";
            this.PasswordDuration.Width = 80;
            // 
            // FixedPassword
            // 
            this.FixedPassword.HeaderText = "Fixed Password";
            this.FixedPassword.Name = "FixedPassword";
            this.FixedPassword.SortMode = DataGridViewColumnSortMode.Automatic;
            this.FixedPassword.ToolTipText = "May the password be changed?  Uncheck this box if this account is controlled by an individual user.";
            this.FixedPassword.Width = 60;
            // 
            // ErrorIcon
            // 
            this.ErrorIcon.HeaderText = "";
            this.ErrorIcon.Name = "ErrorIcon";
            this.ErrorIcon.ReadOnly = true;
            this.ErrorIcon.SortMode = DataGridViewColumnSortMode.Automatic;
            this.ErrorIcon.ToolTipText = "Indicates OK, Error or Warning";
            this.ErrorIcon.Width = 18;
            // 
            // Errors
            // 
            this.Errors.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Errors.HeaderText = "Errors";
            this.Errors.Name = "Errors";
            this.Errors.ToolTipText = "Error or Warning, if any for the current state of this account";
            // 
            // addAccountButton
            // 
            this.addAccountButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.addAccountButton.Location = new Point(12, 271);
            this.addAccountButton.Name = "addAccountButton";
            this.addAccountButton.Size = new Size(80, 23);
            this.addAccountButton.TabIndex = 1;
            this.addAccountButton.Text = "Add Account";
            this.addAccountButton.UseVisualStyleBackColor = true;
            this.addAccountButton.Click += new EventHandler(this.addAccountButton_Click);
            // 
            // commitButton
            // 
            this.commitButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.commitButton.DialogResult = DialogResult.OK;
            this.commitButton.Location = new Point(658, 271);
            this.commitButton.Name = "commitButton";
            this.commitButton.Size = new Size(80, 23);
            this.commitButton.TabIndex = 3;
            this.commitButton.Text = "Commit";
            this.commitButton.UseVisualStyleBackColor = true;
            this.commitButton.Click += new EventHandler(this.commitButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(744, 271);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(80, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // deleteButton
            // 
            this.deleteButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.deleteButton.Location = new Point(184, 271);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new Size(80, 23);
            this.deleteButton.TabIndex = 2;
            this.deleteButton.Text = "Delete";
            this.deleteButton.UseVisualStyleBackColor = true;
            this.deleteButton.Click += new EventHandler(this.removeButton_Click);
            // 
            // resetButton
            // 
            this.resetButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.resetButton.Location = new Point(98, 271);
            this.resetButton.Name = "resetButton";
            this.resetButton.Size = new Size(80, 23);
            this.resetButton.TabIndex = 5;
            this.resetButton.Text = "Reset";
            this.resetButton.UseVisualStyleBackColor = true;
            this.resetButton.Click += new EventHandler(this.resetAccount_Click);
            // 
            // AdministerAccounts
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(836, 306);
            this.Controls.Add(this.resetButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.commitButton);
            this.Controls.Add(this.deleteButton);
            this.Controls.Add(this.addAccountButton);
            this.Controls.Add(this.accountList);
            this.HelpButton = true;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(370, 180);
            this.Name = "AdministerAccounts";
            this.Text = "Administer Accounts";
            this.Load += new EventHandler(this.AdministerAccounts_Load);
            this.HelpButtonClicked += new CancelEventHandler(this.AdministerAccounts_HelpButtonClicked);
            this.FormClosing += new FormClosingEventHandler(this.AdministerAccounts_FormClosing);
            ((ISupportInitialize)(this.accountList)).EndInit();
            this.ResumeLayout(false);
        }

    } // class AdministerAccounts
} // namespace SecureShell
