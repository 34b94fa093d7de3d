namespace SecureShell {
  /// <summary>
  /// Container class for account management UI components (Windows Forms)
  /// </summary>
  public class Administer {
    
    /// <summary>
    /// Launch the account UI.
    /// </summary>
    public static void ManageAccounts(string controlString, string controlName, nint pFinishedFunction, nint pAddAccountFunction, nint pRemoveAccountFunction) {
      // Each account entry is split out on AccountSeparator. An empty controlString still produces
      // one empty entry, not an empty array.
      var frm = new AdministerAccounts(controlString.Split(AdministerAccounts.AccountSeparator),
                                            controlName, pFinishedFunction, pAddAccountFunction, pRemoveAccountFunction);
      // Show is non-modal, so this returns at once while the window stays open. Results come back
      // later through the passed function pointers.
      frm.Show();
      return;
    }

    /// <summary>
    /// Configure account information from a config file.
    /// </summary>
    /// <param name="configFilename">The configuration filename</param>
    /// <param name="password">The password to decrypt the file</param>
    /// <param name="ipAddress">The IP address of the configuring control component</param>
    /// <param name="pConnectTcpFunction">The function to make a direct SSH connection</param>
    /// <param name="pConnectSshFunction">The SSH Tunnel connection function</param>
    /// <param name="pAddAccountFunction">The function to handle adding an account</param>
    /// <param name="pRemoveAccountFunction">The function to handle removing an account</param>
    public static bool ConfigAccounts(string configFilename, string password, string ipAddress,
                                      nint pConnectTcpFunction, nint pConnectSshFunction,
                                      nint pAddAccountFunction, nint pRemoveAccountFunction) {
      // The filename, password and address go both to the constructor and to ApplyConfigFile
      // below, so both calls see the same values.
      var configAdmin = new AdministerAccounts(configFilename, password, ipAddress, 
                                               pConnectTcpFunction, pConnectSshFunction,
                                               pAddAccountFunction, pRemoveAccountFunction);
      bool ok = configAdmin.ApplyConfigFile(configFilename, password, ipAddress);
      return ok;
    }

    /// <summary>
    /// Close the account manager if it is open.
    /// </summary>
    public static void CloseAccountAdministrator() {
      // This does nothing when no account window exists, so it can be called at any time.
      if (AdministerAccounts.Instance != null) {
        AdministerAccounts.Instance.Close();
      }
    }

    /// <summary>
    /// Get the errors with a password, and return if valid.
    /// </summary>
    /// <param name="password">The password to try and set</param>
    /// <param name="pErrorMessageOut">The error messages</param>
    /// <returns>If the password is valid</returns>
    public static bool GetPasswordErrors(string password, nint pErrorMessageOut) {
      string errorMessage = "";
      // The message is written to pErrorMessageOut only when this call returns true. On false the
      // unmanaged buffer is left untouched.
      if (AdministerAccounts.GetPasswordErrors(password, ref errorMessage)) {
        Utility.CopyStringToUnmanagedAscii(pErrorMessageOut, errorMessage);
        return true;
      }
      return false;
    }

  }
}
