/*
 * Keeps Chilkat SFTP sessions in a static dictionary under Int64 keys, so native callers (the
 * IntPtr overloads) and managed callers can upload, download, list, create and delete files on a
 * remote host. Connect builds a session, stores it under a tick-based key and returns that key, or
 * 0 on failure. Each key-taking static method looks the key up and hands off to a private instance
 * method, and the IntPtr overloads copy the text result into an unmanaged ASCII buffer. Each
 * session keeps its connection settings for _Reconnect, plus a listing and cursor.
 * GetFolderContents fills them, GetNextFileAttributes and the DownloadNext methods step through
 * them, and RewindDownloadFolder resets them. Disconnect removes the key for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Resources;
using System.Security.Principal;
using System.Globalization;

namespace SecureShell
{
    /// <summary>
    /// Connect creates one instance per successful session, and the static methods reach it only
    /// through _conversations.
    /// </summary>
    public class Sftp
    {
        #region Private Fields

        /// <summary>
        /// Every _Connect call, including each reconnect, replaces this with a new Chilkat object
        /// and attaches the event handlers to that new object.
        /// </summary>
        private Chilkat.SFtp _sftp;
        /// <summary>
        /// Set true only when a full connect succeeds. While it is false, the instance methods that
        /// check it return false without touching _sftp.
        /// </summary>
        private Boolean _connected;
        /// <summary>
        /// Set by _OpenFolder and _GetFolderContents, always with a trailing "/". The DownloadNext
        /// methods download from this folder, so they rely on an earlier GetFolderContents.
        /// </summary>
        private string _remoteDirectory = "";
        /// <summary>
        /// Copied from the Connect argument. It governs uploads and the event handlers, while
        /// _RetrieveFile uses its own showProgress parameter instead.
        /// </summary>
        private bool _showProgress = true;
        /// <summary>
        /// Listing of the last folder read by _GetFolderContents. _directoryIndex is the next entry
        /// the cursor-based methods will read.
        /// </summary>
        private Chilkat.SFtpDir _directoryListing;
        private Int32 _directoryIndex;
        /// <summary>
        /// Created lazily by the first transfer that shows progress. Uploads keep it for reuse,
        /// while _RetrieveFile sets it back to null when it finishes.
        /// </summary>
        private SftpProgress _progress;

        #endregion

        #region Public Constants

        /// <summary>
        /// Backslash forms are used for local Windows paths and SlashString for remote paths.
        /// </summary>
        public const char BackSlashChar = '\\';
        public const string BackSlashString = "\\";
        public const string SlashString = "/";

        private const string IS_EMPTY = " is empty";
        private const Int32 PERMIT_NOTHING = 0x0;
        /// <summary>
        /// _CopyRemoteFolderFiles copies a file only when all of these bits are set. For example,
        /// permissions 0x1A4 &amp; 0x124 = 0x124, so the file is copied, but 0x180 &amp; 0x124 =
        /// 0x100, so it is skipped.
        /// </summary>
        private const Int32 PERMIT_ALL_R = 0x124;
        private const Int32 PERMIT_ALL_RWX = 0x1FF;

        #endregion

        /// <summary>
        /// A NAT port of 0 selects Shell.DirectSecureShellPort, and any other value is used as
        /// given.
        /// </summary>
        Int32 SftpPort
        {
            get
            {
                return _NATPort == 0 ? Shell.DirectSecureShellPort : _NATPort;
            }
        }

        /// <summary>
        /// Progress and abort only take effect when progress is shown and a progress form exists.
        /// Setting _aborted also stops later steps of folder transfers and reconnects, not just the
        /// current transfer. Each new transfer or retrieval clears it again.
        /// </summary>
        private void Sftp_OnPercentDone(object sender, Chilkat.PercentDoneEventArgs args)
        {
            if (_showProgress && _progress != null)
            {
                _progress.SetProgress(args.PercentDone);
                if (_progress.AbortSelected)
                {
                    // Setting args.Abort makes Chilkat cancel the running operation. The transfer
                    // call then returns false, and the retry loops check AbortSelected so they
                    // report an abort instead of retrying.
                    args.Abort = true;
                    _aborted = true;
                }
            }
        }

        /// <summary>
        /// Repeats the abort part of Sftp_OnPercentDone without updating the progress bar.
        /// </summary>
        private void Sftp_OnAbortCheck(object sender, Chilkat.AbortCheckEventArgs args)
        {
            if (_showProgress && _progress != null)
            {
                if (_progress.AbortSelected)
                {
                    args.Abort = true;
                    _aborted = true;
                }
            }
        }

        /// <summary>
        /// _Connect stores the values in these fields so that _Reconnect can rebuild the session
        /// with the same arguments.
        /// </summary>
        private string _IPAddress;
        private string _ControlName;
        private Int32 _NATPort;
        private string _Account;
        private string _Password;
        private Int32 _Retries;

        private bool _aborted;

        /// <summary>
        /// Kept only so that _Reconnect can pass them back into _Connect.
        /// </summary>
        private CS_CONNECT_TYPE _connectType;
        private IntPtr _hwndParent;

        /// <summary>
        /// Drops the old session, then reruns _Connect with the saved settings, which creates a new
        /// Chilkat object. When an abort is pending it makes no attempt and returns false. The
        /// reconnect message is thrown away, so callers see only the result.
        /// </summary>
        private bool _Reconnect()
        {
            _Disconnect();
            string message = "";
            return !_aborted && _Connect(_IPAddress, _ControlName, _NATPort, _Account, _Password, _Retries, ref message, _showProgress, _connectType, _hwndParent);
        }

        /// <summary>
        /// Runs these steps in order: save the settings, unlock the component, optionally load the
        /// key, connect on SftpPort, authenticate, enable events, then InitializeSftp. Each failure
        /// returns false with message set. When authentication or initialization fails, it
        /// disconnects the TCP session it already opened. The settings are saved before any step
        /// can fail, so a later _Reconnect reuses them even after a failed connect.
        /// </summary>
        private bool _Connect(string IPAddress, string ControlName, Int32 NATPort, 
            string Account, string Password, Int32 Retries, ref string message, bool showProgress,
            CS_CONNECT_TYPE connectType, IntPtr hwndParent)
        {
            _IPAddress = IPAddress;
            // A null, empty or all-space ControlName falls back to IPAddress, which then appears
            // in the progress captions.
            _ControlName = String.IsNullOrWhiteSpace(ControlName) ? _IPAddress : ControlName;
            _NATPort = NATPort;
            _Account = Account;
            _Password = Password;
            _Retries = Retries;
            _showProgress = showProgress;
            _connectType = connectType;
            _hwndParent = hwndParent;
            Boolean useKeyFile = false;
            // useKeyFile decides below whether the key-file branch or the password branch
            // authenticates.
            Utility.EstablishSettings(connectType, out useKeyFile);

            _sftp = new Chilkat.SFtp();
            
            // The component must be unlocked before any other call on _sftp. When that fails, the
            // message comes from LastErrorText.
            if (!_sftp.UnlockComponent(Utility.CHILKAT_AUTHORIZATION))
            {
                message = _sftp.LastErrorText;
                return false;
            }

            var sshKey = new Chilkat.SshKey { Password = "YOUR_KEY_PASSWORD" };

            // The PPK file is read and parsed only when useKeyFile is set. Otherwise sshKey stays
            // unused.
            if (useKeyFile && !sshKey.FromPuttyPrivateKey(sshKey.LoadText(Utility.PPK_FILE)))
            {
                message = _sftp.LastErrorText;
                return false;
            }

            if (!_sftp.Connect(IPAddress, SftpPort))
            {
                message = "Unable to establish connection";
                return false;
            }
            if (useKeyFile)
            {
                // The key branch authenticates with a fixed user name and the key's password, so
                // the Account and Password arguments matter only in the password branch.
                if (!_sftp.AuthenticatePwPk("svcaccount", sshKey.Password, sshKey))
                {
                    message = "Failed to authenticate credentials";
                    _sftp.Disconnect();
                    return false;
                }
            }
            else if (!_sftp.AuthenticatePw(Account, Password))
            {
                message = "Failed to authenticate credentials";
                _sftp.Disconnect();
                return false;
            }

            // Events are switched on and the handlers attached before InitializeSftp, so progress
            // and abort handling cover every later transfer on this object.
            _sftp.EnableEvents = true;

            _sftp.OnPercentDone += Sftp_OnPercentDone;
            _sftp.OnAbortCheck += Sftp_OnAbortCheck;

            if (!_sftp.InitializeSftp())
            {
                message = _sftp.LastErrorText;
                _sftp.Disconnect();
                return false;
            }

            _sftp.IdleTimeoutMs = 0;            // no timeout - important for long termination operations that take several minutes
            _connected = true;
            
            return true;
        }

        /// <summary>
        /// Maps each key returned by Connect to its session. _conversationsMutex serves as the lock
        /// object for adding and removing entries.
        /// </summary>
        private static Dictionary<Int64, Sftp> _conversations = new Dictionary<Int64, Sftp>();
        private static Mutex _conversationsMutex = new Mutex();

        // from c# above
        public static Int64 Connect(
            String IPAddress, String ControlName, Int32 NATPort,
            String Account, String Password, Int32 Retries,
            ref String message, 
            bool showProgress, CS_CONNECT_TYPE connectType, IntPtr hwndParent)
        {
            // Returns a nonzero key when the connect succeeds and 0 when it fails. The message is
            // set by _Connect only when something fails.
            Sftp sftp = new Sftp();

            if (sftp._Connect(IPAddress, ControlName, NATPort, Account, Password, Retries, 
                ref message, showProgress, connectType, hwndParent))
            {
                // Uses the current tick count as the key and bumps it until it is unused. For
                // example, if T is already taken, the new session gets T+1.
                Int64 key = DateTime.Now.Ticks;
                while (_conversations.ContainsKey(key))
                {
                    key += 1;
                }
                try
                {
                    lock (_conversationsMutex)
                    {
                        _conversations.Add(key, sftp);
                    }
                    return key;
                }
                catch { }
            }

            return 0;
        }

        // from C++ above
        public static Int64 Connect(
            String IPAddress, String ControlName, Int32 NATPort,
            String Account, String Password, Int32 Retries,
            IntPtr pMessage,
            Int32 iShowProgress, Int32 i_connectType, IntPtr hwndParent)
        {
            // Adapter for native callers: iShowProgress is treated as true when nonzero, and
            // i_connectType is cast to CS_CONNECT_TYPE. The message is always copied out, and it
            // is empty on success.
            String message = "";
            Int64 key = Connect(IPAddress, ControlName, NATPort, Account, Password, Retries, 
                ref message, iShowProgress != 0, (CS_CONNECT_TYPE)i_connectType, hwndParent);

            Utility.CopyStringToUnmanagedAscii(pMessage, message);

            return key;
        }

        /// <summary>
        /// Closes the Chilkat session but leaves _connected as it is. This lets the retry paths
        /// detect the dropped link through IsConnected and reconnect.
        /// </summary>
        private void _Disconnect()
        {
            if (_connected)
            {
                _sftp.Disconnect();
            }
        }

        /// <summary>
        /// An unknown key is ignored. Once the key is removed, every call that uses it gets
        /// Shell.MissingKey or false.
        /// </summary>
        public static void Disconnect(Int64 key)
        {
            lock (_conversationsMutex)
            {
                if (_conversations.ContainsKey(key))
                {
                    _conversations[key]._Disconnect();
                    _conversations.Remove(key);     // we don't allow this SFtp instance to be reused
                }
            }
        }

        /// <summary>
        /// Uploads one file. It clears _aborted and reconnects if the link has dropped, then makes
        /// up to _Retries + 1 attempts, reconnecting between failed attempts. With _Retries of 2,
        /// attempts 0, 1 and 2 are made before "Failed to upload". An abort ends the loop at once
        /// without a retry.
        /// </summary>
        private Boolean _TransferFile(
            String remoteDirectory, String localDirectory, String fileName, 
            ref String message, bool dummy)
        {
            _aborted = false;
            if (_connected)
            {
                if (!_sftp.IsConnected)
                {
                    _Reconnect();
                }
                try
                {
                    // CombinePath adds the separator only when it is missing. For example, "/data"
                    // or "/data/" plus "a.txt" both give "/data/a.txt".
                    String remoteFilePath = CombinePath(remoteDirectory, fileName, SlashString);
                    String localFilePath = CombinePath(localDirectory, fileName, BackSlashString);

                    for (Int32 retry = 0; retry <= _Retries; retry++)
                    {
                        if (_showProgress)
                        {
                            if (_progress == null)
                            {
                                _progress = new SftpProgress();
                            }
                            // Attempt 0 shows "...", and a later attempt shows, for example, "
                            // (retry 1)...".
                            _progress.Start("Transferring \"" + fileName + "\" to " + _ControlName + (retry > 0 ? " (retry " + retry.ToString() + ")..." : "..."));
                        }

                        if (_sftp.UploadFileByName(remoteFilePath, localFilePath))
                        {
                            message = fileName + " transferred successfully";
                            return true;
                        }
                        // Checks AbortSelected only after a failed upload, so a user abort is
                        // reported as such and is not retried. _progress was created above
                        // whenever _showProgress is set.
                        if (_showProgress && _progress.AbortSelected)
                        {
                            message = "Transfer aborted";
                            return false;
                        }
                        if (retry >= _Retries)
                        {
                            message = "Failed to upload \"" + fileName + "\"";
                            return false;
                        }

                        // If the reconnect fails, or an abort is pending, which makes _Reconnect
                        // return false, the upload ends with "Connection lost".
                        if (!_Reconnect())
                        {
                            message = "Connection lost";
                            return false;
                        }
                    }
                }
                finally
                {
                    // Runs on every return from the try, closing the progress form. The form
                    // object is kept for the next upload.
                    if (_showProgress)
                    {
                        _progress.Finish();
                    }
                }
            }
            return false;
        }

        // expects strings to be ANSI
        public static Boolean TransferFile(Int64 key, String remoteDirectory, String localDirectory, String fileName, ref String message, Boolean isLinux)
        {
            // Same pattern as the other managed wrappers: an unknown key sets message to
            // Shell.MissingKey and returns false.
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._TransferFile(remoteDirectory, localDirectory, fileName, ref message, isLinux);
            }
            message = Shell.MissingKey;
            return false;
        }

        /// <summary>
        /// A nonzero isLinux becomes true. The message is copied to pMessage whether the call
        /// succeeds or fails.
        /// </summary>
        public static Boolean TransferFile(Int64 key, String remoteDirectory, String localDirectory, String fileName, IntPtr pMessage, Int32 isLinux)
        {
            String message = String.Empty;
            Boolean result = TransferFile(key, remoteDirectory, localDirectory, fileName, ref message, isLinux != 0);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }

        /// <summary>
        /// Tests the folder by opening a directory handle and closing it at once. On success it
        /// records the path with a trailing "/", so "/logs" becomes "/logs/". It does not read a
        /// listing, so the cursor methods still walk the previous listing.
        /// </summary>
        private Boolean _OpenFolder(String path, ref String message)
        {
            if (_connected)
            {
                String handle = _sftp.OpenDir(path);
                if (handle != null)
                {
                    _sftp.CloseHandle(handle);
                    _remoteDirectory = path;
                    if (!path.EndsWith(SlashString))
                    {
                        _remoteDirectory += SlashString;
                    }
                    return true;
                }
                message = "Unable to open folder \"" + path + "\"";
            }
            return false;
        }

        public static Boolean OpenFolder(Int64 key, String path, ref String message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._OpenFolder(path, ref message);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static Boolean OpenFolder(Int64 key, String path, IntPtr pMessage)
        {
            String message = String.Empty;
            Boolean result = OpenFolder(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }

        /// <summary>
        /// Makes _Retries + 1 attempts, as uploads do. With _Retries of 0 one attempt is made.
        /// </summary>
        private Boolean _CreateFolder(string path, ref string message)
        {
            if (_connected)
            {
                for (Int32 retry = 0; retry <= _Retries; retry++)
                {
                    if (_sftp.CreateDir(path))
                    {
                        return true;
                    }
                    if (_FileExists(path, ""))      // this is the only way to determine if the directory already exists I think - there is no CreateDirIfNotExist
                    {
                        return true;
                    }
                    // Reconnects between attempts. A failed reconnect, or a pending abort, breaks
                    // out to the failure message.
                    if (!_Reconnect())
                    {
                        break;
                    }
                }
                message = "Unable to create folder \"" + path + "\"";
            }
            return false;
        }

        public static Boolean CreateFolder(Int64 key, string path, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._CreateFolder(path, ref message);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static Boolean CreateFolder(Int64 key, string path, IntPtr pMessage)
        {
            String message = "";
            Boolean result = CreateFolder(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }

        /// <summary>
        /// Checks the local file system only. It needs no session or key.
        /// </summary>
        public static Boolean FolderExists(String path)
        {
            return System.IO.Directory.Exists(path);
        }

        /// <summary>
        /// Succeeds when a directory handle can be opened. Unlike _OpenFolder, it does not check
        /// _connected or change _remoteDirectory.
        /// </summary>
        private Boolean _RemoteFolderExists(String path)
        {
            String handle = _sftp.OpenDir(path);
            if (handle != null)
            {
                _sftp.CloseHandle(handle);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a whole remote folder into _directoryListing, resets the cursor to 0 and records
        /// the folder with a trailing "/". The finally block closes the handle on every path. If
        /// the folder cannot be opened, it reconnects so that later calls have a live link, but it
        /// still returns false.
        /// </summary>
        private Boolean _GetFolderContents(string path, ref string message)
        {
            if (!_connected)
            {
                return false;
            }
            String handle = null;
            try
            {
                message = "";
                handle = _sftp.OpenDir(path);
                if (handle == null)
                {
                    message = "Unable to open folder \"" + path + "\" for browsing";
                    _Reconnect();
                    return false;
                }
                // Clears the old listing before reading, so a failed ReadDir leaves it null
                // instead of holding another folder's entries.
                _directoryListing = null;
                _directoryIndex = 0;
                _directoryListing = _sftp.ReadDir(handle);
                if (_directoryListing == null)
                {
                    message = "Unable to get directory listing for folder \"" + path + "\"";
                    return false;
                }
                _remoteDirectory = path;
                if (!path.EndsWith(SlashString))
                {
                    _remoteDirectory += SlashString;
                }
                return true; 
            }
            finally
            {
                if (handle != null)
                {
                    _sftp.CloseHandle(handle);
                }
            }
        }

        /// <summary>
        // Does the given remote path exist - returns false if a bad connection
        /// </summary>
        public static Boolean RemoteFolderExists(Int64 key, String path, ref  String message)
        {
            // Returns false both for a missing folder and for an unknown key. Only the unknown key
            // sets message.
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._RemoteFolderExists(path);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static Boolean RemoteFolderExists(Int64 key, String path, IntPtr pMessage)
        {
            String message = String.Empty;
            Boolean result = RemoteFolderExists(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }

        /// <summary>
        /// Unlike most wrappers, an unknown key returns false and leaves message untouched.
        /// </summary>
        public static Boolean GetFolderContents(Int64 key, String path, ref String message)
        {
            return _conversations.ContainsKey(key) && _conversations[key]._GetFolderContents(path, ref message);
        }

        public static Boolean GetFolderContents(Int64 key, String path, IntPtr pMessage)
        {
            String message = "";
            Boolean result = GetFolderContents(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }

        /// <summary>
        /// Returns the text after the last delimiter. For example, "C:\dir\b.txt" with '\' gives
        /// "b.txt". Input without the delimiter is returned whole, and a trailing delimiter gives
        /// "".
        /// </summary>
        public static String FileNameFromPath(String path, Char delimiter)
        {
            if (!path.Contains(delimiter))
            {
                return path;
            }
            return path.Substring(path.LastIndexOf(delimiter) + 1);
        }

        /// <summary>
        /// Walks the remote listing and deletes each remote file ending in ".txt",
        /// case-insensitively, that has a local file of the same name. It returns how many were
        /// deleted and stops at the first failed delete.
        /// </summary>
        private Int32 _DeleteMatchingTxtFiles(string localDirectory, string remoteDirectory, ref string message)
        {
            Int32 removedCount = 0;
            try
            {
                // This replaces the session's listing, resets its cursor and changes
                // _remoteDirectory, so any DownloadNext walk in progress starts over afterwards.
                if (!_GetFolderContents(remoteDirectory, ref message))
                {
                    return 0;
                }
            
                // Only the name part of each local path is compared below, so local subfolders
                // play no part.
                String[] localFiles = Directory.GetFiles(localDirectory);

                for (Int32 i = 0; i < _directoryListing.NumFilesAndDirs; i++)  // enumerate the remote files - delete local if same
                {
                    if (i >= _directoryListing.NumFilesAndDirs)      // number of files may have decreased
                    {
                        return removedCount;
                    }
                    Chilkat.SFtpFile remoteFile = _directoryListing.GetFileObject(i);
                    // The name is lowercased before the suffix test, so "A.TXT" counts as a ".txt"
                    // file.
                    if (remoteFile.Filename.ToLower().EndsWith(".txt"))
                    {
                        String remoteFileName = FileNameFromPath(remoteFile.Filename, '/');
                        // Matching ignores case. For example, remote "Report.txt" matches a local
                        // "...\REPORT.TXT".
                        if (!localFiles.Any(f => String.Equals(FileNameFromPath(f, BackSlashChar), remoteFileName, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        if (!_RemoveFile(remoteDirectory, remoteFileName, ref message))
                        {
                            return removedCount;
                        }
                        removedCount++;
                    }
                }
            }
            catch (Exception x)
            {
                // Exceptions, such as a local directory that does not exist, become the message,
                // and the count deleted so far is returned.
                message = x.Message;
                return removedCount;
            }
            message = "";
            return removedCount;
        }

        /// <summary>
        /// An unknown key sets Shell.MissingKey and reports 0 deleted.
        /// </summary>
        public static Int32 DeleteMatchingTxtFiles(Int64 key, string localDirectory, string remoteDirectory, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._DeleteMatchingTxtFiles(localDirectory, remoteDirectory, ref message);
            }
            message = Shell.MissingKey;
            return 0;
        }

        /// <summary>
        /// Copies the message out even when the count is nonzero.
        /// </summary>
        public static Int32 DeleteMatchingTxtFiles(Int64 key, String localDirectory, String remoteDirectory, IntPtr pMessage)
        {
            String message = "";
            Int32 fileCount = DeleteMatchingTxtFiles(key, localDirectory, remoteDirectory, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return fileCount;
        }

        /// <summary>
        /// Uploads a local tree. It first makes sure the remote folder exists, creating it if
        /// needed. Then it recurses into each local subfolder, except one named exactly
        /// "Compatibility", before uploading this folder's files. After each file it calls the
        /// native date-time callback. It stops at the first failure or abort. For example,
        /// "C:\src\" with subfolder "bin" and remote "/dst" recurses with "C:\src\bin\" and
        /// "/dst/bin/".
        /// </summary>
        private Boolean _TransferFolderFiles(String localDirectory, String remoteDirectory, ref String message, Boolean isLinux)
        {
            if (!_sftp.IsConnected)
            {
                _Reconnect();
            }
            if (!_FileExists(remoteDirectory, "") && !_CreateFolder(remoteDirectory, ref message))
            {
                return false;
            }
            foreach (String localSubDirectory in Directory.GetDirectories(localDirectory))
            {
                if (_aborted)
                {
                    return false;
                }
                String directoryName = FileNameFromPath(localSubDirectory, BackSlashChar);
                // The comparison is exact and case-sensitive, so a folder named "compatibility" is
                // still uploaded.
                if (directoryName == "Compatibility")                           // hardcoded, yuk
                {
                    continue;
                }
                if (!_TransferFolderFiles(CombinePath(localDirectory, directoryName, BackSlashString) + BackSlashString,
                    CombinePath(remoteDirectory, directoryName, SlashString) + SlashString, ref message, isLinux))
                {
                    return false;
                }
            }

            foreach (String localFilePath in Directory.GetFiles(localDirectory))
            {
                if (_aborted)
                {
                    return false;
                }

                String filename = FileNameFromPath(localFilePath, BackSlashChar);
                if (!_TransferFile(remoteDirectory, localDirectory, filename, ref message, isLinux))
                {
                    return false;
                }
                // Passes the local folder as the source and the remote folder as the destination,
                // matching the delegate's parameter order.
                _TransferFileDateTimeFunction(localDirectory, remoteDirectory, filename);
            }
            return true;
        }

        /// <summary>
        /// The signature that the native function pointer given to TransferFolderFiles must match.
        /// </summary>
        delegate Boolean TransferFileDateTimeDelegate(String sourceDirectory, String destinationDirectory, String filename);

        /// <summary>
        /// Static, so one callback is shared by all sessions. Each TransferFolderFiles call
        /// replaces it before its walk starts.
        /// </summary>
        private static TransferFileDateTimeDelegate _TransferFileDateTimeFunction;

        public static Boolean TransferFolderFiles(Int64 key, 
            String localDirectory, String remoteDirectory,
            IntPtr pTransferFileDateTimeFunction,
            IntPtr pMessage,
            Int32 isLinux)
        {
            if (_conversations.ContainsKey(key))
            {
                // Turns the native function pointer into a callable delegate before the recursive
                // walk needs it.
                _TransferFileDateTimeFunction = (TransferFileDateTimeDelegate)Marshal.GetDelegateForFunctionPointer(
                    pTransferFileDateTimeFunction, typeof(TransferFileDateTimeDelegate));
                String message = "";
                // Clears any earlier abort so that it cannot stop this new folder transfer before
                // it begins.
                _conversations[key]._aborted = false;
                Boolean result = _conversations[key]._TransferFolderFiles(localDirectory, remoteDirectory, ref message, isLinux != 0);
                Utility.CopyStringToUnmanagedAscii(pMessage, message);
                return result;
            }
            Utility.CopyStringToUnmanagedAscii(pMessage, Shell.MissingKey);
            return false;
        }

        /// <summary>
        /// Returns the entry at the cursor and advances it, or returns false once the listing is
        /// exhausted. It writes the name, the size as en-US text without grouping (e.g. "1234567"),
        /// the converted date as en-US text, and one byte that is 1 for a directory and 0
        /// otherwise. GetFolderContents must have succeeded first.
        /// </summary>
        private Boolean _GetNextFileAttributes(IntPtr pFileName, IntPtr pFileSize, IntPtr pFileDate, IntPtr pIsDirectory, Boolean controlTimeIsUTC)
        {
            if (_directoryIndex >= _directoryListing.NumFilesAndDirs)
            {
                return false;
            }
            Chilkat.SFtpFile currentEntry = _directoryListing.GetFileObject(_directoryIndex);
            Utility.CopyStringToUnmanagedAscii(pFileName, currentEntry.Filename);
            Utility.CopyStringToUnmanagedAscii(pFileSize, currentEntry.Size64.ToString(APPMANAGER_CULTURE));
            Utility.CopyStringToUnmanagedAscii(pFileDate, _ControlTimeToPCTime(currentEntry.LastModifiedTime, controlTimeIsUTC).ToString(APPMANAGER_CULTURE));
            Marshal.WriteByte(pIsDirectory, currentEntry.IsDirectory ? (Byte)1 : (Byte)0);
            _directoryIndex++;
            return true;
        }

        public static Boolean GetNextFileAttributes(Int64 key, 
            IntPtr pFileName, IntPtr pFileSize, IntPtr pFileDate, IntPtr pIsDirectory, Int32 iControlTimeIsUTC)
        {
            // An unknown key returns false and writes nothing, just as the end of the listing
            // does.
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._GetNextFileAttributes(
                pFileName, pFileSize, pFileDate, pIsDirectory, iControlTimeIsUTC != 0);
        }

        /// <summary>
        /// A fixed culture keeps the size and date text in one format whatever the PC's regional
        /// settings are.
        /// </summary>
        private static CultureInfo APPMANAGER_CULTURE = new CultureInfo("en-US");

        /// <summary>
        /// Treats a local file as matching when it exists and its last write time equals the
        /// converted remote time to the tick, or differs from it by exactly one hour either way.
        /// For example, local 10:00:00 against 11:00:00 matches, but against 10:30:00 it does not.
        /// Any file ending "logcollectionhistory.txt" matches whenever it exists.
        /// </summary>
        private static Boolean _MatchingFileExists(String destinationFileName, DateTime controlFileDateTime, Boolean controlTimeIsUTC, Boolean fileTimeIsLocal = false)
        {
            if (File.Exists(destinationFileName))
            {
                controlFileDateTime = _ControlTimeToPCTime(controlFileDateTime, controlTimeIsUTC, fileTimeIsLocal);
                DateTime localFileDateTime = File.GetLastWriteTime(destinationFileName);

                if (destinationFileName.ToLower().EndsWith("logcollectionhistory.txt"))
                {
                    return true;
                }

                if (localFileDateTime == controlFileDateTime || // match
                    localFileDateTime + ONE_HOUR == controlFileDateTime ||     // handle DST issues
                    localFileDateTime - ONE_HOUR == controlFileDateTime)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A nonzero flag becomes true. controlFileTime is read as a Windows FILETIME count.
        /// </summary>
        public static Boolean MatchingFileExists(String destinationFileName, Int64 controlFileTime, Int32 iControlTimeIsUTC, Int32 iFileTimeIsLocal)
        {
            // controlFileTime is in UTC   
            return _MatchingFileExists(destinationFileName, DateTime.FromFileTimeUtc(controlFileTime), iControlTimeIsUTC != 0, iFileTimeIsLocal != 0);
        }

        // convert control date/time to local pc time
        private static DateTime _ControlTimeToPCTime(DateTime controlTime, Boolean controlTimeIsUTC, Boolean fileTimeIsLocal = false)
        {
            // attempt to compute PC time, which should match utcNow. This is odd, as this code is
            // executed on the client's PC, but it seems that the SFTP library returns
            // the controlTime as local time... but it might be only the PC where the Control resides.
            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            // The offset is the PC's UTC offset at the current moment, not at controlTime, so
            // every time gets the same shift. For example, with the PC at UTC+2, a non-UTC 12:00
            // becomes 10:00. The DateTime Kind passes through unchanged.
            DateTime localControlFileTime = controlTime;
            if (!controlTimeIsUTC)
            {
                // offset is used to calculate control's time. If offset is positive, 
                // we add it; if negative, we subtract it. Hence, to calculate UTC time
                // we need to reverse the operation.
                localControlFileTime -= offset;
            }

            // now we can get the local file time on our machine as requestor of the file needs it to
            if (fileTimeIsLocal)
            {
                // Undoes the subtraction above for non-UTC times: at UTC+2, 12:00 goes to 10:00
                // and back to 12:00. For UTC input, 12:00 becomes 14:00.
                localControlFileTime += offset;
            }

            // hard to explain but if we do this the dates match
            return localControlFileTime;
        }

        /// <summary>
        /// Tolerance used by _MatchingFileExists.
        /// </summary>
        private static TimeSpan ONE_HOUR = new TimeSpan(1, 0, 0);

        /// <summary>
        /// Inserts the separator only when the folder does not already end with it. An empty folder
        /// gives a leading separator, so ("", "a", "/") gives "/a". An empty filename gives the
        /// folder with a trailing separator.
        /// </summary>
        String CombinePath(String folder, String filename, String separator)
        {
            return folder + (folder.EndsWith(separator) ? "" : separator) + filename;
        }

        /// <summary>
        /// Downloads with up to _Retries + 1 attempts, reconnecting between failures, much as
        /// _TransferFile uploads. It uses its own showProgress argument and does not reconnect
        /// before the first attempt. On success it sets the local file's write time to the remote
        /// modified time, converted with fileTimeIsLocal false. The source and destination names
        /// can differ, as they do for log downloads.
        /// </summary>
        private Boolean _RetrieveFile(String remoteDirectory, String localDirectory, String sourceFileName, String destinationFileName, ref String message, Boolean controlTimeIsUTC, Boolean showProgress)
        {
            if (!_connected)
            {
                return false;
            }
            _aborted = false;

            String remoteFilePath = CombinePath(remoteDirectory, sourceFileName, SlashString);
            String localFilePath = CombinePath(localDirectory, destinationFileName, BackSlashString);
            message = "";
            try
            {
                for (Int32 retry = 0; retry <= _Retries; retry++)
                {
                    if (showProgress)
                    {
                        if (_progress == null)
                        {
                            _progress = new SftpProgress();
                        }
                        _progress.Start("Retrieving \"" + sourceFileName + "\" from " + _ControlName + (retry > 0 ? " (retry " + retry.ToString() + ")..." : "..."));
                    }

                    if (_sftp.DownloadFileByName(remoteFilePath, localFilePath))
                    {
                        message = destinationFileName + " retrieved successfully";
                        // set the local file date-time
                        DateTime controlTime = _sftp.GetFileLastModified(remoteFilePath, false, false);
                        DateTime pcTime = _ControlTimeToPCTime(controlTime, controlTimeIsUTC);

                        File.SetLastWriteTime(localFilePath, pcTime);
                        return true;
                    }
                    // Only a user abort skips the remaining retries. Other failures go on to the
                    // retry check below.
                    if (showProgress && _progress.AbortSelected)
                    {
                        message = "Retrieval aborted";
                        return false;
                    }
                    // After the last attempt it leaves the loop and reports "Failed to download".
                    if (retry >= _Retries)
                    {
                        break;
                    }

                    if (!_Reconnect())
                    {
                        message = "Connection lost";
                        return false;
                    }
                }
                message = "Failed to download \"" + sourceFileName + "\"";
                return false;
            }
            finally
            {
                if (showProgress)
                {
                    _progress.Finish();
                    // Cleared after each retrieval, so the next transfer that shows progress
                    // creates a new form.
                    _progress = null;
                }
            }
        }

        public static Boolean RetrieveFile(Int64 key, String remoteDirectory, String localDirectory, String fileName, Boolean controlTimeIsUTC, ref String message, Boolean showProgress, Boolean isLinux)
        {
            if (_conversations.ContainsKey(key))
            {
                // Uses the remote name as the local name too.
                return _conversations[key]._RetrieveFile(remoteDirectory, localDirectory, fileName, fileName, ref message, controlTimeIsUTC, showProgress);
            }
            message = Shell.MissingKey;
            return false;
        }

        /// <summary>
        /// A nonzero flag becomes true, and the message is copied out on every path.
        /// </summary>
        public static Boolean RetrieveFile(Int64 key, String remoteDirectory, String localDirectory, String fileName, Int32 iControlTimeIsUTC, IntPtr pMessage, Int32 iShowProgress, Int32 isLinux)
        {
            String message = "";
            Boolean result = RetrieveFile(key, remoteDirectory, localDirectory, fileName, iControlTimeIsUTC != 0, ref message, iShowProgress != 0, isLinux != 0);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }

        /// <summary>
        /// Downloads a remote tree and returns how many files it copied. It first walks the
        /// listing, copying each readable plain file and noting the plain subfolder names whose
        /// names do not start with ".". It recurses only after that loop, because each recursive
        /// call replaces _directoryListing. The first failed file ends this folder's work. Messages
        /// from subfolders are dropped, and their counts are added to the total.
        /// </summary>
        private Int32 _CopyRemoteFolderFiles(string remoteDirectory, string localDirectory, Boolean controlTimeIsUTC, ref string message, Boolean showProgress)
        {
            Int32 numRetrieved = 0;
            List<String> folders = new List<String>();               // sub folders
            try
            {
                message = "";
                if (!_GetFolderContents(remoteDirectory, ref message))
                {
                    return 0;
                }

                for (Int32 i = 0; i < _directoryListing.NumFilesAndDirs; i++)  // enumerate the remote files
                {
                    if (i >= _directoryListing.NumFilesAndDirs)      // number of files may have decreased
                    {
                        return numRetrieved;
                    }
                    Chilkat.SFtpFile remoteFile = _directoryListing.GetFileObject(i);
                    if (remoteFile.IsDirectory)                                 // non dot entries added to list for enumeration if directories
                    {
                        if (!remoteFile.Filename.StartsWith(".") && IsPlainFileName(remoteFile.Filename))
                        {
                            folders.Add(remoteFile.Filename);
                        }
                        continue;
                    }
                    // Symbolic links are only traced and skipped.
                    if (remoteFile.IsSymLink)
                    {
                        Trace.WriteLine("Not retrieving SymLink " + remoteFile.Filename);
                        continue;
                    }
                    if (!IsPlainFileName(remoteFile.Filename))
                    {
                        Trace.WriteLine("Not retrieving " + remoteFile.Filename);
                        continue;
                    }
                    Int32 permissions = _sftp.GetFilePermissions(Path.Combine(remoteDirectory, remoteFile.Filename), false, false);
                    // Every bit in PERMIT_ALL_R must be present, or the file is skipped and its
                    // permission value is traced.
                    if ((permissions & PERMIT_ALL_R) != PERMIT_ALL_R)
                    {
                        Trace.WriteLine(String.Format("Permissions = {0}", permissions));
                        continue;
                    }

                    // copy file local, if fails return
                    if (!_RetrieveFile(remoteDirectory, localDirectory, remoteFile.Filename, remoteFile.Filename, ref message, controlTimeIsUTC, showProgress))
                    {
                        return numRetrieved;
                    }
                    numRetrieved++;
                }

                // copy the sub folders

                folders.ForEach(s =>
                {
                    String localSubdirectory = System.IO.Path.Combine(localDirectory, s);
                    DirectoryInfo directory = System.IO.Directory.CreateDirectory(localSubdirectory);
                    String msg = "";
                    numRetrieved += _CopyRemoteFolderFiles(CombinePath(remoteDirectory, s, SlashString), localSubdirectory, controlTimeIsUTC, ref msg, showProgress);
                });
            }
            catch (Exception x)
            {
                message = x.Message;
                return numRetrieved;
            }
            // A message from a file that failed and returned early above survives, but a full pass
            // clears it.
            message = "";
            return numRetrieved;
        }

        public static Int32 CopyRemoteFolderFiles(Int64 key, String remoteDirectory, String localDirectory, Boolean controlTimeIsUTC, ref String message, Boolean showProgress, Boolean isLinux)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._CopyRemoteFolderFiles(remoteDirectory, localDirectory, controlTimeIsUTC, ref message, showProgress);
            }
            message = Shell.MissingKey;
            return 0;
        }

        public static Int32 CopyRemoteFolderFiles(Int64 key, String remoteDirectory, String localDirectory, Int32 iControlTimeIsUTC, IntPtr pMessage, Int32 iShowProgress, Int32 isLinux)
        {
            String message = "";
            Int32 result = CopyRemoteFolderFiles(key, remoteDirectory, localDirectory, iControlTimeIsUTC != 0, ref message, iShowProgress != 0, isLinux != 0);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }


        /// <summary>
        /// Components are not zero-padded, so month 3 and day 5 give "-3-5" rather than "-03-05".
        /// </summary>
        public static String DateAsFileNameComponent(DateTime date)
        {
            return String.Format(date.Year + "-" + date.Month + "-" + date.Day);
        }

        /// <summary>
        /// Appends the hours, minutes and seconds joined by dots, also without padding (e.g.
        /// "9.5.0"), followed by the suffix from Utility.TimezoneSuffix.
        /// </summary>
        public static String DateTimeAsFileNameComponent(DateTime date, Boolean datalogFilenamesNotLocalized)
        {
            return String.Format(DateAsFileNameComponent(date) + " " + date.Hour + "." + date.Minute + "." + date.Second + Utility.TimezoneSuffix(datalogFilenamesNotLocalized));
        }

        /// <summary>
        /// Rejects null, empty, "." and "..", and any name containing a character from
        /// Path.GetInvalidFileNameChars. On Windows that set includes '/' and '\', so a name that
        /// contains a path is rejected.
        /// </summary>
        private static Boolean IsPlainFileName(String name)
        {
            return !String.IsNullOrEmpty(name) && name != "." && name != ".." &&
                name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Matches case-insensitive suffixes. For example, "Run.LOG" and "datalog.csv" match.
        /// </summary>
        static Boolean IsLogFilename(String name)
        {
            return name.ToLower().EndsWith(".log") || name.ToLower().EndsWith("log.csv") || name.ToLower().EndsWith("log.bak");
        }

        /// <summary>
        /// An extension of exactly ".old" selects only names ending in ".old". Any other value
        /// falls back to the log suffixes plus ".logconfig".
        /// </summary>
        static Boolean IsCollectedLogFilename(String name, String extension)
        {
            if (extension == ".old")
            {
                return name.ToLower().EndsWith(extension);
            }
            return IsLogFilename(name) || name.ToLower().EndsWith(".logconfig");
        }

        /// <summary>
        /// Continues from the cursor to the next file that is not a directory, matches
        /// IsCollectedLogFilename, has a plain name and has no local copy yet. Its local name is
        /// controlName, the date-time text and the remote name, joined by spaces, placed in
        /// localDirectory or a date subfolder. The cursor moves past the entry before downloading,
        /// so the next call goes on from there. The method returns false at the end of the listing
        /// or on any exception.
        /// </summary>
        private Boolean _DownloadNextLogFile(String localDirectory, String controlName, String extension, Boolean bUseDateFolder, Boolean controlTimeIsUTC, Boolean datalogFilenamesNotLocalized, ref String fileName, ref String fileNameShort, ref string message)
        {
            try
            {
                while (_directoryIndex < _directoryListing.NumFilesAndDirs)
                {
                    if (_directoryIndex >= _directoryListing.NumFilesAndDirs)      // number of files may have decreased
                    {
                        return false;
                    }
                    Chilkat.SFtpFile remoteFile = _directoryListing.GetFileObject(_directoryIndex);
                    if (!remoteFile.IsDirectory && IsCollectedLogFilename(remoteFile.Filename, extension) &&
                        IsPlainFileName(FileNameFromPath(remoteFile.Filename, '/')))
                    {
                        String remoteFileName = FileNameFromPath(remoteFile.Filename, '/');
                        String localFileName = localDirectory;
                        String name, datetimeInfo;
                        // The remote time is converted as _ControlTimeToPCTime does. When
                        // filenames must not be localized, ToUniversalTime then treats it as local
                        // time and shifts it to UTC.
                        DateTime lastModifiedTime = _ControlTimeToPCTime(remoteFile.LastModifiedTime, controlTimeIsUTC);
                        if (datalogFilenamesNotLocalized)
                        {
                            lastModifiedTime = lastModifiedTime.ToUniversalTime();
                        }
                        name = DateAsFileNameComponent(lastModifiedTime);
                        datetimeInfo = DateTimeAsFileNameComponent(lastModifiedTime, datalogFilenamesNotLocalized);

                        if (!localFileName.EndsWith(BackSlashString))
                        {
                            localFileName += BackSlashString;
                        }
                        // The date subfolder is named from the same converted time, so each file
                        // lands in the folder of its modified day.
                        if (bUseDateFolder)
                        {
                            localFileName = Path.Combine(localFileName, name);
                            if (!Directory.Exists(localFileName))
                            {
                                Directory.CreateDirectory(localFileName);
                            }
                            localFileName += BackSlashString;
                        }
                        // no need for name = ControlName... local localFileName, we are already in a control folder
                        String newRemoteFileName = controlName + " " + datetimeInfo + " " + remoteFileName;
                        // When the target already exists, the entry is skipped and the loop
                        // advances at the bottom.
                        if (!File.Exists(localFileName + newRemoteFileName))
                        {
                            _directoryIndex++;

                            fileNameShort = remoteFileName;
                            fileName = localFileName + newRemoteFileName;

                            message = "";
                            Boolean result = _RetrieveFile(_remoteDirectory, localFileName, remoteFileName, newRemoteFileName, ref message, controlTimeIsUTC, false);
                            if (result)
                            {
                                message = "";
                            }
                            // The output fileName ends up as the bare new name without its folder,
                            // while fileNameShort holds the remote name.
                            fileName = newRemoteFileName;
                            return result;
                        }
                    }
                    _directoryIndex++;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// An unknown key returns false and leaves every output untouched.
        /// </summary>
        public static Boolean DownloadNextLogFile(Int64 key, String localDirectory, String controlName, String extension, Boolean useDateFolder, Boolean controlTimeIsUTC, Boolean datalogFilenamesNotLocalized, ref String fileName, ref String shortFileName, ref String failureMessage)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._DownloadNextLogFile(localDirectory, controlName, extension, useDateFolder, controlTimeIsUTC, datalogFilenamesNotLocalized, ref fileName, ref shortFileName, ref failureMessage);
        }

        /// <summary>
        /// The name buffers are written only when a file was downloaded. This overload passes back
        /// no failure text.
        /// </summary>
        public static Boolean DownloadNextLogFile(
            Int64 key, String localDirectory, String controlName, String extension,
            Int32 iUseDateFolder, Int32 iControlTimeIsUTC, Int32 iDatalogFilenamesNotLocalized,
            /*out*/ IntPtr pFileName, /*out*/ IntPtr pShortFileName)
        {
            String fileName = "";
            String shortFileName = "";
            String failureMessage = "";
            Boolean result = DownloadNextLogFile(key, localDirectory, controlName, extension,
                iUseDateFolder != 0, iControlTimeIsUTC != 0, iDatalogFilenamesNotLocalized != 0,
                ref fileName, ref shortFileName, ref failureMessage);
            if (result)
            {
                Utility.CopyStringToUnmanagedAscii(pFileName, fileName);
                Utility.CopyStringToUnmanagedAscii(pShortFileName, shortFileName);
            }
            return result;
        }

        /// <summary>
        /// Continues from the cursor to the next file that is not a directory, has a plain name and
        /// does not match IsLogFilename, so ".logconfig" and ".old" files qualify. It downloads
        /// that file under the same local name unless _MatchingFileExists reports a local copy with
        /// a matching time. fileName is set before that check, so a false result can still carry
        /// the last name examined.
        /// </summary>
        private Boolean _DownloadNextNewNonLogFile(String localDirectory, String controlName, Boolean controlTimeIsUTC, ref String fileName)
        {
            try
            {
                while (_directoryIndex < _directoryListing.NumFilesAndDirs)
                {
                    if (_directoryIndex >= _directoryListing.NumFilesAndDirs)      // number of files may have decreased
                    {
                        return false;
                    }
                    Chilkat.SFtpFile remoteFile = _directoryListing.GetFileObject(_directoryIndex);
                    if (!remoteFile.IsDirectory && !IsLogFilename(remoteFile.Filename) &&
                        IsPlainFileName(FileNameFromPath(remoteFile.Filename, '/')))
                    {
                        String localFileName = localDirectory;

                        if (!localFileName.EndsWith(BackSlashString))
                        {
                            localFileName += BackSlashString;
                        }

                        fileName = FileNameFromPath(remoteFile.Filename, '/');

                        // difference from DownloadNextLogFile
                        // does local file already exist?
                        // not if existing file is newer - success
                        // is existing file date/time same as remote file?...
                        Boolean exists = _MatchingFileExists(Path.Combine(localFileName, fileName), remoteFile.LastModifiedTime, controlTimeIsUTC);
                        if (!exists)
                        {
                            // The cursor moves past this entry before the download, so the next
                            // call starts at the following entry whatever the result.
                            _directoryIndex++;             // will retry if we fail to transmit

                            String message = "";
                            Boolean result = _RetrieveFile(_remoteDirectory, localFileName, fileName, fileName, ref message, controlTimeIsUTC, false);
                            return result;
                        }
                    }
                    _directoryIndex++;
                }
            }
            catch (Exception) { }
            return false;
        }

        public static Boolean DownloadNextNewNonLogFile(Int64 key, String localDirectory, String controlName, Boolean controlTimeIsUTC, ref String fileName)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._DownloadNextNewNonLogFile(localDirectory, controlName, controlTimeIsUTC, ref fileName);
        }

        /// <summary>
        /// Checks the key itself and copies fileName out even on failure, in which case it is empty
        /// or holds the last name examined.
        /// </summary>
        public static Boolean DownloadNextNewNonLogFile(Int64 key, String localDirectory, String controlName, Int32 iControlTimeIsUTC, IntPtr pFileName)
        {
            String fileName = "";
            Boolean result = false;
            if (_conversations.ContainsKey(key))
            {
                result = _conversations[key]._DownloadNextNewNonLogFile(localDirectory, controlName, iControlTimeIsUTC != 0, ref fileName);
            }
            Utility.CopyStringToUnmanagedAscii(pFileName, fileName);
            return result;
        }

        /// <summary>
        /// Resets only the cursor. The listing is not read again, so remote changes stay hidden
        /// until the next GetFolderContents.
        /// </summary>
        private Boolean _RewindDownloadFolder()
        {
            _directoryIndex = 0;
            return true;
        }

        /// <summary>
        /// Returns false only for an unknown key.
        /// </summary>
        public static Boolean RewindDownloadFolder(Int64 key)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._RewindDownloadFolder();
        }

        /// <summary>
        /// Makes up to _Retries + 1 delete attempts and reconnects first if the connection has
        /// dropped. With _Retries of 0 one attempt is made.
        /// </summary>
        private Boolean _RemoveFile(string remoteDirectory, string fileName, ref string message)
        {
            if (_connected)
            {
                // Adds the separator so that "/a" and "f" give "/a/f".
                if (!remoteDirectory.EndsWith(SlashString))
                {
                    remoteDirectory += SlashString;
                }
                for (Int32 retry = 0; retry <= _Retries; retry++)
                {
                    if (!_sftp.IsConnected)
                    {
                        _Reconnect();
                    }
                    if (_sftp.RemoveFile(remoteDirectory + fileName))
                    {
                        return true;
                    }
                }
                message = "Unable to delete \"" + remoteDirectory + fileName + "\" ";
            }
            return false;
        }

        /// <summary>
        /// An unknown key sets Shell.MissingKey and returns false.
        /// </summary>
        public static Boolean RemoveFile(Int64 key, string remoteDirectory, string fileName, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._RemoveFile(remoteDirectory, fileName, ref message);
            }
            message = Shell.MissingKey;
            return false;
        }

        /// <summary>
        /// Copies the message out on both success and failure.
        /// </summary>
        public static Boolean RemoveFile(Int64 key, string remoteDirectory, String fileName, IntPtr pMessage)
        {
            String message = "";
            Boolean result = RemoveFile(key, remoteDirectory, fileName, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return result;
        }

        /// <summary>
        /// Treats a path as existing when it can be opened read-only as an existing entry, and
        /// closes the handle at once. With an empty fileName the path is the directory plus "/",
        /// which is how _CreateFolder and _TransferFolderFiles test folders.
        /// </summary>
        private Boolean _FileExists(String remoteDirectory, String fileName)
        {
            if (_connected)
            {
                String remoteFilePath = CombinePath(remoteDirectory, fileName, SlashString);
                String handle = _sftp.OpenFile(remoteFilePath, "readOnly", "openExisting");
                if (handle != null)
                {
                    _sftp.CloseHandle(handle);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false for an unknown key, for a session that is not connected, or when the path
        /// cannot be opened, and gives no message in any of these cases.
        /// </summary>
        public static Boolean RemoteFileExists(Int64 key, string remoteDirectory, string fileName)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._FileExists(remoteDirectory, fileName);
        }
    }
}
