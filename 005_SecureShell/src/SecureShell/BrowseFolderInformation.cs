/*
 * Keeps a static registry of named browse folders, each with a root path and an available-byte
 * count, and copies names and paths out to unmanaged buffers as ASCII. Two dictionaries share the
 * same keys and are filled together. WithinBrowsePath normalizes a path and each registered root,
 * then tests whether the path equals a root or lies under one. CloseConnection empties both
 * dictionaries and clears the initialized flag.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace SecureShell
{
    public static class BrowseFolderInformation
    {
        /// <summary>
        /// Keyed by folder name; CacheBrowseFolder adds to this and _browseBytes together, so both
        /// hold the same names.
        /// </summary>
        private static Dictionary<string, string> _browseFolders = new Dictionary<string, string>();
        private static Dictionary<string, int>    _browseBytes   = new Dictionary<string, int>();

        private static bool _initialized = false;

        public static int NumBrowseFolders
        {
            get {
                return _browseFolders.Count;
            }
        }

        public static bool Initialized
        {
            get {
                return _initialized;
            }
        }

        public static void CloseConnection()
        {
            _browseFolders.Clear();
            _browseBytes.Clear();
            _initialized = false;
        }

        /// <summary>
        /// Returns false when the name is already registered, and keeps the first registration. It
        /// also returns false on any exception, for example a null name, which Dictionary rejects.
        /// </summary>
        public static bool CacheBrowseFolder(string name, string path, int availableBytes)
        {
            try
            {
                if (!_browseFolders.ContainsKey(name))
                {
                    _browseFolders.Add(name, path);
                    _browseBytes.Add(name, availableBytes);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// The index selects a key in the dictionary's enumeration order. A negative index passes
        /// the check, but ElementAt then throws, and the catch turns that into false.
        /// </summary>
        public static bool BrowseName(int index, IntPtr pResult)
        {
            try
            {
                if (index < NumBrowseFolders)
                {
                    Utility.CopyStringToUnmanagedAscii(pResult, _browseFolders.Keys.ElementAt(index));
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool IsBrowseFolderName(string name)
        {
            return _browseFolders.ContainsKey(name);
        }

        public static bool WithinBrowsePath(string path)
        {
            string full = NormalizeBrowsePath(path);
            foreach (string p in _browseFolders.Values)
            {
                string root = NormalizeBrowsePath(p);
                // Requiring "/" after the root stops "/data" from matching "/database". A
                // normalized root ends in "/" only when it is "/" itself, and that root accepts
                // every path.
                if (full == root || full.StartsWith(root.EndsWith("/") ? root : root + "/", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// "\a\.\b\..\c" becomes "/a/c". A ".." at the top is dropped, so "/../etc" becomes "/etc".
        /// The result always starts with "/" and has no trailing slash.
        /// </summary>
        private static string NormalizeBrowsePath(string path)
        {
            List<string> parts = new List<string>();
            foreach (string seg in path.Replace('\\', '/').Split('/'))
            {
                if (seg.Length == 0 || seg == ".")
                {
                    continue;
                }
                if (seg == "..")
                {
                    if (parts.Count > 0)
                    {
                        parts.RemoveAt(parts.Count - 1);
                    }
                    continue;
                }
                parts.Add(seg);
            }
            return "/" + string.Join("/", parts);
        }

        public static bool Path(string name, IntPtr pResult)
        {
            try
            {
                if (_browseFolders.ContainsKey(name))
                {
                    Utility.CopyStringToUnmanagedAscii(pResult, _browseFolders[name]);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Returns 0 for an unknown name, which callers can't tell apart from a registered folder
        /// with 0 bytes.
        /// </summary>
        public static int AvailableBytes(string name)
        {
            if (_browseBytes.ContainsKey(name))
            {
                return _browseBytes[name];
            }
            return 0;
        }
    }
}
