/*
 * Holds a process-wide cache of named browse folders in two dictionaries keyed by the same name:
 * one maps the name to a path and the other to an available-bytes figure. CacheBrowseFolder fills
 * both together and marks the cache initialized, and CloseConnection empties both and resets that
 * flag. Name and path lookups copy their result into caller-supplied unmanaged memory as ASCII.
 * WithinBrowsePath normalizes both the tested path and each cached folder, then tests whether the
 * path lies at or below any of those folders.
 */
namespace SecureShell
{
    public static class BrowseFolderInformation
    {
        private static readonly Dictionary<string, string> _browseFolders = [];
        private static readonly Dictionary<string, int> _browseBytes = [];
        private static bool _initialized = false;

        public static int NumBrowseFolders { get { return _browseFolders.Count; } }
        public static bool Initialized { get { return _initialized; } }

        public static void CloseConnection()
        {
            _browseFolders.Clear();
            _browseBytes.Clear();
            _initialized = false;
        }

        /// <summary>
        /// The first insert of a name wins. A repeated name returns false and leaves the stored
        /// path and byte count unchanged. Both dictionaries are added to in the same step, so their
        /// key sets stay equal.
        /// </summary>
        public static bool CacheBrowseFolder(string name, string path, int availableBytes)
        {
            try {
                if (!_browseFolders.ContainsKey(name)) {
                    _browseFolders.Add(name, path);
                    _browseBytes.Add(name, availableBytes);
                    _initialized = true;
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// The index follows the key enumeration order of the dictionary. A negative index passes
        /// the bound check, but ElementAt then throws and the catch returns false.
        /// </summary>
        public static bool BrowseName(int index, nint pResult)
        {
            try {
                if (index < NumBrowseFolders) {
                    Utility.CopyStringToUnmanagedAscii(pResult, _browseFolders.Keys.ElementAt(index));
                    return true;
                }
            }
            catch (Exception) {
            }
            return false;
        }

        public static bool IsBrowseFolderName(string name)
        {
            return _browseFolders.ContainsKey(name);
        }

        /// <summary>
        /// A path matches a folder when it is equal to it after normalization, or when it continues
        /// past the folder with a slash. For example, folder /data covers /data/logs but not
        /// /database, and /data/../etc normalizes to /etc and is rejected.
        /// </summary>
        public static bool WithinBrowsePath(string path)
        {
            string normalizedPath = NormalizeBrowsePath(path);
            foreach (string pathCandidate in _browseFolders.Values) {
                string normalizedCandidate = NormalizeBrowsePath(pathCandidate);
                if (normalizedPath == normalizedCandidate ||
                    normalizedPath.StartsWith(normalizedCandidate.TrimEnd('/') + "/", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits on both slash kinds, drops empty and "." segments, and lets ".." pop the previous
        /// segment (it is ignored at the top). It rejoins the rest with "/" and keeps one leading
        /// "/" if the input started with either slash. For example, "\a\.\b\..\c" becomes "/a/c".
        /// </summary>
        private static string NormalizeBrowsePath(string p)
        {
            var parts = new List<string>();
            foreach (string seg in p.Split('/', '\\')) {
                if (seg.Length == 0 || seg == ".")
                    continue;
                if (seg == "..") {
                    if (parts.Count > 0)
                        parts.RemoveAt(parts.Count - 1);
                    continue;
                }
                parts.Add(seg);
            }
            return (p.StartsWith('/') || p.StartsWith('\\') ? "/" : "") + string.Join("/", parts);
        }

        public static bool Path(string name, nint pResult)
        {
            try {
                if (_browseFolders.ContainsKey(name)) {
                    Utility.CopyStringToUnmanagedAscii(pResult, _browseFolders[name]);
                    return true;
                }
            }
            catch (Exception) {
            }
                return false;
        }

        /// <summary>
        /// Returns 0 both for an unknown name and for a name cached with zero bytes.
        /// </summary>
        public static int AvailableBytes(string name)
        {
            return _browseBytes.ContainsKey(name) ? _browseBytes[name] : 0;
        }
    }
}
