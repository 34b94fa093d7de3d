/*
 * Keeps Chilkat SFTP sessions in a static registry and hands callers a long key, which every later
 * call passes back to reach its session. Each public static method looks the key up in
 * _conversations and forwards to a private underscore method. The IntPtr overloads turn int flags
 * into bools and copy the result text into an unmanaged ASCII buffer. Each instance stores its
 * connection parameters so _Reconnect can rebuild a dropped session between retry attempts.
 * Browsing keeps state: _GetFolderContents fills _directoryListing, resets _directoryIndex and
 * records _remoteDirectory, and the GetNext and DownloadNext methods then advance that shared
 * cursor, so a listing call must come first.
 */
using Chilkat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SecureShell
{
    /// <summary>
    /// One instance holds one SFTP session together with its listing cursor and saved login data;
    /// callers reach instances only through the static key-based methods.
    /// </summary>
    public class Sftp
    {
        /// <summary>
        /// Lets _MatchingFileExists accept a local timestamp that is exactly one hour off the
        /// control's time, as well as an exact match.
        /// </summary>
        static private TimeSpan ONE_HOUR = new TimeSpan(1, 0, 0);
        public const char BackSlashChar = '\\';
        public const string BackSlashString = @"\";
        public const string SlashString = "/";
        const string IS_EMPTY = " is empty";
        /// <summary>
        /// Fixed en-US culture for file sizes, so the text sent to callers is the same on any
        /// machine culture.
        /// </summary>
        static private CultureInfo APPMANAGER_CULTURE = new CultureInfo("en-US");
        const int PERMIT_NOTHING = 0;
        /// <summary>
        /// Sum of the read bits for owner, group and other: 256 + 32 + 4 = 292, which is octal
        /// 0444.
        /// </summary>
        const int PERMIT_ALL_R = /*'0444'*/ 256 + 32 + 4;
        /// <summary>
        /// 448 + 56 + 7 = 511, octal 0777, every permission bit.
        /// </summary>
        const int PERMIT_ALL_RWX = /*'0777'*/ 448 + 56 + 7;

        /// <summary>
        /// Replaced by a new SFtp object on each _Connect, including every reconnect.
        /// </summary>
        private Chilkat.SFtp _sftp;
        /// <summary>
        /// Set true only at the end of a fully successful _Connect; most operations return false at
        /// once while it is false.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Shared cursor state: filled by _GetFolderContents and read by the GetNext, DownloadNext,
        /// delete and copy methods, which all move or reset _directoryIndex.
        /// </summary>
        private SFtpDir _directoryListing;
        private int _directoryIndex;

        /// <summary>
        /// These saved connection values are read back by _Reconnect, which passes them to _Connect
        /// again.
        /// </summary>
        private string _IPAddress;
        private string _ControlName;
        private string _Account;
        private string _Password;
        private int _NATPort;
        private int _Retries;
        /// <summary>
        /// When true, _Reconnect does not connect and _TransferFolderFiles stops before its next
        /// folder or file.
        /// </summary>
        private bool _aborted;
        private CS_CONNECT_TYPE _connectType;
        private IntPtr _hwndParent;

        /// <summary>
        /// A NATPort of 0 means a direct connection on Shell.DirectSecureShellPort; any other
        /// value, for example 2222, is used as the port.
        /// </summary>
        private int SftpPort
        {
            get
            {
                return (_NATPort == 0) ? Shell.DirectSecureShellPort : _NATPort;
            }
        }

        /// <summary>
        /// Native callback run after each file upload, called with (local folder, remote folder,
        /// file name); its return value is not used.
        /// </summary>
        private delegate bool TransferFileDateTimeDelegate(string sourceDirectory, string destinationDirectory, string filename);
        /// <summary>
        /// Static, so all sessions share one callback; each TransferFolderFiles call replaces it
        /// before uploading.
        /// </summary>
        static private Sftp.TransferFileDateTimeDelegate _TransferFileDateTimeFunction;

        /// <summary>
        /// Drops the current session and runs _Connect again with the saved values. The error text
        /// is thrown away, so callers see only the bool.
        /// </summary>
        private bool _Reconnect()
        {
            _Disconnect();
            string message = "";
            // The _aborted check comes first, so an aborted session never tries to connect again.
            return ((!_aborted) && (_Connect(_IPAddress, _ControlName, _NATPort, _Account, _Password, _Retries, ref message, _showProgress, _connectType, _hwndParent)));
        }

        /// <summary>
        /// Stores the parameters, unlocks the component, connects, authenticates and starts the
        /// SFTP subsystem, in that order. On any failure it sets message and returns false.
        /// </summary>
        private bool _Connect( string IPAddress, string ControlName, int NATPort, string Account, string Password,
                                int Retries, ref string message, bool showProgress, CS_CONNECT_TYPE connectType, IntPtr hwndParent)
        {
            // Values are saved before anything can fail, so a later _Reconnect uses them even
            // after a failed first attempt.
            _IPAddress = IPAddress;
            // A blank or whitespace control name falls back to the IP address.
            _ControlName = (string.IsNullOrWhiteSpace(ControlName)) ? _IPAddress : ControlName;
            _NATPort = NATPort;
            _Account = Account;
            _Password = Password;
            _Retries = Retries;
            _showProgress = showProgress;
            _connectType = connectType;
            _hwndParent = hwndParent;

            // Settings for the connect type decide between key and password login and whether the
            // account must be lowercase.
            Utility.EstablishSettings(connectType, out bool isExternal, out REQUIRED_CASE required_case);
            if (required_case == REQUIRED_CASE.LOWER)
            {
                // The lowercased account is saved too, so reconnects log in with the same form.
                _Account = Account = Account.ToLower();
            }

            _sftp = new SFtp();
            if (!_sftp.UnlockComponent(Utility.CHILKAT_AUTHORIZATION))
            {
                message = _sftp.LastErrorText;
                return false;
            }

            // Key object passed to the key-based authentication branch below.
            SshKey key = new SshKey { Password = "<KEY_PASSWORD>" };

            if (!_sftp.Connect(IPAddress, SftpPort))
            {
                message = "Unable to establish connection";
                return false;
            }

            // If the connect type is external, authenticate using a client key else use password authentication.
            if (isExternal)
            {
                // Authenticate the client key credentials.
                if (!_sftp.AuthenticatePwPk("service-user", key.Password, key))
                {
                    message = "Failed to authenticate credentials";
                    // On authentication failure the open connection is closed before returning.
                    _sftp.Disconnect();
                    return false;
                }
            }
            // Else, authenticate the username and password credentials.
            else if(!_sftp.AuthenticatePw(Account, Password))
            {
                message = "Failed to authenticate credentials";
                _sftp.Disconnect();
                return false;
            }

            // The SFTP subsystem is started only after authentication; file operations need it.
            if (!_sftp.InitializeSftp())
            {
                message = _sftp.LastErrorText;
                _sftp.Disconnect();
                return false;
            }

            // An idle timeout of 0 disables the component's idle timeout for this session.
            _sftp.IdleTimeoutMs = 0;
            // Set last, so _connected means every step above succeeded.
            _connected = true;

            return true;
        }

        /// <summary>
        /// Returns a new registry key, or 0 on failure. The key starts at DateTime.Now.Ticks and
        /// goes up by one until it is unused, so two connects in the same tick get keys n and n +
        /// 1.
        /// </summary>
        public static long Connect(string IPAddress, string ControlName, int NATPort, string Account, string Password,
                                        int Retries, ref string message, bool showProgress, CS_CONNECT_TYPE connectType, IntPtr hwndParent)
        {
            Sftp conversation = new Sftp();
            if (conversation._Connect(IPAddress, ControlName, NATPort, Account, Password, Retries, ref message, showProgress, connectType, hwndParent))
            {
                long retVal = DateTime.Now.Ticks;
                while (_conversations.ContainsKey(retVal))
                {
                    retVal++;
                }
				// If Add throws, the empty catch falls through to return 0 and the session gets no
				// key.
				try
				{
                    // Writes to the registry are serialized by locking on the _conversationsMutex
                    // object.
                    lock (_conversationsMutex)
                    {
                        _conversations.Add(retVal, conversation);
                    }
                    return retVal;
				}
				catch
				{
				}
            }
            return 0;
        }

        /// <summary>
        /// Native overload: a nonzero int means true, and the message is copied to pMessage whether
        /// or not the connect worked.
        /// </summary>
        public static long Connect(string IPAddress, string ControlName, int NATPort, string Account, string Password,
                                    int Retries, IntPtr pMessage, int iShowProgress, int i_connectType, IntPtr hwndParent)
        {
            string message = "";
            long key = Connect(IPAddress, ControlName, NATPort, Account, Password, Retries, ref message, iShowProgress != 0, (CS_CONNECT_TYPE)i_connectType, hwndParent);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return key;
        }

        /// <summary>
        /// Disconnects only a session that once connected; _sftp and _connected are left as they
        /// are, and the next _Connect replaces _sftp.
        /// </summary>
        private void _Disconnect()
        {
            if (_connected && (null != _sftp))
            {
                _sftp.Disconnect();
            }
        }

        /// <summary>
        /// An unknown key does nothing. A known key is disconnected and removed under the lock, so
        /// it stops working.
        /// </summary>
        public static void Disconnect(long key)
        {
            lock (_conversationsMutex)
            {
                if(_conversations.ContainsKey(key))
                {
                    _conversations[key]._Disconnect();
                    _conversations.Remove(key);
                }
            }
        }

        /// <summary>
        /// Uploads one local file to the same name in the remote folder, making up to _Retries + 1
        /// attempts with a reconnect between them. With _Retries = 2, attempts 0 and 1 each end
        /// with a reconnect, and a failed attempt 2 sets the failure message.
        /// </summary>
        private bool _TransferFile(string remoteDirectory, string localDirectory, string fileName, ref string message, bool isLinux)
        {
            if(_connected)
            {
                // A dropped session is rebuilt before the first attempt. The result is ignored
                // because the loop checks _sftp on each attempt.
                if((null == _sftp) || (!_sftp.IsConnected)) _Reconnect();

                // Remote paths use '/' and local paths use '\'.
                string remoteFilename = CombinePath(remoteDirectory, fileName, SlashString);
                string localFilename = CombinePath(localDirectory, fileName, BackSlashString);

                for (int retry = 0; retry <= _Retries; ++retry)
                {
                    if((null != _sftp) && (_sftp.UploadFileByName(remoteFilename, localFilename)))
                    {
                        message = fileName + " transferred successfully";
                        return true;
                    }
                    if (retry >= _Retries)
                    {
                        message = "Failed to upload \"" + fileName + "\"";
                        return false;
                    }
                    if (!_Reconnect())
                    {
                        message = "Connection lost";
                        return false;
                    }
                }
            }
            // Also reached when the session never connected; message is then left unchanged.
            return false;
        }

        public static bool TransferFile(long key, string remoteDirectory, string localDirectory, string fileName, ref string message, bool isLinux)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._TransferFile(remoteDirectory, localDirectory, fileName, ref message, isLinux);
            }
            message = Shell.MissingKey;
            return false;
        }

        /// <summary>
        /// Native overload: converts the isLinux int and copies the message to pMessage in every
        /// case.
        /// </summary>
        public static bool TransferFile(long key, string remoteDirectory, string localDirectory, string fileName, IntPtr pMessage, int isLinux)
        {
            string message = string.Empty;
            bool retVal = TransferFile(key, remoteDirectory, localDirectory, fileName, ref message, isLinux != 0);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// Last folder opened or listed, always ending in '/'. The DownloadNext methods download
        /// from this folder.
        /// </summary>
        string _remoteDirectory = "";

        /// <summary>
        /// Checks that the folder can be opened, closes the handle at once, and makes the path the
        /// current remote folder.
        /// </summary>
        private bool _OpenFolder(string path, ref string message)
        {
            if(_connected)
            {
                string handle = _sftp?.OpenDir(path);
                if (null != handle)
                {
                    _sftp?.CloseHandle(handle);
                    _remoteDirectory = path;
                    // Adds a trailing slash: "/var/log" becomes "/var/log/".
                    if (!path.EndsWith(SlashString)) _remoteDirectory += "/";
                    return true;
                }
                message = "Unable to open folder \"" + path + "\"";
            }
            return false;
        }

        public static bool OpenFolder(long key, string path, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._OpenFolder(path, ref message);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static bool OpenFolder(long key, string path, IntPtr pMessage)
        {
            string message = string.Empty;
            bool retVal = OpenFolder(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// A successful CreateDir, or finding that the path already exists, counts as success.
        /// Otherwise the method reconnects and tries again.
        /// </summary>
        private bool _CreateFolder(string path, ref string message)
        {
            if(_connected && (null != _sftp))
            {
                // Like upload and download, this loop makes _Retries + 1 attempts. With
                // _Retries = 0 a single attempt is made.
                for (int i = 0; i <= _Retries; ++i)
                {
                    if (_sftp.CreateDir(path))
                    {
                        return true;
                    }
                    // A failed CreateDir on a folder that already exists still returns true. The
                    // probe calls _FileExists with an empty name, so it opens the path plus a
                    // trailing '/'.
                    if (_FileExists(path,"")) return true;
                    // A failed reconnect ends the retries early and goes to the failure message.
                    if (!_Reconnect()) break;
                }
                message = "Unable to create folder \"" + path + "\"";
            }
            return false;
        }

        public static bool CreateFolder(long key, string path, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._CreateFolder(path, ref message);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static bool CreateFolder(long key, string path, IntPtr pMessage)
        {
            string message = "";
            bool retVal = CreateFolder(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// Checks the local file system, not the server, so it takes no session key.
        /// </summary>
        public static bool FolderExists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        /// <summary>
        /// A folder exists if OpenDir returns a handle; the handle is closed at once. A null _sftp
        /// gives false.
        /// </summary>
        private bool _RemoteFolderExists(string path)
        {
            string handle = _sftp?.OpenDir(path);
            if(handle != null)
            {
                _sftp?.CloseHandle(handle);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a remote folder into _directoryListing and resets the cursor. The GetNext and
        /// DownloadNext methods need this call first, and it also sets _remoteDirectory for them.
        /// </summary>
        private bool _GetFolderContents(string path, ref string message)
        {
            if(!_connected) return false;

            string folderHandle = null;
            message = "";
            try
            {
                folderHandle = _sftp?.OpenDir(path);
                if (null == folderHandle)
                {
                    message = "Unable to open folder \"" + path + "\" for browsing";
                    // After an open failure the session is rebuilt for the next call, but this
                    // call still returns false.
                    _Reconnect();
                    return false;
                }
                // The listing and cursor are cleared before ReadDir, so a failed read leaves no
                // listing from an earlier folder.
                _directoryListing = null;
                _directoryIndex = 0;
                _directoryListing = _sftp?.ReadDir(folderHandle);
                if (null == _directoryListing)
                {
                    message = "Unable to get directory listing for folder \"" + path + "\"";
                    return false;
                }
                _remoteDirectory = path;
                if (!path.EndsWith(SlashString)) _remoteDirectory += "/";
                return true;
            }
            finally
            {
                // The directory handle is closed on every path; the entries already read stay in
                // _directoryListing.
                if (null != folderHandle) _sftp?.CloseHandle(folderHandle);
            }
        }

        /// <summary>
        /// message is set only for an unknown key; a missing folder just returns false.
        /// </summary>
        public static bool RemoteFolderExists(long key, string path, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._RemoteFolderExists(path);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static bool RemoteFolderExists(long key, string path, IntPtr pMessage)
        {
            string message = string.Empty;
            bool retVal = RemoteFolderExists(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// Unlike the other wrappers, an unknown key leaves message unchanged.
        /// </summary>
        public static bool GetFolderContents(long key, string path, ref string message)
        {
            return ((_conversations.ContainsKey(key)) && (_conversations[key]._GetFolderContents(path, ref message)));
        }

        public static bool GetFolderContents(long key, string path, IntPtr pMessage)
        {
            string message = "";
            bool retVal = GetFolderContents(key, path, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// Returns the text after the last delimiter: "C:\logs\a.txt" with '\' gives "a.txt". A
        /// path with no delimiter comes back whole, and a trailing delimiter gives "".
        /// </summary>
        public static string FileNameFromPath(string path, char delimiter)
        {
            if (!path.Contains(delimiter)) return path;
            return path.Substring(path.LastIndexOf(delimiter) + 1);
        }

        /// <summary>
        /// Rejects empty names, "." and "..", and any name with a character from
        /// Path.GetInvalidFileNameChars. On Windows that set includes '\', '/' and ':', so a listed
        /// name cannot add path parts to a local path.
        /// </summary>
        private static bool _IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && (name != ".") && (name != "..") && (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        }

        /// <summary>
        /// Lists the remote folder and returns how many files it deleted. An early return keeps the
        /// message from the listing or removal step. After an exception, the last line clears the
        /// message, so the caller gets only the count.
        /// </summary>
        private int _DeleteMatchingTxtFiles(string localDirectory, string remoteDirectory, ref string message)
        {
            int deletedCount = 0;

            try
            {
                if (!_GetFolderContents(remoteDirectory, ref message))
                {
                    return 0;
                }

                // The local file names are read once and reused for every remote entry.
                string[] localFiles = System.IO.Directory.GetFiles(localDirectory);

                for (int i = 0; i < _directoryListing.NumFilesAndDirs; ++i)
                {
                    SFtpFile file = _directoryListing.GetFileObject(i);
                    // Every remote .txt file with a same-named local file is deleted, matched
                    // case-insensitively. The first failed removal stops the loop and returns the
                    // count so far.
                    if (file.Filename.ToLower().EndsWith(".txt"))
                    {
                        // Only the last '/' part of the remote name is matched and removed.
                        string fileName = FileNameFromPath(file.Filename, '/');
                        // Matching compares bare names: remote "A.TXT" matches local "C:\x\a.txt".
                        if (!localFiles.Any(f => string.Equals(FileNameFromPath(f, BackSlashChar), fileName, StringComparison.OrdinalIgnoreCase))) continue;
                        if (!_RemoveFile(remoteDirectory, fileName, ref message)) return deletedCount;
                        ++deletedCount;
                    }
                }
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            message = "";
            return deletedCount;
        }

        public static int DeleteMatchingTxtFiles(long key, string localDirectory, string remoteDirectory, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._DeleteMatchingTxtFiles(localDirectory, remoteDirectory, ref message);
            }
            message = Shell.MissingKey;
            return 0;
        }

        /// <summary>
        /// Native overload: copies the message to pMessage and returns the delete count.
        /// </summary>
        public static int DeleteMatchingTxtFiles(long key, string localDirectory, string remoteDirectory, IntPtr pMessage)
        {
            string message = "";
            int retVal = DeleteMatchingTxtFiles(key, localDirectory, remoteDirectory, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// Uploads a local tree depth first: each subfolder before the files of this folder. Any
        /// subfolder named exactly "Compatibility" is skipped. The first failed upload or folder
        /// creation stops the whole walk.
        /// </summary>
        private bool _TransferFolderFiles(string localDirectory, string remoteDirectory, ref string message, bool isLinux)
        {
            if ((null == _sftp) || (!_sftp.IsConnected))
                _Reconnect();

            // The remote folder is created only if probing it fails.
            if (!_FileExists(remoteDirectory,"") && !_CreateFolder(remoteDirectory, ref message))
                return false;

            string[] folders = System.IO.Directory.GetDirectories(localDirectory);
            foreach (string folderPath in folders)
            {
                if (_aborted) return false;

                string folder = FileNameFromPath(folderPath, BackSlashChar);
                // Child paths get a trailing separator: local "C:\a" with "b" gives "C:\a\b\", and
                // remote "/r/" with "b" gives "/r/b/".
                if ((folder != "Compatibility") && !_TransferFolderFiles(CombinePath(localDirectory, folder, BackSlashString) + BackSlashString, CombinePath(remoteDirectory, folder, SlashString) + SlashString, ref message, isLinux))
                {
                    return false;
                }
            }

            string[] localFiles = System.IO.Directory.GetFiles(localDirectory);
            foreach (string localFile in localFiles)
            {
                if (_aborted) return false;

                string filename = FileNameFromPath(localFile, BackSlashChar);

                if (!_TransferFile(remoteDirectory, localDirectory, filename, ref message, isLinux))
                {
                    return false;
                }

                // Needs _TransferFileDateTimeFunction to have been set by TransferFolderFiles; it
                // runs only after a successful upload.
                _TransferFileDateTimeFunction(localDirectory, remoteDirectory, filename);
            }
            return true;
        }

        /// <summary>
        /// Wraps the native function pointer as the shared callback, then runs the recursive
        /// upload. The pointer must stay valid until this call returns.
        /// </summary>
        public static bool TransferFolderFiles(long key, string localDirectory, string remoteDirectory, IntPtr pTransferFileDateTimeFunction, IntPtr pMessage, int isLinux)
        {
            if (_conversations.ContainsKey(key))
            {
                _TransferFileDateTimeFunction = (Sftp.TransferFileDateTimeDelegate)Marshal.GetDelegateForFunctionPointer(pTransferFileDateTimeFunction, typeof(Sftp.TransferFileDateTimeDelegate));
                string message = "";
                bool retVal = _conversations[key]._TransferFolderFiles(localDirectory, remoteDirectory, ref message, isLinux != 0);
                Utility.CopyStringToUnmanagedAscii(pMessage, message);
                return retVal;
            }
            Utility.CopyStringToUnmanagedAscii(pMessage, Shell.MissingKey);
            return false;
        }

        /// <summary>
        /// Returns the entry at the cursor and advances it; returns false once the listing is used
        /// up or missing. The size is formatted in en-US with no grouping, so 1048576 stays
        /// "1048576". The date is the server's string as it arrived.
        /// </summary>
        private bool _GetNextFileAttributes(ref string fileName, ref string fileSize, ref string fileDate, ref bool isDirectory, bool controlTimeIsUTC)
        {
            // With a null listing, the comparison with a null int? is false, so control reaches
            // the null check below.
            if (_directoryIndex >= _directoryListing?.NumFilesAndDirs)
            {
                return false;
            }
            if (null == _directoryListing)
            {
                return false;
            }
            SFtpFile file = _directoryListing.GetFileObject(_directoryIndex);
            fileName = file.Filename;
            fileSize = ((long)file.Size64).ToString(APPMANAGER_CULTURE);
            fileDate = file.LastModifiedTimeStr;
            isDirectory = file.IsDirectory;
            ++_directoryIndex;
            return true;
        }

        public static bool GetNextFileAttributes(long key, ref string fileName, ref string fileSize, ref string fileDate, ref bool isDirectory, bool controlTimeIsUTC)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._GetNextFileAttributes(ref fileName, ref fileSize, ref fileDate, ref isDirectory, controlTimeIsUTC);
        }

        /// <summary>
        /// Native overload: the buffers are written only on success, and pIsDirectory gets one
        /// byte, 1 or 0.
        /// </summary>
        public static bool GetNextFileAttributes(long key, IntPtr pFileName, IntPtr pFileSize, IntPtr pFileDate, IntPtr pIsDirectory, int iControlTimeIsUTC)
        {
            string fileName = "";
            string fileSize = "";
            string fileDate = "";
            bool isDirectory = false;
            if (GetNextFileAttributes(key, ref fileName, ref fileSize, ref fileDate, ref isDirectory, iControlTimeIsUTC != 0))
            {
                Utility.CopyStringToUnmanagedAscii(pFileName, fileName);
                Utility.CopyStringToUnmanagedAscii(pFileSize, fileSize);
                Utility.CopyStringToUnmanagedAscii(pFileDate, fileDate);
                Marshal.WriteByte(pIsDirectory, (isDirectory) ? (byte)1 : (byte)0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the local UTC offset at the current moment. With an offset of -5 hours, a non-UTC
        /// 10:00 becomes 15:00. If fileTimeIsLocal is also true, the offset is added back and the
        /// time stays 10:00. A UTC 15:00 with fileTimeIsLocal becomes 10:00.
        /// </summary>
        private static DateTime _ControlTimeToPCTime(DateTime controlTime, bool controlTimeIsUTC, bool fileTimeIsLocal = false)
        {
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            DateTime fixedTime = controlTime;
            if (!controlTimeIsUTC)
            {
                fixedTime -= offset;
            }
            if (fileTimeIsLocal)
            {
                fixedTime += offset;
            }
            return fixedTime;
        }

        /// <summary>
        /// Adds a separator only when the folder lacks one: ("/a/", "f") and ("/a", "f") both give
        /// "/a/f", and an empty folder gives "/f".
        /// </summary>
        private string CombinePath(string folder, string filename, string separator)
        {
            return folder + ((folder.EndsWith(separator)) ? "" : separator) + filename;
        }

        /// <summary>
        /// Downloads one file under a new local name, with up to _Retries + 1 attempts. On success
        /// it sets the local last-write time to the remote time, parsed with DateTime.Parse in the
        /// current culture. An exception from that step leaves the downloaded file in place and
        /// goes to the caller.
        /// </summary>
        private bool _RetrieveFile(string remoteDirectory, string localDirectory, string sourceFileName, string destinationFileName, ref string message, bool controlTimeIsUTC, bool showProgress)
        {
            if (!_connected) return false;

            string remoteFilename = CombinePath(remoteDirectory, sourceFileName, SlashString);
            string localFilename = CombinePath(localDirectory, destinationFileName, BackSlashString);

            message = "";
            for (int i = 0; i <= _Retries; ++i)
            {
                var success = null != _sftp && _sftp.DownloadFileByName(remoteFilename, localFilename);
                if (success)
                {
                    message = destinationFileName + " retrieved successfully";

                    var date = DateTime.Parse(_sftp.GetFileLastModifiedStr(remoteFilename, false, false));
                    System.IO.File.SetLastWriteTime(localFilename, date);
                    return true;
                }
                // No reconnect follows the last failed attempt; control goes to the failure
                // message.
                if (i >= _Retries) break;
                if (!_Reconnect())
                {
                    message = "Connection lost";
                    return false;
                }
            }
            message = "Failed to download \"" + sourceFileName + "\"";
            return false;
        }

        /// <summary>
        /// The remote and local names are the same.
        /// </summary>
        public static bool RetrieveFile(long key, string remoteDirectory, string localDirectory, string fileName, bool controlTimeIsUTC, ref string message, bool showProgress, bool isLinux)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._RetrieveFile(remoteDirectory, localDirectory, fileName, fileName, ref message, controlTimeIsUTC, showProgress);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static bool RetrieveFile(long key, string remoteDirectory, string localDirectory, string fileName, int iControlTimeIsUTC, IntPtr pMessage, int iShowProgress, int isLinux)
        {
            string message = "";
            bool retVal = RetrieveFile(key, remoteDirectory, localDirectory, fileName, iControlTimeIsUTC != 0, ref message, iShowProgress != 0, isLinux != 0);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// Downloads a remote tree and returns the number of files fetched. Subfolders are only
        /// collected during the loop and handled after it, because each recursive call runs
        /// _GetFolderContents and replaces the shared _directoryListing that this loop is reading.
        /// </summary>
        private int _CopyRemoteFolderFiles(string remoteDirectory, string localDirectory, bool controlTimeIsUTC, ref string message, bool showProgress)
        {
            int numRetrieved = 0;
            List<string> folders = new List<string>();

            try
            {
                message = "";

                if (!_GetFolderContents(remoteDirectory, ref message))
                {
                    return 0;
                }
                for (int i = 0; i < _directoryListing.NumFilesAndDirs; ++i)
                {
                    SFtpFile file = _directoryListing.GetFileObject(i);

                    if (file.IsDirectory)
                    {
                        // Names starting with '.' are skipped, including "." and "..".
                        if (!file.Filename.StartsWith(".") && _IsPlainFileName(file.Filename))
                        {
                            folders.Add(file.Filename);
                        }
                    }
                    else
                    {
					    if (file.IsSymLink)
					    {
						    Trace.WriteLine("Not retrieving SymLink " + file.Filename);
						    continue;
					    }

					    if (!_IsPlainFileName(file.Filename))
					    {
						    Trace.WriteLine("Not retrieving " + file.Filename);
						    continue;
					    }

                        // Path.Combine adds no separator when remoteDirectory already ends in '/',
                        // as in recursive calls. If _sftp is null the result is null, the test
                        // below fails, and the file is skipped.
                        int? permissions = _sftp?.GetFilePermissions(System.IO.Path.Combine(remoteDirectory,file.Filename),false,false);
					    // All three read bits must be set. 0644 (420) & 292 = 292, so it
					    // downloads; 0640 (416) & 292 = 288, so it is skipped.
					    if ((permissions & PERMIT_ALL_R) == PERMIT_ALL_R)
					    {
						    if (!_RetrieveFile(remoteDirectory, localDirectory, file.Filename, file.Filename, ref message, controlTimeIsUTC, showProgress))
						    {
							    // The first failed download ends this folder's pass and returns
							    // its count; the parent still goes on to its other subfolders.
							    return numRetrieved;
						    }
						    ++numRetrieved;
					    }
					    else
					    {
						    Trace.WriteLine(string.Format("Permissions = {0}", permissions));
					    }
                    }
                }

                // Directory.CreateDirectory is fine for a folder that exists. Each child's message
                // goes into tmp and is thrown away.
                folders.ForEach(s=> 
                {
                    string newLocalDirectory = System.IO.Path.Combine(localDirectory, s);
                    System.IO.Directory.CreateDirectory(newLocalDirectory);

                    string tmp = "";
                    numRetrieved += _CopyRemoteFolderFiles(CombinePath(remoteDirectory, s, SlashString) + SlashString, newLocalDirectory, controlTimeIsUTC, ref tmp, showProgress);
                });
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            // Every path that reaches here returns an empty message, even after an exception.
            message = "";
            return numRetrieved;
        }

        public static int CopyRemoteFolderFiles(long key, string remoteDirectory, string localDirectory, bool controlTimeIsUTC, ref string message, bool showProgress, bool isLinux)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._CopyRemoteFolderFiles(remoteDirectory, localDirectory, controlTimeIsUTC, ref message, showProgress);
            }
            message = Shell.MissingKey;
            return 0;
        }

        public static int CopyRemoteFolderFiles(long key, string remoteDirectory, string localDirectory, int iControlTimeIsUTC, IntPtr pMessage, int iShowProgress, int isLinux)
        {
            string message = "";
            int retVal = CopyRemoteFolderFiles(key, remoteDirectory, localDirectory, iControlTimeIsUTC != 0, ref message, iShowProgress != 0, isLinux != 0);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// Year-month-day with '-' and no zero padding, so single-digit months and days stay one
        /// digit.
        /// </summary>
        public static string DateAsFileNameComponent(DateTime date)
        {
            return string.Format(date.Year + "-" + date.Month + "-" + date.Day);
        }

        /// <summary>
        /// Adds hour, minute and second with '.' between them, then the time zone suffix from
        /// Utility, so the result is safe in file names.
        /// </summary>
        public static string DateTimeAsFileNameComponent(DateTime date, bool datalogFilenamesNotLocalized)
        {
            return string.Format(DateAsFileNameComponent(date) + " " + date.Hour + "." + date.Minute + "." + date.Second + Utility.TimezoneSuffix(datalogFilenamesNotLocalized));
        }

        /// <summary>
        /// Case-insensitive suffix check, so "datalog.csv" and "system.LOG" both count as logs.
        /// </summary>
        private static bool IsLogFilename(string name)
        {
            return ((name.ToLower().EndsWith(".log")) || (name.ToLower().EndsWith("log.csv")) || (name.ToLower().EndsWith("log.bak")));
        }

        /// <summary>
        /// The extension ".old" selects only names ending in ".old". Any other value selects log
        /// names and ".logconfig" files.
        /// </summary>
        private static bool IsCollectedLogFilename(string name, string extension)
        {
            if (extension == ".old")
            {
                return name.ToLower().EndsWith(extension);
            }
            return (IsLogFilename(name) || name.ToLower().EndsWith(".logconfig"));
        }

        /// <summary>
        /// Moves the shared cursor to the next log file and downloads it under a renamed local
        /// name, skipping any whose renamed copy already exists. It needs a prior
        /// GetFolderContents, because it downloads from _remoteDirectory. Any exception, for
        /// example a null listing, returns false.
        /// </summary>
        private bool _DownloadNextLogFile(string localDirectory, string controlName, string extension, bool bUseDateFolder, bool controlTimeIsUTC, bool datalogFilenamesNotLocalized, ref string fileName, ref string fileNameShort, ref string message)
        {
            try
            {
                while (_directoryIndex < _directoryListing.NumFilesAndDirs)
                {
                    SFtpFile file = _directoryListing.GetFileObject(_directoryIndex);
                    if ((!file.IsDirectory) && (IsCollectedLogFilename(file.Filename, extension)))
                    {
                        string localFilename = localDirectory;
                        if (!localFilename.EndsWith(BackSlashString)) localFilename += BackSlashString;

                        string fileName_without_path = FileNameFromPath(file.Filename, '/');
                        if (!_IsPlainFileName(fileName_without_path))
                        {
                            ++_directoryIndex;
                            continue;
                        }

                        // The server's time string is parsed with the current culture.
                        DateTime fileDate = DateTime.Parse(file.LastModifiedTimeStr);
                        if (datalogFilenamesNotLocalized)
                        {
                            // Convert the local time stamp to UTC.
                            fileDate = fileDate.ToUniversalTime();
                        }
                        string ymd = DateAsFileNameComponent(fileDate);
                        string ymd_hms_offset = DateTimeAsFileNameComponent(fileDate, datalogFilenamesNotLocalized);

                        if (bUseDateFolder)
                        {
                            // Target folder for the day.
                            localFilename = System.IO.Path.Combine(localFilename, ymd);

                            // If it doesn't exist, create it.
                            if (!System.IO.Directory.Exists(localFilename))
                            {
                                System.IO.Directory.CreateDirectory(localFilename);
                            }

                            localFilename += Sftp.BackSlashChar;
                        }

                        // Local name: control name, timestamp, original name, separated by spaces.
                        // The same file at the same time always gets the same name.
                        string newFileName = controlName + " " + ymd_hms_offset + " " + fileName_without_path;
                        // An existing copy with this name counts as already collected, and the
                        // entry is skipped.
                        if (!System.IO.File.Exists(localFilename + newFileName))
                        {
                            // The cursor moves before the download, so a failed file is not tried
                            // again on the next call.
                            ++_directoryIndex;
                            fileNameShort = fileName_without_path;
                            fileName = localFilename + newFileName;
                            message = "";

                            bool downloadSucceeded = _RetrieveFile(_remoteDirectory, localFilename, fileName_without_path, newFileName, ref message, controlTimeIsUTC, false);
                            if (downloadSucceeded)
                            {
                                message = "";
                            }
                            // The caller gets only the new bare name, not the folder path set
                            // above.
                            fileName = newFileName;
                            return downloadSucceeded;
                        }
                    }
                    ++_directoryIndex;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool DownloadNextLogFile(long key, string localDirectory, string controlName, string extension, bool useDateFolder, bool controlTimeIsUTC, bool datalogFilenamesNotLocalized, ref string fileName, ref string shortFileName, ref string failureMessage)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._DownloadNextLogFile(localDirectory, controlName, extension, useDateFolder, controlTimeIsUTC, datalogFilenamesNotLocalized, ref fileName, ref shortFileName, ref failureMessage);
        }

        /// <summary>
        /// Native overload: the message is discarded, and the buffers are written only when a file
        /// was downloaded.
        /// </summary>
        public static bool DownloadNextLogFile(long key, string localDirectory, string controlName, string extension, int iUseDateFolder, int iControlTimeIsUTC, int iDatalogFilenamesNotLocalized, IntPtr pFileName, IntPtr pShortFileName)
        {
            string fileName = "";
            string shortFileName = "";
            string message = "";
            bool retVal = DownloadNextLogFile(key, localDirectory, controlName, extension, iUseDateFolder != 0, iControlTimeIsUTC != 0, iDatalogFilenamesNotLocalized != 0, ref fileName, ref shortFileName, ref message);
            if (retVal)
            {
                Utility.CopyStringToUnmanagedAscii(pFileName, fileName);
                Utility.CopyStringToUnmanagedAscii(pShortFileName, shortFileName);
            }
            return retVal;
        }

        /// <summary>
        /// A local file matches if its last-write time equals the converted control time exactly or
        /// is one hour off either way. The event log file counts as matching whenever it exists.
        /// </summary>
        private static bool _MatchingFileExists(string destinationFileName, DateTime controlFileDateTime, bool controlTimeIsUTC, bool fileTimeIsLocal = false)
        {
            if (System.IO.File.Exists(destinationFileName))
            {
                controlFileDateTime = _ControlTimeToPCTime(controlFileDateTime, controlTimeIsUTC, fileTimeIsLocal);

                DateTime pcFileDateTime = System.IO.File.GetLastWriteTime(destinationFileName);
                // DateTime equality compares ticks only and ignores Kind, so the Utc-kind control
                // time is compared directly with local write times.
                if ((pcFileDateTime == controlFileDateTime) || ((pcFileDateTime + ONE_HOUR) == controlFileDateTime) || ((pcFileDateTime - ONE_HOUR) == controlFileDateTime))
                {
                    return true;
                }
                if (destinationFileName.ToLower().EndsWith(FileCollector.FileCollectorService.EVENTLOG_FILENAME.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// controlFileTime is a Windows FILETIME read as UTC.
        /// </summary>
        public static bool MatchingFileExists(string destinationFileName, long controlFileTime, int iControlTimeIsUTC, int iFileTimeIsLocal)
        {
            return _MatchingFileExists(destinationFileName, DateTime.FromFileTimeUtc(controlFileTime), iControlTimeIsUTC != 0, iFileTimeIsLocal != 0);
        }

        /// <summary>
        /// Moves the cursor to the next non-log regular file whose local copy is missing or has a
        /// different timestamp, and downloads it with its own name. fileName holds the last name
        /// examined, even when false is returned.
        /// </summary>
        private bool _DownloadNextNewNonLogFile(string localDirectory, string controlName, bool controlTimeIsUTC, ref string fileName)
        {
            try
            {
                while (_directoryIndex < _directoryListing.NumFilesAndDirs)
                {
                    SFtpFile file = _directoryListing.GetFileObject(_directoryIndex);
                    if ((!file.IsDirectory) && (!IsLogFilename(file.Filename)))
                    {
                        string localFilename = localDirectory;
                        if (!localFilename.EndsWith(BackSlashString)) localFilename += BackSlashString;
                        fileName = FileNameFromPath(file.Filename, '/');
                        if (!_IsPlainFileName(fileName))
                        {
                            ++_directoryIndex;
                            continue;
                        }
						// Gets the file's modified time from the server with a separate call for
						// each candidate.
						DateTime fileDate = DateTime.Parse(_sftp.GetFileLastModifiedStr(CombinePath(_remoteDirectory, fileName, SlashString), false, false));
                        if (!_MatchingFileExists(System.IO.Path.Combine(localFilename, fileName), fileDate, controlTimeIsUTC))
                        {
                            // The cursor moves before the download, so a failure does not block
                            // later entries.
                            ++_directoryIndex;
                            string message = "";
                            return _RetrieveFile(_remoteDirectory, localFilename, fileName, fileName, ref message, controlTimeIsUTC, false);
                        }
                    }
                    ++_directoryIndex;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool DownloadNextNewNonLogFile(long key, string localDirectory, string controlName, bool controlTimeIsUTC, ref string fileName)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._DownloadNextNewNonLogFile(localDirectory, controlName, controlTimeIsUTC, ref fileName);
        }

        /// <summary>
        /// Native overload: fileName is copied to pFileName even when nothing was downloaded.
        /// </summary>
        public static bool DownloadNextNewNonLogFile(long key, string localDirectory, string controlName, int iControlTimeIsUTC, IntPtr pFileName)
        {
            string fileName = "";
            bool retVal = false;
            if (_conversations.ContainsKey(key))
            {
                retVal = _conversations[key]._DownloadNextNewNonLogFile(localDirectory, controlName, iControlTimeIsUTC != 0, ref fileName);
            }
            Utility.CopyStringToUnmanagedAscii(pFileName, fileName);
            return retVal;
        }

        /// <summary>
        /// Resets only the cursor and keeps the listing, so a second pass, such as log files and
        /// then other files, reads the same entries again.
        /// </summary>
        private bool _RewindDownloadFolder()
        {
            _directoryIndex = 0;
            return true;
        }

        public static bool RewindDownloadFolder(long key)
        {
            if (!_conversations.ContainsKey(key)) return false;

            return _conversations[key]._RewindDownloadFolder();
        }

        private bool _RemoveFile(string remoteDirectory, string fileName, ref string message)
        {
            if (_connected)
            {
                // A trailing slash is added before the file name is appended.
                if(!remoteDirectory.EndsWith(SlashString)) remoteDirectory += SlashString;
                // This loop makes _Retries + 1 attempts, so with _Retries = 0 one removal is
                // tried. A failed RemoveFile is retried without a reconnect unless the session
                // reports it has dropped.
                for (int i = 0; i <= _Retries; ++i)
                {
                    if (!_sftp.IsConnected)
                        _Reconnect();

                    if (_sftp.RemoveFile(remoteDirectory + fileName))
                    {
                        return true;
                    }
                }
                // The failure message includes the full remote path.
                message = "Unable to delete \"" + remoteDirectory + fileName + "\" ";
            }
            return false;
        }

        public static bool RemoveFile(long key, string remoteDirectory, string fileName, ref string message)
        {
            if (_conversations.ContainsKey(key))
            {
                return _conversations[key]._RemoveFile(remoteDirectory, fileName, ref message);
            }
            message = Shell.MissingKey;
            return false;
        }

        public static bool RemoveFile(long key, string remoteDirectory, string fileName, IntPtr pMessage)
        {
            string message = "";
            bool retVal = RemoveFile(key, remoteDirectory, fileName, ref message);
            Utility.CopyStringToUnmanagedAscii(pMessage, message);
            return retVal;
        }

        /// <summary>
        /// A file exists if it can be opened read-only as an existing file; the handle is closed at
        /// once. With an empty fileName the path gets a trailing '/'.
        /// </summary>
        private bool _FileExists(string remoteDirectory, string fileName)
        {
            if (_connected)
            {
                string remoteFilename = CombinePath(remoteDirectory, fileName, SlashString);
                string handle = _sftp?.OpenFile(remoteFilename, "readOnly", "openExisting");
                if(null != handle)
                {
                    _sftp?.CloseHandle(handle);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// No message on failure; an unknown key simply gives false.
        /// </summary>
        public static bool RemoteFileExists(long key, string remoteDirectory, string fileName)
        {
            if (!_conversations.ContainsKey(key))
            {
                return false;
            }
            return _conversations[key]._FileExists(remoteDirectory, fileName);
        }

        /// <summary>
        /// Maps each key returned by Connect to its session; Disconnect removes entries.
        /// </summary>
        static private Dictionary<long, Sftp> _conversations = new Dictionary<long, Sftp>();
        /// <summary>
        /// Used only as the monitor object in lock statements around registry writes.
        /// </summary>
        static private Mutex _conversationsMutex = new Mutex();

        /// <summary>
        /// Saved by _Connect and passed back to it on every reconnect.
        /// </summary>
        private bool _showProgress = true;
    }
}
