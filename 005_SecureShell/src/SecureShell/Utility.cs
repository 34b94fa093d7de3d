/*
 * Static helpers for a native caller: most public methods that take an IntPtr write their string
 * result into caller-owned memory as null-terminated ASCII through CopyStringToUnmanagedAscii.
 * They cover string encryption, salted hashing and cached decryption, folder and file housekeeping
 * (zip rotation, log rotation, clearing folders), and sorting and comparing log lines by embedded
 * timestamps. The datalog purge deletes at most one old file per call, using per-folder indexes
 * sorted by write time. These indexes are built lazily: EnsureSortedDictionary queues a folder,
 * the AddDictionary timer callback builds its index on a later tick, and PurgeDictionaries
 * periodically throws all indexes away, so the first calls for a folder purge nothing. The index
 * state is shared between caller threads and timer threads under a lock on _dictionaryMutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SecureShell
{
  public static class Utility
  {
    #region Fields

    /// <summary>
    /// Only one pattern is held: the most recent one queued by EnsureSortedDictionary is used by
    /// AddDictionary for whichever folder it indexes next.
    /// </summary>
    private static string _purgeFilePattern;
    /// <summary>
    /// These must equal the named groups of DateTimeRegex1, which are read back by name in
    /// StripDates and GetDateFromLine.
    /// </summary>
    private const string MESSAGE = "message";
    private const string YEAR = "year";
    private const string MONTH = "month";
    private const string DAY = "day";
    private const string HOURS = "hour";
    private const string MINUTES = "min";
    private const string SECONDS = "sec";
    /// <summary>
    /// GetDateFromLine empties TimestampCache once it holds this many entries, before adding the
    /// next one.
    /// </summary>
    private const int MAX_TS_CACHE = 100;
    #endregion
    /// <summary>
    /// Only LINUX_PK turns on public key authentication, and only SSH_DISCOVER_ONLY gives UNKNOWN
    /// case; any other value, including LINUX_SSH_SFTP, yields false and ANY.
    /// </summary>
    public static void EstablishSettings(CS_CONNECT_TYPE connectType, out bool pkAuthenticate, out REQUIRED_CASE accountNameCase)
    {
      switch (connectType)
      {
        case CS_CONNECT_TYPE.LINUX_PK:
          pkAuthenticate = true;
          accountNameCase = REQUIRED_CASE.ANY;
          break;
        case CS_CONNECT_TYPE.LINUX_SSH_SFTP:
          pkAuthenticate = false;
          accountNameCase = REQUIRED_CASE.ANY;
          break;
        case CS_CONNECT_TYPE.SSH_DISCOVER_ONLY:
          pkAuthenticate = false;
          accountNameCase = REQUIRED_CASE.UNKNOWN;
          break;
        default:
          pkAuthenticate = false;
          accountNameCase = REQUIRED_CASE.ANY;
          break;
      }
    }

    #region Security

    public static string CHILKAT_AUTHORIZATION
    {
      get
      {
        return "CHILKAT_UNLOCK_CODE_PLACEHOLDER";
      }
    }

    /// <summary>
    /// Keyed on cipher text followed by key; filled only by UnGarble when caching is requested, and
    /// never cleared here.
    /// </summary>
    private static Dictionary<string, string> DecryptedStrings = new Dictionary<string, string>();

    /// <summary>
    /// Writes at most 2054 characters plus a zero terminator, so the destination must hold up to
    /// 2055 bytes; "abc" becomes the four bytes 61 62 63 00. A zero pointer writes nothing, and any
    /// exception, such as a null source, is swallowed.
    /// </summary>
    public static void CopyStringToUnmanagedAscii(IntPtr pResult, string source)
    {
      if (pResult == IntPtr.Zero)
      {
        return;
      }

      try
      {
        // ASCII gives one byte per character, so the character count equals the byte count;
        // characters outside ASCII become '?'.
        int destinationSize = Math.Min(2054, source.Length);
        byte[] bytDest = new byte[destinationSize + 1];
        System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(source), 0, bytDest, 0, destinationSize);
        // A 3000-character string arrives as its first 2054 characters, terminated here.
        bytDest[destinationSize] = 0;
        Marshal.Copy(bytDest, 0, pResult, bytDest.Length);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Encrypts the ASCII bytes of plainText with the transform from Encryption.Encryptor(key) and
    /// returns the Base64 text, subject to the 2054-character cap.
    /// </summary>
    public static void EncryptString(string plainText, string key, IntPtr pResult)
    {
      byte[] plainTextBytes = Encoding.ASCII.GetBytes(plainText);
      var memStream = new MemoryStream();
      var cryptStream = new CryptoStream(memStream, Encryption.Encryptor(key), CryptoStreamMode.Write);
      cryptStream.Write(plainTextBytes, 0, plainTextBytes.Length);
      // Must run before ToArray: the final padded block stays buffered in the CryptoStream until
      // it is flushed, and the output would be short without it.
      cryptStream.FlushFinalBlock();
      byte[] resultBytes = memStream.ToArray();
      memStream.Close();
      cryptStream.Close();
      CopyStringToUnmanagedAscii(pResult, Convert.ToBase64String(resultBytes));
    }

    /// <summary>
    /// Decodes the Base64 salt, puts it before the UTF-8 bytes of plainText, and returns the Base64
    /// SHA-256 of the whole, always 44 characters for the 32-byte digest. Invalid Base64 in salt
    /// throws FormatException to the caller.
    /// </summary>
    public static void EncryptStringSHA256(string plainText, string salt, IntPtr pResult)
    {
      byte[] saltBytes = Convert.FromBase64String(salt);
      byte[] plainTextBytes = new UTF8Encoding().GetBytes(plainText);
      byte[] dstBytes = new byte[saltBytes.Length + plainTextBytes.Length];
      System.Buffer.BlockCopy(saltBytes, 0, dstBytes, 0, saltBytes.Length);
      System.Buffer.BlockCopy(plainTextBytes, 0, dstBytes, saltBytes.Length, plainTextBytes.Length);
      string hashedString = "";
      using (var sha256 = SHA256.Create())
      {
        hashedString = Convert.ToBase64String(sha256.ComputeHash(dstBytes));
      }

      CopyStringToUnmanagedAscii(pResult, hashedString);
    }

    /// <summary>
    /// Takes the first four bytes of the MD5 digest of the UTF-8 text in the platform's byte order,
    /// so equal strings give equal values on machines of the same endianness.
    /// </summary>
    public static Int32 ComputeInt32Hash(string data)
    {
      MD5 md5 = MD5.Create();
      return System.BitConverter.ToInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data)), 0);
    }

    /// <summary>
    /// Used only as a lock target; lock uses the object's monitor, not the Mutex wait handle.
    /// </summary>
    static Mutex _decryptionMutex = new Mutex();

    /// <summary>
    /// Decodes the Base64 text, reads it through Encryption.Decryptor(key) into a buffer as long as
    /// the cipher text, which padded plain text cannot exceed, and decodes the bytes read as UTF-8.
    /// Empty cipher text and any exception (bad Base64, wrong key) give string.Empty.
    /// </summary>
    private static string DecryptString(string cipherText, string key)
    {
      try
      {
        lock (_decryptionMutex)
        {
          byte[] cipherBytes = Convert.FromBase64String(cipherText);

          var memStream = new MemoryStream(cipherBytes);
          var cryptStream = new CryptoStream(memStream, Encryption.Decryptor(key), CryptoStreamMode.Read);
          byte[] plainTextBytes = new byte[cipherBytes.Length];
          if (plainTextBytes.Length > 0)
          {
            int decryptedByteCount = cryptStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memStream.Close();
            cryptStream.Close();

            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
          }
        }
      }
      catch (Exception)
      {
      }
      return string.Empty;
    }

    /// <summary>
    /// On a cache miss the string is decrypted and stored only when cacheResult is set; a failed
    /// decryption's empty string is cached as well.
    /// </summary>
    public static void UnGarble(string cipherText, string cipherKey, ref string result, bool cacheResult)
    {
      string sKey = cipherText + cipherKey;

      if (DecryptedStrings.ContainsKey(sKey))
      {
        result = DecryptedStrings[sKey];
      }
      else
      {
        result = DecryptString(cipherText, cipherKey);
        if (cacheResult)
        {
          DecryptedStrings.Add(sKey, result);
        }
      }
    }

    /// <summary>
    /// Caching is turned on only when cacheResult is exactly 1.
    /// </summary>
    public static void UnGarble(string cipherText, string cipherKey, IntPtr pResult, int cacheResult)
    {
      string result = string.Empty;
      UnGarble(cipherText, cipherKey, ref result, cacheResult == 1);
      CopyStringToUnmanagedAscii(pResult, result);
    }

    #endregion
    /// <summary>
    /// Builds "count:" then destinationPath plus each bare file name followed by ':'; with
    /// destinationPath "out/" and files a.txt and b.txt the result is "2:out/a.txt:out/b.txt:".
    /// destinationPath is joined directly, so it needs its own trailing separator.
    /// </summary>
    public static void ListFilesInFolder(String path, String destinationPath, IntPtr pResult)
    {
      int iCount = Directory.GetFiles(path).Count();
      string result = iCount.ToString() + ":";
      foreach (string f in Directory.GetFiles(path))
      {
        string s = f.Contains("\\") ? f.Substring(f.LastIndexOf('\\') + 1) : f;
        result += destinationPath + s + ":";
      }

      CopyStringToUnmanagedAscii(pResult, result);
    }

    /// <summary>
    /// Deletes subfolders recursively, then files with their attributes reset so read-only files
    /// can go; failures on single items are ignored, so some may remain, and the folder itself
    /// stays. A missing path throws from GetDirectories.
    /// </summary>
    public static void ClearDirectory(string path)
    {
      foreach (string subDirectory in Directory.GetDirectories(path))
      {
        try
        {
          Directory.Delete(subDirectory, true);
        }
        catch (Exception)
        {
        }
      }

      foreach (string file in Directory.GetFiles(path))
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

    public static void CreateDirectory(string path)
    {
      Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Zips the folder's contents to the parent folder, moves the archive into destFolder as
    /// zipFileBaseName.zip, and renames any earlier archive there to "zipFileBaseName &lt;last
    /// write time as yyyy-MM-dd HH.mm.ss&gt;.zip". destFolder is joined by concatenation, so it
    /// must end with a separator.
    /// </summary>
    public static bool ZipDirectory(string tempSourceFolder, string destFolder, string zipFileBaseName)
    {
      try
      {
        // first remove the zip filename if it exists
        DirectoryInfo parentDir = Directory.GetParent(tempSourceFolder.TrimEnd('\\'));
        // The archive goes beside the source folder, not inside it, so CreateFromDirectory does
        // not try to include the file it is writing; TrimEnd keeps GetParent from returning the
        // folder itself when the path ends with a backslash.
        var tempZipFileName = string.Format(@"{0}\{1}.zip", parentDir, zipFileBaseName);
        if (File.Exists(tempZipFileName))
        {
          File.Delete(tempZipFileName);
        }

        //now zip us up (without the top level folder)
        ZipFile.CreateFromDirectory(tempSourceFolder, tempZipFileName);

        string destinationPath = destFolder + zipFileBaseName + ".zip";
        if (File.Exists(destinationPath))
        {
          // move the last one down one level
          File.Move(destinationPath, destFolder + zipFileBaseName + " " + File.GetLastWriteTime(destinationPath).ToLocalTime().ToString("yyyy-MM-dd HH.mm.ss") + ".zip");

          // File.Move throws when its target exists, so this clears the target before the final
          // move.
          if (File.Exists(destinationPath))
          {
            File.Delete(destinationPath);
          }
        }

        File.Move(tempZipFileName, destinationPath);

        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        // Runs on success and failure alike; if ClearDirectory left items behind, Directory.Delete
        // throws here and that exception replaces the return value.
        ClearDirectory(tempSourceFolder);
        Directory.Delete(tempSourceFolder);
      }
    }

    /// <summary>
    /// Every character invalid in a file name, separators included, becomes '_'.
    /// </summary>
    public static void LegalizeFilename(string filename, IntPtr pResult, int length)
    {
      foreach (char c in System.IO.Path.GetInvalidFileNameChars())
        if (filename.Contains(c))
          filename = filename.Replace(c, '_');

      CopyStringToUnmanagedAscii(pResult, filename);
    }

    /// <summary>
    /// GetInvalidPathChars is a smaller set than the file name set, so separators and drive colons
    /// survive.
    /// </summary>
    public static void LegalizePath(string path, IntPtr pResult, int length)
    {
      foreach (char c in System.IO.Path.GetInvalidPathChars())
        if (path.Contains(c))
          path = path.Replace(c, '_');

      CopyStringToUnmanagedAscii(pResult, path);
    }

    /// <summary>
    /// Rotates once the size reaches maxSize (a 1000-byte file with maxSize 1000 rotates) to
    /// filePath.bak, replacing any earlier backup. Returns true only when it rotated; errors give
    /// false.
    /// </summary>
    public static bool LimitLogfileSize(string filePath, int maxSize)
    {
      try
      {
        if (File.Exists(filePath))
        {
          if (new System.IO.FileInfo(filePath).Length >= maxSize)
          {
            string backupFile = filePath + ".bak";
            if (File.Exists(backupFile))
            {
              File.Delete(backupFile);
            }

            File.Move(filePath, backupFile);
            return true;
          }
        }
      }
      catch
      {
        //log fail silently for now
      }

      return false;
    }

    public static bool ValidIPAddress(string ipString)
    {
      IPAddress address;
      return IPAddress.TryParse(ipString, out address);
    }

    /// <summary>
    /// Only IP literals are accepted, with no name lookup; timeout is in milliseconds, and any
    /// exception counts as unreachable.
    /// </summary>
    public static bool CanPing(string ipString, int timeout)
    {
      try
      {
        IPAddress address;
        if (!IPAddress.TryParse(ipString, out address))
        {
          return false;
        }

        return new Ping().Send(address, timeout).Status == IPStatus.Success;
      }
      catch
      {
        //silently fail if anything is wrong
        return false;
      }
    }

    /// <summary>
    /// The first purge comes 12 hours after class initialization, then every 24 hours;
    /// AddSortedDictionary pushes the next purge back to a full 24 hours each time it builds an
    /// index.
    /// </summary>
    static TimeSpan PURGE_TIMER_START = TimeSpan.FromHours(12);
    static TimeSpan PURGE_TIMER_INTERVAL = TimeSpan.FromHours(24);

    /// <summary>
    /// While folders are queued, the add timer fires 5 seconds after being started and then every
    /// 30 seconds.
    /// </summary>
    static TimeSpan ADD_DICTIONARY_START = TimeSpan.FromSeconds(5);
    static TimeSpan ADD_DICTIONARY_INTERVAL = TimeSpan.FromSeconds(30);

    static Timer _purgeDictionaryTimer = new Timer(PurgeDictionaries, null, PURGE_TIMER_START, PURGE_TIMER_INTERVAL);
    static Timer _addDictionaryTimer = new Timer(AddDictionary, null, ADD_DICTIONARY_START, ADD_DICTIONARY_INTERVAL);

    /// <summary>
    /// Drops every folder index and the deleted-file list, so the next EnsureSortedDictionary call
    /// for a folder queues a rebuild; _resurrectedFiles and _requestedFilePaths are kept.
    /// </summary>
    static void PurgeDictionaries(object state)
    {
      lock (_dictionaryMutex)
      {
        _rememberedFileDictionaries.Clear();
        _deletedFiles.Clear();
      }

      if (_rememberedFileDictionaries.Count > 0 || _deletedFiles.Count > 0)
      {
        LogToFile("PurgeDictionaries appears to have failed");
      }
      else
      {
        LogToFile("PurgeDictionaries appears to have succeeded");
      }
    }

    /// <summary>
    /// Indexes every file under the folder, subfolders included, that matches the pattern, keyed by
    /// last write time, and stores the index even when empty, so EnsureSortedDictionary then
    /// answers false without queueing again. Dictionary.Add throws if the folder is already
    /// indexed; AddDictionary catches that.
    /// </summary>
    static bool AddSortedDictionary(string datalogFolder, string purgeFilePattern)
    {
      SortedDictionary<DateTime, string> sd = new SortedDictionary<DateTime, string>();

      var filenames = Directory.EnumerateFiles(datalogFolder, purgeFilePattern, SearchOption.AllDirectories);
      foreach (var filename in filenames)
      {
        // Add to the collection sorted by timestamp.
        //  A file could be modified by an external process, but it shouldn't be a problem.
        DateTime timestamp = File.GetLastWriteTime(filename);

        // duplicate timestamps are nudged forward a tick at a time until they are unique
        while (sd.ContainsKey(timestamp)) timestamp += TimeSpan.FromTicks(1);

        // Two files written at time T get keys T and T plus one tick, so neither is lost.
        sd.Add(timestamp, filename);
      }

      // Add the list to the dictionary and return success or failure
      _rememberedFileDictionaries.Add(datalogFolder, sd);

      // We have some to work with now, so restore the purge timer to starting status
      _purgeDictionaryTimer.Change(PURGE_TIMER_INTERVAL, PURGE_TIMER_INTERVAL);
      return sd.Count > 0;
    }

    // this is done in a separate thread to prevent problems with C++ CLI code blocking operating system threads
    static private void AddDictionary(object state)
    {
      // take care of any requested directory metadata
      if (_requestedFilePaths.Count > 0)
      {
        // One queued folder is indexed per tick, so three queued folders take up to three ticks,
        // about a minute.
        lock (_dictionaryMutex)
        {
          // Takes folders in the order they were queued.
          string requestedFilePath = _requestedFilePaths.First();
          _requestedFilePaths.Remove(requestedFilePath);

          try
          {
            AddSortedDictionary(requestedFilePath, _purgeFilePattern);
          }
          catch (Exception)
          {
            LogToFile("Could not add a path to the dictionary");
          }
        }
      }

      // if we're done, then stop trying
      if (_requestedFilePaths.Count == 0)
      {
        // -1 is Timeout.Infinite: the timer stays idle until EnsureSortedDictionary queues another
        // folder and restarts it.
        _addDictionaryTimer.Change(-1, -1);
      }
    }

    /// <summary>
    /// Only names of the form "word NNNN-N-N N.N.N ...1.log" or "...2.log" (non-space text, date,
    /// dotted time, anything, then 1 or 2 before .log) are ever deleted.
    /// </summary>
    private static readonly Regex DATALOG_FILENAME_REGEX = new Regex(@"\S+\s\d{4}-\d+-\d+\s\d+\.\d+\.\d+\s.*[12]\.log$");

    /// <summary>
    /// Folder path to its files sorted oldest first; entries are removed as PurgeOldestDatalogFile
    /// walks past them.
    /// </summary>
    static Dictionary<string, SortedDictionary<DateTime, string>> _rememberedFileDictionaries = new Dictionary<string, SortedDictionary<DateTime, string>>();
    /// <summary>
    /// Paths deleted since the last PurgeDictionaries.
    /// </summary>
    static List<string> _deletedFiles = new List<string>();
    /// <summary>
    /// Paths met again after being recorded as deleted; they are skipped from then on, and this
    /// list is never cleared.
    /// </summary>
    static List<string> _resurrectedFiles = new List<string>();
    /// <summary>
    /// Folders waiting for AddDictionary to index them.
    /// </summary>
    static List<string> _requestedFilePaths = new List<string>();

    static Mutex _dictionaryMutex = new Mutex();

    /// <summary>
    /// Returns true only when the folder is indexed and its index still has entries. Otherwise it
    /// queues the folder once, restarts the add timer and returns false; a folder already queued
    /// just returns false.
    /// </summary>
    private static bool EnsureSortedDictionary(string datalogFolder, string purgeFilePattern)
    {
      lock (_dictionaryMutex)
      {
        // does the path exist in our dictionary? 
        if (_rememberedFileDictionaries.ContainsKey(datalogFolder))
        {
          // yes, return whether there are entries *and* files that have matched with the search pattern
          return _rememberedFileDictionaries[datalogFolder].Count > 0;
        }

        // no, can we queue this path / pattern to be added in the next cycle of the timer thread?
        if (!_requestedFilePaths.Contains(datalogFolder))
        {
          // yes, rev up the timer thread to do this promptly
          _purgeFilePattern = purgeFilePattern;
          _requestedFilePaths.Add(datalogFolder);

          // Restarting makes the folder get indexed about 5 seconds from now instead of waiting
          // for a stopped or distant tick.
          _addDictionaryTimer.Change(ADD_DICTIONARY_START, ADD_DICTIONARY_INTERVAL);

          // and return false
          LogToFile("Adding a new path to the dictionary...");

          return false;
        }

        // no, then return false -- no files
        LogToFile("Could not EnsureSortedDictionary in PurgeOldestDatalogFile");
        return false;
      }
    }

    /// <summary>
    /// Deletes at most one file: walking oldest first, the first entry at or before the cutoff
    /// whose name matches DATALOG_FILENAME_REGEX. With 30 days, entries at 40 days (name not
    /// matching) and 35 days (matching) are both dropped from the index and the 35-day file is
    /// deleted. message is left unchanged when nothing is deleted, and File.Delete errors reach the
    /// caller.
    /// </summary>
    public static void PurgeOldestDatalogFile(string datalogFolder, string purgeFilePattern, int DatalogPurgeFileMinDays, ref string message)
    {
      string path = string.Empty;

      // Local time, the same as the GetLastWriteTime keys it is compared with.
      DateTime oldestTimestamp = DateTime.Now - TimeSpan.FromDays(DatalogPurgeFileMinDays);

      lock (_dictionaryMutex)
      if (EnsureSortedDictionary(datalogFolder, purgeFilePattern))
      {
        // Keys are collected and removed after the loop because a SortedDictionary cannot be
        // changed while its Keys are enumerated.
        List<DateTime> removeTemporarily = new List<DateTime>();

        // take the oldest path (timestamp)
        foreach (var timestamp in _rememberedFileDictionaries[datalogFolder].Keys)
        {
          // we've reached a point where there isn't a file that needs expunging
          if (timestamp.CompareTo(oldestTimestamp) > 0)
          {
            break;
          }

          // flag this entry for removal 
          removeTemporarily.Add(timestamp);

          string potentialFilename = _rememberedFileDictionaries[datalogFolder][timestamp];

          // has this filename already been resurrected?
          if (_resurrectedFiles.Contains(potentialFilename))
          {
            // yes, move on to the next filename in the queue
            continue;
          }

          // does this filename look to have been already deleted?
          if (_deletedFiles.Contains(potentialFilename))
          {
            // yes, put it on the resurrected list then move on to the next file in queue
            _resurrectedFiles.Add(potentialFilename);
            // A path recorded as deleted is not deleted again; moving it to _resurrectedFiles
            // makes the first check skip it from then on.
            continue;
          }

          // does this filename match the datalog filename pattern
          string justFilename = potentialFilename.Substring(potentialFilename.LastIndexOf('\\') + 1);
          if (DATALOG_FILENAME_REGEX.IsMatch(justFilename))
          {
            // yep, let's do it
            path = potentialFilename;
            // Reused to carry the chosen file's timestamp into the message.
            oldestTimestamp = timestamp;
            break;
          }
        }

        // make the changes permanent
        foreach (DateTime key in removeTemporarily)
        {
          // Every entry visited, the deleted one included, leaves the index, so the next call
          // starts past them.
          _rememberedFileDictionaries[datalogFolder].Remove(key);
        }

        if (!string.IsNullOrEmpty(path))
        {
          File.Delete(path);
          _deletedFiles.Add(path);
          message = String.Format("Purged datalog file \"{0}\" dated {1}.", path, oldestTimestamp);
          LogToFile(message);
        }
      }
    }

    /// <summary>
    /// The caller receives an empty string when no file was purged.
    /// </summary>
    public static void PurgeOldestDatalogFile(string datalogFolder, string purgeFilePattern, int DatalogPurgeFileMinDays, IntPtr pMessage)
    {
      string message = "";

      PurgeOldestDatalogFile(datalogFolder, purgeFilePattern, DatalogPurgeFileMinDays, ref message);

      CopyStringToUnmanagedAscii(pMessage, message);
    }

    public static void LogToFile(string message)
    {
    }

    /// <summary>
    /// Uses only the whole hours of the current local offset: UTC-5 gives " (UTC-5)", UTC+5:30
    /// gives " (UTC+5)", and zero takes the first format section, giving " (UTC+0)".
    /// </summary>
    public static string TimezoneSuffix(bool bDatalogFilenamesNotLocalized)
    {
      if (bDatalogFilenamesNotLocalized)
      {
        return " (UTC+0)";
      }

      return " (UTC" + TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Hours.ToString("+0;-#") + ")";
    }

    /// <summary>
    /// Any nonzero value selects the fixed " (UTC+0)" suffix.
    /// </summary>
    public static void TimezoneSuffixForC(IntPtr pResult, int iDatalogFilenamesNotLocalized)
    {
      CopyStringToUnmanagedAscii(pResult, TimezoneSuffix(iDatalogFilenamesNotLocalized != 0));
    }

    public static void CurrentLocalTimeString(IntPtr pResult)
    {
      // Uses the current culture's default date and time format.
      CopyStringToUnmanagedAscii(pResult, DateTime.Now.ToString());
    }

    /// <summary>
    /// True when the first character is a letter, a digit or one of the listed symbols; empty text
    /// and other leading characters such as '#' or a space give false.
    /// </summary>
    private static bool HasValidLeadingPartCharacter(string s)
    {
      if (s.Length > 0)
      {
        if (char.IsLetterOrDigit(s[0]))
        {
          return true;
        }
        if ("!@$%^&*()/-_=+[]{}<>:".Contains(s[0]))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A missing Compatibility.txt means compatible. Otherwise each accepted line is split on
    /// commas, and the first accepted token found anywhere inside footprintDescription gives true;
    /// "ABC, DEF" matches a footprint of "XDEF1". With no match the result is false.
    /// </summary>
    public static bool ServicePackCompatible(string spFolder, string footprintDescription)
    {
      string compatibilityFile = Path.Combine(spFolder, @"Compatibility\Compatibility.txt");
      if (File.Exists(compatibilityFile))
      {
        string thisPart = "???";
        using (StreamReader sr = new StreamReader(compatibilityFile))
        {
          // Splitting on both '\r' and '\n' leaves empty entries for CRLF endings, which the
          // leading-character check rejects.
          foreach (var line in sr.ReadToEnd().Split(new char[] { '\n', '\r' }))
          {
            var text = line.Trim();

            if (HasValidLeadingPartCharacter(text))
            {
              if (thisPart == "???")
              {
                thisPart = text;
              }

              foreach (var footprintCheck in text.Split(new char[] { ',' }))
              {
                var s1 = footprintCheck.Trim();
                if (HasValidLeadingPartCharacter(s1))
                {
                  // match on any, footprint contain this, match success
                  if (footprintDescription.Contains(s1))
                  {
                    return true;
                  }
                }
              }
            }
          }

          // footprint did not contain a match
          return false;
        }
      }
      return true; // no compatibility.txt
    }

    public static bool LocalFileExists(string filePath)
    {
      return File.Exists(filePath);
    }

    /// <summary>
    /// Only names ending in ".sp" in any case are copied, to the temp folder under the lowercased
    /// name with an .exe extension; the path is written to pResult. Any failure gives false.
    /// </summary>
    public static bool SPFileToTempExe(string filename, IntPtr pResult)
    {
      try
      {
        if (filename.EndsWith(".sp", StringComparison.OrdinalIgnoreCase))
        {
          string destFilename = Path.Combine(Path.GetTempPath(),
                                      Path.ChangeExtension(Path.GetFileName(filename).ToLower(), ".exe"));
          File.Copy(filename, destFilename, true); // overwrite previous copies if they exist (e.g., upgrade)
          CopyStringToUnmanagedAscii(pResult, destFilename);
          return true;
        }
      }
      catch
      {
      }
      return false;
    }

    private static List<string> StripDates(string[] sourceLines)
    {
      // Use DateTimeRegex1 to dump out the header
      var lines = new List<string>();
      for (var iLine = 0; iLine < sourceLines.Count(); iLine++)
      {
        // Groups.Count is fixed by the pattern even when nothing matches, so the non-empty message
        // test decides which branch runs.
        var findBracketsGroups = DateTimeRegex1.Match(sourceLines[iLine]).Groups;
        if (findBracketsGroups.Count > 0 && findBracketsGroups[MESSAGE].Value.Trim() != "")
          lines.Add(findBracketsGroups[MESSAGE].Value + "\r");
        else
        {
          if (sourceLines[iLine].Trim() != "")
            lines.Add(sourceLines[iLine]);
        }
      }

      return lines;
    }

    /// <summary>
    /// Sorts both buffers by timestamp, reduces dated lines to the text before the timestamp, and
    /// returns the lines found in both, joined by separator. "Start &lt;time A&gt;" in m1 and
    /// "Start &lt;time B&gt;" in m2 both reduce to "Start\r", so they count as common.
    /// </summary>
    public static void GetCommonStrings(String m1, string m2, char separator, IntPtr pResult)
    {
      _SortLinesByDate(m1, separator, out m1);
      _SortLinesByDate(m2, separator, out m2);

      var lines1 = StripDates(m1.Split(new char[] { separator }));
      var lines2 = StripDates(m2.Split(new char[] { separator }));

      // Intersect returns distinct lines in the order of the first list.
      var commonLines = lines1.Intersect(lines2);

      string result = "";
      if (commonLines.Count() > 0)
      {
        foreach (var line in commonLines)
        {
          if (line.Trim().Length > 0)
          {
            result = result + line + separator.ToString();
          }
        }
      }

      CopyStringToUnmanagedAscii(pResult, result.Trim());
    }

    //Includes Delimiter as Char for Date and check for Date in Front of Message
    public static bool IsYearMonthDayString(string value, int intSep)
    {
      string strSep = ((char)intSep).ToString();// 58 [ : ] - [45] [120]
      string strNumBigger = @"\d+";
      string strNumYear = @"\d{4}";
      // The separator is inserted into the pattern unescaped and the match is not anchored; with
      // 45 ('-') it finds four digits, '-', digits, '-', digits and a space anywhere in value.
      string strFormatML = strNumYear + strSep + strNumBigger + strSep + strNumBigger + @" ";
      Regex rgxDateML = new Regex(strFormatML);
      if (rgxDateML.IsMatch(value))
        return true;
      return false;
    }

    // Clear Cache when having more than [MAX_TS_CACHE] timestamps
    static Dictionary<string, DateTime> TimestampCache = new Dictionary<string, DateTime>();

    /// <summary>
    /// Lines without a seconds group get DateTime.MinValue and sort first. Parsed values have
    /// unspecified kind, so ToUniversalTime treats them as local. Out-of-range parts such as month
    /// 13 throw, and List.Sort reports that as InvalidOperationException.
    /// </summary>
    private static DateTime GetDateFromLine(string s)
    {
      if (TimestampCache.ContainsKey(s))
      {
        return TimestampCache[s];
      }

      System.DateTime ts = DateTime.MinValue;

      var findBracketsGroups = DateTimeRegex1.Match(s.TrimEnd(new char[] { '\r' })).Groups;
      if (!string.IsNullOrEmpty(findBracketsGroups[SECONDS].Value))
      {
        Trace.WriteLine("message=" + findBracketsGroups[MESSAGE].Value + ", year=" + findBracketsGroups[YEAR].Value + ", month=" + findBracketsGroups[MONTH].Value + ", days=" + findBracketsGroups[DAY].Value + ", hours=" + findBracketsGroups[HOURS].Value + ", minutes=" + findBracketsGroups[MINUTES].Value + ", seconds=" + findBracketsGroups[SECONDS].Value);
        ts = new DateTime(Convert.ToInt32(findBracketsGroups[YEAR].Value), Convert.ToInt32(findBracketsGroups[MONTH].Value), Convert.ToInt32(findBracketsGroups[DAY].Value),
                    Convert.ToInt32(findBracketsGroups[HOURS].Value), Convert.ToInt32(findBracketsGroups[MINUTES].Value), Convert.ToInt32(findBracketsGroups[SECONDS].Value)).ToUniversalTime();
      }

      // Clearing all entries keeps the cache at no more than MAX_TS_CACHE strings.
      if (TimestampCache.Count >= MAX_TS_CACHE)
      {
        TimestampCache.Clear();
      }

      TimestampCache.Add(s, ts);

      return ts;
    }

    /// <summary>
    /// Splits, sorts by GetDateFromLine, drops blank lines and joins with a trailing separator.
    /// List.Sort is not stable, so lines with equal timestamps, such as undated ones, may change
    /// order.
    /// </summary>
    private static void _SortLinesByDate(string buffer, char separator, out string result)
    {
      var lines = buffer.Split(new char[] { separator }).ToList();
      lines.Sort(delegate (string l1, string l2) { return GetDateFromLine(l1).CompareTo(GetDateFromLine(l2)); });
      result = string.Empty;
      foreach (var l in lines)
      {
        if (string.IsNullOrWhiteSpace(l))
          continue;
        result = result + l + separator.ToString();
      }
    }

    public static void SortLinesByDate(string buffer, char separator, out string sortedBuffer)
    {
      _SortLinesByDate(buffer, separator, out sortedBuffer);
    }

    public static void SortLinesByDate(string buffer, int iSeparator, IntPtr pResult)
    {
      string sortedBuffer;

      // The integer is taken as a character code.
      _SortLinesByDate(buffer, (char)iSeparator, out sortedBuffer);

      CopyStringToUnmanagedAscii(pResult, sortedBuffer);
    }

    /// <summary>
    /// The message group lazily takes the text before the first date; any single character may
    /// separate the date and time parts. Hours are two digits starting 0-2, minutes and seconds two
    /// digits starting 0-5.
    /// </summary>
    static Regex DateTimeRegex1 = new Regex(@"(?<message>.*?) \s*(?<year>19|20\d{2}).(?<month>\d{1,2}).(?<day>\d{1,2})\s*(?<hour>[012]\d).(?<min>[012345]\d).(?<sec>[012345]\d)");

    /// <summary>
    /// True when a signing certificate with a non-empty subject can be read from the file; an
    /// unsigned or missing file throws inside and gives false.
    /// </summary>
    public static bool IsPublisherSigned(string filename)
    {
      try
      {
        return !string.IsNullOrEmpty(X509Certificate.CreateFromSignedFile(filename).Subject);
      }
      catch
      {
        // in the case of an exception this file is definitely not publisher signed
        return false;
      }
    }
  }
}
