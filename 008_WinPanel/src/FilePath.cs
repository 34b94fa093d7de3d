using System;
using System.Collections.Generic;

// ReSharper disable FieldNamesMustNotUseHungarianNotation

namespace WinPanel
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Methods for working with a disk files.
    /// </summary>
    public static class FilePath
    {
        public const string EXT_SEP = ".";

        /// <summary>
        /// Gets base file name without extension
        /// </summary>
        public static string BaseFileName(string fileName)
        {
            // finds the first extension separator after the last path separator
            int indexBase = fileName.IndexOf(EXT_SEP,
                    Math.Max(0, fileName.LastIndexOf(System.IO.Path.DirectorySeparatorChar)));
            // Example: "dir\a.tar.gz" gives "dir\a", keeping the directory part; a name with no
            // dot comes back unchanged.
            return indexBase < 0 ? fileName : fileName.Substring(0, indexBase);
        }

        /// <summary>
        /// Everything from the first dot of the last path segment, dot included: "a.tar.gz" gives
        /// ".tar.gz"; no dot gives an empty string.
        /// </summary>
        public static string Extensions(string fileName)
        {
            int indexExts = fileName.IndexOf(EXT_SEP, Math.Max(0, fileName.LastIndexOf(System.IO.Path.DirectorySeparatorChar)));
            return indexExts >= 0 ? fileName.Substring(indexExts, fileName.Length - indexExts) : string.Empty;
        }

        public static string EnsureExtension(string fileName, string dotExtension)
        {
            // Null stays null and empty stays empty; the match ignores case, so "A.TC" is not
            // given a second ".tc".
            return fileName == null
                ? null
                : string.IsNullOrEmpty(fileName)
                    ? string.Empty
                    : fileName.EndsWith(dotExtension, StringComparison.InvariantCultureIgnoreCase)
                        ? fileName
                        : fileName + dotExtension;
        }

        public static string LocalFileName(string fileName, char pathSep)
        {
            // With no separator LastIndexOf gives -1, so +1 yields 0 and the whole name is
            // returned; a trailing separator yields an empty string.
            return !string.IsNullOrEmpty(fileName)
                ? fileName.Substring(
                    Math.Max(fileName.LastIndexOf(pathSep) + 1, 0), fileName.Length - Math.Max(fileName.LastIndexOf(pathSep) + 1, 0))
                : string.Empty;
        }

        public static string LocalFileName(string fileName)
        {
            return LocalFileName(fileName, System.IO.Path.DirectorySeparatorChar);
        }

        public static string LocalBaseFileName(string fileName)
        {
            return BaseFileName(LocalFileName(fileName));
        }

        public static string DirectoryName(string path, char pathSep)
        {
            // An existing directory is returned as is; otherwise the text before the last
            // separator, or empty when there is none or it comes first.
            return System.IO.Directory.Exists(path)
                ? path
                : (path == null || path.LastIndexOf(pathSep) <= 0)
                    ? string.Empty
                    : path.Substring(0, path.LastIndexOf(pathSep));
        }

        public static string DirectoryName(string path)
        {
            return DirectoryName(path, System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Replaces initialFileName with its file part and returns its directory, or
        /// defaultDirectoryName when it has none.
        /// </summary>
        public static string Split(ref string initialFileName, string defaultDirectoryName)
        {
            string directoryPart = DirectoryName(initialFileName);
            initialFileName = LocalFileName(initialFileName);
            return string.IsNullOrEmpty(directoryPart)
                ? defaultDirectoryName
                : directoryPart;
        }

        private static string LegalizedFilePathString(string source, char[] illegalChars)
        {
            string target = source;
            if (target.IndexOfAny(illegalChars) >= 0)
            {
                foreach (char c in illegalChars)
                {
                    // Each illegal character becomes its hex code between markers, e.g. '?' (0x3f)
                    // becomes "_%3f_".
                    target = target.Replace(c.ToString(), $"_%{(int)c:x2}_");
                }
            }
            return target;
        }

        /// <summary>
        /// Converts the specified characters that are not valid as directory names
        /// with a special non-illegal character string (even the windows path['\']
        /// and drive[':']characters, too).
        /// </summary>
        public static string LegalizedFileNameString(string source)
        {
            return LegalizedFilePathString(source, System.IO.Path.GetInvalidFileNameChars());
        }

        /// <summary>
        /// Converts the specified characters that are not valid as directory names but which
        /// the windows path['\'] and drive[':'] characters remain legal and are therefore
        /// preserved in the conversion.
        /// </summary>
        public static string LegalizedPathString(string source)
        {
            return LegalizedFilePathString(source, System.IO.Path.GetInvalidPathChars());
        }

        /// <summary>
        /// Delete the file if it exists.
        /// </summary>
        /// <param name="fileName">File to delete</param>
        public static void Delete(string fileName)
        {
            // Every failure is swallowed, so a missing or locked file is left without notice.
            try { System.IO.File.Delete(fileName); } catch { /* don't bother */ }
        }

        /// <summary>
        /// Create a temporary file and register it to be deleted
        /// at the end of the application
        /// </summary>
        public static string GetTempFileName()
        {
            string fileName = System.IO.Path.GetTempFileName();
            _tmpFileNames.Add(fileName);
            return fileName;
        }

        /// <summary>
        /// Deletes all temporary files created by this application.
        /// </summary>
        public static void DeleteTempFiles()
        {
            // Delete swallows errors, so files that could not be removed are still dropped from
            // the list.
            _tmpFileNames.ForEach(fn => Delete(fn));
            _tmpFileNames.Clear();
        }

        /// <summary>
        /// Renames the file to the new name, after removing
        /// any existing file by the same name.
        /// </summary>
        /// <param name="fileName">Original file name</param>
        /// <param name="newName">New file name</param>
        public static void Rename(string fileName, string newName)
        {
            try
            {
                // The target is deleted first because File.Move fails when the destination exists;
                // failures are swallowed, so callers cannot tell whether the rename happened.
                if (System.IO.File.Exists(newName))
                {
                    System.IO.File.Delete(newName);
                }
                System.IO.File.Move(fileName, newName);
            }
            catch { /* don't bother */ }
        }

        private static readonly List<string> _tmpFileNames = new List<string>();
    }
}
