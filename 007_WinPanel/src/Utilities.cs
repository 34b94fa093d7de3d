/*
 * FilePath splits names into directory, local name, base name and extension text, and escapes
 * illegal characters. Its delete and rename methods swallow errors, and temp files created through
 * it stay in a static list until DeleteTempFiles removes them. LineReader counts a file's lines up
 * front so that each ReadLine can report percent progress. LineWriter tracks the number of the
 * next line to be written.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WinPanel
{
	public static class FilePath
	{
		public const string EXT_SEP = ".";

		#region Paths in general

		public static string BaseFileName(string fileName)
		{
			// The search starts at the last directory separator, or at 0 if there is none, so the
			// first dot in the file-name part begins the extensions. With '/' as separator,
			// "d.x/a.tar.gz" gives "d.x/a".
			int i = fileName.IndexOf(EXT_SEP, Math.Max(0, fileName.LastIndexOf(Path.DirectorySeparatorChar)));
			return i < 0 ? fileName : fileName.Substring(0, i);
		}

		public static string Extensions(string fileName)
		{
			int i = fileName.IndexOf(EXT_SEP, Math.Max(0, fileName.LastIndexOf(Path.DirectorySeparatorChar)));
			// Everything from that dot is returned, so "a.tar.gz" gives ".tar.gz", and a name with
			// no dot gives an empty string.
			return i < 0 ? string.Empty : fileName.Substring(i);
		}


		public static string EnsureExtension(string fileName, string dotExtension)
		{
			if (fileName is null) return null;
			if (string.IsNullOrEmpty(fileName)) return string.Empty;
			// The test ignores case, so "Report.XML" with ".xml" is kept as it is instead of
			// becoming "Report.XML.xml".
			return fileName.EndsWith(dotExtension, StringComparison.InvariantCultureIgnoreCase)
				? fileName
				: (fileName + dotExtension);
		}

		public static string LocalFileName(string fileName, char pathSep)
		{
			// With no separator, LastIndexOf returns -1 and +1 gives 0, so the whole name is
			// returned. A trailing separator gives an empty string.
			return string.IsNullOrEmpty(fileName) ? string.Empty : fileName.Substring(Math.Max(fileName.LastIndexOf(pathSep) + 1, 0));
		}
		public static string LocalFileName(string fileName)
			=> LocalFileName(fileName, Path.DirectorySeparatorChar);

		public static string LocalBaseFileName(string fileName)
			=> BaseFileName(LocalFileName(fileName));

		public static string DirectoryName(string path, char pathSep)
			=> Directory.Exists(path) ? path : (path != null && (path.LastIndexOf(pathSep) > 0) ? (path.Substring(0, path.LastIndexOf(pathSep))) : string.Empty);

		public static string DirectoryName(string path)
			=> DirectoryName(path, Path.DirectorySeparatorChar);

		/// <summary>
		/// The ref argument is cut down to its local name, and the method returns its directory, or
		/// defaultDirectoryName when there is none.
		/// </summary>
		public static string Split(ref string initialFileName, string defaultDirectoryName)
		{
			string dir = DirectoryName(initialFileName);
			initialFileName = LocalFileName(initialFileName);
			return string.IsNullOrEmpty(dir) ? defaultDirectoryName : dir;
		}

		private static string LegalizedFilePathString(string source, char[] illegalChars)
		{
			string s = source;
			if (s.IndexOfAny(illegalChars) >= 0)
				foreach (char c in illegalChars)
					s = s.Replace(c.ToString(), $"_%{(int)c:x2}_");
			return s;
		}

		public static string LegalizedFileNameString(string source)
			=> LegalizedFilePathString(source, Path.GetInvalidFileNameChars());

		public static string LegalizedPathString(string source)
			=> LegalizedFilePathString(source, Path.GetInvalidPathChars());

		public static void Delete(string fileName)
		{
			try
			{
				File.Delete(fileName);
			}
			catch { }
		}

		/// <summary>
		/// Static and shared by all callers, and emptied only by DeleteTempFiles.
		/// </summary>
		private static readonly List<string> _tmpFileNames = new List<string>();

		//Same as Path.GetTempFileName but registers the file so that DeleteTempFiles removes it.
		public static string GetTempFileName()
		{
			string tmpFile = Path.GetTempFileName();
			_tmpFileNames.Add(tmpFile);
			return tmpFile;
		}

		// Delete all temp files registered with GetTempFileName
		public static void DeleteTempFiles()
		{
			// Delete swallows errors, so a file that could not be removed is still dropped from
			// the list and never retried.
			_tmpFileNames.ForEach(fn => Delete(fn));
			_tmpFileNames.Clear();
		}

		public static void Rename(string fileName, string newName)
		{
			try
			{
				// An existing target is deleted first so that the move can replace it. Errors from
				// either step are swallowed, so a failed rename leaves no trace.
				if (File.Exists(newName))
					File.Delete(newName);
				File.Move(fileName, newName);
			}
			catch { }
		}
		#endregion
	}



	public class LineReader: StreamReader
	{
		public string FileName { get; }
		public string Line { get; private set; }
		public int LineNumber { get; private set; }

		private readonly Action<double> _setProgress;
		private readonly int _lineCount;

		public LineReader(string fileName, Action<double> setProgress) : base(fileName)
		{
			FileName = fileName;
			_setProgress = setProgress;
			// The constructor opens the file a second time just to count its lines, and ReadLine
			// uses that count as the progress denominator.
			_lineCount = 0;
			using StreamReader sr = new StreamReader(fileName);
			while (sr.ReadLine() != null) _lineCount++;
		}

		public override string ReadLine()
		{
			Line = base.ReadLine();
			LineNumber++;
			// Progress is a percentage, so the 50th read of a 200-line file reports 25. LineNumber
			// also advances on the final read that returns null.
			_setProgress(100.0 * LineNumber / _lineCount);
			return Line;
		}
	}

	public class LineWriter : StreamWriter
	{
		public int LineNumber { get; private set; }
		public LineWriter(string fileName) : base(fileName)
		{
			// Starting at 1 makes LineNumber the number of the line about to be written, not the
			// count already written.
			LineNumber = 1;
		}

		public override void WriteLine(string line)
		{
			base.WriteLine(line);
			LineNumber++;
		}
	}
}
