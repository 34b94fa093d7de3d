/*
 * Wraps one Chilkat.SFtp session so the ChilkatFileTransfer base class can upload, download, list
 * and delete files over SFTP. DoConnect copies its arguments into inherited fields, then unlocks
 * the component, connects, authenticates and initializes the SFTP subsystem. Later operations call
 * EnsureConnection before they use the session. Browsing takes two steps: GetFolderContents reads
 * a listing into _directoryListing and sets _directoryIndex to zero, then each call to a
 * DownloadNext method moves the shared index forward and handles at most one matching entry.
 * Uploads and downloads wait on the shared FileTransferMutex, try up to _Retries extra times and
 * report failures to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using Chilkat;

using DisplayMessageType = FileCollector.MainWindow.DisplayMessageType;
using TargetWindow = FileCollector.MainWindow.TargetWindow;
using TextColorType = FileCollector.MainWindow.TextColorType;
using PROGRESSBAR_OPERATION = FileCollector.MainWindow.PROGRESSBAR_OPERATION;
using static FileCollector.MainWindow;

namespace SecureShell
{
  public class Sftp : ChilkatFileTransfer
  {
    /// <summary>
    /// The live session. It is null before DoConnect and after Disconnect, so members check it or
    /// use null-conditional access.
    /// </summary>
    private Chilkat.SFtp _sftp;
    /// <summary>
    /// Gives an empty string when there is no session, so the base error-message helpers always
    /// receive text.
    /// </summary>
    protected override string LastChilkatErrorText() { return _sftp?.LastErrorText ?? string.Empty; }

    /// <summary>
    /// A NAT port of 0 means the standard SSH port. For example, _NATPort 2222 connects on 2222 and
    /// _NATPort 0 connects on 22.
    /// </summary>
    private int SftpPort => _NATPort != 0 ? _NATPort : 22;

    protected override bool IsConnected()
    {
      // This is true only when a session object exists and the library reports it connected. After
      // Disconnect, _sftp is null and this returns false.
      bool connected = _sftp != null && _sftp.IsConnected;
      return connected;
    }

    protected override bool DoConnect(CS_CONNECT_TYPE connectType, string IPAddress, string controlName, int NATPort, string Account,
      string Password, int Retries, ref string reason, bool showProgress, bool controlTimeIsUtc, object parentWindow)
    {
      // The arguments are kept in inherited fields that later calls read, such as _Retries in the
      // retry loops, _showProgress for progress display and _ControlName in messages.
      _connectType = connectType;
      _IPAddress = IPAddress;
      // A blank or whitespace control name falls back to the IP address, so messages always name a
      // target.
      _ControlName = string.IsNullOrWhiteSpace(controlName) ? _IPAddress : controlName;
      _NATPort = NATPort;
      _Account = Account;
      _Password = Password;
      _Retries = Retries;
      _showProgress = showProgress;
      _controlTimeIsUtc = controlTimeIsUtc;
      _parentWindow = parentWindow;

      bool usePkiAuth;
      REQUIRED_CASE letterCase;
      // The connect type decides both whether public-key authentication is used and whether the
      // account name must be lower-cased.
      Utility.EstablishSettings(connectType, out usePkiAuth, out letterCase);

      // optionally convert account name to lower case
      if (letterCase == REQUIRED_CASE.LOWER)
        _Account = Account = Account.ToLower();

      // A new session object is created on every connect attempt.
      _sftp = new Chilkat.SFtp();

      // The component must be unlocked before Connect. If unlocking fails, the reason comes from
      // Chilkat's last error text.
      bool success = _sftp.UnlockComponent("<chilkat-unlock-code>");
      if (!success)
      {
        reason = MessageFromLastErrorText(ChilkatFileTransfer.FileTransferErrorContexts.Connect, _ControlName);
        return false;
      }

      // This key object is passed to public-key authentication below, and its Password property is
      // also used as that call's password argument.
      SshKey key = new SshKey();
      key.Password = "<ssh-key-password>";

      // Connect to the SSH server.
      // The standard SSH port = 22
      // The hostname may be a hostname or IP address.
      int portNumber = SftpPort;
      // A connect failure returns a fixed reason instead of the library's error text.
      success = _sftp.Connect(IPAddress, portNumber);
      if (!success)
      {
        reason = "Unable to establish connection";
        return false;
      }

      // Authenticate with the SSH server.  Chilkat SFTP supports
      // both password-based authenication as well as public-key
      // authentication.
      if (usePkiAuth)
      {
        // The public-key branch authenticates as a fixed user name, not as Account.
        success = _sftp.AuthenticatePwPk("sftpuser", key.Password, key);
      }
      else
        success = _sftp.AuthenticatePw(Account, Password);
        
      // After an authentication failure the transport is disconnected before returning. _sftp
      // stays non-null, but IsConnected then reports false.
      if (!success)
      {
        reason = "Failed to authenticate credentials";
        _sftp.Disconnect();
        return false;
      }

      // After authenticating, the SFTP subsystem must be initialized:
      success = _sftp.InitializeSftp();
      // InitializeSftp must follow a successful authentication. If it fails, the session is
      // disconnected as well.
      if (!success)
      {
        reason = MessageFromLastErrorText(ChilkatFileTransfer.FileTransferErrorContexts.Connect, _ControlName);
        _sftp.Disconnect();
        return false;
      }

      // An idle timeout of 150000 ms is 150 seconds. The IdleTimeoutMs property below can change
      // it later.
      _sftp.IdleTimeoutMs = 150000;
      // Preserve last file write timestamp when uploading
      _sftp.PreserveDate = true;
      return true;
    }

    protected override void Disconnect()
    {
      // Does nothing when not connected, so _sftp keeps its object in that case.
      if (!IsConnected())
        return;

      _sftp?.Disconnect();
      // Setting the field to null makes IsConnected false and makes the IdleTimeoutMs getter
      // return 0.
      _sftp = null;
    }

    protected override int IdleTimeoutMs
    {
      // Reads 0 without a session. The setter ignores the value until a session exists.
      get => _sftp?.IdleTimeoutMs ?? 0;
      set { if (_sftp != null) _sftp.IdleTimeoutMs = value; }
    }
    protected override bool TransferFile(string remoteDirectory, string localDirectory, string localFileName, string remoteFileName)
    {
      // Waits up to 60 seconds for the shared transfer mutex. On timeout it reports and returns
      // before the try block, so the finally never releases a mutex this thread does not own.
      if (!ChilkatFileTransfer.FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false))
      {
        string mutexTimeout = "Transfer \"" + localFileName + "\" timed out waiting for file transfer mutex\r\n";

        FileCollector.MainWindow.AddTabWindowMessage(mutexTimeout, FileCollector.MainWindow.DisplayMessageType.Append,
          FileCollector.MainWindow.TargetWindow.Both, FileCollector.MainWindow.TextColorType.Error, true);
        return false;
      }

      try
      {
        // A return inside the try still goes through the finally, which releases the mutex.
        if (!this.EnsureConnection())
          return false;

        string remotePath = Utility.CombinePath(remoteDirectory, remoteFileName);
        string localPath = Utility.CombinePath(localDirectory, localFileName);
        // The remote file name is kept in a field as the label for the progress display.
        _curFileName = remoteFileName;

        // The loop makes _Retries + 1 attempts. For example, _Retries = 2 gives attempts 0, 1 and
        // 2, labelled "", " (retry #1)" and " (retry #2)".
        for (int retryCount = 0; retryCount <= _Retries; retryCount++)
        {
          string retryMessage = "";
          if (retryCount > 0)
          {
            retryMessage = string.Format(" (retry #{0})", retryCount);
          }

          // If the connection cannot be restored, the attempt is skipped but still counts toward
          // the limit.
          if (_sftp == null || !this.EnsureConnection())
            continue;

          if (_showProgress)
          {
            // The progress delegate is created once and kept in a field, so every later transfer
            // reuses the same instance.
            if (_percentDoneMethod == null)
              _percentDoneMethod = new SFtp.PercentDone(ChilkatFileTransfer.HandlePercentDone);
            _sftp.setPercentDoneCb(_percentDoneMethod);

            string message = _curFileName;
            FileCollector.MainWindow.StartFileTransferProgress($"{message}{retryMessage}", remoteDirectory, FileCollector.MainWindow.PROGRESSBAR_OPERATION.Transfer, _ControlName);
          }

          // The remote path comes first and the local path second for an upload.
          bool success = _sftp.UploadFileByName(remotePath, localPath);
          if (!success)
          {
            string reason = MessageFromLastErrorText(ChilkatFileTransfer.FileTransferErrorContexts.TransferFile, ChilkatFileTransfer.ArgumentPair(localPath, remotePath));
            string message = string.Format("Transfer of \"{0}\" failed{1}: {2}{3}", localFileName, retryMessage, reason, "\r\n");

            FileCollector.MainWindow.AddTabWindowMessage(message, FileCollector.MainWindow.DisplayMessageType.Append,
              FileCollector.MainWindow.TargetWindow.Both, FileCollector.MainWindow.TextColorType.Error, true);

            // Here the progress display is closed only after a failed attempt; a successful upload
            // returns without closing it.
            if (_showProgress)
              FileCollector.MainWindow.CloseFileTransferProgress(false, "");
          }

          if (success)
            return true;
        }
      }
      finally
      {
        // This runs on every return inside the try, so the mutex is released once per successful
        // wait.
        ChilkatFileTransfer.FileTransferMutex.ReleaseMutex();
      }
      // Reached only after every attempt failed or was skipped.
      return false;
    }

    protected override bool OpenFolder(string folderName, ref string reason)
    {
      if (this.EnsureConnection())
      {
        // The folder's existence is tested by opening a directory handle and closing it at once.
        // On success the folder becomes _remoteDirectory, which later downloads use as the remote
        // folder.
        string sftpHandle = _sftp?.OpenDir(folderName);
        if(sftpHandle != null)
        { 
          _sftp?.CloseHandle(sftpHandle);
          _remoteDirectory = folderName;
          return true;
        }
        // If EnsureConnection fails, reason is left as the caller passed it.
        reason = "Unable to open folder \"" + folderName + "\"";
      }
      return false;
    }

    protected override bool GetFolderContents(string folderName, ref string reason)
    {
      if (!this.EnsureConnection())
        return false;

      string sftpHandle = null;
      reason = "";
      try
      {
        sftpHandle = _sftp?.OpenDir(folderName);
        if (sftpHandle == null)
        {
          reason = "Unable to open folder \"" + folderName + "\" for browsing";
          // Called again after the open fails; its result is not used.
          this.EnsureConnection();
          return false;
        }

        // The listing is cleared and the index set to zero before reading. A failed read therefore
        // leaves the listing null, and the DownloadNext loops stop at once because comparing with
        // a null count is false.
        _directoryListing = null;
        _directoryIndex = 0;
        _directoryListing = _sftp?.ReadDir(sftpHandle);

        if (_directoryListing == null)
        {
          reason = "Unable to get directory listing for folder \"" +
                       folderName + "\"";
          return false;
        }

        // Only a successful listing updates the remote folder used by the download methods.
        _remoteDirectory = folderName;

        return true;
      }
      finally
      {
        // Once a handle is opened it is closed on every path. The listing already read stays in
        // memory for the DownloadNext calls.
        if (sftpHandle != null)
          _sftp?.CloseHandle(sftpHandle);
      }
    }

    protected override bool RetrieveFile(string remoteDirectory, 
      string localDirectory, string remoteFileName, string localFileName)
    {
      // Uses the same 60-second mutex wait as TransferFile. This method has no connection check
      // before its loop; each attempt checks the connection itself.
      if (!ChilkatFileTransfer.FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false))
      {
        string mutexTimeout = "Retrieve \"" + localFileName + "\" timed out waiting for file transfer mutex\r\n";

        FileCollector.MainWindow.AddTabWindowMessage(mutexTimeout, FileCollector.MainWindow.DisplayMessageType.Append,
          FileCollector.MainWindow.TargetWindow.Both, FileCollector.MainWindow.TextColorType.Error, true);
        return false;
      }

      try
      {
        string remotePath = Utility.CombinePath(remoteDirectory, remoteFileName);
        string localPath = Utility.CombinePath(localDirectory, localFileName);

        // Makes _Retries + 1 attempts, labelled the same way as in TransferFile.
        for (int retryCount = 0; retryCount <= _Retries; retryCount++)
        {
          string retryMessage = "";
          if (retryCount > 0)
          {
            retryMessage = string.Format(" (retry #{0})", retryCount);
          }

          if (_sftp == null || !this.EnsureConnection())
            continue;

          bool success = false;
          if (_showProgress)
          {
            if (_percentDoneMethod == null)
              _percentDoneMethod = new SFtp.PercentDone(ChilkatFileTransfer.HandlePercentDone);
            _sftp.setPercentDoneCb(_percentDoneMethod);
          
            FileCollector.MainWindow.StartFileTransferProgress($"{localFileName}{retryMessage}",
            localDirectory, FileCollector.MainWindow.PROGRESSBAR_OPERATION.Retrieve, _ControlName);

            // Download a file from the SSH server and save to the local filesystem:
            success = _sftp.DownloadFileByName(remotePath, localPath);
            // With progress shown, the display is closed after each attempt and is told whether
            // that attempt succeeded.
            FileCollector.MainWindow.CloseFileTransferProgress(success, "");
          }
          else
            // Download a file from the SSH server and save to the local filesystem:
            success = _sftp.DownloadFileByName(remotePath, localPath);

          if (!success)
          {
            string reason = MessageFromLastErrorText(ChilkatFileTransfer.FileTransferErrorContexts.RetrieveFile, remotePath);
          }
          if (success)
            return true;
        }
      }
      finally
      {
        // Releases the mutex on every exit from the try block.
        ChilkatFileTransfer.FileTransferMutex.ReleaseMutex();
      }
      return false;
    }

    /// <summary>
    /// Position in _directoryListing, shared by all three DownloadNext methods. It is reset only by
    /// GetFolderContents.
    /// </summary>
    protected int _directoryIndex;
    SFtpDir _directoryListing;
    /// <summary>
    /// Cached progress delegate, reused by both transfer directions.
    /// </summary>
    SFtp.PercentDone _percentDoneMethod;

    private static bool IsTempFile(SFtpFile sFtpFile)
    {
      // Matching is exact and case-sensitive on the name without its extension. For example,
      // "btmp.1" and "btmp" match, but "BTMP.dat" does not.
      string filename = System.IO.Path.GetFileNameWithoutExtension(sFtpFile.Filename);
      return filename == "btmp";
    }

    protected override bool DownloadNextDatalogFile(string localDirectory, string sourceComputerName, 
      System.Collections.Generic.List<string> filenameExtensions, bool enableDatestampSubdirectories, bool controlTimeIsUtc, 
      ref string localFilename, ref string message, ref string reason, ref bool networkFreakOut, System.Collections.Generic.List<string> downloadedFileNames)
    {
      EnsureConnection();

      try
      {
        networkFreakOut = false;
        // A null listing gives a null count, which ends the loop and returns false.
        while (_directoryIndex < _directoryListing?.NumFilesAndDirs)
        {
          SFtpFile sFtpFile = _directoryListing.GetFileObject(_directoryIndex);
          // Directories and files whose extensions are not in filenameExtensions are skipped.
          if(!sFtpFile.IsDirectory && ChilkatFileTransfer.FilenameMatchesExtensions(sFtpFile.Filename, filenameExtensions))
          {
            string directory = localDirectory;

            message = Path.GetFileName(sFtpFile.Filename);
            // The remote modified time is parsed from the listing's string and converted to UTC
            // when control time is UTC. The date part names the optional subdirectory and the time
            // part goes into the file name.
            DateTime filedate = Utility.ObtanixParseDateTime(sFtpFile.LastModifiedTimeStr);
            if(controlTimeIsUtc)
              filedate = filedate.ToUniversalTime();
            string datePart = ChilkatFileTransfer.DateAsFileNameComponent(filedate);
            string timePart = ChilkatFileTransfer.DateTimeAsFileNameComponent(filedate, controlTimeIsUtc);

            if (enableDatestampSubdirectories)
            {
              directory = Utility.CombinePath(directory, datePart);
              if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            }

            // The local name has the form "<source computer> <time part> <remote name>", which
            // lets repeated collections be recognised by File.Exists.
            string newFileName = sourceComputerName + " " + timePart + " " + message;
            string fullLocalFileName = Utility.CombinePath(directory, newFileName);

            // An existing local file counts as already collected. Its remote name is recorded and
            // the loop moves on.
            if (!File.Exists(fullLocalFileName))
            {
              // The index moves forward before the download, so the next call continues after this
              // entry even if the download fails.
              _directoryIndex++;   // Subsequent calls begin from here
              localFilename = fullLocalFileName;
              reason = "";
              // This receives RetrieveFile's result, true when the download succeeded.
              networkFreakOut = RetrieveFile(_remoteDirectory, directory, message, newFileName);

              if(networkFreakOut)
              {
                reason = "";
                if (downloadedFileNames != null)
                  downloadedFileNames.Add(message);
              }

              // localFilename was the full path during the download and ends as the bare new name.
              localFilename = newFileName;
              // Returns true whether or not the download succeeded, so the caller keeps calling
              // until false and checks networkFreakOut for each file.
              return true;
            }
            else if(downloadedFileNames != null)
              downloadedFileNames.Add(message);
          }

          _directoryIndex++;
        }
      }
      catch (Exception e)
      {
        // After an exception the index is not advanced past the entry being handled, so the next
        // call starts at that entry again.
        reason = e.Message;
      }
      return false;
    }

    protected override bool DownloadNextFileMatchingExtensions(string localDirectory, List<string> extensions, 
      bool allowOverwrite, ref string localFileName, ref string message, ref bool returnValue, FileTransferComplete closingFileTransfer)
    {
      EnsureConnection();

      string remoteFileName = "";
      returnValue = false;

      try
      {
        while (_directoryIndex < _directoryListing?.NumFilesAndDirs)
        {
          SFtpFile fileObj = _directoryListing.GetFileObject(_directoryIndex);
          bool useIt = false;

          // GetExtension includes the dot, so entries in extensions must too, such as ".csv". The
          // comparison ignores case.
          if (!fileObj.IsDirectory &&
            extensions.Exists(delegate(string v) 
            { return System.IO.Path.GetExtension(fileObj.Filename).Equals(v, StringComparison.OrdinalIgnoreCase); }))
          {
            remoteFileName = fileObj.Filename;
            string destFilename = Path.GetFileName(remoteFileName);

            useIt = true;
            if (File.Exists(Utility.CombinePath(localDirectory, destFilename)))
            {
              DateTime remoteFileTime = new DateTime(fileObj.GetLastModifiedDt().GetAsDateTimeTicks(true));
              DateTime localFileTime = File.GetLastWriteTime(Utility.CombinePath(localDirectory, destFilename));

              // An existing local file is replaced only when overwriting is allowed and the remote
              // copy is newer. Otherwise the entry is passed over.
              if (allowOverwrite && IsNewer(remoteFileTime, localFileTime)) // replace it if newer
              {
                FileCollector.MainWindow.RecordFileCollectionMessage(_ControlName, message + "\r\n");
              }
              else
                useIt = false;
            }

            if (useIt)
            {
              returnValue = RetrieveFile(_remoteDirectory, localDirectory, remoteFileName, destFilename);
              // The local name is reported even when the download failed; returnValue tells the
              // two apart.
              localFileName = destFilename;

              if (!returnValue)
              {
                message = $"Failed to retrieve the file \"{destFilename}\" from \"{_remoteDirectory}\".";
                FileCollector.MainWindow.RecordFileCollectionMessage(_ControlName, message + "\r\n");
              }
            }
            else
              localFileName = "";

            _directoryIndex++;
            // Returns true once for every matching file, whether it was downloaded, skipped or
            // failed.
            return true;
          }
          _directoryIndex++;
        }
      }
      catch (Exception e)
      {
        message = $"Exception thrown when trying to retrieve \"{remoteFileName}\": {e.Message}.{"\r\n"}";
        FileCollector.MainWindow.AddTabWindowMessage(message, FileCollector.MainWindow.DisplayMessageType.Append,
          FileCollector.MainWindow.TargetWindow.Both, FileCollector.MainWindow.TextColorType.Error, true);

        if (closingFileTransfer != null) closingFileTransfer("", 0);
      }

      // The closing callback runs when the listing is exhausted. After an exception it also runs
      // in the catch block above.
      if (closingFileTransfer != null) closingFileTransfer("", 0);
      return false;
    }

    protected override bool DownloadNextNewNonLogFile(string localDirectory, string sourceComputerName, 
      ref string localFilename, ref string message, ref bool networkFreakOut)
    {
      EnsureConnection();

      string progressMessage = "";
      try
      {
        networkFreakOut = false;
        while (_directoryIndex < _directoryListing?.NumFilesAndDirs)
        {
          // progressMessage records the current step, so an exception message can say where it
          // happened.
          progressMessage = "getting directory listing for " + _remoteDirectory;
          SFtpFile sFtpFile = _directoryListing.GetFileObject(_directoryIndex);
          // Only regular files without a log-file suffix that pass IsCollectionWorthy are
          // considered.
          if (!sFtpFile.IsDirectory && 
            !ChilkatFileTransfer.FilenameMatchesExtensions(sFtpFile.Filename, ChilkatFileTransfer.LOGFILE_SUFFIXES) &&
            IsCollectionWorthy(sFtpFile))
          {
            string processingDirectory = localDirectory;

            localFilename = Path.GetFileName(sFtpFile.Filename);
            string fullRemoteFileName = Utility.CombinePath(_remoteDirectory, localFilename);

            progressMessage = "getting file date string for \"" + fullRemoteFileName + "\"";
            // The date is fetched from the server by full path, not taken from the listing entry.
            DateTime remoteFiledate = Utility.ObtanixParseDateTime(_sftp.GetFileLastModifiedStr(fullRemoteFileName, false, false));

            progressMessage = "checking for existing file date matching \"" + fullRemoteFileName + "\"";
            // Skips the file when a local file with the same name and matching date already
            // exists.
            if (!ChilkatFileTransfer.FileWithMatchingNameAndDateExists(Utility.CombinePath(processingDirectory, localFilename), 
              remoteFiledate, true, false))
            {
              _directoryIndex++;   // Subsequent calls begin from here

              progressMessage = "retrieving \"" + fullRemoteFileName + "\"";
              // The remote and local file names are the same here; the result lands in
              // networkFreakOut.
              networkFreakOut = RetrieveFile(_remoteDirectory, processingDirectory, localFilename, localFilename);
              return true;
            }
          }

          _directoryIndex++;
        }
      }
      catch (Exception e)
      {
        message = $"Exception thrown when {progressMessage}: {e.Message}.";
        // The exception is written to trace output only, not to the main window.
        System.Diagnostics.Trace.WriteLine(message);
      }
      return false;
    }

    protected override bool RemoveFile(string localDirectory, string localFileName, ref string reason)
    {
      if (EnsureConnection())
      {
        for (int retryCount = 0; retryCount <= _Retries; retryCount++)
        {
          EnsureConnection();
          // The combined path is removed on the server. Each of the _Retries + 1 attempts first
          // calls EnsureConnection.
          if (_sftp.RemoveFile(Utility.CombinePath(localDirectory, localFileName)))
            return true;
        }
        // The reason is set only after every attempt has failed.
        reason = MessageFromLastErrorText(ChilkatFileTransfer.FileTransferErrorContexts.DeleteFile, ChilkatFileTransfer.ArgumentPair(localDirectory, localFileName));
      }
      return false;
    }

    private bool IsCollectionWorthy(SFtpFile sFtpFile)
    {
      // A file is rejected if it is null, a symbolic link, a btmp file or has a 32-bit size of 0,
      // or if the base name check fails.
      if (sFtpFile == null) return false;
      if (sFtpFile.IsSymLink) return false;
      if (IsTempFile(sFtpFile)) return false;
      if (sFtpFile.Size32 == 0) return false;
      if (!base.IsCollectionWorthy(Path.GetFileName(sFtpFile.Filename))) return false;
      return true;
    }
  }
}
