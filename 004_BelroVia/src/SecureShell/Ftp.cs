/*
 * Implements FTP transfers on top of the shared Chilkat-based transfer class, using one Chilkat
 * Ftp2 session per connection. GetFolderContents changes into a remote folder, loads its listing
 * as an XML tree from DirTreeXml, and sets a cursor on the root's first child. The DownloadNext…
 * methods, GetNextFileAttributes and CopyRemoteFolderFiles walk that single cursor forward one
 * sibling at a time, so a listing must be loaded first and each call resumes where the last one
 * stopped. ChangeRemoteDirectory caches the current remote folder to skip repeated server calls.
 * Single-file retrieves and uploads wait on FileTransferMutex, and folder copies on
 * GroupRetrieveMutex.
 */
using ZalvaniaManager;
using Chilkat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace SecureShell
{
    /// <summary>
    /// Keeps the settings passed to DoConnect for later retries and progress display, plus the
    /// listing document and cursor shared by every enumeration method; a new DoConnect or a
    /// Disconnect resets them through Clear.
    /// </summary>
    public class Ftp : ChilkatFileTransfer
    {
        /// <summary>
        /// Attribute names read from the listing XML: sz holds the size text, dt the timestamp
        /// text, and name the folder name on dir elements, which is preferred over the element's
        /// inner text.
        /// </summary>
        const string SZ_ATTRIBUTE = "sz";
        const string DT_ATTRIBUTE = "dt";
        const string DIRNAME_ATTRIBUTE = "name";

        protected override string Protocol { get { return "FTP"; } }
        /// <summary>
        /// Falls back to an empty string while no session exists, so error messages built from it
        /// never receive null.
        /// </summary>
        protected override string LastChilkatErrorText()
        {
            return _ftp?.LastErrorText ?? string.Empty;
        }
        /// <summary>
        /// Builds a fresh session on every call: state from any earlier session is dropped first,
        /// then the component is unlocked, credentials and host are set and Connect is attempted.
        /// On either failure it returns false and puts the Chilkat error text, formatted for the
        /// given context, into message.
        /// </summary>
        protected override bool DoConnect(CS_CONNECT_TYPE connectType, string IPAddress, string ControlName, int NATPort, string Account, string Password, int Retries, ref string message, bool showProgress, bool controlTimeIsUtc, Avalonia.Controls.Window parentWindow)
        {
            // Resets the cursor, listing and cached remote folder before the new session exists,
            // so a reconnect never resumes an old listing or trusts an old folder.
            Clear();

            _ftp = new Ftp2();
            if (!_ftp.UnlockComponent("CHILKAT_UNLOCK_CODE"))
            {
                message = MessageFromLastErrorText(FileTransferErrorContexts.Connect, ControlName);
                return false;
            }

            _connectType = connectType;
            _ftp.Hostname = IPAddress;
            _ftp.Username = Account;
            _ftp.Password = Password;
            // 30000 ms is 30 seconds; the IdleTimeoutMs property can change it later for the live
            // session.
            _ftp.IdleTimeoutMs = 30000;
            _ControlName = ControlName;
            _Retries = Retries;
            _showProgress = showProgress;
            _controlTimeIsUtc = controlTimeIsUtc;
            _parentWindow = parentWindow;

            if (!_ftp.Connect())
            {
                message = $"Failed to connect: {MessageFromLastErrorText(FileTransferErrorContexts.Connect, _ControlName)}{Environment.NewLine}";
                return false;
            }

            return true;
        }
        /// <summary>
        /// True only when a session object exists and Chilkat reports it connected.
        /// </summary>
        protected override bool IsConnected()
        {
            return _ftp != null && _ftp.IsConnected;
        }
        /// <summary>
        /// Resetting the cached folder to an empty string matters because ChangeRemoteDirectory
        /// skips the server call when the requested path equals the cache; after a reconnect the
        /// server starts in its default folder.
        /// </summary>
        void Clear()
        {
            _curFolderNode = null;
            _xmlFolderDocument = null;
            _xmlTreeString = "";
            _remoteDirectory = "";
            _ftp = null;
        }
        /// <summary>
        /// Acts only on a connected session; a session object that has already lost its connection
        /// keeps its listing and cached folder until the next DoConnect clears them.
        /// </summary>
        protected override void Disconnect()
        {
            if (IsConnected())
            {
                _ftp?.Disconnect();
                Clear();
            }
        }
        /// <summary>
        /// Reads 0 when no session exists; a value set while no session exists is dropped, and
        /// DoConnect sets 30000 on each new session.
        /// </summary>
        protected override int IdleTimeoutMs
        {
            get { return _ftp?.IdleTimeoutMs ?? 0; }
            set
            {
                if (_ftp != null)
                    _ftp.IdleTimeoutMs = value;
            }
        }
        /// <summary>
        /// Returns null when no session exists, the connection cannot be ensured, or the server
        /// gives no timestamp for the path. The ticks are wrapped in a DateTime whose Kind is
        /// Unspecified.
        /// </summary>
        public override DateTime? FileDateTime(string filePath)
        {
            if (_ftp != null && EnsureConnection())
            {
                CkDateTime? lastMod = _ftp.GetLastModDtByName(filePath);
                if (lastMod == null)
                    return null;
                return new DateTime(lastMod.GetAsDateTimeTicks(true));
            }

            return null;
        }
        /// <summary>
        /// On success message becomes "success" and the cursor is on the first listing entry. On
        /// failure it returns false; the preset text is what the caller gets when _ftp is null.
        /// </summary>
        protected override bool GetFolderContents(string path, ref string message)
        {
            if (!EnsureConnection())
                return false;

            message = $"Failed to get \"{path}\" folder contents (ftp is null).";
            if (_ftp != null)
            {
                try
                {
                    // An OpenFolder failure is thrown so the catch below produces the returned
                    // message.
                    if (!OpenFolder(path, ref message))
                        throw new Exception(message);
                    _xmlFolderDocument = new XmlDocument();
                    // DirTreeXml lists the session's current remote folder, which is why
                    // OpenFolder has to run first.
                    _xmlTreeString = _ftp.DirTreeXml();
                    _xmlFolderDocument.LoadXml(_xmlTreeString);
                    // The cursor starts at the root element's first child; for an empty listing it
                    // is null, and every enumeration method then ends immediately.
                    _curFolderNode = _xmlFolderDocument?.DocumentElement?.FirstChild;
                    message = "success";
                    return true;
                }
                catch (Exception ex)
                {
                    message = message.Replace(" (ftp is null).", ex.ToString());
                }
            }

            return false;
        }
        /// <summary>
        /// Entry kinds are told apart only by element name, compared without regard to case; a null
        /// node is neither a file nor a dir.
        /// </summary>
        static bool IsFileNode(XmlNode node)
        {
            return node != null && node.Name.Equals("file", StringComparison.OrdinalIgnoreCase);
        }
        static bool IsDirectoryNode(XmlNode node)
        {
            return node != null && node.Name.Equals("dir", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Accepts only a bare entry name: not empty, not "." or "..", not rooted, with no folder
        /// part and no character invalid in file names. For example "a.csv" passes, while
        /// "sub/a.csv" fails because GetFileName returns "a.csv". Listing names are joined to local
        /// folders, so this keeps each written file directly inside the chosen folder.
        /// </summary>
        private static bool IsPlainEntryName(string? name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && !Path.IsPathRooted(name)
                && Path.GetFileName(name) == name
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        /// <summary>
        /// Each call advances the cursor to the next file entry with a plain name and a listed
        /// extension, handles that one file and returns true, whether it was downloaded, skipped as
        /// already present, or failed; fileDownloaded and message tell which. When the listing is
        /// exhausted or an exception is caught, it returns false and invokes the completion
        /// callback with an empty path and 0.
        /// </summary>
        protected override bool DownloadNextFileMatchingExtensions(string destinationFolder,
                                                            List<string> extensions,
                                                            bool overwriteIfNewer,
                                                            ref string downloadedFile,
                                                            ref string message,
                                                            ref bool fileDownloaded,
                                                            FileTransferComplete? fileTransferCompleteFunction)
        {
            // The result is not checked; the walk continues on whatever session state exists.
            EnsureConnection();

            string sourceFilename = "";

            fileDownloaded = false;
            try
            {
                for (; _curFolderNode != null; _curFolderNode = _curFolderNode.NextSibling)
                {
                    if (!IsFileNode(_curFolderNode))
                        continue;

                    sourceFilename = _curFolderNode.InnerText;
                    if (!IsPlainEntryName(sourceFilename))
                        continue;
                    // Both times stay at MinValue when the entry has no dt attribute or no local
                    // copy exists.
                    DateTime dtSource = DateTime.MinValue;
                    DateTime dtDest = DateTime.MinValue;
                    if (_curFolderNode.Attributes != null && _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value != null)
                    {
                        string? szDt = _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value;
                        if (!string.IsNullOrEmpty(szDt))
                            dtSource = Utility.ObtanixParseDateTime(szDt);

                    }

                    // Path.GetExtension includes the leading dot, so list entries must look like
                    // ".csv"; "Run.CSV" matches ".csv" because the comparison ignores case.
                    if (extensions.Exists(e => Path.GetExtension(sourceFilename).Equals(e, StringComparison.OrdinalIgnoreCase)))
                    {
                        string fileName = sourceFilename;
                        string dest = Utility.CombinePath(destinationFolder, fileName);
                        bool retrieveThisFile = true;
                        // An existing local file is replaced only when overwriteIfNewer is set and
                        // IsNewer judges the listing time newer than the local write time;
                        // otherwise the entry is skipped but still reported.
                        if (File.Exists(Utility.CombinePath(destinationFolder, fileName)))
                        {
                            dtDest = File.GetLastWriteTime(Utility.CombinePath(destinationFolder, fileName));
                            if (overwriteIfNewer && IsNewer(dtSource, dtDest))
                            { }
                            else
                            {
                                retrieveThisFile = false;
                            }
                        }

                        if (retrieveThisFile)
                        {
                            // The remote path is built from the cached folder, which
                            // GetFolderContents set when it loaded this listing, so both refer to
                            // the same folder.
                            fileDownloaded = _ftp.GetFile(Utility.CombinePath(_remoteDirectory, sourceFilename), dest);
                            if (fileDownloaded)
                            {
                                // Stamps the copy with the listing time so later comparisons
                                // against this file use the server's time rather than the download
                                // time.
                                if (IsNewer(dtSource, dtDest))
                                {
                                    File.SetLastWriteTime(dest, dtSource);
                                }
                            }
                            else
                            {
                                message = $"Failed to retrieve \"{fileName}\". to \"{destinationFolder}\"";
                            }
                        }

                        // downloadedFile is set even when the file was skipped, and the cursor
                        // moves past this entry so the next call starts at the following sibling.
                        downloadedFile = fileName;
                        _curFolderNode = _curFolderNode.NextSibling;

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                message = $"Exception thrown when trying to retrieve \"{sourceFilename}\": {ex.Message}.{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                fileTransferCompleteFunction?.Invoke("", 0);
            }

            fileTransferCompleteFunction?.Invoke("", 0);
            return false;
        }
        /// <summary>
        /// Returns the next file or dir entry's name, size text and date text, skipping entries of
        /// any other kind. When no listing is loaded or the cursor is at the end it returns false
        /// and leaves the outputs untouched; otherwise they are reset to empty before the walk, so
        /// missing attributes come back as empty strings.
        /// </summary>
        protected override bool GetNextFileAttributes(ref string fileName, ref string fileSize, ref string fileDate, ref bool isDirectory)
        {
            if (_xmlFolderDocument == null || _curFolderNode == null)
                return false;

            fileName = "";
            fileSize = "";
            fileDate = "";
            isDirectory = false;

            try
            {
                for (; _curFolderNode != null; _curFolderNode = _curFolderNode.NextSibling)
                {

                    fileName = _curFolderNode.InnerText;
                    bool isFile = IsFileNode(_curFolderNode);
                    isDirectory = IsDirectoryNode(_curFolderNode);
                    fileName = _curFolderNode.InnerText;
                    if (isFile || isDirectory)
                    {
                        if (_curFolderNode.Attributes != null)
                        {
                            if (_curFolderNode.Attributes[SZ_ATTRIBUTE]?.Value != null)
                                fileSize = _curFolderNode.Attributes[SZ_ATTRIBUTE]?.Value;

                            if (_curFolderNode.Attributes[DT_ATTRIBUTE]?.Value != null)
                                fileDate = _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value;

                            // Folders report their name attribute when present, falling back to
                            // the element text.
                            if (isDirectory && _curFolderNode.Attributes[DIRNAME_ATTRIBUTE]?.Value != null)
                                fileName = _curFolderNode.Attributes[DIRNAME_ATTRIBUTE]?.Value ?? fileName;

                        }

                        // Moving past the returned entry lets the next call continue from its
                        // sibling.
                        _curFolderNode = _curFolderNode.NextSibling;

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.AddTabWindowMessage($"Error reading file information: {ex.Message}{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default, true);
            }

            return false;
        }
        /// <summary>
        /// No rewind is done; the cursor only moves forward until GetFolderContents loads a listing
        /// again.
        /// </summary>
        protected override bool RewindDownloadFolder()
        {
            return false;
        }
        /// <summary>
        /// The cache check is an exact string comparison, so "/data" and "/data/" both go to the
        /// server. The cache changes only after the server accepts the change, so a failed change
        /// leaves the previous folder recorded.
        /// </summary>
        private bool ChangeRemoteDirectory(string remoteDirectory)
        {


            if (_ftp == null || !EnsureConnection())
                return false;

            if (_remoteDirectory == remoteDirectory)
                return true;

            if (_ftp.ChangeRemoteDir(remoteDirectory))
            {
                _remoteDirectory = remoteDirectory;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Deletes by bare file name after entering remoteDirectory; a failed folder change is
        /// reported with the FolderExists context, and a failed delete with the combined path.
        /// </summary>
        protected override bool RemoveFile(string remoteDirectory, string fileName, ref string message)
        {
            if (EnsureConnection() && _ftp != null)
            {
                bool retVal = false;
                try
                {
                    retVal = ChangeRemoteDirectory(remoteDirectory);
                    if (!retVal)
                    {
                        message = MessageFromLastErrorText(FileTransferErrorContexts.FolderExists, remoteDirectory);
                        return retVal;
                    }

                    // The name is relative to the folder just entered.
                    retVal = _ftp.DeleteRemoteFile(fileName);
                    if (!retVal)
                        message = MessageFromLastErrorText(FileTransferErrorContexts.DeleteFile, Utility.CombinePath(remoteDirectory, fileName));
                }
                catch (Exception ex)
                {
                    message = $"Failed to delete \"{fileName}\": {ex.Message}";
                }

                return retVal;
            }

            message = $"Failed to delete \"{fileName}\": Not connected";
            return false;
        }
        /// <summary>
        /// Enters basePath and creates folderName inside it. When basePath cannot be entered, the
        /// message is built for the combined path, not for basePath alone.
        /// </summary>
        protected override bool CreateFolder(string basePath, string folderName, ref string message)
        {
            if (EnsureConnection() && _ftp != null)
            {
                if (ChangeRemoteDirectory(basePath))
                {
                    bool folderCreated = _ftp.CreateRemoteDir(folderName);
                    if (!folderCreated)
                    {
                        message = MessageFromLastErrorText(FileTransferErrorContexts.CreateFolder, Utility.CombinePath(basePath, folderName));
                    }
                    return folderCreated;
                }

                message = MessageFromLastErrorText(FileTransferErrorContexts.FolderExists, Utility.CombinePath(basePath, folderName));
                return false;
            }
            message = $"Unable to create folder \"{Utility.CombinePath(basePath, folderName)}\" because not connected.";
            return false;
        }
        /// <summary>
        /// Returns false only when a session exists and the folder change fails; in every other
        /// case it returns true and leaves message as it was.
        /// </summary>
        protected override bool OpenFolder(string path, ref string message)
        {
            if (!ChangeRemoteDirectory(path) && _ftp != null)
            {
                message = MessageFromLastErrorText(FileTransferErrorContexts.FolderExists, path);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Existence is tested by entering the folder, so a true result also leaves the session in
        /// that folder.
        /// </summary>
        protected override bool RemoteFolderExists(string path, ref string message)
        {
            return OpenFolder(path, ref message);
        }
        /// <summary>
        /// A negative size from GetSizeByName is taken as absent. fileDt is set only when the file
        /// is found; the session is left in remoteDirectory either way.
        /// </summary>
        protected override bool RemoteFileExists(string remoteDirectory, string fileName, ref DateTime fileDt)
        {
            if (ChangeRemoteDirectory(remoteDirectory) && _ftp != null)
            {
                if (_ftp.GetSizeByName(fileName) >= 0)
                {
                    fileDt = new DateTime(_ftp.GetLastModDtByName(fileName).GetAsDateTimeTicks(true));
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// The listing cache is cleared first so GetDirCount and GetFilename describe the folder as
        /// it is now. Every listed entry is deleted by name, stopping at the first failure, and the
        /// folder itself is then removed.
        /// </summary>
        protected override bool RemoveRemoteDirectory(string remoteDirectory, ref string message)
        {
            if (EnsureConnection() && _ftp != null)
            {
                _ftp.ClearDirCache();

                if (!ChangeRemoteDirectory(remoteDirectory))
                {
                    message = $"Failed to delete file: Could not change folder to {remoteDirectory}";
                    return false;
                }

                int numFiles = _ftp.GetDirCount();
                for (int ii = 0; ii < numFiles; ii++)
                {
                    string fileName = _ftp.GetFilename(ii);
                    if (!_ftp.DeleteRemoteFile(fileName))
                    {
                        message = $"Failed to delete file: {Utility.CombinePath(remoteDirectory, fileName)}{Environment.NewLine}";
                        return false;
                    }
                }

                if (!_ftp.RemoveRemoteDir(remoteDirectory))
                {
                    message = MessageFromLastErrorText(FileTransferErrorContexts.DeleteFolder, remoteDirectory);
                    return false;
                }

                return true;
            }
            message = $"Failed to delete \"{remoteDirectory}\" (not connected).";
            return false;
        }
        /// <summary>
        /// Only bare names go to the server, and the rename runs in the folder of newFilePath; the
        /// folder of oldFilePath is not used. For "/data/a.tmp" to "/data/a.csv", an existing
        /// "/data/a.csv" is deleted, the session enters "/data", and "a.tmp" is renamed to "a.csv".
        /// When newFilePath has no folder part, the rename runs in the current remote folder.
        /// </summary>
        protected override bool RenameFile(string oldFilePath, string newFilePath, ref string message)
        {
            string oldFileName = Path.GetFileName(oldFilePath);
            string newFileName = Path.GetFileName(newFilePath);

            if (EnsureConnection() && _ftp != null)
            {
                string folder = Utility.GetDirectoryName(newFilePath) ?? string.Empty;
                if (!string.IsNullOrEmpty(folder))
                {
                    DateTime fileDt = DateTime.MinValue;
                    // Any existing target is removed first; the result of that delete is not
                    // checked, and a later rename failure overwrites its message.
                    if (RemoteFileExists(folder, newFileName, ref fileDt))
                        RemoveFile(folder, newFileName, ref message);

                    this.ChangeRemoteDirectory(folder);
                }

                if (_ftp.RenameRemoteFile(oldFileName, newFileName))
                {
                    return true;
                }
                else
                {
                    message = MessageFromLastErrorText(FileTransferErrorContexts.RenameFile, ArgumentPair(oldFileName, newFileName));
                    return false;
                }
            }

            message = $"Rename file failed {ArgumentPair(oldFileName, newFileName)}! (not connected).";
            return false;
        }
        /// <summary>
        /// Each call walks to the next plain-named file that does not have a log suffix, passes
        /// IsCollectionWorthy, carries a non-empty dt attribute and has no local copy with the same
        /// name and date. It attempts that one download and returns true. Entries without a
        /// timestamp are never downloaded. It returns false at the end of the listing or after a
        /// caught exception, which is also written to the trace output.
        /// </summary>
        protected override bool DownloadNextNewNonLogFile(string localFolder, string controlName, ref string fileName,
                                                  ref string errorMessage, ref bool fileDownloaded)
        {
            try
            {
                EnsureConnection();

                fileDownloaded = false;
                for (; _curFolderNode != null; _curFolderNode = _curFolderNode.NextSibling)
                {
                    if (!IsFileNode(_curFolderNode))
                        continue;

                    fileName = _curFolderNode.InnerText;
                    if (!IsPlainEntryName(fileName))
                        continue;
                    if (!FilenameMatchesExtensions(fileName, LOGFILE_SUFFIXES) && IsCollectionWorthy(fileName))
                    {
                        string controlFile = Utility.CombinePath(_remoteDirectory, fileName);
                        string localFile = Utility.CombinePath(localFolder, fileName);
                        DateTime dt = DateTime.MinValue;

                        if (_curFolderNode.Attributes != null && _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value != null)
                        {
                            string? dtXml = _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value;
                            if (!string.IsNullOrEmpty(dtXml))
                            {
                                dt = Utility.ObtanixParseDateTime(dtXml);
                                if (!FileWithMatchingNameAndDateExists(localFile, dt, _controlTimeIsUtc, false))
                                {
                                    fileDownloaded = _ftp.GetFile(controlFile, localFile);
                                    // The copy is stamped with the listing time, the same value
                                    // the local-copy check above compared against.
                                    if (fileDownloaded)
                                        File.SetLastWriteTime(localFile, dt);
                                    _curFolderNode = _curFolderNode.NextSibling;

                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Exception thrown while retrieving application files from {_remoteDirectory}: {ex.Message}.";
                Trace.WriteLine(errorMessage);
            }

            return false;
        }
        /// <summary>
        /// Each call walks to the next file with a log suffix and builds a local name from
        /// controlName, a date-time prefix and the file's own name. It optionally places the file
        /// in a per-date subfolder and retrieves it only when that local file does not exist. It
        /// returns true after one retrieval attempt, with success giving the result. Names of files
        /// that already exist locally, as well as retrieved ones, are added to candidateFiles.
        /// </summary>
        protected override bool DownloadNextDatalogFile(string localDirectory, string controlName, List<string> extensions,
                                                bool bUseDateFolder, bool datalogFilenamesNotLocalized, ref string filename,
                                                ref string originalFilename, ref string message, ref bool success, List<string>? candidateFiles)
        {
            try
            {
                EnsureConnection();
                success = false;
                for (; _curFolderNode != null; _curFolderNode = _curFolderNode.NextSibling)
                {
                    if (!IsFileNode(_curFolderNode))
                        continue;

                    filename = _curFolderNode.InnerText;
                    if (!FilenameMatchesExtensions(filename, LOGFILE_SUFFIXES))
                        continue;

                    // GetFileName drops any folder part, and this bare name is used both to fetch
                    // the file and to name the local copy.
                    originalFilename = Path.GetFileName(filename);

                    string folder = localDirectory;

                    {
                        // Without a usable dt attribute, the current time dates the file name, the
                        // folder and the write time.
                        DateTime dt = DateTime.Now;

                        if (_curFolderNode.Attributes != null && _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value != null)
                        {
                            string? dtXml = _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value;
                            if (!string.IsNullOrEmpty(dtXml))
                            {
                            dt = Utility.ObtanixParseDateTime(dtXml);

                            }
                        }

                        // With this flag set, the folder and prefix are built from the UTC form of
                        // the time.
                        if (datalogFilenamesNotLocalized)
                            dt = dt.ToUniversalTime();

                        string dateFolder = DateAsFileNameComponent(dt);
                        string filePrefix = DateTimeAsFileNameComponent(dt, datalogFilenamesNotLocalized);

                        // The per-date folder is created on demand.
                        if (bUseDateFolder)
                        {
                            folder = Utility.CombinePath(folder, dateFolder);
                            if (!Directory.Exists(folder))
                                Directory.CreateDirectory(folder);
                        }

                        // Format: "<control name> <yyyy-mm-dd> <hh_mm_SS> <orig-filename>"
                        string destFilename = controlName + " " + filePrefix + " " + originalFilename;
                        string destFile = Utility.CombinePath(folder, destFilename);

                        // An existing local file with the built name counts as already collected,
                        // and the walk moves on.
                        if (!File.Exists(destFile))
                        {
                            message = "";
                            // RetrieveFile takes the transfer mutex and reenters the cached remote
                            // folder before fetching.
                            success = RetrieveFile(_remoteDirectory, folder, originalFilename, destFilename);
                            if (success)
                            {
                                message = "";
                                File.SetLastWriteTime(destFile, dt);
                            }

                            filename = destFilename;
                            _curFolderNode = _curFolderNode.NextSibling;

                            if (candidateFiles != null)
                                candidateFiles.Add(originalFilename);

                            return true;
                        }
                        else
                        {
                            if (candidateFiles != null)
                                candidateFiles.Add(originalFilename);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                message = $"Error downloading datalog files from \"{_remoteDirectory}\": {e.Message}";
            }

            return false;
        }
        /// <summary>
        /// Waits up to 60 seconds for FileTransferMutex and returns false with an error message on
        /// timeout; because that return comes before the try, the finally releases only a mutex
        /// this call holds. It then enters remoteDirectory and fetches sourceFileName into
        /// localDirectory under destinationFileName.
        /// </summary>
        protected override bool RetrieveFile(string remoteDirectory, string localDirectory, string sourceFileName, string destinationFileName)
        {
            if (!FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false))
            {
                MainWindow.AddTabWindowMessage($"Retrieve \"{destinationFileName}\" timed out waiting for file transfer mutex{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                return false;
            }

            try
            {
                EnsureConnection();

                string message = "";
                if (!OpenFolder(remoteDirectory, ref message))
                {
                    MainWindow.AddTabWindowMessage($"Unable to open folder \"{remoteDirectory}\": {message}{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                    return false;
                }

                _curFileName = destinationFileName;
                string sourceFile = Utility.CombinePath(remoteDirectory, sourceFileName);
                string destFile = Utility.CombinePath(localDirectory, destinationFileName);
                // The loop makes up to _Retries + 1 passes, but it returns on the first pass that
                // finds a live connection. Later passes, with their retry notice, happen only
                // while EnsureConnection keeps failing; for example, _Retries = 2 gives at most 3
                // passes.
                for (int retryCount = 0; retryCount <= _Retries; ++retryCount)
                {
                    string retries = "";
                    if (retryCount > 0)
                    {
                        retries = $" (retry #{retryCount})";
                        if (MainWindow.VerboseMessages)
                        {
                            MainWindow.AddTabWindowMessage($"Retrying retrieval of \"{destinationFileName}\" {retries}.{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default, true);
                        }
                    }

                    if (_ftp != null && EnsureConnection())
                    {
                        bool success = false;
                        if (_showProgress)
                        {
                            // The percent-done delegate is created once and reused for later
                            // transfers.
                            if (_percentDoneMethod == null)
                                _percentDoneMethod = ChilkatFileTransfer.HandlePercentDone;
                            _ftp.setPercentDoneCb(_percentDoneMethod);
                            // The progress window is opened before the download and closed with
                            // its result.
                            MainWindow.StartFileTransferProgress(destinationFileName + retries, localDirectory, MainWindow.PROGRESSBAR_OPERATION.Retrieve, _ControlName);
                            success = _ftp.GetFile(sourceFile, destFile);
                            MainWindow.CloseFileTransferProgress(success);
                        }
                        else
                        {
                            success = _ftp.GetFile(sourceFile, destFile);
                        }

                        if (!success)
                        {
                            string errorMessage = MessageFromLastErrorText(FileTransferErrorContexts.RetrieveFile, sourceFile);
                        }

                        return success;
                    }

                }
                // Reached only when no attempt found a live connection; it reports failure in that
                // case.
                return false;
            }
            catch (Exception ex)
            {
                MainWindow.AddTabWindowMessage($"Retrieve \"{destinationFileName}\" failed: {ex.Message}{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                return false;
            }
            finally
            {
                FileTransferMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Waits up to 3 seconds for GroupRetrieveMutex and returns 0 when it is not acquired,
        /// without invoking the callback. It loads the folder listing, retrieves each plain-named
        /// file under its own name and counts the successes. When includeSubfolders is set it then
        /// recurses into each collected subfolder, adding those counts. The callback, when given,
        /// runs through MainWindow.DoInvoke with the local folder and the total.
        /// </summary>
        protected override int CopyRemoteFolderFiles(string remoteDirectory, string localDirectory,
            bool includeSubfolders, FileTransferComplete? transferCompleteFunction, string taskMessage)
        {
            if (!GroupRetrieveMutex.WaitOne(TimeSpan.FromSeconds(3)))
                return 0;

            EnsureConnection();
            int numRetrieved = 0;
            _folderCopyMessage = "";

            var folders = new List<string>();

            try
            {
                // A failure here returns 0 from inside the try, so the callback is not invoked;
                // the reason stays in _folderCopyMessage.
                if (!GetFolderContents(remoteDirectory, ref _folderCopyMessage))
                {
                    return numRetrieved;
                }

                if (!string.IsNullOrEmpty(taskMessage))
                    MainWindow.AddTabWindowMessage(taskMessage, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default, true);

                for (; _curFolderNode != null; _curFolderNode = _curFolderNode.NextSibling)
                {
                    string fileName = _curFolderNode.InnerText;
                    if (IsFileNode(_curFolderNode))
                    {
                        if (IsPlainEntryName(fileName) && RetrieveFile(remoteDirectory, localDirectory, fileName, fileName))
                        {
                            // When the entry has no dt text, the downloaded file keeps the write
                            // time it got from the download.
                            DateTime dt = DateTime.Now;
                            if (_curFolderNode.Attributes != null)
                            {
                                string? dtXml = _curFolderNode.Attributes[DT_ATTRIBUTE]?.Value;
                                if (!string.IsNullOrEmpty(dtXml))
                                {
                                    dt = Utility.ObtanixParseDateTime(dtXml);
                                    File.SetLastWriteTime(Utility.CombinePath(localDirectory, fileName), dt);
                                }
                            }

                            ++numRetrieved;
                        }

                        continue;
                    }

                    if (IsDirectoryNode(_curFolderNode))
                    {
                        // Subfolders are named from their name attribute when present. Names
                        // starting with "." and "lost+found" are not copied.
                        fileName = _curFolderNode.Attributes?[DIRNAME_ATTRIBUTE]?.Value ?? fileName;
                        if (includeSubfolders && IsPlainEntryName(fileName) && !fileName.StartsWith(".") && !fileName.Equals("lost+found", StringComparison.OrdinalIgnoreCase))
                        {
                            folders.Add(fileName);
                        }

                        continue;
                    }

                    // Entries that are neither file nor dir are traced and skipped.
                    Trace.WriteLine($"Not retrieving unrecognized folder entry type \"{fileName}\".");
                }

                // Subfolders are collected during the walk and copied only afterwards, because
                // each recursive call loads its own listing into the shared cursor. The recursive
                // call reacquires GroupRetrieveMutex on the same thread, which a Mutex allows, and
                // passes a null callback so only the top-level call reports.
                if (includeSubfolders)
                    folders.ForEach(s =>
                    {
                        var subFolderPath = Utility.CombinePath(localDirectory, s);
                        // Directory.CreateDirectory does nothing when the folder already exists.
                        Directory.CreateDirectory(subFolderPath);
                        numRetrieved += CopyRemoteFolderFiles(Utility.CombinePath(remoteDirectory, s), subFolderPath,
                            includeSubfolders, null, "");
                    });

            }
            catch (Exception e)
            {
                // The count so far is still returned, and the callback still runs.
                _folderCopyMessage = e.Message;

            }
            finally
            {
                GroupRetrieveMutex.ReleaseMutex();

            }

            if (transferCompleteFunction != null)
                MainWindow.DoInvoke(new Action(() =>
                    transferCompleteFunction(localDirectory, numRetrieved)
                ));

            return numRetrieved;
        }
        /// <summary>
        /// Uploads localDirectory/sourceFilename to remoteDirectory/destFilename under
        /// FileTransferMutex, with the same 60-second wait and the same mutex release as
        /// RetrieveFile.
        /// </summary>
        protected override bool TransferFile(string remoteDirectory, string localDirectory, string sourceFilename, string destFilename)
        {
            if (!FileTransferMutex.WaitOne(TimeSpan.FromSeconds(60), false))
            {
                MainWindow.AddTabWindowMessage($"Transfer \"{sourceFilename}\" timed out waiting for file transfer mutex{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                return false;
            }

            try
            {
                // Without a connection it returns false and posts no message.
                if (EnsureConnection() && _ftp != null)
                {
                    string message = "";
                    if (!OpenFolder(remoteDirectory, ref message))
                    {
                        MainWindow.AddTabWindowMessage($"Could not open folder \"{remoteDirectory}\" for transferring \"{destFilename}: {MessageFromLastErrorText(FileTransferErrorContexts.FolderExists, remoteDirectory)}.{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                        return false;
                    }

                    string localFile = Utility.CombinePath(localDirectory, sourceFilename);
                    string remoteFile = Utility.CombinePath(remoteDirectory, destFilename);
                    _curFileName = destFilename;
                    // As in RetrieveFile, it returns on the first pass that finds a live
                    // connection; further passes occur only while reconnecting fails.
                    for (int retryCount = 0; retryCount <= _Retries; ++retryCount)
                    {
                        string retries = "";
                        if (retryCount > 0)
                        {
                            retries = $" (retry #{retryCount})";
                            if (MainWindow.VerboseMessages)
                            {
                                MainWindow.AddTabWindowMessage($"Retrying transfer of \"{sourceFilename}\" {retries}.{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default, true);
                            }
                        }

                        if (EnsureConnection() && _ftp != null)
                        {
                            if (_showProgress)
                            {
                                if (_percentDoneMethod == null)
                                    _percentDoneMethod = ChilkatFileTransfer.HandlePercentDone;
                                _ftp.setPercentDoneCb(_percentDoneMethod);
                                MainWindow.StartFileTransferProgress(_curFileName + retries, remoteDirectory, MainWindow.PROGRESSBAR_OPERATION.Transfer, _ControlName);
                            }

                            // When progress is shown, the progress window opened above is closed
                            // after the upload.
                            bool success = _ftp.PutFile(localFile, remoteFile);
                            if (_showProgress)
                                MainWindow.CloseFileTransferProgress(success);
                            return success;
                        }
                    }
                }
                return false;
            }
            finally
            {
                FileTransferMutex.ReleaseMutex();
            }
        }

        #region Private members
        /// <summary>
        /// Null from Clear until the next DoConnect, so every member checks it before use.
        /// </summary>
        Chilkat.Ftp2? _ftp = null;
        XmlDocument? _xmlFolderDocument = null;
        /// <summary>
        /// The single cursor shared by all enumeration methods; a call to one advances it for the
        /// others.
        /// </summary>
        XmlNode? _curFolderNode = null;
        /// <summary>
        /// The raw listing XML that _xmlFolderDocument was loaded from.
        /// </summary>
        string _xmlTreeString = "";
        /// <summary>
        /// Held so that the same progress delegate is handed to the session for each transfer.
        /// </summary>
        Ftp2.PercentDone? _percentDoneMethod = null;
        #endregion
    }
}
