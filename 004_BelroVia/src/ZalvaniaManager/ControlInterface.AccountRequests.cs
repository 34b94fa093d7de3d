/*
 * Sends account, password-policy, lockout and system-folder requests to a connected control, and
 * parses their colon-separated replies and the connection response. Each request method checks the
 * per-request support map, then calls PerformDirectRequest with a parse callback. Each callback
 * checks that the reply belongs to its request, records support through RegisterSupport, parses
 * the values into fields, and reports problems to the main window or the application log. A batch
 * of account changes is chained: PerformAccountUpdates stores pending settings and lists,
 * PerformNextAccountUpdates sends one request, and that request's parser clears the finished step
 * and calls PerformNextAccountUpdates again until nothing is left.
 */
using ZalvaniaManager.Models;
using BelroVia.Views;
using Avalonia.Platform.Storage;
using SecureShell;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalvaniaManager
{
  public partial class ControlInterface : IDisposable
  {
    //============================ Command Response Parse Functions =======================

    //=============================================================================
    //
    private void ParseConnectionResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      // A reply for any other request is logged as a collision and dropped before any state on
      // this control is touched.
      if (request != AMService.TRequest.REQ_GetConnectionResponse) {
        LogRequestCollision( AMService.TRequest.REQ_GetConnectionResponse, request );
        return;
      }

      string fullError = "";
      try {
        // Success marks the request as supported and CMD_NOT_SUPPORTED marks it unsupported; any
        // other result leaves the support map as it was.
        RegisterSupport( request, result );

        // If a success arrives with an empty list, neither branch sets fullError, so nothing is
        // parsed and the control stays connected.
        if (result == AMService.RequestResult.REQ_SUCCESS && returnValues.Count > 0) {
          _connectionResponse = returnValues.First();
          string infoString = $"{request} returned: \"{_connectionResponse}\"{Environment.NewLine}";
          if (MainWindow.VerboseMessages) {
            MainWindow.AddTabWindowMessage( infoString, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both );
          }
          else {
            Utility.AddToApplicationLog( infoString );
          }

          string[] fields = _connectionResponse.Split( ':' );
          // A reply with no colon has a single field and falls to the unexpected-string error
          // below, which disconnects the control.
          if (fields.Length > 1) {
            _controlName = fields[1];
            // The info window is only given a non-empty name, but the tab rename through
            // MainWindow.DoInvoke runs even when the name is empty.
            if (!string.IsNullOrEmpty( ControlName )) {
              _controlInfoWindow.ControlName = ControlName;
            }
            MainWindow.DoInvoke( new Action( () => MainWindow.UpdateControlTabName( ControlName ) ) );

            if (fields.Length > 2) {
              string logicalAddress = fields[2];
              if (logicalAddress != IPAddress && logicalAddress != "0.0.0.0") {
                MainWindow.AddTabWindowMessage( $"Warning: IP address reported in connection response (\"{logicalAddress}\") does not match the IP address used to connect (\"{IPAddress}\").{Environment.NewLine}",
                                                MainWindow.DisplayMessageType.Append,
                                                MainWindow.TargetWindow.ApplicationsTabOnly,
                                                MainWindow.TextColorType.Attention );
              }
            }
            if (fields.Length > 3) {
              _protocol = fields[3];
              // The checks are case-insensitive substring tests. Linux, SSH and Cyber are tested
              // first, so a protocol string that also contains "TCP" still gets SSH_SFTP.
              _isLinuxControl = _protocol.Contains( "Linux", StringComparison.OrdinalIgnoreCase );

              // See if there's other info worth grabbing
              if (_isLinuxControl || _protocol.Contains( "SSH", StringComparison.OrdinalIgnoreCase ) || _protocol.Contains( "Cyber", StringComparison.OrdinalIgnoreCase )) {
                _connectType = CS_CONNECT_TYPE.SSH_SFTP;
              }
              else if (_protocol.Contains( "TCP", StringComparison.OrdinalIgnoreCase ) || _protocol.Contains( "Hybrid", StringComparison.OrdinalIgnoreCase )) {
                _connectType = CS_CONNECT_TYPE.TCP_FTP;
              }
              else {
                // A protocol matching neither set stays UNDECIDED, which FileCollectionType
                // reports as "SFTP".
                _connectType = CS_CONNECT_TYPE.UNDECIDED;
              }

              if (fields.Length > 4) {
                string cpuName = "";
                if (fields.Length > 5) {
                  // A "Redundant" field is split on spaces, and words 2 and 3 become the group
                  // position and name only when at least four words exist. Example: "Redundant
                  // group A Main" gives position "A" and name "Main".
                  if (fields[5].StartsWith( "Redundant", StringComparison.OrdinalIgnoreCase )) {
                    // Linux device in a redundancy group
                    string[] subfields = fields[5].Split( ' ' );
                    if (subfields.Length > 3) {
                      _groupPosition = subfields[2];
                      _groupName = subfields[3];
                    }
                    // The CPU name follows the group field when present. Otherwise it stays empty.
                    if (fields.Length > 6) {
                      cpuName = fields[6];
                    }
                  }
                  else {
                    cpuName = fields[5];
                  }
                }
                if (!string.IsNullOrEmpty( cpuName )) {
                  // The tests run in order, so a name containing both "Syscon0" and "Syscon1"
                  // becomes Backup. A name matching none leaves _cpuType at its earlier value.
                  if (cpuName.Contains( "Syscon0" )) {
                    _cpuType = CPU.Type.Backup;
                  }
                  else if (cpuName.Contains( "Gateway" )) {
                    _cpuType = CPU.Type.Gateway;
                  }
                  else if (cpuName.Contains( "Syscon1" )) {
                    _cpuType = CPU.Type.SystemController;
                  }
                }
              }
              // The status text is set only when a protocol field exists. With two or three fields
              // the connection is still accepted, but _statusString keeps its earlier value.
              _statusString = $"Successfully connected to \"{_controlName}\" (address = {_ipAddress}, group = \"{_groupName}\")";
            }
          }
          else {
            fullError = "Get connection response returned an unexpected string: \"" + _connectionResponse + "\"" + Environment.NewLine;
          }
        }
        else {
          // Only a failed request sets _necessaryStartupResponseFailed; a parse exception or a
          // short string does not.
          fullError = $"Get connection response request failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}";
          _necessaryStartupResponseFailed = true;
        }
      }
      catch (Exception e) {
        fullError = "Error parsing get connection response: " + e.Message + Environment.NewLine;
      }
      // Every error path ends here. The message goes to both tabs in the error color, and the
      // control is disconnected.
      if (!string.IsNullOrEmpty( fullError )) {
        MainWindow.AddTabWindowMessage( fullError, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error );

        // We can't do anything with this control interface if we can't connect to it
        MainWindow.DoDisconnect( this, true, false );
      }

    }  // End ParseConnectionResponse

    public string FileCollectionType
    {
      get
      {
        // Only TCP_FTP yields "FTP"; SSH_SFTP and UNDECIDED both yield "SFTP".
        return (_connectType == CS_CONNECT_TYPE.TCP_FTP ? "FTP" : "SFTP");
      }
    }  // End of FileCollectionType

    //=============================================================================
    //
    public void CheckAccountLevel()
    {
      AMService.TRequest request = AMService.TRequest.REQ_GetAccountLevel;
      // UnsupportedFunction is true only after a reply has marked the request unsupported. A
      // request with no recorded answer is still sent, so its support can be learned.
      if (!UnsupportedFunction( request )) {
        // _requestContext is set to an account name by the unlock, add and remove requests. It is
        // emptied here so no stale name stays attached while ParseSimpleResponse handles the level
        // reply.
        _requestContext = "";
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request ), ParseSimpleResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }

    }  // End of CheckAccountLevel

    //=============================================================================
    //
    public void GetAccountInfo()
    {
      AMService.TRequest request = AMService.TRequest.REQ_GetAccountInfo;
      if (!UnsupportedFunction( request )) {
        // The reply is parsed by ParseAccountInfoResponse, which also starts any action that was
        // waiting for a successful login.
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request ), ParseAccountInfoResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }
    }  // End of GetAccountInfo

    //=============================================================================
    //
    private void ParseAccountInfoResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      if (request != AMService.TRequest.REQ_GetAccountInfo) {
        LogRequestCollision( AMService.TRequest.REQ_GetAccountInfo, request );
        return;
      }

      string fullError = "";
      try {
        RegisterSupport( request, result );
        if (result == AMService.RequestResult.REQ_SUCCESS && returnValues.Count > 0) {
          // The reply needs at least five colon-separated fields: 1 is the numeric level, 2 the
          // expiration days, 3 the days remaining, and 4 the password flag. With fewer fields the
          // reply is ignored without an error.
          _accountInfoString = returnValues.First(); // _accountInfoString is displayed in the Application Manager GUI
          if (!string.IsNullOrEmpty( _accountInfoString )) {
            string[] fields = _accountInfoString.Split( ':' );
            if (fields != null && fields.Length > 4) {
              // A non-numeric level makes Convert.ToInt32 throw. The catch below reports it as a
              // parse error and skips the rest of this block.
              _accountLevel = Convert.ToInt32( fields[1] );
              // The DHCP query for the first adapter is sent at level 15 or above, and only while
              // its state is still Unknown, so later info replies do not repeat it once the state
              // is known.
              if (_accountLevel >= 15 && FirstAdapterIsDHCP == BOOL_VALUE.Unknown) {
                GetFirstAdapterIsDHCP();
              }
              string accountExpirationDays = fields[2];
              string daysRemaining = fields[3];
              string usesExpirationPassword = fields[4].Trim( ';' ); // 0 = fixed password, 1 = changable password
              // Example: "0" or "99999" shows "No Expiration"; expiration "90" with "12" remaining
              // shows "12 days (of 90)".
              if (accountExpirationDays == "0" || accountExpirationDays == "99999") {
                _accountExpirationString = "No Expiration";
              }
              else {
                _accountExpirationString = daysRemaining + " days (of " + accountExpirationDays + ")";
              }
              _isFixedPasswordAccount = usesExpirationPassword == "0";
              MainWindow.ControlInterfaceUpdated( this );  // this is needed to update the _accountInfoString at the top of the main window

              // The pending after-login actions form an else-if chain, so only the first one set
              // runs and is cleared per reply. For send and explore the flag is cleared even when
              // _parentWindow is null, and then nothing runs.
              if (SendFilesAfterLoginRequested) {
                SendFilesAfterLoginRequested = false;
                if (_parentWindow != null) {
                  MainWindow.QueryAndSendFiles( this );
                }
              }
              else if (ExploreFilesAfterLoginRequested) {
                ExploreFilesAfterLoginRequested = false;
                if (_parentWindow != null) {
                  ExploreApplicationFolderCommand( _parentWindow );
                }
              }
              else if (AdministerAccountsAfterLoginRequested) {
                AdministerAccountsAfterLoginRequested = false;
                GetAccountsConfiguration( DIALOG_MODE.Default );
              }
              else if (CertificateOperationAfterLoginRequested) {
                CertificateOperationAfterLoginRequested = false;
                // The certificate dialog receives the level just parsed from this reply.
                CertificatesDialog.PerformPendingAdministratorCommands( _accountLevel );
              }
            }
          }
        }
        else {
          // Failures here are shown in the applications tab only and do not disconnect, unlike a
          // failed connection response.
          fullError = $"Account information request failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}";
        }
      }
      catch (Exception e) {
        fullError = "Error parsing get account information response: " + e.Message + Environment.NewLine;
      }
      if (!string.IsNullOrEmpty( fullError )) {
        MainWindow.AddTabWindowMessage( fullError, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error );
      }

    }  // End ParseAccountInfoResponse

    public void GetPasswordStrength()
    {
      AMService.TRequest request = AMService.TRequest.REQ_GetPasswordStrength;
      // The parsed limits are stored in PasswordRules, not on this control.
      if (!UnsupportedFunction( request )) {
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request ), ParsePasswordStrengthResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }

    }  // End of GetPasswordStrength

    /// <summary>
    /// Accepts either exactly `expected` values, or `expected` values followed by "0:Success" and
    /// "". Example with expected 5: 5 values pass, 7 values ending in that pair pass, and 6 fail.
    /// The trailing pair is tested first, so a list of exactly `expected` items that ends in that
    /// pair is rejected.
    /// </summary>
    private static bool ExpectedCount( List<string> returnValues, int expected )
    {
      int count = returnValues.Count;

      // Allow for "0:Success" and "" at the end of the return values
      //
      if (count >= 2) {
        if (returnValues[count - 2] == "0:Success" && returnValues[count - 1] == "") {
          return count == expected + 2;
        }
      }
      return count == expected;
    }  // End of ExpectedCount

    //=============================================================================
    //
    private void ParsePasswordStrengthResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      if (request != AMService.TRequest.REQ_GetPasswordStrength) {
        LogRequestCollision( AMService.TRequest.REQ_GetPasswordStrength, request );
        return;
      }

      string fullError = "";
      try {
        RegisterSupport( request, result );

        // The five values arrive in this order: length, digits, lower case, upper case, special.
        int minResponses = 5;
        if (result == AMService.RequestResult.REQ_SUCCESS) {
          if (ExpectedCount( returnValues, minResponses )) {
            // A conversion failure is reported inside this inner catch, which then returns, so it
            // is not reported a second time as a generic parse error.
            try {
              int minPasswordLength = Convert.ToInt32( returnValues[0] );
              int minDigits = Convert.ToInt32( returnValues[1] );
              int minLower = Convert.ToInt32( returnValues[2] );
              int minUpper = Convert.ToInt32( returnValues[3] );
              int minSpecial = Convert.ToInt32( returnValues[4] );
              PasswordRules.ResetXTPasswordRules( minPasswordLength, minDigits, minLower, minUpper, minSpecial );
            }
            catch (Exception e) {
              fullError = "Error receiving password strength settings: " + e.Message + Environment.NewLine;
              if (MainWindow.VerboseMessages) {
                MainWindow.AddTabWindowMessage( fullError, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error );
              }
              else {
                Utility.AddToApplicationLog( fullError );
              }
              return;
            }
          }
          else {
            // The count mismatch is thrown to the outer catch, which turns it into the "get
            // password rules" message that includes the values joined with colons.
            throw new Exception( $"Expected {minResponses} return values, but got {returnValues.Count} (\"{string.Join( ':', returnValues )}\")." );
          }
        }
        else {
          fullError = $"Get password rules request failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}";
        }
      }
      catch (Exception e) {
        fullError = "Error parsing get password rules response: " + e.Message + Environment.NewLine;
      }
      // fullError goes to the applications tab when VerboseMessages is on, and otherwise only to
      // the application log.
      if (MainWindow.VerboseMessages) {
        MainWindow.AddTabWindowMessage( fullError, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error );
      }
      else {
        Utility.AddToApplicationLog( fullError );
      }

    }  // End of ParsePasswordStrengthResponse

    //=============================================================================
    //
    public void GetAccountLockSettings()
    {
      AMService.TRequest request = AMService.TRequest.REQ_GetAccountLockoutSettings;
      if (!UnsupportedFunction( request )) {
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request ), ParseAccountLockSettingsResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }
    }  // End of GetAccountLockSettings

    //=============================================================================
    //
    private void ParseAccountLockSettingsResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      if (request != AMService.TRequest.REQ_GetAccountLockoutSettings) {
        LogRequestCollision( AMService.TRequest.REQ_GetAccountLockoutSettings, request );
        return;
      }

      string fullError = "";
      try {
        // The three values are the failed-attempt interval, the lock duration and the maximum
        // attempts, passed on in that order.
        int minResponses = 3;
        RegisterSupport( request, result );
        if (result == AMService.RequestResult.REQ_SUCCESS) {
          if (ExpectedCount( returnValues, minResponses )) {
            // Unlike the password-strength parser, a conversion failure here goes straight to the
            // outer catch.
            int lockFaildInterval = Convert.ToInt32( returnValues[0] );
            int lockDuration = Convert.ToInt32( returnValues[1] );
            int maxAttempts = Convert.ToInt32( returnValues[2] );
            PasswordRules.ResetAccountLockoutRules( lockFaildInterval, lockDuration, maxAttempts );
          }
          else {
            throw new Exception( $"Expected {minResponses} return values, but got {returnValues.Count} (\"{string.Join( ':', returnValues )}\")." );
          }
        }
        else {
          fullError = $"Get account lock rules request failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}";
        }
      }
      catch (Exception e) {
        fullError = "Error parsing get account lock rules response: " + e.Message + Environment.NewLine;
      }
      if (MainWindow.VerboseMessages) {
        MainWindow.AddTabWindowMessage( fullError, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error );
      }
      else {
        Utility.AddToApplicationLog( fullError );
      }

    }  // End of ParseAccountLockSettingsResponse

    //=============================================================================
    //
    public void SetPasswordStrength( int length, int digits, int lowerCase, int upperCase, int symbols )
    {
      AMService.TRequest request = AMService.TRequest.REQ_SetPasswordStrength;
      if (!UnsupportedFunction( request )) {
        // The five integers are sent in this order. The reply parser reports the pending _setMin*
        // fields rather than these arguments, so those fields must still hold the values until the
        // reply arrives.
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request, new List<int>() { length, digits, lowerCase, upperCase, symbols } ), ParseSetPasswordStrengthResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }

    }  // End of SetPasswordStrength

    public void SetAccountLockoutSettings( int lockTime, int failInterval, int failCount )
    {
      AMService.TRequest request = AMService.TRequest.REQ_SetAccountLockoutSettings;
      if (!UnsupportedFunction( request )) {
        // Parameter order is lock time, fail interval, fail count, matching the order
        // PerformNextAccountUpdates passes from the pending _set* fields.
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request, new List<int>() { lockTime, failInterval, failCount } ), ParseSetAccountLockoutResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }
    }  // End of SetAccountLockoutSettings

    //=============================================================================
    //
    private void ParseSetPasswordStrengthResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      if (request != AMService.TRequest.REQ_SetPasswordStrength) {
        LogRequestCollision( AMService.TRequest.REQ_SetPasswordStrength, request );
        return;
      }

      // This is part of the chained batch. On failure the text is added to _accountChangeErrors
      // for the summary given to AccountManager at the end.
      RegisterSupport( request, result );
      if (result == AMService.RequestResult.REQ_SUCCESS) {
        string setString = $"{request}({_setMinPasswordLength}, {_setMinDigits}, {_setMinLowerCase}, {_setMinUpperCase}, {_setMinSymbols}) completed successfully.{Environment.NewLine}";
        if (MainWindow.VerboseMessages) {
          MainWindow.AddTabWindowMessage( setString, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both );
        }
        else {
          Utility.AddToApplicationLog( setString );
        }
        AccountManager.SetPasswordStrengthComplete( _setMinPasswordLength, _setMinDigits, _setMinLowerCase, _setMinUpperCase, _setMinSymbols );
      }
      else {
        string errString = $"{request} failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}";
        _accountChangeErrors += errString;
        MainWindow.AddTabWindowMessage( $"{request} failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}",
                                        MainWindow.DisplayMessageType.Append,
                                        MainWindow.TargetWindow.ApplicationsTabOnly,
                                        MainWindow.TextColorType.Error );
      }

      // Resetting all five to -1 marks this step done. Without it PerformNextAccountUpdates would
      // send password strength again. The reset also runs after a failure, so a failed step is not
      // retried.
      _setMinSymbols = _setMinUpperCase = _setMinLowerCase = _setMinDigits = _setMinPasswordLength = -1;
      // The next pending step runs whether this one succeeded or failed.
      PerformNextAccountUpdates();
    }  // End of ParseSetPasswordStrengthResponse

    //=============================================================================
    //
    private void ParseSetAccountLockoutResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      if (request != AMService.TRequest.REQ_SetAccountLockoutSettings) {
        LogRequestCollision( AMService.TRequest.REQ_SetAccountLockoutSettings, request );
        return;
      }

      RegisterSupport( request, result );
      if (result == AMService.RequestResult.REQ_SUCCESS) {
        string setString = $"{request}({_setLockTime}, {_setFailInterval}, {_setFailCount}) completed successfully.{Environment.NewLine}";
        if (MainWindow.VerboseMessages) {
          MainWindow.AddTabWindowMessage( setString, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both );
        }
        else {
          Utility.AddToApplicationLog( setString );
        }
        AccountManager.SetAccountLockoutSettingsComplete( _setLockTime, _setFailInterval, _setFailCount );
      }
      else {
        string errString = $"{request} failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}";
        _accountChangeErrors += errString;
        MainWindow.AddTabWindowMessage( $"{request} failed: {result}{ErrorMessage( returnValues )}{Environment.NewLine}",
                                        MainWindow.DisplayMessageType.Append,
                                        MainWindow.TargetWindow.ApplicationsTabOnly,
                                        MainWindow.TextColorType.Error );
      }

      // Setting the lock time to -1 ends the lockout step in PerformNextAccountUpdates, on success
      // or failure alike.
      _setFailCount = _setFailInterval = _setLockTime = -1;
      PerformNextAccountUpdates();
    }  // End of ParseSetAccountLockoutResponse

    //=============================================================================
    //
    private void ParseUnlockAccountResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      // The account name saved by UnlockAccount is passed to AccountManager and then cleared. This
      // reply is not part of the chained batch.
      AccountManager.ShowUnlockAccountResult( _requestContext, result );
      _requestContext = "";
    }  // End of ParseUnlockAccountResponse

    //=============================================================================
    //
    public void UnlockAccount( string accountName )
    {
      AMService.TRequest request = AMService.TRequest.REQ_UnlockAccount;
      if (!UnsupportedFunction( request )) {
        // Unlock stores the bare name, while remove and add wrap it in parentheses so it can
        // follow the request name in error text.
        _requestContext = accountName; // We need the account name when we parse the response
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request, accountName ), ParseUnlockAccountResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }
    }  // End of UnlockAccount

    //=============================================================================
    //
    private void SetNoLoginAvailable()
    {
      // Pretent we have successfully logged in as SERVICE_ACCOUNT (lowest level access we're allowed after logout)
      _accountLevel = 11;
      // Along with level 11, the control gets fixed service-account credentials and NO_ACCOUNT in
      // both display strings.
      _isFixedPasswordAccount = true;
      _account = "ServiceUser";
      _password = "ServiceUser";
      _accountInfoString = NO_ACCOUNT;
      _accountExpirationString = NO_ACCOUNT;
      MainWindow.ControlInterfaceUpdated( this );  // this is needed to update the _accountInfoString at the top of the main window

      // Level queries are marked unsupported, so later CheckAccountLevel calls report the request
      // instead of sending it.
      RegisterSupport( AMService.TRequest.REQ_GetAccountLevel, false );
    }  // End of SetNoLoginAvailable

    //=============================================================================
    //
    private void RemoveAccount( string accountName )
    {
      AMService.TRequest request = AMService.TRequest.REQ_RemoveAccount;
      if (!UnsupportedFunction( request )) {
        // ParseAccountModifiedResponse uses _accountBeingUpdated to find the list entry to drop.
        // This works because the chain has only one add or remove outstanding at a time.
        _accountBeingUpdated = accountName;
        _requestContext = $"({accountName})";  // We need the account name when we parse the response

        PerformDirectRequest( request, AMProtocol.PrepareRequest( request, accountName ), ParseAccountModifiedResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }
    }  // End of RemoveAccount

    private void AddAccount( string accountName, string password, string level, string duration, bool fixedPassword )
    {
      AMService.TRequest request = AMService.TRequest.REQ_AddAccount;
      if (!UnsupportedFunction( request )) {
        string isFixedPassword = (fixedPassword ? "0" : "1");  // 0 = fixed, 1 = changable
        _accountBeingUpdated = accountName;
        _requestContext = $"({accountName})";  // We need the account name when we parse the response

        // The values go as strings in this order: name, password, level, duration, flag. The
        // duration has already been mapped by DurationString.
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request, new List<string>() { accountName, password, level, duration, isFixedPassword } ), ParseAccountModifiedResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
      }
    }  // End of AddAccount

    //=============================================================================
    //
    private static string ErrorMessage( List<string> returnValues )
    {
      // Return values from a command typically come in this format:
      //   "1:<error message>:<other error info>"
      //
      if (returnValues.Count > 1) {
        // Only lists with more than one value are read. The text is the second colon field of the
        // first value, with a leading space so it can follow the result directly. Example:
        // ["1:Disk full:x", ""] gives " (Disk full)". A second field of "success", in any case,
        // gives "".
        string[] parts = returnValues.FirstOrDefault()?.Split( ':' );
        if (parts != null && parts.Length > 1) {
          string error = $" ({parts[1]})";
          if (parts[1].Equals( "success", StringComparison.OrdinalIgnoreCase )) {
            return "";
          }
          return error;
        }
      }

      return "";

    }  // End of ErrorMessage

    //=============================================================================
    //
    public void ParseAccountModifiedResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int index1, int index2 )
    {
      // Handle this (far) out of band in case parsing and converting the return value fails
      //
      ParseSimpleResponse( request, result, returnValues, index1, index2 );

      // Add-in command failure messages.  (Don't have to be used, but they exist.  Include "\n" for overall string concatentation.)
      //
      if (result != AMService.RequestResult.REQ_SUCCESS) {
        // _requestContext already holds "(name)", so a line reads like "REQ_RemoveAccount(bob)
        // failed on Ctl: <result> (text)". Each failure is kept on its own line.
        string accountChangeError = $"{request}{_requestContext} failed on {ControlName}: {result}{ErrorMessage( returnValues )}";
        _accountChangeErrors += accountChangeError + Environment.NewLine;
      }

      // Handle request-specific actions here
      //
      if (request == AMService.TRequest.REQ_RemoveAccount) {
        // Only a success is added to _removedAccounts, but the name is always taken off
        // _accountsToRemove so the chain advances.
        if (result == AMService.RequestResult.REQ_SUCCESS) {
          _removedAccounts.Add( _accountBeingUpdated );
        }
        _accountsToRemove.Remove( _accountBeingUpdated );
      }
      else if (request == AMService.TRequest.REQ_AddAccount) {
        // Rows are matched by name. When names repeat, Find and the FirstOrDefault in
        // PerformNextAccountUpdates both take the first match, so the row removed is the one that
        // was sent.
        AccountManager.AccountRow row = _accountsToAdd.Find( row => row.AccountName == _accountBeingUpdated );
        if (row != null) {
          if (result == AMService.RequestResult.REQ_SUCCESS) {
            _addedAccounts.Add( row );
          }
          _accountsToAdd.Remove( row );
        }
      }

      // Whether the last command succeeded or failed, move on...
      //
      PerformNextAccountUpdates();

    }  // End of ParseAccountModifiedResponse

    //=============================================================================
    //
    private void ClearAccountRequests()
    {
      // PerformAccountUpdates stores the caller's own list objects, and the result lists are
      // passed by reference to AccountUpdatesComplete just before this runs. These Clear calls
      // therefore empty those same objects.
      _accountBeingUpdated = "";
      _accountsToRemove.Clear();
      _accountsToAdd.Clear();
      _removedAccounts.Clear();
      _addedAccounts.Clear();
      _accountChangeErrors = "";

    }  // End of ClearAccountRequests

    private static string DurationString( AccountManager.AccountRow row )
    {
      // "No Expiration" or "99999" is sent as "0"; any other text passes through unchanged.
      // ParseAccountInfoResponse maps the same two values back to "No Expiration" for display.
      return row.Duration switch {
        "No Expiration" or "99999" => "0",
        _ => row.Duration,
      };
    }

    //=============================================================================
    //
    private void PerformNextAccountUpdates()
    {
      // The steps run in fixed order: password strength, lockout, removals, then additions, with
      // -1 meaning a setting is not pending. Example: strength pending, lockout -1, one removal
      // and one addition give three requests and then the finish branch.
      if (_setMinPasswordLength != -1) {
        SetPasswordStrength( _setMinPasswordLength, _setMinDigits, _setMinLowerCase, _setMinUpperCase, _setMinSymbols );
      }
      else if (_setLockTime != -1) {
        SetAccountLockoutSettings( _setLockTime, _setFailInterval, _setFailCount );
      }
      else if (_accountsToRemove.Count > 0) {
        string accountName = _accountsToRemove.FirstOrDefault();
        if (!string.IsNullOrEmpty( accountName )) {
          RemoveAccount( accountName );
        }
      }
      else if (_accountsToAdd.Count > 0) {
        // The first row is always the next one sent, because ParseAccountModifiedResponse removes
        // each row after its reply.
        AccountManager.AccountRow row = _accountsToAdd.FirstOrDefault();
        if (row != null) {
          AddAccount( row.AccountName, row.Password, row.Level, DurationString( row ), row.FixedPassword );
        }
      }
      else {
        // The finish branch ends the chained request opened in PerformAccountUpdates under the
        // same REQ_AddAccount key. It then restores the cursor, hands AccountManager the results
        // and the collected errors, and resets the batch.
        FinishChainedRequest( AMService.TRequest.REQ_AddAccount );
        SetWaitCursor( false );
        AccountManager.AccountUpdatesComplete( _removedAccounts, _addedAccounts, _accountChangeErrors );
        ClearAccountRequests();
      }
    }  // End of PerformNextAccountUpdate

    //=============================================================================
    //
    public void PerformAccountUpdates( List<string> toRemove, List<AccountManager.AccountRow> toAdd, int setMinPasswordLength, int setMinDigits, int setMinLowerCase, int setMinUpperCase, int setMinSymbols, int setLockTime, int setFailInterval, int setFailCount )
    {
      // Only the length and the lock time decide whether a setting group is sent. A length of -1
      // skips the whole password-strength step even if the other four values are set. Any other
      // value, including 0, is sent.
      _setMinPasswordLength = setMinPasswordLength;
      _setMinDigits = setMinDigits;
      _setMinLowerCase = setMinLowerCase;
      _setMinUpperCase = setMinUpperCase;
      _setMinSymbols = setMinSymbols;
      _setLockTime = setLockTime;
      _setFailInterval = setFailInterval;
      _setFailCount = setFailCount;

      _accountChangeErrors = "";
      _accountsToRemove = toRemove;
      _accountsToAdd = toAdd;

      // The wait cursor and the chained request are started before the first step, because
      // PerformNextAccountUpdates undoes both in its finish branch.
      SetWaitCursor( true, "Updating accounts. Please wait..." );
      StartChainedRequest( AMService.TRequest.REQ_AddAccount );
      PerformNextAccountUpdates();
    }  // End of PerformAccountUpdates

    //=============================================================================
    //
    public void GetSystemFolder( AMService.TRequest request )
    {
      if (!UnsupportedFunction( request )) {
        PerformDirectRequest( request, AMProtocol.PrepareRequest( request ), ParseGetSystemFolderResponse );
      }
      else {
        ReportUnsupportedFunction( request, MainWindow.TextColorType.Attention );
        // An unsupported folder request still gets its default at once, so the folder field is set
        // on this path as well.
        EstablishFolderValue( request, "" ); // We can't ask for it, so set the default folder name
      }
    }  // End of GetSystemFolder

    //=============================================================================
    //
    private void EstablishFolderValue( AMService.TRequest request, string value )
    {
      // An empty value selects the built-in default for that folder. The same mapping serves both
      // the unsupported path and a failed reply.
      switch (request) {
        case AMService.TRequest.REQ_GetAppDir:
          if (!string.IsNullOrEmpty( value )) {
            _applicationProgramsFolder = value;
          }
          else {
            _applicationProgramsFolder = "/HD1/Obtanix/Applications/";
          }
          break;
        case AMService.TRequest.REQ_GetLicenseDir:
          if (!string.IsNullOrEmpty( value )) {
            _licenseFolder = value;
          }
          else {
            _licenseFolder = DEFAULT_LICENSE_FOLDER;
          }
          break;
        case AMService.TRequest.REQ_GetLogFilesDirectory:
          if (!string.IsNullOrEmpty( value )) {
            _systemLogsFolder = value;
          }
          else {
            _systemLogsFolder = "/HD1FX/Logs/";
          }
          break;
        case AMService.TRequest.REQ_GetApplicationLogFilesDir:
          if (!string.IsNullOrEmpty( value )) {
            _applicationDataFolder = value;
          }
          else {
            _applicationDataFolder = DEFAULT_APPLICATION_DATA_FOLDER;
          }
          break;
        case AMService.TRequest.REQ_GetApplicationRAMLogFilesDir:
          if (!string.IsNullOrEmpty( value )) {
            _ramlogFolder = value;
          }
          else {
            _ramlogFolder = DEFAULT_RAMLOG_FOLDER;
          }
          break;
        case AMService.TRequest.REQ_GetOSSystemDirectory:
          if (!string.IsNullOrEmpty( value )) {
            _osSystemFolder = value;
          }
          else {
            _osSystemFolder = DEFAULT_OS_SYSTEM_FOLDER;
          }
          break;
        case AMService.TRequest.REQ_GetServicePackDirectory:
          if (!string.IsNullOrEmpty( value )) {
            _servicepackFolder = value;
          }
          else {
            _servicepackFolder = "/mnt/ramdrive/public/progfiles/";
          }
          break;
        case AMService.TRequest.UserREQ_GetGuiAppDir:
          _guiApplicationsFolder = string.IsNullOrEmpty( value ) ? DEFAULT_GUI_APPLICATIONS_FOLDER : value;
          break;
        default:
          // Only the listed folder requests are handled. GetSystemFolder accepts any request, so
          // any other value throws here, from either caller.
          throw new Exception( "Unexpected folder request: " + request.ToString() );
      }

    }  // End of EstablishFolderValue

    //=============================================================================
    //
    private bool IsKeepAliveResponse( AMService.TRequest request )
    {
      // On a remote control that is not Linux, REQ_GetAppDir doubles as a keep-alive. Its success
      // is not echoed in verbose output, and its failure is reported to all windows as a
      // keep-alive failure.
      return (!IsLinuxControl && !IsLocalControlInterface && request == AMService.TRequest.REQ_GetAppDir);
    }  // End of IsKeepAliveResponse

    //=============================================================================
    //
    private void ParseGetSystemFolderResponse( AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int _1, int _2 )
    {
      RegisterSupport( request, result );

      string systemFolder = "";
      if (result == AMService.RequestResult.REQ_SUCCESS) {
        // An empty list makes FirstOrDefault return null, which becomes "<unknown>". Because that
        // text is not empty, EstablishFolderValue stores it instead of the default.
        systemFolder = returnValues.FirstOrDefault() ?? "<unknown>";
        if (MainWindow.VerboseMessages && !IsKeepAliveResponse( request )) {
          MainWindow.AddTabWindowMessage( $"{request} returned: \"{systemFolder}\"{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both );
        }
      }
      else if (IsKeepAliveResponse( request )) {
        MainWindow.AddTabWindowMessage( "KeepAlive request for \"" + ControlName + "\" failed." + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.All, MainWindow.TextColorType.Error );
      }

      // On failure systemFolder is still "", so the default folder is stored.
      EstablishFolderValue( request, systemFolder );

    }  // End of ParseGetSystemFolderResponse

    //=============================================================================
    //
    private void RegisterSupport( AMService.TRequest request, bool supported )
    {
      // REQ_None is never recorded. The first answer is stored; a later contradicting answer is
      // logged and overwrites it, so the latest report wins.
      if (request == AMService.TRequest.REQ_None) {
        return;
      }
      if (!_supportedFunctions.ContainsKey( request )) {
        _supportedFunctions.Add( request, supported );
      }
      else if (_supportedFunctions[request] != supported) {
        // This shouldn't happen, but someone (e.g. we) might inadvertently write buggy Application Manager for a Linux controller -- it's best to record it
        string supported_msg = supported ? "IS supported" : "IS NOT supported";
        string errStr = $"Inconsistent reporting of support for {request} function.  Subsequently assuming that {request} {supported_msg}!{Environment.NewLine}";
        Utility.AddToApplicationLog( errStr );
        _supportedFunctions[request] = supported; // Overwrite the value, but leave a message in the application log
      }
    }  // End of RegisterSupport

    //=============================================================================
    //
    private void RegisterSupport( AMService.TRequest request, AMService.RequestResult result )
    {
      if (request == AMService.TRequest.REQ_None) {
        return;
      }
      // Results other than success and CMD_NOT_SUPPORTED say nothing about support and leave the
      // map unchanged.
      if (result == AMService.RequestResult.REQ_SUCCESS) {
        RegisterSupport( request, true );
      }
      else if (result == AMService.RequestResult.CMD_NOT_SUPPORTED) {
        RegisterSupport( request, false );
      }

    }  // End of RegisterSupport

    //=============================================================================
    //
    private bool UnsupportedFunction( AMService.TRequest request )
    {
      // Note the difference between ControlInterface.IsSupported (support generally) and this function (support for this specific request)
      return (_supportedFunctions.ContainsKey( request ) && !_supportedFunctions[request]);
    }  // End of UnsupportedFunction

    private bool SupportedFunction( AMService.TRequest request )
    {
      // Support has three states. A request with no recorded answer is neither supported nor
      // unsupported, so this method and UnsupportedFunction both return false for it.
      return (_supportedFunctions.ContainsKey( request ) && _supportedFunctions[request]);
    }  // End of SupportedFunction

    //=============================================================================
    // ***************** Check to see if we've learned about the functions we're looking for ***********************
    //
    public bool SupportsGuiAppFolder => SupportedFunction( AMService.TRequest.UserREQ_GetGuiAppDir );
    /// <summary>
    /// Each Supports* property stays false until a reply has reported success for its request.
    /// </summary>
    public bool SupportsBeaconCommands => SupportedFunction( AMService.TRequest.REQ_ReceiveAutoDiscoverySetting );
    public bool SupportsSetInterfaceParameters => SupportedFunction( AMService.TRequest.REQ_SetInterfaceParameters );
  };
}
