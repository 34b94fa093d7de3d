/*
 * Static helpers for a desktop application: they build per-platform folder paths, keep a
 * size-capped application log, encrypt, hash and decrypt strings, handle zip archives, list
 * network adapters for a selection dialog, and sort text lines by embedded timestamps. Several
 * entry points take an IntPtr and write their string result into the caller's buffer through
 * CopyStringToUnmanagedAscii. Datalog purging relies on shared static state.
 * EnsureSortedDictionary queues a folder, the timer-driven AddDictionary scans it into a
 * dictionary sorted by write time, and PurgeOldestDatalogFile deletes at most one eligible file
 * per call. A 24-hour timer clears the remembered scans so that folders are scanned again.
 */
using Avalonia.Controls;
using ICSharpCode.SharpZipLib.Zip;
using static BelroVia.Views.AdapterSelector;
using BelroVia;
using BelroVia.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SecureShell
{
    /// <summary>
    /// Static fields are initialized when the class is first used; the ApplicationLogPath
    /// initializer reads AppManagerProgramDataFolder, so that first use also creates the program
    /// data folders, and it starts both datalog timers.
    /// </summary>
    public static class Utility
    {
        #region Constant fields

        public const string CHILKAT_AUTHORIZATION =
                "CHILKAT_UNLOCK_CODE_PLACEHOLDER";

        public const string Obtanix = "Obtanix";
        public const string ToolsSuiteName = "CoreServiceTools";
        public const string AppManager = "AppManager";
        public const string ProgramData = "ProgramData";
        public const string LinuxProgramFiles = "ProgramFiles";
        /// <summary>
        /// Root of every Linux-side path; InstallationFolder and ObtanixProgramDataFolder put
        /// LinuxProgramFiles or ProgramData beneath it.
        /// </summary>
        public const string MyLinuxRootFolder = "/home/Obtanix";
        public const string CompatibilityFolderName = "Compatibility";
        /// <summary>
        /// Holds the pattern from the most recent EnsureSortedDictionary call that queued a folder;
        /// AddDictionary scans every queued folder with this single shared value.
        /// </summary>
        private static string _purgeFilePattern;

        /// <summary>
        /// These group names must match the named groups in DateTimeRegex1, DateTimeRegex2 and
        /// DateTimeRegex3, because GetDateTimeStamp reads the groups by these strings.
        /// </summary>
        private const string PREFIX = "prefix";

        private const string YEAR = "year";
        private const string MONTH = "month";
        private const string DAY = "day";

        private const string HOURS = "hour";
        private const string MINUTES = "min";
        private const string SECONDS = "sec";
        private const string AM_PM = "am_pm";
        private const string SUFFIX = "suffix";

        /// <summary>
        /// Once TimestampCache holds 100 lines, GetDateFromLine clears it completely before adding
        /// the next line.
        /// </summary>
        private const int MAX_TS_CACHE = 100;

        /// <summary>
        /// CombinePath and GetDirectoryName rewrite a whole path to one of these two separators.
        /// </summary>
        private const char linuxSeparator = '/';
        private const char windowsSeparator = '\\';

        /// <summary>
        /// Keyed by the cipher text followed directly by the key, so a repeated pair returns the
        /// earlier result without decrypting again.
        /// </summary>
        private static readonly Dictionary<string, string> DecryptedStrings = new Dictionary<string, string>();

        /// <summary>
        /// Tested on a datalog file name: a non-space run, a space, a date such as 2023-04-05, a
        /// space, a time with dots such as 10.20.30, a space, any text, and then 1 or 2 before
        /// ".log". For example, "Unit 2023-04-05 10.20.30 x1.log" matches.
        /// </summary>
        private static readonly Regex DATALOG_FILENAME_REGEX = new(@"\S+\s\d{4}-\d+-\d+\s\d+\.\d+\.\d+\s.*[12]\.log$");

        /// <summary>
        /// The false argument turns off user overrides, so localized timestamps in
        /// DoSortLinesByDate always use the standard en-US format.
        /// </summary>
        public static readonly CultureInfo APPMANAGER_CULTURE = new CultureInfo("en-US", false);

        #endregion


        #region Properties

        public static string WindowsProgramFiles
        {
            // Read from the environment on each access; nothing is cached.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Ignores connectType; every caller gets no public-key authentication and
        /// REQUIRED_CASE.ANY.
        /// </summary>
        public static void EstablishSettings(CS_CONNECT_TYPE connectType, out bool pkAuthenticate,
                out REQUIRED_CASE accountNameCase)
        {
            pkAuthenticate = false;
            accountNameCase = REQUIRED_CASE.ANY;
        }
       
        /// <summary>
        /// Fills an AdapterSelector with (IP, name) pairs and then calls ShowDialog on it over
        /// parentWindow. Any exception during enumeration is swallowed, so the dialog still opens
        /// with the adapters added before the failure. The method returns true in every case.
        /// </summary>
        public static bool GetAdapter(Window parentWindow)
        {
            var adapter = new AdapterSelector();
            try
            {
                
         
                // Used only in the Windows branch, where they are reset for each WMI record.
                bool ipEnabled;
                string[] ipAddresses;
                string description;
                if (OperatingSystem.IsLinux())
                {
                    // Runs ifconfig with stdout redirected; if the process cannot be started,
                    // stdout stays empty and no adapters are added.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "ifconfig",
                        Arguments = "",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };

                    var stdout = "";
                    using (var process = Process.Start(startInfo))
                    {
                        if (process != null)
                        {
                            using (var reader = process.StandardOutput)
                            {
                                stdout = reader.ReadToEnd();
                            }
                        }
                    }

                    var lines = stdout.Split('\n');
                    var nameRex = new Regex(@"^(?<NAME>[^\s:]+): .*$");
                    var ipRex = new Regex(@"inet (?<IP>[0-9\.]+).*$");

                    // Be a little flexible about the format or start/length
                    for (var i = 0; i < lines.Length - 1; i++)
                    {
                        // For each header, the inner loop scans forward to the first IPv4 line and
                        // adds it. The outer loop stops one line early because a header needs at
                        // least one following line.
                        if (nameRex.IsMatch(lines[i].Trim()))
                        {
                            var nameMatch = nameRex.Match(lines[i].Trim());
                            var groups = nameMatch.Groups;
                            var name = groups!["NAME"].Value;
                            for (var j = i + 1; j < lines.Length; j++)
                            {
                                var ipMatch = ipRex.Match(lines[j].Trim());
                                var ipGroups = ipMatch.Groups;

                                if (ipMatch.Success)
                                {
                                    var ip = ipGroups!["IP"].Value;
                                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(ip))
                                    {
                                        adapter.AddAdapter(ip, name);
                                        i = j; // skip the already read configuration block
                                        break;
                                    }
                                }
                                else if (string.IsNullOrEmpty(lines[j].Trim()))
                                {
                                    // A blank line ends an interface block that has no IPv4
                                    // address; jumping to it stops the block's lines from being
                                    // scanned again as headers.
                                    i = j;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {

                    // Each Win32_NetworkAdapterConfiguration record is read property by property,
                    // and only IPAddress, IPEnabled and Description are kept.
                    var query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration ");
                    var recs = query.Get();
                    foreach (var record in recs)
                    {
                        description = string.Empty;
                        ipEnabled = false;
                        ipAddresses = Array.Empty<string>();
                        foreach (var prop in record.Properties)
                        {
                            if (prop.Value != null)
                            {
                                if (prop.Name == "IPAddress")
                                {
                                    // The as-cast yields null when the value is not a string
                                    // array; the null check below then skips the record.
                                    ipAddresses = prop.Value as string[];
                                }
                                else if (prop.Name == "IPEnabled")
                                {
                                    ipEnabled = (bool)prop.Value;
                                }
                                else if (prop.Name == "Description")
                                { 
                                   description = prop.Value.ToString() ; 
                                }
                            }
                        }

                        // Only the first address of an adapter that has a description is offered,
                        // so an adapter with IPv4 and IPv6 addresses appears once.
                        if (ipAddresses != null && ipAddresses.Length > 0 && !string.IsNullOrEmpty(description))
                        {
                            adapter.AddAdapter(ipAddresses[0], description);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            adapter.ShowDialog(parentWindow);
            return true;
        }

        /// <summary>
        /// Writes at most 2054 characters plus a terminating zero, so the buffer must hold up to
        /// 2055 bytes. For example, "abc" is written as 61 62 63 00. Non-ASCII characters become
        /// '?'. A zero pointer writes nothing, and other failures, such as a null source, are
        /// swallowed.
        /// </summary>
        public static void CopyStringToUnmanagedAscii(IntPtr pResult, string source)
        {
            if (pResult == IntPtr.Zero)
                return;
            try
            {
                const int limitedLength = 2054;

                var len = Math.Min(limitedLength, source.Length);
                var resultBytes = new byte[len + 1];
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(source), 0, resultBytes, 0, len);
                resultBytes[len] = 0;

                Marshal.Copy(resultBytes, 0, pResult, resultBytes.Length);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The plain text is encoded as ASCII, pushed through the transform from
        /// Encryption.Encryptor(key), and returned as Base64. FlushFinalBlock runs before ToArray
        /// so that any final block the transform still holds is in the bytes that are read.
        /// </summary>
        public static void EncryptString(string plainText, string key, out string result)
        {
            var bytesToEncrypt = Encoding.ASCII.GetBytes(plainText);
            var memoryStream = new MemoryStream();
            var encryptor = new CryptoStream(memoryStream, Encryption.Encryptor(key), CryptoStreamMode.Write);

            encryptor.Write(bytesToEncrypt, 0, bytesToEncrypt.Length);
            encryptor.FlushFinalBlock();
            var cipherBytes = memoryStream.ToArray();
            memoryStream.Close();
            encryptor.Close();
            result = Convert.ToBase64String(cipherBytes);
        }

        public static void EncryptString(string plainText, string key, IntPtr pResult)
        {
            string result;

            // Unmanaged-caller overload; the Base64 result is copied out with the same
            // 2054-character limit.
            EncryptString(plainText, key, out result);

            CopyStringToUnmanagedAscii(pResult, result);
        }

        /// <summary>
        /// The salt must be Base64, and a FormatException from decoding it reaches the caller. The
        /// hash input is the salt bytes followed by the UTF-8 text, and the 32-byte digest is
        /// returned as a 44-character Base64 string.
        /// </summary>
        public static void EncryptStringSHA256(string plainText, string salt, IntPtr pResult)
        {
            var binSalt = Convert.FromBase64String(salt);
            var binText = new UTF8Encoding().GetBytes(plainText);
            var binTotal = new byte[binSalt.Length + binText.Length];

            Buffer.BlockCopy(binSalt, 0, binTotal, 0, binSalt.Length);
            Buffer.BlockCopy(binText, 0, binTotal, binSalt.Length, binText.Length);
            var hash = "";
            using (var sha512 = SHA256.Create())
            {
                hash = Convert.ToBase64String(sha512.ComputeHash(binTotal));
            }

            CopyStringToUnmanagedAscii(pResult, hash);
        }

        public static int ComputeInt32Hash(string data)
        {
            var md5 = MD5.Create();
            // Takes the first four bytes of the MD5 digest of the UTF-8 text and reads them in the
            // machine's byte order, so the same input gives the same value on machines with the
            // same endianness.
            return BitConverter.ToInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(data)), 0);
        }

        #region Decryption

        /// <summary>
        /// Used only with the lock statement, which takes this object's monitor and not the
        /// operating-system mutex.
        /// </summary>
        private static readonly Mutex _decryptionMutex = new Mutex();

        /// <summary>
        /// Decodes the Base64 text, reads once through Encryption.Decryptor(key) into a buffer the
        /// size of the cipher bytes, and decodes the bytes read as UTF-8. An empty cipher text, bad
        /// Base64 or any transform failure gives an empty string.
        /// </summary>
        private static string DecryptString(string cipherText, string key)
        {
            lock (_decryptionMutex)
            {
                try
                {
                    var cipherBytes = Convert.FromBase64String(cipherText);
                    var memoryStream = new MemoryStream(cipherBytes);
                    var decryptor = new CryptoStream(memoryStream, Encryption.Decryptor(key), CryptoStreamMode.Read);
                    var readBytes = new byte[cipherBytes.Length];

                    if (readBytes.Length != 0)
                    {
                        var n = decryptor.Read(readBytes, 0, readBytes.Length);
                        memoryStream.Close();
                        decryptor.Close();
                        return Encoding.UTF8.GetString(readBytes, 0, n);
                    }
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the cached text when the same cipher text and key were decrypted before with
        /// caching on. Otherwise it decrypts, and when cacheResult is set it also caches the
        /// result, including an empty result from a failed decryption.
        /// </summary>
        public static void UnGarble(string cipherText, string cipherKey, ref string result, bool cacheResult)
        {
            var key = cipherText + cipherKey;
            if (DecryptedStrings.ContainsKey(key))
            {
                result = DecryptedStrings[key];
            }
            else
            {
                result = DecryptString(cipherText, cipherKey);
                if (cacheResult)
                {
                    DecryptedStrings.Add(key, result);
                }
            }
        }

        public static void UnGarble(string cipherText, string cipherKey, IntPtr pResult, int cacheResult)
        {
            var result = string.Empty;
            // Only an exact 1 turns caching on; any other integer just decrypts.
            UnGarble(cipherText, cipherKey, ref result, cacheResult == 1);
            CopyStringToUnmanagedAscii(pResult, result);
        }

#endregion

#region File and Folder Functions

        /// <summary>
        /// Produces "count:" followed by each file name moved under destinationPath and ended with
        /// ':'. For example, files a.txt and b.txt with destination "/x" give
        /// "2:/x/a.txt:/x/b.txt:". The count and the names come from two separate directory
        /// listings.
        /// </summary>
        public static void ListFilesInFolder(string path, string destinationPath, out string fileNames)
        {
            fileNames = Directory.GetFiles(path).Length + ":";

            foreach (var filename in Directory.GetFiles(path))
            {
                fileNames = fileNames +
                            CombinePath(destinationPath, Path.GetFileName(filename), "") + ":";
            }
        }

        /// <summary>
        /// Deletes subfolders recursively and then files, leaving the folder itself in place.
        /// Attributes are reset before each file is deleted so that read-only files can be removed.
        /// A failure on one item is ignored, so entries may remain afterwards. A missing path
        /// throws from GetDirectories.
        /// </summary>
        public static void ClearDirectory(string path)
        {
            foreach (var folder in Directory.GetDirectories(path))
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception)
                {
                }
            }

            foreach (var file in Directory.GetFiles(path))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool IsEmpty(string folderPath)
        {
            // Throws rather than returning true when the folder does not exist.
            return !Directory.EnumerateFileSystemEntries(folderPath).Any();
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static bool IsArchivePasswordProtected(string zipFilePath)
        {
            // Returns true as soon as any entry is encrypted; errors from opening the archive
            // reach the caller.
            using (var zip = new ZipFile(zipFilePath))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (entry.IsCrypted)
                        return true; // Password is required to extract files
                }

                return false;
            }
        }

        /// <summary>
        /// Reads one byte from each file entry, because a wrong password only shows up when an
        /// entry's data is opened. A ZipException means false and any other exception is rethrown.
        /// An archive with no file entries returns true.
        /// </summary>
        public static bool VerifyArchivePassword(string zipFilePath, string password)
        {
            try
            {
                using (var zip = new ZipFile(zipFilePath))
                {
                    zip.Password = password;        // Setting the password
                    foreach (ZipEntry entry in zip)
                    {
                        if (!entry.IsFile) continue; // Ignore directories

                        using (var stream = zip.GetInputStream(entry))  // Reading the first byte for validation
                        {
                            if (stream.CanRead)
                            {
                                var firstByte = stream.ReadByte();  // Reading the first byte checks the password
                            }
                        }
                    }
        
                    return true; // Password is correct (no exceptions)
                }
            }
            catch (ZipException)
            {
                return false; // Incorrect password
            }
            catch (Exception)
            {
                throw; // Rethrow for other exceptions
            }
        }

        
        /// <summary>
        /// Builds the zip in the parent of tempSourceFolder, so the archive being written is not
        /// inside the folder being zipped. The trailing separator is trimmed first, so that
        /// "C:\t\src\" gives the parent "C:\t". A non-empty password selects AES-256. The finished
        /// zip then replaces any existing file in destFolder. The finally block deletes the source
        /// folder whether the zip succeeded or not.
        /// </summary>
        public static bool ZipDirectory(string tempSourceFolder, string destFolder, string zipFileName, string password = "")
        {
            try
            {
                try
                {
                    var di = Directory.GetParent(tempSourceFolder.TrimEnd('\\','/'));
                    var zipFile = CombinePath(di!.FullName, zipFileName, "");
                    if (File.Exists(zipFile))
                        File.Delete(zipFile);
                    var fastZip = new FastZip();

                    if (!string.IsNullOrEmpty(password))
                    {
                        fastZip.Password = password;
                        fastZip.EntryEncryptionMethod = ZipEncryptionMethod.AES256;
                    }

                    fastZip.CreateZip(zipFile, tempSourceFolder, true, "");

                    var zipPath = CombinePath(destFolder, zipFileName, "");
                    if (File.Exists(zipPath)) File.Delete(zipPath);   //Required for replacing temporarily
                    File.Move(zipFile, CombinePath(destFolder, zipFileName, ""));
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                Utility.ClearDirectory(tempSourceFolder);
                Directory.Delete(tempSourceFolder);
            }
            return true;
        }

        /// <summary>
        /// Helper method for checking to see if this private shared log file is already too big.
        /// If so, then rename it with an added .bak extension.
        /// </summary>
        public static bool LimitLogfileSize(string filePath, int maxSize)
        {
            // Rotates the log only when it has reached maxSize bytes, replacing any older .bak
            // file. It returns true only when a rotation happened, and any I/O error gives false.
            try
            {
                if (File.Exists(filePath))
                {
                    FileInfo finfo = new FileInfo(filePath);
                    if (finfo.Length >= maxSize)
                    {
                        var newFile = filePath + ".bak";
                        if (File.Exists(newFile))
                            File.Delete(newFile);
                        File.Move(filePath, newFile);
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }
        
        #endregion


        /// <summary>
        /// Checks a given string to see if it is a valid IP address.
        /// </summary>
        /// <param name="ipString">The string to test.</param>

        public static bool ValidIPAddress(string ipString)
        {
              // Delegates to IPAddress.TryParse, which also accepts IPv6 text and short forms such
              // as "1", read as 0.0.0.1.
              return IPAddress.TryParse(ipString, out _);
        }


/// <summary>
        /// Attempts to Ping an IP address.
        /// </summary>
        /// <param name="ipString">The IP address to ping.</param>
        /// <param name="timeout">The timeout for the ping command.</param>
        /// <returns>True if the address replied successfully.</returns>
        public static bool CanPing(string ipString, int timeout)
        {
            // returns true if the IP in the transmitter is pingable
            try
            {
                // Host names are rejected here rather than resolved, so only a literal address is
                // pinged.
                if (!IPAddress.TryParse(ipString, out var ip))
                {
                    return false;
                }

                // Send an echo packet to the target host.  Get the response from the target host.
                Ping p = new Ping();
                PingReply reply = p.Send(ip, timeout);
                // Any status other than Success, such as TimedOut, gives false, and an exception
                // from sending gives false as well.
                return reply.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        #region UCCMedDat log files

        #region Folder Emptying Code

        /// <summary>
        /// Lock object for the datalog state. PurgeOldestDatalogFile holds it while
        /// EnsureSortedDictionary takes it again, which works because monitors are re-entrant.
        /// </summary>
        private static readonly Mutex _dictionaryMutex = new Mutex();

        private static readonly TimeSpan PURGE_TIMER_START = TimeSpan.FromHours(12);      //Run 12 hours after startup
        private static readonly TimeSpan PURGE_TIMER_INTERVAL = TimeSpan.FromHours(24);   //Then always run every 24 hours
        /// <summary>
        /// After a request, the scan timer first fires 5 seconds later and then every 30 seconds
        /// until the queue is empty.
        /// </summary>
        private static readonly TimeSpan ADD_DICTIONARY_START = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ADD_DICTIONARY_INTERVAL = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Maps each scanned folder to its matching files keyed by last write time, oldest first.
        /// PurgeOldestDatalogFile removes entries from it as it examines them.
        /// </summary>
        private static readonly Dictionary<string, SortedDictionary<DateTime, string>>
                _rememberedFileDictionaries = new Dictionary<string, SortedDictionary<DateTime, string>>();
        /// <summary>
        /// Paths deleted by PurgeOldestDatalogFile since the last PurgeDictionaries call.
        /// </summary>
        private static readonly List<string> _deletedFiles = new List<string>();
        /// <summary>
        /// Paths that were found again after being deleted; they are skipped from then on, and
        /// PurgeDictionaries does not clear this list.
        /// </summary>
        private static readonly List<string> _resurrectedFiles = new List<string>();

        /// <summary>
        /// Both timers are created during static initialization and call back on thread-pool
        /// threads. The add timer's first tick with an empty queue stops it.
        /// </summary>
        private static readonly Timer _purgeDictionaryTimer =
                new Timer(PurgeDictionaries, null, PURGE_TIMER_START, PURGE_TIMER_INTERVAL);
        private static readonly Timer _addDictionaryTimer =
          new Timer(AddDictionary, null, ADD_DICTIONARY_START, ADD_DICTIONARY_INTERVAL);

        /// <summary>
        /// Folders queued by EnsureSortedDictionary; AddDictionary takes the first one on each
        /// tick.
        /// </summary>
        private static readonly List<string> _requestedFilePaths = new List<string>();

        /// <summary>
        /// Clearing the remembered scans forces the next EnsureSortedDictionary call for a folder
        /// to queue a new scan, which picks up files created since the last scan.
        /// </summary>
        private static void PurgeDictionaries(object state)
        {
            lock (_dictionaryMutex)
            {
                _rememberedFileDictionaries.Clear();
                _deletedFiles.Clear();
            }
            if (_rememberedFileDictionaries.Count > 0 || _deletedFiles.Count > 0)
                AddToApplicationLog("PurgeDictionaries appears to have failed");
            else
                AddToApplicationLog("Successfully called PurgeDictionaries");
        }

        private static bool AddSortedDictionary(string datalogFolder, string purgeFilePattern)
        {
            var dictionary = new SortedDictionary<DateTime, string>();

            // Scans the folder and every subfolder for the pattern and keys each file by its last
            // write time.
            foreach (var path in Directory.EnumerateFiles(datalogFolder, purgeFilePattern, SearchOption.AllDirectories))
            {
                var time = File.GetLastWriteTime(path);

                // Equal write times are made unique by adding one tick at a time; for example, two
                // files at time T are stored as T and T plus 1 tick.
                while (dictionary.ContainsKey(time))
                    time += TimeSpan.FromTicks(1);

                dictionary.Add(time, path);
            }            
            
            // Throws if the folder is already present; AddDictionary catches that error and logs
            // it.
            _rememberedFileDictionaries.Add(datalogFolder, dictionary);

            // Restarts the 24-hour clear so that a full interval passes after the latest scan
            // before it is discarded.
            _purgeDictionaryTimer.Change(PURGE_TIMER_INTERVAL, PURGE_TIMER_INTERVAL);

            return dictionary.Count > 0;
        }

        /// <summary>
        /// Timer callback that scans one queued folder per tick. For example, three folders queued
        /// together are scanned about 5, 35 and 65 seconds later. The timer is stopped once the
        /// queue is empty.
        /// </summary>
        private static void AddDictionary(object state)
        {
            if (_requestedFilePaths.Count > 0)
            {
                lock (_dictionaryMutex)
                {
                    var path = _requestedFilePaths.First();
                    _requestedFilePaths.Remove(path);

                    try
                    {
                        AddSortedDictionary(path, _purgeFilePattern);
                    }
                    catch (Exception exc)
                    {
                        AddToApplicationLog($"Failed scanning datalog folder \"{path}\": {exc.Message}");
                    }
                }
            }
            if (_requestedFilePaths.Count == 0)
                _addDictionaryTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        // Each queue item will cause another dictionary add job, however, Uri lists should be short.
        // This way is better than using an asynchronous target requiring deterministic calling sequences in UI.
        private static bool EnsureSortedDictionary(string datalogFolder, string purgeFilePattern)
        {
            // Returns true only when the folder's scan exists and still has entries. Otherwise it
            // queues the folder once, restarts the scan timer and returns false, so the caller
            // skips this round.
            lock (_dictionaryMutex)
            {
                if (_rememberedFileDictionaries.ContainsKey(datalogFolder))
                    return _rememberedFileDictionaries[datalogFolder].Count > 0;

                // At most, this queue will only be filled after each call to PurgeDictionaries for each Uri requested.
                if (!_requestedFilePaths.Contains(datalogFolder))
                {
                    // Overwrites the shared pattern, which any scan still queued will also use.
                    _purgeFilePattern = purgeFilePattern;
                    _requestedFilePaths.Add(datalogFolder);
                    _addDictionaryTimer.Change(ADD_DICTIONARY_START, ADD_DICTIONARY_INTERVAL);
                    AddToApplicationLog($"Adding a new path to the dictionary...");
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes at most one file per call: the oldest remembered file dated at or before now
        /// minus DatalogPurgeFileMinDays, not already deleted, whose name matches
        /// DATALOG_FILENAME_REGEX. For example, with 30 days, matching files dated 40 and 35 days
        /// ago are removed by two separate calls. message is set only when a file is deleted.
        /// </summary>
        public static void PurgeOldestDatalogFile(string datalogFolder, string purgeFilePattern,
                int DatalogPurgeFileMinDays, ref string message)
        {
            var deletedPath = string.Empty;

            var deletionTime = DateTime.Now - TimeSpan.FromDays(DatalogPurgeFileMinDays);

            lock (_dictionaryMutex)
            if (EnsureSortedDictionary(datalogFolder, purgeFilePattern)) // Must run first time.
            {
                var toRemove = new List<DateTime>();
                foreach (var time in _rememberedFileDictionaries[datalogFolder].Keys)
                {
                    // Entries dated exactly at the cutoff are still eligible.
                    if (time.CompareTo(deletionTime) > 0)       // Stop at the first entry newer than the cutoff.
                        break;

                    // Every examined entry is dropped from the scan, including skipped ones and
                    // the one deleted, so later calls start past them.
                    toRemove.Add(time);
                    
                    var path = _rememberedFileDictionaries[datalogFolder][time];

                    if (_resurrectedFiles.Contains(path))
                        continue;

                    // A path this process already deleted since the last clear is moved to
                    // _resurrectedFiles and is never deleted again.
                    if (_deletedFiles.Contains(path))
                    {
                        _resurrectedFiles.Add(path);
                        continue;
                    }

                    // Only the part after the last backslash is tested. A path with no backslash
                    // gives -1 + 1 = 0, so the whole path is tested.
                    if (!DATALOG_FILENAME_REGEX.IsMatch(path[(path.LastIndexOf('\\') + 1)..]))
                        continue;

                    deletedPath = path;
                    // deletionTime is reused to carry the deleted file's timestamp into the
                    // message.
                    deletionTime = time;

                    break;
                }

                foreach (var time in toRemove)
                    _rememberedFileDictionaries[datalogFolder].Remove(time);

                if (!string.IsNullOrEmpty(deletedPath))
                {
                    // A failure to delete propagates to the caller, but the entry has already been
                    // removed from the scan.
                    File.Delete(deletedPath);
                    _deletedFiles.Add(deletedPath);
                    message = $"Purged datalog file \"{deletedPath}\" dated {deletionTime}.";
                    AddToApplicationLog(message);
                }
            }
        }

#endregion

#endregion

#region Folder Path Functions

        public static string InstallationFolder()
        {
            // On Linux this is /home/Obtanix/ProgramFiles/CoreServiceTools. On Windows it is the
            // Program Files folder plus Obtanix\CoreServiceTools.
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? CombinePath(MyLinuxRootFolder, LinuxProgramFiles, ToolsSuiteName)
                    : CombinePath(WindowsProgramFiles, Obtanix, ToolsSuiteName);
        }

        /// <summary>
        /// Windows uses the common application data folder with the Obtanix subfolder, and Linux
        /// uses MyLinuxRootFolder plus ProgramData. Each read creates the folder if it is missing.
        /// </summary>
        public static string ObtanixProgramDataFolder
        {
            get
            {
                var path = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                                ? CombinePath(MyLinuxRootFolder, ProgramData, "")
                                : CombinePath(
                                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData,
                                                Environment.SpecialFolderOption.Create), Obtanix, "");
                Directory.CreateDirectory(path);

                return path;
            }
        }

        public static string AppManagerProgramDataFolder
        {
            get
            {
                // Reading ObtanixProgramDataFolder creates the parent, and the next line creates
                // this subfolder.
                var path = CombinePath(ObtanixProgramDataFolder, AppManager, "");
                Directory.CreateDirectory(path);

                return path;
            }
        }

        /// <summary>
        /// Unlike its sibling properties, this one builds the path without creating the folder.
        /// </summary>
        public static string AppManagerSPTempFolder { get => CombinePath(AppManagerProgramDataFolder, "SPTemp", ""); }

        public static string AppManagerConfigurationFolder
        {
            get
            {
                // On Linux the configuration shares the program data folder; on Windows it goes in
                // the per-user roaming ApplicationData folder.
                var path = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                        ? AppManagerProgramDataFolder
                        : CombinePath(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                                        Environment.SpecialFolderOption.Create), Obtanix, AppManager);
                Directory.CreateDirectory(path);

                return path;
            }
        }

        /// <summary>
        /// Computed once during static initialization, which is also when the program data folders
        /// are first created.
        /// </summary>
        public static readonly string ApplicationLogPath = CombinePath(AppManagerProgramDataFolder, "ApplicationLog.txt","");
        private static readonly string ApplicationLogBackupPath = ApplicationLogPath + ".bak";

        /// <summary>
        /// When the log exceeds 1 MiB (1,048,576 bytes), it is copied over the .bak file and
        /// deleted, so at most the current log and one backup exist.
        /// </summary>
        public static void AddToApplicationLog(string message)
        {
            try
            {
                var applicationLogFile = new FileInfo(ApplicationLogPath);
                if (applicationLogFile.Exists && applicationLogFile.Length > 1024 * 1024)
                {
                    File.Copy(ApplicationLogPath, ApplicationLogBackupPath, true);
                    applicationLogFile.Delete();
                }
            }
            catch (Exception exc)
            {
                File.AppendAllText(ApplicationLogPath, $"{DateTime.Now}: Failed backing up application log file: {exc.Message}.{Environment.NewLine}");
            }

            try
            {
                // Empty messages and messages that begin with a newline are written as they are;
                // others get a local timestamp prefix. No line break is added here.
                if (string.IsNullOrEmpty(message) || message.StartsWith(Environment.NewLine))
                    File.AppendAllText(ApplicationLogPath, message);
                else
                    File.AppendAllText(ApplicationLogPath, $"{DateTime.Now}: {message}");
            }
            catch (Exception exc)
            {
                // A failed write is reported only through Trace, so logging never throws from
                // here.
                Trace.WriteLine(exc.Message);
            }
        }

        public static string TimezoneSuffix(bool bDatalogFilenamesNotLocalized)
        {
            // Gives " (UTC+0)" when names are not localized. Otherwise it gives the current
            // whole-hour offset: UTC-5 gives " (UTC-5)" and a zero offset gives "+0". A +5:30
            // offset shows as "+5" because only Hours is used.
            return " (UTC" + (bDatalogFilenamesNotLocalized
                    ? "+0" : TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Hours.ToString("+0;-#")) + ")";
        }

        public static void TimezoneSuffixForC(IntPtr pResult, int iDatalogFilenamesNotLocalized)
        {
            // Any non-zero integer means filenames are not localized.
            CopyStringToUnmanagedAscii(pResult, TimezoneSuffix(iDatalogFilenamesNotLocalized != 0));
        }

        public static void CurrentLocalTimeString(IntPtr pResult)
        {
            // Uses the current culture's default date and time format.
            CopyStringToUnmanagedAscii(pResult, (DateTime.Now).ToString());
        }

#endregion

#region Control Service Pack Functions

        /// <summary>
        /// True for a non-empty string whose first character is a letter, a digit or one of the
        /// listed symbols. Compatibility lines that start otherwise, such as with '#' or ';', are
        /// ignored.
        /// </summary>
        private static bool HasValidLeadingPartCharacter(string s)
        {
            if (s.Length > 0)
            {
                if (char.IsLetterOrDigit(s[0]))
                    return true;

                const string validSpecialCharacters = "!@$%^&*()/-_=+[]{}<>:";

                return validSpecialCharacters.Contains(s[0]);
            }

            return false;
        }

        /// <summary>
        ///  This method is used to indicate if a service pack update is compatible before updating control service pack files.
        /// </summary>
        public static bool ServicePackCompatible(string spFolder, string footprintDescription, ref string allowedValues)
        {
            // The backslash in the relative part is rewritten by CombinePath, so this also works
            // on Linux. A missing file means compatible.
            var filePath = CombinePath(spFolder, @"Compatibility\Compatibility.txt");
            if (File.Exists(filePath))
            {
                // "???" marks that no usable line has been seen yet; the first usable line is then
                // kept to report the allowed values.
                allowedValues = "???";

                using (var reader = new StreamReader(filePath))
                {
                    var text = reader.ReadToEnd();
                    // Splitting on both '\r' and '\n' leaves empty entries for CRLF files, and the
                    // leading-character check drops them.
                    var lines = text.Split(new char[] { '\n', '\r' });
                    for (var i = 0; i < lines.Length; i++)
                    {
                        var line = lines[i].Trim();
                        if (HasValidLeadingPartCharacter(line))
                        {
                            if (allowedValues == "???")
                                allowedValues = line;

                            var criteria = line.Split(',');
                            for (var j = 0; j < criteria.Length; j++)
                            {
                                var substr = criteria[j].Trim();
                                if (HasValidLeadingPartCharacter(substr))
                                {
                                    // A substring match is enough. With the line "A100, B200", the
                                    // description "Model B200 rev3" passes, while "C300" fails and
                                    // allowedValues returns "A100, B200".
                                    if (footprintDescription.Contains(substr))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }

                    // A file with no usable lines counts as compatible.
                    return allowedValues == "???";
                }
            }

            return true;
        }

#endregion

#region Other File Functions

        public static bool LocalFileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Copies a Service Pack file to an executable file in the temp folder, returning false if there was no .sp file extension.
        /// </summary>

        public static bool SPFileToTempExe(string filename, IntPtr pResult)
        {
            try
            {
                // The extension check ignores case. The copy's name is lowercased with ".sp"
                // replaced, so "Pack_V2.SP" becomes "pack_v2.exe" in the temp folder and
                // overwrites any earlier copy. The path is written to pResult only on success.
                if (filename.EndsWith(".sp", StringComparison.OrdinalIgnoreCase))
                {
                    var tempFile =
                            CombinePath(Path.GetTempPath(), Path.GetFileName(filename).ToLower().Replace(".sp", ".exe"), "");
                    File.Copy(filename, tempFile, true);
                    CopyStringToUnmanagedAscii(pResult, tempFile);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
        //----------------------------------- sorting file lines utilities --------------------//
        public static void GetCommonStrings(string m1, string m2, char separator, out string result)
        {
            // Both buffers are sorted by date and have their timestamps stripped before
            // comparison. For example, with separator ';', "2023-01-02 10:00:00 A;2023-01-01
            // 09:00:00 B" becomes "B;A;", and intersecting it with "2023-02-01 08:00:00 B" gives
            // "B;".
            string m3;
            DoSortLinesByDate(m1, separator, DateTreatment.Strip, out m3);
            string m4;
            DoSortLinesByDate(m2, separator, DateTreatment.Strip, out m4);
            var list1 = m3.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            var list2 = m4.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            // Intersect removes duplicates and keeps the order of the first list.
            var intersectedList = list1.Intersect(list2);
            var temp = string.Empty;
            if (intersectedList.Any())
            {
                foreach (var s in intersectedList)
                {
                    if (s.Trim().Length > 0)
                        temp += s + separator;
                }
            }
            // Each kept entry is followed by the separator; Trim removes the final one only when
            // the separator is whitespace.
            result = temp.Trim();
        }

        /// <summary>
        /// Maps a raw line to its parsed time and the matched date text, so the repeated
        /// comparisons during a sort do not run the regexes again.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DateTime, string>> TimestampCache =
                new Dictionary<string, Tuple<DateTime, string>>();

        /// <summary>
        /// Succeeds only when a minutes group was captured; seconds default to 0. A PM hour below
        /// 12 gets 12 added and "12 AM" becomes 0, so "01:15:00 PM" gives 13:15. The parsed digits
        /// are labeled UTC.
        /// </summary>
        private static bool GetDateTimeStamp(string line, Regex dtRegex, ref DateTime dt, ref string dtString)
        {
            var dateMatch = dtRegex.Match(line.TrimEnd('\r'));
            if (dateMatch.Success)
            {
                GroupCollection groups = dateMatch.Groups;
                if (!string.IsNullOrEmpty(groups[MINUTES].Value))
                {
                    var sec = 0;
                    if (!string.IsNullOrEmpty(groups[SECONDS].Value))
                        sec = Convert.ToInt32(groups[SECONDS].Value);
                    var hour = Convert.ToInt32(groups[HOURS].Value);

                    if (groups[AM_PM].Value.Equals("pm", StringComparison.OrdinalIgnoreCase) && hour < 12)
                        hour += 12;
                    else if (groups[AM_PM].Value.Equals("am", StringComparison.OrdinalIgnoreCase) && hour == 12)
                        hour = 0;

                    dt = new DateTime(Convert.ToInt32(groups[YEAR].Value),
                            Convert.ToInt32(groups[MONTH].Value), Convert.ToInt32(groups[DAY].Value), hour,
                            Convert.ToInt32(groups[MINUTES].Value), sec, DateTimeKind.Utc);

                    // dtString keeps only the date text. In "Log: 2023-01-02 10:00:00 x", the
                    // prefix "Log: " is removed and "2023-01-02 10:00:00 " remains, including the
                    // trailing space that \s* matched.
                    dtString = string.IsNullOrEmpty(groups[PREFIX].Value)
                            ? dateMatch.Value.TrimStart()
                            : dateMatch.Value.Replace(groups[PREFIX].Value, "").TrimStart();

                    if (!string.IsNullOrEmpty(groups[SUFFIX].Value))
                        dtString = dtString.Replace(groups[SUFFIX].Value, "").TrimEnd();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries year-first with seconds, then month-first with seconds, then year-first without
        /// seconds. A line matching none gets DateTime.MinValue and an empty string, which is
        /// cached too, so undated lines sort first.
        /// </summary>
        private static DateTime GetDateFromLine(string line, out string dateTimeString)
        {
            if (TimestampCache.ContainsKey(line))
            {
                dateTimeString = TimestampCache[line].Item2;
                return TimestampCache[line].Item1;
            }

            var dt = DateTime.MinValue;
            dateTimeString = "";
            if (!GetDateTimeStamp(line, DateTimeRegex1, ref dt, ref dateTimeString))
            {
                if (!GetDateTimeStamp(line, DateTimeRegex2, ref dt, ref dateTimeString))
                    GetDateTimeStamp(line, DateTimeRegex3, ref dt, ref dateTimeString);
            }

            if (!(TimestampCache.Count < MAX_TS_CACHE))
                TimestampCache.Clear();

            TimestampCache.Add(line, new Tuple<DateTime, string>(dt, dateTimeString));

            return dt;
        }

        /// <summary>
        /// Strip is used by GetCommonStrings; None and Localize are chosen by SortLinesByDate.
        /// </summary>
        private enum DateTreatment
        {
            None,
            Strip,
            Localize
        }

        private static void DoSortLinesByDate(string buffer, char separator, DateTreatment dateTreatment,
                out string result)
        {
            var lines = buffer.Split(separator).ToList();

            // List.Sort is not stable, so lines with equal times, including undated lines, may
            // change their relative order.
            lines.Sort((l1, l2) =>
            {
                return GetDateFromLine(l1, out _).CompareTo(GetDateFromLine(l2, out _));
            });

            result = string.Empty;
            foreach (var line in lines)
            {
                // Whitespace-only lines are dropped; each kept line is trimmed and followed by the
                // separator, including the last one.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var dt = GetDateFromLine(line, out var matching);
                    // Localize applies only when MainWindow.LocalizeTimestamps is set. The
                    // UTC-labeled time is then converted to local time in en-US format, so at
                    // UTC-5 "2023-01-02 10:00:00" becomes "1/2/2023 5:00:00 AM".
                    if (dateTreatment == DateTreatment.Strip &&
                            !string.IsNullOrEmpty(matching))
                        result += line.Replace(matching, "").Trim();
                    else if (dateTreatment == DateTreatment.Localize &&
                             !string.IsNullOrEmpty(matching) && dt != DateTime.MinValue &&
                             ZalvaniaManager.MainWindow.LocalizeTimestamps)
                        result += line.Replace(matching, dt.ToLocalTime().ToString(APPMANAGER_CULTURE)).Trim();
                    else
                        result += line.Trim();

                    result += separator;
                }
            }

            return;
        }

        public static void SortLinesByDate(string buffer, char separator, out string sortedBuffer, bool localize)
        {
            // With localize false, lines are only sorted and trimmed, and their timestamps are
            // left as written.
            DoSortLinesByDate(buffer, separator, localize ? DateTreatment.Localize : DateTreatment.None, 
                    out sortedBuffer);
        }
        
        public static bool IsPublisherSigned(string filename)
        {
            try
            {
                // Reads the signer certificate embedded in the file; an unsigned file throws,
                // which gives false.
                var cert = X509Certificate.CreateFromSignedFile(filename);
                string subject = cert.Subject;
                if (string.IsNullOrEmpty(subject))
                    return false;

                using (var publisherCert = new X509Certificate2(cert))
                using (var chain = new X509Chain())
                {
                    // The result is whether the signer's certificate chain builds under the
                    // default X509Chain policy.
                    return chain.Build(publisherCert);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Linux style is chosen when path1 contains '/' or the process runs on Linux; the combined
        /// path then has every separator rewritten to that style. On Windows, ("/srv", "a\\b")
        /// gives "/srv/a/b" and ("C:\\x", "y/z") gives "C:\\x\\y\\z".
        /// </summary>
        public static string CombinePath(string path1, string path2, string path3 = "")
        {
            //Linux server connection support.
            bool isLinux = path1.Contains('/') || OperatingSystem.IsLinux();
            if (isLinux)
            {
                return Path.Combine(path1, path2, path3).Replace(windowsSeparator, linuxSeparator);
            }
            return Path.Combine(path1, path2, path3).Replace(linuxSeparator, windowsSeparator);
        }

        public static string GetDirectoryName(string path)
        {
            //Linux server connection support.
            bool isLinux = path.Contains('/') || OperatingSystem.IsLinux();

            // On Windows, Path.GetDirectoryName returns backslashes even for "/srv/a/b.txt",
            // giving "\srv\a", which the replace below turns back into "/srv/a".
            string? parentFolder = Path.GetDirectoryName(path);

            // A bare name or a root has no parent, so the separator alone is returned, for example
            // "/" for "file.txt" on Linux.
            if (string.IsNullOrEmpty(parentFolder)) 
                return isLinux ? linuxSeparator.ToString() : windowsSeparator.ToString();

            return isLinux ? parentFolder.Replace(windowsSeparator, linuxSeparator) : parentFolder;
        }

#region Datetime
        /// <summary>
        /// First tries a general invariant-culture parse, then each exact format in
        /// ExactDateTimeFormats in order. If none succeeds, dt is DateTime.MinValue and the result
        /// is false.
        /// </summary>
        public static bool ObtanixParseDateTime(string rawDateTime, out DateTime dt)
        {
            try
            {
                dt = DateTime.Parse(rawDateTime, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                foreach (var dateTimeFormat in ExactDateTimeFormats)
                {
                    try
                    {
                        dt = DateTime.ParseExact(rawDateTime, dateTimeFormat, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            dt = DateTime.MinValue;
            return false;
        }

        public static DateTime ObtanixParseDateTime(string rawDateTime)
        {
            // Returns DateTime.MinValue on failure, which cannot be told apart from a parsed
            // minimum value.
            ObtanixParseDateTime(rawDateTime, out var dt);
            return dt;
        }

        /// <summary>
        /// Year-first with seconds and an optional AM/PM, such as "2023-1-5 09:05:07 PM". The hour
        /// must be two digits starting with 0, 1 or 2.
        /// </summary>
        private static readonly Regex DateTimeRegex1 =
                new(
                        "(?<prefix>.*?)(?<year>\\d{4})[/-](?<month>\\d{1,2})[/-](?<day>\\d{1,2})\\s+(?<hour>[012]\\d)[:\\.](?<min>[012345]\\d)[:\\.](?<sec>[012345]\\d)\\s*(?<am_pm>[AaPp][Mm]){0,1}(?<suffix>.*?)");

        /// <summary>
        /// Month-first with seconds, such as "1/5/2023 09:05:07".
        /// </summary>
        private static readonly Regex DateTimeRegex2 =
                new(
                        "(?<prefix>.*?)(?<month>\\d{1,2})[/-](?<day>\\d{1,2})[/-](?<year>\\d{4})\\s+(?<hour>[012]\\d)[:\\.](?<min>[012345]\\d)[:\\.](?<sec>[012345]\\d)\\s*(?<am_pm>[AaPp][Mm]){0,1}(?<suffix>.*?)");

        /// <summary>
        /// Year-first without seconds or AM/PM, such as "2023-01-05 09:05". The missing groups read
        /// as empty, so GetDateTimeStamp uses 0 seconds and no 12-hour correction.
        /// </summary>
        private static readonly Regex DateTimeRegex3 =
                new(
                        "(?<prefix>.*?)(?<year>\\d{4})[/-](?<month>\\d{1,2})[/-](?<day>\\d{1,2})\\s+(?<hour>[012]\\d)[:\\.](?<min>[012345]\\d)(?<suffix>.*?)");

        /// <summary>
        /// The 24-hour form of each pattern comes before its 12-hour form; the hh forms have no
        /// AM/PM marker.
        /// </summary>
        private static readonly List<string> ExactDateTimeFormats = new()
        {
                "MM-dd-yyyy HH:mm:ss",
                "MM-dd-yyyy hh:mm:ss",
                "MM/dd/yyyy HH:mm:ss",
                "MM/dd/yyyy hh:mm:ss",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd hh:mm:ss",
                "yyyy/MM/dd HH:mm:ss",
                "yyyy/MM/dd hh:mm:ss",
        };

#endregion

        public static string HeaderAsString(object header)
        {
            // A TextBlock header gives its Text, any other object gives ToString, and null gives
            // an empty string.
            return (header is TextBlock textBlockHeader ? textBlockHeader.Text : header?.ToString()) ?? "";
        }

#endregion

#endregion

    }
}
