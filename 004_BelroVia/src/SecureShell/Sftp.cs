/*
 * Uploads, downloads, lists, renames and deletes files on a remote host over SFTP through one
 * Chilkat.SFtp session held in _sftp, filling in the transfer operations of the
 * ChilkatFileTransfer base class. DoConnect stores the connection settings in base fields and
 * builds the session; most later operations call EnsureConnection first and give up when it
 * returns false. Browsing is stateful: GetFolderContents reads a whole directory into
 * _directoryListing and resets _directoryIndex, then GetNextFileAttributes and the DownloadNext*
 * methods each consume entries from that cursor, and RewindDownloadFolder moves it back to the
 * start. Single-file uploads and downloads hold the shared FileTransferMutex and make up to 1 +
 * _Retries attempts, while folder copies also hold GroupRetrieveMutex and recurse into subfolders.
 */
using Avalonia.Controls;
using ZalvaniaManager;
using Chilkat;
using ICSharpCode.SharpZipLib.Core;
using SecureShell;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using static ZalvaniaManager.MainWindow;
using NotNullWhenAttribute = System.Diagnostics.CodeAnalysis.NotNullWhenAttribute;

namespace SecureShell
{
    /// <summary>
    /// SFTP transport for the shared file-transfer base; only one listing and one cursor exist per
    /// instance, so browsing and bulk operations on the same instance share and overwrite that
    /// state.
    /// </summary>
    public class Sftp : ChilkatFileTransfer
    {
        #region Base Class Overrides
        protected override string Protocol => "SFTP";

        /// <summary>
        /// Returns an empty string rather than null when no session has been created yet, so error
        /// messages can be built even when DoConnect fails before _sftp exists.
        /// </summary>
        protected override string LastChilkatErrorText() => _sftp?.LastErrorText ?? string.Empty;

        /// <summary>
        /// Port passed to Connect: a non-zero _NATPort replaces the standard SFTP port, so _NATPort
        /// 0 gives 22 and _NATPort 2222 gives 2222.
        /// </summary>
        private int SftpPort
        {
            get
            {
                return (_NATPort == 0) ? 22 : _NATPort;
            }
        }

        /// <summary>
        /// False both before DoConnect and after Disconnect, which sets _sftp to null, as well as
        /// when the session object exists but its socket has dropped.
        /// </summary>
        protected override bool IsConnected() => _sftp != null && _sftp.IsConnected;

        /// <summary>
        /// Stores every argument in the base fields first, because the retry counts, progress flag
        /// and display name used by the transfer methods below are read from those fields. It then
        /// unlocks the component, connects, authenticates and starts the SFTP subsystem in that
        /// order; each failing step sets message and returns false, and the steps after Connect
        /// also disconnect the socket. It returns true only when all four steps succeed.
        /// </summary>
        protected override bool DoConnect(CS_CONNECT_TYPE connectType, string IPAddress, string ControlName, int NATPort, string Account, string Password, int Retries, ref string message, bool showProgress, bool controlTimeIsUtc, Window parentWindow)
        {
            try
            {
                _connectType = connectType;
                _IPAddress = IPAddress;
                // A blank control name falls back to the IP address, so messages and progress
                // titles always have something to display.
                _ControlName = string.IsNullOrWhiteSpace(ControlName) ? _IPAddress : ControlName;
                _NATPort = NATPort;
                _Account = Account;
                _Password = Password;
                _Retries = Retries;
                _showProgress = showProgress;
                _controlTimeIsUtc = controlTimeIsUtc;
                _parentWindow = parentWindow;

                // The connection type decides whether key-based login is used and which letter
                // case the account must have; when lower case is required the field and the
                // parameter are both lowered so that AuthenticatePw below receives the lowered
                // name.
                Utility.EstablishSettings(connectType, out bool iesDCM, out REQUIRED_CASE requiredCase);
                if ( requiredCase == REQUIRED_CASE.LOWER )
                    _Account = Account = Account.ToLower(); // IES requires uc! Elements requires lc!

                // A fresh session object is created on each connect and must be unlocked before
                // any other call on it.
                _sftp = new Chilkat.SFtp();
                if (!_sftp.UnlockComponent("CHILKAT_UNLOCK_CODE"))
                {
                    message = MessageFromLastErrorText(FileTransferErrorContexts.Connect, _ControlName);
                    return false;
                }

                // The key object carries only a passphrase, and that same passphrase is also
                // passed as the password to AuthenticatePwPk below.
                Chilkat.SshKey sshKey = new Chilkat.SshKey
                {
                    Password = "SSH_KEY_PASSPHRASE"
                };

                // Connects using the parameter address and SftpPort, which reads the _NATPort
                // value stored above; nothing needs disconnecting on this failure.
                if (!_sftp.Connect(IPAddress, SftpPort))
                {
                    message = "Unable to establish connection";
                    return false;
                }

                // The key-based branch logs in with a fixed user name and ignores Account and
                // Password, while the other branch uses the supplied credentials.
                if (iesDCM)
                {
                    if (!_sftp.AuthenticatePwPk("SFTP_USER", sshKey.Password, sshKey))
                    {
                        message = "Failed to authenticate credentials";
                        _sftp.Disconnect();
                        return false;
                    }
                }
                else
                {
                    if (!_sftp.AuthenticatePw(Account, Password))
                    {
                        message = "Failed to authenticate credentials";
                        _sftp.Disconnect();
                        return false;
                    }
                }

                // InitializeSftp has to follow successful authentication; until it succeeds, none
                // of the file and directory calls made elsewhere in this class can work on the
                // session.
                if (!_sftp.InitializeSftp())
                {
                    message = MessageFromLastErrorText(FileTransferErrorContexts.Connect, _ControlName);
                    _sftp.Disconnect();
                    return false;
                }

                // Sets a 150000 ms (150 second) idle timeout; PreserveDate keeps the source's
                // last-modified time on copied files, which the date comparisons against local
                // files in the download methods depend on.
                _sftp.IdleTimeoutMs = 150000;
                _sftp.PreserveDate = true;

                return true;
            }
            finally
            {
            }
        }

        /// <summary>
        /// A session that exists but is no longer connected is left in _sftp; only a connected one
        /// is closed and released.
        /// </summary>
        protected override void Disconnect()
        {
            if (IsConnected())
            {
                _sftp?.Disconnect();
                _sftp = null;
            }
        }

        /// <summary>
        /// Forwards to the session; reads 0 and ignores assignments while no session exists.
        /// </summary>
        protected override int IdleTimeoutMs
        {
            get => _sftp?.IdleTimeoutMs ?? 0;
            set
            {
                if (_sftp != null)
                    _sftp.IdleTimeoutMs = value;
            }
        }

        /// <summary>
        /// Position of the next entry to examine in _directoryListing. GetFolderContents and
        /// RewindDownloadFolder reset it to 0, and GetNextFileAttributes and the DownloadNext*
        /// methods advance it.
        /// </summary>
        protected int _directoryIndex = 0;

        /// <summary>
        /// The flags request a path rather than a handle and do not follow links;
        /// GetAsDateTimeTicks(true) yields local-time ticks, so the result is a local time of
        /// unspecified kind. Null is returned when there is no session, the connection cannot be
        /// ensured or no date comes back.
        /// </summary>
        public override DateTime? FileDateTime(string filePath)
        {
            if (_sftp != null && EnsureConnection())
            {
                Chilkat.CkDateTime dt = _sftp.GetFileLastModifiedDt(filePath, false, false);
                if (dt != null)
                    return new DateTime(dt.GetAsDateTimeTicks(true));
            }

            return null;
        }

        /// <summary>
        /// Removes a final ".tmp" (any case) only when another extension lies beneath it:
        /// "log.csv.tmp" becomes "log.csv", while "data.tmp" stays as it is because "data" has no
        /// extension, and "a.txt" is returned unchanged. It is used only to build the name shown in
        /// the progress display.
        /// </summary>
        private static string StripAny2ndTmpExtension( string filename )
        {
            string extension = Path.GetExtension( filename );
            if ( extension.Equals( ".tmp", StringComparison.OrdinalIgnoreCase ) )
            {
                string obtanixName = Path.GetFileNameWithoutExtension(filename);
                string obtanixExtension = Path.GetExtension(obtanixName);
                if ( !string.IsNullOrEmpty( obtanixExtension ) )
                    return obtanixName;
            }

            return filename;
        }

        /// <summary>
        /// Uploads localDirectory/sourceFilename to remoteDirectory/destFilename. It waits up to 60
        /// seconds for the shared transfer mutex and releases it in the finally block on every path
        /// after acquiring it. With _Retries 2 the loop tries attempts 0, 1 and 2. It returns true
        /// on the first success, returns false at once after a failure when the user has aborted,
        /// and otherwise returns false when EnsureConnection fails or every attempt fails.
        /// </summary>
        protected override bool TransferFile(string remoteDirectory, string localDirectory, string sourceFilename, string destFilename)
        {
            if (!ChilkatFileTransfer.FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false))
            {
                MainWindow.AddTabWindowMessage($"Transfer \"{sourceFilename}\" timed out waiting for file transfer mutex{Environment.NewLine}",
                                                MainWindow.DisplayMessageType.Append,
                                                MainWindow.TargetWindow.Both,
                                                MainWindow.TextColorType.Error );

                return false;
            }

            try
            {
                if (EnsureConnection())
                {
                    string remoteFilename = Utility.CombinePath(remoteDirectory, destFilename);
                    string localFilename = Utility.CombinePath(localDirectory, sourceFilename);
                    // Keeps the destination name in the base field; the progress label below is
                    // built from it.
                    _curFileName = destFilename;

                    for (int attempt = 0; attempt <= _Retries; attempt++)
                    {
                        string retry = string.Empty;
                        if (attempt > 0)
                        {
                            retry = $" (retry #{attempt})";
                            if (MainWindow.VerboseMessages)
                                MainWindow.AddTabWindowMessage($"Retrying transfer of \"{sourceFilename}\" {retry}.{Environment.NewLine}",
                                DisplayMessageType.Append,
                                TargetWindow.Both,
                                TextColorType.Default);
                        }

                        // Every attempt checks the session again; if the connection cannot be
                        // ensured, that attempt is used up without an upload and without a
                        // message.
                        if (_sftp != null && EnsureConnection())
                        {
                            if (_showProgress)
                            {
                                // The callback delegate is created only once and cached, but it is
                                // registered again on each attempt because the session may have
                                // been replaced since the last one.
                                _percentDoneMethod ??= ChilkatFileTransfer.HandlePercentDone;
                                _sftp.setPercentDoneCb(_percentDoneMethod);
                                string filename2 = _curFileName;
                                // The progress label has any second temp extension stripped and
                                // then gets the retry suffix appended, so "x.csv.tmp" on the first
                                // retry shows as "x.csv (retry #1)".
                                filename2 = StripAny2ndTmpExtension( filename2 );
                                MainWindow.StartFileTransferProgress(filename2+retry, remoteDirectory, MainWindow.PROGRESSBAR_OPERATION.Transfer, _ControlName);
                            }

                            bool success = _sftp.UploadFileByName(remoteFilename, localFilename);

                            if (!success)
                            {
                                string message = MessageFromLastErrorText(FileTransferErrorContexts.TransferFile, ArgumentPair(localFilename, remoteFilename));
                                MainWindow.AddTabWindowMessage($"Transfer of \"{sourceFilename}\" failed{retry}: {message}{Environment.NewLine}",
                                                                DisplayMessageType.Append,
                                                                TargetWindow.Both,
                                                                TextColorType.Error);

                                if (_showProgress)
                                {
                                    // A failed attempt closes the progress display before the next
                                    // attempt opens a new one.
                                    MainWindow.CloseFileTransferProgress(false, "");
                                }
                            }

                            // A success ends the loop with true; a failure after a user abort ends
                            // it with false; any other failure goes on to the next attempt.
                            if (success || MainWindow.FileXferAborted)
                                return success;
                        }
                    }
                }

                return false;
            }
            finally
            {
                ChilkatFileTransfer.FileTransferMutex.ReleaseMutex();
            }


        }

        /// <summary>
        /// Renames a remote file only when FileExists reports status 1. Status 0 gives a "does not
        /// exist" message, and any other status is reported together with its number. When there is
        /// no session or the connection cannot be ensured, it falls through to the final failure
        /// message.
        /// </summary>
        protected override bool RenameFile(string oldFilePath, string newFilePath, ref string message)
        {
            if (_sftp != null && EnsureConnection())
            {
                int status = _sftp.FileExists(oldFilePath, false);
                switch (status)
                {
                    case 1:

                        // An existing destination is removed first; the result of RemoveFile is
                        // not checked, so a failed removal only shows up later as a failed rename.
                        if (_sftp.FileExists(newFilePath, false) == 1)
                        {
                            // autobaud doesn't like it when the destination file exists!
                            _sftp.RemoveFile(newFilePath);
                        }

                        // The timestamp is read before the rename and again afterwards; when the
                        // two differ, the original value is written back so the renamed file keeps
                        // its earlier last-modified time.
                        CkDateTime oldLastWriteTimeUtc = _sftp.GetFileLastModifiedDt(oldFilePath, false, false);
                        bool success = _sftp.RenameFileOrDir(oldFilePath, newFilePath);
                        CkDateTime newLastWriteTimeUtc = _sftp.GetFileLastModifiedDt(newFilePath, false, false);

                        if (oldLastWriteTimeUtc != newLastWriteTimeUtc)
                        {
                            // it has "microseconds" and CELLWATCH can't parse
                            _sftp.SetLastModifiedDt(newFilePath, false, oldLastWriteTimeUtc);
                        }

                        // The message is cleared on success and filled from Chilkat's last error
                        // text on failure.
                        message = success ? "" : MessageFromLastErrorText(FileTransferErrorContexts.RenameFile, ArgumentPair(oldFilePath, newFilePath));
                        return success;

                    case 0:
                        message = $"Cannot rename file: \"{oldFilePath}\" does not exist!";
                        return false;

                    default:
                        message = $"Cannot rename file: \"{oldFilePath}\" has the wrong status({status})!";
                        return false;
                }

            }

            message = "Rename file " + ArgumentPair(oldFilePath, newFilePath) + " failed:  _sftp not connected!";
            return false;
        }

        /// <summary>
        /// Confirms that a folder can be opened by opening and immediately closing a directory
        /// handle; on success the path becomes _remoteDirectory, the base directory that the
        /// DownloadNext* methods use. message stays unchanged when the connection cannot be
        /// ensured.
        /// </summary>
        protected override bool OpenFolder(string path, ref string message)
        {
            if (EnsureConnection())
            {
                string? handle = _sftp?.OpenDir(path);
                if (handle != null)
                {
                    _sftp?.CloseHandle(handle);
                    _remoteDirectory = path;
                    return true;
                }
                else
                {
                    message = "Unable to open folder \"" + path + "\"";
                }
            }

            return false;
        }

        /// <summary>
        /// Makes up to 1 + _Retries attempts to create basePath/folderName. When CreateDir fails,
        /// an existing path found by RemoteFileExists (called with an empty file name) still counts
        /// as success, so a folder that already exists returns true. The loop stops early when the
        /// connection cannot be ensured again, and only then or after the last attempt is the
        /// failure message set.
        /// </summary>
        protected override bool CreateFolder(string basePath, string folderName, ref string message)
        {
            if (EnsureConnection())
            {
                string path = Utility.CombinePath(basePath, folderName);

                for (int retry = 0; retry <= _Retries; retry++)
                {
                    if (_sftp != null)
                    {
                        if (_sftp.CreateDir(path))
                            return true;
                    }

                    DateTime fileDt = System.DateTime.MinValue;

                    if ( RemoteFileExists( path, "", ref fileDt ) )
                    {
                        return true;
                    }

                    if (!EnsureConnection())
                        break;
                }

                message = "Unable to create folder \"" + path + "\"";
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the directory can be opened. A folder that simply does not exist
        /// leaves message untouched; only an exception fills it in.
        /// </summary>
        protected override bool RemoteFolderExists(string path, ref string message)
        {
            if (EnsureConnection())
            {
                try
                {
                    string? handle = _sftp?.OpenDir(path);
                    if (handle != null)
                    {
                        _sftp?.CloseHandle(handle);
                        return true;
                    }

                    // directory doesn't exist.
                }
                catch (Exception ex)
                {
                    message = "Encountered an error while checking for the existence of \"" + path + "\": " + ex.Message;
                }
            }

            return false;
        }
        /// <summary>
        /// Reads the whole directory with one ReadDir into _directoryListing and resets the cursor,
        /// so the cursor methods work on this snapshot without going back to the server. The handle
        /// is closed in the finally block on every path. _remoteDirectory changes only on success,
        /// and a failed read leaves the listing null.
        /// </summary>
        protected override bool GetFolderContents(string path, ref string message)
        {
            if (!EnsureConnection())
                return false;

            string? handle = null;
            message = "";

            try
            {
                handle = _sftp?.OpenDir(path);
                if (handle == null)
                {
                    message = "Unable to open folder \"" + path + "\" for browsing";
                    EnsureConnection();
                    return false;
                }

                // The old listing is dropped before reading, so a failed ReadDir cannot leave
                // stale entries from the previous folder behind.
                _directoryListing = null;
                _directoryIndex = 0;

                _directoryListing = _sftp?.ReadDir(handle);
                if (_directoryListing == null)
                {
                    message = "Unable to get directory listing for folder \"" + path + "\"";
                    return false;
                }

                _remoteDirectory = path;
                return true;

            }
            finally
            {
                if (handle != null)
                {
                    _sftp?.CloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// Returns one listing entry per call and advances the cursor, so a listing of 3 entries
        /// gives true three times and then false until RewindDownloadFolder or a new
        /// GetFolderContents. When the listing is null, the lifted comparison in the first check is
        /// false and the explicit null check stops the call. The size is formatted with the
        /// application culture, and the date is passed through as Chilkat's string.
        /// </summary>
        protected override bool GetNextFileAttributes(ref string fileName, ref string fileSize, ref string fileDate, ref bool isDirectory)
        {
            if (_directoryIndex >= _directoryListing?.NumFilesAndDirs)
                return false;

            if (_directoryListing == null)
                return false;

            SFtpFile fileObj = _directoryListing.GetFileObject(_directoryIndex);
            fileName = fileObj.Filename;
            fileSize = fileObj.Size64.ToString(Utility.APPMANAGER_CULTURE);
            fileDate = fileObj.LastModifiedTimeStr; ;
            isDirectory = fileObj.IsDirectory;
            ++_directoryIndex;

            return true;
        }

        /// <summary>
        /// Downloads remoteDirectory/sourceFileName to localDirectory/destinationFileName under the
        /// same 60-second mutex wait, retry count and abort rule as TransferFile. When progress is
        /// enabled, the display is opened before each download attempt and closed with that
        /// attempt's result.
        /// </summary>
        protected override bool RetrieveFile(string remoteDirectory, string localDirectory, string sourceFileName, string destinationFileName)
        {
            if ( !ChilkatFileTransfer.FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false) )
            {
                MainWindow.AddTabWindowMessage($"Retrieve \"{destinationFileName}\" timed out waiting for file transfer mutex{Environment.NewLine}",
                                                MainWindow.DisplayMessageType.Append,
                                                MainWindow.TargetWindow.Both,
                                                MainWindow.TextColorType.Error );

                return false;
            }

            try
            {
                string remoteFilename = Utility.CombinePath(remoteDirectory, sourceFileName);
                string localFilename = Utility.CombinePath(localDirectory, destinationFileName);

                for (int attempt = 0; attempt <= _Retries; attempt++)
                {
                    string retry = string.Empty;
                    if (attempt > 0)
                    {
                        retry = $" (retry #{attempt})";
                        if (MainWindow.VerboseMessages)
                            MainWindow.AddTabWindowMessage($"Retrying retrieval of \"{destinationFileName}\" {retry}.{Environment.NewLine}",
                            DisplayMessageType.Append,
                            TargetWindow.Both,
                            TextColorType.Default);
                    }

                    // A session that is missing, or a connection that cannot be ensured, uses up
                    // the attempt without a download.
                    if (_sftp != null && EnsureConnection())
                    {
                        bool success = false;
                        if (_showProgress)
                        {
                            _percentDoneMethod ??= ChilkatFileTransfer.HandlePercentDone;
                            _sftp.setPercentDoneCb(_percentDoneMethod);
                            MainWindow.StartFileTransferProgress(destinationFileName+retry, localDirectory, MainWindow.PROGRESSBAR_OPERATION.Retrieve, _ControlName);
                            success = _sftp.DownloadFileByName(remoteFilename, localFilename);
                            MainWindow.CloseFileTransferProgress(success, "");
                        }
                        else
                        {
                            success = _sftp.DownloadFileByName(remoteFilename, localFilename);
                        }

                        if (!success)
                        {
                            string message = MessageFromLastErrorText(FileTransferErrorContexts.RetrieveFile, remoteFilename);
                        }

                        if (success || MainWindow.FileXferAborted)
                            return success;
                    }
                }

                return false;
            }
            finally
            {
                ChilkatFileTransfer.FileTransferMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Copies every collection-worthy file from remoteDirectory into localDirectory and returns
        /// how many were retrieved. It waits at most 3 seconds for GroupRetrieveMutex and returns 0
        /// on timeout. Mutex ownership is recursive for the owning thread, so the nested calls for
        /// subfolders acquire and release it again without waiting. The completion callback runs
        /// through MainWindow.DoInvoke only when the listing could be read; nested calls pass null,
        /// so it fires once for the top folder with the total count.
        /// </summary>
        protected override int CopyRemoteFolderFiles(string remoteDirectory, string localDirectory, bool includeSubfolders, FileTransferComplete? transferCompleteFunction, string taskMessage)
        {
            if (!GroupRetrieveMutex.WaitOne(TimeSpan.FromSeconds(3)))
            {
                MainWindow.AddTabWindowMessage($"Timed out waiting to copy files from \"{remoteDirectory}\" to \"{localDirectory}\".  Another file copy operation may be in progress.{Environment.NewLine}",
                                                MainWindow.DisplayMessageType.Append,
                                                MainWindow.TargetWindow.Both,
                                                MainWindow.TextColorType.Error);

                return 0;
            }

            if (!EnsureConnection())
            {
                MainWindow.AddTabWindowMessage($"Unable to establish SFTP connection to \"{remoteDirectory}\".{Environment.NewLine}",
                                               MainWindow.DisplayMessageType.Append,
                                               MainWindow.TargetWindow.Both,
                                               MainWindow.TextColorType.Error);

                // This early exit happens before the try block, so the mutex has to be released
                // here.
                GroupRetrieveMutex.ReleaseMutex();
                return 0;
            }

            int numRetrieved = 0;
            _folderCopyMessage = "";
            List<string> subFolders = new List<string>();

            try
            {
                // Reloads _directoryListing for this folder, replacing any listing a caller was
                // stepping through.
                if (!GetFolderContents(remoteDirectory, ref _folderCopyMessage))
                    return 0;

                if (MainWindow.VerboseMessages && !string.IsNullOrEmpty(taskMessage))
                    MainWindow.AddTabWindowMessage(taskMessage, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);

                // An exception on one entry is logged and appended to _folderCopyMessage, and the
                // loop goes on with the next index.
                for (int index = 0; index < _directoryListing.NumFilesAndDirs; index++)
                {
                    EnsureConnection();
                    try
                    {
                        SFtpFile fileObj = _directoryListing.GetFileObject(index);
                        if (fileObj.IsDirectory)
                        {
                            if (includeSubfolders)
                            {
                                // skip the Unix/Linux "hidden" folders like root (/), etc.
                                if (!fileObj.Filename.StartsWith(".") && !fileObj.Filename.Equals("lost+found", StringComparison.OrdinalIgnoreCase))
                                    subFolders.Add(fileObj.Filename);
                            }
                        }
                        else if (IsCollectionWorthy(fileObj) )
                        {
                            if (_sftp != null)
                            {
                                if ( RetrieveFile(remoteDirectory, localDirectory, fileObj.Filename, fileObj.Filename))
                                    numRetrieved++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        string msg = $"Exception during CopyRemoteFolderFiles processing file index {index} in \"{remoteDirectory}\": {e.Message}{Environment.NewLine}";
                        Utility.AddToApplicationLog( msg );
                        _folderCopyMessage += msg;
                    }
                }

                // Subfolders are collected first and recursed into only after the loop, because
                // each nested call replaces _directoryListing, which the loop above still needs.
                // For example, remote "a" with subfolder "b" creates localDirectory/b and adds the
                // count for "a/b" to the total.
                if (includeSubfolders)
                {
                    subFolders.ForEach(s =>
                   {
                       string folder = Utility.CombinePath(localDirectory, s);
                       Directory.CreateDirectory(folder);
                       numRetrieved += CopyRemoteFolderFiles(Utility.CombinePath(remoteDirectory, s), folder, includeSubfolders,
                                                             (FileTransferComplete?)null, "");
                   });
                }
            }
            catch (Exception ex)
            {
                string message = $"Exception during CopyRemoteFolderFiles from \"{remoteDirectory}\" to \"{localDirectory}\": {ex.Message}{Environment.NewLine}";
                _folderCopyMessage += message;
                Utility.AddToApplicationLog(message);
            }
            finally
            {
                GroupRetrieveMutex.ReleaseMutex();
            }

            if (transferCompleteFunction != null)
                MainWindow.DoInvoke(() => transferCompleteFunction(localDirectory, numRetrieved));

            return numRetrieved;
        }

        /// <summary>
        /// Continues from _directoryIndex over the current listing and stops at the first regular
        /// file whose extension matches and which has no local copy yet. That file is downloaded as
        /// "&lt;controlName&gt; &lt;datetime&gt; &lt;original name&gt;", inside a date subfolder
        /// when bUseDateFolder is set, and the method returns true whatever the download result,
        /// with success carrying that result. Files that already exist locally are only added to
        /// candidateFiles. It returns false when the listing is used up or an exception occurs,
        /// with message set in the latter case.
        /// </summary>
        protected override bool DownloadNextDatalogFile(string localDirectory, string controlName, List<string> extensions, bool bUseDateFolder, bool datalogFilenamesNotLocalized, ref string? filename, ref string? originalFilename, ref string message, ref bool success, List<string>? candidateFiles)
        {
            EnsureConnection();

            try
            {
                success = false;
                while (_directoryIndex < _directoryListing.NumFilesAndDirs)
                {
                    SFtpFile fileObj = _directoryListing.GetFileObject(_directoryIndex);
                    if (!fileObj.IsDirectory && FilenameMatchesExtensions(fileObj.Filename, extensions))
                    {
                        string newDirectory = localDirectory;
                        originalFilename = Path.GetFileName(fileObj.Filename);
                        DateTime dt = Utility.ObtanixParseDateTime(fileObj.LastModifiedTimeStr);
                        if (datalogFilenamesNotLocalized) // This is most common for uploaded datalogs from elements.  It's a "hack" and will represent a UTC datetime and NOT the cellsite local time---just like accel alarms
                            dt = dt.ToUniversalTime();   // get UTC time
                        // The folder and file-name components are both derived from the remote
                        // last-modified time, which is converted to UTC first when
                        // datalogFilenamesNotLocalized is set.
                        string datefolder = DateAsFileNameComponent(dt);
                        string datetime = DateTimeAsFileNameComponent(dt, datalogFilenamesNotLocalized);

                        if (bUseDateFolder)
                        {
                            newDirectory = Utility.CombinePath(newDirectory, datefolder);
                            if (!Directory.Exists(newDirectory))
                            {
                                Directory.CreateDirectory(newDirectory);
                            }
                        }

                        string retrievedFilename = controlName + " " + datetime + " " + originalFilename;
                        if (!File.Exists(Utility.CombinePath(newDirectory, retrievedFilename)))
                        {
                            // The cursor moves before the download, so a failed download is not
                            // picked up again by the next call.
                            ++_directoryIndex;

                            filename = Utility.CombinePath(newDirectory, retrievedFilename);
                            message = "";
                            success = RetrieveFile(_remoteDirectory, newDirectory, originalFilename, retrievedFilename);
                            if (success)
                            {
                                message = "";
                                if (candidateFiles != null)
                                {
                                    candidateFiles.Add(originalFilename);
                                }
                            }
                            // At this point filename holds only the generated name, replacing the
                            // full path assigned above.
                            filename = retrievedFilename;

                            return true;
                        }
                        else
                        {
                            if (candidateFiles != null)
                            {
                                candidateFiles.Add(originalFilename);
                            }
                        }
                    }

                    // go to next file.
                    ++_directoryIndex;
                }
            }
            catch (Exception e)
            {
                message = $"Error downloading datalog files from \"{_remoteDirectory}\": {e.Message}";
            }

            return false;
        }

        /// <summary>
        /// Continues from _directoryIndex and handles one regular file per call whose extension
        /// matches a list entry case-insensitively; the entries must include the dot, such as
        /// ".csv". When a local copy exists, the file is downloaded only if overwriteIfNewer is set
        /// and IsNewer judges the remote time later; otherwise downloadedFile is set to "". It
        /// returns true after each matching file, and false when the listing is used up or an
        /// exception occurs, and only on that false path is the callback invoked with ("", 0).
        /// </summary>
        protected override bool DownloadNextFileMatchingExtensions(string destinationFolder, List<string> extensions, bool overwriteIfNewer, ref string? downloadedFile, ref string message, ref bool fileDownloaded, FileTransferComplete? fileTransferCompleteFunction)
        {
            EnsureConnection();
            string originalFilename = "";
            fileDownloaded = false;

            try
            {
                while (_directoryIndex < _directoryListing.NumFilesAndDirs)
                {
                    SFtpFile fileObj = _directoryListing.GetFileObject(_directoryIndex);
                    if (!fileObj.IsDirectory && extensions.Exists(e => Path.GetExtension(fileObj.Filename).Equals(e, StringComparison.OrdinalIgnoreCase)))
                    {
                        originalFilename = fileObj.Filename;
                        var newName = originalFilename;
                        bool download = true;

                        // does the file exist already?
                        if (File.Exists(Utility.CombinePath(destinationFolder, newName)))
                        {
                            // Both times are local: the remote ticks are requested as local and
                            // File.GetLastWriteTime returns local time, so the two can be compared
                            // directly.
                            DateTime lastWriteTimeUtc = new DateTime(fileObj.GetLastModifiedDt().GetAsDateTimeTicks(true));
                            DateTime lastUploadTime = File.GetLastWriteTime(Utility.CombinePath(destinationFolder, newName));
                            if (overwriteIfNewer && IsNewer(lastWriteTimeUtc, lastUploadTime))
                            {
                                MainWindow.RecordFileCollectionMessage(_ControlName, message + Environment.NewLine);
                            }
                            else
                            {
                                // don't download; remote version is not newer than our copy.
                                download = false;
                            }
                        }

                        if (download)
                        {
                            // save the file
                            fileDownloaded = RetrieveFile(_remoteDirectory, destinationFolder, originalFilename, newName);
                            downloadedFile = newName;

                            if (!fileDownloaded)
                            {
                                message = $"Failed to retrieve the file \"{newName}\" from \"{_remoteDirectory}\".";
                                MainWindow.RecordFileCollectionMessage(_ControlName, message + Environment.NewLine);
                            }
                        }
                        else
                        {
                            // no file to download (hasn't changed)
                            downloadedFile = "";
                        }

                        ++_directoryIndex;
                        return true;
                    }

                    // go to next file.
                    ++_directoryIndex;
                }
            }
            catch (Exception ex)
            {
                message = $"Exception thrown when trying to retrieve \"{originalFilename}\": {ex.Message}.{Environment.NewLine}";
                MainWindow.AddTabWindowMessage( message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            }

            if ( fileTransferCompleteFunction != null )
                fileTransferCompleteFunction( "", 0 );

            return false;
        }

        /// <summary>
        /// Continues from _directoryIndex and downloads the next regular file that does not have a
        /// log suffix, passes IsCollectionWorthy and has no local file with the same name and
        /// remote modification date. It returns true after one download attempt with fileDownloaded
        /// holding the result, and false when the listing is used up or an exception occurs. status
        /// records the current step so that the exception message says what was being done.
        /// </summary>
        protected override bool DownloadNextNewNonLogFile(string localDirectory, string controlName, ref string? fileName, ref string? errorMessage, ref bool fileDownloaded)
        {
            EnsureConnection();
            string status = "";

            try
            {
                fileDownloaded = false;

                while (_directoryIndex < _directoryListing.NumFilesAndDirs)
                {
                    status = $"getting directory listing for {_remoteDirectory}";
                    SFtpFile fileObj = _directoryListing.GetFileObject(_directoryIndex);
                    if (!fileObj.IsDirectory &&
                        !FilenameMatchesExtensions(fileObj.Filename, LOGFILE_SUFFIXES) &&
                        IsCollectionWorthy(fileObj))
                    {
                        // This file will automatically download to the given folder.
                        string newDirectory = localDirectory;
                        fileName = Path.GetFileName(fileObj.Filename);

                        string remoteFilename = Utility.CombinePath(_remoteDirectory, fileName);
                        status = $"getting file date string for \"{remoteFilename}\"";
                        // The date is read from the server separately for each candidate, using
                        // the full remote path under _remoteDirectory.
                        DateTime mostRecentTime = Utility.ObtanixParseDateTime(_sftp.GetFileLastModifiedStr( remoteFilename, false, false));

                        // If file hasn't changed, we don't want it.
                        status = $"checking for existing file date matching \"{remoteFilename}\"";
                        if (!FileWithMatchingNameAndDateExists(Utility.CombinePath(newDirectory, fileName), mostRecentTime, true, false ))
                        {
                            ++_directoryIndex; // needs to happen before we try to download to avoid problems with retrying.

                            status = $"retrieving \"{remoteFilename}\"";
                            fileDownloaded = RetrieveFile(_remoteDirectory, newDirectory, fileName, fileName);

                            return true;
                        }

                        // We don't save copies of all the existing data (only those sent in the datalog zips)
                    }

                    // go to next file.
                    ++_directoryIndex;
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Exception thrown when {status}: {ex.Message}.";
                Trace.WriteLine(errorMessage);
            }

            return false;
        }

        /// <summary>
        /// Resets only the cursor; the listing is kept, so the next DownloadNext* call scans the
        /// same snapshot again without contacting the server.
        /// </summary>
        protected override bool RewindDownloadFolder()
        {
            _directoryIndex = 0;

            return true;
        }

        /// <summary>
        /// Makes up to 1 + _Retries delete attempts, calling EnsureConnection before each one, and
        /// after all of them fail takes the message from Chilkat's last error. message stays
        /// unchanged when the first connection check fails.
        /// </summary>
        protected override bool RemoveFile(string remoteDirectory, string fileName, ref string? message)
        {
            if (EnsureConnection())
            {
                for (int attempt = 0; attempt <= _Retries; attempt++)
                {
                    EnsureConnection();
                    if (_sftp.RemoveFile(Utility.CombinePath(remoteDirectory, fileName)))
                        return true;
                }

                message = MessageFromLastErrorText(FileTransferErrorContexts.DeleteFile, ArgumentPair(remoteDirectory, fileName));
            }

            return false;
        }

        /// <summary>
        /// Deletes only the regular files of remoteDirectory, leaving subdirectories in place, and
        /// stops with false at the first file that cannot be removed. It replaces _directoryListing
        /// and resets the cursor through GetFolderContents.
        /// </summary>
        private bool DoRemoveRemoteFolderFiles(string remoteDirectory, ref string? message)
        {
            EnsureConnection();
            if (!GetFolderContents(remoteDirectory, ref message))
                return false;

            for (int index = 0; index < _directoryListing.NumFilesAndDirs; index++)
            {
                SFtpFile fileObj = _directoryListing.GetFileObject(index);
                if (!fileObj.IsDirectory)
                {
                    string filename = Path.GetFileName(fileObj.Filename);
                    if (!RemoveFile(remoteDirectory, filename, ref message))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each attempt clears the folder's files and then calls RemoveDir. A failed clear only
        /// records a message, and RemoveDir is still tried. When every attempt fails, the final
        /// message replaces any message from clearing, and when the connection cannot be ensured,
        /// the method returns false with the message from the previous step.
        /// </summary>
        protected override bool RemoveRemoteDirectory(string remoteDirectory, ref string? message)
        {
            try
            {
                for (int attempt = 0; attempt <= _Retries; attempt++)
                {
                    if (!EnsureConnection())
                        return false;

                    if (!DoRemoveRemoteFolderFiles(remoteDirectory, ref message))
                        message = $"Failed to clear contents of  \"{remoteDirectory}\": {message}.";

                    if (_sftp.RemoveDir(remoteDirectory))
                        return true;
                }

                message = $"Failed to delete \"{remoteDirectory}\".";
            }
            catch (Exception ex)
            {
                message = $"Failed to delete \"{remoteDirectory}\": {ex.Message}.";
            }

            return false;
        }

        /// <summary>
        /// Returns whether remoteDirectory/fileName exists and fills fileDt with its last-modified
        /// time in local ticks. fileDt is reset to DateTime.MinValue first, so callers see MinValue
        /// whenever no date was found.
        /// </summary>
        protected override Boolean RemoteFileExists(string remoteDirectory, string fileName, ref DateTime fileDt)
        {
            const int FILE_STATUS_ERROR = -1;
            const int FILE_STATUS_DOESNT_EXIST = 0;
            const int FILE_STATUS_EXISTS = 1;

            fileDt = DateTime.MinValue;

            string filename = Utility.CombinePath(remoteDirectory, fileName);

            if (EnsureConnection() && _sftp != null)
            {
                int status = _sftp.FileExists(filename, false);

                switch (status)
                {
                    case FILE_STATUS_DOESNT_EXIST: return false;
                    // Status -1 and status 1 both try to read a date: a date that can be read
                    // gives true, even for -1; without a date, only status 1 gives true.
                    case FILE_STATUS_ERROR:
                    case FILE_STATUS_EXISTS:

                        CkDateTime lastModifiedDt = _sftp.GetFileLastModifiedDt(filename, false, false);
                        if (lastModifiedDt != null)
                        {
                            fileDt = new DateTime(lastModifiedDt.GetAsDateTimeTicks(true));
                            return true;
                        }

                        return status == FILE_STATUS_EXISTS;

                    // Any other status value is reported in the message window and treated as not
                    // existing.
                    default:
                        MainWindow.AddTabWindowMessage($"Unexpected file status for \"{fileName}\"!{Environment.NewLine}",
                                                        MainWindow.DisplayMessageType.Append,
                                                        MainWindow.TargetWindow.Both,
                                                        MainWindow.TextColorType.Error);

                        return false;
                }
            }

            MainWindow.AddTabWindowMessage($"Failed to re-connect SFTP session (will retry later)...{Environment.NewLine}",
                                            MainWindow.DisplayMessageType.Append,
                                            MainWindow.TargetWindow.Both,
                                            MainWindow.TextColorType.Error);

            return false;
        }
        #endregion

        #region private
        /// <summary>
        /// Null until DoConnect runs and again after Disconnect; the methods that use it directly
        /// without a null check depend on a connect having happened first.
        /// </summary>
        private Chilkat.SFtp _sftp;
        /// <summary>
        /// Snapshot of the last folder read by GetFolderContents, shared by the cursor methods,
        /// CopyRemoteFolderFiles and DoRemoveRemoteFolderFiles, each of which can replace it.
        /// </summary>
        private SFtpDir? _directoryListing = null;
        /// <summary>
        /// Progress callback created once and registered again on each transfer attempt.
        /// </summary>
        private Chilkat.SFtp.PercentDone? _percentDoneMethod = null;

        /// <returns>false if we don't want to collect it.</returns>
        private bool IsCollectionWorthy(SFtpFile fileObj )
        {
            if (fileObj == null)
                return false;

            if (fileObj.IsSymLink)
                return false;

            if (IsTempFile(fileObj))
                return false;

            if (fileObj.Size32 == 0)    // none of our files are 0-length
                return false;

            return base.IsCollectionWorthy( Path.GetFileName( fileObj.Filename ) );
        }

        /// <summary>
        /// Compares the name without its extension exactly and case-sensitively, so "btmp" and
        /// "btmp.1" match while "Btmp" and "btmpx" do not.
        /// </summary>
        private static bool IsTempFile(SFtpFile fileObj)
        {
            return Path.GetFileNameWithoutExtension(fileObj.Filename) == "btmp";
        }
        #endregion
    }

}
