/*
 * Implements the FTP side of ChilkatFileTransfer on top of Chilkat's Ftp2 client. DoConnect builds
 * a fresh client and connects. GetFolderContents then changes to a remote folder, loads its
 * listing as XML and places a cursor on the first entry. Each DownloadNext method advances that
 * one shared cursor sibling by sibling and stops after at most one matching file, so callers loop
 * until it returns false. RetrieveFile and TransferFile serialize single transfers through
 * FileTransferMutex and can show progress. Clear resets the client, the cursor and the cached
 * remote directory together.
 */
using System;
using System.Collections.Generic;
using Chilkat;
using System.Diagnostics;
using System.Xml;
using System.IO;
using FileCollector;

namespace SecureShell
{
    public class Ftp : ChilkatFileTransfer
    {
        /// <summary>
        /// This field is null before DoConnect and after Clear, and several members check for null
        /// before using it.
        /// </summary>
        private Ftp2 _ftp;
        private XmlDocument _xmlFolderDocument;
        /// <summary>
        /// This is the read cursor into the loaded listing. All DownloadNext methods move this same
        /// node, so each call resumes exactly where the previous call of any of them stopped.
        /// </summary>
        private XmlNode _curFolderNode;
        /// <summary>
        /// The progress delegate is created on the first transfer that shows progress, then reused
        /// for later transfers.
        /// </summary>
        private Ftp2.PercentDone _percentDoneMethod;

        protected override string LastChilkatErrorText()
        {
            // Returns an empty string when no client exists, so error messages can be built before
            // connecting or after Clear.
            return _ftp?.LastErrorText ?? String.Empty;
        }

        protected override bool DoConnect(CS_CONNECT_TYPE connectType, 
                                          string hostAddress,
                                          string controlName,
                                          int port,
                                          string accountName, 
                                          string password,
                                          int retries,
                                          ref string errorMessage,
                                          bool ShowProgress,
                                          bool controlTimeIsUtc,
                                          object parentWindow)
        {
            // Clearing first drops the cursor and the cached remote directory from any earlier
            // session. A stale _remoteDirectory would otherwise make ChangeRemoteDirectory skip a
            // needed folder change on the new connection.
            Clear();
            _ftp = new Ftp2();
            // If the library will not unlock, the method returns before storing any connection
            // settings, and _ftp stays a new but unused client.
            if (!_ftp.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER")) {
                errorMessage = MessageFromLastErrorText(FileTransferErrorContexts.Connect, controlName);
                return false;
            }

            _connectType = connectType;
            _ftp.Hostname = hostAddress;
            _ftp.Username = accountName;
            _ftp.Password = password;
            // The idle timeout is 30000 ms, which is 30 seconds.
            _ftp.IdleTimeoutMs = 30000;
            _ControlName = controlName;
            _Retries = retries;
            _showProgress = ShowProgress;
            _controlTimeIsUtc = controlTimeIsUtc;
            _parentWindow = parentWindow;

            // All settings are stored before the connect attempt, so they stay set even when
            // Connect fails.
            if (!_ftp.Connect()) {
                errorMessage = "Failed to connect: "
                                + MessageFromLastErrorText(FileTransferErrorContexts.Connect, _ControlName)
                                + "\r\n";

                return false;
            }
            return true;
        }

        protected override bool IsConnected()
        {
            // This property pattern is true only when _ftp is non-null and its IsConnected reports
            // true.
            return _ftp is { IsConnected: true };
        }

        private void Clear()
        {
            _curFolderNode = null;
            _xmlFolderDocument = null;
            _xmlTreeString = "";
            // Resetting this cached directory ensures the next ChangeRemoteDirectory always sends
            // a real change-directory command.
            _remoteDirectory = "";
            _ftp = null;
        }

        /// <summary>
        /// Attempt to disconnect at TCP level without sending any commands, or providing notice to server.
        /// </summary>
        protected override void Disconnect()
        {
            // When there is no live connection, nothing is disconnected and the cached state is
            // left as it was.
            if (IsConnected()) {
                _ftp?.Disconnect();
                Clear();
            }
        }

        protected override int IdleTimeoutMs
        {
            // With no client, the getter reports 0 and the setter discards the value.
            get => _ftp?.IdleTimeoutMs ?? 0;
            set
            {
                if (_ftp != null) _ftp.IdleTimeoutMs = value;
            }
        }

        protected override bool GetFolderContents(string remoteFolder, ref string errormsg)
        {
            // If no connection can be ensured, the method returns false and leaves errormsg
            // untouched.
            if (!EnsureConnection()) {
                return false;
            }

            // This message is preset for the case where _ftp is null. When an exception occurs,
            // its " (ftp is null)." suffix is replaced by the exception text. If OpenFolder
            // failed, errormsg already holds OpenFolder's message; that message has no such
            // suffix, so it survives unchanged.
            errormsg = $"Failed to get \"{remoteFolder}\" folder contents (ftp is null).";

            if (_ftp != null) {
                try {
                    if (!OpenFolder(remoteFolder, ref errormsg)) {
                        throw new Exception(errormsg);
                    }

                    _xmlFolderDocument = new XmlDocument();
                    // The raw listing is kept in _xmlTreeString and parsed into a new document,
                    // replacing any earlier cursor state.
                    _xmlTreeString = _ftp.DirTreeXml();
                    _xmlFolderDocument.LoadXml(_xmlTreeString);

                    // Only the children of the root element are walked, through NextSibling.
                    // Entries nested deeper are never visited. An empty listing leaves the cursor
                    // null, so the DownloadNext methods return false at once.
                    _curFolderNode = _xmlFolderDocument?.DocumentElement?.FirstChild;
                    errormsg = "success";
                    return true;
                }
                catch (Exception ex) {
                    errormsg = errormsg.Replace(" (ftp is null).", ex.ToString());
                }
            }
            return false;
        }

        private static bool IsFileNode(XmlNode nodeToCheck)
        {
            // Only elements named "file", in any case, count. Other siblings such as directory
            // entries are passed over.
            return nodeToCheck != null && nodeToCheck.Name.Equals("file", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both paths go through Path.GetFullPath, so relative paths resolve against the process's
        /// current directory, and an empty path becomes ".".
        /// </summary>
        private static bool IsWithinFolder(string folder, string fqpn)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string targetFull = Path.GetFullPath(string.IsNullOrEmpty(fqpn) ? "." : fqpn);
            // A trailing separator is added so that a sibling folder with the same prefix does not
            // pass. For example, "/data/logs2/a.csv" fails for base "/data/logs" because the
            // prefix checked is "/data/logs/". A target equal to the base folder itself also
            // fails.
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            return targetFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The method scans from the cursor for the next file whose extension is in the list. It
        /// returns true for that file whether it was downloaded, skipped or failed, and the caller
        /// reads bGetDidSucceed to tell which. It returns false once the listing is exhausted or an
        /// exception occurs.
        /// </summary>
        protected override bool DownloadNextFileMatchingExtensions(string localFolder,
                                                                   List<string> extensions,
                                                                   bool newerOnly,
                                                                   ref string destFilename,
                                                                   ref string errMsg,
                                                                   ref bool bGetDidSucceed,
                                                                   FileTransferComplete fileTransferComplete)
        {
            EnsureConnection();

            string sourceFilename = "";
            bGetDidSucceed = false;
            try {
                while (_curFolderNode != null) {
                    if (IsFileNode(_curFolderNode)) {
                        sourceFilename = _curFolderNode.InnerText;
                        // DateTime.MinValue marks a date as unknown. This happens when the entry
                        // has no usable "dt" attribute, or when no local copy exists.
                        var fileDate = DateTime.MinValue;
                        var destDate = DateTime.MinValue;
                        if (_curFolderNode.Attributes != null) {
                            if (((XmlNode)_curFolderNode.Attributes["dt"])?.Value != null) {
                                string stringContainingDateTime = ((XmlNode)_curFolderNode.Attributes["dt"])?.Value;
                                if (!String.IsNullOrEmpty(stringContainingDateTime)) {
                                    fileDate = Utility.ObtanixParseDateTime(stringContainingDateTime);
                                }
                            }
                        }

                        // Path.GetExtension keeps the leading dot, so list entries need it too.
                        // For example, ".csv" matches "run.CSV", but "csv" matches nothing.
                        if (extensions.Exists(ext => Path.GetExtension(sourceFilename).Equals(ext, StringComparison.OrdinalIgnoreCase))) {
                            string destFilePath = sourceFilename;
                            string localFqpn = Utility.CombinePath(localFolder, destFilePath, "");
                            // An entry whose resolved local path leaves localFolder, such as
                            // "../x.csv", is skipped silently and does not end the call.
                            if (!IsWithinFolder(localFolder, localFqpn)) {
                                _curFolderNode = _curFolderNode.NextSibling;
                                continue;
                            }

                            bool doRetrievalCheck = true;
                            // An existing local copy is downloaded again only when newerOnly is
                            // set and IsNewer(fileDate, destDate) holds. With newerOnly false, an
                            // existing file is never overwritten, yet the call still returns true
                            // with bGetDidSucceed false.
                            if (File.Exists(Utility.CombinePath(localFolder, destFilePath, ""))) {
                                destDate = File.GetLastWriteTime(Utility.CombinePath(localFolder, destFilePath, ""));
                                if (!newerOnly || !IsNewer(fileDate, destDate)) {
                                    doRetrievalCheck = false;
                                }
                            }

                            if (doRetrievalCheck) {
                                // The remote path is built from _remoteDirectory, which is the
                                // folder set by the last successful ChangeRemoteDirectory.
                                bGetDidSucceed = _ftp.GetFile(Utility.CombinePath(_remoteDirectory, sourceFilename, ""),
                                                              localFqpn);
                                if (bGetDidSucceed) {
                                    // For a file that did not exist locally, destDate is still
                                    // MinValue, so any parsed remote date stamps the new file.
                                    if (IsNewer(fileDate, destDate)) {
                                        File.SetLastWriteTime(localFqpn, fileDate);
                                    }
                                }
                                else {
                                    errMsg = $"Failed to retrieve \"{destFilePath}\". to \"{localFolder}\"";
                                }
                            }

                            // destFilename is reported even when no download took place.
                            destFilename = destFilePath;
                            _curFolderNode = _curFolderNode.NextSibling;
                            return true;
                        }
                    }
                    _curFolderNode = _curFolderNode.NextSibling;
                }
            }
            catch (Exception ex) {
                errMsg = $"Exception thrown when trying to retrieve \"{sourceFilename}\": {ex.Message}.\r\n";
                MainWindow.AddTabWindowMessage(
                    errMsg,
                    MainWindow.DisplayMessageType.Append,
                    MainWindow.TargetWindow.Both,
                    MainWindow.TextColorType.Error, true);
                // The completion callback is called with ("", 0) when the call ends without
                // returning a file, both after an exception and when the listing is exhausted.
                fileTransferComplete?.Invoke("", 0);
            }
            fileTransferComplete?.Invoke("", 0);
            return false;
        }

        private bool ChangeRemoteDirectory(string remoteDirectory)
        {
            if (_ftp == null || !EnsureConnection()) {
                return false;
            }

            // The comparison is an exact string match against the cached name. For example, "/a"
            // and "/a/" count as different and trigger another change command.
            if (_remoteDirectory == remoteDirectory) {
                return true;
            }

            if (_ftp.ChangeRemoteDir(remoteDirectory)) {
                _remoteDirectory = remoteDirectory;
                return true;
            }
            return false;
        }

        protected override bool RemoveFile(string remoteFolderName, string sourceFilename, ref string errorMessage)
        {
            if (EnsureConnection() && _ftp != null) {
                bool bDeletedFile = false;
                try {
                    // bDeletedFile first holds the result of the folder change. A failed change
                    // returns false with a folder-context message, before any delete is attempted.
                    bDeletedFile = ChangeRemoteDirectory(remoteFolderName);
                    if (!bDeletedFile) {
                        errorMessage = MessageFromLastErrorText(
                            FileTransferErrorContexts.FolderExists,
                            remoteFolderName);
                        return bDeletedFile;
                    }

                    bDeletedFile = _ftp.DeleteRemoteFile(sourceFilename);
                    if (!bDeletedFile) {
                        errorMessage = MessageFromLastErrorText(
                            FileTransferErrorContexts.DeleteFile,
                            Utility.CombinePath(remoteFolderName, sourceFilename, ""));
                    }
                }
                catch (Exception ex) {
                    errorMessage = "Failed to delete \"" + sourceFilename + "\": " + ex.Message;
                }
                return bDeletedFile;
            }
            // This message is reached when no connection can be ensured or no client exists.
            errorMessage = "Failed to delete \"" + sourceFilename + "\": " + "Not connected";
            return false;
        }

        protected override bool OpenFolder(string folderName, ref string errorMessage)
        {
            if (!ChangeRemoteDirectory(folderName) && _ftp != null) {
                // The error text is built from the client's LastErrorText under the FolderExists
                // context.
                errorMessage = MessageFromLastErrorText(FileTransferErrorContexts.FolderExists, folderName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The method scans for the next file that lacks a log suffix and passes
        /// IsCollectionWorthy. Such an entry is downloaded only if it has a non-empty "dt"
        /// attribute and no local file with that name and date exists. It returns true after one
        /// attempt, and bGetDidSucceed holds the outcome.
        /// </summary>
        protected override bool DownloadNextNewNonLogFile(string localFolderName,
                                                           string remoteFilenameNotMatched,
                                                           ref string filename,
                                                           ref string errmsg,
                                                           ref bool bGetDidSucceed)
        {
            try {
                EnsureConnection();
                bGetDidSucceed = false;
                while (_curFolderNode != null) {
                    if (IsFileNode(_curFolderNode)) {
                        // filename is overwritten for every file node visited. After a false
                        // return, it may still hold the last name seen.
                        filename = _curFolderNode.InnerText;
                        if (!FilenameMatchesExtensions(filename, LOGFILE_SUFFIXES) && IsCollectionWorthy(filename)) {
                            string remoteOriginalFqpn = Utility.CombinePath(_remoteDirectory, filename, "");
                            string localFqpn = Utility.CombinePath(localFolderName, filename, "");
                            if (!IsWithinFolder(localFolderName, localFqpn)) {
                                _curFolderNode = _curFolderNode.NextSibling;
                                continue;
                            }

                            DateTime fileDate = DateTime.MinValue;

                            if (_curFolderNode.Attributes != null) {

                                if (((XmlNode)_curFolderNode.Attributes["dt"])?.Value != null) {
                                    var stringCreationDateTime = ((XmlNode)_curFolderNode.Attributes["dt"])?.Value;
                                    if (!string.IsNullOrEmpty(stringCreationDateTime)) {
                                        fileDate = Utility.ObtanixParseDateTime(stringCreationDateTime);
                                        if (!FileWithMatchingNameAndDateExists(localFqpn, fileDate, _controlTimeIsUtc, false)) {
                                            bGetDidSucceed = _ftp.GetFile(remoteOriginalFqpn, localFqpn);
                                            if (bGetDidSucceed) {
                                                // Stamping the remote date onto the local file lets
                                                // FileWithMatchingNameAndDateExists find it on the
                                                // next pass, so the file is not fetched again.
                                                File.SetLastWriteTime(localFqpn, fileDate);
                                            }
                                            _curFolderNode = _curFolderNode.NextSibling;
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // This also advances past entries that already exist locally or have no "dt"
                    // attribute.
                    _curFolderNode = _curFolderNode.NextSibling;
                }
            }
            catch (Exception ex) {
                // After an exception the cursor is not advanced, so the next call starts again at
                // the same entry.
                errmsg = $"Exception thrown while retrieving application files from " +
                         $"{_remoteDirectory}:" +
                         $" {ex.Message}.";
                Trace.WriteLine(errmsg);
            }

            return false;
        }

        /// <summary>
        /// The method scans for the next log-suffixed file and builds a local name of the form
        /// "&lt;downloadSubFolder&gt; &lt;date-time&gt; &lt;name&gt;". For example, subfolder
        /// "Line1" and remote "run.log" give "Line1 &lt;date-time&gt; run.log". The file is
        /// retrieved only if that local name does not exist yet.
        /// </summary>
        protected override bool DownloadNextDatalogFile(string localFolderName,
                                                        string downloadSubFolder,
                                                        List<string> fileExtensionList,
                                                        bool addDateToDestPath,
                                                        bool controlTimeIsUtc,
                                                        ref string fileNameAndState,
                                                        ref string filenameRetrieved,
                                                        ref string errmsg,
                                                        ref bool bGetDidSucceed,
                                                        List<string> matchesInDestPath)
        {
            try {
                EnsureConnection();
                bGetDidSucceed = false;
                while (_curFolderNode != null) {

                    if (IsFileNode(_curFolderNode)) {
                        fileNameAndState = _curFolderNode.InnerText;
                        if (FilenameMatchesExtensions(fileNameAndState, LOGFILE_SUFFIXES)) {
                            filenameRetrieved = Path.GetFileName(fileNameAndState);
                            string path = localFolderName;
                            string stringDatalogDate,
                                   stringDatalogDateTime;
                            // When the entry has no usable "dt" attribute, the current local time
                            // is used instead.
                            DateTime datalogDateTime = DateTime.Now;
                            if (_curFolderNode.Attributes != null) {
                                if (((XmlNode)_curFolderNode.Attributes["dt"])?.Value != null) {
                                    var stringDatalogDateTimeFromAttribute = ((XmlNode)_curFolderNode.Attributes["dt"])?.Value;
                                    if (!string.IsNullOrEmpty(stringDatalogDateTimeFromAttribute)) {
                                        datalogDateTime = Utility.ObtanixParseDateTime(stringDatalogDateTimeFromAttribute);
                                    }
                                }
                            }

                            if (controlTimeIsUtc) {
                                // The converted value is used both in the file and folder names
                                // and as the local file's last-write time.
                                datalogDateTime = datalogDateTime.ToUniversalTime();
                            }

                            stringDatalogDate = DateAsFileNameComponent(datalogDateTime);
                            stringDatalogDateTime = DateTimeAsFileNameComponent(datalogDateTime, controlTimeIsUtc);

                            // When requested, a per-date subfolder is created under
                            // localFolderName before the target path is built.
                            if (addDateToDestPath) {
                                path = Utility.CombinePath(path, stringDatalogDate, "");
                                if (!Directory.Exists(path)) {
                                    Directory.CreateDirectory(path);
                                }
                            }
                            string stringDatalogNameAndDate = downloadSubFolder + " " + stringDatalogDateTime + " " + filenameRetrieved;
                            string localFqpnOfPrepareFile = Utility.CombinePath(path, stringDatalogNameAndDate, "");

                            // The existence of the composed local name is the only duplicate
                            // check. An entry already present is recorded in matchesInDestPath and
                            // the scan continues.
                            if (!File.Exists(localFqpnOfPrepareFile)) {
                                errmsg = "";
                                // RetrieveFile reopens _remoteDirectory, which costs no folder
                                // change because that name is cached, and takes the transfer
                                // mutex.
                                bGetDidSucceed = RetrieveFile(_remoteDirectory, path, filenameRetrieved, stringDatalogNameAndDate);
                                if (bGetDidSucceed) {
                                    errmsg = "";
                                    File.SetLastWriteTime(localFqpnOfPrepareFile, datalogDateTime);
                                }
                                fileNameAndState = stringDatalogNameAndDate;
                                _curFolderNode = _curFolderNode.NextSibling;
                                // matchesInDestPath receives every matched remote name, whether it
                                // was downloaded now or was already present.
                                matchesInDestPath?.Add(filenameRetrieved);
                                return true;
                            }
                            matchesInDestPath?.Add(filenameRetrieved);
                        }
                    }
                    _curFolderNode = _curFolderNode.NextSibling;
                }
            }
            catch (Exception ex) {
                errmsg = "Error downloading datalog files from \"" + _remoteDirectory + "\": " + ex.Message;
            }
            return false;
        }

        protected override bool RetrieveFile(string remoteFolderName,
                                             string localFolderName,
                                             string filenameToGet,
                                             string localDestFilename)
        {
            // The method waits up to 60 seconds for the shared mutex. On timeout it returns false
            // without entering the try block, so the finally block does not release a mutex it
            // never acquired.
            if (!FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false)) {
                MainWindow.AddTabWindowMessage("Retrieve \"" + localDestFilename + "\" timed out waiting for file transfer mutex" + "\r\n",
                                                MainWindow.DisplayMessageType.Append,
                                                MainWindow.TargetWindow.Both,
                                                MainWindow.TextColorType.Error, true);
                return false;
            }

            try {
                EnsureConnection();
                string tempErrMsg = "";
                if (!OpenFolder(remoteFolderName, ref tempErrMsg)) {
                    MainWindow.AddTabWindowMessage($"Unable to open folder \"{remoteFolderName}\": {tempErrMsg}" + "\r\n",
                                                    MainWindow.DisplayMessageType.Append,
                                                    MainWindow.TargetWindow.Both,
                                                    MainWindow.TextColorType.Error, true);
                    return false;
                }

                _curFileName = localDestFilename;

                var remoteSourceFqpn = Utility.CombinePath(remoteFolderName, filenameToGet, "");
                var localDestFqpn = Utility.CombinePath(localFolderName, localDestFilename, "");

                // There are at most _Retries + 1 passes. The first pass that finds a connected
                // client returns its GetFile result, success or failure. A later pass happens only
                // when the connection check fails. For example, with _Retries = 2 there are at
                // most three connection checks.
                for (int retry = 0; retry <= _Retries; retry++) {
                    var retryMsg = "";
                    if (retry > 0) {
                        retryMsg = $" (retry #{retry})";
                    }
                    if (_ftp != null && EnsureConnection()) {
                        var bRetrievedFile = false;
                        if (_showProgress) {
                            _percentDoneMethod ??= new Ftp2.PercentDone(HandlePercentDone);

                            _ftp.setPercentDoneCb(_percentDoneMethod);
                            // The progress window is opened just before the download and closed
                            // with its result just after, around a single GetFile call.
                            MainWindow.StartFileTransferProgress(localDestFilename + retryMsg, localFolderName, MainWindow.PROGRESSBAR_OPERATION.Retrieve, _ControlName);
                            bRetrievedFile = _ftp.GetFile(remoteSourceFqpn, localDestFqpn);
                            MainWindow.CloseFileTransferProgress(bRetrievedFile, "");
                        }
                        else {
                            bRetrievedFile = _ftp.GetFile(remoteSourceFqpn, localDestFqpn);
                        }

                        if (!bRetrievedFile) {
                            var lastErrorMessage = MessageFromLastErrorText(FileTransferErrorContexts.RetrieveFile, remoteSourceFqpn);
                        }

                        return bRetrievedFile;
                    }
                }
                return false;
            }
            catch (Exception ex) {
                MainWindow.AddTabWindowMessage($"Retrieve \"{localDestFilename}\" failed: {ex.Message}" + "\r\n",
                                                MainWindow.DisplayMessageType.Append,
                                                MainWindow.TargetWindow.Both,
                                                MainWindow.TextColorType.Error, true);
                return false;
            }
            finally {
                // A Mutex is owned by the thread that acquired it. This release therefore has to
                // run on that same thread, which holds here because the method is synchronous.
                FileTransferMutex.ReleaseMutex();
            }
        }

        protected override bool TransferFile(
            string remoteFolderName,
            string localFolderName,
            string localSourceFileName,
            string remoteDestFileName)
        {
            // This is the same 60-second wait and early exit as in RetrieveFile, and it shares the
            // same FileTransferMutex, so a download and an upload never run at the same time.
            if (!FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false)) {
                MainWindow.AddTabWindowMessage("Transfer \"" + localSourceFileName + "\" timed out waiting for file transfer mutex" + "\r\n",
                                                MainWindow.DisplayMessageType.Append,
                                                MainWindow.TargetWindow.Both,
                                                MainWindow.TextColorType.Error, true);
                return false;
            }
            try {
                // When no connection can be ensured, the method returns false without a message,
                // and the finally block still releases the mutex.
                if (!EnsureConnection() || _ftp == null) return false;
                string tempTesult = "";
                if (!OpenFolder(remoteFolderName, ref tempTesult)) {
                    MainWindow.AddTabWindowMessage($"Could not open folder \"{remoteFolderName}\" " +
                                                    $"for transferring \"{remoteDestFileName}: " +
                                                    $"{MessageFromLastErrorText(FileTransferErrorContexts.FolderExists, remoteFolderName)}." + "\r\n",
                                                    MainWindow.DisplayMessageType.Append,
                                                    MainWindow.TargetWindow.Both,
                                                    MainWindow.TextColorType.Error, true);
                    return false;
                }

                var localFqpn = Utility.CombinePath(localFolderName, localSourceFileName, "");
                var remoteDestFqpn = Utility.CombinePath(remoteFolderName, remoteDestFileName, "");
                // _curFileName labels the progress display with the remote name.
                _curFileName = remoteDestFileName;

                for (int retry = 0; retry <= _Retries; retry++) {
                    string strRetrySuffix = "";
                    if (retry > 0) {
                        strRetrySuffix = $" (retry #{retry})";
                    }

                    if (EnsureConnection() && _ftp != null) {
                        if (_showProgress) {
                            _percentDoneMethod ??= new Ftp2.PercentDone(HandlePercentDone);

                            _ftp.setPercentDoneCb(_percentDoneMethod);
                            MainWindow.StartFileTransferProgress(_curFileName + strRetrySuffix,
                                                                  remoteFolderName,
                                                                  MainWindow.PROGRESSBAR_OPERATION.Transfer,
                                                                  _ControlName);
                        }
                        // The upload runs whether or not progress is shown. Only the progress
                        // window calls are conditional.
                        bool bTransferred = _ftp.PutFile(localFqpn, remoteDestFqpn);
                        if (_showProgress) {
                            MainWindow.CloseFileTransferProgress(bTransferred, "");
                        }
                        return bTransferred;
                    }
                }
                // This path is reached only when no pass found a connected client. Exceptions are
                // not caught here and reach the caller after the mutex is released.
                return false;
            }
            finally {
                FileTransferMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// This field holds the raw listing XML from the last GetFolderContents, and Clear empties
        /// it.
        /// </summary>
        private string _xmlTreeString = "";
    }
}
