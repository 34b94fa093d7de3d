using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SecureShell
{
    /// <summary>
    /// Base for FTP and SFTP sessions. Static methods look up a live session by a long key and
    /// forward the call to the session's protocol-specific override.
    /// </summary>
    public abstract class ChilkatFileTransfer
    {
        protected const int FileTransferMutexTimeoutSeconds = 60;
        /// <summary>
        /// Maps key to session. Writes take _conversationsMutex, but most reads do not lock.
        /// </summary>
        private static readonly Dictionary<long,ChilkatFileTransfer> _conversations=new ();
        protected static readonly TimeSpan ONE_HOUR=new (1,0,0);
        /// <summary>
        /// A Mutex used with lock acts only as a monitor object here; no WaitOne/ReleaseMutex is
        /// involved.
        /// </summary>
        protected static readonly Mutex _conversationsMutex=new();
        private static readonly Mutex _fileTransferMutex = new();
        private static bool _moreFilesToTransfer;
        protected string _Account;
        protected string _Password;
        protected int _Retries;
        protected Avalonia.Controls.Window _parentWindow;

        public delegate void FileTransferComplete(string destinationFolder, int numFiles);

        /// <summary>
        /// Matched as case-insensitive suffixes, so "log.csv" also matches names such as
        /// "datalog.csv".
        /// </summary>
        public static readonly List<string> LOGFILE_SUFFIXES = new(){ ".log", "log.csv", "log.bak", ".logconfig" };

        protected abstract string Protocol { get; }
        protected string _remoteDirectory = "";
        protected string _curFileName = "";
        protected string _IPAddress = "";
        protected string _ControlName = "";
        protected int _NATPort = 0;
        /// <summary>
        /// Readonly and always false, so Reconnect never short-circuits on it.
        /// </summary>
        protected readonly bool _aborted=false;
        protected bool _showProgress = true;
        protected bool _controlTimeIsUtc = true;
        protected CS_CONNECT_TYPE _connectType = CS_CONNECT_TYPE.UNDECIDED;
        protected readonly Mutex GroupRetrieveMutex=new();
        protected string _folderCopyMessage = "";

        protected abstract bool DoConnect(CS_CONNECT_TYPE connectType, string? IPAddress, string? ControlName,
            int NATPort, string? Account, string? Password, int Retries, ref string message, bool showProgress,
            bool controlTimeIsUtc, Avalonia.Controls.Window parentWindow);

        protected abstract bool IsConnected();

        protected abstract void Disconnect();

        protected abstract int IdleTimeoutMs { get; set; }

        public abstract DateTime? FileDateTime(string filePath);

        protected abstract bool DownloadNextFileMatchingExtensions(string destinationFolder, List<string> extensions,
            bool overwriteIfNewer, ref string downloadedFile, ref string message, ref bool fileDownloaded, FileTransferComplete fileTransferCompleteFunction);

        protected abstract bool CreateFolder(string basePath, string folderName, ref string message);

        protected abstract bool TransferFile(string remoteDirectory, string localDirectory, string localFilename, string remoteFilename);

        protected abstract bool RenameFile(string oldFilepath, string newFilepath, ref string message);

        protected abstract bool OpenFolder(string path, ref string message);

        protected abstract bool RemoteFolderExists(string path, ref string message);

        protected abstract bool GetFolderContents(string path, ref string message);

        protected abstract bool GetNextFileAttributes(ref string fileName, ref string fileSize, ref string fileDate, ref bool isDirectory);

        protected abstract bool RetrieveFile(string remoteDirectory, string localDirectory, string sourceFileName, string destFileName);

        protected abstract int CopyRemoteFolderFiles(string remoteDirectory, string localDirectory, bool includeSubfolders, FileTransferComplete transferCompleteFunction, string taskMessage);

        protected abstract bool DownloadNextDatalogFile(string localDirectory, string controlName, List<string> extensions, bool useDateFolder,
            bool datalogFilenamesNotLocalized, ref string filename, ref string originalFilename, ref string failureMessage, ref bool fileDownloaded, List<string> candidateFiles);

        protected abstract bool DownloadNextNewNonLogFile(string localDirectory, string? controlName, ref string fileName, ref string message, ref bool fileDownloaded);

        protected abstract bool RewindDownloadFolder();

        protected abstract bool RemoveFile(string remoteDirectory, string fileName, ref string message);

        protected abstract bool RemoveRemoteDirectory(string remoteDirectory, ref string message);

        protected abstract bool RemoteFileExists(string remoteDirectory, string fileName, ref DateTime fileDt);

        protected abstract string LastChilkatErrorText();

        //////////////////////////////////////////////////////////////////////////
        // RegisterConversation
        //
        /// <summary>
        /// add a new (pre-establsihed) Connection to the members connections dictionary.
        /// Returns the key of the new dictionary entry.
        /// </summary>
        /// <param name="conversation"></param>
        /// <returns></returns>
        private static long RegisterConversation(ChilkatFileTransfer conversation)
        {
            // Keys start from the current tick count, so they are positive and increase over time;
            // 0 is left free as the "no connection" value returned on failure.
            long  key=DateTime.Now.Ticks;
            // Skips forward on a collision, e.g. two registrations in the same tick get ticks and
            // ticks+1. This probe runs inside the lock.
            try
            {
                lock (_conversationsMutex)
                {
                    while(_conversations.ContainsKey(key))
                        key++;
                    _conversations.Add(key,conversation);
                }
                return key;
            }
            catch{
                // The Add throws on a duplicate key; callers then get 0, the same value as a
                // failed connect.
                return 0;
            }
        }



        //////////////////////////////////////////////////////////////////////////
        // MoreFilesToTransfer property
        //
        /// <summary>
        /// returns true if background task is continuing to transfer files
        /// </summary>
        public static bool MoreFilesToTransfer => _moreFilesToTransfer;


        /////////////////////////////////////////////////////////////////////////////
        // Connect function
        //
        /// <summary>
        /// Creates and initiates a connection over the specified protocol/socket,
        /// using the specified parameters.
        /// </summary>
        /// <param name="connectType"></param>
        /// <param name="IPAddress"></param>
        /// <param name="ControlName"></param>
        /// <param name="NATPort"></param>
        /// <param name="Account"></param>
        /// <param name="Password"></param>
        /// <param name="Retries"></param>
        /// <param name="message"></param>
        /// <param name="showProgress"></param>
        /// <returns></returns>
        public static long Connect(CS_CONNECT_TYPE connectType, string IPAddress, string ControlName, int NATPort, string Account, string Password, int Retries,
            ref string message, bool showProgress, bool controlTimeIsUtc, Avalonia.Controls.Window parentWindow)
        {
            // Every connect type other than TCP_FTP, including UNDECIDED, creates an SFTP session.
            ChilkatFileTransfer newConversation = connectType == CS_CONNECT_TYPE.TCP_FTP ? new Ftp() : (ChilkatFileTransfer)new Sftp();
            {
                if (newConversation.DoConnect(connectType,IPAddress,ControlName,NATPort,Account,Password,Retries,ref message,showProgress,
                        controlTimeIsUtc,parentWindow))
                {
                    return RegisterConversation(newConversation);
                }

                // 0 signals failure; every keyed method treats 0 as unknown.
                return 0;
            }
        }


        /////////////////////////////////////////////////////////////////////////
        // MakeFileReadable method
        //
        /// <summary>
        /// Downloaded files will have read-only permissions in Windows so that
        /// we can check for this condition to signal that the copy is
        /// succesfully completed.
        /// </summary>
        /// <param name="filePath"></param>
        protected static void MakeFileReadable(string filePath)
        {
            // No effect off Windows.
            if (OperatingSystem.IsWindows())
            {
                var fileInfo = new FileInfo(filePath);

                if (!fileInfo.Exists)
                    throw new FileNotFoundException("File not found", filePath);

                var fs =fileInfo.GetAccessControl();

                // If the current user has no SID the rule is built with an empty identity, which
                // the access rule constructor rejects.
                var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
                // Adds an allow-Read rule for the current user to the existing ACL; other rules
                // are kept.
                fs.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,
                    System.Security.AccessControl.FileSystemRights.Read,
                    System.Security.AccessControl.AccessControlType.Allow));
                fileInfo.SetAccessControl(fs);
            }
        }


        /////////////////////////////////////////////////////////////////////////
        // IsFileWriteOnly method
        //
        /// <summary>
        /// Detect write-only read permission. Downloaded files in Windows have
        /// write-only permissions while the FTP client is
        /// downloading/transferring.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>true if the file has write-only permission (Windows is
        /// copying the file), false otherwise (always false in Linux)</returns>
        protected static bool IsFileWriteOnly(string filePath)
        {
            if (OperatingSystem.IsWindows())
            {
                bool readSucceeded = false;
                bool writeSucceeded = false;

                // Check for read access
                try
                {
                    // A file that cannot be opened for reading or writing, such as a missing or
                    // locked one, gives false, since both flags are then false.
                    using (File.Open(filePath, FileMode.Open, FileAccess.Read))
                    {
                        readSucceeded = true;
                    }
                }
                catch
                {
                    readSucceeded = false;
                }

                // Check for write access
                try
                {
                    // Opening for write does not truncate or change the file; FileMode.Open keeps
                    // its contents.
                    using (File.Open(filePath, FileMode.Open, FileAccess.Write))
                    {
                        writeSucceeded = true;
                    }
                }
                catch
                {
                    writeSucceeded = false;
                }

                // Check for write-only condition
                return writeSucceeded && !readSucceeded;
            }
            else
            {
                return false;
            }
        }





        //////////////////////////////////////////////////////////////////////////
        // Reconnect function
        //
        /// <summary>
        /// reestablish connection after not having Connected to the given control
        /// </summary>
        protected bool Reconnect()
        {
            string message = "";
            // Reuses the parameters saved by the last DoConnect, so DoConnect must store them for
            // this to work.
            return !_aborted &&
                   DoConnect(_connectType, _IPAddress, _ControlName, _NATPort, _Account, _Password, _Retries,
                       ref message, _showProgress, _controlTimeIsUtc, _parentWindow);
        }


        //////////////////////////////////////////////////////////////////////////
        // EnsureConnection function
        //
        /// <summary>
        /// called from derived decendent of the same name - this base class function
        /// ensures that the connection is reestablished if lost.
        /// </summary>
        protected bool EnsureConnection()
        {
            if (!this.IsConnected())
            {
                bool retVal = Reconnect();
                return retVal;
            }

            return true;
        }

        //////////////////////////////////////////////////////////////////////////
        // EnsureConnection function
        //
        /// <summary>
        /// Reestablish a TCP connection if it's been lost. This function is a wrapper for the
        /// EnsureConnection function defined in either the Ftp or Sftp classes.
        /// </summary>
        /// <param name="key">long int connection key</param>
        public static bool EnsureConnection(long key)
        {
            // The lookup happens without the lock, so a concurrent Disconnect can remove the key
            // between the check and the read.
            if (key > 0 && _conversations.ContainsKey(key))
               return _conversations[key].EnsureConnection();

            return false;
        }



        //////////////////////////////////////////////////////////////////////////
        // IsConnected function
        //
        /// <summary>
        /// test whether socket is connected
        /// </summary>
        /// <param name="key"></param>
        /// <returns>true if connected</returns>
        public static bool IsConnected(long key)
        {
            if(key>0 && _conversations.ContainsKey(key))
                return _conversations[key].IsConnected();

            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // Disconnect function
        //
        /// <summary>
        /// close a connection, notifying host
        /// </summary>
        /// <param name="key"></param>
        public static void Disconnect(long key)
        {
            // Disconnect happens inside the lock so no other registration or removal interleaves;
            // an unknown key is ignored.
            lock (_conversationsMutex)
            {
                if (_conversations.ContainsKey(key))
                {
                    ChilkatFileTransfer c = _conversations[key];
                    c.Disconnect();
                    _conversations.Remove(key);
                }
            }
        }


        //////////////////////////////////////////////////////////////////////////
        // GetIdleTimeout function
        //
        /// <summary>
        /// retrieve the timeout value for the connection
        /// </summary>
        /// <param name="key"></param>
        /// <returns>timeout in ms</returns>
        public static int GetIdleTimeoutMs(long key)
        {
            if(key>0 && _conversations.ContainsKey(key))
                return _conversations[key].IdleTimeoutMs;

            return 0;
        }


        //////////////////////////////////////////////////////////////////////////
        // SetIdleTimeoutMs function
        //
        /// <summary>
        /// change the timeout value for the connection
        /// </summary>
        /// <param name="key"></param>
        /// <param name="ms">timeout in ms</param>
        public static int SetIdleTimeoutMs(long key, int ms)
        {
            if(key>0 && _conversations.ContainsKey(key))
            {
                _conversations[ key].IdleTimeoutMs = ms;
            }

            // Always 0, whether or not the key was found.
            return 0;
        }




        //////////////////////////////////////////////////////////////////////
        // FileDateTime function
        //
        /// <summary>
        /// Read date stamp on control for given file.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="filePath"></param>
        public static DateTime? GetFileDateTime(long key, string filePath)
        {
            if (key > 0 && _conversations.ContainsKey(key))
                return _conversations[key].FileDateTime(filePath);

            return null;
        }


        /////////////////////////////////////////////////////////////////////////
        // Protected members
        /////////////////////////////////////////////////////////////////////////
        protected static Mutex FileTransferMutex => _fileTransferMutex;


        //////////////////////////////////////////////////////////////////////////
        // HandlePercentDone function
        //
        public static void HandlePercentDone(int percentDone, out bool abort)
        {
            // The abort flag is read before the progress update so the caller sees the user's
            // latest cancel request.
            abort = ZalvaniaManager.MainWindow.FileXferAborted;

            ZalvaniaManager.MainWindow.SetFileTransferProgress(percentDone);
            // 100% closes the progress window; a transfer that never reports 100 leaves it open.
            if (percentDone > 99)
            {
                ZalvaniaManager.MainWindow.CloseFileTransferProgress(true, "");
            }
        }

        protected static DateTime DoControlTimeToPCTime(DateTime controlTime, bool controlTimeIsUTC, bool fileTimeIsLocal = false)
        {
            // Uses the PC's current offset, not the offset at the file's date, so stamps from the
            // other side of a DST change are an hour out; callers allow ±1 hour for that.
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            var retval = controlTime;

            if (!controlTimeIsUTC)
            {
                // Control local time to UTC, e.g. 12:00 on a +02:00 PC gives 10:00.
                retval -= offset;
            }

            if (fileTimeIsLocal)
            {
                // Undoes the shift above when the file time is to be kept as local; with both
                // flags true the value is returned unchanged.
                retval += offset;
            }

            return retval;
        }
        
        protected static bool IsNewer(DateTime ts1, DateTime ts2)
        {
            // Stamps in 2038 or later are never treated as newer, so such files are not
            // re-downloaded.
            if (ts1.Year >= 2038) // stamp is huge...
            {
                return false; // this overrides daylight savings time 'hour slipage' that may
                              // occur in windows file system
            }
            else
            {
                return ts1 > ts2;   // creates 'false' on daylight savings time 'hour slips'
            }
        }


        /// <summary>
        /// The default "777" gives read, write and execute to everyone. Arguments are split on
        /// spaces, so "-R 755" becomes two arguments.
        /// </summary>
        protected static bool LinuxSetFilePermissions(string filePath, string arguments = "777")
        {
            try
            {
                // Absolute path, so it only works where chmod lives at /usr/bin/chmod; any
                // failure, including a missing binary, returns false.
                var startInfo = new ProcessStartInfo("/usr/bin/chmod");
                foreach (var argument in (arguments ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    startInfo.ArgumentList.Add(argument);
                startInfo.ArgumentList.Add(filePath);

                using (Process process = System.Diagnostics.Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// No zero padding, e.g. 5 March 2024 gives "2024-3-5", so such names do not sort by date
        /// as text.
        /// </summary>
        public static string DateAsFileNameComponent(DateTime date) =>
            string.Format($"{date.Year}-{date.Month}-{date.Day}");

        /// <summary>
        /// E.g. "2024-3-5 9.7.3" followed by the time-zone suffix; dots instead of colons keep the
        /// name valid on Windows.
        /// </summary>
        public static string DateTimeAsFileNameComponent(DateTime date, bool datalogFilenamesNotLocalized) =>
                string.Format($"{ChilkatFileTransfer.DateAsFileNameComponent(date)} {date.Hour}.{date.Minute}.{date.Second}" +
                              $"{Utility.TimezoneSuffix(datalogFilenamesNotLocalized)}");


        //////////////////////////////////////////////////////////////////////////
        // FilenameMatchesExtensions function
        //
        /// <summary>
        /// tests for one of the given extensions in a filename
        /// </summary>
        /// <param name="name"></param>
        /// <param name="extensions"></param>
        /// <returns></returns>
        protected static bool FilenameMatchesExtensions(string name, List<string> extensions) => 
            extensions.Exists(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));




        //////////////////////////////////////////////////////////////////////////
        // DownloadNextFileMatchingExtensions function
        //
        /// <summary>
        /// if 'extensions' is specified, this walks the file list on the control until either
        /// a file with one of the given extensions is found, or there are no more files
        /// in the listing.
        /// If 'extensions' is 0-length, then only the earliest file in the listing is
        /// considered, regardless of filename extension - this filename will usually be '.', ie: fileExtension=".";
        /// Each of these will copy the file to 'destinationFolder', or open a client/receive
        /// the file depending on the connection type.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="destinationFolder"></param>
        /// <param name="extensions"></param>
        /// <returns></returns>
        public static bool DownloadNextFileMatchingExtensions(long key, string destinationFolder, List<string> extensions, bool overwriteIfNewer,
            ref string downloadedFile, ref string message, ref bool fileDownloaded, FileTransferComplete fileTransferCompleteFunction)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].DownloadNextFileMatchingExtensions(destinationFolder, extensions, overwriteIfNewer,
                    ref downloadedFile, ref message, ref fileDownloaded, fileTransferCompleteFunction );
            }

            message = "Conversation not found";
            return false;
        }


        /// <summary>
        /// Stamps outside 2000–2037 count as unreliable; FileWithMatchingNameAndDateExists then
        /// treats the local copy as a match so it is not downloaded again.
        /// </summary>
        private static bool InvalidDateTime(DateTime ts) => ts.Year < 2000 || ts.Year >= 2038;
        

        //////////////////////////////////////////////////////////////////////////
        // FileWithMatchingNameAndDateExists function
        //
        /// <summary>
        /// convenience function useful to check if a file is already present in a target directory
        /// </summary>
        /// <param name="destinationFileName"></param>
        /// <param name="controlFileDateTime"></param>
        /// <param name="controlTimeIsUTC"></param>
        /// <param name="fileTimeIsLocal">true if the control time of the file in question should be treated as local
        /// time of the control. Otherwise this function converts the control time to UTC prior to evaluating</param>
        /// <returns>true if the file with the same date and time exists at 'destinationFileName'</returns>
        protected static bool FileWithMatchingNameAndDateExists(string destinationFileName, DateTime controlFileDateTime,
            bool controlTimeIsUTC, bool fileTimeIsLocal = false)
        {
            if (File.Exists(destinationFileName))
            {
                // Converted before comparing, since the local stamp below is in PC local time.
                controlFileDateTime = DoControlTimeToPCTime(controlFileDateTime, controlTimeIsUTC, fileTimeIsLocal);
                
                DateTime localFileDateTime = File.GetLastWriteTime(destinationFileName);
                // Equality is exact to the tick, apart from the ±1 hour DST allowance; a mismatch
                // of only seconds counts as different.
                if (InvalidDateTime(controlFileDateTime) ||
                    localFileDateTime == controlFileDateTime ||                          // two files stamps must match
                    localFileDateTime + ONE_HOUR == controlFileDateTime ||                          // account for daylight savings time
                    localFileDateTime - ONE_HOUR == controlFileDateTime)
                {
                    return true;
                }
                else if (destinationFileName.EndsWith(FileCollectionService.EVENTLOG_FILENAME,StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool FileWithMatchingNameAndDateExists(string destinationFileName, long controlFileTime,
               int iControlTimeIsUTC, int iFileTimeIsLocal)
        {
            bool controlTimeIsUTC = iControlTimeIsUTC != 0;
            bool fileTimeIsLocal = iFileTimeIsLocal != 0;
            // controlFileTime is a Windows FILETIME (100 ns ticks since 1601); the result has Kind
            // Utc, and the flags then decide the shift.
            DateTime dt= DateTime.FromFileTimeUtc(controlFileTime);
            return FileWithMatchingNameAndDateExists(destinationFileName,dt, controlTimeIsUTC,fileTimeIsLocal);
        }



        //////////////////////////////////////////////////////////////////////////
        // CreateFolder function
        //
        /// <summary>
        /// creates a folder with the given name on the control
        /// </summary>
        /// <param name="key"></param>
        /// <param name="basePath"></param>
        /// <param name="folderName"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool CreateFolder(long key, string basePath, string folderName, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].CreateFolder(basePath, folderName, ref message);
            }

            message = "Conversation not found";
            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // TransferFile function
        //
        /// <summary>
        /// send a file to the client - usually used for uploading service packs
        /// </summary>
        /// <param name="key"></param>
        /// <param name="remoteDirectory"></param>
        /// <param name="localFilename"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool TransferFile(long key, string remoteDirectory, string localDirectory, string localFilename, string remoteFilename, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                // Fire-and-forget: true means the upload was queued, not that it worked; the
                // result of the inner TransferFile is discarded.
                Task.Run(() =>
                {
                    _conversations[key].TransferFile(remoteDirectory, localDirectory, localFilename,remoteFilename);
                });
                return true;
            }

            message = "Conversation not found";
            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // RenameFile function
        //
        /// <summary>
        /// Rename a file on the control
        /// </summary>
        /// <param name="key">socket key</param>
        /// <param name="oldFilepath">path of file to be renamed</param>
        /// <param name="newFilepath">new path </param>
        /// <param name="message">return value: failure message if the new name is not accepted</param>
        /// <returns></returns>
        public static bool RenameFile(long key,string oldFilepath, string newFilepath, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].RenameFile(oldFilepath, newFilepath, ref message);
            }

            message = "Conversation not found";
            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // OpenFolder function
        //
        /// <summary>
        /// change the current path to a new location on the control
        /// </summary>
        /// <param name="key"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool OpenFolder(long key, string path, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].OpenFolder(path,ref message);
            }

            message = "Conversation not found";
            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // RemoteFolderExists function
        //
        /// <summary>
        /// check if the given folder exists on the remote control
        /// </summary>
        /// <param name="key"></param>
        /// <param name="path"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool RemoteFolderExists(long key, string path, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].RemoteFolderExists(path,ref message);
            }

            message = "Conversation not found";
            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // GetFolderContents function
        //
        /// <summary>
        /// Get a directory listing on various attributes (size, date, ...) of the
        /// current folder on the control.
        /// Use '.' to refer to the current folder.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="message"></param>
        /// <returns>true if successful</returns>
        public static bool GetFolderContents(long key, string path, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                // No message is set for an unknown key, unlike most methods here.
                var ok=_conversations[key].GetFolderContents(path,ref message);
                return ok;
            }

            return false;
        }

        public static bool GetNextFileAttributes(long key, ref string fileName, ref string fileSize, ref string fileDate, ref bool isDirectory)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].GetNextFileAttributes(ref fileName, ref fileSize, ref fileDate, ref isDirectory);
            }

            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // RetrieveFile function
        //
        /// <summary>
        /// copy a source file to the destination folder if anything goes wrong
        /// during the copy, the copy operation is considered aborted when it is
        /// assumed that we will try to copy the same files during the next major
        /// frame.
        /// If the copy succeeds, the destination file is tested to see if the
        /// copy was truncated, resulting in a change in the "read-write+execute"
        /// attributes of the file. If a truncation is discovered, the file is deleted and
        /// the copy is considered failed.
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="destinationFolder"></param>
        /// <param name="sourceFileName"></param>
        /// <param name="destinationFileName"></param>
        /// <returns>true if the remote file is successfully retrieved</returns>
        public static bool RetrieveFile(long key, string remoteDirectory, string localDirectory, string sourceFileName, string destFileName)
        {
            if (_conversations.ContainsKey(key))
            {
                // Returns once queued, not after the download finishes; success is not reported
                // back here.
                Task.Run(() => _conversations[key].RetrieveFile(remoteDirectory, localDirectory, sourceFileName, destFileName));
                return true;
            }

            return false;
        }





        //////////////////////////////////////////////////////////////////////////
        // CopyRemoteFolderFiles function
        //
        /// <summary>
        /// Copy all files in the current remote (control) folder to the local folder (if not already present)
        /// </summary>
        /// <param name="key"></param>
        /// <param name="remoteDirectory"></param>
        /// <param name="localDirectory"></param>
        /// <param name="taskMessage"></param>
        /// <returns></returns>
        public static bool CopyRemoteFolderFiles(long key, string remoteDirectory, string localDirectory,
            bool includeSubfolders, FileTransferComplete transferCompleteFunction, string taskMessage="")
        {
            if (_conversations.ContainsKey(key))
            {
                // Runs in the background; completion is reported only through
                // transferCompleteFunction.
                Task.Run(() => _conversations[key].CopyRemoteFolderFiles(remoteDirectory, localDirectory, includeSubfolders,
                    transferCompleteFunction,taskMessage));
                return true;
            }

            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // NextDatalogFile function
        //
        /// <summary>
        /// Download the earliest file remaining on the GRiD control to
        /// *localDirectory*, if the file remaining on the control is with one
        /// of the file extensions given in 'extensions'. Otherwise, progress
        /// to the next file on the GRiD and try again, until either there are
        /// no more candidate files, or a candidate file is successfully
        /// retrieved from the control and put in 'localDirectory'.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="localDirectory"></param>
        /// <param name="controlName"></param>
        /// <param name="extensions"></param>
        /// <param name="useDateFolder"></param>
        /// <param name="datalogFilenamesNotLocalized"></param>
        /// <param name="filename"></param>
        /// <param name="originalFilename"></param>
        /// <param name="failureMessage"></param>
        /// <param name="fileDownloaded">there may be no candidate files remaining on the control - that is when this is set false. 
        ///                         This information is separate from the return function, since it also is false
        ///                         if there are problems with the connection to the control</param>
        /// <returns></returns>
        public static bool DownloadNextDatalogFile(long key, string localDirectory, string controlName, List<string> extensions, bool useDateFolder,
            bool datalogFilenamesNotLocalized, ref string filename, ref string originalFilename, ref string failureMessage, ref bool fileDownloaded, List<string> candidateFiles)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }

            return _conversations[key].DownloadNextDatalogFile(localDirectory, controlName, extensions, useDateFolder,
                datalogFilenamesNotLocalized, ref filename, ref originalFilename, ref failureMessage, ref fileDownloaded, candidateFiles);
        }

        //////////////////////////////////////////////////////////////////////////
        // DownloadNextNewNonLogFile function
        //
        public static bool DownloadNextNewNonLogFile(long key, string localDirectory, string controlName, ref string fileName,
            ref string message, ref bool fileDownloaded)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }

            return _conversations[key].DownloadNextNewNonLogFile(localDirectory, controlName, ref fileName, ref message, ref fileDownloaded);
        }

        //////////////////////////////////////////////////////////////////////////
        // RewindDownloadFolder function
        //
        public static bool RewindDownloadFolder(long key)
        {
            if (!_conversations.ContainsKey(key))
                return false;

            return _conversations[key].RewindDownloadFolder();
        }




        //////////////////////////////////////////////////////////////////////////
        // RemoveFile function
        //
        /// <summary>
        /// delete the named file from the control
        /// </summary>
        /// <param name="key"></param>
        /// <param name="remoteDirectory"></param>
        /// <param name="fileName"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool RemoveFile(long key, string remoteDirectory, string fileName, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].RemoveFile(remoteDirectory, fileName,ref message);
            }

            message = "Conversation not found";
            return false;
        }


        //////////////////////////////////////////////////////////////////////////
        // RemoveRemoteDirectory function
        //
        /// <summary>
        /// delete the named folder (which must be empty) from the control
        /// </summary>
        /// <param name="key"></param>
        /// <param name="remoteDirectory"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool RemoveRemoteDirectory(long key, string remoteDirectory, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].RemoveRemoteDirectory(remoteDirectory, ref message);
            }

            message = "Conversation not found";
            return false;
        }




        public static bool RemoteFileExists(long key, string remoteDirectory, string fileName, ref DateTime fileDt)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key].RemoteFileExists(remoteDirectory, fileName, ref fileDt);
            }

            return false;
        }




        //////////////////////////////////////////////////////////////////////////
        // TransferFolderTree function
        //
        /// <summary>
        /// Recursively traverse a given folder tree, transferring files one by one from the local system to the
        /// remote control. (The file with the given name will be uploaded to the control). If files are encountered
        /// while recursing subfolders, the connection will upload those files also.
        /// </summary>
        private bool TransferFolderTree(string localFolder, string remoteFolder, bool rootCall)
        {
            var message="";
            bool failed = false;

            // Stays true until the outer call ends or any level fails, for callers polling
            // MoreFilesToTransfer.
            if (rootCall)
                _moreFilesToTransfer = true;
            if (!RemoteFolderExists(remoteFolder, ref message))
            {
                string? parentFolder = Utility.GetDirectoryName(remoteFolder);
                if (!string.IsNullOrEmpty(parentFolder))
                {
                    // Creates only the last path segment, so the parent must already exist on
                    // the control.
                    if (!CreateFolder(parentFolder, Path.GetFileName(remoteFolder), ref message))
                    {
                        ZalvaniaManager.MainWindow.AddTabWindowMessage(
                            $"Unable to create remote folder '{remoteFolder}': {message}{Environment.NewLine}",
                            ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                            ZalvaniaManager.MainWindow.TargetWindow.Both,
                            ZalvaniaManager.MainWindow.TextColorType.Error, true);
                        return false;
                    }
                }
            }

            // The return value is ignored; a failed change of folder shows up as failed file
            // transfers below.
            OpenFolder(remoteFolder, ref message);


            // transfer any files in this folder
            Directory.GetFiles(localFolder).ToList().ForEach(filePath =>    // send files located in this folder to the control folder
            {
                // ForEach cannot break, so once a file fails the rest are skipped this way.
                if (failed)
                    return;

                var fileName = Path.GetFileName(filePath);
                if (TransferFile(remoteFolder, localFolder, fileName, fileName))
                {
                    if(ZalvaniaManager.MainWindow.VerboseMessages)
                        ZalvaniaManager.MainWindow.AddTabWindowMessage(
                            $"Finished calling TransferFile for '{fileName}' from '{localFolder}' to '{remoteFolder}'.{Environment.NewLine}",
                            ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                            ZalvaniaManager.MainWindow.TargetWindow.Both,
                            ZalvaniaManager.MainWindow.TextColorType.Default, true);
                }
                else
                {
                    failed = true;
                    ZalvaniaManager.MainWindow.AddTabWindowMessage(
                        $"Failed to transfer '{fileName}' from '{localFolder}' to '{remoteFolder}'.{Environment.NewLine}",
                        ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                        ZalvaniaManager.MainWindow.TargetWindow.Both,
                        ZalvaniaManager.MainWindow.TextColorType.Error, true);
                }
            });


            //   process each subfolder (recursively call this function with each subfolder),
            // skipping any "Compatibility" folder.
            if (!failed)
            {
                Directory.GetDirectories(localFolder).ToList().ForEach(folderPath =>
                {
                    var name = Path.GetFileName(folderPath);
                    // "Compatibility" folders, in any letter case, are never uploaded.
                    if (!name.Equals("Compatibility", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Subfolders are passed rootCall=false: each creates its remote folder,
                        // and only the outer call closes the progress window on success.
                        if (!TransferFolderTree(Utility.CombinePath(localFolder, name, ""), Utility.CombinePath(remoteFolder, name, ""), false))
                        {
                            failed = true;
                        }
                    }
                });
            }

            // The non-short-circuit | makes no difference here because both sides are plain bools.
            if (rootCall | failed)
            {
                _moreFilesToTransfer = false;
                if (failed)
                {
                    ZalvaniaManager.MainWindow.CloseFileTransferProgress(
                        false, "Failed to transfer all service pack files to " + _ControlName + "." + Environment.NewLine);
                }
                else
                {
                    ZalvaniaManager.MainWindow.CloseFileTransferProgress(
                        true, "Finished transferring service pack files to " + _ControlName + "..." + Environment.NewLine);
                }
            }

            return !failed;
        }


        public static bool TransferFolderTree(long key, string localFolder, string remoteFolder)
        {
            if (_conversations.ContainsKey(key))
            {
                bool result = true;
                Task.Run(() =>
                {
                    // The outer call is made with rootCall=true, so the top remote folder is
                    // created if missing.
                    result = _conversations[key].TransferFolderTree(localFolder, remoteFolder, true);
                });
                // Returns before the task finishes, so this is almost always the initial true;
                // failures are only shown in the window.
                return result;
            }

            return false;
        }

        private string FileNameFromItemString(string itemString)
        {
            var str = itemString;
            // Strings without a comma, e.g. a plain file name, are returned unchanged.
            if (!string.IsNullOrEmpty(itemString))
            {
                int pos = itemString.IndexOf(',');
                if (pos >= 0)
                {
                    // "(\"<context>\", \"<filename>\")"; extract <filename>
                    return itemString.Substring(pos+1).Trim(new[]{ ' ', '(', ')' });
                }
            }
            return str;
        }


        protected enum FileTransferErrorContexts
        {
            None=0,
            Connect,
            FileExists,
            FolderExists,
            CreateFile,
            CreateFolder,
            DeleteFile,
            DeleteFolder,
            RenameFile,
            RetrieveFile,
            TransferFile
        }

        protected string MessageFromLastErrorText(FileTransferErrorContexts context, string item)
        {
            var str = LastChilkatErrorText();

            if (!string.IsNullOrEmpty(str))
            {
                switch (context)
                {
                    case FileTransferErrorContexts.DeleteFolder:
                        // This check is case-sensitive, unlike the checks in the next case group.
                        if (str.Contains("NOT_EMPTY"))
                        {
                            str = "\"" + item + "\" folder is not empty.";
                        }
                        else if (str.Contains("FILE_NOT_FOUND"))
                        {
                            str = "\"" + item + "\" folder not found on the control.";
                        }
                        break;
                    case FileTransferErrorContexts.FileExists:
                    case FileTransferErrorContexts.FolderExists:
                    case FileTransferErrorContexts.DeleteFile:
                    case FileTransferErrorContexts.RetrieveFile:
                        if (str.Contains("FILE_NOT_FOUND", StringComparison.OrdinalIgnoreCase) || str.Contains("No such file", StringComparison.OrdinalIgnoreCase))
                        {
                            str = "\"" + item + "\" not found on the control.";
                        }
                        else if (str.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
                        {
                            str = $"{context}: {"Permission denied"} for \"" + item + "\".";
                        }
                        else
                        {
                            str = $"{context}(\"" + item + "\") failed!";
                        }
                        break;
                    case FileTransferErrorContexts.Connect:
                        // Connect errors keep the raw library text.
                        break;

                    case FileTransferErrorContexts.CreateFile:
                    case FileTransferErrorContexts.CreateFolder:
                    case FileTransferErrorContexts.RenameFile:
                        // Every failure in these contexts is reported as a permission problem,
                        // whatever the library text says.
                        str = $"Permission denied to {context} \"{this.FileNameFromItemString(item)}\" on control.";
                        break;
                    case FileTransferErrorContexts.TransferFile:
                        str = $"Permission denied to write file \"{this.FileNameFromItemString(item)}\" to control.";
                        break;
                }
            }

            // str is only null if LastChilkatErrorText returns null; an empty string is passed
            // through unchanged.
            return str ?? "Unknown error!";
        }

        /// <summary>
        /// Produces the "(a, b)" form that FileNameFromItemString takes apart.
        /// </summary>
        protected static string ArgumentPair(string arg1, string arg2) => $"({arg1}, {arg2})";

        protected bool IsCollectionWorthy(string filename)
        {
            // Ignore hidden files
            return !filename.StartsWith(".");
        }


    }
}
